using System.IO;
using UnityEngine;

namespace Summit_Supply_Shop
{
    /// <summary>
    /// The plug-in's own art and sound, embedded in the DLL under their file names.
    /// </summary>
    internal static class ShopArt
    {
        /// <summary>The embedded file's bytes, or null when there is none.</summary>
        internal static byte[] Bytes(string file)
        {
            using (Stream stream = typeof(ShopArt).Assembly.GetManifestResourceStream(file))
            {
                if (stream == null) return null;
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>The embedded image as a sprite, or null when it is missing or does not decode.</summary>
        internal static Sprite Sprite(string file)
        {
            byte[] bytes = Bytes(file);
            if (bytes == null) return null;
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(bytes)) return null;
            tex.name = "SSS_" + file;
            return UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
