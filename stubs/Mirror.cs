// Stand-in for the Mirror networking library: the server's statics, the network manager and the
// connections, each connection recording what was sent to it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public class NetworkConnection : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public NetworkConnection() { }
        public NetworkConnection(IntPtr pointer) : base(pointer) { }
        public int connectionId;
        public bool isReady = true;
        /// <summary>Every packet sent to this connection, in order.</summary>
        public readonly List<byte[]> Received = new();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "") { connectionId = networkConnectionId; address = clientAddress; }
        public string address;
    }

    public static class NetworkServer
    {
        public static bool active;
        public static int maxConnections;
        public static int tickRate = 60;
        public static NetworkConnection localConnection;

        /// <summary>
        /// Only sets the two fields; Mirror also starts the transport.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Listen(int maxConns) { maxConnections = maxConns; active = true; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public int maxConnections = 4;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartServer() { singleton = this; OnStartServer(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartHost() { singleton = this; OnStartHost(); }

        public virtual void OnStartServer() { }
        public virtual void OnStartHost() { }
    }

    public class NetworkIdentity : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity = new();
        public bool isLocalPlayer;
        public NetworkConnectionToClient connectionToClient;
        /// <summary>
        /// Records only the writer's bytes; the function name, hash and channel are ignored,
        /// whereas Mirror wraps the payload in an RPC message.
        /// </summary>
        public void SendTargetRPCInternal(NetworkConnection conn, string functionFullName, int functionHashCode, NetworkWriter writer, int channelId) => conn.Received.Add(writer.ToArray());
    }

    public class NetworkWriter
    {
        readonly List<byte> buffer = new();
        public void WriteBytes(byte[] bytes) => buffer.AddRange(bytes);
        public byte[] ToArray() => buffer.ToArray();
    }

    public static class NetworkWriterPool
    {
        public static NetworkWriter Get() => new();
        /// <summary>
        /// Keeps nothing; Mirror's pool recycles returned writers.
        /// </summary>
        public static void Return(NetworkWriter writer) { }
    }
}
