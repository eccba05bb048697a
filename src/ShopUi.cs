/*
 * Builds the shop's screen-space interface in code from uGUI and TextMeshPro: an overlay canvas
 * that rescales with the window, panels, labels, buttons, scroll views, input fields and a set of
 * LayoutElement and layout-group presets. Buttons are cloned from a live pause-menu button when
 * one can be found and cached in _buttonDonor; otherwise they are built as flat image buttons.
 * Either way they get the game's font and a FlickRelay, so a drag that starts on them still moves
 * the enclosing ScrollRect. GetGameFont caches one TMP font per active scene handle, and the
 * images built here share the one sprite that WhiteSprite creates on first use. Most helpers reuse
 * a LayoutElement or layout group already on the object, so calling them again overwrites its
 * settings instead of stacking components.
 */
using System;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    // Shop UI helpers: overlay canvas, flat buttons (cloned from the pause menu when
    // one is available), scroll views and input fields, built entirely in uGUI/TMP.
    internal static class ShopUi
    {
        /// <summary>
        /// Shared palette: ButtonColor, ButtonHover and AccentOn feed the plain buttons'
        /// ColorBlock, Cream is the default label text colour, and CreamDim is used for input
        /// placeholders.
        /// </summary>
        internal static readonly Color PanelColor = new Color(0.08f, 0.06f, 0.05f, 0.94f);
        internal static readonly Color ButtonColor = new Color(0.1792453f, 0.1253449f, 0.09046815f, 0.7294118f);
        internal static readonly Color ButtonHover = new Color(0.26f, 0.18f, 0.13f, 0.92f);
        internal static readonly Color Cream = new Color(0.95f, 0.93f, 0.88f, 1f);
        internal static readonly Color CreamDim = new Color(0.82f, 0.78f, 0.72f, 0.92f);
        internal static readonly Color AccentOn = new Color(0.55f, 0.42f, 0.22f, 0.95f);

        /// <summary>
        /// Built on first use by WhiteSprite and then assigned to every panel, column, scroll and
        /// input background created here.
        /// </summary>
        private static Sprite _whiteSprite;
        /// <summary>
        /// GameObject of the pause-menu button that new buttons are cloned from. It is cleared by
        /// InvalidateButtonDonor or when a clone throws, so the next ResolveButtonDonor searches
        /// again.
        /// </summary>
        private static GameObject _buttonDonor;
        private static TMP_FontAsset _cachedFont;
        /// <summary>
        /// Scene handle the font cache belongs to; -1 means no scene has been recorded yet.
        /// </summary>
        private static int _cachedSceneHandle = -1;
        /// <summary>
        /// Set when a font search found nothing. While the scene handle still matches, GetGameFont
        /// then returns at once instead of scanning the scene again.
        /// </summary>
        private static bool _fontSearchDone;

        // ---------------------------------------------------------------- canvas & scaling

        internal static Canvas CreateOverlayCanvas(GameObject root, int sortingOrder)
        {
            // A null root yields a null canvas, and callers must handle that.
            if (root == null) return null;
            var canvas = root.GetComponent<Canvas>();
            if (canvas == null)
            {
                // A new Canvas is added only when root has no Canvas ancestor, so a panel inside
                // another canvas is never turned into its own overlay; a Canvas already on root
                // itself is simply reconfigured.
                if (root.GetComponentInParent<Canvas>() != null) return null;
                canvas = root.AddComponent<Canvas>();
            }
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            // Turns on the extra vertex channels that TextMeshPro's shaders read, so TMP text on
            // this canvas renders with the data it expects.
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
            var scaler = root.GetComponent<CanvasScaler>() ?? root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout is authored against 1920x1080; the matchWidthOrHeight value set next is only
            // provisional, because ApplyCanvasScale immediately replaces it based on the live
            // aspect ratio.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            ApplyCanvasScale(root);
            // Without a GraphicRaycaster the buttons and scroll views on this canvas would receive
            // no pointer events.
            if (root.GetComponent<GraphicRaycaster>() == null) root.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>
        /// Re-fits the CanvasScaler so the overlay tracks the live resolution. Wide
        /// windows match height; narrow ones match width.
        /// </summary>
        internal static void ApplyCanvasScale(GameObject root)
        {
            if (root == null) return;
            var scaler = root.GetComponent<CanvasScaler>();
            if (scaler == null) return;
            // Mathf.Max(1, height) keeps the division defined for a zero-height window.
            float aspect = Screen.width / (float)Mathf.Max(1, Screen.height);
            // The threshold 1.7777778 is the 1920/1080 reference aspect. At 2560x1080 (aspect
            // 2.37) the scaler matches height, so the scale is 1080/1080 = 1 and the UI gains
            // horizontal room; at 1280x1024 (aspect 1.25) it matches width, giving 1280/1920 ≈
            // 0.67, so the 1920-wide layout still fits horizontally.
            scaler.matchWidthOrHeight = aspect >= 1.7777778f ? 1f : 0f;
        }

        /// <summary>
        /// Margins are fractions of the parent, not pixels, and a negative bottomMargin means "use
        /// margin". With margin 0.03 and bottomMargin 0.1 the anchors become (0.03, 0.1) to (0.97,
        /// 0.97).
        /// </summary>
        internal static void FitPanelToScreen(RectTransform panel, float margin = 0.03f, float bottomMargin = -1f)
        {
            if (panel == null) return;
            float bottom = bottomMargin >= 0f ? bottomMargin : margin;
            panel.anchorMin = new Vector2(margin, bottom);
            panel.anchorMax = new Vector2(1f - margin, 1f - margin);
            // Zeroing the offsets and the size makes the panel edges sit exactly on the anchors,
            // discarding any earlier fixed size.
            panel.offsetMin = Vector2.zero;
            panel.offsetMax = Vector2.zero;
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = Vector2.zero;
        }

        // ---------------------------------------------------------------- primitives

        internal static RectTransform CreatePanel(Transform parent, string name, Vector2 size, Color color)
        {
            // Creates a fixed-size panel centred on its parent, filled with the flat white sprite
            // tinted to color.
            var go = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;

            var image = go.GetComponent<Image>();
            image.sprite = WhiteSprite();
            image.type = Image.Type.Sliced;
            image.color = color;
            // A raycast target here blocks clicks from reaching anything drawn behind the panel.
            image.raycastTarget = true;

            return rt;
        }

        internal static TextMeshProUGUI CreateLabel(Transform parent, string name, string text,
            float fontSize, FontStyles style = FontStyles.Normal,
            TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text ?? string.Empty;
            tmp.fontSize = fontSize;
            tmp.alignment = align;
            tmp.color = Cream;
            // Labels never take raycasts, so clicks pass through them to the button or field
            // underneath.
            tmp.raycastTarget = false;
            // Single line with no wrapping; long text spills past the rect unless WrapInside or
            // FitBoxLabel changes this later.
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.maskable = true;
            ApplyFont(tmp);
            // After ApplyFont, which resets the style to Normal, so the requested style is kept.
            tmp.fontStyle = style;
            return tmp;
        }

        /// <summary>Wrapped Body paragraph that stays inside its scroll mask.</summary>
        internal static void WrapInside(TextMeshProUGUI tmp)
        {
            if (tmp == null) return;
            tmp.enableWordWrapping = true;
            // Overflow mode is kept rather than truncating, so wrapped text may run below its
            // rect; since the text stays maskable, an enclosing RectMask2D clips it.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.maskable = true;
        }

        /// <summary>Size a wrapped paragraph to its real pixel height (no clipping).</summary>
        internal static void FitWrappedHeight(TextMeshProUGUI tmp, float minHeight, float widthHint = 0f)
        {
            if (tmp == null) return;
            WrapInside(tmp);
            var le = tmp.GetComponent<LayoutElement>() ?? tmp.gameObject.AddComponent<LayoutElement>();
            // Width fallback chain: widthHint, then the label's own rect, then its parent's rect,
            // then 180. Any value under 8 counts as unknown, which covers rects that have not had
            // a layout pass yet.
            float w = widthHint;
            if (w < 8f) w = tmp.rectTransform.rect.width;
            if (w < 8f && tmp.transform.parent is RectTransform parentRt) w = parentRt.rect.width;
            if (w < 8f) w = 180f;
            // Passing a height of 0 asks TMP for the wrapped height at width w, plus 2 px of
            // slack. For example, a measured 61 with minHeight 24 gives min and preferred heights
            // of 63.
            float h = tmp.GetPreferredValues(tmp.text ?? string.Empty, w, 0f).y + 2f;
            le.minHeight = Mathf.Max(minHeight, h);
            le.preferredHeight = le.minHeight;
            le.flexibleHeight = 0f;
            le.flexibleWidth = 1f;
        }

        /// <summary>
        /// Pins the height by setting min and preferred to the same value with no flexible share. A
        /// positive minWidth also raises preferredWidth, but only when preferredWidth is currently
        /// smaller.
        /// </summary>
        internal static LayoutElement MakeNonCollapsing(GameObject go, float height, float minWidth = 0f)
        {
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
            if (minWidth > 0f)
            {
                le.minWidth = minWidth;
                if (le.preferredWidth < minWidth) le.preferredWidth = minWidth;
            }
            return le;
        }

        // ---------------------------------------------------------------- buttons

        internal static Button CreateButton(Transform parent, string label, UnityAction onClick, Vector2 preferredSize)
        {
            // A clone of the pause-menu button is tried first; a null result, when no donor is
            // found or the clone throws, falls through to a flat button.
            var go = TryClonePauseButton(parent, label);
            Button button;
            TextMeshProUGUI text;
            if (go != null)
            {
                button = go.GetComponent<Button>() ?? go.AddComponent<Button>();
                // Search includes inactive children. If the cloned hierarchy has no TMP label, one
                // is added.
                text = go.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text == null)
                    text = CreateLabel(go.transform, "Text", label, 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            }
            else
            {
                go = CreatePlainButtonObject(parent, label);
                button = go.GetComponent<Button>();
                text = go.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            ApplyButtonSize(go, preferredSize);

            // Overrides whatever text styling came from the donor: the label auto-sizes between 14
            // and 22 and uses the shop's cream colour and the game font.
            if (text != null)
            {
                text.text = label;
                text.fontStyle = FontStyles.Normal;
                text.alignment = TextAlignmentOptions.Center;
                text.enableAutoSizing = true;
                text.fontSizeMin = 14f;
                text.fontSizeMax = 22f;
                text.color = Cream;
                ApplyFont(text);
            }

            // Clears the button's runtime listeners before adding onClick, so this call leaves at
            // most the one listener; a null onClick leaves none.
            button.onClick.RemoveAllListeners();
            if (onClick != null) button.onClick.AddListener(onClick);

            // Lets a drag that begins on the button scroll the nearest enclosing scroll view.
            BindFlickToNearest(go);
            return button;
        }

        /// <summary>
        /// Always builds the flat style, never a pause-menu clone, and keeps a fixed fontSize
        /// instead of auto-sizing.
        /// </summary>
        internal static Button CreatePlainButton(Transform parent, string label, UnityAction onClick,
            Vector2 preferredSize, float fontSize = 18f)
        {
            var go = CreatePlainButtonObject(parent, label);
            ApplyButtonSize(go, preferredSize);
            var text = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = label ?? string.Empty;
                text.fontSize = fontSize;
                text.alignment = TextAlignmentOptions.Center;
                text.overflowMode = TextOverflowModes.Overflow;
                text.maskable = true;
                // Short buttons get tighter text insets: with a preferred height of 26 or less,
                // the insets are 4 px left/right and 1 px top/bottom; otherwise they are 8 and 4.
                Stretch(text.rectTransform, preferredSize.y <= 26f ? 4f : 8f,
                    preferredSize.y <= 26f ? 1f : 4f);
                ApplyFont(text);
            }

            var button = go.GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            if (onClick != null) button.onClick.AddListener(onClick);
            BindFlickToNearest(go);
            return button;
        }

        internal static void BindFlickToNearest(GameObject go)
        {
            if (go == null) return;
            // GetComponentInParent also checks the object itself and returns the nearest
            // ScrollRect upward. When there is none, nothing is bound and drags stop at the
            // button.
            var sr = go.GetComponentInParent<ScrollRect>();
            if (sr != null) FlickRelay.Bind(go, sr);
        }

        /// <summary>
        /// Forwards the potential-drag, begin-drag, drag, end-drag and scroll events it receives to
        /// a bound ScrollRect, so the object behaves as part of that scroll view's surface. The
        /// ScrollRect does not have to be an ancestor, and while _scroll is unset all five events
        /// are ignored.
        /// </summary>
        internal sealed class FlickRelay : MonoBehaviour,
            IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
        {
            private ScrollRect _scroll;
            internal static void Bind(GameObject go, ScrollRect scroll)
            {
                if (go == null || scroll == null) return;
                // Reuses an existing relay, so binding again only retargets it to the new
                // ScrollRect.
                var relay = go.GetComponent<FlickRelay>() ?? go.AddComponent<FlickRelay>();
                relay._scroll = scroll;
            }
            public void OnInitializePotentialDrag(PointerEventData eventData) { if (_scroll != null) _scroll.OnInitializePotentialDrag(eventData); }
            public void OnBeginDrag(PointerEventData eventData) { if (_scroll != null) _scroll.OnBeginDrag(eventData); }
            public void OnDrag(PointerEventData eventData) { if (_scroll != null) _scroll.OnDrag(eventData); }
            public void OnEndDrag(PointerEventData eventData) { if (_scroll != null) _scroll.OnEndDrag(eventData); }
            public void OnScroll(PointerEventData eventData) { if (_scroll != null) _scroll.OnScroll(eventData); }
        }

        // ---------------------------------------------------------------- scroll panel

        internal static ScrollRect CreateScrollView(Transform parent, out RectTransform content)
        {
            // Builds a three-level hierarchy: Scroll (background Image and ScrollRect), then
            // Viewport (Image and RectMask2D clipping), then Content, where callers put their
            // rows. Only vertical scrolling is enabled.
            var go = new GameObject("Scroll",
                typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            go.transform.SetParent(parent, false);

            var image = go.GetComponent<Image>();
            image.sprite = WhiteSprite();
            image.color = new Color(0.05f, 0.04f, 0.03f, 0.55f);

            var scroll = go.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // EnableFlick below re-applies the inertia, deceleration and sensitivity values, so
            // those three should be changed there as well.
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.elasticity = 0.12f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.135f;
            scroll.scrollSensitivity = 80f;

            var viewport = new GameObject("Viewport",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(go.transform, false);
            Stretch(viewport.GetComponent<RectTransform>(), 0f, 0f);
            var vimg = viewport.GetComponent<Image>();
            vimg.sprite = WhiteSprite();
            // Near-zero alpha keeps the viewport invisible while leaving it a raycast target, so
            // drags over the gaps between rows still reach the scroll view.
            vimg.color = new Color(1f, 1f, 1f, 0.002f);
            vimg.raycastTarget = true;

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(viewport.transform, false);
            content = contentGo.GetComponent<RectTransform>();
            // Content spans the viewport's width and is pinned to the top with a top pivot, so it
            // grows downward. Its height starts at 0; something in the caller's layout has to size
            // it before there is any range to scroll.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.content = content;
            // The scroll view takes whatever space its parent layout has left, with a 48 px
            // minimum height.
            FlexFill(go, 48f);
            EnableFlick(scroll);
            return scroll;
        }

        internal static void EnableFlick(ScrollRect scroll)
        {
            if (scroll == null) return;
            scroll.inertia = true;
            scroll.decelerationRate = 0.135f;
            scroll.scrollSensitivity = 80f;
            // Clamped movement is switched to Elastic, while Unrestricted is left as it is.
            if (scroll.movementType == ScrollRect.MovementType.Clamped)
                scroll.movementType = ScrollRect.MovementType.Elastic;
            // Relays go on the scroll root, the viewport and the content, so a drag beginning on
            // any of the three moves the list.
            FlickRelay.Bind(scroll.gameObject, scroll);
            if (scroll.viewport != null) FlickRelay.Bind(scroll.viewport.gameObject, scroll);
            if (scroll.content != null) FlickRelay.Bind(scroll.content.gameObject, scroll);
        }

        /// <summary>
        /// Thin entry point for binding a relay to an object that is not under the scroll view.
        /// </summary>
        internal static void BindFlick(GameObject go, ScrollRect scroll)
        {
            FlickRelay.Bind(go, scroll);
        }

        // ---------------------------------------------------------------- inputs

        internal static TMP_InputField CreateSearchField(Transform parent, string placeholder,
            UnityAction<string> onChanged)
        {
            // The TMP_InputField is built by hand: a 36 px row with a dark background, then a
            // masked Text Area inset 10 px by 6 px, then text and placeholder labels stretched
            // across it.
            var row = new GameObject("Search", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            row.transform.SetParent(parent, false);
            var bg = row.GetComponent<Image>();
            bg.sprite = WhiteSprite();
            bg.color = new Color(0.06f, 0.05f, 0.04f, 0.95f);

            var le = row.AddComponent<LayoutElement>();
            le.minHeight = 36f;
            le.preferredHeight = 36f;
            le.flexibleWidth = 1f;

            var textArea = new GameObject("Text Area",
                typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(row.transform, false);
            Stretch(textArea.GetComponent<RectTransform>(), 10f, 6f);

            var text = CreateLabel(textArea.transform, "Text", string.Empty, 18f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            Stretch(text.rectTransform, 0f, 0f);
            // Unlike other labels, the typed text accepts raycasts, so clicks on the text itself
            // land on the input field.
            text.raycastTarget = true;

            var placeholderLabel = CreateLabel(textArea.transform, "Placeholder", placeholder, 18f,
                FontStyles.Italic, TextAlignmentOptions.Left);
            Stretch(placeholderLabel.rectTransform, 0f, 0f);
            placeholderLabel.color = CreamDim;

            // The input field is added only after its child labels exist, because the next lines
            // wire them in as its viewport, text component and placeholder.
            var input = row.AddComponent<TMP_InputField>();
            input.textViewport = textArea.GetComponent<RectTransform>();
            input.textComponent = text;
            input.placeholder = placeholderLabel;
            input.caretColor = Cream;
            input.customCaretColor = true;
            input.selectionColor = new Color(0.45f, 0.35f, 0.2f, 0.45f);
            input.onFocusSelectAll = false;
            input.restoreOriginalTextOnEscape = false;
            // The lambda tolerates a null onChanged, but it stays registered either way; the text
            // and number variants remove it.
            input.onValueChanged.AddListener(s => onChanged?.Invoke(s));

            // Copies the font that ApplyFont put on the text label into the field's own font
            // asset, keeping the caret and text metrics consistent.
            if (text.font != null) input.fontAsset = text.font;
            return input;
        }

        internal static TMP_InputField CreateTextField(Transform parent, string placeholder,
            int characterLimit = 80)
        {
            var input = CreateSearchField(parent, placeholder, null);
            input.contentType = TMP_InputField.ContentType.Standard;
            input.characterLimit = characterLimit;
            // Removes the wrapper lambda added by CreateSearchField, leaving the field with no
            // value-changed listeners; callers attach their own.
            input.onValueChanged.RemoveAllListeners();
            return input;
        }

        internal static TMP_InputField CreateIntField(Transform parent, string value,
            UnityAction<string> onEndEdit, float width)
        {
            // The placeholder shows "0", and a null value is also shown as "0" text.
            var input = CreateSearchField(parent, "0", null);
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Eight characters bounds the input at 99,999,999, or -9,999,999 with a sign, which
            // stays inside int range for a later parse.
            input.characterLimit = 8;
            input.text = value ?? "0";
            input.onValueChanged.RemoveAllListeners();
            if (onEndEdit != null) input.onEndEdit.AddListener(onEndEdit);
            // Replaces the search row's flexible width with a fixed width, so number fields do not
            // stretch across the row.
            var le = input.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.flexibleWidth = 0f;
                le.minWidth = width;
                le.preferredWidth = width;
            }
            return input;
        }

        // ---------------------------------------------------------------- pause menu donor

        /// <summary>A live pause-menu button we can clone (copies its exact style).</summary>
        internal static Button GetPauseMenuDonor(PauseMenuMainPage page)
        {
            if (page == null) return null;
            // Picks the first of the resume, settings and quit buttons that is not null.
            return page.m_resumeButton ?? page.m_settingsButton ?? page.m_quitButton;
        }

        // ---------------------------------------------------------------- layout

        internal static VerticalLayoutGroup AddVerticalLayout(GameObject go, float spacing, RectOffset padding)
        {
            var layout = go.GetComponent<VerticalLayoutGroup>() ?? go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            // A null padding becomes 12 px on every side. Children get their sizes from the group
            // and are stretched to full width, but keep their own heights.
            layout.padding = padding ?? new RectOffset(12, 12, 12, 12);
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            return layout;
        }

        internal static HorizontalLayoutGroup AddHorizontalLayout(GameObject go, float spacing)
        {
            // Children keep their preferred widths; no padding is set here.
            var layout = go.GetComponent<HorizontalLayoutGroup>() ?? go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            return layout;
        }

        internal static GameObject CreateColumn(Transform parent, string name, float minWidth, bool flexible)
        {
            // A column is a faint, non-clickable panel. It is at least minWidth wide, takes extra
            // width only when flexible is true, fills the available height with a 200 px floor,
            // and clips overflowing children with a RectMask2D.
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);

            var image = go.GetComponent<Image>();
            image.sprite = WhiteSprite();
            image.color = new Color(0.05f, 0.04f, 0.03f, 0.45f);
            image.raycastTarget = false;

            var le = go.AddComponent<LayoutElement>();
            le.minWidth = minWidth;
            le.preferredWidth = minWidth;
            le.flexibleWidth = flexible ? 1f : 0f;
            le.flexibleHeight = 1f;
            le.minHeight = 200f;

            AddVerticalLayout(go, 6f, new RectOffset(8, 8, 8, 8));
            if (go.GetComponent<RectMask2D>() == null) go.AddComponent<RectMask2D>();
            return go;
        }

        /// <summary>Horizontal strip vs top-to-bottom stack under one container (reversible).</summary>
        internal static void SetRowAxis(GameObject go, bool horizontal, float spacing)
        {
            if (go == null) return;
            var h = go.GetComponent<HorizontalLayoutGroup>();
            var v = go.GetComponent<VerticalLayoutGroup>();
            // Switching axis disables the other layout group instead of removing it, so a later
            // switch back re-enables the same component with its settings refreshed here.
            if (horizontal)
            {
                if (v != null) v.enabled = false;
                if (h == null) h = AddHorizontalLayout(go, spacing);
                h.enabled = true;
                h.spacing = spacing;
                h.childAlignment = TextAnchor.UpperLeft;
                h.childControlHeight = true;
                h.childControlWidth = true;
                // In a horizontal strip, children are stretched to the full row height but keep
                // their preferred widths.
                h.childForceExpandHeight = true;
                h.childForceExpandWidth = false;
                return;
            }
            if (h != null) h.enabled = false;
            // A vertical group created here has no padding, unlike the 12 px default in
            // AddVerticalLayout.
            if (v == null) v = AddVerticalLayout(go, spacing, new RectOffset(0, 0, 0, 0));
            v.enabled = true;
            v.spacing = spacing;
            v.childAlignment = TextAnchor.UpperCenter;
            v.childControlHeight = true;
            v.childControlWidth = true;
            v.childForceExpandHeight = true;
            v.childForceExpandWidth = true;
        }

        /// <summary>Vertical stack whose children keep their own heights.</summary>
        internal static void SetColumnStack(GameObject go, float spacing)
        {
            SetRowAxis(go, false, spacing);
            var v = go != null ? go.GetComponent<VerticalLayoutGroup>() : null;
            // Same vertical setup as SetRowAxis, except that height expansion is turned off
            // afterward so each child keeps its own height.
            if (v != null) v.childForceExpandHeight = false;
        }

        internal static void PinTitle(TextMeshProUGUI label, float height)
        {
            if (label == null) return;
            // The title keeps a fixed height, and text that does not fit is cut with an ellipsis
            // instead of growing or shrinking.
            MakeNonCollapsing(label.gameObject, height, 0f);
            label.enableAutoSizing = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        internal static void ShapeShare(GameObject go, float flexWidth, float flexHeight,
            float minWidth, float minHeight)
        {
            // Passing -1 for both preferred sizes makes the full overload fall back to the minimum
            // sizes, and the layout priority is 0.
            ShapeShare(go, flexWidth, flexHeight, minWidth, minHeight, -1f, -1f, 0);
        }

        internal static void ShapeShare(GameObject go, float flexWidth, float flexHeight,
            float minWidth, float minHeight, float preferredWidth, float preferredHeight, int priority)
        {
            if (go == null) return;
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minWidth = minWidth;
            // A negative preferred size means "same as the minimum", so an element can declare
            // only its floor and flexible share.
            le.preferredWidth = preferredWidth >= 0f ? preferredWidth : minWidth;
            le.flexibleWidth = flexWidth;
            le.minHeight = minHeight;
            le.preferredHeight = preferredHeight >= 0f ? preferredHeight : minHeight;
            le.flexibleHeight = flexHeight;
            le.layoutPriority = priority;
        }

        internal static void FlexFill(GameObject go, float minHeight)
        {
            if (go == null) return;
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            le.flexibleWidth = 1f;
            le.minHeight = minHeight;
            // With a preferred height of 0 and flexible height of 1, the object claims only
            // leftover space, never less than minHeight; widths behave the same way, with no
            // floor.
            le.preferredHeight = 0f;
            le.flexibleHeight = 1f;
        }

        internal static GameObject CreateTail(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The LayoutElement is added up front so that IgnoreLayout reuses it. The object
            // starts inactive and stays outside the parent's layout even once activated, so its
            // position must be set directly.
            go.AddComponent<LayoutElement>();
            IgnoreLayout(go);
            go.SetActive(false);
            return go;
        }

        internal static void FillParent(RectTransform rt, float padFracX, float padFracY)
        {
            if (rt == null) return;
            // Padding is a fraction of the parent: 0.05 and 0.1 give anchors (0.05, 0.1) to (0.95,
            // 0.9), with the edges exactly on those anchors.
            rt.anchorMin = new Vector2(padFracX, padFracY);
            rt.anchorMax = new Vector2(1f - padFracX, 1f - padFracY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }

        internal static void SetLayoutPad(GameObject go, int pad, float spacing)
        {
            if (go == null) return;
            var v = go.GetComponent<VerticalLayoutGroup>();
            // Only a VerticalLayoutGroup is adjusted; any other object is left unchanged.
            if (v == null) return;
            v.padding = new RectOffset(pad, pad, pad, pad);
            v.spacing = spacing;
        }

        /// <summary>
        /// Every direct child gets the same minimum width, a preferred width of 0 and a flexible
        /// width of 1, so the row's width beyond the minimums is split evenly among them. A height
        /// of 0 or less leaves the children's heights as they were.
        /// </summary>
        internal static void ShareChildren(GameObject row, float minWidth, float height)
        {
            if (row == null) return;
            for (int i = 0; i < row.transform.childCount; i++)
            {
                var child = row.transform.GetChild(i).gameObject;
                var le = child.GetComponent<LayoutElement>() ?? child.AddComponent<LayoutElement>();
                le.minWidth = minWidth;
                le.preferredWidth = 0f;
                le.flexibleWidth = 1f;
                if (height > 0f) { le.minHeight = height; le.preferredHeight = height; }
            }
        }

        /// <summary>
        /// Gives one child an explicit preferred width and flexible share again, for example after
        /// ShareChildren has set it to an equal share.
        /// </summary>
        internal static void RestoreChildSize(GameObject go, float preferredWidth, float height, float flexWidth)
        {
            if (go == null) return;
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minWidth = 0f;
            le.preferredWidth = preferredWidth;
            le.flexibleWidth = flexWidth;
            le.minHeight = height;
            le.preferredHeight = height;
        }

        internal static void SetFixedHeight(GameObject go, float height)
        {
            if (go == null) return;
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
        }

        internal static void EnsureRectMask(GameObject go)
        {
            if (go != null && go.GetComponent<RectMask2D>() == null) go.AddComponent<RectMask2D>();
        }

        /// <summary>
        /// Same inset on opposite sides: Stretch(rt, 8, 4) insets 8 px left and right and 4 px top
        /// and bottom.
        /// </summary>
        internal static void Stretch(RectTransform rt, float padX, float padY)
        {
            Stretch(rt, padX, padY, padX, padY);
        }

        internal static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            // The maximum offsets are negated so that positive right and top values move the edges
            // inward, matching left and bottom.
            rt.offsetMax = new Vector2(-right, -top);
        }

        internal static void StretchBottom(RectTransform rt, float heightFrac)
        {
            if (rt == null) return;
            // The fraction is clamped to 0..1, so 0.25 anchors the rect to the bottom quarter of
            // its parent and 1.5 fills the whole parent; the bottom pivot keeps it growing upward.
            float h = Mathf.Clamp01(heightFrac);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1f, h);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0f);
        }

        internal static void IgnoreLayout(GameObject go, bool ignore = true)
        {
            if (go == null) return;
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            // Passing false puts the object back under its parent's layout group.
            le.ignoreLayout = ignore;
        }

        /// <summary>Drop keyboard/controller focus owned by the shop menu.</summary>
        internal static void ReleaseUiFocus()
        {
            // Clears the selection only when ShopMenu.OwnsUi accepts the selected object, so a
            // selection the game itself holds is left alone. Any exception is swallowed, leaving
            // the selection as it was.
            try
            {
                var es = EventSystem.current;
                if (es == null) return;
                var selected = es.currentSelectedGameObject;
                if (selected == null) return;
                if (!ShopMenu.OwnsUi(selected)) return;
                es.SetSelectedGameObject(null);
            }
            catch { }
        }

        /// <summary>Re-assert the game's primary font on existing labels.</summary>
        internal static void ApplyAllFonts(Transform root)
        {
            if (root == null) return;
            // Search includes inactive labels, so hidden pages get the font too.
            var labels = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                var tmp = labels[i];
                if (tmp == null) continue;
                // TMP_InputField placeholder/text manage their own; don't fight them.
                if (tmp.GetComponentInParent<TMP_InputField>(true) != null) continue;
                ApplyFont(tmp);
            }
            // Input fields are updated as a whole, setting text, placeholder and fontAsset
            // together, instead of label by label as in the loop above.
            var inputs = root.GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < inputs.Length; i++) ApplyInputFieldFont(inputs[i]);
        }

        internal static void ApplyInputFieldFont(TMP_InputField input)
        {
            if (input == null) return;
            var font = GetGameFont();
            // When no game font can be found, the field keeps its current fonts.
            if (font == null) return;
            if (input.textComponent != null) input.textComponent.font = font;
            var ph = input.placeholder as TextMeshProUGUI;
            if (ph != null) ph.font = font;
            input.fontAsset = font;
        }

        internal static void InvalidateButtonDonor()
        {
            // Forces the next cloned button to look up the pause menu again.
            _buttonDonor = null;
        }

        /// <summary>Use the game's font and a normal style on a label.</summary>
        internal static void ApplyFont(TextMeshProUGUI text)
        {
            if (text == null) return;
            var font = GetGameFont();
            // The font is assigned only when it differs. The style is always reset to Normal, so
            // callers that want bold or italic must set it after this call.
            if (font != null && text.font != font) text.font = font;
            if (text.fontStyle != FontStyles.Normal) text.fontStyle = FontStyles.Normal;
        }

        // ---------------------------------------------------------------- private

        private static GameObject CreatePlainButtonObject(Transform parent, string label)
        {
            // The object name comes from Sanitize(label), so an empty label gives "Btn_Btn".
            var go = new GameObject("Btn_" + Sanitize(label),
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);

            var image = go.GetComponent<Image>();
            image.sprite = WhiteSprite();
            image.color = ButtonColor;

            var button = go.GetComponent<Button>();
            // The button's colour transitions tint this image. ColorBlock is a struct, so it is
            // copied, edited and assigned back as a whole.
            button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = ButtonColor;
            colors.highlightedColor = ButtonHover;
            colors.pressedColor = AccentOn;
            colors.selectedColor = ButtonHover;
            colors.disabledColor = new Color(0.2f, 0.16f, 0.12f, 0.5f);
            button.colors = colors;

            var text = CreateLabel(go.transform, "Text",
                label, 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            Stretch(text.rectTransform, 8f, 4f);
            // The text stays click-through so clicks hit the button image, the button's target
            // graphic.
            text.raycastTarget = false;
            return go;
        }

        private static void ApplyButtonSize(GameObject go, Vector2 preferredSize)
        {
            var rt = go.GetComponent<RectTransform>();
            // Sizes below 28x22 are raised to that floor: a requested (160, 18) becomes 160x22.
            // The sizeDelta is set for use outside a layout group, and the LayoutElement for use
            // inside one.
            float h = Mathf.Max(22f, preferredSize.y);
            float w = Mathf.Max(28f, preferredSize.x);
            rt.sizeDelta = new Vector2(w, h);
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredWidth = w;
            le.preferredHeight = h;
            le.minHeight = h;
            // Buttons requested at 200 px or wider also stretch to share spare row width; narrower
            // ones keep their width.
            le.flexibleWidth = preferredSize.x >= 200f ? 1f : 0f;
        }

        /// <summary>Clone a live pause-menu button; strip only game localizers, keep layout.</summary>
        private static GameObject TryClonePauseButton(Transform parent, string label)
        {
            try
            {
                var donor = ResolveButtonDonor();
                if (donor == null) return null;

                // Instantiate copies the donor's whole hierarchy under parent, keeping local
                // layout values.
                var clone = UnityEngine.Object.Instantiate(donor, parent, false);
                clone.name = "SSS_Btn_" + Sanitize(label);
                // Activated explicitly, since the donor may sit in an inactive pause menu.
                clone.SetActive(true);

                var localized = clone.GetComponentsInChildren<LocalizedText>(true);
                // Removing the game's LocalizedText components stops them from replacing the
                // shop's label text. Destroy takes effect at the end of the frame.
                for (int i = 0; i < localized.Length; i++) UnityEngine.Object.Destroy(localized[i]);

                var layoutKids = clone.GetComponentsInChildren<LayoutElement>(true);
                for (int i = 0; i < layoutKids.Length; i++)
                {
                    // The root is skipped; child LayoutElements are switched back into layout so
                    // the clone's inner graphics size with the button.
                    if (layoutKids[i].gameObject == clone) continue;
                    layoutKids[i].ignoreLayout = false;
                }
                return clone;
            }
            catch
            {
                // Any failure drops the cached donor, so the next attempt searches again, and the
                // caller falls back to a plain button.
                _buttonDonor = null;
                return null;
            }
        }

        private static GameObject ResolveButtonDonor()
        {
            // A cached donor is returned without checking the current scene.
            if (_buttonDonor != null) return _buttonDonor;
            try
            {
                PauseMenuMainPage page = null;
                // Looks first at the pause page held by GUIManager, then at any PauseMenuMainPage
                // in the loaded scenes, including inactive ones.
                if (GUIManager.instance != null)
                    page = GUIManager.instance.pauseMenuMainPage;
                if (page == null)
                    page = UnityEngine.Object.FindFirstObjectByType<PauseMenuMainPage>(
                        FindObjectsInactive.Include);
                var donor = GetPauseMenuDonor(page);
                if (donor != null)
                {
                    _buttonDonor = donor.gameObject;
                    return _buttonDonor;
                }
            }
            catch { /* fall back to plain buttons */ }
            return null;
        }

        /// <summary>
        /// The object takes a fixed height and a flexible share of the row width, with no minimum
        /// or preferred width of its own.
        /// </summary>
        internal static void FillParentWidth(GameObject go, float height)
        {
            if (go == null) return;
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.preferredWidth = 0f;
            le.minWidth = 0f;
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
        }

        /// <summary>
        /// Contain label text inside the mask: wrap, auto-size between the given sizes,
        /// and cut off what still does not fit with an ellipsis.
        /// </summary>
        internal static void FitBoxLabel(TextMeshProUGUI label, float minSize, float maxSize)
        {
            if (label == null) return;
            WrapInside(label);
            // Ellipsis is set after WrapInside, which sets Overflow, so this order is what makes
            // text that still does not fit at fontSizeMin end in an ellipsis.
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.enableAutoSizing = true;
            label.fontSizeMin = minSize;
            label.fontSizeMax = maxSize;
            label.maskable = true;
        }

        internal static bool FontHasGlyph(char glyph)
        {
            var font = GetGameFont();
            if (font == null) return false;
            // Checks only the primary game font: fallback fonts are not searched and no character
            // is added dynamically. No font, or an exception, returns false.
            try { return font.HasCharacter(glyph, false, false); }
            catch { return false; }
        }

        internal static Sprite WhiteSprite()
        {
            if (_whiteSprite != null) return _whiteSprite;
            var tex = Texture2D.whiteTexture;
            // Covers the whole of Unity's built-in white texture with a centred pivot at 100
            // pixels per unit; tinting each Image's colour gives every flat fill.
            _whiteSprite = Sprite.Create(tex,
                new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            _whiteSprite.name = "SSS_WhiteSprite";
            return _whiteSprite;
        }

        private static TMP_FontAsset GetGameFont()
        {
            // The cache is keyed by the active scene's handle, so loading another scene triggers a
            // new lookup.
            int sceneHandle = SceneManager.GetActiveScene().handle;
            if (_cachedFont != null && _cachedSceneHandle == sceneHandle) return _cachedFont;
            if (_fontSearchDone && _cachedSceneHandle == sceneHandle) return _cachedFont;
            try
            {
                // Prefers the font of the first TMP label under GUIManager, which includes
                // inactive ones; when that fails it takes the first TMP label found anywhere in
                // the loaded scenes.
                if (GUIManager.instance != null)
                {
                    var tmp = GUIManager.instance.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (tmp != null && tmp.font != null)
                    {
                        _cachedFont = tmp.font;
                        _cachedSceneHandle = sceneHandle;
                        return _cachedFont;
                    }
                }
            }
            catch { /* fall through */ }
            try
            {
                var any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include);
                if (any != null && any.font != null)
                {
                    _cachedFont = any.font;
                    _cachedSceneHandle = sceneHandle;
                    return _cachedFont;
                }
            }
            catch { /* fall through */ }
            // Recording the handle even on failure is what stops the two early returns above from
            // searching again in this scene.
            _fontSearchDone = true;
            _cachedSceneHandle = sceneHandle;
            // After a failed search this returns whatever font was cached before, possibly from
            // the previous scene, or null when none ever was.
            return _cachedFont;
        }

        private static string Sanitize(string s)
        {
            // Null or empty becomes "Btn". Otherwise each character that is not a letter or digit
            // becomes '_', so "Buy x2!" becomes "Buy_x2_".
            if (string.IsNullOrEmpty(s)) return "Btn";
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
            return new string(chars);
        }
    }
}
