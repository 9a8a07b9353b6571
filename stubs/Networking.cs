// Stand-in for UnityEngine.Networking (UNet): this process is the host, so the server is always active.
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Always true in this stub, unlike UNet, where it is true only while a server is running.
        /// </summary>
        public static bool active => true;
        /// <summary>
        /// Destroys only locally, whereas UNet's version also destroys the object on every client.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public struct NetworkInstanceId
    {
        public readonly uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n == this;
        public override int GetHashCode() => (int)Value;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        static uint lastId;
        static readonly ConditionalWeakTable<NetworkBehaviour, object> ids = new ConditionalWeakTable<NetworkBehaviour, object>();
        // Given out when first asked for, one per object.
        public NetworkInstanceId netId => new NetworkInstanceId((uint)ids.GetValue(this, _ => ++lastId));
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public int ReadInt32() => reader.ReadInt32();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }
}
