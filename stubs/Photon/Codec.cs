// Plain stand-in of Photon (PUN 2 / Realtime) for running the plug-in off the game.
// This file: the ExitGames.Client.Photon types the plug-in uses (EventData, SendOptions,
// Hashtable) and the small typed binary codec the loopback relay uses for its frames.
// The codec keeps types exactly (a byte stays a byte, an int[] stays an int[]), as Photon's
// serializer does for the types below; any other type is refused, as Photon refuses it.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>An event as handed to IOnEventCallback.OnEvent.</summary>
    public class EventData
    {
        /// <summary>The event code given to RaiseEvent.</summary>
        public byte Code { get; set; }
        /// <summary>The content given to RaiseEvent, decoded with its types kept.</summary>
        public object CustomData { get; set; }
        /// <summary>The sender's actor number.</summary>
        public int Sender { get; set; }

        public override string ToString() => "EventData(code " + Code + ", sender " + Sender + ")";
    }

    /// <summary>How an event is sent. The loopback relay is TCP, so every event is reliable.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    /// <summary>Photon's property table: a dictionary whose indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object v; return key != null && TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    /// <summary>Typed binary encoding of the values the relay carries.</summary>
    internal static class Codec
    {
        const byte TNull = 0, TFalse = 1, TTrue = 2, TByte = 3, TShort = 4, TUShort = 5, TInt = 6, TLong = 7,
            TFloat = 8, TDouble = 9, TString = 10, TBytes = 11, TInts = 12, TUShorts = 13, TStrings = 14,
            TBools = 15, TFloats = 16, TObjects = 17, TVector3 = 18, TQuaternion = 19, THashtable = 20;

        public static byte[] Encode(object value)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                Write(w, value);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static object Decode(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
                return Read(r);
        }

        /// <summary>A copy made by encoding and decoding, so local delivery sees what a remote one would.</summary>
        public static object Copy(object value) => Decode(Encode(value));

        static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write(TNull); return;
                case bool b: w.Write(b ? TTrue : TFalse); return;
                case byte x: w.Write(TByte); w.Write(x); return;
                case short x: w.Write(TShort); w.Write(x); return;
                case ushort x: w.Write(TUShort); w.Write(x); return;
                case int x: w.Write(TInt); w.Write(x); return;
                case long x: w.Write(TLong); w.Write(x); return;
                case float x: w.Write(TFloat); w.Write(x); return;
                case double x: w.Write(TDouble); w.Write(x); return;
                case string s: w.Write(TString); w.Write(s); return;
                case byte[] a: w.Write(TBytes); w.Write(a.Length); w.Write(a); return;
                case int[] a: w.Write(TInts); w.Write(a.Length); foreach (int x in a) w.Write(x); return;
                case ushort[] a: w.Write(TUShorts); w.Write(a.Length); foreach (ushort x in a) w.Write(x); return;
                case bool[] a: w.Write(TBools); w.Write(a.Length); foreach (bool x in a) w.Write(x); return;
                case float[] a: w.Write(TFloats); w.Write(a.Length); foreach (float x in a) w.Write(x); return;
                case string[] a:
                    w.Write(TStrings); w.Write(a.Length);
                    foreach (string s in a) { w.Write(s != null); if (s != null) w.Write(s); }
                    return;
                case object[] a:
                    if (a.GetType() != typeof(object[]))
                        throw new ArgumentException("Photon stand-in cannot serialize " + a.GetType() + " (use object[] or a typed array it knows)");
                    w.Write(TObjects); w.Write(a.Length); foreach (object x in a) Write(w, x);
                    return;
                case Vector3 p: w.Write(TVector3); w.Write(p.x); w.Write(p.y); w.Write(p.z); return;
                case Quaternion q: w.Write(TQuaternion); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); return;
                case Hashtable h:
                    w.Write(THashtable); w.Write(h.Count);
                    foreach (KeyValuePair<object, object> kv in h) { Write(w, kv.Key); Write(w, kv.Value); }
                    return;
                default:
                    throw new ArgumentException("Photon stand-in cannot serialize type " + v.GetType());
            }
        }

        static object Read(BinaryReader r)
        {
            byte t = r.ReadByte();
            int n;
            switch (t)
            {
                case TNull: return null;
                case TFalse: return false;
                case TTrue: return true;
                case TByte: return r.ReadByte();
                case TShort: return r.ReadInt16();
                case TUShort: return r.ReadUInt16();
                case TInt: return r.ReadInt32();
                case TLong: return r.ReadInt64();
                case TFloat: return r.ReadSingle();
                case TDouble: return r.ReadDouble();
                case TString: return r.ReadString();
                case TBytes: n = r.ReadInt32(); return r.ReadBytes(n);
                case TInts: { n = r.ReadInt32(); var a = new int[n]; for (int i = 0; i < n; i++) a[i] = r.ReadInt32(); return a; }
                case TUShorts: { n = r.ReadInt32(); var a = new ushort[n]; for (int i = 0; i < n; i++) a[i] = r.ReadUInt16(); return a; }
                case TBools: { n = r.ReadInt32(); var a = new bool[n]; for (int i = 0; i < n; i++) a[i] = r.ReadBoolean(); return a; }
                case TFloats: { n = r.ReadInt32(); var a = new float[n]; for (int i = 0; i < n; i++) a[i] = r.ReadSingle(); return a; }
                case TStrings: { n = r.ReadInt32(); var a = new string[n]; for (int i = 0; i < n; i++) a[i] = r.ReadBoolean() ? r.ReadString() : null; return a; }
                case TObjects: { n = r.ReadInt32(); var a = new object[n]; for (int i = 0; i < n; i++) a[i] = Read(r); return a; }
                case TVector3: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case TQuaternion: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case THashtable:
                    {
                        n = r.ReadInt32(); var h = new Hashtable();
                        for (int i = 0; i < n; i++) { object k = Read(r); h[k] = Read(r); }
                        return h;
                    }
                default: throw new InvalidDataException("Photon stand-in: unknown type tag " + t);
            }
        }
    }
}
