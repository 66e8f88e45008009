// Stand-in for the game's RPCs between machines: each travels as a named message "LC.<what>" through the
// Netcode stand-in. A call meant for the host goes there from a client; the host's calls go to the clients; what one
// player does (grab, die) goes through the host to every other machine, and each side runs the same game code.
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

internal static class Rpc
{
    private static NetworkManager NM => NetworkManager.Singleton;
    private static bool Online => NM != null && NM.IsListening && NM.CustomMessagingManager != null;

    internal static void ToServer(string name, Action<FastBufferWriter> write)
    {
        if (Online && !NM.IsServer) Send(name, NetworkManager.ServerClientId, write);
    }

    /// Host: to every client but `skip`.
    internal static void ToClients(string name, Action<FastBufferWriter> write, ulong skip = NetworkManager.ServerClientId)
    {
        if (!Online || !NM.IsServer) return;
        foreach (ulong id in NM.ConnectedClientsIds.ToArray())
            if (id != NetworkManager.ServerClientId && id != skip) Send(name, id, write);
    }

    internal static void ToClient(string name, ulong id, Action<FastBufferWriter> write)
    {
        if (Online && NM.IsServer && id != NetworkManager.ServerClientId) Send(name, id, write);
    }

    /// What the local player did, for every other machine (a client's goes through the host).
    internal static void ToOthers(string name, Action<FastBufferWriter> write)
    {
        if (Online && NM.IsServer) ToClients(name, write);
        else ToServer(name, write);
    }

    private static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        using var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 65536);
        write(w);
        NM.CustomMessagingManager.SendNamedMessage(name, to, w);
    }

    private static PlayerControllerB Player(int i) => StartOfRound.Instance.allPlayerScripts[i];

    /// The game's handlers, once the network has started on this machine.
    internal static void Register()
    {
        var mm = NM.CustomMessagingManager;
        mm.RegisterNamedMessageHandler("LC.PlayerConnected", (s, r) =>
        {
            r.ReadValueSafe(out ulong client); r.ReadValueSafe(out int index); r.ReadValueSafe(out ulong[] all);
            StartOfRound.Instance.OnPlayerConnectedClientRpc(client, index, all);
        });
        mm.RegisterNamedMessageHandler("LC.PlayerLeft", (s, r) =>
        {
            r.ReadValueSafe(out int index); r.ReadValueSafe(out ulong client);
            StartOfRound.Instance.OnPlayerLeftClientRpc(index, client);
        });
        mm.RegisterNamedMessageHandler("LC.SyncHeld", (s, r) =>
        {
            r.ReadValueSafe(out int joiner);
            StartOfRound.Instance.SyncAlreadyHeldObjectsServerRpc(joiner);
        });
        mm.RegisterNamedMessageHandler("LC.HeldObjects", (s, r) =>
        {
            r.ReadValueSafe(out ulong[] ids); r.ReadValueSafe(out int[] players); r.ReadValueSafe(out int[] slots); r.ReadValueSafe(out bool[] pocketed);
            StartOfRound.Instance.SyncAlreadyHeldObjectsClientRpc(ids, players, slots, pocketed);
        });
        mm.RegisterNamedMessageHandler("LC.Grab", (s, r) =>
        {
            r.ReadValueSafe(out int index); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int slot);
            if (NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) Player(index).GrabbedElsewhere(no.GetComponent<GrabbableObject>(), slot);
            ToClients("LC.Grab", w => { w.WriteValueSafe(index); w.WriteValueSafe(id); w.WriteValueSafe(slot); }, s);
        });
        mm.RegisterNamedMessageHandler("LC.Died", (s, r) =>
        {
            r.ReadValueSafe(out int index);
            Player(index).DiedElsewhere();
            ToClients("LC.Died", w => w.WriteValueSafe(index), s);
        });
        mm.RegisterNamedMessageHandler("LC.Credits", (s, r) =>
        {
            r.ReadValueSafe(out int credits); r.ReadValueSafe(out int items);
            UnityEngine.Object.FindObjectOfType<Terminal>(true).SyncGroupCreditsClientRpc(credits, items);
        });
        mm.RegisterNamedMessageHandler("LC.ScrapValues", (s, r) =>
        {
            r.ReadValueSafe(out ulong[] ids); r.ReadValueSafe(out int[] values);
            RoundManager.Instance.SyncScrapValuesClientRpc(Array.ConvertAll(ids, id => new NetworkObjectReference { NetworkObjectId = id }), values);
        });
    }
}
