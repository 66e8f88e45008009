// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour, Visibility and NetworkConnectionToClient.
using System;
using UnityEngine;

namespace Mirror
{
    public enum Visibility { Default, ForceShown }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public uint assetId { get; internal set; }
        public Visibility visibility = Visibility.Default;
        /// The connection whose player this is (set by NetworkServer.AddPlayerForConnection).
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public bool isLocalPlayer { get; set; }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
    }

    /// The server's side of one player's connection; id 0 is the host's own client.
    public class NetworkConnectionToClient
    {
        internal readonly StubNet.TcpLink Link;

        internal NetworkConnectionToClient(int connectionId, StubNet.TcpLink link)
        {
            this.connectionId = connectionId;
            Link = link;
        }

        public readonly int connectionId;
        public bool isReady { get; internal set; }
        public NetworkIdentity identity { get; internal set; }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            var bytes = MessagePacking.Pack(message);
            if (Link == null) NetworkClient.FromLocalServer.Enqueue(bytes);
            else Link.Send(bytes, bytes.Length);
        }

        /// Sends a game RPC to this client (NetworkClient.RegisterCall); write puts its arguments.
        public void SendCall(string name, Action<NetworkWriter> write) => Send(MessagePacking.Call(name, write));

        public override string ToString() => "connection(" + connectionId + ")";
    }
}
