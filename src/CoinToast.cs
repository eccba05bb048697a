/*
 * Shows up to three centred text lines on a dedicated overlay canvas, for coin changes and short
 * messages. Initialize builds the canvas and a fixed pool of hidden lines once; Show also builds
 * them on demand. Show reuses a hidden line, or else the one closest to expiring, fills in its
 * text, colour and size, and stamps an expiry on unscaled time. Tick must be called regularly to
 * hide expired lines, and it stops working once IsShowing turns false.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Summit_Supply_Shop
{
    // Stacked coin pop-ups in the centre of the screen.
    internal static class CoinToast
    {
        private const int SortOrder = 9400;
        private const int MaxLines = 3;
        /// <summary>
        /// Measured in unscaled time, so lines still expire while the game's timeScale is 0.
        /// </summary>
        private const float HoldSeconds = 4.5f;
        private static readonly Color Coin = new Color(1.00f, 0.86f, 0.45f, 1f);
        private static readonly Color Plain = ShopUi.Cream;

        private static GameObject _canvasObject;
        private static ToastLine[] _lines;

        private sealed class ToastLine
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal TextMeshProUGUI Label;
            /// <summary>
            /// The unscaled time at which Tick hides this line; NextLine also uses it to choose
            /// which line to recycle.
            /// </summary>
            internal float HideAt;
        }

        internal static void Initialize(Transform parent)
        {
            if (_canvasObject != null) return;
            _canvasObject = new GameObject("SSS_CoinToast");
            // The canvas is parented under the given transform when there is one; otherwise it is
            // made persistent itself.
            if (parent != null) _canvasObject.transform.SetParent(parent, false);
            else UnityEngine.Object.DontDestroyOnLoad(_canvasObject);
            ShopUi.CreateOverlayCanvas(_canvasObject, SortOrder);

            _lines = new ToastLine[MaxLines];
            for (int i = 0; i < MaxLines; i++) _lines[i] = CreateLine(i);
            HideAll();
        }

        internal static bool IsShowing { get; private set; }

        internal static void Tick()
        {
            // Skips all work while nothing is visible.
            if (_lines == null || !IsShowing) return;
            float now = Time.unscaledTime;
            bool any = false;
            for (int i = 0; i < _lines.Length; i++)
            {
                ToastLine l = _lines[i];
                if (l == null || l.Root == null || !l.Root.activeSelf) continue;
                if (now >= l.HideAt)
                {
                    l.Root.SetActive(false);
                    continue;
                }
                any = true;
            }
            // IsShowing stays true until every visible line has expired.
            IsShowing = any;
        }

        internal static void ShowCoins(int amount, string reason)
        {
            if (amount == 0) return;
            // Coin popups use 60-point text and plain messages 48-point text; a zero amount shows
            // nothing.
            Show(FormatCoins(amount, reason), Coin, 60f);
        }

        internal static void ShowMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            Show(message.ToUpperInvariant(), Plain, 48f);
        }

        internal static void Clear()
        {
            HideAll();
        }

        private static void Show(string text, Color color, float fontSize)
        {
            // The popup setting is checked on every call, so toggling it takes effect at once.
            if (!Plugin.GetShowCoinPopups()) return;
            try
            {
                if (_canvasObject == null) Initialize(Plugin.Instance != null ? Plugin.Instance.transform : null);
                if (_lines == null) return;
                ToastLine line = NextLine();
                if (line == null || line.Label == null) return;

                ShopUi.ApplyFont(line.Label);
                line.Label.text = text;
                line.Label.fontSize = fontSize;
                line.Label.color = color;
                // Alpha is reset to full in case the label was faded earlier.
                line.Label.alpha = 1f;
                line.Root.SetActive(true);
                line.HideAt = Time.unscaledTime + HoldSeconds;
                IsShowing = true;
            }
            catch (Exception e)
            {
                Plugin.LogError("Coin popup failed: " + e.Message);
            }
        }

        private static ToastLine NextLine()
        {
            // The first hidden line in index order is used, so the top slot fills first.
            for (int i = 0; i < _lines.Length; i++)
                if (_lines[i] != null && !_lines[i].Root.activeSelf) return _lines[i];
            // When every line is visible, the one with the earliest HideAt is overwritten.
            // Example: with HideAt values 10.0, 11.2 and 12.5, slot 0 is reused.
            ToastLine oldest = _lines[0];
            for (int i = 1; i < _lines.Length; i++)
                if (_lines[i].HideAt < oldest.HideAt) oldest = _lines[i];
            return oldest;
        }

        private static void HideAll()
        {
            IsShowing = false;
            if (_lines == null) return;
            for (int i = 0; i < _lines.Length; i++)
                if (_lines[i] != null && _lines[i].Root != null)
                    _lines[i].Root.SetActive(false);
        }

        private static ToastLine CreateLine(int index)
        {
            GameObject go = new GameObject("Toast" + index,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(_canvasObject.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(1100f, 120f);
            // Lines sit 220, 130 and 40 units above the centre, 90 apart.
            rt.anchoredPosition = new Vector2(0f, 220f - index * 90f);
            Image img = go.GetComponent<Image>();
            img.sprite = ShopUi.WhiteSprite();
            // The background is nearly transparent and ignores raycasts, so popups never block
            // clicks.
            img.color = new Color(1f, 1f, 1f, 0.001f);
            img.raycastTarget = false;
            TextMeshProUGUI label = ShopUi.CreateLabel(go.transform, "Text", string.Empty, 60f,
                FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.Stretch(label.rectTransform, 0f, 0f);
            label.raycastTarget = false;
            return new ToastLine { Root = go, Rect = rt, Label = label };
        }

        private static string FormatCoins(int amount, string reason)
        {
            int abs = Math.Abs(amount);
            string unit = abs == 1 ? " COIN" : " COINS";
            string body = abs + unit;
            // A sign is added only if the current font has that glyph. Example: -1 with no '-'
            // glyph becomes "1 COIN".
            bool plusGlyph = ShopUi.FontHasGlyph('+');
            bool minusGlyph = ShopUi.FontHasGlyph('-');
            if (amount > 0 && plusGlyph) body = "+" + body;
            else if (amount < 0 && minusGlyph) body = "-" + body;
            string r = reason ?? string.Empty;
            // Example: with amount 25, any reason containing "luggage" gives "+25 COINS FOUND",
            // while a reason of "sold" gives "+25 COINS SOLD".
            if (r.IndexOf("luggage", StringComparison.OrdinalIgnoreCase) >= 0)
                return (body + " FOUND").ToUpperInvariant();
            if (!string.IsNullOrEmpty(r))
                return (body + " " + r).ToUpperInvariant();
            return body.ToUpperInvariant();
        }
    }
}
