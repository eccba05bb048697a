// Plain stand-in of the game's Assembly-CSharp (GUI manager, pause page, cursor, localizer,
// settings) for running the plug-in off the game. Only what the plug-in calls is declared, with
// plain behaviour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Tracks whether an open window blocks input / shows the cursor. Awake makes it the instance.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public bool windowBlockingInput;
    public bool windowShowingCursor;
    public PauseMenuMainPage pauseMenuMainPage;

    /// <summary>The pause menu counts as open while its main page is active in the hierarchy.</summary>
    public bool pauseMenuOpen
    {
        get { return pauseMenuMainPage != null && pauseMenuMainPage.gameObject.activeInHierarchy; }
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateWindowStatus();
    }

    /// <summary>Recomputes the window flags from the game's own windows (here: the pause menu).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        bool open = pauseMenuOpen;
        windowBlockingInput = open;
        windowShowingCursor = open;
    }
}

/// <summary>The pause menu's main page. Resume closes it (deactivates its object).</summary>
public class PauseMenuMainPage : MonoBehaviour
{
    public Button m_resumeButton;
    public Button m_settingsButton;
    public Button m_quitButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_resumeButton != null) m_resumeButton.onClick.AddListener(Resume);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (GUIManager.instance != null && GUIManager.instance.pauseMenuMainPage == null)
            GUIManager.instance.pauseMenuMainPage = this;
    }

    private void Resume()
    {
        gameObject.SetActive(false);
    }
}

/// <summary>Locks and hides the cursor every frame unless a window shows it.</summary>
public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool show = GUIManager.instance != null && GUIManager.instance.windowShowingCursor;
        Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = show;
    }
}

/// <summary>
/// Writes the translation of <see cref="index"/> into its TMP label whenever it is enabled, so a
/// label changed by hand reverts on the next enable.
/// </summary>
public class LocalizedText : MonoBehaviour
{
    /// <summary>Translations by key (the host fills these); a key without one shows as itself.</summary>
    public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

    public string index;
    public TextMeshProUGUI tmp;

    public static string GetText(string id)
    {
        if (string.IsNullOrEmpty(id)) return string.Empty;
        string text;
        return Strings.TryGetValue(id, out text) ? text : id;
    }

    private void OnEnable()
    {
        RefreshText();
    }

    public void RefreshText()
    {
        if (tmp == null) tmp = GetComponent<TextMeshProUGUI>();
        if (tmp != null && !string.IsNullOrEmpty(index)) tmp.text = GetText(index);
    }
}

/// <summary>Owns the settings. Awake makes it the instance and gives it an empty SettingsHandler if none is set.</summary>
public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance;

    public SettingsHandler SettingsHandler;

    private void Awake()
    {
        Instance = this;
        if (SettingsHandler == null) SettingsHandler = new SettingsHandler();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public abstract class Setting
{
}

public class SettingsHandler
{
    public List<Setting> settings = new List<Setting>();

    /// <summary>The first registered setting of type T, or null.</summary>
    public T GetSetting<T>() where T : Setting
    {
        foreach (Setting s in settings)
            if (s is T typed) return typed;
        return null;
    }
}

public class MasterVolumeSetting : Setting
{
    /// <summary>0..1; full volume until changed.</summary>
    public float Value { get; set; } = 1f;
}
