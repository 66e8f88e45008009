/*
 * Keeps one backpack per player for the current level, on the host. Awake subscribes to
 * BackpackNet's hello and action events. Each frame, Tick clears everything whenever the server
 * stops, the level ends or a different LevelManager appears. Tick also spawns a beacon object,
 * turns pending hellos into backpacks once the player object and inventory exist, and sends each
 * dirty backpack to its client. Action messages are passed to BackpackOps. Any refusal goes back
 * as a notice, and the backpack is marked dirty either way so the client receives the host's
 * current state.
 */
using System;
using System.Collections.Generic;
using Backpack.Game;
using Backpack.Net;
using Mirror;
using UnityEngine;

namespace Backpack.Server;

/// <summary>
/// <para>O servidor guarda as mochilas — o anfitrião é quem decide cada troca; o cliente só faz pedidos.</para>
/// <para>Pedido negado manda um aviso ao cliente e deixa a mochila como está.</para>
/// <para>Fora de partida não faz nada.</para>
/// </summary>
internal class BackpackServer : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; if more than one instance is created, the last one wins.
    /// </summary>
    public static BackpackServer Instance { get; private set; }

    /// <summary>
    /// Keyed by KeyOf, so a player who reconnects in the same level gets the same backpack back.
    /// </summary>
    private readonly Dictionary<ulong, PlayerBackpack> _backpacks = new();
    /// <summary>
    /// Hellos waiting for the player object, keyed by connection id. A newer hello replaces an
    /// older one.
    /// </summary>
    private readonly Dictionary<int, BackpackHelloMsg> _pendingJoins = new();
    /// <summary>
    /// The ids to remove are collected here, because _pendingJoins cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private readonly List<int> _joinDone = new();
    /// <summary>
    /// The LevelManager instance id of the current match. 0 means no match, and both message
    /// handlers ignore input while it is 0.
    /// </summary>
    private int _levelKey;
    private GameObject _beacon;
    private float _nextPrune;
    private float _nextErrorLog;

    private void Awake()
    {
        Instance = this;
        BackpackNet.OnHello += HandleHello;
        BackpackNet.OnAction += HandleAction;
    }

    private void Update()
    {
        try { Tick(); }
        catch (Exception e)
        {
            // Exceptions from Tick are logged at most once every 10 seconds of unscaled time.
            // Others are dropped.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Backpack (host): " + e);
        }
    }

    private void Tick()
    {
        // EndMatch runs only once after leaving host mode or the level, because it resets
        // _levelKey to 0.
        if (!NetworkServer.active || !Match.InLevel)
        {
            if (_levelKey != 0) EndMatch();
            return;
        }
        var key = LevelManager.Instance.GetInstanceID();
        // A new LevelManager instance means a new level, so backpacks never carry over between
        // levels.
        if (key != _levelKey)
        {
            EndMatch();
            _levelKey = key;
            Plugin.Log.LogInfo("Backpack: partida nova; mochilas vazias.");
        }

        // The beacon is respawned whenever the reference is null, as long as networking is
        // enabled.
        if (_beacon == null && BackpackNet.NetworkingEnabled) SpawnBeacon();

        if (_pendingJoins.Count > 0) ProcessJoins();

        foreach (var bp in _backpacks.Values)
        {
            // A skipped backpack stays dirty, so it is sent on a later frame once the connection
            // is ready and has the mod.
            if (!bp.Dirty || bp.Conn == null || !BackpackNet.HasMod(bp.Conn) || !bp.Conn.isReady) continue;
            bp.Dirty = false;
            BackpackNet.SendTo(bp.Conn, bp.ToMessage());
        }
        if (Time.unscaledTime >= _nextPrune)
        {
            // Connections are pruned at most once per second.
            _nextPrune = Time.unscaledTime + 1f;
            BackpackNet.PruneConnections();
        }
    }

    private void SpawnBeacon()
    {
        _beacon = BackpackBeacon.Create(Vector3.zero, Quaternion.identity);
        // With ForceShown, Mirror shows the beacon to every client regardless of interest
        // management. Spawning it with BeaconAssetId lets clients create their own copy.
        _beacon.GetComponent<NetworkIdentity>().visibility = Visibility.ForceShown;
        NetworkServer.Spawn(_beacon, BackpackNet.BeaconAssetId);
        Plugin.Verbose("Backpack: farol da partida criado.");
    }

    /// <summary>Esvazia mochilas, conexões pendentes e remove o farol da cena da partida antiga.</summary>
    private void EndMatch()
    {
        if (_backpacks.Count > 0)
        {
            int withItems = 0;
            foreach (var bp in _backpacks.Values) withItems += bp.Used();
            Plugin.Log.LogInfo($"Backpack: fim da partida; {_backpacks.Count} mochilas ({withItems} espaços com itens) esvaziadas.");
        }
        _backpacks.Clear();
        _pendingJoins.Clear();
        // The beacon is destroyed only while the server is active, and errors are ignored. The
        // reference is dropped either way.
        if (_beacon != null && NetworkServer.active)
            try { NetworkServer.Destroy(_beacon); } catch { }
        _beacon = null;
        _levelKey = 0;
    }

    private void HandleHello(NetworkConnectionToClient conn, BackpackHelloMsg msg)
    {
        // Hellos are ignored outside a match or from a connection that isn't ready.
        if (_levelKey == 0 || conn == null || !conn.isReady) return;
        _pendingJoins[conn.connectionId] = msg;
    }

    /// <summary>
    /// Oi adiado: o oi pode chegar antes do personagem e do inventário existirem; fica pendente até estarem prontos ou a conexão sumir.
    /// </summary>
    private void ProcessJoins()
    {
        _joinDone.Clear();
        foreach (var kv in _pendingJoins)
        {
            // A connection that has disappeared is removed from the pending list.
            if (!NetworkServer.connections.TryGetValue(kv.Key, out var conn) || conn == null) { _joinDone.Add(kv.Key); continue; }
            // If the player object or inventory isn't ready yet, the hello stays pending and is
            // retried on the next Tick.
            if (!conn.isReady || !TryGetPlayer(conn, out var player) || player.InventorySystem == null || player.InventorySystem.player == null) continue;
            Join(conn, player, kv.Value);
            _joinDone.Add(kv.Key);
        }
        foreach (var id in _joinDone) _pendingJoins.Remove(id);
    }

    /// <summary>Cria a mochila do jogador ou devolve a que ele já tinha nesta partida.</summary>
    private void Join(NetworkConnectionToClient conn, FirstPersonController player, in BackpackHelloMsg msg)
    {
        var key = KeyOf(player, conn);
        // The slot count the client asks for is clamped to the range BaseSlots..MaxSlots.
        int slots = Mathf.Clamp(msg.Slots, Plugin.BaseSlots, Plugin.MaxSlots);
        if (_backpacks.TryGetValue(key, out var existing))
        {
            // A returning player keeps the contents. The connection is rebound so that
            // FindBackpack and the sends reach the new connection.
            existing.Conn = conn;
            existing.Grow(slots);
            Plugin.Log.LogInfo($"Backpack: {Match.PlayerName(player)} voltou; mochila de {existing.Slots} espaços devolvida ({existing.Used()} com itens).");
        }
        else
        {
            existing = new PlayerBackpack(key, Match.PlayerName(player), slots) { Conn = conn };
            _backpacks[key] = existing;
            Plugin.Log.LogInfo($"Backpack: {existing.Name} entrou com {existing.Slots} espaços.");
        }
        // Marking the backpack dirty means the next Tick sends the full state to the joining
        // client.
        existing.Dirty = true;
    }

    /// <summary>
    /// Uses playerID when it is nonzero. Otherwise the key sets the top bit and puts the connection
    /// id in the low 32 bits. Example: connection 5 gives 0x8000000000000005.
    /// </summary>
    private static ulong KeyOf(FirstPersonController player, NetworkConnectionToClient conn)
        => player.playerID != 0UL ? player.playerID : (0x8000000000000000UL | (uint)conn.connectionId);

    /// <summary>Mochila desse personagem nesta partida (null se não tiver).</summary>
    internal PlayerBackpack FindFor(FirstPersonController player)
    {
        if (_levelKey == 0 || player == null) return null;
        var conn = player.connectionToClient;
        // With a playerID the lookup goes straight to the dictionary. Without one it falls back to
        // a scan by connection.
        if (player.playerID != 0UL) return _backpacks.TryGetValue(player.playerID, out var found) ? found : null;
        if (conn == null) return null;
        return FindBackpack(conn);
    }

    private static bool TryGetPlayer(NetworkConnectionToClient conn, out FirstPersonController player)
    {
        player = null;
        return conn != null && conn.identity != null && conn.identity.TryGetComponent(out player);
    }

    /// <summary>
    /// A linear scan that matches on the connection reference stored by Join.
    /// </summary>
    private PlayerBackpack FindBackpack(NetworkConnectionToClient conn)
    {
        foreach (var bp in _backpacks.Values)
            if (bp.Conn == conn) return bp;
        return null;
    }

    private void HandleAction(NetworkConnectionToClient conn, BackpackActionMsg msg)
    {
        if (_levelKey == 0 || conn == null || !conn.isReady || !TryGetPlayer(conn, out var player)) return;
        // Actions are looked up by connection, so a player who has not finished joining gets no
        // response.
        var bp = FindBackpack(conn);
        if (bp == null) return;

        var refusal = default(Notice);
        switch (msg.Action)
        {
            case BackpackAction.Store:
                refusal = BackpackOps.Store(player, bp, msg);
                Log(bp, "guardou", msg, refusal);
                break;
            case BackpackAction.Take:
                refusal = BackpackOps.Take(player, bp, msg);
                Log(bp, "tirou", msg, refusal);
                break;
            case BackpackAction.Move:
                refusal = BackpackOps.Move(player, bp, msg);
                Log(bp, "moveu", msg, refusal);
                break;
            case BackpackAction.Sort:
                refusal = BackpackOps.Sort(player, bp);
                Plugin.Verbose($"Backpack: {bp.Name} organizou a mochila" + (refusal.Any ? $" (recusado: {refusal.Pt})" : "") + ".");
                break;
            case BackpackAction.Discard:
                int discarded = BackpackOps.Discard(bp, msg, out int discItems, out string discId, out int discCount);
                // If no entry matched, the player gets a notice that the backpack changed.
                if (discarded == 0) refusal = BackpackOps.BackpackChanged;
                else Plugin.Log.LogInfo($"Backpack: {bp.Name} jogou fora " +
                    (discarded == 1 ? $"{discCount}x {discId}" : $"{discarded} pilhas ({discItems} itens)") + " da mochila.");
                break;
        }
        if (refusal.Any) BackpackNet.Notify(conn, refusal);
        // The backpack is marked dirty even on refusal, so the client's view is brought back to
        // the host's state.
        bp.Dirty = true;
    }

    private static void Log(PlayerBackpack bp, string verb, in BackpackActionMsg msg, Notice refusal)
    {
        // Store, Take and Move are logged only when verbose logging is on.
        if (!Plugin.VerboseLog) return;
        Plugin.Log.LogInfo($"Backpack: {bp.Name} {verb} {msg.Amount}x {msg.ItemId} ({msg.From} → {msg.To})"
                           + (refusal.Any ? " — recusado: " + refusal.Pt : "."));
    }
}
