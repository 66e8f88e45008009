// Stand-in for Stonewards' lobby over Mirror: hosting and joining, each joining player's object (spawned on the
// host for its connection and built on the joining machine as its local player; destroyed on the host when the
// player leaves), the scene the host is in followed by every client (level start and end), and the game's
// commands (CmdRemoveItemQuantity, CmdForcePickupItem) run by the host, whose inventory authority sends each
// changed entry and the pickup event back to the player's machine.
using Mirror;
using UnityEngine;

public static class StonewardsLobby
{
    static bool _joinedBefore;

    /// <summary>Starts the host on the loopback port with the host's own player.</summary>
    public static bool Host(int port, string name, ulong id)
    {
        NetworkServer.RegisterCall("Join", (conn, r) => OnJoin(conn, r.ReadString(), r.ReadULong()));
        NetworkServer.RegisterCall(nameof(InventorySystem.CmdRemoveItemQuantity), (conn, r) =>
        {
            if (conn.identity != null) conn.identity.GetComponent<InventorySystem>().CmdRemoveItemQuantity(r.ReadString(), r.ReadVarInt());
        });
        NetworkServer.RegisterCall(nameof(FirstPersonController.CmdForcePickupItem), (conn, r) =>
        {
            var player = conn.identity != null ? conn.identity.GetComponent<FirstPersonController>() : null;
            if (player != null) player.CmdForcePickupItem(player, r.ReadVarInt(), r.ReadString());
        });
        NetworkServer.OnDisconnectedEvent += conn =>
        {
            if (conn.identity == null) return;
            Debug.Log($"[game] {conn.identity.GetComponent<FirstPersonController>().playerName} left.");
            Object.Destroy(conn.identity.gameObject);
        };
        if (!NetworkServer.StartHost(port)) return false;
        StonewardsScene.SpawnPlayer(NetworkServer.localConnection, name, id, true);
        return true;
    }

    /// <summary>Joins the host at address:port as this machine's player.</summary>
    public static bool Join(string address, int port, string name, ulong id)
    {
        if (!_joinedBefore)
        {
            NetworkClient.RegisterCall("Level", r => { if (r.ReadByte() == 1) GameManager.Instance.EnterLevel(); else GameManager.Instance.LeaveLevel(); });
            NetworkClient.RegisterCall("InventorySlot", r =>
            {
                var inv = GameManager.Instance.LocalPlayer.InventorySystem;
                int index = r.ReadVarInt();
                var e = inv.InventoryEntries[index];
                e.itemID = r.ReadString();
                e.count = r.ReadVarInt();
                inv.InventoryEntries[index] = e;
                inv.UpdateSaveDataSlot(SlotStruct.SlotType.Inventory, index);
            });
            NetworkClient.RegisterCall("ItemCollected", r => GameEvents.ItemCollected(r.ReadString(), r.ReadVarInt()));
            // Back to the menu: the level and the local player go.
            NetworkClient.OnDisconnectedEvent += () =>
            {
                GameManager.Instance.LeaveLevel();
                if (GameManager.Instance.LocalPlayer != null) Object.Destroy(GameManager.Instance.LocalPlayer.gameObject);
                Debug.Log("[game] disconnected from the host.");
            };
        }
        _joinedBefore = true;
        if (!NetworkClient.Connect(address, port)) return false;
        StonewardsScene.SpawnPlayer(null, name, id, true);
        NetworkClient.SendCall("Join", w => { w.WriteString(name); w.WriteULong(id); });
        return true;
    }

    /// <summary>The host tells every joined player which scene it is in.</summary>
    internal static void SceneChanged()
    {
        if (!NetworkServer.active) return;
        foreach (var conn in NetworkServer.connections.Values)
            if (conn != NetworkServer.localConnection && conn.identity != null) SendScene(conn);
    }

    static void SendScene(NetworkConnectionToClient conn)
        => conn.SendCall("Level", w => w.WriteByte((byte)(GameManager.Instance.SceneType == GameSceneType.Level ? 1 : 0)));

    /// <summary>On the host, a changed entry of a joined player's inventory goes to that player's machine.</summary>
    internal static void EntryChanged(InventorySystem inv, int index)
    {
        var conn = NetworkServer.active && inv.player != null ? inv.player.connectionToClient : null;
        if (conn == null || conn == NetworkServer.localConnection) return;
        var e = inv.InventoryEntries[index];
        conn.SendCall("InventorySlot", w => { w.WriteVarInt(index); w.WriteString(e.itemID); w.WriteVarInt(e.count); });
    }

    /// <summary>On the host, a pickup event goes to the machine of the player who picked up.</summary>
    internal static void Collected(FirstPersonController player, string id, int count)
    {
        if (player.isLocalPlayer) GameEvents.ItemCollected(id, count);
        else player.connectionToClient?.SendCall("ItemCollected", w => { w.WriteString(id); w.WriteVarInt(count); });
    }

    static void OnJoin(NetworkConnectionToClient conn, string name, ulong id)
    {
        if (conn.identity != null) return;
        var player = StonewardsScene.SpawnPlayer(conn, name, id, false);
        Debug.Log($"[game] {name} joined.");
        SendScene(conn);
        for (int i = 0; i < player.InventorySystem.InventoryEntries.Count; i++) EntryChanged(player.InventorySystem, i);
    }
}
