/*
 * Switches store sections between a stacked mobile layout and a desktop layout, decides which menu
 * page and control is visible, and builds and sizes the grid of store item cards. Tab, edit and
 * host-tool toggles set the shared flags _tab, _editing, _addOpen and _hostToolsOpen and then call
 * RefreshChrome. RefreshChrome shows or hides every page and control from those flags and from the
 * network state in ShopNet. Store cards are made by RebuildStore, or over several frames by
 * CoFillStore, into _storeCards. FilterStore then hides cards and ApplyStoreLayout sizes the grid
 * from the view width and the Plugin card-size step, with _storeBuilt marking that the cards
 * exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    internal sealed partial class ShopMenu : MonoBehaviour
    {
        /// <summary>
        /// Moves a section under a scrolling parent for the stacked layout, keeping its local
        /// layout values, and makes its height follow its content. Does nothing if either argument
        /// is null. RestoreDesktopSection reverses most of this.
        /// </summary>
        private void PlaceMobileSection(GameObject section, RectTransform parent)
        {
            if (section == null || parent == null)
            {
                return;
            }

            section.transform.SetParent(parent, false);
            section.SetActive(true);
            // Turning inner scroll views off first also fixes each one to its content height, so
            // the section's preferred height below counts whole lists instead of a clipped
            // viewport.
            SetNestedScrolls(section, false);
            ZeroFlexWidth(section);
            ShopUi.SetColumnStack(section, 4f);
            // A preferredHeight of -1 leaves height to the children and the fitter. A
            // preferredWidth of 0 with flexibleWidth 1 makes the section stretch to the parent's
            // width.
            LayoutElement le = section.GetComponent<LayoutElement>() ?? section.AddComponent<LayoutElement>();
            le.flexibleHeight = 0f;
            le.minHeight = 0f;
            le.preferredHeight = -1f;
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            le.flexibleWidth = 1f;
            // Vertical PreferredSize makes the section exactly as tall as its contents, which the
            // outer scroll needs in order to scroll past it.
            ContentSizeFitter csf = section.GetComponent<ContentSizeFitter>() ?? section.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // GetComponentInParent also checks parent itself. Binding flick lets drags that start
            // on the section move the outer scroll view.
            ScrollRect scroll = parent.GetComponentInParent<ScrollRect>();
            if (scroll != null)
            {
                ShopUi.BindFlick(section, scroll);
            }
        }

        /// <summary>
        /// Undoes PlaceMobileSection: it reparents only when parent is given, re-enables inner
        /// scrolling, widens spacing from 4 to 6, removes the fitter and restores a flexible height
        /// with a minimum of 80. Other LayoutElement fields set for mobile stay as they are.
        /// </summary>
        private void RestoreDesktopSection(GameObject section, GameObject parent)
        {
            if (section == null)
            {
                return;
            }

            if (parent != null)
            {
                section.transform.SetParent(parent.transform, false);
            }

            SetNestedScrolls(section, true);
            ShopUi.SetColumnStack(section, 6f);
            ContentSizeFitter csf = section.GetComponent<ContentSizeFitter>();
            if (csf != null)
            {
                // Unity destroys components at the end of the frame, so the fitter is gone only
                // after this frame's update.
                UnityEngine.Object.Destroy(csf);
            }

            LayoutElement le = section.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.flexibleHeight = 1f;
                le.minHeight = 80f;
            }
        }

        /// <summary>
        /// Toggles every ScrollRect under root, including inactive ones and root itself, together
        /// with its viewport's RectMask2D, so when disabled the inner list neither scrolls nor
        /// clips.
        /// </summary>
        private static void SetNestedScrolls(GameObject root, bool enabled)
        {
            if (root == null)
            {
                return;
            }

            ScrollRect[] scrolls = root.GetComponentsInChildren<ScrollRect>(true);
            for (int i = 0; i < scrolls.Length; i++)
            {
                ScrollRect sr = scrolls[i];
                if (sr == null)
                {
                    continue;
                }

                sr.enabled = enabled;
                if (sr.viewport != null)
                {
                    RectMask2D mask = sr.viewport.GetComponent<RectMask2D>();
                    if (mask != null)
                    {
                        mask.enabled = enabled;
                    }
                }

                LayoutElement le = sr.gameObject.GetComponent<LayoutElement>();
                if (le != null)
                {
                    if (enabled)
                    {
                        le.flexibleHeight = 1f;
                        le.minHeight = 48f;
                        le.preferredHeight = 0f;
                    }
                    else
                    {
                        // When disabled, the scroll view is pinned to its content's preferred
                        // height with a floor of 80. Content preferring 300 gives 300, and content
                        // preferring 50 gives 80. The content's own layout must already be current
                        // for this measurement to be right.
                        float h = 80f;
                        if (sr.content != null)
                        {
                            h = Mathf.Max(80f, LayoutUtility.GetPreferredHeight(sr.content));
                        }

                        le.flexibleHeight = 0f;
                        le.minHeight = h;
                        le.preferredHeight = h;
                    }
                }

                // Only re-enabling re-arms flick scrolling. Disabling does not undo the binding.
                if (enabled)
                {
                    ShopUi.EnableFlick(sr);
                }
            }
        }

        /// <summary>
        /// Puts the host wallet header at the top of the wallet page when hosted, otherwise at the
        /// top of the main wallet column, and shows it only to the host. It returns early if the
        /// header or its target is missing.
        /// </summary>
        private void PlaceWalletEdit()
        {
            if (_walletHead == null)
            {
                return;
            }

            Transform walletParent = (_hosted && _walletPage != null)
                ? _walletPage.transform
                : (_walletMainCol != null ? _walletMainCol.transform : null);
            if (walletParent == null)
            {
                return;
            }

            // Reparenting only on change keeps the header's sibling order from being reset on
            // every call.
            if (_walletHead.transform.parent != walletParent)
            {
                _walletHead.transform.SetParent(walletParent, false);
                _walletHead.transform.SetAsFirstSibling();
            }

            _walletHead.SetActive(ShopNet.IsHost);
        }

        /// <summary>
        /// Builds the hidden add-item page: title, search box, back button and a scroll list that
        /// _addContent holds for the picker.
        /// </summary>
        private void BuildAddPage()
        {
            _addPage = Page("AddPage");
            ShopUi.CreateLabel(_addPage.transform, "AddTitle", "Add an item (including custom items)", 18, FontStyles.Normal, TextAlignmentOptions.Center);
            _addSearch = ShopUi.CreateSearchField(_addPage.transform, "Search catalog...", delegate (string s)
            {
                // The callback rebuilds nothing. It stores the text and a due time 0.12 seconds
                // ahead on the unscaled clock, which Time.timeScale does not affect.
                _addFilter = s ?? string.Empty;
                _addFilterAt = Time.unscaledTime + 0.12f;
            });
            // Clearing _addOpen and refreshing hides this page and brings back the store page.
            ShopUi.CreateButton(_addPage.transform, "Back to store", delegate { _addOpen = false; RefreshAll(); }, new Vector2(180f, 36f));
            ShopUi.CreateScrollView(_addPage.transform, out _addContent);
            ShopUi.AddVerticalLayout(_addContent.gameObject, 4f, new RectOffset(4, 4, 4, 4));
            // The fitter lets the list content grow to its rows' height so the scroll view can
            // scroll it.
            ContentSizeFitter fit = _addContent.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _addPage.SetActive(false);
        }

        /// <summary>
        /// Creates an empty page under _panel with an 8-point vertical layout. Flexible height 1
        /// lets the page fill the panel's remaining height, with a minimum of 420 in the Overlay
        /// frame and 80 otherwise.
        /// </summary>
        private GameObject Page(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_panel, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.flexibleHeight = 1f;
            le.minHeight = _frameKind == ShopFrame.Overlay ? 420f : 80f;
            ShopUi.AddVerticalLayout(go, 8f, new RectOffset(0, 0, 0, 0));
            return go;
        }

        /// <summary>
        /// Tab 0 is the store, 1 the wallet and 2 the options, as RefreshChrome maps them. Leaving
        /// the store closes its sheet, leaving the wallet closes host tools, and any tab change
        /// closes the add page.
        /// </summary>
        private void ShowTab(int tab)
        {
            if (tab != 0)
            {
                CloseStoreSheet();
            }

            _tab = tab;
            _addOpen = false;
            if (tab != 1)
            {
                _hostToolsOpen = false;
            }

            // RefreshChrome runs first so the store page is active before cards are built or
            // measured. The store is built on its first showing and after that only laid out
            // again.
            RefreshChrome();
            if (_tab == 0)
            {
                if (!_storeBuilt)
                {
                    RebuildStore();
                }
                else
                {
                    ApplyStoreLayout();
                }
            }
        }

        /// <summary>
        /// Lets the host open or close the groups and wallets tools. For everyone else it does
        /// nothing.
        /// </summary>
        private void ToggleWalletEdit()
        {
            if (!ShopNet.IsHost)
            {
                return;
            }

            if (_hostToolsOpen)
            {
                CloseHostTools();
            }
            else
            {
                OpenHostTools();
            }
        }

        /// <summary>
        /// Host-only. Leaving edit mode closes the add page and saves the catalog and default
        /// preset.
        /// </summary>
        private void ToggleEdit()
        {
            if (!ShopNet.IsHost)
            {
                return;
            }

            _editing = !_editing;
            if (!_editing)
            {
                _addOpen = false;
                ShopCatalog.SaveNow();
                ShopPresetStore.SaveDefaultQuiet();
            }

            RefreshChrome();
            // Cards are rebuilt because BuildStoreCard reads _editing when it makes a card, so
            // cards already built keep the old mode's controls.
            if (_tab == 0 && !_addOpen)
            {
                RebuildStore();
            }
        }

        /// <summary>
        /// Refreshes the visible chrome and store. While the host edits with the add page open, it
        /// also rebuilds the picker list.
        /// </summary>
        private void RefreshAll()
        {
            RefreshChrome();
            if (_tab == 0 && !_addOpen)
            {
                if (!_storeBuilt)
                {
                    RebuildStore();
                }
                else
                {
                    ApplyStoreLayout();
                }
            }

            if (ShopNet.IsHost && _editing && _addOpen)
            {
                RebuildAddPicker();
            }
        }

        /// <summary>
        /// Sets visibility and text of every page and control from the tab flags and ShopNet state,
        /// then redraws the cart and whichever page is visible. It does nothing until the UI is
        /// built, and it null-checks each control.
        /// </summary>
        private void RefreshChrome()
        {
            if (!_built)
            {
                return;
            }

            bool host = ShopNet.IsHost;

            if (_editButton != null)
            {
                _editButton.SetActive(host);
            }

            if (_editLabel != null)
            {
                _editLabel.text = _editing ? "Done" : "Edit";
            }

            if (_addItemButton != null)
            {
                _addItemButton.SetActive(host && _editing);
            }

            if (_presetRow != null)
            {
                _presetRow.SetActive(host);
            }

            if (_optsAutoRow != null)
            {
                _optsAutoRow.SetActive(host);
            }

            if (_optsLuggageRow != null)
            {
                _optsLuggageRow.SetActive(host);
            }

            if (_hostToolsButton != null)
            {
                _hostToolsButton.SetActive(host);
            }

            if (_hostToolsLabel != null)
            {
                _hostToolsLabel.text = _hostToolsOpen ? "Done" : "Groups & wallets";
            }

            if (_optsLandRow != null)
            {
                _optsLandRow.SetActive(PhoneShopApp.PhoneLoaded());
            }

            // The group shown prefers the network's group name, then the active wallet group's
            // name, then "No group".
            WalletGroup grp = WalletStore.ActiveGroup;
            string groupLabel = !string.IsNullOrEmpty(ShopNet.GroupName)
                ? ShopNet.GroupName
                : (grp != null ? grp.Name : "No group");
            if (_cartBalanceLabel != null)
            {
                // When UpdateCartChrome redraws later in this method, it overwrites this label
                // with a plain "No wallet". The group suffix therefore stays only on calls where
                // the cart and balance are unchanged.
                _cartBalanceLabel.text = ShopNet.HasWallet
                    ? ShopNet.LocalBalance.ToString(CultureInfo.InvariantCulture) + " coins"
                    : "No wallet  ·  " + groupLabel;
            }

            if (_statusLabel != null)
            {
                _statusLabel.text = ShopNet.StatusText;
                // The status line is shown only outside hosted mode and only when there is status
                // text.
                _statusLabel.gameObject.SetActive(!_hosted && !string.IsNullOrEmpty(ShopNet.StatusText));
            }

            MoneyAskView ask = ShopNet.IncomingAsk;
            if (_askBanner != null)
            {
                bool show = ask != null;
                _askBanner.SetActive(show);
                if (show && _askLabel != null)
                {
                    // For an ask of 50 coins with the note "rope", this reads "<name> requested 50
                    // coins: rope". An empty note drops the colon part.
                    _askLabel.text = ask.FromName + " requested " + ask.Amount + " coins" +
                        (string.IsNullOrEmpty(ask.Note) ? string.Empty : ": " + ask.Note);
                }
            }

            // With _addOpen false and _tab in 0 to 2, exactly one of these is true. All three are
            // false while the add page is open or for any other tab value.
            bool store = _tab == 0 && !_addOpen;
            bool wallet = _tab == 1 && !_addOpen;
            bool opts = _tab == 2 && !_addOpen;
            if (_storePage != null)
            {
                _storePage.SetActive(store);
            }

            if (_walletPage != null)
            {
                _walletPage.SetActive(wallet);
            }

            if (_optsPage != null)
            {
                _optsPage.SetActive(opts);
            }

            if (_addPage != null)
            {
                _addPage.SetActive(host && _editing && _addOpen);
            }

            // The preset list is refreshed only while its picker is open. Leaving the options page
            // closes the picker, so it is closed again the next time the page is shown.
            if (opts)
            {
                RefreshOptsLabels();
                if (_presetPicker != null && _presetPicker.activeSelf)
                {
                    RefreshPresetList();
                }
            }
            else if (_presetPicker != null)
            {
                _presetPicker.SetActive(false);
            }

            if (_walletHead != null)
            {
                _walletHead.SetActive(wallet && host);
            }

            if (_walletHome != null)
            {
                _walletHome.SetActive(wallet && !_hostToolsOpen);
            }

            // The mobile wallet and host views and the host back button are always hidden here,
            // and the host body is always shown.
            if (_walletMobile != null)
            {
                _walletMobile.SetActive(false);
            }

            if (_hostToolsPage != null)
            {
                _hostToolsPage.SetActive(wallet && host && _hostToolsOpen);
            }

            if (_hostBackButton != null)
            {
                _hostBackButton.SetActive(false);
            }

            if (_hostBody != null)
            {
                _hostBody.SetActive(true);
            }

            if (_hostMobile != null)
            {
                _hostMobile.SetActive(false);
            }

            // On a checkout success reported by ShopNet, the cart is emptied and _cartRevision
            // bumped, so UpdateCartChrome below sees a change and redraws.
            if (ShopNet.TakeCheckoutSuccess())
            {
                _cart.Clear();
                _cartRevision++;
            }

            UpdateCartChrome();

            if (store)
            {
                RefreshHistoryLists();
                ApplyStoreLayout();
            }

            if (wallet)
            {
                if (_hostToolsOpen && host)
                {
                    // The host page is rebuilt only when the session stamp differs from the one
                    // last built. OpenHostTools sets -1 so opening it rebuilds unless SessionStamp
                    // is itself -1.
                    if (_hostUiStamp != ShopNet.SessionStamp)
                    {
                        RebuildHost();
                    }
                }
                else
                {
                    RefreshWalletHome();
                }
            }
        }

        /// <summary>
        /// Rebuilds every card at once: it clears the card list and the content's children, makes
        /// one card per catalog listing, and then filters, which also lays out. A listing with an
        /// empty name uses the item catalog's name.
        /// </summary>
        private void RebuildStore()
        {
            if (_storeContent == null)
            {
                return;
            }

            _storeCards.Clear();
            Clear(_storeContent);
            IReadOnlyList<ShopListing> items = ShopCatalog.Items;
            for (int i = 0; i < items.Count; i++)
            {
                ShopListing item = items[i];
                string name = string.IsNullOrEmpty(item.Name) ? ItemCatalog.GetName(item.Id) : item.Name;
                BuildStoreCard(item, name);
            }

            _storeBuilt = true;
            FilterStore();
        }

        /// <summary>
        /// Does the same fill spread over frames and skips it if cards already exist. (i &amp; 15)
        /// == 15 holds at i = 15, 31, 47 and so on, so 40 listings pause one frame after the 16th
        /// card and after the 32nd.
        /// </summary>
        private IEnumerator CoFillStore()
        {
            if (_storeContent == null || (_storeBuilt && _storeCards.Count > 0))
            {
                yield break;
            }

            _storeCards.Clear();
            Clear(_storeContent);
            IReadOnlyList<ShopListing> items = ShopCatalog.Items;
            for (int i = 0; i < items.Count; i++)
            {
                ShopListing item = items[i];
                string name = string.IsNullOrEmpty(item.Name) ? ItemCatalog.GetName(item.Id) : item.Name;
                BuildStoreCard(item, name);
                if ((i & 15) == 15)
                {
                    yield return null;
                    // A RebuildStore while this waited has filled the store already.
                    if (_storeBuilt)
                    {
                        yield break;
                    }
                }
            }

            _storeBuilt = true;
            FilterStore();
        }

        private void FilterStore()
        {
            if (!_storeBuilt || _storeContent == null)
            {
                return;
            }

            // The trimmed filter hides cards whose name fails Contains, and an empty or blank
            // filter shows them all.
            string f = (_storeFilter ?? string.Empty).Trim();
            for (int i = 0; i < _storeCards.Count; i++)
            {
                StoreCard card = _storeCards[i];
                if (card == null || card.Root == null)
                {
                    continue;
                }

                bool show = f.Length == 0 || Contains(card.Name, f);
                // SetActive is called only on a change, so unchanged cards do not dirty the
                // layout. ApplyStoreLayout then sizes only active cards.
                if (card.Root.activeSelf != show)
                {
                    card.Root.SetActive(show);
                }
            }

            ApplyStoreLayout();
        }

        /// <summary>
        /// Builds one card with background, icon, name, price and Add button rows. In host edit
        /// mode the price becomes a button that opens the price popup, a corner X removes the
        /// listing, and there is no Add button, so AddLayout and AddLabel stay null.
        /// </summary>
        private void BuildStoreCard(ShopListing listing, string name)
        {
            GameObject root = new GameObject("Item_" + listing.Id.ToString(), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            root.transform.SetParent(_storeContent, false);
            Image bg = root.GetComponent<Image>();
            bg.sprite = ShopUi.WhiteSprite();
            bg.color = ShopUi.ButtonColor;
            ShopUi.AddVerticalLayout(root, 1f, new RectOffset(4, 4, 4, 6)).childAlignment = TextAnchor.UpperCenter;

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconGo.transform.SetParent(root.transform, false);
            ShopUi.MakeNonCollapsing(iconGo, 52f, 0f);
            Image icon = iconGo.GetComponent<Image>();
            Sprite sprite = ItemIcons.Get(listing.Id);
            icon.sprite = sprite != null ? sprite : ShopUi.WhiteSprite();
            icon.preserveAspect = true;
            // A listing without an icon gets the white sprite tinted CreamDim as a placeholder.
            icon.color = sprite != null ? Color.white : ShopUi.CreamDim;

            TextMeshProUGUI nameLabel = ShopUi.CreateLabel(root.transform, "Name", name, 14f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(nameLabel.gameObject, 20f, 0f);
            nameLabel.enableWordWrapping = true;

            // The id and price are copied to locals that the button delegates capture, so clicks
            // use the values at build time.
            ushort id = listing.Id;
            int cost = listing.Price;
            // A price of 1 reads "1 coin". Any other value, 0 included, reads "5 coins" style.
            string priceText = cost.ToString() + (cost == 1 ? " coin" : " coins");

            LayoutElement priceLayout;
            TextMeshProUGUI priceLabel;
            if (_editing && ShopNet.IsHost)
            {
                Component priceBtn = ShopUi.CreatePlainButton(root.transform, priceText, delegate { OpenPricePopup(id, cost); }, new Vector2(96f, 20f), 13f);
                priceLayout = ShopUi.MakeNonCollapsing(priceBtn.gameObject, 20f, 0f);
                priceLabel = priceBtn.GetComponentInChildren<TextMeshProUGUI>(true);
                Component removeBtn = ShopUi.CreatePlainButton(root.transform, "X", delegate { ShopCatalog.Remove(id); }, new Vector2(18f, 18f), 11f);
                // The X is kept out of the vertical layout and pinned 18 by 18 at the card's
                // top-right corner, 2 points in, so it overlaps the card instead of taking a row.
                ShopUi.IgnoreLayout(removeBtn.gameObject, true);
                RectTransform rr = removeBtn.GetComponent<RectTransform>();
                rr.anchorMin = new Vector2(1f, 1f);
                rr.anchorMax = new Vector2(1f, 1f);
                rr.pivot = new Vector2(1f, 1f);
                rr.anchoredPosition = new Vector2(-2f, -2f);
                rr.sizeDelta = new Vector2(18f, 18f);
            }
            else
            {
                TextMeshProUGUI price = ShopUi.CreateLabel(root.transform, "Price", priceText, 13f, FontStyles.Normal, TextAlignmentOptions.Center);
                priceLayout = ShopUi.MakeNonCollapsing(price.gameObject, 16f, 0f);
                priceLabel = price;
            }

            LayoutElement addLayout = null;
            TextMeshProUGUI addLabel = null;
            if (!(_editing && ShopNet.IsHost))
            {
                Component addBtn = ShopUi.CreatePlainButton(root.transform, "Add to cart", delegate { AddToCart(id); }, new Vector2(110f, 22f), 13f);
                addLayout = ShopUi.MakeNonCollapsing(addBtn.gameObject, 22f, 0f);
                addLabel = addBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            if (_storeScroll != null)
            {
                ShopUi.BindFlick(root, _storeScroll);
            }

            _storeCards.Add(new StoreCard
            {
                Root = root,
                Name = name,
                IconLayout = iconGo.GetComponent<LayoutElement>(),
                NameLayout = nameLabel.GetComponent<LayoutElement>(),
                PriceLayout = priceLayout,
                AddLayout = addLayout,
                NameLabel = nameLabel,
                PriceLabel = priceLabel,
                AddLabel = addLabel,
                Price = cost
            });
        }

        /// <summary>
        /// Redraws the cart title, dock label, balance and cart panel only when the cart revision
        /// or the balance differs from the last drawn pair. With 3 items the title is "Cart 3" when
        /// hosted and "Cart (3)" otherwise, and with none it is "Cart".
        /// </summary>
        private void UpdateCartChrome()
        {
            int count = CartCount();
            // No wallet counts as balance -1, so gaining or losing a wallet also redraws.
            int bal = ShopNet.HasWallet ? ShopNet.LocalBalance : -1;
            if (_drawnCartRevision == _cartRevision && _drawnCartBalance == bal)
            {
                return;
            }

            _drawnCartRevision = _cartRevision;
            _drawnCartBalance = bal;

            string title = count > 0
                ? (_hosted ? "Cart " + count.ToString(CultureInfo.InvariantCulture) : "Cart (" + count.ToString(CultureInfo.InvariantCulture) + ")")
                : "Cart";
            if (_cartTitleLabel != null)
            {
                _cartTitleLabel.text = title;
            }

            if (_dockCartLabel != null)
            {
                _dockCartLabel.text = title;
            }

            if (_cartBalanceLabel != null)
            {
                _cartBalanceLabel.text = ShopNet.HasWallet
                    ? ShopNet.LocalBalance.ToString(CultureInfo.InvariantCulture) + " coins"
                    : "No wallet";
            }

            RefreshCartPanel();
        }

        /// <summary>
        /// Works out the view width, column count and card width, derives every card element size
        /// from the card width, and applies them to the grid and each visible card.
        /// </summary>
        private void ApplyStoreLayout()
        {
            if (_storeGrid == null)
            {
                return;
            }

            if (_hosted && !_phoneWide)
            {
                ClampPortraitStoreWidth();
            }

            if (_storeScroll != null)
            {
                // Forcing a rebuild first makes the viewport rect match the current size before
                // its width is read.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_storeScroll.GetComponent<RectTransform>());
            }

            float viewW = 0f;
            if (_storeScroll != null && _storeScroll.viewport != null)
            {
                viewW = Mathf.Abs(_storeScroll.viewport.rect.width);
            }

            // Hosted portrait always uses the expected width. Otherwise the expected width
            // replaces the measured one only when the measurement is under 8 or more than 8 above
            // it. With 480 expected, 500 measured becomes 480 and 485 stays 485.
            float expect = _hosted ? HostedContentWidth() : 0f;
            if (_hosted && !_phoneWide && expect > 8f)
            {
                viewW = expect;
            }
            else if (expect > 8f)
            {
                if (viewW < 8f || viewW > expect + 8f)
                {
                    viewW = expect;
                }
            }

            // Until the view has a usable width, the grid is left as it is.
            if (viewW < 8f)
            {
                return;
            }

            int cardSz = Plugin.GetStoreCardSize();
            // Size steps 0 and 1 use a 3-point gap, and larger steps use 6.
            float gap = cardSz < 2 ? 3f : 6f;
            if (_hosted)
            {
                _storeGrid.padding = new RectOffset(4, 4, 4, 12);
            }

            int hPad = _storeGrid.padding.left + _storeGrid.padding.right;
            float usable = Mathf.Max(32f, viewW - hPad);

            int cols;
            float cardW;
            if (_hosted)
            {
                // Hosted cards fill the row exactly. Wide phones use up to 8 minus the size step
                // columns, and portrait uses 4 minus the step, capped at 3. A 300-wide view with
                // step 1 gives 3 columns of (292 - 6) / 3 ≈ 95.3.
                int maxCols = _phoneWide ? 8 : 3;
                cols = _phoneWide
                    ? Mathf.Clamp(maxCols - cardSz, 1, maxCols)
                    : Mathf.Clamp(4 - cardSz, 1, maxCols);
                cardW = Mathf.Max(36f, (usable - gap * (cols - 1)) / cols);
                // Columns drop only when the 36-point floor makes a row too wide. In a 100 view, 3
                // columns at 36 need 122, so it drops to 2 columns of 44.5.
                while (cols > 1 && cols * cardW + gap * (cols - 1) + hPad > viewW + 0.5f)
                {
                    cols--;
                    cardW = Mathf.Max(36f, (usable - gap * (cols - 1)) / cols);
                }
            }
            else
            {
                _storeGrid.padding = new RectOffset(8, 8, 8, 24);
                hPad = _storeGrid.padding.left + _storeGrid.padding.right;
                usable = Mathf.Max(32f, viewW - hPad);

                cardW = 96f + cardSz * 42f;
                // Fixed card width on the desktop overlay, so the column count follows the view.
                // Example: size step 1 gives 138 wide cards; 560 usable with gap 3 gives floor(563
                // / 141) = 3 columns.
                cols = Mathf.Max(1, Mathf.FloorToInt((usable + gap) / (cardW + gap)));
            }

            // Every element scales with the card width between 36 and 360, clamped. A 138-wide
            // card gives t ≈ 0.315, icon ≈ 55, name font ≈ 9.9 and rows of about 14.5, 11.9 and
            // 16.5, so the cell is about 111 tall.
            float t = Mathf.InverseLerp(36f, 360f, cardW);
            float icon = Mathf.Lerp(16f, 140f, t);
            float font = Mathf.Lerp(8f, 14f, t);
            float small = Mathf.Lerp(7f, 13f, t);
            float med = Mathf.Lerp(8f, 13f, t);
            float nameH = Mathf.Lerp(12f, 20f, t);
            float priceH = Mathf.Lerp(10f, 16f, t);
            float addH = Mathf.Lerp(14f, 22f, t);
            // The 13 added points match a card's padding of 4 above and 6 below plus three 1-point
            // gaps between its four rows.
            float cellH = 6f + icon + nameH + priceH + addH + 3f + 4f;

            _storeGrid.cellSize = new Vector2(cardW, cellH);
            _storeGrid.spacing = new Vector2(gap, gap);
            _storeGrid.childAlignment = TextAnchor.UpperLeft;
            _storeGrid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            _storeGrid.startAxis = GridLayoutGroup.Axis.Horizontal;
            _storeGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _storeGrid.constraintCount = cols;
            _lastStoreViewW = viewW;

            if (_storeContent != null)
            {
                // Sizing the content to the view width keeps the fixed-count grid from laying out
                // wider than the visible area.
                _storeContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, viewW);
            }

            for (int i = 0; i < _storeCards.Count; i++)
            {
                StoreCard card = _storeCards[i];
                if (card == null || card.Root == null || !card.Root.activeSelf)
                {
                    continue;
                }

                if (card.IconLayout != null)
                {
                    card.IconLayout.minHeight = icon;
                    card.IconLayout.preferredHeight = icon;
                }

                FitCardText(card.NameLabel, card.NameLayout, font, nameH, cardW, true);
                FitCardText(card.PriceLabel, card.PriceLayout, small, priceH, cardW, false);
                if (card.AddLabel != null)
                {
                    FitCardText(card.AddLabel, card.AddLayout, med, addH, cardW, false);
                    // Cards narrower than 72 show the shorter label "Add".
                    card.AddLabel.text = cardW < 72f ? "Add" : "Add to cart";
                }
            }

            if (_storeContent != null)
            {
                // An immediate rebuild puts the new cell positions and content height in place
                // this frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_storeContent);
            }
        }

        /// <summary>
        /// Only name labels may wrap, and only on cards at least 78 wide. Other text is cut with an
        /// ellipsis. Auto-size runs from font minus 2, but never below 7, up to font, so font 8
        /// gives a range of 7 to 8. The row height is fixed to the given height.
        /// </summary>
        private static void FitCardText(TextMeshProUGUI label, LayoutElement layout, float font, float height, float cardW, bool canWrap)
        {
            if (label == null)
            {
                return;
            }

            bool wrap = canWrap && cardW >= 78f;
            label.enableWordWrapping = wrap;
            label.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            label.enableAutoSizing = true;
            label.fontSizeMin = Mathf.Max(7f, font - 2f);
            label.fontSizeMax = font;
            label.fontSize = font;
            if (layout != null)
            {
                layout.minHeight = height;
                layout.preferredHeight = height;
            }
        }

        /// <summary>
        /// Changes the stored card-size step and re-lays out the existing cards without rebuilding
        /// them.
        /// </summary>
        private void NudgeCardSize(int delta)
        {
            Plugin.NudgeStoreCardSize(delta);
            ApplyStoreLayout();
        }

        private void OpenHostTools()
        {
            if (!ShopNet.IsHost)
            {
                return;
            }

            _hostToolsOpen = true;
            // Setting the stamp to -1 makes RefreshChrome rebuild the host page when the wallet
            // tab is shown.
            _hostUiStamp = -1;
            RefreshChrome();
        }

        private void CloseHostTools()
        {
            _hostToolsOpen = false;
            RefreshChrome();
        }

        /// <summary>
        /// Refreshes the contacts, send panel and history lists on the wallet home page.
        /// </summary>
        private void RefreshWalletHome()
        {
            RefreshContacts();
            RefreshSendPanel();
            RefreshHistoryLists();
        }
    }
}
