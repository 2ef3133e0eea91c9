// Stand-in for Unity's UNET networking (server state, message writer and reader, networked behaviours): only what this plug-in calls, in plain form.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>One player hosting: the server is active.</summary>
    public static class NetworkServer
    {
        public static bool active { get; internal set; } = true;
    }

    /// <summary>Appends values in UNET's little-endian layout; strings are a 16-bit byte count and UTF-8.</summary>
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write((byte)(value ? 1 : 0));
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(string value)
        {
            var bytes = value == null ? new byte[0] : Encoding.UTF8.GetBytes(value);
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter Write(string) too long: " + bytes.Length);
            writer.Write((ushort)bytes.Length); writer.Write(bytes);
        }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false)); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        T Read<T>(Func<T> read)
        {
            try { return read(); }
            catch (EndOfStreamException) { throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer"); }
        }
        public byte ReadByte() => Read(reader.ReadByte);
        public bool ReadBoolean() => ReadByte() != 0;
        public int ReadInt32() => Read(reader.ReadInt32);
        public float ReadSingle() => Read(reader.ReadSingle);
        public string ReadString()
        {
            int count = Read(reader.ReadUInt16);
            var bytes = Read(() => reader.ReadBytes(count));
            if (bytes.Length < count) throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer");
            return Encoding.UTF8.GetString(bytes);
        }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A networked behaviour's roles, which the game stand-in sets; a fresh one is on the (active) server and the host's client.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        [field: NonSerialized] public bool isServer { get; internal set; } = true;
        [field: NonSerialized] public bool isClient { get; internal set; } = true;
        [field: NonSerialized] public bool hasAuthority { get; internal set; } = true;
        [field: NonSerialized] public bool isLocalPlayer { get; internal set; }
        [field: NonSerialized] public NetworkInstanceId netId { get; internal set; }
    }
}
