/*
 * Runs the shop window as one persistent object that is shown either as a full-screen overlay on
 * its own canvas or hosted inside a phone screen RectTransform. Static entry points such as
 * Toggle, AttachToPhone and the refresh helpers all go through the single _instance, which is
 * created hidden on first use and kept across scene loads. An overlay open frees the cursor and
 * blocks input. A phone open covers the host with a splash while the UI is built, reparented and
 * filled over several frames. The layout the UI tree was built for is kept in _frameKind. When a
 * rotation needs another layout, the tree is torn down and rebuilt under a black cover, and the
 * _opening and _swapping flags stop these coroutines from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    internal sealed partial class ShopMenu : MonoBehaviour
    {
        private const int SortOrder = 32000;

        /// <summary>
        /// The one shared menu, created by EnsureCreated and used by every static entry point.
        /// </summary>
        private static ShopMenu _instance;
        /// <summary>
        /// True while the menu is shown, whether as the overlay or inside the phone; IsOpen also
        /// requires that it not be hosted.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Read by Open, OpenPhoneNow and ApplyFrame to decide whether the UI tree must be built
        /// before use.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Current tab index: 0 is the store, where the store layout is reapplied, and 2 is sent
        /// back to 0 by the hosted back action.
        /// </summary>
        private int _tab;
        private bool _addOpen;
        private bool _editing;
        private bool _hostToolsOpen;
        private bool _fontsApplied;
        /// <summary>
        /// While false, opening fills the store (RefreshAll for the overlay, CoFillStore in the
        /// phone) instead of only refreshing the chrome.
        /// </summary>
        private bool _storeBuilt;

        private RectTransform _panel;
        private TextMeshProUGUI _balance;
        private TextMeshProUGUI _statusLabel;
        private GameObject _askBanner;
        private TextMeshProUGUI _askLabel;
        private GameObject _editButton;
        private TextMeshProUGUI _editLabel;
        private GameObject _addItemButton;
        private GameObject _presetRow;
        private GameObject _presetPicker;
        private RectTransform _presetPickerContent;
        private TMP_InputField _presetField;

        private GameObject _pricePopup;
        private TMP_InputField _priceInput;
        private TMP_InputField _noteField;

        private GameObject _storePage;
        private GameObject _walletPage;
        private GameObject _walletHome;
        private GameObject _hostToolsPage;
        private GameObject _addPage;
        private GameObject _sendPanel;
        private GameObject _hostToolsButton;
        private TextMeshProUGUI _hostToolsLabel;

        private RectTransform _storeContent;
        private GridLayoutGroup _storeGrid;
        private RectTransform _contactsContent;
        private RectTransform _moneyHistoryContent;
        private RectTransform _purchaseHistoryContent;
        private RectTransform _addContent;
        private TMP_InputField _storeSearch;
        private TMP_InputField _addSearch;
        private TextMeshProUGUI _sizeLabel;
        private TextMeshProUGUI _sendHint;
        private TextMeshProUGUI _selectedNameLabel;
        private TextMeshProUGUI _cartTitleLabel;
        private TextMeshProUGUI _cartTotalLabel;
        private Button _checkoutButton;
        private Button _sendButton;
        private Button _requestButton;
        private RectTransform _cartContent;

        private ScrollRect _storeScroll;
        private RectTransform _storePurchaseContent;
        private RectTransform _hostGroupsContent;
        private RectTransform _hostWalletsContent;
        private RectTransform _hostLobbyContent;
        private GameObject _groupPopup;
        private TMP_InputField _groupNameInput;
        private float _lastStoreViewW = -1f;
        private int _cartRevision;

        private int _selectedActor;
        private ushort _priceEditId;

        private Character _heldCharacter;
        private Vector2Int _lastScreen;
        /// <summary>
        /// Cursor state saved by Open just before it unlocks and shows the cursor.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevCursorVisible;
        private Vector2 _frozenLook;
        /// <summary>
        /// Cleared when the menu is detached from the phone.
        /// </summary>
        private bool _hasFrozenLook;

        /// <summary>
        /// True while the UI lives under a phone RectTransform; the object's own overlay canvas and
        /// raycaster are disabled then.
        /// </summary>
        private bool _hosted;
        private Canvas _overlayCanvas;
        private GraphicRaycaster _overlayRaycaster;

        private bool _frameHosted;
        /// <summary>
        /// Layout the current UI tree was built for; compared with FrameFor's answer to choose
        /// between a light refresh and a full rebuild.
        /// </summary>
        private ShopFrame _frameKind;
        private GameObject _blackout;
        private GameObject _splash;
        private Image _splashBg;
        private Image _splashLogo;
        /// <summary>
        /// While this or _opening is set, ApplyFrame and ApplyPhoneOrientation return early, so
        /// rotations during a swap or the opening splash are deferred rather than started on top of
        /// them.
        /// </summary>
        private bool _swapping;
        private bool _opening;

        private RectTransform _phoneHost;

        private GameObject _titleBar;
        private GameObject _tabs;
        private GameObject _footer;
        private VerticalLayoutGroup _panelLayout;
        private GameObject _storeBody;
        private GameObject _storeItemsCol;
        private GameObject _storeSideCol;
        private GameObject _sideCartPanel;
        private GameObject _sideBuyPanel;
        private GameObject _sideCartTab;
        private GameObject _sideBuyTab;
        private GameObject _sideTabs;
        private GameObject _cartMetaRow;
        private GameObject _cartBtns;
        private GameObject _walletSendRow;
        private GameObject _walletHead;
        private GameObject _walletMobile;
        private RectTransform _walletMobileContent;
        private GameObject _hostMobile;
        private RectTransform _hostMobileContent;
        private GameObject _hostBackButton;
        private GameObject _zoomMinus;
        private GameObject _zoomPlus;
        private GameObject _walletPeopleCol;
        private GameObject _walletMainCol;
        private GameObject _walletBuyCol;
        private GameObject _hostBody;
        private GameObject _hostGroupsCol;
        private GameObject _hostWalletsCol;
        private GameObject _hostLobbyCol;
        private GameObject _storeTail;
        private GameObject _walletTail;
        private GameObject _hostTail;
        private GameObject _optsButton;
        private GameObject _optsPage;
        private GameObject _storeTools;

        private GameObject _storeDock;
        private GameObject _storeDockCart;
        private GameObject _storeDockBuy;
        private GameObject _storeSheet;
        private GameObject _storeSheetCard;
        private TextMeshProUGUI _dockCartLabel;
        private bool _storeSheetOpen;

        private TextMeshProUGUI _optsPauseLbl;
        private TextMeshProUGUI _optsPopupsLbl;
        private TextMeshProUGUI _optsAutoLbl;
        private TextMeshProUGUI _optsLandLbl;
        private GameObject _optsLandRow;
        private GameObject _optsAutoRow;
        private GameObject _optsLuggageRow;
        private TextMeshProUGUI _cartBalanceLabel;
        /// <summary>
        /// Host size recorded after a frame is applied; zero when not hosted.
        /// </summary>
        private Vector2 _lastHostSize;

        public static bool IsOpen
        {
            // Counts only the overlay form: a menu that is hosted in the phone, hidden or inactive
            // reports false.
            get { return _instance != null && _instance._visible && !_instance._hosted && _instance.gameObject.activeInHierarchy; }
        }

        public static void EnsureCreated()
        {
            // Creates the object once and leaves it inactive until Open or a phone attach
            // activates it.
            if (_instance != null) return;
            GameObject go = new GameObject("SSS_ShopMenu");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ShopMenu>();
            go.SetActive(false);
        }

        public static void Toggle()
        {
            // A second call in the same frame is ignored, so two input paths firing together don't
            // open and then instantly close the menu.
            if (Time.frameCount == _toggleFrame) return;
            _toggleFrame = Time.frameCount;
            EnsureCreated();
            // Order matters: an open overlay closes first, then the phone app gets a chance to
            // handle the toggle, then a still-visible hosted menu is closed, and only then does
            // the overlay open.
            if (_instance._visible && !_instance._hosted) { _instance.CloseInternal(); return; }
            if (PhoneShopApp.TryToggle()) return;
            if (_instance._visible) { _instance.CloseInternal(); return; }
            _instance.Open();
        }

        public static void OnAfterSceneLoad()
        {
            ShopUi.InvalidateButtonDonor();
            // On the first load the instance is only created; later loads close or detach
            // whichever form is showing before TearDown runs.
            if (_instance == null) { EnsureCreated(); return; }
            if (_instance._hosted) _instance.DetachFromPhoneInternal();
            else if (_instance._visible) _instance.CloseInternal();
            _instance.TearDown();
        }

        public static void OnCatalogReady()
        {
            if (_instance != null && _instance._visible) _instance.RefreshAll();
        }

        public static void RefreshIfOpen()
        {
            if (_instance != null && _instance._visible) _instance.RefreshChrome();
        }

        public static void RefreshStatusIfOpen()
        {
            if (_instance != null && _instance._visible && _instance._statusLabel != null)
            {
                _instance._statusLabel.text = ShopNet.StatusText;
                // Shown as RefreshChrome shows it, so a status set while the line is hidden appears.
                _instance._statusLabel.gameObject.SetActive(!_instance._hosted && !string.IsNullOrEmpty(ShopNet.StatusText));
            }
        }

        public static void RebuildStoreIfOpen()
        {
            // Also needs _built, since there is no store to rebuild until the UI tree exists.
            if (_instance != null && _instance._visible && _instance._built) _instance.RebuildStore();
        }

        internal static void InjectPauseButton(PauseMenuMainPage page)
        {
            if (page == null) return;
            // Clones a pause-menu button into a shop button next to it. An earlier clone found by
            // name is reused, so repeated calls don't stack copies, and any exception is logged
            // instead of reaching the pause menu.
            try
            {
                Button donor = ShopUi.GetPauseMenuDonor(page);
                if (donor == null) return;
                Transform parent = donor.transform.parent;
                Transform existing = parent.Find("SSS_PauseShop");
                GameObject go = existing != null ? existing.gameObject : null;
                if (go == null)
                {
                    go = Instantiate(donor.gameObject, parent, false);
                    go.name = "SSS_PauseShop";
                    // Localization components are removed so they can't overwrite the custom
                    // label.
                    foreach (LocalizedText localized in go.GetComponentsInChildren<LocalizedText>(true))
                        Destroy(localized);
                    TextMeshProUGUI label = go.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null) label.text = "Summit Shop";
                    RectTransform rt = go.GetComponent<RectTransform>();
                    RectTransform donorRt = donor.GetComponent<RectTransform>();
                    // Placed 56 units below the donor; this runs only when the clone is created,
                    // so a reused clone keeps its position.
                    if (rt != null && donorRt != null)
                        rt.anchoredPosition = donorRt.anchoredPosition + new Vector2(0f, -56f);
                }
                Button b = go.GetComponent<Button>();
                if (b != null)
                {
                    // Listeners are cleared first so Toggle ends up bound exactly once however
                    // often this runs.
                    b.onClick.RemoveAllListeners();
                    b.onClick.AddListener(Toggle);
                }
                // Visibility follows the config setting on every call, including for a reused
                // clone.
                go.SetActive(Plugin.GetShowPauseMenuButton());
            }
            catch (Exception ex) { Plugin.LogError("Pause button inject failed: " + ex.Message); }
        }

        private void Open()
        {
            _visible = true;
            gameObject.SetActive(true);
            HideSplash();

            // A tree built for a phone frame can't serve as the overlay, so it is torn down and
            // rebuilt as Overlay.
            if (!_built || _frameKind != ShopFrame.Overlay || _panel == null)
            {
                if (_built) TearDownUi(true);
                Build(ShopFrame.Overlay);
            }
            if (_panel != null) _panel.gameObject.SetActive(true);

            CacheOverlay();
            if (_overlayCanvas != null) _overlayCanvas.enabled = true;
            if (_overlayRaycaster != null) _overlayRaycaster.enabled = true;

            // Saved before they are overwritten below.
            _prevLock = Cursor.lockState;
            _prevCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ApplyInputBlock(true);
            CaptureLook();

            // Every overlay open starts with the add list and host tools closed.
            _addOpen = false;
            _hostToolsOpen = false;
            if (!_storeBuilt) RefreshAll();
            else RefreshChrome();
            // Layout is forced now so ApplyStoreLayout works from settled sizes rather than the
            // previous frame's.
            Canvas.ForceUpdateCanvases();
            if (_panel != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            if (_tab == 0 && !_addOpen) ApplyStoreLayout();
            // Fonts are applied once per object lifetime; later opens skip this.
            if (!_fontsApplied) { ShopUi.ApplyAllFonts(transform); _fontsApplied = true; }
        }

        internal static void AttachToPhone(RectTransform parent, bool landscape)
        {
            EnsureCreated();
            _instance.AttachToPhoneInternal(parent, landscape);
        }

        internal static void ApplyPhoneOrientation(bool landscape)
        {
            // Ignored while opening or swapping; CoOpenPhone checks the frame again when it ends.
            if (_instance == null || !_instance._hosted || _instance._opening || _instance._swapping) return;
            try
            {
                _instance.ApplyFrame(true, landscape);
                if (_instance.isActiveAndEnabled) _instance.StartCoroutine(_instance.CoApplyOrientation(landscape));
            }
            catch (Exception ex) { Plugin.LogError("Phone orientation failed: " + ex); }
        }

        private IEnumerator CoApplyOrientation(bool landscape)
        {
            // Reapplies the frame on each of the next four frames, reading the device orientation
            // each time, so a value that changes during those frames is picked up; it stops if the
            // menu is detached or a swap begins.
            for (int i = 0; i < 4; i++)
            {
                yield return null;
                if (!_hosted || _swapping) yield break;
                bool final;
                if (PhoneShopApp.TryGetLandscape(out final)) landscape = final;
                ApplyFrame(true, landscape);
            }
        }

        internal static void DetachFromPhone()
        {
            if (_instance != null) _instance.DetachFromPhoneInternal();
        }

        internal static bool TryHostedBack()
        {
            // True only when hosted and some open layer of the menu consumed the back action;
            // false leaves the back press to the caller.
            return _instance != null && _instance._hosted && _instance.HandleHostedBack();
        }

        internal static bool OwnsUi(GameObject go)
        {
            if (_instance == null || go == null) return false;
            // Also checks the panel and popups directly, because once reparented under the phone
            // they no longer sit beneath this component.
            if (go.GetComponentInParent<ShopMenu>() != null) return true;
            if (_instance._panel != null && go.transform.IsChildOf(_instance._panel)) return true;
            if (_instance._pricePopup != null && go.transform.IsChildOf(_instance._pricePopup.transform)) return true;
            if (_instance._groupPopup != null && go.transform.IsChildOf(_instance._groupPopup.transform)) return true;
            if (_instance._optsPage != null && go.transform.IsChildOf(_instance._optsPage.transform)) return true;
            return false;
        }

        private void AttachToPhoneInternal(RectTransform parent, bool landscape)
        {
            // Resets editing, the add list and host tools, and shows the splash at once; the build
            // runs in CoOpenPhone, or right away when the object can't run coroutines.
            if (parent == null) return;
            _hosted = true;
            _visible = true;
            _editing = false;
            _addOpen = false;
            _hostToolsOpen = false;
            _phoneHost = parent;
            gameObject.SetActive(true);
            ShowSplash(parent, landscape);
            if (isActiveAndEnabled) StartCoroutine(CoOpenPhone(parent, landscape));
            else OpenPhoneNow(parent, landscape);
        }

        private void DetachFromPhoneInternal()
        {
            // Moves the panel and popups back under this object, hides them, and deactivates the
            // whole menu.
            if (!_hosted) return;
            HideSplash();
            CloseStoreSheet();
            ReparentUi(transform);
            if (_panel != null) _panel.gameObject.SetActive(false);
            _phoneHost = null;
            _hosted = false;
            _visible = false;
            _hasFrozenLook = false;
            // Deactivating the menu below stops a frame swap midway, so its flag is cleared here
            // or later rotations would be ignored for good.
            _swapping = false;
            if (_pricePopup != null) _pricePopup.SetActive(false);
            if (_groupPopup != null) _groupPopup.SetActive(false);
            // Search fields lose focus so they stop capturing typing once the phone closes.
            if (_storeSearch != null) _storeSearch.DeactivateInputField(false);
            if (_addSearch != null) _addSearch.DeactivateInputField(false);
            ShopUi.ReleaseUiFocus();
            // When the local player is host, the catalog and the default preset are saved;
            // failures are swallowed so detaching always completes.
            if (ShopNet.IsHost)
            {
                try { ShopCatalog.SaveNow(); } catch { }
                try { ShopPresetStore.SaveDefaultQuiet(); } catch { }
            }
            gameObject.SetActive(false);
        }

        private IEnumerator CoOpenPhone(RectTransform parent, bool landscape)
        {
            _opening = true;
            // Unscaled time, so the splash timing is unaffected by the game's time scale.
            float start = Time.unscaledTime;
            yield return null;
            yield return null;

            OpenPhoneNow(parent, landscape);

            // CoFillStore runs as a nested coroutine, so the steps below wait until it finishes.
            if (!_storeBuilt) yield return CoFillStore();
            if (_panel != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            RefreshChrome();
            if (_tab == 0 && !_addOpen && _storeBuilt) ApplyStoreLayout();

            while (Time.unscaledTime - start < 0.45f) yield return null;
            HideSplash();
            _opening = false;

            // ApplyFrame was blocked while _opening was set, so this catches a rotation that
            // happened during the splash.
            if (FrameFor(true, landscape) != _frameKind) ApplyFrame(true, landscape);
        }

        private void OpenPhoneNow(RectTransform parent, bool landscape)
        {
            // Reuses the existing tree only if it was built for the wanted phone frame.
            ShopFrame want = FrameFor(true, landscape);
            if (!_built || _frameKind != want || _panel == null)
            {
                if (_built) TearDownUi(true);
                Build(want);
            }

            CacheOverlay();
            // The object's own canvas and raycaster are switched off so the UI renders and takes
            // clicks only through the phone host.
            if (_overlayCanvas != null) _overlayCanvas.enabled = false;
            if (_overlayRaycaster != null) _overlayRaycaster.enabled = false;

            ReparentUi(parent);
            if (_panel != null)
            {
                _panel.gameObject.SetActive(true);
                ShopUi.IgnoreLayout(_panel.gameObject, true);
                ShopUi.Stretch(_panel, 0f, 0f);
            }
            PrepareHostedOverlay(_pricePopup);
            PrepareHostedOverlay(_groupPopup);
            // Shown again after the panel is placed so the splash is the last sibling and covers
            // the new UI.
            ShowSplash(parent, landscape);
        }

        private void ShowSplash(RectTransform parent, bool landscape)
        {
            if (parent == null) return;
            EnsureSplash();
            bool useWide = landscape;
            bool aspect;
            // The host's aspect, when it can be read, wins over the passed flag.
            if (TryReadHostAspect(out aspect)) useWide = aspect;

            if (_splashBg != null)
            {
                // Falls back to the tall image when the wide one can't be loaded.
                Sprite bg = ShopArt.Sprite(useWide ? "splash-bg-wide.jpg" : "splash-bg-tall.jpg")
                            ?? ShopArt.Sprite("splash-bg-tall.jpg");
                if (bg != null) _splashBg.sprite = bg;
                _splashBg.color = Color.white;
                _splashBg.preserveAspect = false;
            }
            if (_splashLogo != null)
            {
                Sprite logo = ShopArt.Sprite("splash-logo.jpg");
                if (logo != null) _splashLogo.sprite = logo;
                _splashLogo.preserveAspect = true;
                _splashLogo.color = Color.white;
            }

            _splash.transform.SetParent(parent, false);
            ShopUi.IgnoreLayout(_splash, true);
            ShopUi.Stretch(_splash.GetComponent<RectTransform>(), 0f, 0f);
            _splash.SetActive(true);
            // Last sibling draws above the panel and popups.
            _splash.transform.SetAsLastSibling();
        }

        private void HideSplash()
        {
            if (_splash == null) return;
            _splash.SetActive(false);
            // Parked back under this object so it isn't left inside the phone host.
            _splash.transform.SetParent(transform, false);
        }

        private void EnsureSplash()
        {
            // Created once; the flat colour and white sprite show until ShowSplash assigns
            // artwork.
            if (_splash != null) return;
            _splash = new GameObject("ShopSplash", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _splashBg = _splash.GetComponent<Image>();
            _splashBg.sprite = ShopUi.WhiteSprite();
            _splashBg.color = new Color(0.85f, 0.62f, 0.12f, 1f);
            // Takes clicks so the UI under the splash can't be used while it is up.
            _splashBg.raycastTarget = true;

            GameObject logo = new GameObject("Logo", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            logo.transform.SetParent(_splash.transform, false);
            _splashLogo = logo.GetComponent<Image>();
            _splashLogo.sprite = ShopUi.WhiteSprite();
            _splashLogo.preserveAspect = true;
            _splashLogo.raycastTarget = false;
            RectTransform logoRt = logo.GetComponent<RectTransform>();
            // The logo fills a middle band: 80% of the width (0.1 to 0.9) and 40% of the height
            // (0.3 to 0.7).
            logoRt.anchorMin = new Vector2(0.1f, 0.3f);
            logoRt.anchorMax = new Vector2(0.9f, 0.7f);
            logoRt.offsetMin = Vector2.zero;
            logoRt.offsetMax = Vector2.zero;
        }

        private void CacheOverlay()
        {
            // Looked up lazily; either may be null, and callers check before using them.
            if (_overlayCanvas == null) _overlayCanvas = GetComponent<Canvas>();
            if (_overlayRaycaster == null) _overlayRaycaster = GetComponent<GraphicRaycaster>();
        }

        private void ReparentUi(Transform parent)
        {
            if (parent == null) return;
            // The panel and both popups move together; passing false keeps their local layout
            // values instead of preserving world position.
            if (_panel != null) _panel.SetParent(parent, false);
            if (_pricePopup != null) _pricePopup.transform.SetParent(parent, false);
            if (_groupPopup != null) _groupPopup.transform.SetParent(parent, false);
        }

        private static void PrepareHostedOverlay(GameObject popup)
        {
            if (popup == null) return;
            // Popups are stretched over their whole parent, with layout ignored, so they cover the
            // phone screen.
            ShopUi.IgnoreLayout(popup, true);
            ShopUi.Stretch(popup.GetComponent<RectTransform>(), 0f, 0f);
        }

        private bool HandleHostedBack()
        {
            // Each back press closes one layer, in a fixed priority: store sheet, price popup, tab
            // 2 back to the store, group popup, add list, host tools.
            if (_storeSheetOpen) { CloseStoreSheet(); return true; }
            if (_pricePopup != null && _pricePopup.activeSelf) { _pricePopup.SetActive(false); return true; }
            if (_tab == 2) { ShowTab(0); return true; }
            if (_groupPopup != null && _groupPopup.activeSelf) { _groupPopup.SetActive(false); return true; }
            // Leaving the add list rebuilds the store only if it was never filled.
            if (_addOpen) { _addOpen = false; RefreshChrome(); if (_tab == 0 && !_storeBuilt) RebuildStore(); return true; }
            if (_hostToolsOpen) { CloseHostTools(); return true; }
            return false;
        }

        private void ApplyFrame(bool hosted, bool landscape)
        {
            try
            {
                // Returns early during a swap or the opening splash; CoOpenPhone rechecks the
                // frame when it finishes.
                if (_swapping || _opening) return;

                bool device;
                // When hosted, the device orientation overrides the passed flag.
                if (hosted && PhoneShopApp.TryGetLandscape(out device)) landscape = device;

                ShopFrame want = FrameFor(hosted, landscape);
                _hosted = hosted;
                _frameHosted = hosted;
                // Only PhoneTall clears this, so the overlay also counts as wide.
                _phoneWide = (want != ShopFrame.PhoneTall);

                // Same frame kind: only the chrome and the store layout are refreshed, with no
                // rebuild.
                if (want == _frameKind && _built && _panel != null)
                {
                    ApplyCurrentChrome();
                    RefreshChrome();
                    if (_tab == 0 && !_addOpen) ApplyStoreLayout();
                    _lastHostSize = hosted ? HostedHostSize() : Vector2.zero;
                    return;
                }

                // A different frame kind needs a full rebuild, done under a blackout in a
                // coroutine, or immediately when coroutines can't run.
                if (isActiveAndEnabled) StartCoroutine(CoSwapFrame(want, hosted));
                else SwapFrameNow(want, hosted);
            }
            catch (Exception ex) { Plugin.LogError("Shop frame failed: " + ex); }
        }

        private ShopFrame FrameFor(bool hosted, bool landscape)
        {
            // Overlay when not hosted; otherwise ResolveHostedWide picks between the two phone
            // frames.
            if (!hosted) return ShopFrame.Overlay;
            bool wide = ResolveHostedWide(true, landscape);
            return wide ? ShopFrame.PhoneWide : ShopFrame.PhoneTall;
        }

        private IEnumerator CoSwapFrame(ShopFrame want, bool hosted)
        {
            // A swap requested while another runs exits at once.
            if (_swapping) yield break;
            _swapping = true;
            HideSplash();

            // The cover goes over the phone host when hosted, otherwise over this object.
            Transform cover = hosted && _panel != null && _panel.parent != null ? _panel.parent : transform;
            SetBlackout(true, cover);
            // One frame passes with the cover up before the teardown, so the rebuild happens out
            // of sight.
            yield return null;

            SwapFrameNow(want, hosted);
            yield return null;
            if (hosted) yield return CoFillStore();
            if (_panel != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            RefreshAll();
            if (!_fontsApplied) { ShopUi.ApplyAllFonts(transform); _fontsApplied = true; }
            // The cover stays one more frame after the refresh so layout can settle before it
            // drops.
            yield return null;

            SetBlackout(false, cover);
            _swapping = false;
            _lastHostSize = hosted ? HostedHostSize() : Vector2.zero;
        }

        private void SwapFrameNow(ShopFrame want, bool hosted)
        {
            Transform host = transform;
            // The phone parent is read from the old panel before TearDownUi, since the rebuilt
            // panel has not been placed yet.
            if (hosted && _panel != null && _panel.parent != null) host = _panel.parent;

            TearDownUi(true);
            Build(want);

            // A hosted rebuild repeats the OpenPhoneNow placement: reparent, stretch, and disable
            // the overlay canvas and raycaster.
            if (hosted)
            {
                ReparentUi(host);
                if (_panel != null)
                {
                    ShopUi.IgnoreLayout(_panel.gameObject, true);
                    ShopUi.Stretch(_panel, 0f, 0f);
                }
                PrepareHostedOverlay(_pricePopup);
                PrepareHostedOverlay(_groupPopup);
                CacheOverlay();
                if (_overlayCanvas != null) _overlayCanvas.enabled = false;
                if (_overlayRaycaster != null) _overlayRaycaster.enabled = false;
            }
            ApplyCurrentChrome();
        }

        private void SetBlackout(bool on, Transform parent)
        {
            if (on)
            {
                // Created once and reused across swaps.
                if (_blackout == null)
                {
                    _blackout = new GameObject("ShopBlackout", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    Image img = _blackout.GetComponent<Image>();
                    img.sprite = ShopUi.WhiteSprite();
                    img.color = Color.black;
                    img.raycastTarget = true;
                }
                if (parent != null) _blackout.transform.SetParent(parent, false);
                ShopUi.IgnoreLayout(_blackout, true);
                ShopUi.Stretch(_blackout.GetComponent<RectTransform>(), 0f, 0f);
                _blackout.SetActive(true);
                // Stretched and made last sibling so it covers everything under the given parent
                // and blocks clicks.
                _blackout.transform.SetAsLastSibling();
                return;
            }
            // Turning it off only hides it; it stays under its last parent.
            if (_blackout != null) _blackout.SetActive(false);
        }
    }
}
