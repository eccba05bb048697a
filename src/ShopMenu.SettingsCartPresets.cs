/*
 * Builds and runs the shop menu's settings page, the player's cart, the host's named presets, and
 * per-frame input and layout upkeep. Each settings toggle flips a Plugin config entry and then
 * redraws its label through RefreshOptsLabels, while the luggage fields write clamped numbers into
 * config on each edit. The cart maps item id to quantity; each change bumps _cartRevision and
 * calls UpdateCartChrome, RefreshCartPanel rebuilds the rows and enables checkout only when the
 * balance covers the total, and CheckoutCart sends sorted id and quantity arrays to ShopNet.
 * Preset Save, Load and Delete all act on _presetName, which both the text field and the picker
 * set. Update, LateUpdate and OnRectTransformDimensionsChange handle Escape, look freezing, phone
 * framing and store relayout, and a Harmony postfix keeps game input blocked while the menu is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    using Player = Photon.Realtime.Player;

    internal sealed partial class ShopMenu : MonoBehaviour
    {
        /// <summary>
        /// Builds the settings page inside a scroll view, then hides it. Each toggle button's text
        /// child is stored in a field so RefreshOptsLabels can rewrite it as "name: on/off". The
        /// auto-wallet, landscape and luggage rows are also stored in fields as GameObjects. The
        /// preset picker starts hidden and is only filled when it is shown.
        /// </summary>
        private void BuildOptsPage()
        {
            _optsPage = Page("OptsPage");
            RectTransform optsContent;
            ShopUi.CreateScrollView(_optsPage.transform, out optsContent);
            ShopUi.AddVerticalLayout(optsContent.gameObject, 8f, new RectOffset(8, 8, 8, 8));
            // PreferredSize makes the content as tall as its laid-out children, so the scroll view
            // can scroll past the visible area.
            optsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ShopUi.CreateLabel(optsContent, "T", "Settings", 20f, FontStyles.Normal, TextAlignmentOptions.Center);
            var hint = ShopUi.CreateLabel(optsContent, "H",
                "Open key is in phone Settings → Controls when PiPhone is installed.",
                13f, FontStyles.Normal, TextAlignmentOptions.Center);
            hint.color = ShopUi.CreamDim;
            ShopUi.WrapInside(hint);
            ShopUi.MakeNonCollapsing(hint.gameObject, 32f, 0f);

            var pause = ShopUi.CreatePlainButton(optsContent, "Pause button", TogglePauseCfg, new Vector2(240f, 34f), 15f);
            // Passing true finds the text child even while it is inactive. The label is filled in
            // later by RefreshOptsLabels, not by the button's own caption.
            _optsPauseLbl = pause.GetComponentInChildren<TextMeshProUGUI>(true);
            var pops = ShopUi.CreatePlainButton(optsContent, "Coin popups", TogglePopupsCfg, new Vector2(240f, 34f), 15f);
            _optsPopupsLbl = pops.GetComponentInChildren<TextMeshProUGUI>(true);
            var auto = ShopUi.CreatePlainButton(optsContent, "Auto wallets", ToggleAutoCfg, new Vector2(240f, 34f), 15f);
            _optsAutoRow = auto.gameObject;
            _optsAutoLbl = auto.GetComponentInChildren<TextMeshProUGUI>(true);
            var land = ShopUi.CreatePlainButton(optsContent, "Always landscape", ToggleLandCfg, new Vector2(260f, 34f), 15f);
            _optsLandRow = land.gameObject;
            _optsLandLbl = land.GetComponentInChildren<TextMeshProUGUI>(true);

            // Luggage coins – inline numeric min/max (saved on each edit).
            var lugg = new GameObject("Luggage", typeof(RectTransform));
            _optsLuggageRow = lugg;
            lugg.transform.SetParent(optsContent, false);
            ShopUi.MakeNonCollapsing(lugg, 36f, 0f);
            var lh = ShopUi.AddHorizontalLayout(lugg, 6f);
            lh.childAlignment = TextAnchor.MiddleCenter;
            ShopUi.WrapInside(ShopUi.CreateLabel(lugg.transform, "L", "Coins in luggage Min/Max", 13f, FontStyles.Normal, TextAlignmentOptions.Left));
            // The field starts from the current config value, formatted with the invariant
            // culture. Text that does not parse as an int is ignored, and negative numbers are
            // clamped to zero, so "-5" saves 0. Nothing is saved when the plugin or its config
            // entry is absent.
            ShopUi.CreateIntField(lugg.transform, Plugin.LuggageMinCoinsValue().ToString(CultureInfo.InvariantCulture), (s) =>
            {
                int v;
                if (Plugin.Instance != null && Plugin.Instance.LuggageMinCoins != null &&
                    int.TryParse(s, out v))
                {
                    Plugin.Instance.LuggageMinCoins.Value = Math.Max(0, v);
                }
            }, 56f);
            // The maximum is clamped to at least the current minimum. For example, with a minimum
            // of 20, typing "5" saves 20.
            ShopUi.CreateIntField(lugg.transform, Plugin.LuggageMaxCoinsValue().ToString(CultureInfo.InvariantCulture), (s) =>
            {
                int v;
                if (Plugin.Instance != null && Plugin.Instance.LuggageMaxCoins != null &&
                    int.TryParse(s, out v))
                {
                    Plugin.Instance.LuggageMaxCoins.Value = Math.Max(Plugin.LuggageMinCoinsValue(), v);
                }
            }, 56f);

            // A horizontal row holds the name field, then Save, then Load (which only opens or
            // closes the picker), then Delete.
            _presetRow = new GameObject("Presets", typeof(RectTransform));
            _presetRow.transform.SetParent(optsContent, false);
            ShopUi.MakeNonCollapsing(_presetRow, 40f, 0f);
            ShopUi.AddHorizontalLayout(_presetRow, 6f);
            _presetField = ShopUi.CreateTextField(_presetRow.transform, "Preset name", 40);
            _presetName = ShopPresetStore.DefaultName;
            _presetField.text = _presetName;
            // _presetName follows every keystroke, and a null value becomes empty. Save, Load and
            // Delete pass this raw text to ShopPresetStore; status messages show
            // ShopPresetStore.Sanitize of it.
            _presetField.onValueChanged.AddListener((s) => { _presetName = s ?? string.Empty; });
            ShopUi.CreatePlainButton(_presetRow.transform, "Save", SavePreset, new Vector2(90f, 34f), 18f);
            ShopUi.CreatePlainButton(_presetRow.transform, "Load", TogglePresetPicker, new Vector2(90f, 34f), 18f);
            ShopUi.CreatePlainButton(_presetRow.transform, "Delete", DeletePreset, new Vector2(90f, 34f), 18f);

            // Named-preset picker: shown under the row when Load is tapped. Picking a
            // preset fills the name field so Save/Load/Delete all act on it.
            _presetPicker = new GameObject("PresetPicker", typeof(RectTransform));
            _presetPicker.transform.SetParent(optsContent, false);
            ShopUi.MakeNonCollapsing(_presetPicker, 140f, 0f);
            ShopUi.AddVerticalLayout(_presetPicker, 4f, new RectOffset(4, 4, 4, 4));
            var pickHint = ShopUi.CreateLabel(_presetPicker.transform, "PickHint", "Tap a preset to load it.",
                13f, FontStyles.Normal, TextAlignmentOptions.Center);
            pickHint.color = ShopUi.CreamDim;
            // The inner scroll view is fixed at 110 units high inside the 140-unit picker, which
            // leaves room for the hint line above it. Its content grows as preset buttons are
            // added.
            var presetScroll = ShopUi.CreateScrollView(_presetPicker.transform, out _presetPickerContent);
            ShopUi.SetFixedHeight(presetScroll.gameObject, 110f);
            ShopUi.AddVerticalLayout(_presetPickerContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _presetPickerContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _presetPicker.SetActive(false);
            _optsPage.SetActive(false);
            // Filling the labels now means the buttons show the current config state the first
            // time the page is opened.
            RefreshOptsLabels();
        }

        /// <summary>
        /// Reads each setting through its Plugin getter and rewrites the matching label. The
        /// landscape label reads "Always landscape (app)", not the button's initial caption.
        /// </summary>
        private void RefreshOptsLabels()
        {
            SetOptLabel(_optsPauseLbl, "Pause button", Plugin.GetShowPauseMenuButton());
            SetOptLabel(_optsPopupsLbl, "Coin popups", Plugin.GetShowCoinPopups());
            SetOptLabel(_optsAutoLbl, "Auto wallets", Plugin.GetAutoCreateWallets());
            SetOptLabel(_optsLandLbl, "Always landscape (app)", Plugin.GetAlwaysOpenLandscape());
        }

        /// <summary>
        /// A null label is skipped. For example, ("Coin popups", true) gives "Coin popups: on".
        /// </summary>
        private static void SetOptLabel(TextMeshProUGUI label, string name, bool on)
        {
            if (label != null)
            {
                label.text = name + (on ? ": on" : ": off");
            }
        }

        /// <summary>
        /// The method is static so it can be passed as a button callback. It reads the current
        /// value through the getter and writes the opposite, but only when both the plugin and the
        /// config entry exist. The label redraw is attempted either way.
        /// </summary>
        private static void TogglePauseCfg()
        {
            if (Plugin.Instance != null && Plugin.Instance.ShowPauseMenuButton != null)
            {
                Plugin.Instance.ShowPauseMenuButton.Value = !Plugin.GetShowPauseMenuButton();
            }
            // Only the live menu instance holds the labels, so the redraw is skipped while no menu
            // exists.
            if (_instance != null) _instance.RefreshOptsLabels();
        }

        private static void TogglePopupsCfg()
        {
            if (Plugin.Instance != null && Plugin.Instance.ShowCoinPopups != null)
            {
                Plugin.Instance.ShowCoinPopups.Value = !Plugin.GetShowCoinPopups();
            }
            if (_instance != null) _instance.RefreshOptsLabels();
        }

        /// <summary>
        /// Flips the auto-wallet setting in the same way as the other toggles.
        /// </summary>
        private static void ToggleAutoCfg()
        {
            if (Plugin.Instance != null && Plugin.Instance.AutoCreateWallets != null)
            {
                Plugin.Instance.AutoCreateWallets.Value = !Plugin.GetAutoCreateWallets();
            }
            if (_instance != null) _instance.RefreshOptsLabels();
        }

        /// <summary>
        /// After flipping, the landscape preference is read back through the getter and passed to
        /// PhoneShopApp. That way the phone gets the stored value, even when the write was skipped
        /// because the config entry was missing.
        /// </summary>
        private static void ToggleLandCfg()
        {
            if (Plugin.Instance != null && Plugin.Instance.AlwaysOpenLandscape != null)
            {
                Plugin.Instance.AlwaysOpenLandscape.Value = !Plugin.GetAlwaysOpenLandscape();
            }
            PhoneShopApp.ApplyLandscapePref(Plugin.GetAlwaysOpenLandscape());
            if (_instance != null) _instance.RefreshOptsLabels();
        }

        /// <summary>
        /// These are filter texts, amounts and a note for other parts of the menu; both amount
        /// fields start at 10.
        /// </summary>
        private string _storeFilter = string.Empty;
        private string _addFilter = string.Empty;
        private int _amount = 10;
        private int _adjust = 10;
        private string _note = string.Empty;

        // Host-only preset state.
        private string _presetName = string.Empty;

        /// <summary>
        /// Clears the name input so an earlier entry does not carry over. SetAsLastSibling puts the
        /// popup last among its siblings, so it draws above them.
        /// </summary>
        private void OpenGroupPopup()
        {
            if (_groupNameInput != null)
            {
                _groupNameInput.text = string.Empty;
            }
            if (_groupPopup != null)
            {
                _groupPopup.SetActive(true);
                _groupPopup.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// A blank or whitespace-only name sets a status message and leaves the popup open.
        /// Otherwise the group is created, ShopNet.HostDataChanged is called, and the popup is
        /// closed.
        /// </summary>
        private void ConfirmCreateGroup()
        {
            string name = _groupNameInput != null ? _groupNameInput.text : string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                ShopNet.SetStatus("Enter a group name.");
                return;
            }

            WalletStore.CreateGroup(name);
            ShopNet.HostDataChanged();
            if (_groupPopup != null)
            {
                _groupPopup.SetActive(false);
            }
        }

        // Player-side cart
        private readonly Dictionary<ushort, int> _cart = new Dictionary<ushort, int>();

        private int _hostUiStamp = -1;
        private int _drawnCartRevision = -1;
        /// <summary>
        /// The starting value int.MinValue marks that no balance has been drawn yet.
        /// </summary>
        private int _drawnCartBalance = int.MinValue;
        /// <summary>
        /// A value of -1 means no add-picker rebuild is pending. Update rebuilds the picker once
        /// unscaledTime reaches this time, then sets it back to -1.
        /// </summary>
        private float _addFilterAt = -1f;
        private bool _phoneWide = true;
        private bool _showCartSide = true;
        /// <summary>
        /// These buffers are allocated once and reused across redraws. For example, _cartKeys is
        /// cleared and refilled on each RefreshCartPanel call.
        /// </summary>
        private readonly List<PeerWalletView> _peerBuf = new List<PeerWalletView>(8);
        private readonly List<ushort> _cartKeys = new List<ushort>(8);
        private readonly List<StoreCard> _storeCards = new List<StoreCard>(64);
        private readonly List<ContactRow> _contacts = new List<ContactRow>(8);
        private readonly LinePool _moneyLines = new LinePool();
        private readonly LinePool _purchaseLines = new LinePool();
        private readonly LinePool _storePurchaseLines = new LinePool();

        private static int _toggleFrame = -1;

        /// <summary>
        /// TryGetValue leaves qty at 0 for an id not yet in the cart, so a new item starts at 1 and
        /// an existing one goes up by one.
        /// </summary>
        private void AddToCart(ushort id)
        {
            int qty;
            _cart.TryGetValue(id, out qty);
            _cart[id] = qty + 1;
            ShopNet.SetStatus("Added to cart.");
            // Every cart change bumps the revision so the drawn cart, compared against
            // _drawnCartRevision, is known to be stale. _drawnCartRevision starts at -1, so the
            // first draw always happens.
            _cartRevision++;
            UpdateCartChrome();
        }

        /// <summary>
        /// Ids that are not in the cart are ignored. A result of zero or less removes the entry:
        /// qty 1 with delta -1 removes it, while qty 3 with delta -1 leaves 2.
        /// </summary>
        private void ChangeCartQty(ushort id, int delta)
        {
            int qty;
            if (!_cart.TryGetValue(id, out qty))
            {
                return;
            }

            qty += delta;
            if (qty <= 0)
            {
                _cart.Remove(id);
            }
            else
            {
                _cart[id] = qty;
            }

            _cartRevision++;
            UpdateCartChrome();
        }

        /// <summary>
        /// Returns early on an empty cart, so the revision is not bumped and the chrome is not
        /// redrawn.
        /// </summary>
        private void ClearCart()
        {
            if (_cart.Count == 0)
            {
                return;
            }

            _cart.Clear();
            _cartRevision++;
            UpdateCartChrome();
        }

        /// <summary>
        /// Sums quantities, not distinct items. For example, {5: 2, 9: 3} gives 5.
        /// </summary>
        private int CartCount()
        {
            int total = 0;
            foreach (var kvp in _cart)
            {
                total += kvp.Value;
            }
            return total;
        }

        /// <summary>
        /// Multiplies price by quantity in long arithmetic. For example, an item at 40 × 3 plus one
        /// at 15 × 2 gives 150.
        /// </summary>
        private int CartTotal()
        {
            int total = 0;
            foreach (var kvp in _cart)
            {
                ShopListing l;
                if (ShopCatalog.TryGet(kvp.Key, out l))
                {
                    // Items missing from the shop catalog add nothing to the total. A total past
                    // int range stays at int.MaxValue, so it never wraps to an affordable one.
                    total = (int)Math.Min(int.MaxValue, total + (long)l.Price * kvp.Value);
                }
            }
            return total;
        }

        /// <summary>
        /// Destroys and rebuilds every row on each call. When the menu is hosted, smaller fonts and
        /// controls are used. Afterwards it sets the total label and enables checkout only for a
        /// non-empty cart, an existing wallet and a balance at or above the total.
        /// </summary>
        private void RefreshCartPanel()
        {
            if (_cartContent == null)
            {
                return;
            }

            Clear(_cartContent);

            bool compact = _hosted;
            float nameFont = compact ? 12f : 15f;
            float controlH = compact ? 20f : 28f;
            float qtyBtnW = compact ? 20f : 26f;

            if (_cart.Count == 0)
            {
                var empty = ShopUi.CreateLabel(_cartContent, "Empty", "Your cart is empty.",
                    compact ? 12f : 16f, FontStyles.Normal, TextAlignmentOptions.Center);
                empty.color = ShopUi.CreamDim;
                // Uses the content width less 8 when it is wider than 8. Otherwise it falls back
                // to 180, for example before layout has given the content any width.
                float pw = _cartContent.rect.width > 8f ? _cartContent.rect.width - 8f : 180f;
                ShopUi.FitWrappedHeight(empty, compact ? 22f : 28f, pw);
            }
            else
            {
                _cartKeys.Clear();
                foreach (var kvp in _cart)
                {
                    _cartKeys.Add(kvp.Key);
                }
                // Sorting puts the rows in ascending id order, whatever order the dictionary
                // enumerates in.
                _cartKeys.Sort();

                float pw = _cartContent.rect.width > 8f ? _cartContent.rect.width - 8f : 180f;

                for (int i = 0; i < _cartKeys.Count; i++)
                {
                    ushort id = _cartKeys[i];
                    int qty = _cart[id];

                    string rowName = ItemCatalog.GetName(id);
                    int rowPrice = 0;
                    ShopListing l;
                    if (ShopCatalog.TryGet(id, out l))
                    {
                        // The shop listing's name replaces the item-catalog name unless it is
                        // empty. An id with no listing keeps its catalog name and shows a price of
                        // 0.
                        rowName = string.IsNullOrEmpty(l.Name) ? rowName : l.Name;
                        rowPrice = l.Price;
                    }

                    var row = new GameObject("C_" + id, typeof(RectTransform));
                    row.transform.SetParent(_cartContent, false);
                    var col = ShopUi.AddVerticalLayout(row, 1f, new RectOffset(0, 0, 1, 1));
                    col.childAlignment = TextAnchor.UpperLeft;
                    col.childForceExpandWidth = true;

                    var nameLabel = ShopUi.CreateLabel(row.transform, "N", rowName,
                        nameFont, FontStyles.Normal, TextAlignmentOptions.Left);
                    ShopUi.FitWrappedHeight(nameLabel, compact ? 16f : 20f, pw);

                    var qtyRow = new GameObject("Qty", typeof(RectTransform));
                    qtyRow.transform.SetParent(row.transform, false);
                    ShopUi.MakeNonCollapsing(qtyRow, controlH, 0f);
                    var qtyLayout = ShopUi.AddHorizontalLayout(qtyRow, 3f);
                    qtyLayout.childAlignment = TextAnchor.MiddleLeft;
                    qtyLayout.childForceExpandWidth = false;

                    // The id is declared inside the loop, so each button's closure captures its
                    // own row's id and not the last one.
                    ShopUi.CreatePlainButton(qtyRow.transform, "–", () => { ChangeCartQty(id, -1); },
                        new Vector2(qtyBtnW, controlH - 2f), compact ? 12f : 16f);

                    var qtyLabel = ShopUi.CreateLabel(qtyRow.transform, "Q", qty.ToString(CultureInfo.InvariantCulture),
                        nameFont, FontStyles.Normal, TextAlignmentOptions.Center);
                    ShopUi.MakeNonCollapsing(qtyLabel.gameObject, controlH - 2f, 18f);

                    ShopUi.CreatePlainButton(qtyRow.transform, "+", () => { ChangeCartQty(id, 1); },
                        new Vector2(qtyBtnW, controlH - 2f), compact ? 12f : 16f);

                    // The flexible spacer takes the leftover width, which pushes the price label
                    // to the right edge.
                    var sp = new GameObject("Sp", typeof(RectTransform));
                    sp.transform.SetParent(qtyRow.transform, false);
                    sp.AddComponent<LayoutElement>().flexibleWidth = 1f;
                    // Shows the line total, price times quantity. For example, 40 × 3 shows "120".
                    var priceLabel = ShopUi.CreateLabel(qtyRow.transform, "P", (rowPrice * qty).ToString(CultureInfo.InvariantCulture),
                        nameFont, FontStyles.Normal, TextAlignmentOptions.Right);
                    ShopUi.MakeNonCollapsing(priceLabel.gameObject, controlH - 2f, 32f);
                }
            }

            int total = CartTotal();
            var localBalance = ShopNet.HasWallet ? ShopNet.LocalBalance : 0;
            // This one flag drives both the total label's wording and whether the checkout button
            // is interactable.
            bool canCheckout = _cart.Count > 0 && ShopNet.HasWallet && localBalance >= total;

            if (_cartTotalLabel != null)
            {
                if (_cart.Count == 0)
                {
                    _cartTotalLabel.text = compact ? "Total 0" : "Total: 0 coins";
                }
                else if (!ShopNet.HasWallet)
                {
                    _cartTotalLabel.text = compact
                        ? "Total " + total.ToString(CultureInfo.InvariantCulture)
                        : "Total: " + total.ToString(CultureInfo.InvariantCulture) + "  ·  no wallet";
                }
                else if (!canCheckout)
                {
                    // The shortfall is the total minus the balance. For example, a total of 150
                    // with a balance of 100 shows "need 50 more", or "Need 50" in compact mode.
                    _cartTotalLabel.text = compact
                        ? "Need " + (total - localBalance).ToString(CultureInfo.InvariantCulture)
                        : "Total: " + total.ToString(CultureInfo.InvariantCulture) + "  ·  need " + (total - localBalance).ToString(CultureInfo.InvariantCulture) + " more";
                }
                else
                {
                    _cartTotalLabel.text = compact
                        ? "Total " + total.ToString(CultureInfo.InvariantCulture)
                        : "Total: " + total.ToString(CultureInfo.InvariantCulture) + " coins";
                }
            }

            if (_checkoutButton != null)
            {
                _checkoutButton.interactable = canCheckout;
            }
        }

        /// <summary>
        /// Checks again for an empty cart, a missing wallet and too little balance before sending,
        /// and gives a status message for the last two. Ids are sorted, and the parallel arrays
        /// line up by index: a cart of {9: 1, 3: 2} sends itemIds [3, 9] and quantities [2, 1]. The
        /// cart itself is left unchanged here.
        /// </summary>
        private void CheckoutCart()
        {
            int total = CartTotal();
            if (_cart.Count == 0)
            {
                return;
            }
            if (!ShopNet.HasWallet)
            {
                ShopNet.SetStatus("You do not have a wallet in this group yet.");
                return;
            }
            if (ShopNet.LocalBalance < total)
            {
                ShopNet.SetStatus("Not enough coins.");
                return;
            }

            var ids = new List<ushort>(_cart.Keys);
            ids.Sort();
            var itemIds = new int[ids.Count];
            var quantities = new int[ids.Count];
            for (var i = 0; i < ids.Count; i++)
            {
                itemIds[i] = ids[i];
                quantities[i] = _cart[ids[i]];
            }

            ShopNet.RequestCheckout(itemIds, quantities);
        }

        /// <summary>
        /// On success the status shows the sanitized name; on failure it shows the store's error
        /// text. The picker list and the whole menu are refreshed in both cases.
        /// </summary>
        private void SavePreset()
        {
            string err;
            if (ShopPresetStore.Save(_presetName, out err))
            {
                ShopNet.SetStatus("Saved preset \"" + ShopPresetStore.Sanitize(_presetName) + "\".");
            }
            else
            {
                ShopNet.SetStatus(err);
            }

            RefreshPresetList();
            RefreshAll();
        }

        /// <summary>
        /// Flips the picker's visibility. The list is rebuilt only on opening, so it includes
        /// presets saved since it was last shown.
        /// </summary>
        private void TogglePresetPicker()
        {
            if (_presetPicker == null)
            {
                return;
            }
            bool show = !_presetPicker.activeSelf;
            _presetPicker.SetActive(show);
            if (show)
            {
                RefreshPresetList();
            }
        }

        /// <summary>
        /// Rebuilds the picker from ShopPresetStore.ListNames, one button per name, or shows a
        /// single dimmed label when there are none.
        /// </summary>
        private void RefreshPresetList()
        {
            if (_presetPickerContent == null)
            {
                return;
            }

            Clear(_presetPickerContent);
            var names = ShopPresetStore.ListNames();
            if (names.Count == 0)
            {
                var none = ShopUi.CreateLabel(_presetPickerContent, "None", "No saved presets yet.",
                    14f, FontStyles.Normal, TextAlignmentOptions.Center);
                none.color = ShopUi.CreamDim;
                return;
            }

            for (var i = 0; i < names.Count; i++)
            {
                // Copying the name into a loop-local variable gives each button's closure its own
                // preset name.
                string name = names[i];
                ShopUi.CreatePlainButton(_presetPickerContent, name, () => { PickPreset(name); },
                    new Vector2(200f, 32f), 14f);
            }
        }

        /// <summary>
        /// Fills the name field, closes the picker and loads the chosen preset right away. Writing
        /// the field's text also fires its change listener, which stores the same value again.
        /// </summary>
        private void PickPreset(string name)
        {
            _presetName = name ?? string.Empty;
            if (_presetField != null)
            {
                _presetField.text = _presetName;
            }
            if (_presetPicker != null)
            {
                _presetPicker.SetActive(false);
            }
            LoadPreset();
        }

        /// <summary>
        /// On success, ShopNet.HostDataChanged is called before the status is set. On failure, only
        /// the store's error is shown. The menu is refreshed either way.
        /// </summary>
        private void LoadPreset()
        {
            string err;
            if (ShopPresetStore.Load(_presetName, out err))
            {
                ShopNet.HostDataChanged();
                ShopNet.SetStatus("Loaded preset \"" + ShopPresetStore.Sanitize(_presetName) + "\".");
            }
            else
            {
                ShopNet.SetStatus(err);
            }
            RefreshAll();
        }

        /// <summary>
        /// With a blank name, the first Delete only opens the picker. Choosing a preset there loads
        /// it and fills the name, so a second Delete removes it. If the picker is already open, a
        /// blank name goes to the store, and the store's error becomes the status.
        /// </summary>
        private void DeletePreset()
        {
            // No name typed yet? Open the picker so the host can choose one.
            if (string.IsNullOrWhiteSpace(_presetName) && _presetPicker != null && !_presetPicker.activeSelf)
            {
                _presetPicker.SetActive(true);
                RefreshPresetList();
                ShopNet.SetStatus("Pick a preset to delete.");
                return;
            }

            string err;
            if (ShopPresetStore.Delete(_presetName, out err))
            {
                ShopNet.SetStatus("Deleted preset.");
            }
            else
            {
                ShopNet.SetStatus(err);
            }

            RefreshPresetList();
            RefreshAll();
        }

        // ---------------- helpers ----------------

        private static List<Player> RoomPlayers()
        {
            // Returns a new list on each call. In a room it holds every non-null player; outside a
            // room it holds just the local player, or nothing if there is none.
            var list = new List<Player>();
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players != null)
            {
                foreach (var kvp in PhotonNetwork.CurrentRoom.Players)
                {
                    if (kvp.Value != null)
                    {
                        list.Add(kvp.Value);
                    }
                }
            }
            else if (PhotonNetwork.LocalPlayer != null)
            {
                list.Add(PhotonNetwork.LocalPlayer);
            }
            return list;
        }

        /// <summary>
        /// Case-insensitive substring match against the list name, the display name or the prefab
        /// name.
        /// </summary>
        private static bool Matches(CatalogItem item, string needle)
        {
            return Contains(item.ListName, needle) || Contains(item.DisplayName, needle) || Contains(item.PrefabName, needle);
        }

        private static bool Contains(string value, string needle)
        {
            // A null or empty value never matches. An empty needle matches any non-empty value,
            // because IndexOf of "" returns 0.
            return !string.IsNullOrEmpty(value) && value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Clear(Transform root)
        {
            // Unity defers Destroy until the end of the frame, so the destroyed children still
            // count in childCount during this frame.
            for (var i = root.childCount - 1; i >= 0; i--)
            {
                Destroy(root.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Does nothing while the menu is hidden. A pending add-filter rebuild runs even when
        /// hosted. Each Escape press then closes only the topmost layer, in this order: the price
        /// popup, the group popup, the add picker, host tools, and finally the menu itself.
        /// </summary>
        private void Update()
        {
            if (!_visible)
            {
                return;
            }
            if (_addOpen && _addFilterAt > 0f && UnityEngine.Time.unscaledTime >= _addFilterAt)
            {
                _addFilterAt = -1f;
                RebuildAddPicker();
            }
            // When embedded inside PiPhone, Escape/pause belong to the phone, not us.
            if (_hosted)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (_pricePopup != null && _pricePopup.activeSelf)
                {
                    _pricePopup.SetActive(false);
                }
                else if (_groupPopup != null && _groupPopup.activeSelf)
                {
                    _groupPopup.SetActive(false);
                }
                else if (_addOpen)
                {
                    _addOpen = false;
                    RefreshChrome();
                    // After closing the add picker on the store tab, the store is built now if it
                    // has not been built yet.
                    if (_tab == 0 && !_storeBuilt)
                    {
                        RebuildStore();
                    }
                }
                else if (_hostToolsOpen)
                {
                    CloseHostTools();
                }
                else
                {
                    CloseInternal();
                }
            }
        }

        // ---------------- responsive layout ----------------

        private void OnRectTransformDimensionsChange()
        {
            // The callback fires on rect changes, but relayout happens only when the actual screen
            // size differs from the last size recorded. Hosted menus reapply the phone frame with
            // the current width preference. Standalone menus rescale the canvas, refit the panel,
            // and relayout the store only when the store tab is showing without the add picker.
            if (!_visible || !_built)
            {
                return;
            }
            int w = Screen.width;
            int h = Screen.height;
            if (w == _lastScreen.x && h == _lastScreen.y)
            {
                return;
            }
            _lastScreen = new Vector2Int(w, h);

            if (_hosted)
            {
                ApplyFrame(true, _phoneWide);
                return;
            }

            ShopUi.ApplyCanvasScale(gameObject);
            ShopUi.FitPanelToScreen(_panel, 0.03f, 0.1f);
            if (_tab == 0 && !_addOpen)
            {
                ApplyStoreLayout();
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update. The frozen look values written here therefore
        /// replace any set earlier in the same frame, but only when the menu is not hosted.
        /// </summary>
        private void LateUpdate()
        {
            if (!_visible)
            {
                return;
            }

            if (!_hosted)
            {
                HoldLook();
            }

            // A hosted frame follows the orientation PhoneShopApp reports, falling back to
            // _phoneWide when it reports none. The frame is reapplied only when its kind changes,
            // and never during a swap or while opening.
            if (_hosted && _panel != null && !_swapping && !_opening)
            {
                bool wantWide = _phoneWide;
                bool land;
                if (PhoneShopApp.TryGetLandscape(out land))
                {
                    wantWide = land;
                }
                if (FrameFor(true, wantWide) != _frameKind)
                {
                    ApplyFrame(true, wantWide);
                }
            }
            if (_tab == 0 && !_addOpen && _storeScroll != null && _storeScroll.viewport != null)
            {
                float vw = _storeScroll.viewport.rect.width;
                // Viewport widths of 8 or less are ignored. Otherwise the store is relaid out when
                // the width moves by more than 2 units: 300 to 301 does nothing, while 300 to 305
                // relays out.
                if (vw > 8f && Mathf.Abs(vw - _lastStoreViewW) > 2f)
                {
                    ApplyStoreLayout();
                }
            }
        }

        /// <summary>
        /// Records the local character and its current look values so HoldLook can reapply them
        /// each frame. Without a character or its data, nothing is frozen.
        /// </summary>
        private void CaptureLook()
        {
            var lc = Character.localCharacter;
            if (lc == null || lc.data == null)
            {
                return;
            }
            _heldCharacter = lc;
            _frozenLook = lc.data.lookValues;
            _hasFrozenLook = true;
        }

        /// <summary>
        /// Prefers the captured character and falls back to the current local character when the
        /// captured one is null or destroyed. It does nothing until a look has been captured.
        /// </summary>
        private void HoldLook()
        {
            if (!_hasFrozenLook)
            {
                return;
            }
            var target = _heldCharacter != null ? _heldCharacter : Character.localCharacter;
            if (target == null || target.data == null)
            {
                return;
            }
            target.data.lookValues = _frozenLook;
        }

        /// <summary>
        /// Sets the game GUI manager's input-blocking and cursor flags together. It does nothing
        /// when no GUI manager instance exists.
        /// </summary>
        private static void ApplyInputBlock(bool block)
        {
            var gm = GUIManager.instance;
            if (gm == null)
            {
                return;
            }
            gm.windowBlockingInput = block;
            gm.windowShowingCursor = block;
        }

        /// <summary>
        /// Holds references to one store card's layout elements and labels, so the card can be
        /// resized or relabelled later without being rebuilt.
        /// </summary>
        private sealed class StoreCard
        {
            public GameObject Root;
            public string Name;
            public LayoutElement IconLayout;
            public LayoutElement NameLayout;
            public LayoutElement PriceLayout;
            public LayoutElement AddLayout;
            public TextMeshProUGUI NameLabel;
            public TextMeshProUGUI PriceLabel;
            public TextMeshProUGUI AddLabel;
            public int Price;
        }

        /// <summary>
        /// One contact row per actor number, keeping its button, label and background for later
        /// updates.
        /// </summary>
        private sealed class ContactRow
        {
            public int Actor;
            public Button Button;
            public TextMeshProUGUI Label;
            public Image Background;
        }

        /// <summary>
        /// Reuses label objects across redraws: call Begin, then Add for each line, then End to
        /// hide the leftovers. Add does nothing until Attach has set a parent. Reset forgets the
        /// labels and the parent without destroying any objects.
        /// </summary>
        private sealed class LinePool
        {
            private RectTransform _parent;
            private int _used;
            private readonly List<TextMeshProUGUI> _lines = new List<TextMeshProUGUI>(24);

            internal void Attach(RectTransform parent)
            {
                _parent = parent;
            }

            internal void Begin()
            {
                _used = 0;
            }

            internal void Add(string text, Color color)
            {
                if (_parent == null)
                {
                    return;
                }

                TextMeshProUGUI label;
                if (_used < _lines.Count)
                {
                    label = _lines[_used];
                }
                else
                {
                    label = ShopUi.CreateLabel(_parent, "Line" + _used, text, 15f, FontStyles.Normal, TextAlignmentOptions.Left);
                    ShopUi.WrapInside(label);
                    _lines.Add(label);
                }

                label.gameObject.SetActive(true);
                label.text = text ?? string.Empty;
                label.color = color;
                // Text shorter than 22 characters gets a fixed 28-unit height. Longer text is
                // wrapped to the parent's width less 4, falling back to 180 when the parent is not
                // yet laid out.
                if ((text ?? string.Empty).Length < 22)
                {
                    ShopUi.MakeNonCollapsing(label.gameObject, 28f, 0f);
                }
                else
                {
                    float pw = _parent.rect.width > 8f ? _parent.rect.width - 4f : 180f;
                    ShopUi.FitWrappedHeight(label, 28f, pw);
                }
                _used++;
            }

            internal void End()
            {
                // Hides the labels past the used count. For example, 10 lines last time and 6 now
                // hides 4, which are kept for reuse.
                for (int i = _used; i < _lines.Count; i++)
                {
                    if (_lines[i] != null)
                    {
                        _lines[i].gameObject.SetActive(false);
                    }
                }
            }

            internal void Reset()
            {
                _lines.Clear();
                _used = 0;
                _parent = null;
            }
        }

        /// <summary>
        /// This Harmony postfix runs after GUIManager.UpdateWindowStatus. While the shop menu is
        /// open, it sets both flags back to true, overriding whatever the game just computed.
        /// </summary>
        [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
        private static class Patch_UpdateWindowStatus
        {
            private static bool _logged;

            private static void Postfix(GUIManager __instance)
            {
                try
                {
                    if (__instance == null || !ShopMenu.IsOpen)
                    {
                        return;
                    }
                    __instance.windowBlockingInput = true;
                    __instance.windowShowingCursor = true;
                }
                catch (Exception ex)
                {
                    // Only the first exception is logged; every later failure is dropped without
                    // output.
                    if (_logged)
                    {
                        return;
                    }
                    _logged = true;
                    Plugin.LogError("Window status patch failed: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "CanDoInput")]
        private static partial class Patch_CanDoInput
        {
            private static bool _logged;
        }
    }
}
