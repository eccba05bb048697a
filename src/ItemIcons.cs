/*
 * Turns an item's UI icon texture into a sprite with a centred pivot at 100 pixels per unit,
 * finding the prefab through ItemCatalog.TryGetPrefab and caching the sprite by id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Summit_Supply_Shop
{
    /// <summary>Item UI icons for the store cards (cached per item id).</summary>
    internal static class ItemIcons
    {
        private static readonly Dictionary<ushort, Sprite> Cache = new Dictionary<ushort, Sprite>();

        public static Sprite Get(ushort id)
        {
            Sprite cached;
            // Only built sprites are cached, so a missing prefab or icon, or an exception, returns
            // null and is retried on the next call.
            if (Cache.TryGetValue(id, out cached) && cached != null)
                return cached;

            try
            {
                Item item;
                if (!ItemCatalog.TryGetPrefab(id, out item) || item?.UIData == null)
                    return null;
                Texture2D tex = item.UIData.GetIcon();
                if (tex == null)
                    return null;
                Sprite spr = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                spr.name = "SSS_Icon_" + id;
                Cache[id] = spr;
                return spr;
            }
            catch
            {
                return null;
            }
        }
    }
}
