/*
 * Connects the shop to an optional phone plugin. Registration runs only when that plugin is loaded
 * and its API reports ready. It registers a category, the app with its icon and screenshots, a
 * shade button, an English name string and an open hotkey, then marks itself done. The phone's
 * open, close, back and orientation callbacks forward to ShopMenu, which attaches its UI inside
 * the host's content area. Other code checks for the phone and the installed app before toggling
 * the app, leaving it, or posting gift and coin notices. Most calls into the phone API sit in try
 * blocks, so a failure ends as a false return, a log line or nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Crispberry_PiPhone;
using UnityEngine;

namespace Summit_Supply_Shop
{
    internal static class PhoneShopApp
    {
        internal const string PhoneGuid = "zennolors.Crispberry_PiPhone";
        internal const string AppId = "zennolor.Summit_Supply_Shop";
        internal const string OpenBindId = "zennolors.Summit_Supply_Shop.open";

        /// <summary>
        /// Set only after every registration step returns normally; together with _registerFailed
        /// it stops TryRegister from running Register a second time.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Becomes true once the phone accepts the open keybind; OwnsHotkey exposes it to other
        /// code.
        /// </summary>
        private static bool _ownsHotkey;
        /// <summary>
        /// Set when Register throws, so no later attempt is made.
        /// </summary>
        private static bool _registerFailed;

        private const string StoreDescription =
            "Rummage through Luggage to find coins. Use these coins to build a cart and buy items from the shop! " +
            "Send coins to your friends with a gift message if they need a little more for the item they want!";

        /// <summary>
        /// Can be called repeatedly. It does nothing after a success or a thrown failure, and it
        /// returns quietly while the phone plugin is absent from the loaded plugin list.
        /// </summary>
        internal static void TryRegister()
        {
            if (_registered || _registerFailed) return;
            try
            {
                // An exception from the plugin lookup is treated the same as the plugin being
                // absent.
                if (!Chainloader.PluginInfos.ContainsKey(PhoneGuid)) return;
            }
            catch
            {
                return;
            }

            Register();
        }

        internal static bool OwnsHotkey()
        {
            return _ownsHotkey;
        }

        /// <summary>
        /// Returns false without touching the phone when the plugin is missing or the app is not
        /// installed. True means an open or close request was sent.
        /// </summary>
        internal static bool TryToggle()
        {
            if (!PhonePresent()) return false;
            if (!AppInstalled()) return false;

            ToggleApp();
            return true;
        }

        /// <summary>
        /// Sends the phone back to its home screen; any exception is swallowed.
        /// </summary>
        internal static void RequestLeave()
        {
            try
            {
                if (!PhonePresent()) return;
                LeaveApp();
            }
            catch
            {
            }
        }

        private static bool PhonePresent()
        {
            try
            {
                return Chainloader.PluginInfos.ContainsKey(PhoneGuid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the app entry, using the config value for landscape, and wires its callbacks. It
        /// then registers the app and the phone-side extras in order. Any exception sets
        /// _registerFailed and blocks later attempts.
        /// </summary>
        private static void Register()
        {
            try
            {
                // If the API is not ready yet, neither flag is set, so a later TryRegister call
                // tries again.
                if (!PiPhoneApi.IsReady) return;

                PiPhoneApi.RegisterCategory("shopping", "Shopping", 25);

                PiPhoneApp app = new PiPhoneApp
                {
                    Id = AppId,
                    DisplayName = "Summit Supply Shop",
                    IconGlyph = "SS$",
                    IconBackground = new Color(0.42f, 0.32f, 0.16f, 1f),
                    IconForeground = Color.white,
                    Landscape = Plugin.GetAlwaysOpenLandscape(),
                    Immersive = true,
                    CoversWallpaper = true,
                    AllowPlayThrough = false,
                    ApplyPhoneFonts = false,
                    Preinstalled = false,
                    ListedInStore = true,
                    ShowOnHome = true,
                    SortOrder = 40,
                    Category = "shopping",
                    Description = StoreDescription,
                    PostsNotices = true,
                    OnOpen = OnOpen,
                    OnClose = OnClose,
                    OnBack = OnBack,
                    OnOrientation = OnOrientation,
                };

                // The icon and screenshots are attached to the app object before it is handed to
                // RegisterApp.
                ApplyAppIcon(app);
                ApplyStoreArt(app);
                PiPhoneApi.RegisterApp(app);

                // RegisterShadeChip and RegisterAppName swallow their own errors, so a failure in
                // either does not stop registration.
                RegisterShadeChip();
                RegisterAppName();
                RegisterOpenBind();

                // Only reached when RegisterApp and RegisterOpenBind did not throw.
                _registered = true;
                Plugin.LogInfo("Registered Summit Supply Shop on Crispberry PiPhone " + PiPhoneApi.OsVersion + ". Install it from Apps to open the shop as a phone app.");
            }
            catch (Exception ex)
            {
                _registerFailed = true;
                Plugin.LogError("PiPhone register failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The default bind is LeftAlt+B. The plugin's MenuKey and MenuModifier config entries
        /// replace it when they exist. The values are read once here and become the bind's default.
        /// </summary>
        private static void RegisterOpenBind()
        {
            KeyCode key = KeyCode.B;
            KeyCode mod = KeyCode.LeftAlt;
            if (Plugin.Instance != null)
            {
                if (Plugin.Instance.MenuKey != null) key = Plugin.Instance.MenuKey.Value;
                if (Plugin.Instance.MenuModifier != null) mod = Plugin.Instance.MenuModifier.Value;
            }

            PiPhoneApi.RegisterKeybind(new PiPhoneKeybind
            {
                Id = OpenBindId,
                Label = "Open Summit Supply Shop",
                Group = "Summit Supply Shop",
                DefaultKey = key,
                DefaultModifier = mod,
                WithModifier = true,
                Global = true,
                SortOrder = 80,
                OnPressed = OnOpenBind,
            });
            // Only reached if RegisterKeybind returns normally; if it throws, the flag stays
            // false.
            _ownsHotkey = true;
        }

        private static void OnOpenBind()
        {
            // The hotkey goes through ShopMenu.Toggle rather than opening the phone app directly.
            ShopMenu.Toggle();
        }

        private static bool AppInstalled()
        {
            // IsReady short-circuits the check, so IsInstalled is only queried once the API is
            // ready.
            return PiPhoneApi.IsReady && PiPhoneApi.IsInstalled(AppId);
        }

        private static void ToggleApp()
        {
            // Closes the phone only when the shop is the current app, compared case-insensitively.
            // If the phone shows another app, or is closed, the shop is opened instead.
            if (PiPhoneApi.IsOpen && string.Equals(PiPhoneApi.CurrentAppId, AppId, StringComparison.OrdinalIgnoreCase))
                PiPhoneApi.Close();
            else
                PiPhoneApi.OpenApp(AppId);
        }

        private static void LeaveApp()
        {
            if (PiPhoneApi.IsReady)
                PiPhoneApi.GoHome();
        }

        /// <summary>
        /// Each step has its own try, so a failing title, wallpaper or orientation call still lets
        /// the shop UI attach. Nothing happens when the host or its content is null.
        /// </summary>
        private static void OnOpen(IPiPhoneHost host)
        {
            if (host == null || host.Content == null) return;
            try
            {
                host.SetTitle("Summit Supply Shop");
            }
            catch (Exception ex)
            {
                Plugin.LogError("PiPhone SetTitle failed: " + ex);
            }
            try
            {
                host.SetWallpaperPaused(true);
            }
            catch (Exception ex)
            {
                Plugin.LogError("PiPhone SetWallpaperPaused failed: " + ex);
            }
            try
            {
                // Landscape is forced only when the config asks for it. Otherwise the host keeps
                // its current orientation, and host.IsLandscape passes that orientation to
                // AttachToPhone.
                if (Plugin.GetAlwaysOpenLandscape())
                    host.SetLandscape(true);
            }
            catch (Exception ex)
            {
                Plugin.LogError("PiPhone SetLandscape failed: " + ex);
            }
            try
            {
                ShopMenu.AttachToPhone(host.Content, host.IsLandscape);
            }
            catch (Exception ex)
            {
                Plugin.LogError("Phone shop attach failed: " + ex);
            }
        }

        /// <summary>
        /// Returns false when the orientation cannot be read, either because the API is not ready
        /// or because the read threw. In that case landscape is left false.
        /// </summary>
        internal static bool TryGetLandscape(out bool landscape)
        {
            landscape = false;
            try
            {
                if (!PiPhoneApi.IsReady) return false;
                landscape = PiPhoneApi.IsLandscape;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void OnClose()
        {
            ShopMenu.DetachFromPhone();
        }

        private static bool OnBack()
        {
            // The bool from ShopMenu.TryHostedBack is passed straight back to the phone.
            return ShopMenu.TryHostedBack();
        }

        private static void OnOrientation()
        {
            // Reads the orientation from the API at the moment the callback fires.
            ShopMenu.ApplyPhoneOrientation(PiPhoneApi.IsLandscape);
        }

        /// <summary>
        /// Updates the registered app's landscape flag. Turning the setting on while the shop is
        /// the open app rotates the phone at once. Turning it off does not rotate an open app back.
        /// </summary>
        internal static void ApplyLandscapePref(bool always)
        {
            try
            {
                if (!PiPhoneApi.IsReady) return;
                PiPhoneApp app;
                if (PiPhoneApi.TryGetApp(AppId, out app) && app != null)
                    app.Landscape = always;
                if (always && PiPhoneApi.IsOpen && string.Equals(PiPhoneApi.CurrentAppId, AppId, StringComparison.OrdinalIgnoreCase))
                    PiPhoneApi.SetLandscape(true);
            }
            catch
            {
            }
        }

        internal static bool PhoneLoaded()
        {
            return PhonePresent();
        }

        private static void ApplyAppIcon(PiPhoneApp app)
        {
            if (app == null) return;
            // When ShopArt returns no bytes, SetIcon is skipped.
            byte[] iconPng = ShopArt.Bytes("icon.png");
            if (iconPng != null)
                app.SetIcon(iconPng);
        }

        internal static bool UsePhoneAlerts()
        {
            try
            {
                // All three must hold: the plugin is loaded, the API is ready, and the user has
                // installed the app.
                return PhonePresent() && PiPhoneApi.IsReady && AppInstalled();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when phone alerts are unavailable or Notify throws. Example: fromName
        /// null, amount -1 and note " thanks " give "Someone sent you 1 coin - thanks".
        /// </summary>
        internal static bool TryNotifyGift(string fromName, int amount, string note)
        {
            if (!UsePhoneAlerts()) return false;
            try
            {
                string from = string.IsNullOrEmpty(fromName) ? "Someone" : fromName;
                string msg = string.IsNullOrWhiteSpace(note) ? "No Message" : note.Trim();
                // The sign is dropped for display. Math.Abs on int.MinValue throws
                // OverflowException, which the catch turns into a false return.
                string coinWord = Math.Abs(amount) == 1 ? " coin" : " coins";
                string feed = from + " sent you " + Math.Abs(amount) + coinWord + " - " + msg;
                PiPhoneApi.Notify(AppId, "Summit Supply Shop", feed);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError("Phone gift notice failed: " + ex.Message);
                return false;
            }
        }

        internal static bool TryNotifyShopMoney(int amount, string reason)
        {
            // A zero amount posts nothing. Example: amount -5 with reason "spent" gives "5 coins
            // spent", so the reason text must carry the direction.
            if (!UsePhoneAlerts() || amount == 0) return false;
            try
            {
                string coinWord = Math.Abs(amount) == 1 ? " coin" : " coins";
                string extra = string.IsNullOrWhiteSpace(reason) ? string.Empty : " " + reason.Trim();
                string msg = Math.Abs(amount) + coinWord + extra;
                PiPhoneApi.Notify(AppId, "Summit Supply Shop", msg);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError("Phone money notice failed: " + ex.Message);
                return false;
            }
        }

        private static void RegisterShadeChip()
        {
            try
            {
                PiPhoneApi.RegisterShadeButton(new PiPhoneShadeButton
                {
                    Id = "zennolors.Summit_Supply_Shop.shade",
                    Label = "Summit Shop",
                    Glyph = "$",
                    SortOrder = 40,
                    DefaultVisible = true,
                    OnClick = delegate
                    {
                        // The button only opens the app once it is installed; otherwise a click
                        // does nothing.
                        if (AppInstalled()) PiPhoneApi.OpenApp(AppId);
                    },
                });
            }
            catch
            {
            }
        }

        private static void ApplyStoreArt(PiPhoneApp app)
        {
            if (app == null) return;
            // Screenshots are added in this fixed order, and any file with no bytes is skipped.
            AddShot(app, "shot-store-wide.png");
            AddShot(app, "shot-store-tall.png");
            AddShot(app, "shot-wallet.png");
            AddShot(app, "shot-settings.png");
        }

        private static void AddShot(PiPhoneApp app, string file)
        {
            byte[] bytes = ShopArt.Bytes(file);
            if (bytes != null)
                app.AddScreenshot(bytes);
        }

        private static void RegisterAppName()
        {
            try
            {
                PiPhoneLanguage english = new PiPhoneLanguage
                {
                    Code = "en",
                    Name = "English",
                    Strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "app." + AppId, "Summit Supply Shop" },
                    },
                };
                PiPhoneApi.RegisterLanguage(english);
            }
            catch
            {
            }
        }
    }
}
