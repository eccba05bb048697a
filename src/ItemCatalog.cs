/*
 * Builds and serves the shop's list of game item prefabs. TryRefresh reads the game's item
 * database and adds each prefab instance only once across all calls. Each new prefab gets a 16-bit
 * shop id and readable names, then the whole list is re-sorted and its labels recomputed.
 * TryGetPrefab and GetName look an id up in this catalog first and fall back to the game's own
 * lookup. The static list, id map and counter persist between refreshes, so ids already given out
 * are kept and new prefabs only take free ids.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Zorro.Core;

namespace Summit_Supply_Shop
{
    /// <summary>
    /// One shop entry. Id is the shop's own number, which differs from the prefab's itemID when
    /// that was zero or already taken.
    /// </summary>
    internal sealed class CatalogItem
    {
        public ushort Id;
        public string DisplayName;
        public string PrefabName;
        public Item Prefab;
        /// <summary>
        /// Equals the base name, or the base name plus the sanitized prefab name in brackets when
        /// another entry shares it.
        /// </summary>
        public string ListName;
    }

    internal static class ItemCatalog
    {
        /// <summary>
        /// Re-sorted by display name, then prefab name, after every refresh that adds entries.
        /// </summary>
        private static readonly List<CatalogItem> _items = new List<CatalogItem>();
        private static readonly Dictionary<ushort, CatalogItem> _byId = new Dictionary<ushort, CatalogItem>();
        /// <summary>
        /// Instance ids already catalogued, so a later refresh adds only prefabs it has not seen
        /// before.
        /// </summary>
        private static readonly HashSet<int> _seenInstances = new HashSet<int>();
        private static ushort _nextSynthetic = 60000;

        public static bool IsReady { get; private set; }
        public static int Count { get { return _items.Count; } }
        public static IReadOnlyList<CatalogItem> Items { get { return _items; } }

        public static bool TryRefresh()
        {
            ItemDatabase db;
            // Reading the singleton can throw before the database exists; that counts as not ready
            // yet.
            try { db = SingletonAsset<ItemDatabase>.Instance; }
            catch { return false; }
            if (db == null) return false;

            // seen drops an item that appears in both the lookup and the object list within this
            // call.
            var found = new List<Item>();
            var seen = new HashSet<int>();

            if (db.itemLookup != null)
            {
                foreach (var kv in db.itemLookup)
                    Consider(found, seen, kv.Value);
            }

            if (db.Objects != null)
            {
                for (int i = 0; i < db.Objects.Count; i++)
                    Consider(found, seen, db.Objects[i]);
            }

            // A refresh that finds nothing leaves the catalog as it was and reports its previous
            // readiness.
            if (found.Count == 0)
                return IsReady;

            int added = 0;
            for (int i = 0; i < found.Count; i++)
            {
                var item = found[i];
                if (item == null) continue;
                if (!_seenInstances.Add(item.GetInstanceID()))
                    continue;

                string prefabName = SafePrefabName(item);
                // Ids follow discovery order: the first item keeps a contested itemID and later
                // ones move to the hashed or counter range.
                ushort shopId = UniqueId(item.itemID, prefabName);
                var entry = new CatalogItem
                {
                    Id = shopId,
                    Prefab = item,
                    PrefabName = prefabName,
                    DisplayName = SafeDisplayName(item),
                };
                entry.ListName = entry.DisplayName;
                _items.Add(entry);
                if (!_byId.ContainsKey(entry.Id))
                    _byId[entry.Id] = entry;
                added++;
            }

            if (added > 0)
            {
                // Labels depend on which entries share a base name, so they are recomputed only
                // when something was added.
                _items.Sort(CompareForList);
                AssignListNames();
            }

            IsReady = _items.Count > 0;
            return IsReady;
        }

        public static bool TryGetPrefab(ushort id, out Item prefab)
        {
            prefab = null;
            CatalogItem entry;
            if (_byId.TryGetValue(id, out entry) && entry != null && entry.Prefab != null)
            {
                prefab = entry.Prefab;
                return true;
            }

            // Falls back to the game lookup with the same number, which resolves when the shop id
            // kept the item's own itemID.
            return ItemDatabase.TryGetItem(id, out prefab) && prefab != null;
        }

        public static string GetName(ushort id)
        {
            CatalogItem entry;
            if (_byId.TryGetValue(id, out entry) && entry != null)
                return entry.DisplayName;

            Item prefab;
            if (ItemDatabase.TryGetItem(id, out prefab) && prefab != null)
                return SafeDisplayName(prefab);

            return "Unknown item " + id;
        }

        /// <summary>
        /// Tries the item's own itemID if nonzero and free, then the prefab-name hash, then the
        /// next free counter value. Example: itemID 0 goes straight to the hash; if that id is also
        /// taken, the counter hands out 60000, 60001 and so on.
        /// </summary>
        private static ushort UniqueId(ushort itemId, string prefabName)
        {
            if (itemId != 0 && !_byId.ContainsKey(itemId))
                return itemId;

            ushort stable = StableShopId(prefabName);
            if (stable != 0 && !_byId.ContainsKey(stable))
                return stable;

            int spins = 0;
            while (spins < 65000)
            {
                // The ushort counter wraps from 65535 to 0, and zero is never handed out.
                if (_nextSynthetic == 0)
                    _nextSynthetic = 1;
                ushort candidate = _nextSynthetic++;
                if (candidate != 0 && !_byId.ContainsKey(candidate))
                    return candidate;
                spins++;
            }

            return 1;
        }

        /// <summary>
        /// 32-bit FNV-1a over the name's chars. The remainder of dividing by 15000 lies in
        /// -14999..14999, and its absolute value is in 0..14999, so ids land in 50000..64999. The
        /// same name always gives the same id, whatever the load order.
        /// </summary>
        private static ushort StableShopId(string prefabName)
        {
            int hash = unchecked((int)2166136261);
            if (!string.IsNullOrEmpty(prefabName))
            {
                for (int c = 0; c < prefabName.Length; c++)
                {
                    hash ^= prefabName[c];
                    hash *= 16777619;
                }
            }

            int id = 50000 + Math.Abs(hash % 15000);
            if (id <= 0)
                id = 50001;
            return (ushort)id;
        }

        private static void Consider(List<Item> found, HashSet<int> seen, Item item)
        {
            if (item == null || !seen.Add(item.GetInstanceID()))
                return;
            found.Add(item);
        }

        private static int CompareForList(CatalogItem a, CatalogItem b)
        {
            int byName = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            if (byName != 0)
                return byName;
            return string.Compare(a.PrefabName, b.PrefabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts base names case-insensitively over the whole list, then labels. Example: two
        /// Lantern entries with prefabs Lantern_A and Lantern_B become Lantern (Lantern_A) and
        /// Lantern (Lantern_B).
        /// </summary>
        private static void AssignListNames()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                string baseName = BaseName(item);
                int current;
                counts.TryGetValue(baseName, out current);
                counts[baseName] = current + 1;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                string baseName = BaseName(item);
                bool dup = counts[baseName] > 1;
                item.ListName = dup ? baseName + " (" + Sanitize(item.PrefabName) + ")" : baseName;
            }
        }

        /// <summary>
        /// Falls back from display name to prefab name to Item &lt;id&gt;, so a label is never
        /// empty.
        /// </summary>
        private static string BaseName(CatalogItem item)
        {
            string name = Sanitize(item.DisplayName);
            if (string.IsNullOrEmpty(name))
                name = Sanitize(item.PrefabName);
            if (string.IsNullOrEmpty(name))
                name = item.Id != 0 ? "Item " + item.Id : "Unnamed item";
            return name;
        }

        /// <summary>
        /// Line breaks and = [ ] \ " # become spaces and only the ends are trimmed, so "Rope [x]"
        /// becomes "Rope  x".
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool badControl = c == '\r' || c == '\n';
                bool tomlKey = c == '=' || c == '[' || c == ']' || c == '\\' || c == '"' || c == '#';
                if (badControl || tomlKey)
                {
                    sb.Append(' ');
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Prefers the scene object's name with "(Clone)" and anything after it removed, then the
        /// asset name. A null item or a throwing access gives "unknown".
        /// </summary>
        private static string SafePrefabName(Item item)
        {
            try
            {
                if (item != null && item.gameObject != null && !string.IsNullOrEmpty(item.gameObject.name))
                {
                    string n = item.gameObject.name;
                    int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
                    if (clone >= 0) n = n.Substring(0, clone).Trim();
                    return n;
                }
                if (item != null && !string.IsNullOrEmpty(item.name))
                    return item.name;
            }
            catch { }
            return "unknown";
        }

        /// <summary>
        /// Uses GetName() only when UIData has an itemName and the result is non-empty and contains
        /// no NAME_ in any case. Otherwise the raw itemName is prettified, or the prefab name if
        /// there is no itemName.
        /// </summary>
        private static string SafeDisplayName(Item item)
        {
            try
            {
                if (item?.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName))
                {
                    try
                    {
                        string n = item.GetName();
                        if (!string.IsNullOrEmpty(n) && n.IndexOf("NAME_", StringComparison.OrdinalIgnoreCase) < 0)
                            return n;
                    }
                    catch { }
                    return Prettify(item.UIData.itemName);
                }
            }
            catch { }
            return Prettify(SafePrefabName(item));
        }

        /// <summary>
        /// Underscores and hyphens become spaces, and a space goes before an uppercase letter that
        /// follows a non-uppercase one. So FirstAidKit gives First Aid Kit, while an uppercase run
        /// like ABC stays together. Null or empty gives Unknown.
        /// </summary>
        private static string Prettify(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown";
            var sb = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_' || c == '-')
                {
                    sb.Append(' ');
                    continue;
                }
                // The space test reads the output, so "_X" or "-X" gives one space, not two.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) && sb[sb.Length - 1] != ' ')
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
