// Stand-in for Unity.Netcode's NetworkManager, CustomMessagingManager and NetworkSpawnManager:
// one process is one machine; the host listens on a loopback TCP port, players join it, and named
// messages travel as frames. The host's messages to itself are handled on the next pump. Objects
// spawned from a registered prefab appear on every client (and on a joiner), with the host's ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StubNet;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Only two of Unity.Netcode's NetworkDelivery values are declared here. The unreliable and
    /// plain reliable values are not.
    /// </summary>
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clientIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        /// The port the host listens on (the one the system gave for port 0).
        public int Port => _listener != null ? _listener.Port : 0;
        /// Why the host ended this client's connection (empty when it gave none).
        public string DisconnectReason { get; private set; } = "";

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private const byte Approve = 1, Named = 2, Kick = 3, SpawnObject = 4, DespawnObject = 5;

        private readonly List<ulong> _clientIds = new List<ulong>();
        private readonly Dictionary<ulong, TcpLink> _links = new Dictionary<ulong, TcpLink>();
        private readonly Queue<(string name, byte[] payload)> _toSelf = new Queue<(string, byte[])>();
        private readonly List<ulong> _scratch = new List<ulong>();
        private readonly Queue<ulong> _kicked = new Queue<ulong>();
        private TcpHost _listener;
        private TcpLink _server;
        private ulong _nextClientId = 1;
        private readonly Dictionary<uint, GameObject> _prefabs = new Dictionary<uint, GameObject>();

        private void Awake()
        {
            Singleton = this;
            SpawnManager = new NetworkSpawnManager();
        }

        private void Update() => Pump();

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// Objects spawned from this prefab are built on the clients from their copy of it.
        public void AddNetworkPrefab(GameObject prefab)
        {
            var no = prefab.GetComponent<NetworkObject>();
            // This stub computes GlobalObjectIdHash from a hash of the prefab's name, while
            // Unity.Netcode assigns it in the editor. Two prefabs with the same name therefore
            // share a hash, and the later one replaces the earlier in the table.
            uint hash = 2166136261;
            foreach (char c in prefab.name) hash = (hash ^ c) * 16777619;
            no.GlobalObjectIdHash = hash;
            _prefabs[hash] = prefab;
        }

        // ---------- the host program's part ----------

        /// Starts a host (server plus local client 0) listening on the loopback port.
        public bool StartHost(int port)
        {
            if (IsListening) return false;
            // Unity.Netcode's StartHost() takes no arguments and leaves the port to the transport.
            // This stub opens its own TCP listener on the given port.
            try { _listener = new TcpHost(port); }
            catch (Exception e) { Debug.LogError($"[Netcode] cannot listen on port {port}: {e.Message}"); return false; }
            Begin(server: true);
            LocalClientId = ServerClientId;
            IsConnectedClient = true;
            _clientIds.Add(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// Joins the host at address:port; connected once the host has given this client its id.
        public bool StartClient(string address, int port)
        {
            if (IsListening) return false;
            // Address and port are passed in here, while Unity.Netcode's StartClient() takes none
            // and reads them from the transport.
            try { _server = TcpLink.Connect(address, port); }
            catch (Exception e) { Debug.LogError($"[Netcode] cannot join {address}:{port}: {e.Message}"); return false; }
            Begin(server: false);
            return true;
        }

        private void Begin(bool server)
        {
            IsServer = server;
            IsListening = true;
            DisconnectReason = "";
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (var link in _links.Values) link.Close();
            _links.Clear();
            _listener?.Stop();
            _listener = null;
            _server?.Close();
            _server = null;
            _clientIds.Clear();
            _toSelf.Clear();
            _kicked.Clear();
            IsServer = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            CustomMessagingManager = null;
        }

        /// Host only: ends a client's connection; that client learns the reason.
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            // On a client this does nothing, unlike Unity.Netcode, which throws
            // NotServerException.
            if (!IsServer || !_links.TryGetValue(clientId, out var link)) return;
            var w = new BinaryWriter(new MemoryStream());
            w.Write(Kick);
            w.Write(reason ?? "");
            Send(link, w);
            // The callback comes with the next pump, as a transport event would.
            Drop(clientId, later: true);
        }

        /// Takes in new players and handles every message that has arrived (each frame).
        private void Pump()
        {
            if (!IsListening) return;
            if (IsServer)
            {
                while (_kicked.Count > 0 && IsListening) OnClientDisconnectCallback?.Invoke(_kicked.Dequeue());
                TcpLink fresh;
                while (_listener != null && (fresh = _listener.TryAccept()) != null)
                {
                    ulong id = _nextClientId++;
                    _links[id] = fresh;
                    _clientIds.Add(id);
                    var w = new BinaryWriter(new MemoryStream());
                    w.Write(Approve);
                    w.Write(id);
                    Send(fresh, w);
                    foreach (var no in SpawnManager.SpawnedObjects.Values) SendSpawn(fresh, no);
                    OnClientConnectedCallback?.Invoke(id);
                }
                int selfCount = _toSelf.Count;
                for (int i = 0; i < selfCount && IsListening; i++)
                {
                    var (name, payload) = _toSelf.Dequeue();
                    CustomMessagingManager.Invoke(name, ServerClientId, payload);
                }
                _scratch.Clear();
                _scratch.AddRange(_links.Keys);
                foreach (ulong id in _scratch)
                {
                    if (!_links.TryGetValue(id, out var link)) continue;
                    while (IsListening && _links.ContainsKey(id) && link.TryReceive(out var frame)) Receive(id, frame);
                    if (IsListening && _links.ContainsKey(id) && link.Gone) Drop(id);
                }
                return;
            }
            while (_server != null && _server.TryReceive(out var frame)) Receive(ServerClientId, frame);
            if (_server != null && _server.Gone) LostHost();
        }

        private void Receive(ulong from, byte[] frame)
        {
            var r = new BinaryReader(new MemoryStream(frame), Encoding.UTF8);
            byte kind = r.ReadByte();
            if (kind == Named)
            {
                string name = r.ReadString();
                CustomMessagingManager.Invoke(name, from, r.ReadBytes(frame.Length - (int)r.BaseStream.Position));
            }
            else if (kind == Approve && !IsServer)
            {
                LocalClientId = r.ReadUInt64();
                IsConnectedClient = true;
                _clientIds.Add(ServerClientId);
                _clientIds.Add(LocalClientId);
                OnClientConnectedCallback?.Invoke(LocalClientId);
            }
            else if (kind == Kick && !IsServer)
            {
                DisconnectReason = r.ReadString();
                LostHost();
            }
            else if (kind == SpawnObject && !IsServer && _prefabs.TryGetValue(r.ReadUInt32(), out var prefab))
            {
                ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
                var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var turn = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (SpawnManager.SpawnedObjects.ContainsKey(id)) return;
                var no = Instantiate(prefab, at, turn).GetComponent<NetworkObject>();
                no.NetworkObjectId = id;
                no.OwnerClientId = owner;
                no.Spawn();
            }
            else if (kind == DespawnObject && !IsServer && SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone))
                gone.Despawn();
        }

        private void LostHost()
        {
            ulong me = LocalClientId;
            _server?.Close();
            _server = null;
            OnClientDisconnectCallback?.Invoke(me);
            Shutdown();
        }

        private void Drop(ulong clientId, bool later = false)
        {
            if (_links.TryGetValue(clientId, out var link)) link.Close();
            _links.Remove(clientId);
            _clientIds.Remove(clientId);
            if (later) _kicked.Enqueue(clientId);
            else OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Host: a spawned prefab copy goes to every client; scene objects (no prefab) exist there already.
        internal void Spawned(NetworkObject no)
        {
            if (IsServer) foreach (var link in _links.Values) SendSpawn(link, no);
        }

        internal void Despawned(NetworkObject no)
        {
            if (!IsServer) return;
            foreach (var link in _links.Values)
            {
                var w = new BinaryWriter(new MemoryStream());
                w.Write(DespawnObject);
                w.Write(no.NetworkObjectId);
                Send(link, w);
            }
        }

        private static void SendSpawn(TcpLink link, NetworkObject no)
        {
            if (no.GlobalObjectIdHash == 0) return;
            var w = new BinaryWriter(new MemoryStream());
            w.Write(SpawnObject);
            w.Write(no.GlobalObjectIdHash);
            w.Write(no.NetworkObjectId);
            w.Write(no.OwnerClientId);
            Vector3 at = no.transform.position;
            Quaternion turn = no.transform.rotation;
            foreach (float f in new[] { at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w }) w.Write(f);
            Send(link, w);
        }

        private static void Send(TcpLink link, BinaryWriter w)
        {
            var stream = (MemoryStream)w.BaseStream;
            link.Send(stream.GetBuffer(), (int)stream.Length);
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) return;
            if (IsServer && clientId == ServerClientId) { _toSelf.Enqueue((name, payload)); return; }
            var link = IsServer ? (_links.TryGetValue(clientId, out var l) ? l : null) : _server;
            if (link == null) return;
            var w = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
            w.Write(Named);
            w.Write(name);
            w.Write(payload);
            Send(link, w);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>
        /// The delivery mode is ignored, so every message goes over the one TCP link, reliably and
        /// in order. Unity.Netcode uses the mode to choose how the transport sends it.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(messageName, clientId, messageStream.ToArray());

        internal void Invoke(string name, ulong sender, byte[] payload)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return;
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            try { handler(sender, reader); }
            catch (Exception e) { Debug.LogError($"[Netcode] handler of {name} failed: {e}"); }
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        private ulong _nextId = 1;

        internal void Add(NetworkObject obj)
        {
            if (obj.NetworkObjectId == 0) obj.NetworkObjectId = _nextId;
            _nextId = Math.Max(_nextId, obj.NetworkObjectId + 1);
            SpawnedObjects[obj.NetworkObjectId] = obj;
        }
    }
}
