/*
 * Carries the backpack state between host and clients over Netcode named messages. Register hooks
 * the connect and disconnect callbacks and adds one handler per message name. Each handler checks
 * the local role first, so clients ignore host-bound messages and the host ignores client-bound
 * ones. It then reads fields in the order the matching Send method wrote them and passes them to
 * Pack, Shop or Hello. On the host, the Send methods either call the local handler directly or
 * write once and deliver to one client or to every client Hello reports as modded.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Backpack;

/// Network messages. Host is authoritative; clients request, host replies with state.
/// Wire layout (all little-endian):
///   Hello   client→host  str modVersion
///   Welcome host→client  str modVersion                 (absence = client not modded)
///   Req     client→host  u8 op, i32 slot, i32 handSlot, u64 expectHandId
///   Ask     client→host  (empty; "send me your array" — recovery)
///   State   host→client  i32 player, i32 hand, u64 handId, u64[16] slots
///   Full    host→client  i32 tier, u8 locked, i32[3] prices, i32 n, (i32 player, u64[16])×n
///   Drop    host→client  i32 player, i32 n, (i32 handSlot, u64 realId)×n, Vec3 at, float yaw
///   Buy     client→host  i32 tier
///   Note    host→client  str text
internal static class Net
{
    /// <summary>
    /// Both ends must use the same strings, since handlers are looked up by name alone.
    /// </summary>
    internal const string HelloMsg = "Backpack.Hello", WelcomeMsg = "Backpack.Welcome",
        ReqMsg = "Backpack.Req", AskMsg = "Backpack.Ask", StateMsg = "Backpack.State",
        FullMsg = "Backpack.Full", DropMsg = "Backpack.Drop", BuyMsg = "Backpack.Buy",
        NoteMsg = "Backpack.Note";

    internal static NetworkManager NM => NetworkManager.Singleton;
    /// <summary>
    /// When this is false, ToHost returns without sending, so requests made while offline are lost.
    /// </summary>
    internal static bool Online => NM != null && NM.IsListening && NM.CustomMessagingManager != null;
    internal static bool IsHost => Online && NM.IsServer;

    /// <summary>
    /// These two fields record which manager instances were already hooked, so repeated Register
    /// calls add nothing twice and a replaced singleton gets hooked afresh.
    /// </summary>
    static CustomMessagingManager _registeredOn;
    static NetworkManager _callbacksOn;

    internal static void Register()
    {
        var nm = NM;
        if (nm == null)
        {
            return;
        }
        if (_callbacksOn != nm)
        {
            nm.OnClientConnectedCallback += Hello.OnClientConnected;
            nm.OnClientDisconnectCallback += Hello.OnClientDisconnected;
            _callbacksOn = nm;
        }
        // Handlers are tracked apart from callbacks because CustomMessagingManager can still be
        // null when callbacks are hooked; a later Register call then finishes the job.
        if (nm.CustomMessagingManager == null || _registeredOn == nm.CustomMessagingManager)
        {
            return;
        }
        var mm = nm.CustomMessagingManager;
        mm.RegisterNamedMessageHandler(HelloMsg, (s, r) => { if (!IsHost) return;
            r.ReadValueSafe(out string v); Hello.HostGotHello(s, v); });
        mm.RegisterNamedMessageHandler(WelcomeMsg, (s, r) => { if (IsHost) return;
            r.ReadValueSafe(out string v); Hello.ClientGotWelcome(v); });
        // The sender goes through PlayerOf, so an unknown client reaches HostRequest as player -1.
        mm.RegisterNamedMessageHandler(ReqMsg, (s, r) => { if (!IsHost) return;
            r.ReadValueSafe(out byte op); r.ReadValueSafe(out int slot); r.ReadValueSafe(out int hand); r.ReadValueSafe(out ulong id);
            Pack.HostRequest(PlayerOf(s), s, (Pack.Op)op, slot, hand, id); });
        // Ask carries no payload; the host replies with a Full to that sender only.
        mm.RegisterNamedMessageHandler(AskMsg, (s, r) => { if (IsHost) SendFull(s); });
        mm.RegisterNamedMessageHandler(StateMsg, (s, r) => { if (IsHost) return;
            r.ReadValueSafe(out int p); r.ReadValueSafe(out int hand); r.ReadValueSafe(out ulong handId);
            // A State carries exactly Pack.Slots ids, so the read count must match the count
            // SendState writes.
            var ids = new ulong[Pack.Slots];
            for (int i = 0; i < Pack.Slots; i++) r.ReadValueSafe(out ids[i]);
            Pack.ApplyState(p, ids, hand, handId); });
        mm.RegisterNamedMessageHandler(FullMsg, (s, r) => { if (IsHost) return;
            r.ReadValueSafe(out int tier); r.ReadValueSafe(out bool locked);
            var prices = new int[Pack.MaxTier]; for (int i = 0; i < Pack.MaxTier; i++) r.ReadValueSafe(out prices[i]);
            // n comes from the host; each of the n entries is read as a player index followed by
            // Pack.Slots ids.
            r.ReadValueSafe(out int n);
            // A player index repeated in the payload overwrites the earlier entry.
            var all = new Dictionary<int, ulong[]>();
            for (int k = 0; k < n; k++) { r.ReadValueSafe(out int p); var ids = new ulong[Pack.Slots];
                for (int i = 0; i < Pack.Slots; i++) r.ReadValueSafe(out ids[i]); all[p] = ids; }
            Pack.ApplyFull(tier, locked, prices, all); });
        mm.RegisterNamedMessageHandler(DropMsg, (s, r) => { if (IsHost) return;
            r.ReadValueSafe(out int p); r.ReadValueSafe(out int n);
            var items = new List<(int slot, ulong id)>();
            for (int i = 0; i < n; i++) { r.ReadValueSafe(out int slot); r.ReadValueSafe(out ulong id); items.Add((slot, id)); }
            // Position and yaw follow the item list, matching the order SendDrop writes them.
            r.ReadValueSafe(out Vector3 at); r.ReadValueSafe(out float yaw);
            Plugin.V($"Backpack: drop message for p{p}: [{string.Join(",", items.ConvertAll(x => x.id))}] at {at}");
            Pack.DropIds(p, items, at, yaw); });
        mm.RegisterNamedMessageHandler(BuyMsg, (s, r) => { if (!IsHost) return;
            r.ReadValueSafe(out int tier); Shop.HostBuy(s, tier); });
        mm.RegisterNamedMessageHandler(NoteMsg, (s, r) => { if (IsHost) return;
            r.ReadValueSafe(out string t); Shop.ShowNote(t); });
        _registeredOn = mm;
        Plugin.Log.LogInfo("Backpack: messages registered.");
    }

    /// playerIndex for a sender; -1 if unknown
    internal static int PlayerOf(ulong clientId)
    {
        var s = StartOfRound.Instance;
        if (s == null)
        {
            return -1;
        }
        // The host's own client id maps to the local player index instead of going through
        // ClientPlayerList.
        if (clientId == NetworkManager.ServerClientId)
        {
            return LocalIdx;
        }
        // A missing list or an unlisted client both yield -1.
        return s.ClientPlayerList != null && s.ClientPlayerList.TryGetValue(clientId, out var i) ? i : -1;
    }

    // ---------- send ----------

    internal static int LocalIdx => (int)(GameNetworkManager.Instance?.localPlayerController?.playerClientId ?? 0UL);

    internal static void SendHello()
    {
        using var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(PluginInfo.Version);
        ToHost(HelloMsg, w);
    }

    internal static void SendReq(Pack.Op op, int a, int b, ulong expect)
    {
        // On the host, the request runs in place with sender 0, which is
        // NetworkManager.ServerClientId, so no message is sent to itself.
        if (IsHost) { Pack.HostRequest(LocalIdx, 0, op, a, b, expect); return; }
        using var w = new FastBufferWriter(32, Allocator.Temp);
        // The payload is 1 + 4 + 4 + 8 = 17 bytes, which fits the 32-byte writer.
        w.WriteValueSafe((byte)op); w.WriteValueSafe(a); w.WriteValueSafe(b); w.WriteValueSafe(expect);
        ToHost(ReqMsg, w);
    }

    internal static void SendBuy(int tier)
    {
        // The host buys locally with sender 0, just as SendReq does.
        if (IsHost) { Shop.HostBuy(0, tier); return; }
        using var w = new FastBufferWriter(8, Allocator.Temp);
        w.WriteValueSafe(tier);
        ToHost(BuyMsg, w);
    }

    internal static void SendAsk()
    {
        if (IsHost) return;
        // Nothing is written; the message name alone is the request.
        using var w = new FastBufferWriter(4, Allocator.Temp);
        ToHost(AskMsg, w);
    }

    static void ToHost(string msg, FastBufferWriter w)
    {
        if (!Online) return;
        NM.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w);
    }

    internal static void SendWelcome(ulong to)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(PluginInfo.Version);
        // No Online or IsHost check is made here, so the caller must already know the messaging
        // manager exists.
        NM.CustomMessagingManager.SendNamedMessage(WelcomeMsg, to, w);
    }

    internal static void SendState(int player, ulong[] ids, int hand, ulong handId, ulong to = ulong.MaxValue)
    {
        if (!IsHost) return;
        // Buffer size 144 is 4 + 4 + 8 header bytes plus 16 × 8 id bytes, which assumes Pack.Slots
        // is 16.
        using var w = new FastBufferWriter(144, Allocator.Temp);
        w.WriteValueSafe(player); w.WriteValueSafe(hand); w.WriteValueSafe(handId);
        for (int i = 0; i < Pack.Slots; i++) w.WriteValueSafe(ids[i]);
        // A targeted send to the host's own id is dropped, because the host already holds this
        // state. With to = 0, nothing is sent.
        if (to != ulong.MaxValue) { if (to != NetworkManager.ServerClientId) NM.CustomMessagingManager.SendNamedMessage(StateMsg, to, w); return; }
        // Broadcast only to clients we know run the mod: a conforming message would disconnect a vanilla one.
        foreach (var c in Hello.ModdedClients()) NM.CustomMessagingManager.SendNamedMessage(StateMsg, c, w);
    }

    internal static void SendFull(ulong to = ulong.MaxValue)
    {
        if (!IsHost) return;
        var all = Pack.AllArrays();
        // Each entry is 4 index bytes plus 16 × 8 id bytes, which gives 132. The 65536 maximum
        // lets the writer grow past this estimate.
        using var w = new FastBufferWriter(16 + all.Count * 132, Allocator.Temp, 65536);
        w.WriteValueSafe(Pack.Tier); w.WriteValueSafe(Pack.Locked);
        for (int i = 0; i < Pack.MaxTier; i++) w.WriteValueSafe(Pack.Prices[i]);
        w.WriteValueSafe(all.Count);
        foreach (var kv in all)
        {
            w.WriteValueSafe(kv.Key);
            for (int i = 0; i < Pack.Slots; i++) w.WriteValueSafe(kv.Value[i]);
        }
        // Fragmented delivery is used because the payload grows with the player count and can
        // exceed one packet. With 4 players it is about 550 bytes.
        if (to != ulong.MaxValue) { if (to != NetworkManager.ServerClientId) NM.CustomMessagingManager.SendNamedMessage(FullMsg, to, w, NetworkDelivery.ReliableFragmentedSequenced); return; }
        foreach (var c in Hello.ModdedClients()) NM.CustomMessagingManager.SendNamedMessage(FullMsg, c, w, NetworkDelivery.ReliableFragmentedSequenced);
    }

    internal static void SendDrop(int player, List<(int slot, ulong id)> items, Vector3 at, float yaw)
    {
        if (!IsHost) return;
        // The 24 bytes cover the player, count, Vector3 and yaw, and each item adds 12 (4 for the
        // slot, 8 for the id). Three items need 60 bytes.
        using var w = new FastBufferWriter(24 + 12 * items.Count, Allocator.Temp);
        w.WriteValueSafe(player); w.WriteValueSafe(items.Count);
        foreach (var (slot, id) in items) { w.WriteValueSafe(slot); w.WriteValueSafe(id); }
        w.WriteValueSafe(at); w.WriteValueSafe(yaw);
        // The recipient set is copied once so that the log line and the sends use the same list.
        var to = new List<ulong>(Hello.ModdedClients());
        Plugin.V($"Backpack: sending drop of p{player} [{string.Join(",", items.ConvertAll(x => x.id))}] to clients [{string.Join(",", to)}]");
        foreach (var c in to) NM.CustomMessagingManager.SendNamedMessage(DropMsg, c, w);
    }

    internal static void SendNote(ulong to, string text)
    {
        if (!IsHost) return;
        // A note addressed to the host itself is shown directly, without a message.
        if (to == NetworkManager.ServerClientId)
        {
            Shop.ShowNote(text);
            return;
        }
        using var w = new FastBufferWriter(256, Allocator.Temp);
        w.WriteValueSafe(text);
        NM.CustomMessagingManager.SendNamedMessage(NoteMsg, to, w);
    }
}
