/*
 * Builds and sizes the shop menu's panel for two frames: a full-screen overlay, and a frame hosted
 * inside the phone, which may be wide or tall. Build creates the panel, its pages and popups and
 * sets the _frameHosted and _phoneWide flags. ApplyCurrentChrome and the Pack methods then read
 * those flags to pick padding, row heights and where the store's side column lives.
 * SplitStoreLandscape turns the measured width into column sizes. CloseInternal ends a session,
 * and TearDownUi nulls every widget reference and resets the build flags so that Build can run
 * again from nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    internal sealed partial class ShopMenu : MonoBehaviour
    {
        /// <summary>
        /// Arranges the store body for the current layout. In the tall hosted layout the side
        /// column moves into the sheet, and the items column takes the full width. In the wide
        /// hosted and overlay layouts both columns sit side by side in the body. Nothing is changed
        /// if the body or either column is missing.
        /// </summary>
        private void PackStore(bool hosted, bool wide)
        {
            if (_storeBody == null || _storeItemsCol == null || _storeSideCol == null)
            {
                return;
            }
            if (_storeTail != null)
            {
                // The tail row is hidden and taken out of layout in every layout, so it never
                // takes space between the columns.
                _storeTail.SetActive(false);
                ShopUi.IgnoreLayout(_storeTail, true);
            }
            // Only a hosted frame that is not wide counts as tall. The overlay (hosted false)
            // always takes the side-by-side path.
            bool tallHost = hosted && !wide;
            if (_storeDock != null)
            {
                _storeDock.SetActive(tallHost);
            }
            // The sheet only exists in the tall-host layout. Closing it here keeps it from
            // staying open after a switch to a layout that shows the side column inline.
            if (!tallHost)
            {
                CloseStoreSheet();
            }

            // The items column is reparented first in every layout, so the return inside the
            // tall-host branch still leaves it in the body.
            _storeItemsCol.transform.SetParent(_storeBody.transform, false);

            if (tallHost)
            {
                PlaceStoreSideInSheet();
                // In the tall layout the body is set with the row flag off and a spacing of 4. The
                // zeroed flexible widths stop any child's preferred width from pushing the page
                // wider than the phone.
                ShopUi.SetRowAxis(_storeBody, false, 4f);
                ZeroFlexWidth(_storePage);
                ZeroFlexWidth(_storeTools);
                ZeroFlexWidth(_storeBody);
                ZeroFlexWidth(_storeItemsCol);
                ShopUi.ShapeShare(_storeItemsCol, 1f, 1f, 0f, 80f);
                return;
            }

            // The side column may have been moved into the sheet by an earlier tall-host
            // pass, so it is parented back into the body and reactivated here.
            _storeSideCol.transform.SetParent(_storeBody.transform, false);
            _storeSideCol.SetActive(true);
            // Row spacing is tighter inside the phone (4) than in the overlay (8).
            ShopUi.SetRowAxis(_storeBody, true, hosted ? 4f : 8f);
            if (hosted)
            {
                SplitStoreLandscape();
            }
            else
            {
                // The overlay uses fixed share values instead of the width-based split, so its
                // columns do not depend on the measured browser width.
                ShopUi.ShapeShare(_storeItemsCol, 1f, 1f, 420f, 200f);
                ShopUi.ShapeShare(_storeSideCol, 0f, 1f, 280f, 200f);
            }
        }

        /// <summary>
        /// Decides whether the frame should use the wide layout. The overlay is always wide. A
        /// hosted frame uses the measured host aspect when it can be read, and otherwise falls back
        /// to the caller's landscape flag.
        /// </summary>
        private static bool ResolveHostedWide(bool hosted, bool landscape)
        {
            if (!hosted)
            {
                return true;
            }
            bool aspectWide;
            if (TryReadHostAspect(out aspectWide))
            {
                return aspectWide;
            }
            return landscape;
        }

        /// <summary>
        /// Reports, through wide, whether the host rect is at least as wide as it is tall. It
        /// returns false when there is no instance or host, or the rect is still tiny, so callers
        /// can fall back. wide stays true on every failure path.
        /// </summary>
        private static bool TryReadHostAspect(out bool wide)
        {
            wide = true;
            if (_instance == null)
            {
                return false;
            }
            // The phone host reference comes first. The panel's parent rect is only a fallback
            // when that reference is null.
            RectTransform host = _instance._phoneHost;
            if (host == null && _instance._panel != null)
            {
                host = _instance._panel.parent as RectTransform;
            }
            if (host == null)
            {
                return false;
            }
            float w = Mathf.Abs(host.rect.width);
            float h = Mathf.Abs(host.rect.height);
            // Sizes under 24 on either side are treated as a rect that has not been laid out yet,
            // so they are not used to judge the aspect.
            if (w < 24f || h < 24f)
            {
                return false;
            }
            // The 4-unit slack lets a near-square host count as wide. For example, 300 wide by 303
            // tall gives 304 >= 303, which is wide. 300 by 310 gives 304 < 310, which is tall.
            wide = w + 4f >= h;
            return true;
        }

        /// <summary>
        /// Sizes the two store columns for a side-by-side hosted layout from the available width.
        /// The width is read from the store body first, then from the panel, then defaults to 640
        /// when neither has a usable size.
        /// </summary>
        private void SplitStoreLandscape()
        {
            if (_storeItemsCol == null || _storeSideCol == null)
            {
                return;
            }
            // Use the phone browser column width, not our mod panel width.
            float browserW = 0f;
            if (_storeBody != null)
            {
                RectTransform br = _storeBody.GetComponent<RectTransform>();
                if (br != null)
                {
                    browserW = Mathf.Abs(br.rect.width);
                }
            }
            if (browserW < 24f && _panel != null)
            {
                browserW = Mathf.Abs(_panel.rect.width);
            }
            if (browserW < 24f)
            {
                browserW = 640f;
            }

            // The side column gets a quarter of the width, kept between 88 and 220. The items
            // column gets the rest less a 4-unit gap, but never under 140. For width 640, side is
            // 160 and items is 476. For width 300, side is clamped up to 88 and items is 208. For
            // width 1000, side is capped at 220 and items is 776.
            float side = Mathf.Clamp(browserW * 0.25f, 88f, 220f);
            float items = Mathf.Max(140f, browserW - side - 4f);

            // Each column gets a minimum of 70 or 75 percent of its computed width and that
            // computed width as its maximum. For width 640 the items column gets 333.2 and 476,
            // and the side column gets 120 and 160.
            ShopUi.ShapeShare(_storeItemsCol, 3f, 1f, items * 0.7f, 80f, items, 80f, 0);
            ShopUi.ShapeShare(_storeSideCol, 1f, 1f, side * 0.75f, 80f, side, 80f, 1);
        }

        /// <summary>
        /// Gets the object's LayoutElement, or adds one if it has none. It then sets minimum and
        /// preferred width to zero and flexible width to 1, so the element takes whatever width its
        /// parent gives it and asks for none of its own. A null object is ignored.
        /// </summary>
        private static void ZeroFlexWidth(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            le.flexibleWidth = 1f;
            le.layoutPriority = 0;
        }

        /// <summary>
        /// Returns the hosted frame size as the smaller of the panel rect and its parent rect on
        /// each axis. A side of 8 or less counts as unset. For example, a 0 by 0 panel in a 360 by
        /// 640 host gives 360 by 640. A 400-wide panel in a 360-wide host gives 360.
        /// </summary>
        private Vector2 HostedHostSize()
        {
            // Use shop panel rect — host layout lags shop rebuild on phone swap.
            Vector2 size = _panel != null ? _panel.rect.size : Vector2.zero;
            size.x = Mathf.Abs(size.x);
            size.y = Mathf.Abs(size.y);
            if (_panel != null)
            {
                RectTransform hostRt = _panel.parent as RectTransform;
                if (hostRt != null)
                {
                    float hw = Mathf.Abs(hostRt.rect.width);
                    float hh = Mathf.Abs(hostRt.rect.height);
                    if (hw > 8f)
                    {
                        size.x = size.x > 8f ? Mathf.Min(size.x, hw) : hw;
                    }
                    if (hh > 8f)
                    {
                        size.y = size.y > 8f ? Mathf.Min(size.y, hh) : hh;
                    }
                }
            }
            return size;
        }

        /// <summary>
        /// Returns the width left for content inside the hosted panel: the parent width minus the
        /// panel layout's left and right padding. It returns 0 when no width of 8 or more can be
        /// found. For a 360-wide parent with padding 2 and 2 it returns 356. The result never goes
        /// under 8 once a width was found.
        /// </summary>
        private float HostedContentWidth()
        {
            float contentW = 0f;
            if (_panel != null)
            {
                RectTransform hostRt = _panel.parent as RectTransform;
                if (hostRt != null)
                {
                    contentW = Mathf.Abs(hostRt.rect.width);
                }
            }
            // A parent width under 24 is treated as not laid out yet, and the clamped host size is
            // used instead.
            if (contentW < 24f)
            {
                contentW = HostedHostSize().x;
            }
            if (contentW < 8f)
            {
                return 0f;
            }
            if (_panelLayout != null)
            {
                contentW -= _panelLayout.padding.left + _panelLayout.padding.right;
            }
            return Mathf.Max(8f, contentW);
        }

        /// <summary>
        /// Runs only for the tall hosted layout. The wide hosted layout and the overlay keep the
        /// widths set by PackStore.
        /// </summary>
        private void ClampPortraitStoreWidth()
        {
            if (!_hosted || _phoneWide)
            {
                return;
            }
            // Items column must not set row width — let tools/pills wrap instead.
            ZeroFlexWidth(_storePage);
            ZeroFlexWidth(_storeTools);
            ZeroFlexWidth(_storeBody);
            ZeroFlexWidth(_storeItemsCol);
            ZeroFlexWidth(_storeDock);
            // A rect mask is also ensured on the items column, so item cards are clipped to the
            // column's bounds.
            ShopUi.EnsureRectMask(_storeItemsCol);
        }

        /// <summary>
        /// Moves up to three columns back into a row body and sets the body's row spacing: 6 when
        /// hosted, 8 otherwise. The tail is hidden and taken out of layout first. Each column is
        /// appended in turn, so the sibling order is a, b, c. Null columns are skipped, and a null
        /// body does nothing.
        /// </summary>
        private static void UnpackRow(
            GameObject body,
            GameObject tail,
            GameObject a,
            GameObject b,
            GameObject c,
            bool hosted)
        {
            if (body == null)
            {
                return;
            }
            if (tail != null)
            {
                tail.SetActive(false);
                ShopUi.IgnoreLayout(tail, true);
            }
            if (a != null)
            {
                a.transform.SetParent(body.transform, false);
            }
            if (b != null)
            {
                b.transform.SetParent(body.transform, false);
            }
            if (c != null)
            {
                c.transform.SetParent(body.transform, false);
            }
            ShopUi.SetRowAxis(body, true, hosted ? 6f : 8f);
        }

        /// <summary>
        /// Prepares every page for the tall phone frame. The wallet and host pages are repacked
        /// first. Flexible widths are then zeroed on all pages, tabs and store parts.
        /// ClampPortraitStoreWidth only adds the dock and the items mask when the frame is hosted
        /// and not wide.
        /// </summary>
        private void PackPortraitPages()
        {
            PackWalletMobile();
            PackHostMobile();
            ZeroFlexWidth(_storePage);
            ZeroFlexWidth(_walletPage);
            ZeroFlexWidth(_optsPage);
            ZeroFlexWidth(_addPage);
            ZeroFlexWidth(_tabs);
            ZeroFlexWidth(_storeTools);
            ZeroFlexWidth(_storeBody);
            ZeroFlexWidth(_storeItemsCol);
            ClampPortraitStoreWidth();
        }

        /// <summary>
        /// Applies padding, spacing, row heights and font sizes for the current frame. The overlay
        /// branch restores the large desktop sizes and hides everything that belongs only to the
        /// phone. The hosted branch derives compact sizes from the panel rect.
        /// </summary>
        private void ApplyCurrentChrome()
        {
            // In the overlay the dock and sheet are hidden and closed, because they only make
            // sense inside the phone.
            if (!_frameHosted)
            {
                if (_panelLayout != null)
                {
                    _panelLayout.padding = new RectOffset(18, 18, 14, 14);
                    _panelLayout.spacing = 8f;
                }
                ShopUi.SetFixedHeight(_statusLabel != null ? _statusLabel.gameObject : null, 24f);
                if (_statusLabel != null)
                {
                    _statusLabel.fontSize = 16f;
                }
                ShopUi.SetFixedHeight(_tabs, 42f);
                ShopUi.SetFixedHeight(_storeTools, 40f);
                ShopUi.SetLayoutPad(_storeItemsCol, 8, 6f);
                ShopUi.SetLayoutPad(_storeSideCol, 8, 6f);
                ShopUi.SetLayoutPad(_walletPeopleCol, 8, 6f);
                ShopUi.SetLayoutPad(_walletMainCol, 8, 6f);
                ShopUi.SetLayoutPad(_walletBuyCol, 8, 6f);
                ShopUi.SetLayoutPad(_hostGroupsCol, 8, 6f);
                ShopUi.SetLayoutPad(_hostWalletsCol, 8, 6f);
                ShopUi.SetLayoutPad(_hostLobbyCol, 8, 6f);
                if (_storeDock != null)
                {
                    _storeDock.SetActive(false);
                }
                CloseStoreSheet();
                RestoreOverlayRows();
                FitCartChrome(false);
                if (_hostBackButton != null)
                {
                    _hostBackButton.SetActive(false);
                }
                return;
            }

            float frameW = _panel != null ? _panel.rect.width : 0f;
            float frameH = _panel != null ? _panel.rect.height : 0f;
            // Both flags read the panel rect, and a side of 8 or less counts as not laid out. A
            // wide phone is always treated as portraitFit. A tall phone frame only counts as
            // portraitFit when it is under 520 high. A tall phone is always compact, and a wide
            // one is compact only when under 520 wide. For example, a tall 360 by 700 frame gives
            // pad 3 and gap 4.
            bool portraitFit = _phoneWide || (frameH > 8f && frameH < 520f);
            bool compactSizes = !_phoneWide || (frameW > 8f && frameW < 520f);

            if (_panel != null)
            {
                // The hosted panel is stretched to fill its parent with no inset each time, so it
                // follows the phone's rect when that changes.
                ShopUi.Stretch(_panel, 0f, 0f);
            }
            if (_panelLayout != null)
            {
                _panelLayout.padding = new RectOffset(2, 2, 2, 2);
                _panelLayout.spacing = portraitFit ? 2f : 3f;
                _panelLayout.childControlWidth = true;
                _panelLayout.childForceExpandWidth = true;
            }

            // A tall phone uses 24-high tabs with a 16 minimum width and an 11 font. A wide phone
            // uses a 28 minimum width and a 13 font.
            float tabH = _phoneWide ? (portraitFit ? 26f : 30f) : 24f;
            if (_statusLabel != null)
            {
                // The status line is hidden in every hosted frame to save vertical space.
                _statusLabel.gameObject.SetActive(false);
            }
            ShopUi.SetFixedHeight(_tabs, tabH);
            ShopUi.SetFixedHeight(_storeTools, portraitFit ? 26f : 30f);
            float tabMin = _phoneWide ? 28f : 16f;
            float tabFont = _phoneWide ? 13f : 11f;
            SqueezeTabRow(_tabs, tabMin, tabH, tabFont);
            int pad = (portraitFit || compactSizes) ? 3 : 4;
            float gap = portraitFit ? 3f : 4f;
            ShopUi.SetLayoutPad(_storeItemsCol, pad, gap);
            ShopUi.SetLayoutPad(_storeSideCol, pad, gap);
            ShopUi.SetLayoutPad(_walletPeopleCol, pad, gap);
            ShopUi.SetLayoutPad(_walletMainCol, pad, gap);
            ShopUi.SetLayoutPad(_walletBuyCol, pad, gap);
            ShopUi.SetLayoutPad(_hostGroupsCol, pad, gap);
            ShopUi.SetLayoutPad(_hostWalletsCol, pad, gap);
            ShopUi.SetLayoutPad(_hostLobbyCol, pad, gap);
            if (_storeSearch != null)
            {
                ShopUi.RestoreChildSize(_storeSearch.gameObject, 0f, portraitFit ? 24f : 28f, 1f);
            }
            if (_editButton != null)
            {
                ShopUi.RestoreChildSize(_editButton, 44f, 22f, 0f);
            }
            if (_sizeLabel != null)
            {
                ShopUi.RestoreChildSize(_sizeLabel.gameObject, 32f, 20f, 0f);
            }
            if (_zoomMinus != null)
            {
                ShopUi.RestoreChildSize(_zoomMinus, 20f, 20f, 0f);
            }
            if (_zoomPlus != null)
            {
                ShopUi.RestoreChildSize(_zoomPlus, 20f, 20f, 0f);
            }
            if (_addItemButton != null)
            {
                ShopUi.RestoreChildSize(_addItemButton, 64f, 22f, 0f);
            }
            // SqueezeTabRow sets every child of the tools row to the same small size. That is why
            // the search field's size is applied again on the next lines, after the squeeze.
            SqueezeTabRow(_storeTools, 16f, portraitFit ? 22f : 26f, 11f);
            if (_storeSearch != null)
            {
                ShopUi.RestoreChildSize(_storeSearch.gameObject, 0f, portraitFit ? 24f : 28f, 1f);
            }
            if (_presetRow != null && _presetRow.activeSelf)
            {
                ShopUi.ShareChildren(_presetRow, 36f, portraitFit ? 26f : 30f);
            }
            // Dock sizes are only applied while it is shown, which happens in the tall-host
            // layout.
            if (_storeDock != null && _storeDock.activeSelf)
            {
                ShopUi.SetFixedHeight(_storeDock, 26f);
                ShopUi.ShareChildren(_storeDock, 40f, 24f);
                SqueezeTabRow(_storeDock, 40f, 24f, 11f);
            }
            FitCartChrome(true);
            SetPageSpacing(_storePage, portraitFit ? 3f : 4f);
            SetPageSpacing(_walletPage, portraitFit ? 3f : 4f);
            SetPageSpacing(_addPage, portraitFit ? 3f : 4f);
            SetPageSpacing(_optsPage, portraitFit ? 3f : 4f);
            SetPageSpacing(_hostToolsPage, portraitFit ? 3f : 4f);
            // In the wide phone layout the column split is recomputed here, so it follows the
            // panel's current width.
            if (_phoneWide)
            {
                SplitStoreLandscape();
            }
            if (_hostBackButton != null)
            {
                _hostBackButton.SetActive(false);
            }
        }

        /// <summary>
        /// Sets the cart side panel's tab row, balance row, button row and labels to compact sizes
        /// for the phone, or to the larger overlay sizes. Compact gives rows 22, buttons 22,
        /// balance 16 and font 11. The overlay gives 34, 36, 22 and 16.
        /// </summary>
        private void FitCartChrome(bool compact)
        {
            float rowH = compact ? 22f : 34f;
            float btnH = compact ? 22f : 36f;
            float balH = compact ? 16f : 22f;
            float font = compact ? 11f : 16f;
            ShopUi.SetFixedHeight(_sideTabs, rowH);
            if (_sideTabs != null)
            {
                ShopUi.ShareChildren(_sideTabs, compact ? 36f : 80f, rowH);
            }
            SqueezeTabRow(_sideTabs, compact ? 36f : 80f, rowH, compact ? 11f : 14f);
            ShopUi.SetFixedHeight(_cartMetaRow, balH);
            ShopUi.SetFixedHeight(_cartBtns, btnH);
            if (_cartBtns != null)
            {
                ShopUi.ShareChildren(_cartBtns, compact ? 48f : 90f, compact ? 20f : 32f);
            }
            SqueezeTabRow(_cartBtns, compact ? 48f : 90f, compact ? 20f : 32f, compact ? 11f : 14f);
            SetLabelSize(_cartBalanceLabel, font);
            SetLabelSize(_cartTitleLabel, font);
            SetLabelSize(_cartTotalLabel, font);
        }

        /// <summary>
        /// Turns on TextMeshPro auto-sizing so the text can shrink by up to 3 points, but never
        /// below 8, to fit. For size 11 the range is 8 to 11. For size 16 it is 13 to 16. A null
        /// label is ignored.
        /// </summary>
        private static void SetLabelSize(TextMeshProUGUI label, float size)
        {
            if (label == null)
            {
                return;
            }
            label.fontSize = size;
            label.enableAutoSizing = true;
            label.fontSizeMin = Mathf.Max(8f, size - 3f);
            label.fontSizeMax = size;
        }

        /// <summary>
        /// Makes every child of a row the same width and height and sets the font of each child's
        /// first label. GetComponentInChildren with true includes inactive labels, so hidden tabs
        /// are also sized for when they appear. A null row does nothing.
        /// </summary>
        private static void SqueezeTabRow(GameObject row, float minWidth, float height, float font)
        {
            if (row == null)
            {
                return;
            }
            ShopUi.ShareChildren(row, minWidth, height);
            for (int i = 0; i < row.transform.childCount; i++)
            {
                GameObject tab = row.transform.GetChild(i).gameObject;
                RectTransform rt = tab.GetComponent<RectTransform>();
                if (rt != null)
                {
                    rt.sizeDelta = new Vector2(minWidth, height);
                }
                SetLabelSize(tab.GetComponentInChildren<TextMeshProUGUI>(true), font);
            }
        }

        /// <summary>
        /// Restores the overlay's larger sizes on every page spacing, each tab, the tools row
        /// controls and the preset row. It is the counterpart of the compact sizes in the hosted
        /// branch of ApplyCurrentChrome.
        /// </summary>
        private void RestoreOverlayRows()
        {
            SetPageSpacing(_storePage, 8f);
            SetPageSpacing(_walletPage, 8f);
            SetPageSpacing(_addPage, 8f);
            SetPageSpacing(_optsPage, 8f);
            SetPageSpacing(_hostToolsPage, 8f);
            if (_tabs != null)
            {
                for (int i = 0; i < _tabs.transform.childCount; i++)
                {
                    Transform child = _tabs.transform.GetChild(i);
                    ShopUi.RestoreChildSize(child.gameObject, 140f, 38f, 0f);
                }
            }
            if (_storeTools != null)
            {
                if (_storeSearch != null)
                {
                    ShopUi.RestoreChildSize(_storeSearch.gameObject, 0f, 36f, 1f);
                }
                if (_editButton != null)
                {
                    ShopUi.RestoreChildSize(_editButton, 56f, 28f, 0f);
                }
                if (_sizeLabel != null)
                {
                    ShopUi.RestoreChildSize(_sizeLabel.gameObject, 40f, 24f, 0f);
                }
                if (_zoomMinus != null)
                {
                    ShopUi.RestoreChildSize(_zoomMinus, 24f, 24f, 0f);
                }
                if (_zoomPlus != null)
                {
                    ShopUi.RestoreChildSize(_zoomPlus, 24f, 24f, 0f);
                }
                if (_addItemButton != null)
                {
                    ShopUi.RestoreChildSize(_addItemButton, 80f, 28f, 0f);
                }
            }
            if (_presetRow != null)
            {
                for (int i = 0; i < _presetRow.transform.childCount; i++)
                {
                    GameObject child = _presetRow.transform.GetChild(i).gameObject;
                    // The first preset child gets flexible width 1 and fills the row. Every later
                    // child keeps a fixed 90 by 34 size.
                    if (i == 0)
                    {
                        ShopUi.RestoreChildSize(child, 0f, 36f, 1f);
                    }
                    else
                    {
                        ShopUi.RestoreChildSize(child, 90f, 34f, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Changes spacing only on pages that have a VerticalLayoutGroup. Other pages and null
        /// pages are left alone.
        /// </summary>
        private static void SetPageSpacing(GameObject page, float spacing)
        {
            if (page == null)
            {
                return;
            }
            VerticalLayoutGroup vert = page.GetComponent<VerticalLayoutGroup>();
            if (vert != null)
            {
                vert.spacing = spacing;
            }
        }

        /// <summary>
        /// Sets the page's minimum height to 80 in the phone or 420 in the overlay, and lets it
        /// grow with flexible height 1. Unlike ZeroFlexWidth, it never adds a LayoutElement: a page
        /// without one is left alone.
        /// </summary>
        private static void SetPageFlex(GameObject page, bool hosted)
        {
            if (page == null)
            {
                return;
            }
            LayoutElement le = page.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.minHeight = hosted ? 80f : 420f;
                le.flexibleHeight = 1f;
            }
        }

        /// <summary>
        /// Closes the menu. When hosted, it asks the phone app to leave, and detaches directly only
        /// if that request left the menu still hosted. The overlay path hides the menu, restores
        /// input and the cursor, and saves when this client is the host.
        /// </summary>
        private void CloseInternal()
        {
            if (_hosted)
            {
                PhoneShopApp.RequestLeave();
                // _hosted is checked again because RequestLeave may already have detached the
                // menu. That avoids detaching twice.
                if (_hosted)
                {
                    DetachFromPhoneInternal();
                }
                return;
            }
            if (!_visible)
            {
                return;
            }
            _visible = false;
            // Held look and character state are cleared so the next open does not reuse them.
            _hasFrozenLook = false;
            _heldCharacter = null;
            if (_storeSearch != null)
            {
                _storeSearch.DeactivateInputField(false);
            }
            if (_addSearch != null)
            {
                _addSearch.DeactivateInputField(false);
            }
            ShopUi.ReleaseUiFocus();
            if (_pricePopup != null)
            {
                _pricePopup.SetActive(false);
            }
            if (_groupPopup != null)
            {
                _groupPopup.SetActive(false);
            }
            // Only the host saves the catalog and the default preset. Each save sits in its own
            // empty catch, so a failed catalog save neither skips the preset save nor stops the
            // close.
            if (ShopNet.IsHost)
            {
                try
                {
                    ShopCatalog.SaveNow();
                }
                catch
                {
                }
                try
                {
                    ShopPresetStore.SaveDefaultQuiet();
                }
                catch
                {
                }
            }
            ApplyInputBlock(false);
            // The cursor lock and visibility go back to the values held in _prevLock and
            // _prevCursorVisible.
            Cursor.lockState = _prevLock;
            Cursor.visible = _prevCursorVisible;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Fully resets the menu. It destroys the splash, the blackout and every child object, then
        /// clears the UI references, including the host tools flag, and finally empties the cart
        /// and drops the overlay canvas references.
        /// </summary>
        private void TearDown()
        {
            HideSplash();
            if (_blackout != null)
            {
                UnityEngine.Object.Destroy(_blackout);
                _blackout = null;
            }
            if (_splash != null)
            {
                UnityEngine.Object.Destroy(_splash);
                _splash = null;
                _splashBg = null;
                _splashLogo = null;
            }
            // Destroy only takes effect at the end of the frame, so childCount stays the same
            // while this loop runs.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
            }
            TearDownUi(false);
            _hosted = false;
            _cart.Clear();
            _cartKeys.Clear();
            _overlayCanvas = null;
            _overlayRaycaster = null;
        }

        // Drops widget references but keeps cart, catalog, phone attach state.
        private void TearDownUi(bool keepHostTools = true)
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel.gameObject);
            }
            if (_pricePopup != null)
            {
                UnityEngine.Object.Destroy(_pricePopup);
            }
            if (_groupPopup != null)
            {
                UnityEngine.Object.Destroy(_groupPopup);
            }
            // The build flags are cleared and _frameKind goes back to None, so the next Build runs
            // from scratch.
            _built = false;
            _storeBuilt = false;
            _fontsApplied = false;
            _frameKind = ShopFrame.None;
            if (!keepHostTools)
            {
                // TearDown passes false, so a full reset also closes host tools. The default true
                // keeps that flag across a rebuild.
                _hostToolsOpen = false;
            }
            _selectedActor = 0;
            _heldCharacter = null;
            // The UI stamp and drawn cart revision are set to -1, so they no longer match any
            // previously drawn state.
            _hostUiStamp = -1;
            _drawnCartRevision = -1;
            _storeCards.Clear();
            _contacts.Clear();
            _moneyLines.Reset();
            _purchaseLines.Reset();
            _storePurchaseLines.Reset();
            _panel = null;
            _storePage = null;
            _walletPage = null;
            _walletHome = null;
            _hostToolsPage = null;
            _addPage = null;
            _storeGrid = null;
            _storeScroll = null;
            _peerBuf.Clear();
            _pricePopup = null;
            _groupPopup = null;
            _optsPage = null;
            _optsButton = null;
            _storeTools = null;
            _storeDock = null;
            _storeDockCart = null;
            _storeDockBuy = null;
            _storeSheet = null;
            _storeSheetCard = null;
            _dockCartLabel = null;
            _presetPicker = null;
            _presetPickerContent = null;
            _presetField = null;
            _presetRow = null;
            _storeSheetOpen = false;
            _optsPauseLbl = null;
            _optsPopupsLbl = null;
            _optsAutoLbl = null;
            _optsLandLbl = null;
            _optsLandRow = null;
            _optsAutoRow = null;
            _optsLuggageRow = null;
            _cartBalanceLabel = null;
            _storeTail = null;
            _walletTail = null;
            _hostTail = null;
            _lastHostSize = Vector2.zero;
            _titleBar = null;
            _tabs = null;
            _footer = null;
            _panelLayout = null;
            _storeBody = null;
            _storeItemsCol = null;
            _storeSideCol = null;
            _sideCartPanel = null;
            _sideBuyPanel = null;
            _sideCartTab = null;
            _sideBuyTab = null;
            _sideTabs = null;
            _cartMetaRow = null;
            _cartBtns = null;
            _walletSendRow = null;
            _walletHead = null;
            _walletMobile = null;
            _walletMobileContent = null;
            _hostMobile = null;
            _hostMobileContent = null;
            _hostBackButton = null;
            _hostToolsLabel = null;
            _zoomMinus = null;
            _zoomPlus = null;
            _editButton = null;
            _editLabel = null;
            _walletPeopleCol = null;
            _walletMainCol = null;
            _walletBuyCol = null;
            _hostBody = null;
            _hostGroupsCol = null;
            _hostWalletsCol = null;
            _hostLobbyCol = null;
        }

        /// <summary>
        /// Creates the whole menu for one frame kind. _phoneWide is true for every kind except
        /// PhoneTall, and that includes the overlay. _frameHosted is true for every kind except the
        /// overlay.
        /// </summary>
        private void Build(ShopFrame kind)
        {
            _built = true;
            _frameKind = kind;
            _phoneWide = kind != ShopFrame.PhoneTall;
            _frameHosted = kind != ShopFrame.Overlay;
            // A canvas is created only for the overlay, and only if the object does not have one
            // yet.
            if (kind == ShopFrame.Overlay && GetComponent<Canvas>() == null)
            {
                ShopUi.CreateOverlayCanvas(gameObject, SortOrder);
            }
            CacheOverlay();
            bool frameHosted = kind != ShopFrame.Overlay;
            // A hosted panel starts at 200 by 200, is taken out of its parent's layout and is
            // stretched to fill the host. The overlay panel starts at 1080 by 820 and is then
            // fitted to the screen with margins of 0.03 and 0.1.
            _panel = ShopUi.CreatePanel(
                transform,
                "Panel",
                frameHosted ? new Vector2(200f, 200f) : new Vector2(1080f, 820f),
                ShopUi.PanelColor);
            if (frameHosted)
            {
                ShopUi.IgnoreLayout(_panel.gameObject, true);
                ShopUi.Stretch(_panel, 0f, 0f);
                _panelLayout = ShopUi.AddVerticalLayout(_panel.gameObject, 3f, new RectOffset(2, 2, 2, 2));
            }
            else
            {
                ShopUi.FitPanelToScreen(_panel, 0.03f, 0.1f);
                _panelLayout = ShopUi.AddVerticalLayout(_panel.gameObject, 8f, new RectOffset(18, 18, 14, 14));
            }

            if (!frameHosted)
            {
                _titleBar = new GameObject("Title", typeof(RectTransform));
                _titleBar.transform.SetParent(_panel, false);
                ShopUi.MakeNonCollapsing(_titleBar, 36f, 0f);
                ShopUi.Stretch(ShopUi.CreateLabel(_titleBar.transform, "Title", "Summit Supply Shop", 26f, FontStyles.Normal, TextAlignmentOptions.Center).rectTransform, 0f, 0f);
            }

            // The balance label is built but starts hidden.
            _balance = ShopUi.CreateLabel(_panel, "Balance", "Wallet: 0 coins", 28f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_balance.gameObject, 36f, 0f);
            _balance.gameObject.SetActive(false);
            _statusLabel = ShopUi.CreateLabel(_panel, "Status", string.Empty, 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            _statusLabel.color = ShopUi.CreamDim;
            ShopUi.MakeNonCollapsing(_statusLabel.gameObject, 24f, 0f);
            // The status label is kept only in the overlay.
            if (kind != ShopFrame.Overlay)
            {
                _statusLabel.gameObject.SetActive(false);
            }

            // Build order sets the panel's vertical layout order: ask banner, tabs, pages, then the
            // overlay footer. The popups sit on the menu root after the panel, so they draw over it.
            BuildAskBanner();
            BuildTabs();
            BuildStorePage();
            BuildWalletPage();
            BuildAddPage();
            BuildOptsPage();
            BuildPricePopup();
            BuildGroupPopup();

            // Only the overlay gets a footer with a Close button wired to CloseInternal. Because
            // it is built last, it sits at the bottom of the panel.
            if (kind == ShopFrame.Overlay)
            {
                GameObject footer = new GameObject("Footer", typeof(RectTransform));
                footer.transform.SetParent(_panel, false);
                _footer = footer;
                ShopUi.MakeNonCollapsing(footer, 44f, 0f);
                HorizontalLayoutGroup footerLayout = ShopUi.AddHorizontalLayout(footer, 10f);
                footerLayout.childAlignment = TextAnchor.MiddleCenter;
                ShopUi.CreateButton(footer.transform, "Close", CloseInternal, new Vector2(160f, 40f));
            }
        }

        /// <summary>
        /// Adds the money-request banner: a label with Accept and Deny buttons that call
        /// ShopNet.ReplyMoneyAsk with true or false. It is built before the tabs, so it sits above
        /// them, and it starts hidden.
        /// </summary>
        private void BuildAskBanner()
        {
            _askBanner = new GameObject("Ask", typeof(RectTransform));
            _askBanner.transform.SetParent(_panel, false);
            ShopUi.MakeNonCollapsing(_askBanner, 44f, 0f);
            HorizontalLayoutGroup askLayout = ShopUi.AddHorizontalLayout(_askBanner, 8f);
            askLayout.childAlignment = TextAnchor.MiddleCenter;
            _askLabel = ShopUi.CreateLabel(_askBanner.transform, "AskLbl", string.Empty, 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            ShopUi.CreatePlainButton(_askBanner.transform, "Accept", () => ShopNet.ReplyMoneyAsk(true), new Vector2(110f, 34f), 18f);
            ShopUi.CreatePlainButton(_askBanner.transform, "Deny", () => ShopNet.ReplyMoneyAsk(false), new Vector2(110f, 34f), 18f);
            _askBanner.SetActive(false);
        }
    }
}
