/*
 * Plays a short coin jingle through Unity's audio types, which are reached only by reflection and
 * cached in static fields after a successful lookup. Initialize loads the clip once, parsing 8- or
 * 16-bit PCM WAV bytes into floats and building an AudioClip with Create and SetData. Play returns
 * at once while no clip is loaded; otherwise on first use it builds a persistent GameObject with
 * an audio source set up as a non-looping 2D sound. Before each PlayOneShot it recomputes the
 * volume as the plugin setting times the game's master volume.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Summit_Supply_Shop
{
    // Short jingle on coin gains. Reflection avoids a hard
    // UnityEngine.AudioModule reference.
    internal static class CoinSfx
    {
        /// <summary>
        /// The loaded AudioClip, held as object; null means coin sounds are disabled and Play does
        /// nothing.
        /// </summary>
        private static object _clip;
        private static Component _source;
        private static bool _started;
        /// <summary>
        /// The game's master-volume setting object; while it stays null, BindMaster tries again on
        /// every volume update.
        /// </summary>
        private static object _master;
        private static PropertyInfo _masterValue;
        private static Type _clipType;
        private static Type _sourceType;
        private static MethodInfo _playOneShot;
        private static PropertyInfo _volumeProp;
        private static PropertyInfo _playOnAwake;
        private static PropertyInfo _loop;
        private static PropertyInfo _spatial;
        private static PropertyInfo _ignorePause;

        internal static void Initialize()
        {
            // The flag is set before loading, so a failed load is not retried and the clip stays
            // null.
            if (_started) return;
            _started = true;
            // A coin.wav beside the DLL wins over the embedded sample.
            _clip = FromWav(ReadSidecarWav()) ?? FromWav(ShopArt.Bytes("coin.wav"));
            if (_clip == null)
            {
                Plugin.LogInfo("Coin SFX missing; coin sounds disabled.");
                return;
            }
            Plugin.LogInfo("Coin SFX loaded.");
        }

        internal static void Play()
        {
            if (_clip == null) return;
            try
            {
                // The audio source is created on first play, not in Initialize.
                EnsureSource();
                if (_source == null || _playOneShot == null) return;
                ApplyVolume();
                // A volume scale of 1 leaves the loudness to the source volume that ApplyVolume
                // has just set.
                _playOneShot.Invoke(_source, new object[] { _clip, 1f });
            }
            catch (Exception e)
            {
                // Reflection and playback errors are logged here, not thrown, so a sound failure
                // never reaches the caller.
                Plugin.LogError("Coin SFX play failed: " + e.Message);
            }
        }

        private static Type ClipType()
        {
            // A null result is not cached, so the lookup repeats until the type resolves.
            return _clipType ?? (_clipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule"));
        }

        private static Type SourceType()
        {
            return _sourceType ?? (_sourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule"));
        }

        private static void EnsureSource()
        {
            // One source serves the whole process; DontDestroyOnLoad keeps it alive across scene
            // loads.
            if (_source != null) return;
            Type sourceType = SourceType();
            if (sourceType == null) return;
            GameObject go = new GameObject("SSS_CoinSfx");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _source = go.AddComponent(sourceType);
            _playOnAwake = sourceType.GetProperty("playOnAwake");
            _loop = sourceType.GetProperty("loop");
            _spatial = sourceType.GetProperty("spatialBlend");
            _ignorePause = sourceType.GetProperty("ignoreListenerPause");
            _volumeProp = sourceType.GetProperty("volume");
            // Prefer PlayOneShot(AudioClip, float).
            _playOneShot = FindPlayOneShot(sourceType);
            // Each property is optional, and a missing one is skipped rather than failing the
            // setup; ignoreListenerPause lets the jingle sound while the listener is paused.
            if (_playOnAwake != null) _playOnAwake.SetValue(_source, false, null);
            if (_loop != null) _loop.SetValue(_source, false, null);
            if (_spatial != null) _spatial.SetValue(_source, 0f, null); // 2D
            if (_ignorePause != null) _ignorePause.SetValue(_source, true, null);
            ApplyVolume();
        }

        private static MethodInfo FindPlayOneShot(Type sourceType)
        {
            // Overloads are scanned by hand because GetMethod by name alone throws on ambiguous
            // overloads; the one taking a float second parameter is chosen.
            MethodInfo[] all = sourceType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "PlayOneShot") continue;
                ParameterInfo[] parms = all[i].GetParameters();
                if (parms.Length == 2 && parms[1].ParameterType == typeof(float))
                    return all[i];
            }
            // Falls back to the single-clip overload.
            return sourceType.GetMethod("PlayOneShot", new Type[] { ClipType() });
        }

        private static void ApplyVolume()
        {
            if (_source == null || _volumeProp == null) return;
            BindMaster();
            // Example: a setting of 0.8 with master volume 0.5 gives 0.4; a master value of 1.7 is
            // clamped to 1, giving 0.8.
            float vol = Plugin.GetCoinSfxVolume();
            if (_master != null && _masterValue != null)
            {
                try
                {
                    object m = _masterValue.GetValue(_master, null);
                    // A non-float Value or a read error leaves the plugin volume unscaled.
                    if (m is float)
                    {
                        float master = (float)m;
                        vol *= Mathf.Clamp01(master);
                    }
                }
                catch
                {
                }
            }
            _volumeProp.SetValue(_source, vol, null);
        }

        private static void BindMaster()
        {
            // A binding that succeeds is kept; every early return leaves _master null, so calls
            // made before GameHandler exists try again later.
            if (_master != null) return;
            try
            {
                if (GameHandler.Instance == null || GameHandler.Instance.SettingsHandler == null) return;
                Type t = Type.GetType("MasterVolumeSetting, Assembly-CSharp");
                if (t == null) return;
                MethodInfo gs = GameHandler.Instance.SettingsHandler.GetType().GetMethod("GetSetting");
                if (gs == null) return;
                // The setting type is only known at runtime, so GetSetting<MasterVolumeSetting>()
                // is built with MakeGenericMethod.
                _master = gs.MakeGenericMethod(t).Invoke(GameHandler.Instance.SettingsHandler, null);
                if (_master != null) _masterValue = _master.GetType().GetProperty("Value");
            }
            catch
            {
            }
        }

        private static byte[] ReadSidecarWav()
        {
            try
            {
                if (Plugin.Instance == null) return null;
                // The folder holding the plugin DLL.
                string dir = Path.GetDirectoryName(Plugin.Instance.Info.Location);
                if (string.IsNullOrEmpty(dir)) return null;
                string path = Path.Combine(dir, "coin.wav");
                if (!File.Exists(path)) return null;
                return File.ReadAllBytes(path);
            }
            catch
            {
                // Any IO error counts as no sidecar file, so the caller falls back to the embedded
                // bytes.
                return null;
            }
        }

        // Tiny RIFF/WAVE reader for 8/16-bit PCM into AudioClip.Create + SetData.
        private static object FromWav(byte[] bytes)
        {
            // 44 bytes is the canonical WAV header size; anything shorter cannot hold the fmt
            // fields read below.
            if (bytes == null || bytes.Length < 44) return null;
            Type clipType = ClipType();
            if (clipType == null) return null;
            try
            {
                // Fixed offsets of a canonical fmt chunk: channel count at 22, sample rate at 24,
                // bits per sample at 34.
                int channels = BitConverter.ToInt16(bytes, 22);
                int rate = BitConverter.ToInt32(bytes, 24);
                int bits = BitConverter.ToInt16(bytes, 34);
                int dataPos = 44;
                // Scans for the data chunk tag after the 12-byte RIFF header; samples begin 8
                // bytes later, past the tag and size. If no tag is found, the default of 44 is
                // kept.
                for (int p = 12; p + 8 < bytes.Length; p++)
                {
                    if (bytes[p] == 'd' && bytes[p + 1] == 'a'
                        && bytes[p + 2] == 't' && bytes[p + 3] == 'a')
                    {
                        dataPos = p + 8;
                        break;
                    }
                }
                // Rejects a missing channel count, rates under 1000 Hz and bit depths other than 8
                // or 16.
                if (channels < 1 || rate < 1000 || (bits != 16 && bits != 8) || dataPos >= bytes.Length)
                    return null;
                int bps = bits / 8;
                // Counts frames up to the end of the buffer, ignoring the chunk size. Example:
                // 16-bit stereo with 4001 bytes after dataPos gives 4001 / 4 = 1000 frames, and
                // the trailing partial frame is dropped.
                int samples = (bytes.Length - dataPos) / (bps * channels);
                if (samples < 8) return null;
                float[] data = new float[samples * channels];
                int idx = 0;
                for (int i = 0; i < samples; i++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        // Samples are interleaved, so channel c of frame i sits at index i *
                        // channels + c.
                        int o = dataPos + (i * channels + c) * bps;
                        // 16-bit samples are signed and divided by 32768 to fall in [-1, 1); 8-bit
                        // samples are unsigned around 128, so 0 maps to -1, 128 to 0 and 255 to
                        // about 0.992.
                        if (bits == 16)
                            data[idx++] = BitConverter.ToInt16(bytes, o) / 32768f;
                        else
                            data[idx++] = (bytes[o] - 128) / 128f;
                    }
                }
                MethodInfo create = clipType.GetMethod("Create",
                    new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
                if (create == null) return null;
                // AudioClip.Create takes its length in frames per channel; the final false asks
                // for a non-streamed clip.
                object clip = create.Invoke(null, new object[] { "SSS_Coin", samples, channels, rate, false });
                MethodInfo setData = FindSetData(clipType);
                if (clip == null || setData == null) return null;
                setData.Invoke(clip, new object[] { data, 0 });
                return clip;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks SetData(float[], int) by its first parameter type; any other shape returns null,
        /// which makes FromWav reject the clip.
        /// </summary>
        private static MethodInfo FindSetData(Type clipType)
        {
            MethodInfo[] all = clipType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "SetData") continue;
                ParameterInfo[] parms = all[i].GetParameters();
                if (parms.Length == 2 && parms[0].ParameterType == typeof(float[]))
                    return all[i];
            }
            return null;
        }
    }
}
