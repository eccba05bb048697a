/*
 * Keeps named copies of the shop listings as .sss files in a Presets folder beside the plugin
 * assembly. Every public entry point first calls EnsureFolder, which resolves and caches the
 * folder in _folder. Names always pass through Sanitize before they become file names. Save hands
 * the path to ShopCatalog.WriteToPath. Load and TryLoadDefault call ShopCatalog.ReadFromPath and
 * then ShopCatalog.FillMissingFromCatalog. The "default" preset is written by SaveDefault, read
 * back by TryLoadDefault, and refused by Delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace Summit_Supply_Shop
{
    internal static class ShopPresetStore
    {
        public const string DefaultName = "default";

        /// <summary>
        /// Null until EnsureFolder resolves it. It is assigned before the directory is created, so
        /// it can hold a path whose folder does not exist yet; the next EnsureFolder call then
        /// tries again.
        /// </summary>
        private static string _folder;

        public static string FolderPath
        {
            get
            {
                EnsureFolder();
                return _folder;
            }
        }

        public static void Initialize()
        {
            EnsureFolder();
        }

        /// <summary>
        /// Returns false with a user-facing message in error when the name sanitizes to empty, the
        /// folder is unavailable, or the write throws. On success error stays null.
        /// </summary>
        public static bool Save(string name, out string error)
        {
            error = null;
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Type a name for this preset first.";
                return false;
            }

            EnsureFolder();
            if (string.IsNullOrEmpty(_folder))
            {
                error = "Could not create the Presets folder next to the plugin.";
                return false;
            }

            try
            {
                // The file name is the sanitized name plus ".sss", so "My Shop" is stored as My
                // Shop.sss.
                string path = Path.Combine(_folder, safe + ".sss");
                ShopCatalog.WriteToPath(path);
                Plugin.LogInfo("Saved shop preset " + safe + " to " + path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to save preset: " + ex.Message;
                Plugin.LogError(error);
                return false;
            }
        }

        public static List<string> ListNames()
        {
            List<string> names = new List<string>();
            EnsureFolder();
            // Callers always get a list, never null; it is empty when the folder cannot be
            // resolved.
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
            {
                return names;
            }

            try
            {
                string[] files = Directory.GetFiles(_folder, "*.sss");
                for (int i = 0; i < files.Length; i++)
                {
                    string n = Path.GetFileNameWithoutExtension(files[i]);
                    if (!string.IsNullOrEmpty(n))
                    {
                        names.Add(n);
                    }
                }

                // The sort ignores case, so "alpha" and "Beta" are listed in that order.
                names.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any names collected before the exception are still returned.
                Plugin.LogError("Failed to list shop presets: " + ex.Message);
            }

            return names;
        }

        public static bool Load(string name, out string error)
        {
            error = null;
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Pick a preset to load.";
                return false;
            }

            EnsureFolder();
            // If the folder was never resolved, the path is just "name.sss", relative to the
            // process's current directory.
            string path = Path.Combine(_folder ?? string.Empty, safe + ".sss");
            if (!File.Exists(path))
            {
                error = "No preset named \"" + safe + "\".";
                return false;
            }

            try
            {
                // A false result from ReadFromPath is reported to the user as an empty preset.
                if (!ShopCatalog.ReadFromPath(path))
                {
                    error = "Preset \"" + safe + "\" is empty.";
                    return false;
                }

                // Runs only after a successful read, the same sequence TryLoadDefault uses.
                ShopCatalog.FillMissingFromCatalog();
                Plugin.LogInfo("Loaded shop preset " + safe);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to load preset: " + ex.Message;
                Plugin.LogError(error);
                return false;
            }
        }

        /// <summary>
        /// Writes the current listing state to default.sss.
        /// </summary>
        public static bool SaveDefault()
        {
            string error;
            return Save(DefaultName, out error);
        }

        /// <summary>
        /// Ignores both the result and the error text. The catch only handles exceptions that
        /// escape Save's own handling.
        /// </summary>
        public static void SaveDefaultQuiet()
        {
            try
            {
                SaveDefault();
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to save default shop preset: " + ex.Message);
            }
        }

        /// <summary>
        /// Overlays default.sss onto the catalog.
        /// </summary>
        public static bool TryLoadDefault()
        {
            // Unlike Load, no message is produced; a missing file, a false read or an exception
            // all return false.
            EnsureFolder();
            string path = Path.Combine(_folder ?? string.Empty, DefaultName + ".sss");
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                if (!ShopCatalog.ReadFromPath(path))
                {
                    return false;
                }

                ShopCatalog.FillMissingFromCatalog();
                Plugin.LogInfo("Loaded last-used shop listings from the default preset.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to load the default shop preset: " + ex.Message);
                return false;
            }
        }

        public static bool IsDefaultName(string name)
        {
            // Both sides are compared after sanitizing and without regard to case, so " Default "
            // matches.
            return string.Equals(Sanitize(name), DefaultName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Delete(string name, out string error)
        {
            error = null;
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Pick a preset to delete.";
                return false;
            }

            // The default preset is protected from deletion; it can only be overwritten through
            // Save.
            if (IsDefaultName(safe))
            {
                error = "The default preset is updated automatically when you close the menu.";
                return false;
            }

            EnsureFolder();
            string path = Path.Combine(_folder ?? string.Empty, safe + ".sss");
            if (!File.Exists(path))
            {
                error = "No preset named \"" + safe + "\".";
                return false;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to delete preset: " + ex.Message;
                Plugin.LogError(error);
                return false;
            }
        }

        /// <summary>
        /// Keeps preset names safe as file names and short enough for the UI.
        /// </summary>
        public static string Sanitize(string name)
        {
            // Null or whitespace becomes empty, which Save, Load and Delete treat as no name
            // given.
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = name.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Control characters below 32 and the platform's invalid file-name characters
                // become '_', so "a/b" turns into "a_b".
                bool bad = chars[i] < 32;
                for (int j = 0; j < invalid.Length; j++)
                {
                    if (chars[i] == invalid[j])
                    {
                        bad = true;
                        break;
                    }
                }

                if (bad)
                {
                    chars[i] = '_';
                }
            }

            // Trimming again and after the cut drops edge spaces, so a 45-character name keeps its
            // first 40 characters, minus any trailing spaces.
            string cleaned = new string(chars).Trim();
            if (cleaned.Length > 40)
            {
                cleaned = cleaned.Substring(0, 40).Trim();
            }

            return cleaned;
        }

        private static void EnsureFolder()
        {
            // Reuses the cached folder while it still exists on disk.
            if (!string.IsNullOrEmpty(_folder) && Directory.Exists(_folder))
            {
                return;
            }

            try
            {
                string assemblyPath = typeof(Plugin).Assembly.Location;
                // Assembly.Location can be empty, for example when the assembly was loaded from
                // bytes. In that case the BepInEx plugins directory is used.
                string pluginDir = string.IsNullOrEmpty(assemblyPath) ? null : Path.GetDirectoryName(assemblyPath);
                if (string.IsNullOrEmpty(pluginDir))
                {
                    pluginDir = Paths.PluginPath;
                }

                _folder = Path.Combine(pluginDir, "Presets");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(_folder);
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to create shop Presets folder: " + ex.Message);
            }
        }
    }
}
