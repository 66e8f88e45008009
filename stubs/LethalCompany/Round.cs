// Stand-in for the game's round and session: StartOfRound, RoundManager, GameNetworkManager, EntranceTeleport,
// QuickMenuManager. Saving goes through ES3 into the current save file.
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
    public bool isChallengeFile, shipHasLanded;
    public AllItemsList allItemsList;
    public Transform propsContainer;

    private void Awake() { Instance = this; }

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

    /// <summary>The host tells a joiner which objects are held, and by whom.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId)
    {
        var held = new List<GrabbableObject>();
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (g.isHeld && g.playerHeldBy != null) held.Add(g);
        Debug.Log($"Synced {held.Count} held object(s) to client {joiningClientId}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerConnectedClientRpc(ulong clientId, int assignedPlayerObjectId)
    {
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        var pl = allPlayerScripts[assignedPlayerObjectId];
        pl.playerClientId = (ulong)assignedPlayerObjectId;
        pl.isPlayerControlled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { shipHasLanded = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipHasLanded = false; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 0.4f;

    private void Awake() { Instance = this; }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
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
