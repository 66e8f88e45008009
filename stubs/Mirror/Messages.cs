// Stand-in for Mirror's messages: NetworkMessage, NetworkMessageId<T> (a stable 16-bit id from the
// type's full name), SpawnMessage and the few system messages the stand-in's own protocol sends.
using System;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class NetworkMessageId<T> where T : struct, NetworkMessage
    {
        /// <summary>
        /// Ids here come from an FNV-1a hash of the type's full name, folded to 16 bits, so they
        /// need not equal the ids Mirror derives for the same message types.
        /// </summary>
        public static readonly ushort Id = MessagePacking.StableId(typeof(T).FullName);
    }

    /// <summary>
    /// Carries only netId, assetId, position and rotation, while Mirror's SpawnMessage also has
    /// sceneId, isLocalPlayer, isOwner, scale and a payload.
    /// </summary>
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
    }

    public struct ReadyMessage : NetworkMessage { }

    public struct ObjectDestroyMessage : NetworkMessage
    {
        public uint netId;
    }

    /// The game stand-ins' own commands and RPCs: a name and the arguments a NetworkWriter wrote.
    public struct GameCallMessage : NetworkMessage
    {
        public string name;
        public byte[] args;
    }

    public delegate GameObject SpawnHandlerDelegate(SpawnMessage msg);

    public delegate void UnSpawnDelegate(GameObject spawned);

    /// A packed message is its id (u16) then what Writer<T> writes.
    internal static class MessagePacking
    {
        static MessagePacking()
        {
            Writer<SpawnMessage>.write = (w, m) =>
            {
                w.WriteUInt(m.netId); w.WriteUInt(m.assetId); w.WriteVector3(m.position); w.WriteQuaternion(m.rotation);
            };
            Reader<SpawnMessage>.read = r => new SpawnMessage
                { netId = r.ReadUInt(), assetId = r.ReadUInt(), position = r.ReadVector3(), rotation = r.ReadQuaternion() };
            Writer<ReadyMessage>.write = (w, m) => { };
            Reader<ReadyMessage>.read = r => default;
            Writer<ObjectDestroyMessage>.write = (w, m) => w.WriteUInt(m.netId);
            Reader<ObjectDestroyMessage>.read = r => new ObjectDestroyMessage { netId = r.ReadUInt() };
            Writer<GameCallMessage>.write = (w, m) => { w.WriteString(m.name); w.WriteBytes(m.args, 0, m.args.Length); };
            Reader<GameCallMessage>.read = r => new GameCallMessage { name = r.ReadString(), args = r.ReadBytes(r.Remaining) };
        }

        internal static ushort StableId(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (ushort)(hash ^ (hash >> 16));
        }

        internal static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            var w = new NetworkWriter();
            w.WriteUShort(NetworkMessageId<T>.Id);
            w.Write(message);
            return w.ToArray();
        }

        internal static GameCallMessage Call(string name, Action<NetworkWriter> write)
        {
            var w = new NetworkWriter();
            write?.Invoke(w);
            return new GameCallMessage { name = name, args = w.ToArray() };
        }
    }
}
