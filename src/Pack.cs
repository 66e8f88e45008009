/*
 * Keeps a fixed-length array of network object ids for each player index, one entry per pack slot,
 * and moves the matching game items between the hotbar, the hidden stowed state and the floor.
 * Clients only send requests. The host validates each one, with Swap and Move checked on a cloned
 * array by HostCheck, applies the result through ApplyState and sends the new array out with
 * Net.SendState. Every peer, host included, runs ApplyState on the states it receives and
 * ApplyFull on full snapshots carrying tier, lock, prices and all arrays. Drops and spills clear
 * ids from the live arrays before placing items on a ring around the player. Tick runs each frame
 * to clear lost items on the host, attach late arrivals on clients and keep stowed items hidden
 * and flagged with the player's room.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Backpack
{
    // Per-player pack state and its mutations. Host owns the authoritative arrays; clients
    // mirror them from the states it sends. One mutation path for everything: swap, move,
    // drop, unpack.
    internal static class Pack
    {
        /// <summary>
        /// Values start at 1. HostRequest sends Unpack and Drop to their own handlers and Swap and
        /// Move through HostCheck, which refuses any other value as "unknown op".
        /// </summary>
        internal enum Op : byte { Swap = 1, Move = 2, Unpack = 3, Drop = 4 }

        /// <summary>
        /// Arrays from Of always hold this many entries whatever the tier. Unlocked only limits
        /// which indices requests may use, and HostSetTier empties the higher ones when it shrinks.
        /// </summary>
        internal const int Slots = 16;              // hard max per pack; the wire state is this long
        internal const int RowSize = 4;             // one row's worth of slots
        internal const int MaxTier = 3;             // highest tier
        // Each player's pack. arrays[p][s] != 0 means the item with network id arrays[p][s]
        // is stowed in pack slot s; 0 means free.
        private static readonly Dictionary<int, ulong[]> Arrays = new Dictionary<int, ulong[]>();
        // Player indices whose array changed since the last state went out. Filled by Tick
        // when it clears a lost item, drained at the end of the same Tick.
        private static readonly HashSet<int> Dirty = new HashSet<int>();
        // The last state applied for each player.
        private static readonly Dictionary<int, ulong[]> HostView = new Dictionary<int, ulong[]>();

        internal static int Tier;                   // 0..MaxTier; one row unlocked per tier
        internal static readonly int[] Prices = { 150, 300, 450 };   // buying T+1; host's copy wins
        internal static bool Locked;                // no swaps, moves or drops
        internal static string LastRefusal = "";
        /// <summary>
        /// Refused counts host refusals. StatesApplied and FullsApplied count ApplyState and
        /// ApplyFull runs. Spills counts DropIds and Spill calls that put at least one item down.
        /// ClearSession zeroes all four.
        /// </summary>
        internal static int Refused, StatesApplied, FullsApplied, Spills;

        // What was last applied for a player, or null.
        internal static ulong[] LastFromHost(int p) => HostView.TryGetValue(p, out var v) ? v : null;

        /// <summary>
        /// Harmony's AccessTools looks these up by name once. Reselect and DropOnRing invoke them
        /// through reflection and log the inner exception if the call throws.
        /// </summary>
        private static readonly MethodInfo SwitchToItemSlotM =
            AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        private static readonly MethodInfo DropHeldItemM =
            AccessTools.Method(typeof(PlayerControllerB), "DropHeldItem");

        /// <summary>
        /// Prices[Tier] is the cost of reaching tier Tier+1. At Tier 0 with the defaults that is
        /// 150. At MaxTier the result is 0, since Prices has only three entries.
        /// </summary>
        internal static int NextPrice => Tier >= MaxTier ? 0 : Prices[Tier];
        /// <summary>
        /// Valid pack indices are 0..Unlocked-1. For example, Tier 1 gives 8, so slots 0..7.
        /// </summary>
        internal static int Unlocked => RowSize * (Tier + 1);     // 4 / 8 / 12 / 16

        internal static void ClearSession()
        {
            // The early exit looks only at Arrays, Tier and Locked. When those are already at
            // their defaults, prices and counters keep their current values.
            if (Arrays.Count == 0 && Tier == 0 && !Locked) return;     // already clear
            Arrays.Clear();
            Dirty.Clear();
            HostView.Clear();
            Tier = 0;
            Locked = false;
            // Each tier price reloads from its Plugin.RowPrice entry. A null entry leaves that
            // price as it is.
            for (int i = 0; i < MaxTier; i++)
                if (Plugin.RowPrice[i] != null)
                    Prices[i] = Plugin.RowPrice[i].Value;     // back to config until a Full says otherwise
            Spills = FullsApplied = StatesApplied = Refused = 0;
        }

        /// <summary>
        /// Creates a zeroed array on first use for any index, including unknown or negative ones.
        /// It returns the stored array itself, so a caller writing into it changes the pack
        /// directly.
        /// </summary>
        internal static ulong[] Of(int p)
        {
            if (!Arrays.TryGetValue(p, out var a)) Arrays[p] = a = new ulong[Slots];
            return a;
        }

        // Every player's array, with empty ones created.
        internal static Dictionary<int, ulong[]> AllArrays()
        {
            var ship = StartOfRound.Instance;
            // Without a StartOfRound player list it falls back to four player indices. The
            // dictionary returned is the live Arrays, not a copy.
            int n = ship != null && ship.allPlayerScripts != null ? ship.allPlayerScripts.Length : 4;
            for (int i = 0; i < n; i++) Of(i);
            return Arrays;
        }

        internal static PlayerControllerB Player(int p)
        {
            var ship = StartOfRound.Instance;
            // Returns null for an out-of-range index or when the round object isn't up. Callers
            // treat null as "not alive" or skip the player.
            return ship != null && ship.allPlayerScripts != null && p >= 0 && p < ship.allPlayerScripts.Length
                ? ship.allPlayerScripts[p] : null;
        }

        // netid -> spawned GrabbableObject, without the RPC path.
        internal static GrabbableObject Resolve(ulong id)
        {
            // An id of 0 marks a free slot and is never looked up. The item component may sit on
            // the network object or on one of its children.
            if (id == 0 || !Net.Online || Net.NM.SpawnManager == null) return null;
            if (!Net.NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) return null;
            return no.GetComponentInChildren<GrabbableObject>();
        }

        /// <summary>
        /// A null item or one without a NetworkObject maps to 0, the same value as a free slot.
        /// That is why an empty hand matches an expect of 0 in the host's checks.
        /// </summary>
        internal static ulong IdOf(GrabbableObject g) =>
            g != null && g.NetworkObject != null ? g.NetworkObjectId : 0;

        // Where a grabbed item is stowed, for anything that needs it back.
        internal static bool IsStowed(GrabbableObject g, out int player, out int slot)
        {
            player = slot = -1;
            var id = IdOf(g);
            if (id == 0) return false;
            // Linear search over every player's array. The first match wins.
            foreach (var kv in Arrays)
            {
                int s = Array.IndexOf(kv.Value, id);
                if (s >= 0) { player = kv.Key; slot = s; return true; }
            }
            return false;
        }

        internal static IEnumerable<GrabbableObject> Items(int p)
        {
            // Lazy. It creates no array for an unknown player and skips free slots and ids not
            // spawned on this peer.
            if (!Arrays.TryGetValue(p, out var a)) yield break;
            foreach (ulong id in a) { var g = Resolve(id); if (g != null) yield return g; }
        }

        /// <summary>
        /// Counts every non-zero id, including ones not yet spawned locally, so it can be larger
        /// than the number of items Items yields.
        /// </summary>
        internal static int Count(int p)
        {
            if (!Arrays.TryGetValue(p, out var a)) return 0;
            int n = 0;
            foreach (ulong id in a) if (id != 0) n++;
            return n;
        }

        // Why the local player can't use the pack right now, or null.
        internal static string LocalBlocker(PlayerControllerB me)
        {
            // Checks run in order and the first failing reason is returned. Only clients need
            // Hello.HostHasMod; the host skips that check.
            if (!Net.Online) return "offline";
            if (!Net.IsHost && !Hello.HostHasMod) return "Host doesn't have Backpack";
            if (Locked) return "Backpack locked for this lobby";
            if (me == null || !me.isPlayerControlled || me.isPlayerDead) return "not playing";
            if (me.isGrabbingObjectAnimation || me.inSpecialInteractAnimation ||
                me.activatingItem || me.inTerminalMenu) return "busy";
            return null;
        }

        // The inventory swap. Host applies and rebroadcasts. expect is the item we saw in
        // hand: the host only swaps what it knows is still there.
        internal static bool RequestSwap(int hand, int packSlot)
        {
            // Each check runs only while left is still null, so the first failure wins. Later
            // checks can index me.ItemSlots because LocalBlocker already returned a reason for a
            // null player.
            var me = GameNetworkManager.Instance?.localPlayerController;
            string left = LocalBlocker(me);
            if (left == null && (hand < 0 || hand >= me.ItemSlots.Length)) left = "no such hand slot";
            if (left == null && (packSlot < 0 || packSlot >= Unlocked)) left = "pack slot locked";
            var held = left == null ? me.ItemSlots[hand] : null;
            if (left == null && held != null && held.itemProperties.twoHanded)
                left = "Too big for the pack";
            // Uses the local mirror. With an empty hand, a swap only makes sense when the pack
            // slot has something to take. For example, hand 0 empty and pack slot 3 empty gives
            // "both empty", and nothing is sent.
            if (left == null && held == null && Of(Net.LocalIdx)[packSlot] == 0) left = "both empty";
            if (left != null)
            {
                Plugin.V($"Backpack: swap {hand}<->{packSlot} not sent: {left}");
                return false;
            }
            // Local arrays don't change here. They change only when the host's state comes back
            // through ApplyState. The expect value is 0 for an empty hand.
            Net.SendReq(Op.Swap, hand, packSlot, IdOf(held));
            return true;
        }

        internal static bool RequestStowHeld()
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me == null || me.currentItemSlot < 0 || me.currentItemSlot >= me.ItemSlots.Length) return false;
            // IndexOf returns the lowest zero. If that index is at or beyond Unlocked, every
            // unlocked slot is taken. For example, at Tier 0 with slots 0..3 full and slot 4 free,
            // free is 4, which is not below 4, so the pack counts as full.
            int free = Array.IndexOf(Of(Net.LocalIdx), 0UL);
            if (free < 0 || free >= Unlocked) { Plugin.V("Backpack: pack full"); return false; }
            return RequestSwap(me.currentItemSlot, free);
        }

        internal static bool RequestTake(int packSlot)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me == null || me.currentItemSlot < 0 || me.currentItemSlot >= me.ItemSlots.Length) return false;
            // Swaps with the currently selected hand slot. If that hand holds something, it goes
            // into packSlot in exchange.
            return RequestSwap(me.currentItemSlot, packSlot);
        }

        internal static bool RequestMove(int from, int to)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            // Move needs no expect value. Moving onto an occupied slot swaps the two ids on the
            // host.
            if (LocalBlocker(me) != null || from == to || from < 0 || to < 0 ||
                from >= Unlocked || to >= Unlocked) return false;
            Net.SendReq(Op.Move, from, to, 0);
            return true;
        }

        // One slot straight to the floor, without going through a hand first.
        internal static bool RequestDropOne(int slot)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (LocalBlocker(me) != null || slot < 0 || slot >= Unlocked ||
                Of(Net.LocalIdx)[slot] == 0) return false;
            // The slot's current id goes as expect, so the host refuses if the slot changed in the
            // meantime.
            Net.SendReq(Op.Drop, slot, 0, Of(Net.LocalIdx)[slot]);
            return true;
        }

        // Every slot onto the ground.
        internal static bool RequestUnpack()
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (LocalBlocker(me) != null || Count(Net.LocalIdx) == 0) return false;
            Net.SendReq(Op.Unpack, 0, 0, 0);
            return true;
        }

        // ---------------------------------------------------------- host intake

        internal static void HostRequest(int p, ulong sender, Op op, int a, int b, ulong expect)
        {
            // p is the player index and sender the requesting client. Refusals answer that sender
            // only; successes pass ulong.MaxValue in its place.
            if (op == Op.Unpack) { HostUnpack(p, sender); return; }
            if (op == Op.Drop) { HostDropOne(p, sender, a, expect); return; }
            // HostCheck works on a clone, so a refusal leaves Arrays untouched.
            string why = HostCheck(p, op, a, b, expect, out var next, out int hand, out ulong handId);
            if (why != null)
            {
                Refused++;
                LastRefusal = why;
                Plugin.V($"Backpack: refused {op}({a},{b}) from player {p}: {why}");
                // Put the requester's view back.
                if (p >= 0) Net.SendState(p, Of(p), -1, 0UL, sender);
                return;
            }
            // Applying before sending means the host's own objects have moved and Arrays already
            // holds next when the state goes out.
            ApplyState(p, next, hand, handId);
            Net.SendState(p, next, hand, handId, ulong.MaxValue);
        }

        // Unpack on the host: every occupied slot is dropped at the player's feet.
        private static void HostUnpack(int p, ulong sender)
        {
            var pl = Player(p);
            string why = Locked ? "locked" :
                pl == null || !pl.isPlayerControlled || pl.isPlayerDead ? "player not alive" :
                Count(p) == 0 ? "pack empty" : null;
            if (why != null)
            {
                Refused++;
                LastRefusal = why;
                Plugin.V($"Backpack: refused unpack from player {p}: {why}");
                if (p >= 0) Net.SendState(p, Of(p), -1, 0UL, sender);
                return;
            }
            var arr = Of(p);
            var gone = new List<(int, ulong)>();
            // All Slots entries are scanned, not just the unlocked ones, so nothing stored above
            // Unlocked is left behind.
            for (int s = 0; s < Slots; s++) if (arr[s] != 0) gone.Add((s, arr[s]));
            // HostDrop does nothing when Player(p) is null, but the checks above already refused
            // that case.
            HostDrop(p, gone);
            // Arrays hands out this same array, so this publishes the empty state.
            Net.SendState(p, Of(p), -1, 0UL, ulong.MaxValue);
        }

        // One slot, straight out. Refused unless the slot still holds what the asker saw.
        private static void HostDropOne(int p, ulong sender, int slot, ulong expect)
        {
            var pl = Player(p);
            var arr = Of(p);
            // Conditions are tested in order. For example, a request for slot 2 that saw id 42
            // while the slot now holds 57 is refused with a message naming both ids.
            string why = Locked ? "locked" :
                pl == null || !pl.isPlayerControlled || pl.isPlayerDead ? "player not alive" :
                slot < 0 || slot >= Unlocked ? "pack slot locked" :
                arr[slot] == 0 ? "slot empty" :
                arr[slot] != expect ? $"slot {slot} holds {arr[slot]}, asker saw {expect}" : null;
            if (why != null)
            {
                Refused++;
                LastRefusal = why;
                Plugin.V($"Backpack: refused drop of slot {slot} from player {p}: {why}");
                if (p >= 0) Net.SendState(p, arr, -1, 0UL, sender);
                return;
            }
            // expect equals arr[slot] at this point, so it is the id being dropped.
            HostDrop(p, new List<(int, ulong)> { (slot, expect) });
            Net.SendState(p, Of(p), -1, 0UL, ulong.MaxValue);
        }

        // Checks only: builds the next state on a clone and says why it can't be applied,
        // or null. The caller applies next.
        private static string HostCheck(int p, Op op, int a, int b, ulong expect,
            out ulong[] next, out int hand, out ulong handId)
        {
            next = null; hand = -1; handId = 0;
            if (Locked) return "locked";
            var pl = Player(p);
            if (pl == null || !pl.isPlayerControlled || pl.isPlayerDead) return "player not alive";
            var arr = Of(p);
            // Every change below goes into next; arr is only read.
            next = (ulong[])arr.Clone();

            if (op == Op.Move)
            {
                // Only ids are exchanged, so a move between two empty slots is accepted too.
                if (a < 0 || b < 0 || a >= Unlocked || b >= Unlocked || a == b) return "bad slots";
                (next[a], next[b]) = (next[b], next[a]);
                return null;
            }
            if (op != Op.Swap) return "unknown op";
            if (a < 0 || a >= pl.ItemSlots.Length) return "bad hand slot";
            if (b < 0 || b >= Unlocked) return "pack slot locked";
            if (pl.isGrabbingObjectAnimation) return "mid-grab";
            var h = pl.ItemSlots[a];
            // Refused when the hand changed since the asker looked. For example, if the asker saw
            // an empty hand (expect 0) but the hand now holds 42, the swap is refused.
            if (IdOf(h) != expect) return $"hand slot {a} holds {IdOf(h)}, asker saw {expect}";
            var pack = Resolve(arr[b]);
            // A stowed id must still resolve here and be held by this player. Otherwise the swap
            // is refused.
            if (arr[b] != 0 && (pack == null || pack.playerHeldBy != pl))
            {
                next[b] = 0;
                return "pack item gone";
            }
            if (h == null && pack == null) return "both empty";
            if (h != null)
            {
                if (h.itemProperties.twoHanded) return "two-handed";
                if (!h.isHeld || h.playerHeldBy != pl) return "hand item not held by the player";
                if (pl.ItemOnlySlot == h) return "utility slot item";
            }
            // For example, with hand 1 holding 42 and slot 2 holding 77, next[2] becomes 42, hand
            // is 1 and handId is 77, which tells ApplyState to put 77 into hand slot 1. An empty
            // hand writes 0.
            next[b] = IdOf(h);
            hand = a;
            handId = arr[b];
            return null;
        }

        internal static void HostSetTier(int tier)
        {
            if (!Net.IsHost) return;
            // Out-of-range tiers clamp, so 5 becomes 3. Growing only raises Tier; shrinking also
            // empties the slots above the new size first.
            int t = Mathf.Clamp(tier, 0, MaxTier);
            int unlocked = RowSize * (t + 1);
            if (t < Tier)
            {
                // Shrinking: items above the new size move down into free slots, or fall to the ground.
                foreach (var kv in AllArrays())
                {
                    var arr = kv.Value;
                    var gone = new List<(int, ulong)>();
                    for (int s = unlocked; s < Slots; s++)
                    {
                        if (arr[s] == 0) continue;
                        // The lowest zero may be a slot already emptied at or above unlocked. In
                        // that case there is no room below and the item joins the drop list. For
                        // example, going from tier 2 to 0 with slots 0..3 full, items in 4..11 are
                        // all dropped.
                        int free = Array.IndexOf(arr, 0UL);
                        if (free >= 0 && free < unlocked) { arr[free] = arr[s]; arr[s] = 0; }
                        else gone.Add((s, arr[s]));
                    }
                    if (gone.Count > 0) HostDrop(kv.Key, gone);
                }
            }
            Tier = t;
            Plugin.Log.LogInfo($"Backpack: tier {Tier} ({Unlocked} pack slots)");
            // The full state carries the new tier to every peer.
            Net.SendFull(ulong.MaxValue);
        }

        // Drops the items here at the player's position and tells everyone else to do the same.
        internal static void HostDrop(int p, List<(int slot, ulong id)> items)
        {
            var pl = Player(p);
            if (pl == null) return;
            // Position and yaw are read once and sent with the items, so every peer places them
            // from the same basePos.
            var pos = pl.transform.position;
            float yaw = pl.transform.eulerAngles.y;
            DropIds(p, items, pos, yaw);
            Net.SendDrop(p, items, pos, yaw);
        }

        // The drop itself, on host and clients alike. The ids leave the array first; each item
        // still pocketed by the player goes down on a ring around basePos.
        internal static void DropIds(int p, List<(int slot, ulong id)> items, Vector3 basePos, float yaw)
        {
            var pl = Player(p);
            var arr = Of(p);
            if (pl == null) return;
            var named = new List<string>();

            foreach (var it in items)
            {
                int slot = it.slot;
                ulong id = it.id;
                // Every copy of the id is cleared, not just the given slot, before the item is
                // looked up.
                for (int i = 0; i < Slots; i++) if (arr[i] == id) arr[i] = 0;
                var g = Resolve(id);
                // Vanilla's DiscardItemRpc got here first and cleared the holder; drop it as this player's.
                if (g != null && g.isHeld && g.playerHeldBy == null && Array.IndexOf(pl.ItemSlots, g) < 0)
                {
                    Plugin.V($"Backpack: {id} of p{p} was already discarded by vanilla's DiscardItemRpc; dropping it as p{p}'s");
                    g.playerHeldBy = pl;
                }
                // Only an item held by this player and outside the hotbar is dropped. One sitting
                // in a hotbar slot belongs to the hand and stays.
                if (g == null || !g.isHeld || g.playerHeldBy != pl || Array.IndexOf(pl.ItemSlots, g) >= 0)
                {
                    string state = g == null ? "not found" :
                        $"held {g.isHeld}, by {(g.playerHeldBy == null ? "nobody" : g.playerHeldBy.playerUsername)}, in hotbar {Array.IndexOf(pl.ItemSlots, g) >= 0}";
                    Plugin.V($"Backpack: not dropping {id} of p{p}: {state}");
                }
                else if (DropOnRing(pl, g, slot, true, false, basePos, basePos + Vector3.up * 1.6f,
                    new Vector3(0, yaw, 0), pl.isInHangarShipRoom, pl.isInElevator))
                {
                    // Weights count from 1, so an item of weight 1.2 adds 0.2. For example,
                    // carryWeight 1.5 falls to 1.3, clamped to 1..10.
                    pl.carryWeight = Mathf.Clamp(pl.carryWeight - (g.itemProperties.weight - 1f), 1f, 10f);
                    named.Add(id.ToString());
                }
            }
            if (named.Count > 0) { Spills++; Sfx.Spill(pl); Plugin.Log.LogInfo($"Backpack: {pl.playerUsername} dropped {named.Count} item(s) (unpack or locked rows) [{string.Join(",", named)}]"); }
        }

        // Vanilla's DropHeldItem with the item landing at ring position `s` around basePos.
        private static bool DropOnRing(PlayerControllerB pl, GrabbableObject g, int s, bool itemsFall, bool disconnecting,
            Vector3 basePos, Vector3 camPos, Vector3 camRot, bool inShip, bool inElev)
        {
            // Each slot turns 137.5 degrees further and sits 0.06 farther out. Slot 0 is 0.35
            // ahead along world forward; slot 3 is at 412.5, which is 52.5 degrees, and 0.53 out,
            // 0.9 above basePos. The yaw is not used for the target.
            float a = s * 137.5f;
            float dist = 0.35f + 0.06f * s;
            Vector3 target = basePos + Vector3.up * 0.9f + Quaternion.Euler(0, a, 0) * Vector3.forward * dist;
            try
            {
                // Arguments go by position and must match DropHeldItem's parameter list. A false
                // return lets callers leave the item out of their counts.
                DropHeldItemM.Invoke(pl, new object[]
                {
                    g, itemsFall, disconnecting,
                    basePos, target, new Vector3(0, a, 0),
                    camPos, camRot,
                    inShip, inElev,
                });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Backpack: dropping {g.name} failed: {e.InnerException ?? e}");
                return false;
            }
        }

        // Dev command, host only: fill the free unlocked slots with light one-handed scrap.
        internal static int HostFillOwnPack()
        {
            if (!Net.IsHost) return 0;
            var pl = GameNetworkManager.Instance?.localPlayerController;
            var ship = StartOfRound.Instance;
            if (pl == null || ship == null || ship.allItemsList == null) return 0;
            var arr = Of(Net.LocalIdx);
            var cheap = new List<Item>();
            // Candidates are one-handed scrap of weight at most 1.1 whose prefab carries a
            // GrabbableObject.
            foreach (var it in ship.allItemsList.itemsList)
                if (it != null && it.isScrap && !it.twoHanded && it.weight <= 1.1f &&
                    it.spawnPrefab != null && it.spawnPrefab.GetComponent<GrabbableObject>() != null)
                    cheap.Add(it);
            if (cheap.Count == 0) return 0;
            var container = RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null
                ? RoundManager.Instance.spawnedScrapContainer : ship.propsContainer;
            int added = 0;
            var bagRefs = new List<NetworkObjectReference>();
            var bagVals = new List<int>();
            for (int s = 0; s < Unlocked; s++)
            {
                if (arr[s] != 0) continue;
                // One random item per free unlocked slot is spawned just above the player, under
                // the scrap container when present, otherwise under the ship's props container.
                var item = cheap[UnityEngine.Random.Range(0, cheap.Count)];
                var obj = UnityEngine.Object.Instantiate(
                    item.spawnPrefab, pl.transform.position + Vector3.up, Quaternion.identity, container);
                var g = obj.GetComponent<GrabbableObject>();
                g.fallTime = 1f;
                g.hasHitGround = true;
                g.NetworkObject.Spawn(false);
                // Integer Random.Range excludes the maximum. For example, min 10, max 20 and
                // multiplier 0.4 with a roll of 15 gives 6, and the value never goes below 1.
                int value = Mathf.Max(1, (int)(UnityEngine.Random.Range(item.minValue, item.maxValue) *
                    RoundManager.Instance.scrapValueMultiplier));
                g.SetScrapValue(value);
                bagRefs.Add(g.NetworkObject);
                bagVals.Add(value);
                bool reswitch = false;
                // The new item is in no hotbar slot, so this only attaches it to the player. The
                // touched list is thrown away.
                TakeIntoPack(pl, g, new List<int>(), ref reswitch);
                KeepPocketed(pl, g);
                pl.carryWeight = Mathf.Clamp(pl.carryWeight + (item.weight - 1f), 1f, 10f);
                // Written straight into the host array without ApplyState. The SendFull below
                // carries it to the clients.
                arr[s] = g.NetworkObjectId;
                added++;
            }
            if (added > 0)
            {
                // Clients get the host's scrap values.
                RoundManager.Instance.SyncScrapValuesClientRpc(bagRefs.ToArray(), bagVals.ToArray());
                Net.SendFull(ulong.MaxValue);
            }
            return added;
        }

        internal static void HostLock()
        {
            // Locking drops nothing; it only blocks further swaps, moves, drops and unpacks. The
            // full state carries the flag.
            if (Locked) return;
            Locked = true;
            Net.SendFull(ulong.MaxValue);
        }

        // ------------------------------------------------------------ applying

        internal static void ApplyState(int p, ulong[] ids, int hand, ulong handId)
        {
            var pl = Player(p);
            var arr = Of(p);
            // HostView records every applied state, even when the player object is missing.
            HostView[p] = (ulong[])ids.Clone();
            // With no player object only the ids are copied and no game item is touched.
            if (pl == null) { Array.Copy(ids, arr, Slots); return; }

            bool reswitch = false;
            bool changed = false;
            // Compared before any mutation. The result only decides whether the sound plays.
            for (int i = 0; i < Slots; i++) if (ids[i] != arr[i]) { changed = true; break; }
            var touched = new List<int>();

            // Items that arrived in the array: take them out of the hotbar and into the pack.
            for (int s = 0; s < Slots; s++)
            {
                ulong id = ids[s];
                // Ids already somewhere in the old array are skipped, so a Move changes slot
                // positions without touching any item.
                if (id == 0 || Array.IndexOf(arr, id) >= 0) continue;
                var g = Resolve(id);
                if (g != null) TakeIntoPack(pl, g, touched, ref reswitch);
                else Plugin.V($"Backpack: state p{p}: {id} isn't spawned here yet; Tick attaches it when it is");
            }
            // Swap: the pack item goes to the hand slot.
            if (hand >= 0 && hand < pl.ItemSlots.Length && handId != 0 &&
                Array.IndexOf(arr, handId) >= 0 && Array.IndexOf(ids, handId) < 0)
            {
                var g = Resolve(handId);
                if (g != null)
                {
                    pl.ItemSlots[hand] = g;
                    g.playerHeldBy = pl;
                    touched.Add(hand);
                    // If the receiving slot is the selected one, Reselect re-equips it.
                    if (hand == pl.currentItemSlot) reswitch = true;
                }
            }
            // Items that left the array without going to a hand; their drop comes separately.
            for (int s = 0; s < Slots; s++)
            {
                ulong id = arr[s];
                // The item that went to the hand is not treated as leaving the pack.
                if (id == 0 || Array.IndexOf(ids, id) >= 0 || id == handId) continue;
                var g = Resolve(id);
                if (g != null && g.isHeld && g.playerHeldBy == pl && Array.IndexOf(pl.ItemSlots, g) < 0)
                    Plugin.V($"Backpack: {id} left p{p}'s pack (slot {s}) but is still pocketed here; waiting for its drop");
            }
            // Copies into the stored array so the same object stays in Arrays.
            Array.Copy(ids, arr, Slots);

            if (reswitch) Reselect(pl);
            // Every stowed item is hidden again; KeepPocketed leaves the one in hand alone.
            foreach (var id in ids) { var g = Resolve(id); if (g != null) KeepPocketed(pl, g); }
            bool mine = pl == GameNetworkManager.Instance?.localPlayerController;
            if (mine) RefreshIcons(pl, touched);
            // A Move changes ids but uses no hand and touches no hotbar slot, so it plays no
            // sound.
            if (changed && (hand >= 0 || handId != 0 || touched.Count > 0)) Sfx.Stowed(pl, !mine);
            StatesApplied++;
            Plugin.V($"Backpack: state p{p} [{string.Join(",", ids)}] hand {hand}<-{handId}; slots [{string.Join(",", Array.ConvertAll(pl.ItemSlots, x => IdOf(x)))}] current {pl.currentItemSlot}");
        }

        internal static void ApplyFull(int tier, bool locked, int[] prices, Dictionary<int, ulong[]> all)
        {
            Tier = Mathf.Clamp(tier, 0, MaxTier);
            // Prices are replaced only when exactly MaxTier values arrive.
            if (prices != null && prices.Length == MaxTier) Array.Copy(prices, Prices, MaxTier);  // host config wins
            Locked = locked;
            // Players missing from the snapshot get an all-empty state, iterated over a copy of
            // the keys taken first.
            foreach (int p in new List<int>(Arrays.Keys)) if (!all.ContainsKey(p)) ApplyState(p, new ulong[Slots], -1, 0);
            foreach (var kv in all) ApplyState(kv.Key, kv.Value, -1, 0);
            // carryWeight isn't synced for other players; recount it from what they carry.
            foreach (var kv in all) RecountRemoteWeight(kv.Key);
            FullsApplied++;
            Plugin.V($"Backpack: full state, tier {Tier}, locked {Locked}, {all.Count} players");
        }

        private static void RecountRemoteWeight(int p)
        {
            var pl = Player(p);
            if (pl == null || pl == GameNetworkManager.Instance?.localPlayerController || !pl.isPlayerControlled) return;
            // Weights count from 1. For example, hotbar items of 1.2 and 1.0 plus a stowed 1.5
            // give 1 + 0.2 + 0 + 0.5 = 1.7.
            float weight = 1f;
            foreach (var g in pl.ItemSlots)
                if (g != null && g.itemProperties != null) weight += g.itemProperties.weight - 1f;
            if (pl.ItemOnlySlot != null && pl.ItemOnlySlot.itemProperties != null)
                weight += pl.ItemOnlySlot.itemProperties.weight - 1f;
            foreach (ulong id in Of(p))
            {
                var g = id == 0 ? null : Resolve(id);
                if (g != null && g.itemProperties != null) weight += g.itemProperties.weight - 1f;
            }
            pl.carryWeight = Mathf.Clamp(weight, 1f, 10f);
        }

        // Takes an item out of the hotbar (and utility slot) and attaches it to the player.
        private static void TakeIntoPack(PlayerControllerB pl, GrabbableObject g, List<int> touched, ref bool reswitch)
        {
            // Clears every hotbar slot holding g, not only the first, and marks each for an icon
            // refresh.
            for (int i = 0; i < pl.ItemSlots.Length; i++)
            {
                if (pl.ItemSlots[i] != g) continue;
                pl.ItemSlots[i] = null;
                touched.Add(i);
                if (i == pl.currentItemSlot) reswitch = true;
            }
            if (pl.ItemOnlySlot == g)
            {
                pl.ItemOnlySlot = null;
                if (pl.currentItemSlot == 50) reswitch = true;   // utility slot index
            }
            // Items already held by this player keep their parent and flags. Otherwise the item is
            // parented to the local holder for the owner and the server holder for everyone else,
            // with physics off.
            if (!g.isHeld || g.playerHeldBy != pl)
            {
                g.isHeld = true;
                g.hasHitGround = false;
                g.playerHeldBy = pl;
                g.parentObject = pl.IsOwner ? pl.localItemHolder : pl.serverItemHolder;
                g.EnablePhysics(false);
                g.isInFactory = pl.isInsideFactory;
                g.isInElevator = pl.isInElevator;
                g.isInShipRoom = pl.isInHangarShipRoom;
                if (Net.IsHost) g.heldByPlayerOnServer = true;
            }
        }

        // Hides a stowed item and switches off a stowed flashlight.
        private static void KeepPocketed(PlayerControllerB pl, GrabbableObject g, bool meshes = true)
        {
            // The item in hand stays visible. With meshes false only the flashlight shutdown below
            // runs, which is how Tick rechecks pocketed flashlights.
            if (pl.currentlyHeldObjectServer == g) return;
            g.isPocketed = true;
            if (meshes) g.EnableItemMeshes(false);
            if (g is FlashlightItem light &&
                (light.isBeingUsed || light.usingPlayerHelmetLight || pl.pocketedFlashlight == light))
            {
                light.isBeingUsed = false;
                light.usingPlayerHelmetLight = false;
                if (light.flashlightBulb != null) light.flashlightBulb.enabled = false;
                if (light.flashlightBulbGlow != null) light.flashlightBulbGlow.enabled = false;
                if (pl.pocketedFlashlight == light)
                {
                    pl.pocketedFlashlight = null;
                    if (pl.helmetLight != null) pl.helmetLight.enabled = false;
                }
            }
        }

        private static void Reselect(PlayerControllerB pl)
        {
            try
            {
                // Re-runs the switch to the slot already selected, so the hand shows whatever that
                // slot now holds.
                SwitchToItemSlotM.Invoke(pl, new object[] { pl.currentItemSlot, null });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Backpack: SwitchToItemSlot({pl.currentItemSlot}) failed: {e.InnerException ?? e}");
            }
        }

        private static void RefreshIcons(PlayerControllerB pl, List<int> slots)
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.itemSlotIcons == null) return;
            foreach (int s in slots)
            {
                // Slots beyond either the HUD icon array or the hotbar are skipped.
                if (s < 0 || s >= hud.itemSlotIcons.Length || s >= pl.ItemSlots.Length) continue;
                var g = pl.ItemSlots[s];
                hud.itemSlotIcons[s].enabled = g != null;
                if (g != null) hud.itemSlotIcons[s].sprite = g.itemProperties.itemIcon;
            }
        }

        // Death or disconnect: every pack item goes down around the player. Synced values are
        // used when a position came with them.
        internal static void Spill(PlayerControllerB pl, bool itemsFall, bool disconnecting, bool setInShip, bool setInElevator,
            Vector3 syncedPlayerPosition, Vector3 syncedPlayerCamPosition, Vector3 syncedPlayerCamRotation)
        {
            int p = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, pl);
            // TryGetValue is used so a player with no pack gets no array created.
            if (p < 0 || !Arrays.TryGetValue(p, out var arr)) return;
            bool any = false;
            foreach (ulong id in arr) if (id != 0) { any = true; break; }
            if (!any) return;

            // A zero position means no synced values came, so the player's own transform is used
            // instead.
            bool synced = syncedPlayerPosition != default(Vector3);
            Vector3 pos = synced ? syncedPlayerPosition : pl.transform.position;
            Vector3 camPos = synced && syncedPlayerCamPosition != default(Vector3)
                ? syncedPlayerCamPosition : pos + Vector3.up * 1.6f;
            Vector3 camRot = synced ? syncedPlayerCamRotation : new Vector3(0, pl.transform.eulerAngles.y, 0);
            bool inShip = synced ? setInShip : pl.isInHangarShipRoom;
            bool inElev = synced ? setInElevator : pl.isInElevator;

            int dropped = 0;
            var named = new List<string>();
            for (int s = 0; s < Slots; s++)
            {
                var g = Resolve(arr[s]);
                // Every slot is cleared, whether or not its item resolved or dropped.
                arr[s] = 0;
                if (g != null && DropOnRing(pl, g, s, itemsFall, disconnecting, pos, camPos, camRot, inShip, inElev))
                {
                    dropped++;
                    named.Add($"{g.NetworkObjectId}");
                }
            }
            if (dropped > 0)
            {
                Spills++;
                // Disconnects drop silently.
                if (!disconnecting) Sfx.Spill(pl);
                string how = disconnecting ? "disconnect" : synced ? "synced drop" : "drop";
                Plugin.Log.LogInfo($"Backpack: {pl.playerUsername} spilled {dropped} pack item(s) ({how}, fall {itemsFall}) [{string.Join(",", named)}]");
            }
        }

        // The player changed room; stowed items follow.
        internal static void SyncFlags(PlayerControllerB pl, bool inShipRoom, bool inElevator)
        {
            int p = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, pl);
            if (p < 0) return;
            foreach (var g in Items(p))
            {
                if (g.playerHeldBy != pl) continue;
                // SetItemInElevator runs only when the ship-room flag differs. The elevator and
                // factory flags are set directly.
                if (g.isInShipRoom != inShipRoom) pl.SetItemInElevator(inShipRoom, inElevator, g);
                g.isInElevator = inElevator;
                g.isInFactory = pl.isInsideFactory;
            }
        }

        // Once a frame: the host clears slots whose item is gone or no longer held; clients
        // attach items that arrived late; everyone keeps stowed items hidden and in the
        // player's room.
        internal static void Tick()
        {
            var ship = StartOfRound.Instance;
            if (ship == null || ship.allPlayerScripts == null) return;
            foreach (var kv in Arrays)
            {
                var pl = Player(kv.Key);
                if (pl == null) continue;
                var arr = kv.Value;
                for (int s = 0; s < Slots; s++)
                {
                    if (arr[s] == 0) continue;
                    var g = Resolve(arr[s]);
                    // An item that is missing, not held, or held by someone else counts as lost.
                    if (g == null || !g.isHeld || g.playerHeldBy != pl)
                    {
                        if (Net.IsHost)
                        {
                            string what = g == null ? "is gone" : "is no longer held by " + pl.playerUsername;
                            Plugin.Log.LogWarning($"Backpack: p{kv.Key} slot {s}: item {arr[s]} {what}; clearing");
                            arr[s] = 0;
                            Dirty.Add(kv.Key);
                        }
                        else if (g != null && (!g.isHeld || g.playerHeldBy == null))
                        {
                            bool reswitch = false;
                            TakeIntoPack(pl, g, new List<int>(), ref reswitch);
                            KeepPocketed(pl, g);
                        }
                        continue;
                    }
                    // Pocketed flashlights are rechecked every frame without touching meshes.
                    if (pl.currentlyHeldObjectServer != g)
                    {
                        if (!g.isPocketed) KeepPocketed(pl, g);
                        else if (g is FlashlightItem) KeepPocketed(pl, g, false);
                    }
                    if (g.isInShipRoom != pl.isInHangarShipRoom)
                        pl.SetItemInElevator(pl.isInHangarShipRoom, pl.isInElevator, g);
                    g.isInElevator = pl.isInElevator;
                    g.isInFactory = pl.isInsideFactory;
                }
            }
            if (Dirty.Count > 0)
            {
                // Each changed player is sent once after the whole scan, however many of their
                // slots were cleared.
                foreach (int p in Dirty) Net.SendState(p, Of(p), -1, 0UL, ulong.MaxValue);
                Dirty.Clear();
            }
        }
    }
}
