// Stand-in for Unity.Netcode's NetworkObject, NetworkBehaviour and NetworkObjectReference: ids and
// owners. Both machines build the same scene, so spawning a scene object registers it and sends nothing;
// the host's copies of a registered prefab are sent to the clients, and so is their despawn.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        /// Given by Spawn when still 0; a game may set it first so every machine uses the same id.
        public ulong NetworkObjectId { get; set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }
        /// Which registered prefab this is a copy of (0 for a scene object).
        [SerializeField] internal uint GlobalObjectIdHash;

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager.Singleton.SpawnManager.Add(this);
            IsSpawned = true;
            NetworkManager.Singleton.Spawned(this);
        }

        /// Host: removes the object on every machine (a client does this when the host says so).
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            NetworkManager.Singleton.Despawned(this);
            IsSpawned = false;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            if (spawned != null && spawned.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this))
                spawned.Remove(NetworkObjectId);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject =>
            _networkObject != null ? _networkObject : (_networkObject = GetComponentInParent<NetworkObject>());
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject) => NetworkObjectId = networkObject.NetworkObjectId;

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            var nm = NetworkManager.Singleton;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
