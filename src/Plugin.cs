/*
 * Binds the config entries, starts the shop subsystems and applies Harmony patches. Static getters
 * read the config with defaults and clamps, so callers still get values before Awake or after
 * teardown. A coroutine polls the catalog until the item database loads, and every scene load
 * refreshes it. On the host, scene loads also re-seed the shop list, and teardown saves wallets,
 * shop list and default preset. Update runs the coin popup timer, keeps retrying phone app
 * registration and toggles the menu by hotkey.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Summit_Supply_Shop
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(PhoneShopApp.PhoneGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("PEAK.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "telvedex.Summit_Supply_Shop";
        public const string PluginName = "Summit Supply Shop";
        public const string PluginVersion = "2.0.0";

        public static Plugin Instance;

        public ConfigEntry<KeyCode> MenuKey;
        public ConfigEntry<KeyCode> MenuModifier;
        public ConfigEntry<bool> ShowPauseMenuButton;
        public ConfigEntry<int> LuggageMinCoins;
        public ConfigEntry<int> LuggageMaxCoins;
        public ConfigEntry<bool> ShowCoinPopups;
        public ConfigEntry<bool> AutoCreateWallets;
        public ConfigEntry<int> StartingCoins;
        public ConfigEntry<int> StoreCardSize;
        public ConfigEntry<bool> AlwaysOpenLandscape;
        public ConfigEntry<float> CoinSfxVolume;

        private Harmony _harmony;
        private Coroutine _catalogRoutine;

        private void Awake()
        {
            // Set first so that LogInfo and the static getters use this instance from here on.
            Instance = this;

            // Entries are bound before any subsystem initializes, so a getter called during the
            // setup below sees stored values.
            MenuKey = Config.Bind("Controls", "MenuKey", KeyCode.B, "Opens the shop menu. Used with MenuModifier.");
            MenuModifier = Config.Bind("Controls", "MenuModifier", KeyCode.LeftAlt, "Hold this with MenuKey. Set to None for the key alone.");
            ShowPauseMenuButton = Config.Bind("Controls", "ShowPauseMenuButton", true, "Add a Summit Shop button to the pause menu.");

            LuggageMinCoins = Config.Bind("Luggage", "MinCoins", 2, "Minimum coins granted when a luggage box is opened.");
            LuggageMaxCoins = Config.Bind("Luggage", "MaxCoins", 8, "Maximum coins granted when a luggage box is opened.");
            ShowCoinPopups = Config.Bind("Feedback", "ShowCoinPopups", true, "Show coin gains and losses on screen in the game font.");
            AutoCreateWallets = Config.Bind("Wallets", "AutoCreateWallets", true, "Host: give every player in the lobby a wallet automatically.");
            StartingCoins = Config.Bind("Wallets", "StartingCoins", 0, "Coins in a freshly created wallet.");
            StoreCardSize = Config.Bind("Store", "CardSize", 2, "Store item card size from 0 (most on screen) to 4 (largest).");
            AlwaysOpenLandscape = Config.Bind("Phone", "AlwaysOpenLandscape", true, "Phone app only: open Summit Supply Shop in landscape. You can still rotate by hand.");
            CoinSfxVolume = Config.Bind("Feedback", "CoinSfxVolume", 0.8f, new ConfigDescription("Coin pickup/spend volume. Multiplied by the game Master Volume.", new AcceptableValueRange<float>(0f, 1f)));

            ShopPresetStore.Initialize();
            LuggageCoins.Initialize();
            ShopNet.Ensure();
            ShopMenu.EnsureCreated();
            CoinToast.Initialize(transform);
            CoinSfx.Initialize();
            // Also retried in Start and in every Update.
            PhoneShopApp.TryRegister();

            // Only the host owns wallets, prices and presets. If no default preset loads, the
            // shop file is loaded instead; then catalog items not listed yet are added.
            if (ShopNet.IsHost)
            {
                WalletStore.EnsureLoaded();
                if (!ShopPresetStore.TryLoadDefault())
                    ShopCatalog.EnsureLoaded();
                ShopCatalog.SeedFromCatalog();
            }

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            SceneManager.sceneLoaded += OnSceneLoaded;
            _catalogRoutine = StartCoroutine(WaitForCatalog());

            LogInfo("Summit Supply Shop v" + PluginVersion + " loaded. Open with " + FormatHotkey() + ".");
        }

        private void Start()
        {
            PhoneShopApp.TryRegister();
        }

        private void Update()
        {
            if (CoinToast.IsShowing)
                CoinToast.Tick();

            PhoneShopApp.TryRegister();

            // When the phone app owns the hotkey this direct toggle is skipped, so the press is
            // not handled twice.
            if (!PhoneShopApp.OwnsHotkey() && IsMenuHotkeyDown())
                ShopMenu.Toggle();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_catalogRoutine != null)
                StopCoroutine(_catalogRoutine);
            // A failed unpatch is ignored so the saves below still run.
            try { _harmony?.UnpatchSelf(); }
            catch { }

            if (ShopNet.IsHost)
            {
                // Each save is wrapped on its own, so one failing store does not stop the others.
                try { WalletStore.SaveNow(); } catch { }
                try { ShopCatalog.SaveNow(); } catch { }
                try { ShopPresetStore.SaveDefaultQuiet(); } catch { }
            }

            // Cleared only if this object is still the registered instance.
            if (Instance == this) Instance = null;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Rechecks the database on each scene, so prefabs seen for the first time join the
            // catalog.
            ItemCatalog.TryRefresh();
            ShopMenu.OnAfterSceneLoad();
            CoinToast.Clear();
            LuggageCoins.ClearSceneState();
            if (ShopNet.IsHost)
                ShopCatalog.SeedFromCatalog();
        }

        /// <summary>
        /// Polls every 0.25 s. elapsed counts waits, not real time: it passes 120 on the 481st
        /// failed check, about two minutes, and the routine then logs and stops without notifying
        /// anyone. On success, the network layer and then the menu are told.
        /// </summary>
        private IEnumerator WaitForCatalog()
        {
            float elapsed = 0f;
            while (!ItemCatalog.TryRefresh())
            {
                elapsed += 0.25f;
                if (elapsed > 120f)
                {
                    LogError("Item database never loaded. Shop cannot list items.");
                    yield break;
                }
                yield return new WaitForSeconds(0.25f);
            }
            LogInfo("Loaded " + ItemCatalog.Count + " items for the shop.");
            ShopNet.NotifyCatalogReady();
            ShopMenu.OnCatalogReady();
        }

        /// <summary>
        /// True only on the frame the key goes down while the modifier is held. For Ctrl, Alt and
        /// Shift either side counts, so a LeftAlt setting also accepts RightAlt+B; any other
        /// modifier must be that exact key. Key None disables the hotkey, and modifier None means
        /// the key alone.
        /// </summary>
        internal bool IsMenuHotkeyDown()
        {
            KeyCode key = MenuKey != null ? MenuKey.Value : KeyCode.B;
            KeyCode mod = MenuModifier != null ? MenuModifier.Value : KeyCode.LeftAlt;
            if (key == KeyCode.None) return false;
            if (mod == KeyCode.None)
                return Input.GetKeyDown(key);

            bool modDown = Input.GetKey(mod);
            if (mod == KeyCode.LeftControl || mod == KeyCode.RightControl)
                modDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            else if (mod == KeyCode.LeftAlt || mod == KeyCode.RightAlt)
                modDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            else if (mod == KeyCode.LeftShift || mod == KeyCode.RightShift)
                modDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            return modDown && Input.GetKeyDown(key);
        }

        /// <summary>
        /// Example: LeftControl with F1 gives Ctrl+F1. Before Awake it returns the default Alt+B.
        /// </summary>
        public static string FormatHotkey()
        {
            if (Instance == null)
                return "Alt+B";
            KeyCode key = Instance.MenuKey.Value;
            KeyCode mod = Instance.MenuModifier.Value;
            if (mod == KeyCode.None)
                return key.ToString();
            return Pretty(mod) + "+" + Pretty(key);
        }

        private static string Pretty(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "Shift";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// These bool getters return true when the plugin or its entry is missing, matching the
        /// bound defaults.
        /// </summary>
        public static bool GetShowPauseMenuButton()
        {
            return Instance == null || Instance.ShowPauseMenuButton == null || Instance.ShowPauseMenuButton.Value;
        }

        public static bool GetShowCoinPopups()
        {
            return Instance == null || Instance.ShowCoinPopups == null || Instance.ShowCoinPopups.Value;
        }

        public static bool GetAutoCreateWallets()
        {
            return Instance == null || Instance.AutoCreateWallets == null || Instance.AutoCreateWallets.Value;
        }

        public static bool GetAlwaysOpenLandscape()
        {
            return Instance == null || Instance.AlwaysOpenLandscape == null || Instance.AlwaysOpenLandscape.Value;
        }

        /// <summary>
        /// Clamped to 0..1 with 0.8 as fallback, the same range declared on the entry.
        /// </summary>
        public static float GetCoinSfxVolume()
        {
            float v = Instance != null && Instance.CoinSfxVolume != null ? Instance.CoinSfxVolume.Value : 0.8f;
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Clamped to 0..4 whatever the stored value, with 2 as fallback.
        /// </summary>
        public static int GetStoreCardSize()
        {
            int v = Instance != null && Instance.StoreCardSize != null ? Instance.StoreCardSize.Value : 2;
            if (v < 0) return 0;
            if (v > 4) return 4;
            return v;
        }

        /// <summary>
        /// Clamps after the step and writes back when possible. Example: size 4 with +1 stays 4 and
        /// returns 4.
        /// </summary>
        public static int NudgeStoreCardSize(int delta)
        {
            int v = GetStoreCardSize() + delta;
            if (v < 0) v = 0;
            if (v > 4) v = 4;
            if (Instance != null && Instance.StoreCardSize != null)
                Instance.StoreCardSize.Value = v;
            return v;
        }

        public static int StartingCoinsValue()
        {
            int v = Instance != null && Instance.StartingCoins != null ? Instance.StartingCoins.Value : 0;
            return Math.Max(0, v);
        }

        /// <summary>
        /// Negative settings read as 0.
        /// </summary>
        public static int LuggageMinCoinsValue()
        {
            int v = Instance != null && Instance.LuggageMinCoins != null ? Instance.LuggageMinCoins.Value : 2;
            return Math.Max(0, v);
        }

        /// <summary>
        /// Never below the minimum: Min 10 with Max 8 gives 10, so the range cannot be inverted.
        /// </summary>
        public static int LuggageMaxCoinsValue()
        {
            int lo = LuggageMinCoinsValue();
            int v = Instance != null && Instance.LuggageMaxCoins != null ? Instance.LuggageMaxCoins.Value : 8;
            return Math.Max(lo, v);
        }

        /// <summary>
        /// Without an instance, messages go to the Unity console with a name prefix.
        /// </summary>
        public static void LogInfo(string message)
        {
            if (Instance != null) Instance.Logger.LogInfo(message);
            else UnityEngine.Debug.Log("[Summit Supply Shop] " + message);
        }

        public static void LogError(string message)
        {
            if (Instance != null) Instance.Logger.LogError(message);
            else UnityEngine.Debug.LogError("[Summit Supply Shop] " + message);
        }
    }
}
