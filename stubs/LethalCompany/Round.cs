// Stand-in for the game's round and session: StartOfRound, RoundManager, GameNetworkManager, EntranceTeleport,
// QuickMenuManager. Saving goes through ES3 into the current save file. The host gives each joining client the
// first free player, every machine learns who joined and who left, and a joiner hears who holds what.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    private void Awake() { Instance = this; }

    /// <summary>The ship's values into the save file (host only).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame) return;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
    }

    /// <summary>A wiped save: the ship's values back to their start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (!isHostingGame) return;
        ES3.Save("GroupCredits", Terminal.StartingCredits, currentSaveFileName);
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool isChallengeFile;
    public AllItemsList allItemsList;
    public Transform propsContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }

    /// <summary>Loading a save: the ship's values from the current save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTimeAndPlanetToSavedSettings()
    {
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null && !isChallengeFile)
            terminal.groupCredits = ES3.Load("GroupCredits", GameNetworkManager.Instance.currentSaveFileName, Terminal.StartingCredits);
    }

    /// <summary>The crew is fired: a fresh ship with the starting credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = Terminal.StartingCredits;
    }

    /// <summary>The host tells a joiner which objects are held, by whom and in which hand slot (a joiner asks the host).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId)
    {
        if (!IsServer) { Rpc.ToServer("LC.SyncHeld", w => w.WriteValueSafe(joiningClientId)); return; }
        var held = new List<GrabbableObject>();
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (g.isHeld && g.playerHeldBy != null) held.Add(g);
        Debug.Log($"Synced {held.Count} held object(s) to client {joiningClientId}");
        var ids = held.ConvertAll(g => g.NetworkObjectId).ToArray();
        var players = held.ConvertAll(g => System.Array.IndexOf(allPlayerScripts, g.playerHeldBy)).ToArray();
        var slots = held.ConvertAll(g => System.Array.IndexOf(g.playerHeldBy.ItemSlots, g)).ToArray();
        var pocketed = held.ConvertAll(g => g.isPocketed).ToArray();
        Rpc.ToClient("LC.HeldObjects", (ulong)joiningClientId, w => { w.WriteValueSafe(ids); w.WriteValueSafe(players); w.WriteValueSafe(slots); w.WriteValueSafe(pocketed); });
    }

    /// <summary>The joiner's side: each held object goes to its holder (into its hand slot), hidden when pocketed.</summary>
    public void SyncAlreadyHeldObjectsClientRpc(ulong[] ids, int[] players, int[] slots, bool[] pocketed)
    {
        for (int i = 0; i < ids.Length; i++)
        {
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(ids[i], out var no)) continue;
            var g = no.GetComponent<GrabbableObject>();
            var pl = allPlayerScripts[players[i]];
            g.isHeld = true;
            g.playerHeldBy = pl;
            g.parentObject = pl.serverItemHolder;
            g.EnablePhysics(false);
            if (slots[i] >= 0) pl.ItemSlots[slots[i]] = g;
            if (pocketed[i]) g.PocketItem();
            else { pl.currentlyHeldObjectServer = g; if (slots[i] >= 0) pl.currentItemSlot = slots[i]; }
        }
        Debug.Log($"Got {ids.Length} held object(s) from the host");
    }

    /// <summary>Host: a client connected; it gets the first free player and every machine learns it.</summary>
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer || clientId == NetworkManager.ServerClientId) return;
        var all = new ulong[allPlayerScripts.Length];
        for (int i = 0; i < all.Length; i++) all[i] = ulong.MaxValue;
        foreach (var kv in ClientPlayerList) all[kv.Value] = kv.Key;
        int free = System.Array.IndexOf(all, ulong.MaxValue);
        if (free < 0) { NetworkManager.DisconnectClient(clientId, "The lobby is full."); return; }
        all[free] = clientId;
        OnPlayerConnectedClientRpc(clientId, free, all);
    }

    /// <summary>`playerClientIds` holds each player's client id (ulong.MaxValue for a free one), for the joiner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerConnectedClientRpc(ulong clientId, int assignedPlayerObjectId, ulong[] playerClientIds = null)
    {
        if (IsServer) Rpc.ToClients("LC.PlayerConnected", w => { w.WriteValueSafe(clientId); w.WriteValueSafe(assignedPlayerObjectId); w.WriteValueSafe(playerClientIds ?? new ulong[0]); });
        if (playerClientIds != null)
            for (int i = 0; i < playerClientIds.Length; i++)
                if (playerClientIds[i] != ulong.MaxValue && i != assignedPlayerObjectId) TakePlayer(playerClientIds[i], i);
        var pl = TakePlayer(clientId, assignedPlayerObjectId);
        Debug.Log($"{pl.playerUsername} joined the ship (client {clientId})");
        if (NetworkManager != null && clientId == NetworkManager.LocalClientId && !IsServer) pl.BecomeLocalPlayer();
    }

    private PlayerControllerB TakePlayer(ulong clientId, int index)
    {
        ClientPlayerList[clientId] = index;
        var pl = allPlayerScripts[index];
        pl.playerClientId = (ulong)index;
        pl.isPlayerControlled = true;
        pl.isPlayerDead = false;
        pl.NetworkObject.OwnerClientId = clientId;
        return pl;
    }

    /// <summary>Host: a client left (or was kicked); its player drops everything on every machine.</summary>
    public void OnClientDisconnect(ulong clientId)
    {
        if (IsServer && ClientPlayerList.TryGetValue(clientId, out int index)) OnPlayerLeftClientRpc(index, clientId);
    }

    public void OnPlayerLeftClientRpc(int playerObjectNumber, ulong clientId)
    {
        if (IsServer) Rpc.ToClients("LC.PlayerLeft", w => { w.WriteValueSafe(playerObjectNumber); w.WriteValueSafe(clientId); });
        var pl = allPlayerScripts[playerObjectNumber];
        pl.DropAllHeldItems(true, true);
        pl.isPlayerControlled = false;
        ClientPlayerList.Remove(clientId);
        Debug.Log($"{pl.playerUsername} left the ship");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 0.4f;

    private void Awake() { Instance = this; }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        if (IsServer)
            Rpc.ToClients("LC.ScrapValues", w => { w.WriteValueSafe(System.Array.ConvertAll(spawnedScrap, r => r.NetworkObjectId)); w.WriteValueSafe(allScrapValue); });
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out NetworkObject no))
                no.GetComponent<GrabbableObject>()?.SetScrapValue(allScrapValue[i]);
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding = true;
    public Transform exitPoint;

    /// <summary>The local player goes through the door.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        if (exitPoint != null) p.transform.position = exitPoint.position;
        p.isInsideFactory = isEntranceToBuilding;
    }

    /// <summary>Another player went through the door.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerClientRpc(int playerObj)
    {
        var p = StartOfRound.Instance.allPlayerScripts[playerObj];
        if (p == GameNetworkManager.Instance.localPlayerController) return;
        if (exitPoint != null) p.transform.position = exitPoint.position;
        p.isInsideFactory = isEntranceToBuilding;
    }
}
