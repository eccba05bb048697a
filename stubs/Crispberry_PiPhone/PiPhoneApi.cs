// Plain stand-in of the Crispberry PiPhone mod for running the plug-in off the game: the phone
// plug-in (owns a Screen Space Overlay canvas with a 360x640 / 640x360 phone screen) and the static
// PiPhoneApi apps talk to. Besides the members the plug-in calls, PiPhoneApi has host calls that
// stand for a player's actions (Install, Back, PressShade) and read-outs of what the phone shows
// (Apps, HomeApps, StoreApps, Notices, Describe) for the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Crispberry_PiPhone
{
    [BepInPlugin(PiPhoneApi.Guid, "Crispberry PiPhone", PiPhoneApi.Version)]
    public class PiPhonePlugin : BaseUnityPlugin
    {
        private void Awake() { PiPhoneApi.Boot(this); }
        private void Start() { PiPhoneApi.MarkStarted(this); }
        private void Update() { PiPhoneApi.Tick(this); }
        private void OnDestroy() { PiPhoneApi.Shutdown(this); }
    }

    public static class PiPhoneApi
    {
        public const string Guid = "zennolors.Crispberry_PiPhone";
        public const string Version = "1.0.0";
        public static readonly Vector2 PortraitSize = new Vector2(360f, 640f);
        public static readonly Vector2 LandscapeSize = new Vector2(640f, 360f);
        /// <summary>Seconds a notice stays on the phone canvas.</summary>
        public const float NoticeSeconds = 4f;

        private static readonly ManualLogSource Log = new ManualLogSource("Crispberry PiPhone");
        private static readonly List<PiPhoneApp> _apps = new List<PiPhoneApp>();
        private static readonly List<PiPhoneCategory> _categories = new List<PiPhoneCategory>();
        private static readonly List<PiPhoneKeybind> _keybinds = new List<PiPhoneKeybind>();
        private static readonly List<PiPhoneShadeButton> _shade = new List<PiPhoneShadeButton>();
        private static readonly List<PiPhoneLanguage> _languages = new List<PiPhoneLanguage>();
        private static readonly HashSet<string> _installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static PiPhonePlugin _owner;
        private static GameObject _root;
        private static Canvas _canvas;
        private static RectTransform _screen, _appLayer;
        private static GameObject _wallpaper, _home, _statusBar, _noticeBox;
        private static TextMeshProUGUI _homeLabel, _titleLabel, _noticeLabel;
        private static float _noticeUntil = -1f;
        private static bool _open, _landscape;
        private static Host _current;

        /// <summary>Every notice posted through Notify, oldest first.</summary>
        public static readonly List<PiPhoneNotice> Notices = new List<PiPhoneNotice>();

        // ------------------------------------------------------------------ called by apps

        /// <summary>True once the phone plug-in's Start has run (and until it is destroyed or Reset).</summary>
        public static bool IsReady { get; private set; }
        public static string OsVersion => Version;
        /// <summary>The phone is shown (on the home screen or in an app).</summary>
        public static bool IsOpen => IsReady && _open;
        /// <summary>Id of the app in front, or null on the home screen / when hidden.</summary>
        public static string CurrentAppId => _current?.App.Id;
        public static bool IsLandscape => _landscape;

        public static void RegisterCategory(string id, string name, int sortOrder)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Category id is empty.", nameof(id));
            _categories.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            _categories.Add(new PiPhoneCategory { Id = id, Name = name, SortOrder = sortOrder });
        }

        /// <summary>Registers (or replaces, by Id) an app. Preinstalled apps are installed at once.</summary>
        public static void RegisterApp(PiPhoneApp app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (string.IsNullOrEmpty(app.Id)) throw new ArgumentException("App Id is empty.", nameof(app));
            int i = _apps.FindIndex(a => string.Equals(a.Id, app.Id, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _apps[i] = app; else _apps.Add(app);
            Log.LogInfo("App registered: " + app.Id);
            RefreshScreen();
        }

        public static void RegisterKeybind(PiPhoneKeybind keybind)
        {
            if (keybind == null) throw new ArgumentNullException(nameof(keybind));
            if (string.IsNullOrEmpty(keybind.Id)) throw new ArgumentException("Keybind Id is empty.", nameof(keybind));
            _keybinds.RemoveAll(k => string.Equals(k.Id, keybind.Id, StringComparison.OrdinalIgnoreCase));
            _keybinds.Add(keybind);
        }

        public static void RegisterShadeButton(PiPhoneShadeButton button)
        {
            if (button == null) throw new ArgumentNullException(nameof(button));
            if (string.IsNullOrEmpty(button.Id)) throw new ArgumentException("Shade button Id is empty.", nameof(button));
            _shade.RemoveAll(b => string.Equals(b.Id, button.Id, StringComparison.OrdinalIgnoreCase));
            _shade.Add(button);
        }

        /// <summary>Adds a language, or merges the strings into the one with the same Code.</summary>
        public static void RegisterLanguage(PiPhoneLanguage language)
        {
            if (language == null) throw new ArgumentNullException(nameof(language));
            if (string.IsNullOrEmpty(language.Code)) throw new ArgumentException("Language Code is empty.", nameof(language));
            PiPhoneLanguage known = _languages.FirstOrDefault(l => string.Equals(l.Code, language.Code, StringComparison.OrdinalIgnoreCase));
            if (known == null)
            {
                known = new PiPhoneLanguage { Code = language.Code, Name = language.Name };
                _languages.Add(known);
            }
            if (language.Strings != null)
                foreach (var kv in language.Strings) known.Strings[kv.Key] = kv.Value;
            RefreshScreen();
        }

        /// <summary>Preinstalled apps, and apps the player installed from the store (Install).</summary>
        public static bool IsInstalled(string appId)
        {
            PiPhoneApp app;
            return TryGetApp(appId, out app) && (app.Preinstalled || _installed.Contains(app.Id));
        }

        public static bool TryGetApp(string appId, out PiPhoneApp app)
        {
            app = string.IsNullOrEmpty(appId) ? null
                : _apps.FirstOrDefault(a => string.Equals(a.Id, appId, StringComparison.OrdinalIgnoreCase));
            return app != null;
        }

        /// <summary>
        /// Shows the phone with this installed app full screen, in landscape when app.Landscape,
        /// else portrait. Another open app is closed first; the same app stays as it is.
        /// Returns false (and logs) when the phone is not ready or the app is unknown / not installed.
        /// </summary>
        public static bool OpenApp(string appId)
        {
            PiPhoneApp app;
            if (!IsReady) { Log.LogWarning("OpenApp(" + appId + "): phone not ready"); return false; }
            if (!TryGetApp(appId, out app)) { Log.LogWarning("OpenApp: no app " + appId); return false; }
            if (!IsInstalled(app.Id)) { Log.LogWarning("OpenApp: " + app.Id + " is not installed"); return false; }
            SetShown(true);
            if (_current != null && _current.App == app) return true;
            CloseCurrentApp();

            _landscape = app.Landscape;
            _screen.sizeDelta = _landscape ? LandscapeSize : PortraitSize;
            RectTransform content = NewRect("App_" + app.Id, _appLayer);
            Stretch(content);
            var host = new Host(app, content);
            _current = host;
            _titleLabel.text = AppName(app);
            RefreshScreen();
            Log.LogInfo("Opened " + app.Id + (_landscape ? " (landscape)" : " (portrait)"));
            try { app.OnOpen?.Invoke(host); }
            catch (Exception ex) { Log.LogError(app.Id + " OnOpen failed: " + ex); }
            return true;
        }

        /// <summary>Closes the open app (OnClose), goes home and hides the phone.</summary>
        public static void Close()
        {
            CloseCurrentApp();
            SetShown(false);
        }

        /// <summary>Closes the open app (OnClose) and shows the home screen; a hidden phone stays hidden.</summary>
        public static void GoHome()
        {
            CloseCurrentApp();
        }

        /// <summary>Rotates the phone (resizes the screen) and tells the open app through OnOrientation.</summary>
        public static void SetLandscape(bool landscape)
        {
            if (_landscape == landscape) return;
            _landscape = landscape;
            if (_screen != null) _screen.sizeDelta = landscape ? LandscapeSize : PortraitSize;
            Host host = _current;
            if (host == null) return;
            try { host.App.OnOrientation?.Invoke(); }
            catch (Exception ex) { Log.LogError(host.App.Id + " OnOrientation failed: " + ex); }
        }

        /// <summary>Keeps the notice in Notices, shows it on the phone canvas for NoticeSeconds and logs it.</summary>
        public static void Notify(string appId, string title, string message)
        {
            var notice = new PiPhoneNotice { AppId = appId, Title = title, Message = message };
            Notices.Add(notice);
            Log.LogMessage("Notice " + notice);
            if (_noticeLabel == null) return;
            _noticeLabel.text = title + "\n" + message;
            _noticeBox.SetActive(true);
            _noticeUntil = Time.unscaledTime + NoticeSeconds;
        }

        // ------------------------------------------------------------------ host calls (player actions)

        /// <summary>The player installs an app listed in the store. True when it is installed afterwards.</summary>
        public static bool Install(string appId)
        {
            PiPhoneApp app;
            if (!TryGetApp(appId, out app)) { Log.LogWarning("Install: no app " + appId); return false; }
            if (app.Preinstalled || _installed.Contains(app.Id)) return true;
            if (!app.ListedInStore) { Log.LogWarning("Install: " + app.Id + " is not in the store"); return false; }
            _installed.Add(app.Id);
            Log.LogInfo("Installed " + app.Id);
            RefreshScreen();
            return true;
        }

        /// <summary>
        /// The phone's Back (also Escape while shown): in an app, OnBack runs and the phone goes home
        /// when it returns false; on the home screen the phone is hidden. Returns true when the app
        /// handled it.
        /// </summary>
        public static bool Back()
        {
            if (!IsOpen) return false;
            Host host = _current;
            if (host == null) { Close(); return false; }
            bool handled = false;
            try { handled = host.App.OnBack != null && host.App.OnBack(); }
            catch (Exception ex) { Log.LogError(host.App.Id + " OnBack failed: " + ex); }
            if (!handled && _current == host) GoHome();
            return handled;
        }

        /// <summary>The player taps a visible shade button, found by Label or Id. False when there is none.</summary>
        public static bool PressShade(string labelOrId)
        {
            PiPhoneShadeButton b = ShadeButtons.FirstOrDefault(s =>
                string.Equals(s.Label, labelOrId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Id, labelOrId, StringComparison.OrdinalIgnoreCase));
            if (b == null) return false;
            try { b.OnClick?.Invoke(); }
            catch (Exception ex) { Log.LogError("Shade " + b.Id + " failed: " + ex); }
            return true;
        }

        // ------------------------------------------------------------------ read-outs

        public static IReadOnlyList<PiPhoneApp> Apps => _apps;
        /// <summary>Installed apps with ShowOnHome, by SortOrder then name.</summary>
        public static List<PiPhoneApp> HomeApps => _apps.Where(a => a.ShowOnHome && IsInstalled(a.Id))
            .OrderBy(a => a.SortOrder).ThenBy(AppName, StringComparer.OrdinalIgnoreCase).ToList();
        /// <summary>Apps listed in the store, by SortOrder then name.</summary>
        public static List<PiPhoneApp> StoreApps => _apps.Where(a => a.ListedInStore)
            .OrderBy(a => a.SortOrder).ThenBy(AppName, StringComparer.OrdinalIgnoreCase).ToList();
        /// <summary>Visible shade buttons, by SortOrder.</summary>
        private static List<PiPhoneShadeButton> ShadeButtons => _shade.Where(b => b.DefaultVisible).OrderBy(b => b.SortOrder).ToList();
        /// <summary>Title of the open app: what it passed to SetTitle, else its name. Null on home.</summary>
        private static string CurrentTitle => _current == null ? null : _current.Title ?? AppName(_current.App);
        /// <summary>One line on what the phone shows, e.g. "app x 'Title' landscape" or "home portrait: A, B".</summary>
        public static string Describe()
        {
            if (!IsReady) return "phone not ready";
            if (!_open) return "phone hidden";
            string orient = _landscape ? "landscape" : "portrait";
            if (_current != null) return "app " + _current.App.Id + " '" + CurrentTitle + "' " + orient;
            return "home " + orient + ": " + string.Join(", ", HomeApps.Select(AppName));
        }

        // ------------------------------------------------------------------ phone plug-in side

        internal static void Boot(PiPhonePlugin owner)
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _owner = owner;
            _open = false;
            _landscape = false;
            _current = null;

            _root = new GameObject("PiPhone_Canvas", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 900;

            _screen = NewRect("PhoneScreen", _root.transform);
            _screen.sizeDelta = PortraitSize;
            _wallpaper = NewRect("Wallpaper", _screen).gameObject;
            Stretch((RectTransform)_wallpaper.transform);
            _wallpaper.AddComponent<Image>().color = new Color(0.18f, 0.22f, 0.35f, 1f);
            _home = NewRect("Home", _screen).gameObject;
            Stretch((RectTransform)_home.transform);
            _homeLabel = _home.AddComponent<TextMeshProUGUI>();
            _appLayer = NewRect("Apps", _screen);
            Stretch(_appLayer);
            RectTransform bar = NewRect("StatusBar", _screen);
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(0f, 28f);
            bar.anchoredPosition = Vector2.zero;
            _statusBar = bar.gameObject;
            _titleLabel = _statusBar.AddComponent<TextMeshProUGUI>();
            _titleLabel.fontSize = 16f;

            RectTransform notice = NewRect("Notice", _root.transform);
            notice.anchorMin = notice.anchorMax = new Vector2(0.5f, 1f);
            notice.pivot = new Vector2(0.5f, 1f);
            notice.sizeDelta = new Vector2(420f, 72f);
            notice.anchoredPosition = new Vector2(0f, -16f);
            _noticeBox = notice.gameObject;
            _noticeLabel = _noticeBox.AddComponent<TextMeshProUGUI>();
            _noticeLabel.fontSize = 18f;
            _noticeBox.SetActive(false);

            _screen.gameObject.SetActive(false);
            RefreshScreen();
        }

        internal static void MarkStarted(PiPhonePlugin owner)
        {
            if (owner != _owner) return;
            IsReady = true;
            Log.LogInfo("PiPhone " + Version + " ready");
        }

        /// <summary>Each frame: notice timeout, Escape as Back while shown, keybinds.</summary>
        internal static void Tick(PiPhonePlugin owner)
        {
            if (owner != _owner || !IsReady) return;
            if (_noticeUntil >= 0f && Time.unscaledTime >= _noticeUntil)
            {
                _noticeUntil = -1f;
                if (_noticeBox != null) _noticeBox.SetActive(false);
            }
            if (_open && Input.GetKeyDown(KeyCode.Escape)) Back();
            foreach (PiPhoneKeybind k in _keybinds.OrderBy(k => k.SortOrder).ToArray())
            {
                if (k.OnPressed == null || k.DefaultKey == KeyCode.None) continue;
                if (!k.Global && !_open) continue;
                if (!Input.GetKeyDown(k.DefaultKey)) continue;
                if (k.WithModifier && !ModifierHeld(k.DefaultModifier)) continue;
                try { k.OnPressed(); }
                catch (Exception ex) { Log.LogError("Keybind " + k.Id + " failed: " + ex); }
            }
        }

        internal static void Shutdown(PiPhonePlugin owner)
        {
            if (owner != _owner) return;
            try { CloseCurrentApp(); } catch (Exception ex) { Log.LogError("Close on shutdown failed: " + ex); }
            if (_root != null) UnityEngine.Object.Destroy(_root);
            ForgetUi();
            _owner = null;
            IsReady = false;
            _open = false;
        }

        /// <summary>Either side counts for Alt (AltGr too), Ctrl, Shift and Command; None means no modifier is needed.</summary>
        private static bool ModifierHeld(KeyCode mod)
        {
            switch (mod)
            {
                case KeyCode.None: return true;
                case KeyCode.LeftAlt: case KeyCode.RightAlt: case KeyCode.AltGr:
                    return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
                case KeyCode.LeftControl: case KeyCode.RightControl: return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case KeyCode.LeftShift: case KeyCode.RightShift: return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case KeyCode.LeftCommand: case KeyCode.RightCommand: return Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
                default: return Input.GetKey(mod);
            }
        }

        private static void SetShown(bool shown)
        {
            _open = shown;
            if (_screen != null) _screen.gameObject.SetActive(shown);
            if (!shown) _landscape = false;
            if (_screen != null) _screen.sizeDelta = _landscape ? LandscapeSize : PortraitSize;
        }

        /// <summary>Takes the open app down (OnClose, its Content destroyed) and shows home in portrait.</summary>
        private static void CloseCurrentApp()
        {
            Host host = _current;
            if (host == null) return;
            _current = null;
            host.Live = false;
            try { host.App.OnClose?.Invoke(); }
            catch (Exception ex) { Log.LogError(host.App.Id + " OnClose failed: " + ex); }
            if (host.Content != null) UnityEngine.Object.Destroy(host.Content.gameObject);
            if (_current == null)
            {
                _landscape = false;
                if (_screen != null) _screen.sizeDelta = PortraitSize;
            }
            RefreshScreen();
        }

        private static void RefreshScreen()
        {
            if (_root == null) return;
            Host host = _current;
            _home.SetActive(host == null);
            _wallpaper.SetActive(host == null || !host.App.CoversWallpaper);
            _statusBar.SetActive(host == null || !host.App.Immersive);
            _titleLabel.text = host == null ? "PiPhone " + Version : CurrentTitle;
            _homeLabel.text = string.Join("\n", HomeApps.Select(a => (a.IconGlyph ?? "") + "  " + AppName(a)));
        }

        private static void ForgetUi()
        {
            _root = null; _canvas = null; _screen = null; _appLayer = null;
            _wallpaper = _home = _statusBar = _noticeBox = null;
            _homeLabel = _titleLabel = _noticeLabel = null;
            _noticeUntil = -1f;
        }

        private static string AppName(PiPhoneApp app) { return app.DisplayName ?? app.Id; }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>The IPiPhoneHost an app gets in OnOpen; it stops acting once the app is closed.</summary>
        private sealed class Host : IPiPhoneHost
        {
            internal readonly PiPhoneApp App;
            internal bool Live = true;
            internal string Title;
            internal bool WallpaperPaused;

            internal Host(PiPhoneApp app, RectTransform content) { App = app; Content = content; }

            public RectTransform Content { get; }
            public bool IsLandscape => PiPhoneApi.IsLandscape;

            public void SetTitle(string title)
            {
                if (!Live) return;
                Title = title;
                RefreshScreen();
            }

            public void SetWallpaperPaused(bool paused) { if (Live) WallpaperPaused = paused; }

            public void SetLandscape(bool landscape) { if (Live) PiPhoneApi.SetLandscape(landscape); }
        }
    }
}
