/*
 * Holds the shop's listings, each an item ID with a price and a name, and keeps them either in a
 * text file or, on a client, as whatever list the host last sent. The listings load from the file
 * on first use. Add, Remove and SetPrice update the ID map and the ordered list together, raise
 * Changed and schedule a save. Tick performs that save once 0.35 s have passed since the latest
 * edit. Removed IDs are remembered as skipped so that catalog seeding does not bring them back.
 * ReplaceFromNetwork switches to remote mode, where loading and saving stop, and Pack turns the
 * list into parallel arrays for sending.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Summit_Supply_Shop
{
    // Which catalog items the shop sells, keyed by numeric item ID so two items
    // with the same display name stay separate. Saved to a plain UTF-8 text file.
    internal sealed class ShopListing
    {
        /// <summary>
        /// The key; never 0, since Add refuses it.
        /// </summary>
        public ushort Id;
        /// <summary>
        /// Never negative: Add and SetPrice clamp it at 0.
        /// </summary>
        public int Price;
        /// <summary>
        /// The name as listed and saved, which may differ from the catalog's current name.
        /// </summary>
        public string Name;
    }

    internal static class ShopCatalog
    {
        /// <summary>
        /// ById and Listings always hold the same listing objects: the map serves lookup by ID, and
        /// the list gives display and file order, the order in which IDs were first added.
        /// </summary>
        private static readonly Dictionary<ushort, ShopListing> ById = new Dictionary<ushort, ShopListing>();
        private static readonly List<ShopListing> Listings = new List<ShopListing>();
        /// <summary>
        /// IDs removed on purpose; FillMissingFromCatalog passes over them, and Add takes an ID off
        /// this set again.
        /// </summary>
        private static readonly HashSet<ushort> Skipped = new HashSet<ushort>();

        /// <summary>
        /// Keys are names already passed through Fold, so every lookup folds first.
        /// </summary>
        private static readonly Dictionary<string, int> DefaultPrices = CreateDefaults();

        /// <summary>
        /// Set before loading, so the EnsureLoaded calls inside Add return at once instead of
        /// loading again.
        /// </summary>
        private static bool _loaded;

        /// <summary>Client copy replaced by the host's list; never saved locally.</summary>
        private static bool _remote;

        /// <summary>
        /// Unscaled time at which the pending save runs; -1 means no save is pending.
        /// </summary>
        private static float _saveAt = -1f;

        /// <summary>
        /// Raised after listings change; bulk operations add quietly and raise it once at the end
        /// instead of once per item.
        /// </summary>
        public static event Action Changed;

        public static IReadOnlyList<ShopListing> Items
        {
            get { EnsureLoaded(); return Listings; }
        }

        public static bool Contains(ushort id)
        {
            EnsureLoaded();
            return ById.ContainsKey(id);
        }

        public static string FilePath
        {
            get
            {
                // A config path ending in BepInEx/config gives BepInEx/SummitSupplyShop/shop.sss;
                // the BepInEx root is used when the config path has no parent.
                return Path.Combine(Path.GetDirectoryName(Paths.ConfigPath) ?? Paths.BepInExRootPath, "SummitSupplyShop", "shop.sss");
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded)
                return;
            // Remote mode never reads the local file, so a client's list is only what the host
            // sent.
            _loaded = true;
            if (!_remote)
                LoadFromPath(FilePath);
        }

        public static void Tick()
        {
            // Must be called regularly; a save runs once unscaled time reaches the mark, and never
            // on a client. Each edit moves the mark, so edits at 10.0 s and 10.2 s lead to one
            // save at 10.55 s.
            if (_remote || _saveAt < 0f || Time.unscaledTime < _saveAt)
                return;
            _saveAt = -1f;
            SaveNow();
        }

        /// <summary>Lists every catalog item not listed yet and not removed on purpose.</summary>
        public static void SeedFromCatalog()
        {
            EnsureLoaded();
            FillMissingFromCatalog();
        }

        /// <summary>Add any catalog item not in the shop yet and not deliberately removed.</summary>
        public static void FillMissingFromCatalog()
        {
            EnsureLoaded();
            // Before the catalog is ready nothing is added, so this must run again once it is.
            if (!ItemCatalog.IsReady)
                return;
            bool changed = false;
            var catalog = ItemCatalog.Items;
            for (int i = 0; i < catalog.Count; i++)
            {
                var item = catalog[i];
                if (item == null || ById.ContainsKey(item.Id) || Skipped.Contains(item.Id))
                    continue;
                // Added quietly, so many new items cause one save and one Changed, not one per
                // item.
                Add(item.Id, DefaultPriceFor(item), item.DisplayName, false);
                changed = true;
            }
            if (changed)
            {
                ScheduleSave();
                if (Changed != null)
                    Changed();
            }
        }

        public static bool TryGet(ushort id, out ShopListing listing)
        {
            EnsureLoaded();
            return ById.TryGetValue(id, out listing);
        }

        public static bool Add(ushort id, int price, string name, bool notify = true)
        {
            EnsureLoaded();
            if (id == 0)
                return false;
            price = Mathf.Max(0, price);
            // Listing an ID again clears its skipped mark, so it survives the next catalog fill.
            Skipped.Remove(id);
            ShopListing found;
            // An existing listing keeps its place; its price changes, and its name only when a
            // non-empty one is given.
            if (ById.TryGetValue(id, out found))
            {
                found.Price = price;
                if (!string.IsNullOrEmpty(name))
                    found.Name = name;
            }
            else
            {
                // A new listing without a name takes the catalog's name for the ID.
                var listing = new ShopListing { Id = id, Price = price, Name = string.IsNullOrEmpty(name) ? ItemCatalog.GetName(id) : name };
                ById[id] = listing;
                Listings.Add(listing);
            }

            if (notify)
            {
                ScheduleSave();
                if (Changed != null)
                    Changed();
            }

            return true;
        }

        public static bool Remove(ushort id)
        {
            EnsureLoaded();
            ShopListing found;
            if (!ById.TryGetValue(id, out found))
                return false;
            ById.Remove(id);
            Listings.Remove(found);
            // Remembered as skipped, so catalog seeding will not add it back, and the file keeps a
            // SKIP line for it.
            Skipped.Add(id);
            ScheduleSave();
            if (Changed != null)
                Changed();
            return true;
        }

        public static bool SetPrice(ushort id, int price)
        {
            EnsureLoaded();
            ShopListing found;
            if (!ById.TryGetValue(id, out found))
                return false;
            // Changes only an existing listing, clamped as in Add, so -5 becomes 0.
            found.Price = Mathf.Max(0, price);
            ScheduleSave();
            if (Changed != null)
                Changed();
            return true;
        }

        public static void ReplaceFromNetwork(int[] ids, int[] prices, string[] names)
        {
            // From here on the list is remote: EnsureLoaded no longer reads the file and
            // ScheduleSave, Tick and SaveNow do nothing, so the host's list never overwrites the
            // local file.
            _remote = true;
            _loaded = true;
            ById.Clear();
            Listings.Clear();
            Skipped.Clear();
            // A null ID array empties the shop and still notifies listeners.
            if (ids == null)
            {
                if (Changed != null)
                    Changed();
                return;
            }

            for (int i = 0; i < ids.Length; i++)
            {
                ushort id = (ushort)ids[i];
                // Shorter price or name arrays are accepted: a missing price is 0, and a missing
                // name comes from the catalog.
                int price = prices != null && i < prices.Length ? prices[i] : 0;
                string name = names != null && i < names.Length ? names[i] : ItemCatalog.GetName(id);
                // Add's own rules still apply: an ID of 0 is dropped, and a repeated ID updates
                // the earlier listing.
                Add(id, price, name, false);
            }

            if (Changed != null)
                Changed();
        }

        /// <summary>
        /// Three arrays of equal length in listing order; a null name goes out as empty text.
        /// </summary>
        public static void Pack(out int[] ids, out int[] prices, out string[] names)
        {
            EnsureLoaded();
            int n = Listings.Count;
            ids = new int[n];
            prices = new int[n];
            names = new string[n];
            for (int i = 0; i < n; i++)
            {
                ids[i] = Listings[i].Id;
                prices[i] = Listings[i].Price;
                names[i] = Listings[i].Name ?? string.Empty;
            }
        }

        public static int DefaultPriceFor(CatalogItem item)
        {
            // Null items and names missing from the table cost 10. The display name is tried
            // before the prefab name: "Energy Bar" folds to "energybar" and costs 4.
            if (item == null)
                return 10;
            int price;
            if (DefaultPrices.TryGetValue(Fold(item.DisplayName), out price))
                return price;
            if (DefaultPrices.TryGetValue(Fold(item.PrefabName), out price))
                return price;
            return 10;
        }

        public static void WriteToPath(string path)
        {
            EnsureLoaded();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var sb = new StringBuilder(256 + Listings.Count * 32 + Skipped.Count * 12);
            // A header line, which LoadFromPath skips, then one ITEM line per listing and one SKIP
            // line per removed ID; a '|' in a name becomes '/' so the name stays the third field
            // when read back.
            sb.AppendLine("SSS1");
            for (int i = 0; i < Listings.Count; i++)
            {
                var listing = Listings[i];
                sb.Append("ITEM ").Append(listing.Id.ToString(CultureInfo.InvariantCulture))
                    .Append('|').Append(listing.Price.ToString(CultureInfo.InvariantCulture))
                    .Append('|').Append((listing.Name ?? string.Empty).Replace("|", "/"))
                    .Append('\n');
            }
            foreach (ushort id in Skipped)
                sb.Append("SKIP ").Append(id.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The text is written to a temporary file first and then swapped in; the backup that
            // File.Replace leaves is deleted afterwards, and a failure to delete it is ignored.
            string temp = path + ".tmp";
            File.WriteAllText(temp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak");
            else
                File.Move(temp, path);
            try { File.Delete(path + ".bak"); } catch { }
        }

        public static bool ReadFromPath(string path)
        {
            // A missing file leaves the current listings untouched and returns false.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;
            ById.Clear();
            Listings.Clear();
            Skipped.Clear();
            // Marked as loaded, so EnsureLoaded does not load FilePath on top of this file during
            // the Add calls.
            _loaded = true;
            LoadFromPath(path);
            // The store and the players' copies follow the listings just read.
            if (Changed != null)
                Changed();
            // True when the file held any listing or skipped ID; no save is scheduled here.
            return Listings.Count > 0 || Skipped.Count > 0;
        }

        public static void SaveNow()
        {
            if (_remote)
                return;
            try
            {
                WriteToPath(FilePath);
                // The default preset is written along with the shop file; a failure in either is
                // logged, not thrown, so Tick's caller keeps running.
                ShopPresetStore.SaveDefaultQuiet();
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to save shop: " + ex.Message);
            }
        }

        private static void ScheduleSave()
        {
            if (_remote)
                return;
            // Unscaled time keeps saves running while the game is paused or slowed; each call
            // pushes the save back to 0.35 s after the latest edit.
            _saveAt = Time.unscaledTime + 0.35f;
        }

        private static void LoadFromPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Skips the header and blank lines; lines of any other kind fall through both
                    // branches and are ignored as well.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("SSS", StringComparison.Ordinal))
                        continue;
                    if (line.StartsWith("SKIP ", StringComparison.Ordinal))
                    {
                        ushort id;
                        if (ushort.TryParse(line.Substring(5).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                            Skipped.Add(id);
                    }
                    else if (line.StartsWith("ITEM ", StringComparison.Ordinal))
                    {
                        // Splits into at most three fields, so the name keeps everything after the
                        // second '|'.
                        string[] p = line.Substring(5).Split(new[] { '|' }, 3);
                        ushort id;
                        int price;
                        if (p.Length >= 2 && ushort.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        {
                            // An unparsable price leaves 0, since TryParse sets it to 0 on
                            // failure; an unparsable ID drops the whole line.
                            int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out price);
                            string name = p.Length > 2 ? p[2] : ItemCatalog.GetName(id);
                            // Added quietly, so loading neither schedules a save nor raises
                            // Changed; a repeated ID updates the first listing.
                            Add(id, price, name, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error stops the reading, but the lines added so far stay.
                Plugin.LogError("Failed to load shop: " + ex.Message);
            }
        }

        // Lowercases a name and drops spaces, hyphens, and the apostrophe in "Maya's Egg".
        private static string Fold(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Only letters and digits survive: "First-Aid Kit" folds to "firstaidkit".
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static Dictionary<string, int> CreateDefaults()
        {
            // Keys are stored folded, so an ordinal comparer is enough; singular, plural and
            // alternative names map to the same price.
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            d["bandage"] = 5;
            d["bandages"] = 5;
            d["medkit"] = 10;
            d["firstaidkit"] = 10;
            d["antidote"] = 8;
            d["cureall"] = 20;
            d["energybar"] = 4;
            d["granola"] = 4;
            d["trailmix"] = 5;
            d["sportsdrink"] = 6;
            d["lollipop"] = 3;
            d["scoutcookies"] = 6;
            d["rope"] = 12;
            d["ropespool"] = 12;
            d["spooler"] = 12;
            d["piton"] = 8;
            d["chainlauncher"] = 25;
            d["rescuehook"] = 18;
            d["backpack"] = 30;
            d["lantern"] = 10;
            d["torch"] = 6;
            d["flare"] = 4;
            d["compass"] = 8;
            d["binoculars"] = 8;
            d["balloon"] = 7;
            d["parasol"] = 12;
            d["bugle"] = 15;
            d["cactus"] = 6;
            d["coconut"] = 3;
            d["honeycomb"] = 5;
            d["egg"] = 4;
            d["marshmallow"] = 3;
            d["cookedmarshmallow"] = 4;
            d["beehive"] = 8;
            d["scorpion"] = 6;
            d["tick"] = 6;
            d["pandorasbox"] = 20;
            d["ancientidol"] = 25;
            d["piratecompass"] = 15;
            d["warpcompass"] = 18;
            d["magicbean"] = 12;
            d["cureallpotion"] = 20;
            d["heatpack"] = 6;
            d["snowball"] = 2;
            d["airplanefood"] = 6;
            d["airlinefood"] = 6;
            return d;
        }
    }
}
