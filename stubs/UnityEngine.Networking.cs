// Stand-in for Unity's UNET networking (server state, message writer and reader, networked behaviours): only what this plug-in calls, in plain form.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>One player hosting: the server is active.</summary>
    public static class NetworkServer
    {
        public static bool active { get; internal set; } = true;
    }

    /// <summary>Appends values in UNET's little-endian layout.</summary>
    public class NetworkWriter
    {
        readonly BinaryWriter writer;
        public void Write(byte value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        T Read<T>(Func<T> read)
        {
            try { return read(); }
            catch (EndOfStreamException) { throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer"); }
        }
        public byte ReadByte() => Read(reader.ReadByte);
        public int ReadInt32() => Read(reader.ReadInt32);
        public float ReadSingle() => Read(reader.ReadSingle);
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }

    /// <summary>A networked behaviour's role, which the game stand-in sets: whether it is the local player's.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        [field: NonSerialized] public bool isLocalPlayer { get; internal set; }
    }
}
