// Plain stand-in of the game's Assembly-CSharp (Zorro.Core parts) for running the plug-in off the game.
// Only what the plug-in calls is declared; behaviour is plain and real (no canned answers).
using System;
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>
    /// An asset with one shared instance. The game loads it from its resources; here the host
    /// creates the asset and sets <see cref="Instance"/> itself. Unset means null.
    /// </summary>
    public abstract class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        public static T Instance { get; set; }
    }
}

namespace Zorro.Core.Serizalization
{
    /// <summary>A value that writes itself to bytes and reads itself back.</summary>
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        void Deserialize(BinaryReader reader);

        /// <summary>The value's bytes, as written by its Serialize.</summary>
        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    value.Serialize(writer);
                    writer.Flush();
                }
                return stream.ToArray();
            }
        }

        /// <summary>A fresh value read by its Deserialize from bytes made by ToManagedArray.</summary>
        static T FromManagedArray<T>(byte[] bytes) where T : IBinarySerializable, new()
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            T value = new T();
            using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
                value.Deserialize(reader);
            return value;
        }
    }
}

namespace Zorro.Core.CLI
{
    /// <summary>Marks a static method as a console command (the plug-in only imports this namespace).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
    }
}
