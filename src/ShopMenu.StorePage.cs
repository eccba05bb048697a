/*
 * Builds and switches the shop's store page. The page has a tool strip (search, Edit, zoom and Add
 * item), a scrolling grid of item cards, and a Cart/Purchases side block. BuildStorePage lays the
 * grid and side block out side by side, except in the PhoneTall frame, where BuildStorePageTall
 * stacks the page and puts the side block inside a bottom sheet card. A dock bar's Cart and
 * Purchases buttons open that sheet through ToggleStoreSheet. _showCartSide and _storeSheetOpen
 * are shared state that ShowStoreSide and TintDock read to tint the side tabs and dock buttons.
 * _panel must exist before any builder runs, and _storePage must be set before BuildStoreDock and
 * BuildStoreSheet.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    internal sealed partial class ShopMenu : MonoBehaviour
    {
        // Top strip: Store | Wallet | Settings.
        void BuildTabs()
        {
            // Each button passes ShowTab an index (0, 1 or 2) in label order. The Settings button
            // is kept in _optsButton so other code can show or hide it.
            _tabs = new GameObject("Tabs", typeof(RectTransform));
            _tabs.transform.SetParent(_panel, false);
            ShopUi.MakeNonCollapsing(_tabs, 42f, 0f);
            var hl = ShopUi.AddHorizontalLayout(_tabs, 8f);
            hl.childAlignment = TextAnchor.MiddleCenter;
            ShopUi.CreateButton(_tabs.transform, "Store", () => ShowTab(0), new Vector2(140f, 38f));
            ShopUi.CreateButton(_tabs.transform, "Wallet", () => ShowTab(1), new Vector2(140f, 38f));
            var settingsBtn = ShopUi.CreateButton(_tabs.transform, "Settings", () => ShowTab(2), new Vector2(140f, 38f));
            _optsButton = settingsBtn.gameObject;
        }

        /// <summary>
        /// Builds the store page for the wide frames. Fields set here (_storeGrid, _cartContent,
        /// _storePurchaseContent, the side panels and labels) are filled later by refresh code. The
        /// builder therefore must run before any refresh that reads them.
        /// </summary>
        void BuildStorePage()
        {
            // The tall phone frame needs a stacked layout, so it has its own builder and none of
            // the side-by-side code below runs.
            if (_frameKind == ShopFrame.PhoneTall)
            {
                BuildStorePageTall();
                return;
            }
            _storePage = Page("StorePage");
            var tools = new GameObject("Tools", typeof(RectTransform));
            tools.transform.SetParent(_storePage.transform, false);
            _storeTools = tools;
            ShopUi.MakeNonCollapsing(tools, 32f, 0f);
            var th = ShopUi.AddHorizontalLayout(tools, 4f);
            th.childAlignment = TextAnchor.MiddleLeft;
            // A null search string is turned into an empty one, so FilterStore always gets a
            // non-null _storeFilter. Every edit refilters at once.
            _storeSearch = ShopUi.CreateSearchField(tools.transform, "Search items...", (s) =>
            {
                _storeFilter = s ?? string.Empty;
                FilterStore();
            });
            var editBtn = ShopUi.CreatePlainButton(tools.transform,
                "Edit", ToggleEdit, new Vector2(52f, 24f), 12f);
            _editButton = editBtn.gameObject;
            _editLabel = editBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            _sizeLabel = ShopUi.CreateLabel(tools.transform, "Zoom", "Zoom", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_sizeLabel.gameObject, 22f, 36f);
            // Each zoom button moves the card size one step, down (-1) or up (+1), through
            // NudgeCardSize.
            _zoomMinus = ShopUi.CreatePlainButton(tools.transform, "–", () => NudgeCardSize(-1), new Vector2(22f, 22f), 13f).gameObject;
            _zoomPlus = ShopUi.CreatePlainButton(tools.transform, "+", () => NudgeCardSize(1), new Vector2(22f, 22f), 13f).gameObject;
            // _addOpen is set before RefreshAll, so the refresh sees the add-item request and can
            // show it.
            _addItemButton = ShopUi.CreatePlainButton(tools.transform,
                "Add item", () => { _addOpen = true; RefreshAll(); }, new Vector2(80f, 24f), 12f).gameObject;

            // flexibleHeight 1 lets the body take all the page height left below the tool strip.
            // Its horizontal layout places the item column and side column next to each other.
            var body = new GameObject("StoreBody", typeof(RectTransform));
            body.transform.SetParent(_storePage.transform, false);
            _storeBody = body;
            var bodyLe = body.AddComponent<LayoutElement>();
            bodyLe.flexibleHeight = 1f;
            var bodyHl = ShopUi.AddHorizontalLayout(body, 8f);
            bodyHl.childAlignment = TextAnchor.UpperLeft;
            // The layout controls both child sizes and forces children to full height, so both
            // columns fill the body from top to bottom.
            bodyHl.childForceExpandHeight = true; bodyHl.childControlHeight = true; bodyHl.childControlWidth = true;

            // RectMask2D on the item column clips cards that scroll out of the column's rectangle.
            var itemsCol = ShopUi.CreateColumn(body.transform, "Items", 360f, true);
            _storeItemsCol = itemsCol;
            itemsCol.AddComponent<RectMask2D>();
            _storeScroll = ShopUi.CreateScrollView(itemsCol.transform, out _storeContent);
            // Cards fill each row left to right with a fixed column count. The ContentSizeFitter
            // below sets the content height to the grid's preferred height, so the scroll view can
            // reach every row; width stays unconstrained.
            _storeGrid = _storeContent.gameObject.AddComponent<GridLayoutGroup>();
            _storeGrid.spacing = new Vector2(8f, 8f);
            _storeGrid.padding = new RectOffset(8, 8, 8, 24);
            _storeGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _storeGrid.startAxis = GridLayoutGroup.Axis.Horizontal;
            _storeGrid.childAlignment = TextAnchor.UpperCenter;
            var contentFitter = _storeContent.gameObject.AddComponent<ContentSizeFitter>();
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The side column sits to the right of the item column. Its first child is a strip of
            // two tab buttons that call ShowStoreSide.
            var sideCol = ShopUi.CreateColumn(body.transform, "Side", 280f, false);
            _storeSideCol = sideCol;
            _sideTabs = new GameObject("SideTabs", typeof(RectTransform));
            _sideTabs.transform.SetParent(sideCol.transform, false);
            ShopUi.MakeNonCollapsing(_sideTabs, 34f, 0f);
            var stl = ShopUi.AddHorizontalLayout(_sideTabs, 4f);
            stl.childAlignment = TextAnchor.MiddleCenter;
            _sideCartTab = ShopUi.CreatePlainButton(_sideTabs.transform, "Cart", () => ShowStoreSide(true), new Vector2(80f, 24f), 12f).gameObject;
            _sideBuyTab = ShopUi.CreatePlainButton(_sideTabs.transform, "Purchases", () => ShowStoreSide(false), new Vector2(80f, 24f), 12f).gameObject;

            // The cart panel stacks vertically: a scrolling list of cart lines, then a meta row
            // (balance, title, total), then the Checkout/Clear buttons. flexibleHeight lets the
            // list part take the spare height.
            _sideCartPanel = new GameObject("CartPanel", typeof(RectTransform));
            _sideCartPanel.transform.SetParent(sideCol.transform, false);
            var cpLe = _sideCartPanel.AddComponent<LayoutElement>();
            cpLe.flexibleHeight = 1f;
            ShopUi.AddVerticalLayout(_sideCartPanel, 3f, new RectOffset(0, 0, 0, 0));
            ShopUi.CreateScrollView(_sideCartPanel.transform, out _cartContent);
            ShopUi.AddVerticalLayout(_cartContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _cartContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _cartMetaRow = new GameObject("CartMeta", typeof(RectTransform));
            _cartMetaRow.transform.SetParent(_sideCartPanel.transform, false);
            ShopUi.MakeNonCollapsing(_cartMetaRow, 20f, 0f);
            var cmrl = ShopUi.AddHorizontalLayout(_cartMetaRow, 4f);
            cmrl.childAlignment = TextAnchor.MiddleCenter;
            // The balance and total labels show "0 coins" and "Total 0" until refresh code writes
            // real figures into them.
            _cartBalanceLabel = ShopUi.CreateLabel(_cartMetaRow.transform, "CartWallet", "0 coins", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_cartBalanceLabel.gameObject, 18f, 0f);
            _cartTitleLabel = ShopUi.CreateLabel(_cartMetaRow.transform, "CartTitle", "Cart", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            _cartTitleLabel.color = ShopUi.CreamDim;
            ShopUi.MakeNonCollapsing(_cartTitleLabel.gameObject, 18f, 0f);
            _cartTotalLabel = ShopUi.CreateLabel(_cartMetaRow.transform, "Total", "Total 0", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_cartTotalLabel.gameObject, 18f, 0f);
            _cartBtns = new GameObject("CartBtns", typeof(RectTransform));
            _cartBtns.transform.SetParent(_sideCartPanel.transform, false);
            ShopUi.MakeNonCollapsing(_cartBtns, 24f, 0f);
            var cbh = ShopUi.AddHorizontalLayout(_cartBtns, 4f);
            cbh.childAlignment = TextAnchor.MiddleCenter;
            _checkoutButton = ShopUi.CreatePlainButton(_cartBtns.transform,
                "Checkout", CheckoutCart, new Vector2(72f, 22f), 11f);
            ShopUi.CreatePlainButton(_cartBtns.transform, "Clear", ClearCart, new Vector2(72f, 22f), 11f);

            // The purchases panel is built like the cart panel's list. ShowStoreSide makes only
            // one of the two panels active at a time.
            _sideBuyPanel = new GameObject("BuyPanel", typeof(RectTransform));
            _sideBuyPanel.transform.SetParent(sideCol.transform, false);
            var bpLe = _sideBuyPanel.AddComponent<LayoutElement>();
            bpLe.flexibleHeight = 1f;
            ShopUi.AddVerticalLayout(_sideBuyPanel, 3f, new RectOffset(0, 0, 0, 0));
            ShopUi.CreateScrollView(_sideBuyPanel.transform, out _storePurchaseContent);
            ShopUi.AddVerticalLayout(_storePurchaseContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _storePurchaseContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // _storePurchaseLines gets the purchases content transform here, so it has somewhere
            // to put its rows when the history is refreshed.
            _storePurchaseLines.Attach(_storePurchaseContent);

            // The dock and sheet are built for wide frames too. BuildStoreDock leaves the dock
            // inactive, so here it is only used if something turns it on. The page opens on the
            // Cart side.
            _storeTail = ShopUi.CreateTail(_storePage.transform, "StoreTail");
            BuildStoreDock();
            BuildStoreSheet();
            ShowStoreSide(true);
            // In the PhoneWide frame, SplitStoreLandscape reworks the layout after everything
            // above exists.
            if (_frameKind == ShopFrame.PhoneWide)
            {
                SplitStoreLandscape();
            }
        }

        /// <summary>
        /// Builds the PhoneTall store page. The tool strip is a little shorter (28 instead of 32).
        /// Items, dock and the side block are stacked vertically with tighter grid spacing (4
        /// instead of 8).
        /// </summary>
        void BuildStorePageTall()
        {
            _storePage = Page("StorePage");
            var tools = new GameObject("Tools", typeof(RectTransform));
            tools.transform.SetParent(_storePage.transform, false);
            _storeTools = tools;
            ShopUi.MakeNonCollapsing(tools, 28f, 0f);
            var th = ShopUi.AddHorizontalLayout(tools, 4f);
            th.childAlignment = TextAnchor.MiddleLeft;
            _storeSearch = ShopUi.CreateSearchField(tools.transform, "Search items...", (s) =>
            {
                _storeFilter = s ?? string.Empty;
                FilterStore();
            });
            var editBtn = ShopUi.CreatePlainButton(tools.transform,
                "Edit", ToggleEdit, new Vector2(52f, 24f), 12f);
            _editButton = editBtn.gameObject;
            _editLabel = editBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            _sizeLabel = ShopUi.CreateLabel(tools.transform, "Zoom", "Zoom", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_sizeLabel.gameObject, 22f, 36f);
            _zoomMinus = ShopUi.CreatePlainButton(tools.transform, "–", () => NudgeCardSize(-1), new Vector2(22f, 22f), 13f).gameObject;
            _zoomPlus = ShopUi.CreatePlainButton(tools.transform, "+", () => NudgeCardSize(1), new Vector2(22f, 22f), 13f).gameObject;
            _addItemButton = ShopUi.CreatePlainButton(tools.transform,
                "Add item", () => { _addOpen = true; RefreshAll(); }, new Vector2(80f, 24f), 12f).gameObject;

            _storeBody = new GameObject("StoreBody", typeof(RectTransform));
            _storeBody.transform.SetParent(_storePage.transform, false);
            // FlexFill with 80 and a vertical layout make the body fill the page height, with the
            // item column stacked inside it.
            ShopUi.FlexFill(_storeBody, 80f);
            ShopUi.AddVerticalLayout(_storeBody, 4f, new RectOffset(0, 0, 0, 0));

            // The width of 0 and ZeroFlexWidth differ from the wide builder's fixed 360 width.
            var itemsCol = ShopUi.CreateColumn(_storeBody.transform, "Items", 0f, true);
            _storeItemsCol = itemsCol;
            ZeroFlexWidth(itemsCol);
            itemsCol.AddComponent<RectMask2D>();
            _storeScroll = ShopUi.CreateScrollView(itemsCol.transform, out _storeContent);
            _storeGrid = _storeContent.gameObject.AddComponent<GridLayoutGroup>();
            _storeGrid.spacing = new Vector2(4f, 4f);
            _storeGrid.padding = new RectOffset(4, 4, 4, 12);
            _storeGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _storeGrid.startAxis = GridLayoutGroup.Axis.Horizontal;
            // Cards align UpperLeft, not UpperCenter as in the wide builder, and use half the
            // padding.
            _storeGrid.childAlignment = TextAnchor.UpperLeft;
            var contentFitter = _storeContent.gameObject.AddComponent<ContentSizeFitter>();
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // BuildStoreDock always leaves the dock inactive, so the tall layout turns it back on
            // here. The dock is its only way to reach the cart and purchases.
            BuildStoreDock();
            if (_storeDock != null)
            {
                _storeDock.SetActive(true);
            }
            BuildStoreSheet();
            // The side block is built straight into the sheet card when the sheet was created.
            // Otherwise it falls back to the page itself.
            BuildStoreSide(_storeSheetCard != null ? _storeSheetCard.transform : _storePage.transform);
            ShowStoreSide(true);
        }

        // Shared vertical-frame Cart/Buy block: parented caller-side; OpenStoreSheet re-homes into card.
        void BuildStoreSide(Transform parent)
        {
            // The column mirrors the wide builder's side column, with shorter tabs (26 instead of
            // 34). ShapeShare sizes it with the same arguments PlaceStoreSideInSheet uses later.
            var sideCol = ShopUi.CreateColumn(parent, "Side", 0f, true);
            _storeSideCol = sideCol;
            ShopUi.ShapeShare(sideCol, 1f, 1f, 0f, 80f);
            _sideTabs = new GameObject("SideTabs", typeof(RectTransform));
            _sideTabs.transform.SetParent(sideCol.transform, false);
            ShopUi.MakeNonCollapsing(_sideTabs, 26f, 0f);
            var stl = ShopUi.AddHorizontalLayout(_sideTabs, 4f);
            stl.childAlignment = TextAnchor.MiddleCenter;
            _sideCartTab = ShopUi.CreatePlainButton(_sideTabs.transform, "Cart", () => ShowStoreSide(true), new Vector2(80f, 24f), 12f).gameObject;
            _sideBuyTab = ShopUi.CreatePlainButton(_sideTabs.transform, "Purchases", () => ShowStoreSide(false), new Vector2(80f, 24f), 12f).gameObject;

            _sideCartPanel = new GameObject("CartPanel", typeof(RectTransform));
            _sideCartPanel.transform.SetParent(sideCol.transform, false);
            var cpLe = _sideCartPanel.AddComponent<LayoutElement>();
            cpLe.flexibleHeight = 1f;
            ShopUi.AddVerticalLayout(_sideCartPanel, 3f, new RectOffset(0, 0, 0, 0));
            ShopUi.CreateScrollView(_sideCartPanel.transform, out _cartContent);
            ShopUi.AddVerticalLayout(_cartContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _cartContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _cartMetaRow = new GameObject("CartMeta", typeof(RectTransform));
            _cartMetaRow.transform.SetParent(_sideCartPanel.transform, false);
            ShopUi.MakeNonCollapsing(_cartMetaRow, 20f, 0f);
            var cmrl = ShopUi.AddHorizontalLayout(_cartMetaRow, 4f);
            cmrl.childAlignment = TextAnchor.MiddleCenter;
            _cartBalanceLabel = ShopUi.CreateLabel(_cartMetaRow.transform, "CartWallet", "0 coins", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_cartBalanceLabel.gameObject, 18f, 0f);
            _cartTitleLabel = ShopUi.CreateLabel(_cartMetaRow.transform, "CartTitle", "Cart", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            _cartTitleLabel.color = ShopUi.CreamDim;
            ShopUi.MakeNonCollapsing(_cartTitleLabel.gameObject, 18f, 0f);
            _cartTotalLabel = ShopUi.CreateLabel(_cartMetaRow.transform, "Total", "Total 0", 12f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_cartTotalLabel.gameObject, 18f, 0f);
            _cartBtns = new GameObject("CartBtns", typeof(RectTransform));
            _cartBtns.transform.SetParent(_sideCartPanel.transform, false);
            ShopUi.MakeNonCollapsing(_cartBtns, 24f, 0f);
            var cbh = ShopUi.AddHorizontalLayout(_cartBtns, 4f);
            cbh.childAlignment = TextAnchor.MiddleCenter;
            _checkoutButton = ShopUi.CreatePlainButton(_cartBtns.transform, "Checkout", CheckoutCart, new Vector2(72f, 22f), 11f);
            ShopUi.CreatePlainButton(_cartBtns.transform, "Clear", ClearCart, new Vector2(72f, 22f), 11f);

            _sideBuyPanel = new GameObject("BuyPanel", typeof(RectTransform));
            _sideBuyPanel.transform.SetParent(sideCol.transform, false);
            var bpLe = _sideBuyPanel.AddComponent<LayoutElement>();
            bpLe.flexibleHeight = 1f;
            ShopUi.AddVerticalLayout(_sideBuyPanel, 3f, new RectOffset(0, 0, 0, 0));
            ShopUi.CreateScrollView(_sideBuyPanel.transform, out _storePurchaseContent);
            ShopUi.AddVerticalLayout(_storePurchaseContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _storePurchaseContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Like the wide builder, this ends by attaching the purchases content to
            // _storePurchaseLines. Whichever builder ran last owns the fields _cartContent and
            // _storePurchaseContent.
            _storePurchaseLines.Attach(_storePurchaseContent);
        }

        /// <summary>
        /// Builds a dark, nearly opaque bar with Cart and Purchases buttons that open the sheet on
        /// that side. Only the Cart button's label is kept, in _dockCartLabel, so other code can
        /// change its text.
        /// </summary>
        void BuildStoreDock()
        {
            _storeDock = new GameObject("StoreDock", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _storeDock.transform.SetParent(_storePage.transform, false);
            var dockImg = _storeDock.GetComponent<Image>();
            dockImg.sprite = ShopUi.WhiteSprite();
            dockImg.color = new Color(0.07f, 0.05f, 0.04f, 0.96f);
            ShopUi.MakeNonCollapsing(_storeDock, 26f, 0f);
            var dockHl = ShopUi.AddHorizontalLayout(_storeDock, 4f);
            dockHl.childAlignment = TextAnchor.MiddleCenter;
            // The dock buttons go through ToggleStoreSheet, not straight to ShowStoreSide.
            // Pressing the same button again can then close the sheet.
            var dockCart = ShopUi.CreatePlainButton(_storeDock.transform, "Cart", () => ToggleStoreSheet(true), new Vector2(100f, 22f), 11f);
            _storeDockCart = dockCart.gameObject;
            _dockCartLabel = dockCart.GetComponentInChildren<TextMeshProUGUI>(true);
            var dockBuy = ShopUi.CreatePlainButton(_storeDock.transform, "Purchases", () => ToggleStoreSheet(false), new Vector2(100f, 22f), 11f);
            _storeDockBuy = dockBuy.gameObject;
            // The dock starts hidden. Callers that want it, such as the tall builder, activate it
            // themselves.
            _storeDock.SetActive(false);
        }

        /// <summary>
        /// Builds an overlay on _panel, not on the page. It is excluded from layout and stretched
        /// over the whole panel. It holds a half-transparent black dim layer that closes the sheet
        /// when clicked, plus a card anchored to the bottom part of the panel.
        /// </summary>
        void BuildStoreSheet()
        {
            _storeSheet = new GameObject("StoreSheet", typeof(RectTransform));
            _storeSheet.transform.SetParent(_panel, false);
            ShopUi.IgnoreLayout(_storeSheet, true);
            ShopUi.Stretch(_storeSheet.GetComponent<RectTransform>(), 0f, 0f);
            var dim = new GameObject("Dim", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            dim.transform.SetParent(_storeSheet.transform, false);
            ShopUi.Stretch(dim.GetComponent<RectTransform>(), 0f, 0f);
            var dimImg = dim.GetComponent<Image>();
            dimImg.sprite = ShopUi.WhiteSprite();
            dimImg.color = new Color(0f, 0f, 0f, 0.45f);
            dim.GetComponent<Button>().onClick.AddListener(CloseStoreSheet);
            var card = ShopUi.CreatePanel(_storeSheet.transform, "SheetCard", new Vector2(200f, 200f), ShopUi.PanelColor);
            // The card is stretched along the bottom of the panel; 0.58 sets how much of it the
            // card covers.
            ShopUi.StretchBottom(card, 0.58f);
            ShopUi.AddVerticalLayout(card.gameObject, 4f, new RectOffset(8, 8, 8, 8));
            _storeSheetCard = card.gameObject;
            // The sheet starts hidden, and _storeSheetOpen starts false to match. TintDock reads
            // that flag.
            _storeSheet.SetActive(false);
            _storeSheetOpen = false;
        }

        /// <summary>
        /// When the menu is not hosted, or in phone-wide mode, there is no sheet to open, so the
        /// press only switches the side. Otherwise, pressing the side that is already open closes
        /// the sheet. For example, with the cart sheet open, Cart closes it and Purchases switches
        /// the sheet to purchases.
        /// </summary>
        void ToggleStoreSheet(bool cart)
        {
            if (!_hosted || _phoneWide)
            {
                ShowStoreSide(cart);
                return;
            }
            if (_storeSheetOpen && _showCartSide == cart)
            {
                CloseStoreSheet();
                return;
            }
            ShowStoreSide(cart);
            OpenStoreSheet();
        }

        /// <summary>
        /// Does nothing if no sheet was built. Otherwise it sets the flag first, so TintDock lights
        /// the dock button for the side ShowStoreSide chose.
        /// </summary>
        void OpenStoreSheet()
        {
            if (_storeSheet == null)
            {
                return;
            }
            _storeSheetOpen = true;
            // The side column is put back into the card on every open, because other layout code
            // may have moved it elsewhere.
            PlaceStoreSideInSheet();
            if (_storeSideCol != null)
            {
                _storeSideCol.SetActive(true);
            }
            _storeSheet.SetActive(true);
            // Moving the sheet to last sibling draws it above the page and tabs, so the dim layer
            // catches clicks outside the card.
            _storeSheet.transform.SetAsLastSibling();
            TintDock();
        }

        /// <summary>
        /// Closing only hides the overlay and retints the dock. The side column stays parented to
        /// the card.
        /// </summary>
        void CloseStoreSheet()
        {
            _storeSheetOpen = false;
            if (_storeSheet != null)
            {
                _storeSheet.SetActive(false);
            }
            TintDock();
        }

        /// <summary>
        /// Moves the side column into the sheet card, keeping its local values (SetParent with
        /// false). It turns layout back on for the column and reapplies the ShapeShare sizing so
        /// the card's vertical layout sizes it again. Does nothing if either object is missing.
        /// </summary>
        void PlaceStoreSideInSheet()
        {
            if (_storeSideCol == null || _storeSheetCard == null)
            {
                return;
            }
            _storeSideCol.transform.SetParent(_storeSheetCard.transform, false);
            ShopUi.IgnoreLayout(_storeSideCol, false);
            ShopUi.ShapeShare(_storeSideCol, 1f, 1f, 0f, 80f);
        }

        /// <summary>
        /// Each dock button is full colour only while the sheet is open on its side. When the sheet
        /// is closed, both are dimmed.
        /// </summary>
        void TintDock()
        {
            TintSideTab(_storeDockCart, _storeSheetOpen && _showCartSide);
            TintSideTab(_storeDockBuy, _storeSheetOpen && !_showCartSide);
        }

        /// <summary>
        /// Records the chosen side and shows only its panel, skipping any panel that was not built.
        /// Both tab rows are then tinted to match.
        /// </summary>
        void ShowStoreSide(bool cart)
        {
            _showCartSide = cart;
            if (_sideCartPanel != null)
            {
                _sideCartPanel.SetActive(cart);
            }
            if (_sideBuyPanel != null)
            {
                _sideBuyPanel.SetActive(!cart);
            }
            TintSideTab(_sideCartTab, cart);
            TintSideTab(_sideBuyTab, !cart);
            // Purchase history is refreshed only when switching to the purchases side. Showing the
            // cart does not rebuild it.
            if (!cart)
            {
                RefreshHistoryLists();
            }
            TintDock();
        }

        /// <summary>
        /// A highlighted tab gets ShopUi.ButtonColor. Any other tab gets the same RGB at alpha
        /// 0.45. Objects that are null or have no Image are left alone.
        /// </summary>
        static void TintSideTab(GameObject go, bool on)
        {
            if (go == null)
            {
                return;
            }
            var img = go.GetComponent<Image>();
            if (img != null)
            {
                img.color = on ? ShopUi.ButtonColor : new Color(ShopUi.ButtonColor.r, ShopUi.ButtonColor.g, ShopUi.ButtonColor.b, 0.45f);
            }
        }
    }
}
