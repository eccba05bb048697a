// Plain stand-in of TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_InputField and
// their enums) for building and running the plug-in off the game. Text is not rendered:
// preferred sizes are a plain estimate (each character fontSize*0.5 wide, lines fontSize*1.2
// high, greedy word wrap at the rect width when wrapping is on).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro;

[Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
public enum TextAlignmentOptions {
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, Justified = 520,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
}
public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

public abstract class TMP_Asset : ScriptableObject { }

public class TMP_Character {
    public TMP_Character(uint unicode, uint glyphIndex) { this.unicode = unicode; this.glyphIndex = glyphIndex; }
    public uint unicode { get; set; }
    public uint glyphIndex { get; set; }
}

// A font is the set of characters in characterLookupTable. Hosts make one with
// ScriptableObject.CreateInstance&lt;TMP_FontAsset&gt;() and TryAddCharacters("...").
public class TMP_FontAsset : TMP_Asset {
    public List<TMP_Character> characterTable { get; } = new List<TMP_Character>();
    public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();
    public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

    /// <summary>
    /// tryAddCharacter is ignored, so a missing character is never added here, unlike TextMeshPro,
    /// where a dynamic font asset can add it from its source font when this is true.
    /// </summary>
    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) {
        if (characterLookupTable.ContainsKey(character)) return true;
        if (searchFallbacks && fallbackFontAssetTable != null)
            foreach (var f in fallbackFontAssetTable) if (f != null && f.HasCharacter(character, true, false)) return true;
        return false;
    }
    // Adds the characters to the font (always succeeds here).
    public bool TryAddCharacters(string characters, bool includeFontFeatures = false) {
        foreach (char c in characters ?? string.Empty) {
            if (characterLookupTable.ContainsKey(c)) continue;
            var ch = new TMP_Character(c, (uint)characterTable.Count);
            characterTable.Add(ch);
            characterLookupTable[c] = ch;
        }
        return true;
    }
}

public static class TMP_Settings {
    // Font given to new TMP_Text components whose font is unset (stand-in: settable by the host).
    public static TMP_FontAsset defaultFontAsset { get; set; }
}

public abstract class TMP_Text : MaskableGraphic, ILayoutElement {
    [SerializeField] protected string m_text = string.Empty;
    [SerializeField] protected TMP_FontAsset m_fontAsset;
    static readonly Regex s_Tags = new Regex("<[^>]*>");

    public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
    public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; } = FontStyles.Normal;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
    public Vector4 margin { get; set; }
    public bool richText { get; set; } = true;

    protected override void Awake() { if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; }

    float EffectiveSize => enableAutoSizing ? fontSizeMax : fontSize;

    // Plain estimate of the text block size; width &lt;= 0 means no wrapping limit.
    Vector2 Measure(string s, float width) {
        s = s ?? string.Empty;
        if (richText) s = s_Tags.Replace(s, string.Empty);
        float size = EffectiveSize, charW = size * 0.5f, lineH = size * 1.2f;
        float innerW = width - margin.x - margin.z;
        int maxChars = enableWordWrapping && width > 0f ? Math.Max(1, (int)Math.Floor(innerW / charW)) : int.MaxValue;
        int lines = 0, longest = 0;
        foreach (var raw in s.Split('\n')) {
            int cur = 0;
            lines++;
            foreach (var word in raw.Split(' ')) {
                int add = cur == 0 ? word.Length : word.Length + 1;
                if (cur > 0 && cur + add > maxChars) { lines++; longest = Math.Max(longest, cur); cur = word.Length; }
                else cur += add;
                while (cur > maxChars) { lines++; longest = Math.Max(longest, maxChars); cur -= maxChars; }
            }
            longest = Math.Max(longest, cur);
        }
        if (s.Length == 0) { lines = 0; longest = 0; }
        return new Vector2(longest * charW + margin.x + margin.z, lines * lineH + margin.y + margin.w);
    }

    public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, float.IsInfinity(width) ? 0f : width);
    public virtual float preferredWidth => Measure(m_text, 0f).x;
    public virtual float preferredHeight => Measure(m_text, rectTransform != null ? rectTransform.rect.width : 0f).y;

    public virtual float minWidth => 0f;
    public virtual float minHeight => 0f;
    public virtual int layoutPriority => 0;
}

public class TextMeshProUGUI : TMP_Text { }

// Setting text filters it by contentType and characterLimit and raises onValueChanged when it
// changes. Editing: ActivateInputField, then DeactivateInputField raises onEndEdit.
public class TMP_InputField : Selectable {
    public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
    public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
    [Serializable] public class OnChangeEvent : UnityEvent<string> { }
    [Serializable] public class SubmitEvent : UnityEvent<string> { }
    [Serializable] public class SelectionEvent : UnityEvent<string> { }

    [SerializeField] string m_Text = string.Empty;
    [SerializeField] TMP_Text m_TextComponent;
    [SerializeField] Graphic m_Placeholder;
    TMP_FontAsset m_FontAsset;
    public OnChangeEvent onValueChanged { get; set; } = new();
    public SubmitEvent onEndEdit { get; set; } = new();
    public SubmitEvent onSubmit { get; set; } = new();
    public SelectionEvent onSelect { get; set; } = new();
    public SelectionEvent onDeselect { get; set; } = new();
    public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
    public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
    public RectTransform textViewport { get; set; }
    public TMP_FontAsset fontAsset {
        get => m_FontAsset;
        set { m_FontAsset = value; if (m_TextComponent != null) m_TextComponent.font = value; if (m_Placeholder is TMP_Text ph) ph.font = value; }
    }
    public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    public bool customCaretColor { get; set; }
    public Color selectionColor { get; set; } = new Color(0.66f, 0.81f, 1f, 0.75f);
    public bool onFocusSelectAll { get; set; } = true;
    public bool restoreOriginalTextOnEscape { get; set; } = true;
    public bool readOnly { get; set; }
    public int characterLimit { get; set; }
    public ContentType contentType { get; set; } = ContentType.Standard;
    public LineType lineType { get; set; } = LineType.SingleLine;
    public bool isFocused { get; private set; }

    public string text { get => m_Text; set => SetText(value, true); }
    public void SetTextWithoutNotify(string input) => SetText(input, false);
    protected virtual void SetText(string value, bool sendCallback) {
        string v = Filter(value ?? string.Empty, string.Empty);
        if (v == m_Text) { UpdateLabel(); return; }
        m_Text = v;
        UpdateLabel();
        if (sendCallback) onValueChanged.Invoke(m_Text);
    }
    string Filter(string input, string prefix) {
        var sb = new StringBuilder(prefix);
        foreach (char c in input) {
            if (characterLimit > 0 && sb.Length >= characterLimit) break;
            bool digit = c >= '0' && c <= '9', ok = c != '\0' && (lineType != LineType.SingleLine || (c != '\n' && c != '\r'));
            switch (contentType) {
                case ContentType.IntegerNumber: ok &= digit || (c == '-' && sb.Length == 0); break;
                case ContentType.DecimalNumber: ok &= digit || (c == '-' && sb.Length == 0) || (c == '.' && sb.ToString().IndexOf('.') < 0); break;
                case ContentType.Pin: ok &= digit; break;
                case ContentType.Alphanumeric: ok &= char.IsLetterOrDigit(c); break;
                case ContentType.Name: ok &= char.IsLetter(c) || c == ' ' || c == '\'' || c == '-'; break;
            }
            if (ok) sb.Append(c);
        }
        return sb.ToString();
    }
    void UpdateLabel() {
        if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
        if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
    }

    /// <summary>
    /// Focus takes effect at once here, so isFocused is true right after this call, unlike
    /// TextMeshPro, which only marks the field to activate on its next update.
    /// </summary>
    public void ActivateInputField() { if (isActiveAndEnabled && IsInteractable()) isFocused = true; }
    public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); }
    public override void OnSelect(BaseEventData eventData) { onSelect.Invoke(m_Text); ActivateInputField(); }
    public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(m_Text); }
    protected override void OnDisable() => DeactivateInputField();

    // ---- stand-in host helpers (not TMP API)
    // Host: focuses the field and types the characters at the end, as key presses would.
    public void SimulateType(string characters) {
        ActivateInputField();
        if (isFocused && !readOnly) SetText(Filter(characters ?? string.Empty, m_Text), true);
    }
    // Host: Enter on a focused field: onSubmit, then onEndEdit.
    public void SimulateSubmit() { if (!isFocused) return; onSubmit.Invoke(m_Text); DeactivateInputField(); }
}
