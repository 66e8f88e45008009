// Stand-in for Mirror's NetworkServer: the host's side. It listens on a loopback TCP port, keeps the
// connections by id (0 is the host's own client, delivered in-process on the next pump), runs the
// registered handlers through Reader<T>, and spawns objects by asset id on ready clients.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StubNet;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        internal static readonly Queue<byte[]> FromLocalClient = new Queue<byte[]>();
        private static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>> Handlers =
            new Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>>();
        private static readonly Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>> Calls =
            new Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>>();
        private static readonly List<NetworkConnectionToClient> Scratch = new List<NetworkConnectionToClient>();
        private static TcpHost _listener;
        private static int _nextConnectionId = 1;
        private static uint _nextNetId = 1;

        /// The loopback port the server listens on (the one the system gave when started on port 0).
        public static int Port => _listener != null ? _listener.Port : 0;

        /// Starts the server on the loopback port and the host's own client (connection 0, ready).
        public static bool StartHost(int port)
        {
            if (active) return false;
            try { _listener = new TcpHost(port); }
            catch (Exception e) { Debug.LogError($"[Mirror] cannot listen on port {port}: {e.Message}"); return false; }
            active = true;
            RegisterMessageHandlers();
            localConnection = new NetworkConnectionToClient(0, null) { isReady = true };
            connections[0] = localConnection;
            NetworkClient.ConnectHost();
            return true;
        }

        /// Stops the host: its own client, every connection and every spawned object.
        public static void Shutdown()
        {
            if (!active) return;
            NetworkClient.Stop();
            foreach (var conn in connections.Values) conn.Link?.Close();
            connections.Clear();
            localConnection = null;
            _listener.Stop();
            _listener = null;
            FromLocalClient.Clear();
            foreach (var identity in spawned.Values)
                if (identity != null) UnityEngine.Object.Destroy(identity.gameObject);
            spawned.Clear();
            active = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterMessageHandlers()
        {
            ReplaceHandler<ReadyMessage>((conn, msg) => SetClientReady(conn));
            ReplaceHandler<GameCallMessage>((conn, msg) =>
            {
                if (Calls.TryGetValue(msg.name, out var call)) call(conn, new NetworkReader(msg.args));
            });
        }

        /// A game command run here when a client (the host's own included) sends it with NetworkClient.SendCall.
        public static void RegisterCall(string name, Action<NetworkConnectionToClient, NetworkReader> handler) => Calls[name] = handler;

        /// <summary>
        /// requireAuthentication is ignored in this stub, so messages from any connection are
        /// handled, unlike Mirror.
        /// </summary>
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
            => Handlers[NetworkMessageId<T>.Id] = (conn, reader) => handler(conn, reader.Read<T>());

        /// Makes player the object of conn: conn.identity and the identity's connectionToClient.
        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            // Only links the two, unlike Mirror, which also spawns the player for the connection,
            // refuses a connection that already has one and returns whether it succeeded.
            var identity = player.GetComponent<NetworkIdentity>();
            identity.connectionToClient = conn;
            conn.identity = identity;
        }

        public static void Spawn(GameObject obj, uint assetId)
        {
            // Does not check that the server is active. It also sends to every ready remote
            // connection rather than to observers, and the host's own connection, which has no
            // Link, is sent no SpawnMessage.
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) throw new InvalidOperationException(obj.name + " has no NetworkIdentity");
            identity.assetId = assetId;
            identity.netId = _nextNetId++;
            spawned[identity.netId] = identity;
            foreach (var conn in connections.Values)
                if (conn.Link != null && conn.isReady) SendSpawn(conn, identity);
        }

        public static void Destroy(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null && spawned.Remove(identity.netId))
                foreach (var conn in connections.Values)
                    if (conn.Link != null && conn.isReady) conn.Send(new ObjectDestroyMessage { netId = identity.netId });
            UnityEngine.Object.Destroy(obj);
        }

        private static void SendSpawn(NetworkConnectionToClient conn, NetworkIdentity identity)
        {
            if (identity == null) return;
            var t = identity.transform;
            conn.Send(new SpawnMessage { netId = identity.netId, assetId = identity.assetId, position = t.position, rotation = t.rotation });
        }

        private static void SetClientReady(NetworkConnectionToClient conn)
        {
            if (conn.isReady) return;
            conn.isReady = true;
            foreach (var identity in spawned.Values) SendSpawn(conn, identity);
        }

        internal static void Drop(NetworkConnectionToClient conn)
        {
            if (conn.Link == null || !connections.Remove(conn.connectionId)) return;
            conn.Link.Close();
            conn.isReady = false;
            OnDisconnectedEvent?.Invoke(conn);
        }

        internal static void Pump()
        {
            if (!active) return;
            TcpLink fresh;
            while (_listener != null && (fresh = _listener.TryAccept()) != null)
            {
                var conn = new NetworkConnectionToClient(_nextConnectionId++, fresh);
                connections[conn.connectionId] = conn;
            }
            for (int n = FromLocalClient.Count; n > 0 && active; n--) Dispatch(localConnection, FromLocalClient.Dequeue());
            Scratch.Clear();
            Scratch.AddRange(connections.Values);
            foreach (var conn in Scratch)
            {
                if (conn.Link == null) continue;
                while (active && connections.ContainsKey(conn.connectionId) && conn.Link.TryReceive(out var frame)) Dispatch(conn, frame);
                if (active && conn.Link.Gone) Drop(conn);
            }
        }

        private static void Dispatch(NetworkConnectionToClient conn, byte[] frame)
        {
            var reader = new NetworkReader(frame);
            try
            {
                ushort id = reader.ReadUShort();
                if (Handlers.TryGetValue(id, out var handler)) handler(conn, reader);
                else Debug.LogWarning($"[Mirror] no handler for message id {id} from {conn}");
            }
            catch (Exception e) { Debug.LogError($"[Mirror] message from {conn} failed: {e}"); }
        }
    }
}
