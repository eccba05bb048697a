// Plain stand-in of the Crispberry PiPhone mod for running the plug-in off the game: the app,
// host, keybind, shade button and language types, with only the members the plug-in uses plus the
// notices for the example host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Crispberry_PiPhone
{
    /// <summary>What an open app gets from the phone: its content area and a few phone controls.</summary>
    public interface IPiPhoneHost
    {
        /// <summary>Stretched over the phone screen; the app builds its UI under it.</summary>
        RectTransform Content { get; }
        bool IsLandscape { get; }
        void SetTitle(string title);
        void SetWallpaperPaused(bool paused);
        void SetLandscape(bool landscape);
    }

    /// <summary>An app the phone can list in its store, install, show on home and open.</summary>
    public class PiPhoneApp
    {
        private readonly List<byte[]> _screenshots = new List<byte[]>();
        private byte[] _iconPng;

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string IconGlyph { get; set; }
        public Color IconBackground { get; set; } = Color.white;
        public Color IconForeground { get; set; } = Color.black;
        /// <summary>Opens in landscape when true, portrait otherwise.</summary>
        public bool Landscape { get; set; }
        public bool Immersive { get; set; }
        /// <summary>Hides the phone wallpaper while the app is open.</summary>
        public bool CoversWallpaper { get; set; }
        /// <summary>False: the phone blocks game input while the app is open (see PiPhoneApi.BlocksGameInput).</summary>
        public bool AllowPlayThrough { get; set; }
        public bool ApplyPhoneFonts { get; set; }
        /// <summary>Installed without a visit to the store.</summary>
        public bool Preinstalled { get; set; }
        public bool ListedInStore { get; set; } = true;
        public bool ShowOnHome { get; set; } = true;
        public int SortOrder { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public bool PostsNotices { get; set; }

        public Action<IPiPhoneHost> OnOpen { get; set; }
        public Action OnClose { get; set; }
        /// <summary>Return true when the app handled Back itself; false sends the phone home.</summary>
        public Func<bool> OnBack { get; set; }
        public Action OnOrientation { get; set; }

        public void SetIcon(byte[] png)
        {
            if (png == null) throw new ArgumentNullException(nameof(png));
            _iconPng = (byte[])png.Clone();
        }

        public void AddScreenshot(byte[] png)
        {
            if (png == null) throw new ArgumentNullException(nameof(png));
            _screenshots.Add((byte[])png.Clone());
        }
    }

    /// <summary>A key the phone watches every frame; OnPressed runs when it goes down with its modifier.</summary>
    public class PiPhoneKeybind
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Group { get; set; }
        public KeyCode DefaultKey { get; set; }
        /// <summary>Held with DefaultKey when WithModifier; None means the key alone.</summary>
        public KeyCode DefaultModifier { get; set; }
        public bool WithModifier { get; set; }
        /// <summary>True: works while the phone is hidden too. False: only while the phone is shown.</summary>
        public bool Global { get; set; }
        public int SortOrder { get; set; }
        public Action OnPressed { get; set; }
    }

    /// <summary>A button in the phone's pull-down shade.</summary>
    public class PiPhoneShadeButton
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Glyph { get; set; }
        public int SortOrder { get; set; }
        /// <summary>Only visible buttons are listed in PiPhoneApi.ShadeButtons and can be pressed.</summary>
        public bool DefaultVisible { get; set; } = true;
        public Action OnClick { get; set; }
    }

    /// <summary>Strings for one phone language; registering a known Code merges the strings in.</summary>
    public class PiPhoneLanguage
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A store category from RegisterCategory.</summary>
    internal class PiPhoneCategory
    {
        internal string Id;
        internal string Name;
        internal int SortOrder;
    }

    /// <summary>Read-out: one notice from Notify.</summary>
    public class PiPhoneNotice
    {
        public string AppId { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public override string ToString() { return "[" + AppId + "] " + Title + ": " + Message; }
    }
}
