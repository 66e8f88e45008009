// Stand-in for Mirror's NetworkClient: one client per process, joined to a host over loopback TCP
// (or the host's own client, fed in-process). Spawned objects are built by the spawn handlers
// registered for their asset id and removed by the unspawn handlers (or destroyed).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StubNet;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static bool ready { get; private set; }
        public static bool isHostClient { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static Action OnDisconnectedEvent;

        internal static readonly Queue<byte[]> FromLocalServer = new Queue<byte[]>();
        private static readonly Dictionary<ushort, Action<NetworkReader>> Handlers = new Dictionary<ushort, Action<NetworkReader>>();
        private static readonly Dictionary<string, Action<NetworkReader>> Calls = new Dictionary<string, Action<NetworkReader>>();
        private static readonly Dictionary<uint, SpawnHandlerDelegate> SpawnHandlers = new Dictionary<uint, SpawnHandlerDelegate>();
        private static readonly Dictionary<uint, UnSpawnDelegate> UnspawnHandlers = new Dictionary<uint, UnSpawnDelegate>();
        private static TcpLink _link;

        /// Joins the host at address:port; connected and ready at once.
        public static bool Connect(string address, int port)
        {
            // Unlike Mirror, whose Connect takes only an address, returns nothing and connects
            // later, this counts the client as connected and ready as soon as TcpLink.Connect
            // returns, and sends the ReadyMessage itself.
            if (active) return false;
            RegisterMessageHandlers(false);
            try { _link = TcpLink.Connect(address, port); }
            catch (Exception e) { Debug.LogError($"[Mirror] cannot join {address}:{port}: {e.Message}"); return false; }
            active = isConnected = ready = true;
            Send(new ReadyMessage());
            return true;
        }

        internal static void ConnectHost()
        {
            RegisterMessageHandlers(true);
            active = isConnected = ready = isHostClient = true;
        }

        /// Leaves the host; on the host this stops the server too.
        public static void Disconnect()
        {
            if (isHostClient) NetworkServer.Shutdown();
            else Stop();
        }

        internal static void Stop()
        {
            if (!active) return;
            _link?.Close();
            _link = null;
            FromLocalServer.Clear();
            active = isConnected = ready = isHostClient = false;
            foreach (var identity in spawned.Values) Unspawn(identity);
            spawned.Clear();
            OnDisconnectedEvent?.Invoke();
        }

        /// <summary>
        /// hostMode is ignored in this stub, whereas Mirror registers other handlers for the host's
        /// own client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterMessageHandlers(bool hostMode)
        {
            ReplaceHandler<SpawnMessage>(OnSpawn);
            ReplaceHandler<ObjectDestroyMessage>(msg => { if (spawned.TryGetValue(msg.netId, out var identity)) { spawned.Remove(msg.netId); Unspawn(identity); } });
            ReplaceHandler<GameCallMessage>(msg => { if (Calls.TryGetValue(msg.name, out var call)) call(new NetworkReader(msg.args)); });
        }

        /// A game RPC run here when the server sends it with NetworkConnectionToClient.SendCall.
        public static void RegisterCall(string name, Action<NetworkReader> handler) => Calls[name] = handler;

        /// Sends a game command to the server (NetworkServer.RegisterCall); write puts its arguments.
        public static void SendCall(string name, Action<NetworkWriter> write) => Send(MessagePacking.Call(name, write));

        /// <summary>
        /// requireAuthentication is ignored in this stub, so messages are handled without the
        /// authentication check Mirror makes.
        /// </summary>
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => Handlers[NetworkMessageId<T>.Id] = reader => handler(reader.Read<T>());

        public static void RegisterSpawnHandler(uint assetId, SpawnHandlerDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
            SpawnHandlers[assetId] = spawnHandler;
            UnspawnHandlers[assetId] = unspawnHandler;
        }

        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (!active) return;
            var bytes = MessagePacking.Pack(message);
            if (isHostClient) NetworkServer.FromLocalClient.Enqueue(bytes);
            else _link.Send(bytes, bytes.Length);
        }

        private static void OnSpawn(SpawnMessage msg)
        {
            if (!SpawnHandlers.TryGetValue(msg.assetId, out var handler))
            {
                Debug.LogWarning($"[Mirror] no spawn handler for asset id {msg.assetId}");
                return;
            }
            var go = handler(msg);
            var identity = go != null ? go.GetComponent<NetworkIdentity>() : null;
            if (identity == null) { Debug.LogError($"[Mirror] spawn handler for asset id {msg.assetId} gave no NetworkIdentity"); return; }
            // The transform is left as the handler set it, whereas Mirror applies the message's
            // position and rotation itself after spawning.
            identity.netId = msg.netId;
            identity.assetId = msg.assetId;
            spawned[msg.netId] = identity;
        }

        private static void Unspawn(NetworkIdentity identity)
        {
            if (identity == null) return;
            if (UnspawnHandlers.TryGetValue(identity.assetId, out var handler)) handler(identity.gameObject);
            else UnityEngine.Object.Destroy(identity.gameObject);
        }

        internal static void Pump()
        {
            if (!active) return;
            if (isHostClient)
            {
                for (int n = FromLocalServer.Count; n > 0 && active; n--) Dispatch(FromLocalServer.Dequeue());
                return;
            }
            while (_link != null && _link.TryReceive(out var frame)) Dispatch(frame);
            if (_link != null && _link.Gone) Stop();
        }

        private static void Dispatch(byte[] frame)
        {
            var reader = new NetworkReader(frame);
            try
            {
                ushort id = reader.ReadUShort();
                if (Handlers.TryGetValue(id, out var handler)) handler(reader);
                else Debug.LogWarning($"[Mirror] no handler for message id {id}");
            }
            catch (Exception e) { Debug.LogError($"[Mirror] message from the host failed: {e}"); }
        }
    }

    /// The host program's per-frame call: handles what arrived for the server and the client.
    public static class NetworkLoop
    {
        /// <summary>
        /// Mirror pumps its transport itself each frame from the player loop, but in this stub no
        /// message is handled until this is called.
        /// </summary>
        public static void Pump()
        {
            NetworkServer.Pump();
            NetworkClient.Pump();
        }
    }
}
