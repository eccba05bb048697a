// Plain stand-in of Unity's Texture, Texture2D, Sprite and ImageConversion for building and
// running the plug-in off the game. No pixels are kept: LoadImage reads only the PNG/JPEG
// header to get the image size.
using System;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum SpriteMeshType { FullRect = 0, Tight = 1 }

public class Texture : Object {
    internal int m_Width, m_Height;
    public virtual int width { get => m_Width; set => m_Width = value; }
    public virtual int height { get => m_Height; set => m_Height = value; }
}

public sealed class Texture2D : Texture {
    static Texture2D s_White;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_Width = width; m_Height = height; format = textureFormat; }
    public TextureFormat format { get; private set; }
    // A 4x4 white texture (recreated after Engine.Reset).
    public static Texture2D whiteTexture => s_White ? s_White : (s_White = new Texture2D(4, 4) { name = "UnityWhite" });
}

public static class ImageConversion {
    // Reads the size from a PNG (IHDR) or JPEG (SOFn) header; false for anything else.
    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
        if (tex == null) throw new NullReferenceException("tex");
        // On unreadable data the texture keeps its size and format, unlike Unity, which returns
        // false but also replaces the texture with a small placeholder image; on success Unity
        // also changes the format to suit the decoded image, which this stub never does.
        if (data == null || !TryReadSize(data, out int w, out int h)) return false;
        tex.m_Width = w; tex.m_Height = h;
        return true;
    }

    internal static bool TryReadSize(byte[] d, out int w, out int h) {
        w = h = 0;
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        if (d.Length >= 24 && d.AsSpan(0, 8).SequenceEqual(png) && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R') {
            w = BE32(d, 16); h = BE32(d, 20);
            return w > 0 && h > 0;
        }
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8) {
            int i = 2;
            while (i + 4 <= d.Length) {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int len = (d[i + 2] << 8) | d[i + 3];
                if (len < 2) return false;
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof) {
                    if (i + 9 > d.Length) return false;
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
        }
        return false;
    }
    static int BE32(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
}

public sealed class Sprite : Object {
    Sprite() { }
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    // Pivot in pixels, as in Unity.
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
    /// <summary>
    /// extrude and meshType are ignored because no mesh is built, unlike Unity, which uses them to
    /// shape the sprite's mesh.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) {
        if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
        if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) {
            Debug.LogError("Could not create sprite " + rect + " from a " + texture.width + "x" + texture.height + " texture.");
            return null;
        }
        if (pixelsPerUnit <= 0) { Debug.LogError("Sprite.Create: pixelsPerUnit must be positive"); return null; }
        return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
    }
}
