// Stand-in for the game's MLAPI networking: a host and its clients are game processes on this
// machine joined over loopback TCP. Connections go through connection approval, named messages
// cross as bytes, and the host's game start reaches its clients.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppSystem.Collections.Generic;

namespace MLAPI
{
    public class NetworkedBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsServer => NetworkingManager.Singleton != null && NetworkingManager.Singleton.IsServer;
        /// <summary>FNV-1a, 64 bits, of the name.</summary>
        public static ulong HashMethodName(string name)
        {
            ulong hash = 14695981039346656037;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name)) { hash ^= b; hash *= 1099511628211; }
            return hash;
        }
    }

    public sealed class NetworkedClient : Il2CppSystem.Object { public ulong ClientId { get; set; } }
    public sealed class PendingClient : Il2CppSystem.Object { public ulong ClientId { get; set; } }
    public sealed class NetworkConfig : Il2CppSystem.Object { public Transports.Transport NetworkTransport { get; set; } = new Transports.UNET.UnetTransport(); }

    public sealed class NetworkingManager : UnityEngine.MonoBehaviour
    {
        public delegate void ConnectionApprovedDelegate(bool createPlayerObject, Il2CppSystem.Nullable<ulong> playerPrefabHash, bool approved,
            Il2CppSystem.Nullable<UnityEngine.Vector3> position, Il2CppSystem.Nullable<UnityEngine.Quaternion> rotation);
        enum Kind : byte { Request = 1, Approved, Refused, Named, Start }
        public static NetworkingManager? Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public ulong ServerClientId => NetworkConfig.NetworkTransport.ServerClientId;
        public NetworkConfig NetworkConfig { get; } = new();
        public Dictionary<ulong, NetworkedClient> ConnectedClients { get; } = new();
        public List<NetworkedClient> ConnectedClientsList { get; } = new();
        public Dictionary<ulong, PendingClient> PendingClients { get; } = new();
        /// <summary>Raised on a client when the host's game starts; raised with the reason when the client is dropped.</summary>
        public static event Action? GameStarted;
        public static event Action<string>? Disconnected;
        readonly ConcurrentQueue<(ulong Peer, Kind Kind, byte[] Data)> inbox = new();
        readonly ConcurrentDictionary<ulong, NetworkStream> peers = new();
        TcpListener? listener;
        ulong nextClient = 1;

        /// <summary>Hosts on this machine; with no port, a solo host that nobody can join.</summary>
        public static NetworkingManager StartHost(int? port)
        {
            // This stub's StartHost is static, builds a new manager and listens on loopback TCP,
            // unlike MLAPI, whose StartHost is an instance method that starts the configured
            // transport.
            var net = Create(); net.IsServer = true; net.LocalClientId = net.ServerClientId;
            net.AddClient(net.LocalClientId);
            if (port is int p)
            {
                net.listener = new TcpListener(IPAddress.Loopback, p); net.listener.Start();
                new Thread(() => { try { while (true) { var c = net.listener.AcceptTcpClient(); ulong id = Interlocked.Increment(ref net.nextClient) - 1; net.Listen(id, c); } } catch (Exception) { } }) { IsBackground = true }.Start();
            }
            return net;
        }
        public static NetworkingManager StartClient(int port)
        {
            var net = Create();
            var client = new TcpClient(); client.Connect(IPAddress.Loopback, port);
            net.Listen(net.ServerClientId, client);
            net.Write(net.ServerClientId, Kind.Request, Array.Empty<byte>());
            return net;
        }
        static NetworkingManager Create()
        {
            Singleton?.Shutdown();
            var go = new UnityEngine.GameObject("NetworkingManager");
            return Singleton = go.AddComponent<NetworkingManager>();
        }
        public void Shutdown()
        {
            listener?.Stop();
            foreach (var s in peers.Values) s.Close();
            peers.Clear();
            if (Singleton == this) Singleton = null;
            Destroy(gameObject);
        }
        void Listen(ulong peer, TcpClient client)
        {
            var stream = client.GetStream(); peers[peer] = stream;
            if (IsServer) inbox.Enqueue((peer, 0, Array.Empty<byte>()));
            new Thread(() =>
            {
                try
                {
                    var reader = new BinaryReader(stream);
                    while (true) { var kind = (Kind)reader.ReadByte(); var data = reader.ReadBytes(reader.ReadInt32()); inbox.Enqueue((peer, kind, data)); }
                }
                catch (Exception) { inbox.Enqueue((peer, Kind.Refused, Array.Empty<byte>())); }
            }) { IsBackground = true }.Start();
        }
        void Write(ulong peer, Kind kind, byte[] data)
        {
            if (!peers.TryGetValue(peer, out var stream)) return;
            var frame = new byte[5 + data.Length]; frame[0] = (byte)kind; BitConverter.TryWriteBytes(frame.AsSpan(1), data.Length); data.CopyTo(frame, 5);
            try { lock (stream) stream.Write(frame); } catch (IOException) { }
        }
        void AddClient(ulong id) { var c = new NetworkedClient { ClientId = id }; ConnectedClients.Add(id, c); ConnectedClientsList.Add(c); }
        void Drop(ulong id)
        {
            PendingClients.Remove(id);
            if (ConnectedClients.TryGetValue(id, out var c)) { ConnectedClients.Remove(id); ConnectedClientsList.Remove(c); }
            if (peers.TryRemove(id, out var s)) s.Close();
        }

        /// <summary>The frame's share of the network: what arrived is handed on.</summary>
        public void Update()
        {
            while (inbox.TryDequeue(out var m))
            {
                switch (m.Kind)
                {
                    case 0: PendingClients.Add(m.Peer, new PendingClient { ClientId = m.Peer }); break;
                    case Kind.Request:
                        ulong id = m.Peer;
                        InvokeConnectionApproval(m.Data, id, (_, _, approved, _, _) =>
                        {
                            PendingClients.Remove(id);
                            if (!approved) { Write(id, Kind.Refused, Array.Empty<byte>()); Drop(id); return; }
                            AddClient(id); Write(id, Kind.Approved, BitConverter.GetBytes(id));
                        });
                        break;
                    case Kind.Approved: LocalClientId = BitConverter.ToUInt64(m.Data); AddClient(LocalClientId); Console.WriteLine($"Connected as client {LocalClientId}."); break;
                    case Kind.Refused:
                        if (IsServer) { Drop(m.Peer); break; }
                        if (peers.IsEmpty) break;
                        foreach (var s in peers.Values) s.Close();
                        peers.Clear(); Disconnected?.Invoke("Disconnected by the host."); break;
                    case Kind.Named:
                        // This stub's InvokeNamedMessage is empty, so the message reaches no
                        // handler, unlike MLAPI, which passes the stream to the handler registered
                        // for that hash with RegisterNamedMessageHandler.
                        using (var stream = new Il2CppSystem.IO.MemoryStream(m.Data[8..]))
                            Messaging.CustomMessagingManager.InvokeNamedMessage(BitConverter.ToUInt64(m.Data), m.Peer, stream);
                        break;
                    case Kind.Start: GameStarted?.Invoke(); break;
                }
            }
        }
        /// <summary>Connection approval: the game approves everyone.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InvokeConnectionApproval(byte[] connectionData, ulong clientId, ConnectionApprovedDelegate callback) =>
            callback(true, new Il2CppSystem.Nullable<ulong>(), true, new Il2CppSystem.Nullable<UnityEngine.Vector3>(), new Il2CppSystem.Nullable<UnityEngine.Quaternion>());
        internal void SendNamed(ulong hash, ulong clientId, byte[] payload) => Write(clientId, Kind.Named, BitConverter.GetBytes(hash).Concat(payload).ToArray());
        /// <summary>The game's own message: the host's game started.</summary>
        public void BroadcastStart() { foreach (var peer in ConnectedClients.items.Keys.Where(id => id != LocalClientId)) Write(peer, Kind.Start, Array.Empty<byte>()); }
    }
}

namespace MLAPI.Messaging
{
    public static class CustomMessagingManager
    {
        public static void SendNamedMessage(string name, ulong clientId, Il2CppSystem.IO.Stream stream)
        {
            var payload = new System.Collections.Generic.List<byte>(); int b;
            while ((b = stream.ReadByte()) >= 0) payload.Add((byte)b);
            NetworkingManager.Singleton?.SendNamed(NetworkedBehaviour.HashMethodName(name), clientId, payload.ToArray());
        }
        /// <summary>Hands a named message to its handler; the game registers none of its own here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InvokeNamedMessage(ulong hash, ulong sender, Il2CppSystem.IO.Stream stream) { }
    }
}

namespace MLAPI.Transports
{
    public class Transport : Il2CppSystem.Object { public virtual ulong ServerClientId => 0; }
}

namespace MLAPI.Transports.UNET
{
    public sealed class UnetTransport : Transport
    {
        public int serverHostId { get; set; }
        public int serverConnectionId { get; set; }
        /// <summary>Connection 0 of the server host is the server; any other connection is client connectionId.</summary>
        public ulong GetMLAPIClientId(byte hostId, ushort connectionId, bool isServer) => isServer || (hostId == serverHostId && connectionId == serverConnectionId) ? ServerClientId : connectionId;
    }
}
