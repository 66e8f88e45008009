/*
 * Exercises the server-side backpack rules directly, with no network or running match. Player
 * builds an inventory holding three registered item types, Pack builds a backpack, and Msg
 * describes one drag between them. Each test calls a BackpackOps action on these and then reads
 * inventory entries and backpack slots back through Entry and Slot, treating a Notice whose Any is
 * false as success. The last test instead writes messages with Mirror's writer and reads them back
 * after registering the backpack serializers.
 */
extern alias sw;
using System.Collections.Generic;
using System.Reflection;
using Ixvano;
using UnityEngine;
using Xunit;
using BackpackOps = sw::Backpack.Server.BackpackOps;
using PlayerBackpack = sw::Backpack.Server.PlayerBackpack;
using ActionMsg = sw::Backpack.Net.BackpackActionMsg;
using Notice = sw::Backpack.Net.Notice;
using BackpackNet = sw::Backpack.Net.BackpackNet;

namespace Backpack.Tests
{
    /// <summary>BackpackOps' rules, called in-process against a stand-in player (bag entries 2..13, 13 kept for potions).</summary>
    public class StonewardsRulesTests
    {
        /// <summary>
        /// Builds a player whose inventory holds the given (entry, id, count) triples, so each test
        /// starts from exactly the bag it lists.
        /// </summary>
        static FirstPersonController Player(params (int entry, string id, int count)[] bag)
        {
            sw::Backpack.Plugin.Log ??= new BepInEx.Logging.ManualLogSource("Backpack");
            // ItemManager.Instance outlives a single test, so the three item types are registered
            // only once per process; copper and iron stack to 20, and the sword's limit of 1 makes
            // it non-stackable.
            if (ItemManager.Instance == null)
            {
                var items = new GameObject("Items").AddComponent<ItemManager>();
                foreach (var (id, stack, rarity) in new[] { ("ORE_COPPER", 20, Rarity.Common), ("ORE_IRON", 20, Rarity.Uncommon), ("SWORD_STEEL", 1, Rarity.Rare) })
                {
                    var data = ScriptableObject.CreateInstance<ItemDataSO>();
                    data.itemID = id; data.nameEn = id; data.isStackable = stack > 1; data.maxStackSize = stack; data.Rarity = rarity;
                    items.items.Add(data);
                }
            }
            var go = new GameObject("Player");
            var player = go.AddComponent<FirstPersonController>();
            var inv = go.AddComponent<InventorySystem>();
            inv.player = player;
            // Twelve entries are built, and entry 13 is limited to POTION_HEALTH; the swap test's
            // refused Take into entry 13 relies on that limit.
            inv.Build(12, new Dictionary<int, string> { { 13, "POTION_HEALTH" } });
            foreach (var (entry, id, count) in bag)
            {
                // The entry is read, changed and written back rather than edited in place, so the
                // new id and count reach the inventory's list.
                var e = inv.InventoryEntries[entry];
                e.itemID = id; e.count = count;
                inv.InventoryEntries[entry] = e;
            }
            return player;
        }

        /// <summary>
        /// Fills a backpack of the given slot count through Set; that count is what the rules check
        /// slot numbers against, so slot 7 in a three-slot pack is out of range.
        /// </summary>
        static PlayerBackpack Pack(int slots, params (int slot, string id, int count)[] content)
        {
            var bp = new PlayerBackpack(1, "p", slots);
            foreach (var (slot, id, count) in content) bp.Set(slot, id, count);
            return bp;
        }

        /// <summary>
        /// ToItemId is the item the sender expects at the target, empty for an empty target; when
        /// it no longer matches, the action answers "The backpack changed." and does nothing.
        /// </summary>
        static ActionMsg Msg(int from, int to, string id, string toId, int amount) => new ActionMsg { From = from, To = to, ItemId = id, ToItemId = toId, Amount = amount };
        static (string, int) Entry(FirstPersonController p, int i) => (p.InventorySystem.InventoryEntries[i].itemID, p.InventorySystem.InventoryEntries[i].count);
        static (string, int) Slot(PlayerBackpack bp, int i) => (bp.Ids[i], bp.Counts[i]);

        [Fact]
        public void StackLimits_MoveOnlyWhatFits()
        {
            // Entry 2 holds 25 iron, over the 20 limit, so storing it into empty slot 0 moves 20
            // and leaves 5; slot 1 has 15 of 20, so storing entry 3's 20 moves only 5.
            var p = Player((2, "ORE_IRON", 25), (3, "ORE_IRON", 20), (4, "SWORD_STEEL", 1));
            var bp = Pack(3, (1, "ORE_IRON", 15), (2, "SWORD_STEEL", 1));
            // An empty slot takes one full stack; a partial one only its room.
            Assert.False(BackpackOps.Store(p, bp, Msg(2, 0, "ORE_IRON", "", 25)).Any);
            Assert.Equal(("ORE_IRON", 20), Slot(bp, 0));
            Assert.Equal(("ORE_IRON", 5), Entry(p, 2));
            Assert.False(BackpackOps.Store(p, bp, Msg(3, 1, "ORE_IRON", "ORE_IRON", 20)).Any);
            Assert.Equal(("ORE_IRON", 20), Slot(bp, 1));
            Assert.Equal(("ORE_IRON", 15), Entry(p, 3));
            // A full stackable slot says so; a full single-item slot refuses quietly.
            Assert.Equal("That slot is full.", BackpackOps.Store(p, bp, Msg(3, 1, "ORE_IRON", "ORE_IRON", 1)).En);
            Assert.False(BackpackOps.Store(p, bp, Msg(4, 2, "SWORD_STEEL", "SWORD_STEEL", 1)).Any);
            Assert.Equal(("SWORD_STEEL", 1), Entry(p, 4));
            // Taking into a stack with room fills it to the limit.
            Assert.False(BackpackOps.Take(p, bp, Msg(0, 3, "ORE_IRON", "ORE_IRON", 20)).Any);
            // Taking slot 0's 20 into entry 3, which holds 15, moves only 5, so 15 stay in the
            // slot.
            Assert.Equal(("ORE_IRON", 20), Entry(p, 3));
            Assert.Equal(("ORE_IRON", 15), Slot(bp, 0));
        }

        [Fact]
        public void Swaps_TakeWholeStacksOnly_AndRespectReservedSlots()
        {
            // A swap needs the whole source stack: the lone sword trades places with the 15
            // copper, but offering 5 of entry 3's 20 iron for the sword's slot is refused.
            var p = Player((2, "SWORD_STEEL", 1), (3, "ORE_IRON", 20));
            var bp = Pack(3, (0, "ORE_COPPER", 15), (1, "ORE_IRON", 10));
            Assert.False(BackpackOps.Store(p, bp, Msg(2, 0, "SWORD_STEEL", "ORE_COPPER", 1)).Any);
            Assert.Equal(("ORE_COPPER", 15), Entry(p, 2));
            Assert.Equal(("SWORD_STEEL", 1), Slot(bp, 0));
            Assert.Equal("Slot taken.", BackpackOps.Store(p, bp, Msg(3, 0, "ORE_IRON", "SWORD_STEEL", 5)).En);
            // The potion-only entry takes nothing else, empty or by swap.
            Assert.Equal("That item doesn't go in that slot.", BackpackOps.Take(p, bp, Msg(1, 13, "ORE_IRON", "", 10)).En);
            // Slot 0 holds the sword by now, so a move that still expects copper there is stale
            // and is refused.
            Assert.Equal("The backpack changed.", BackpackOps.Move(p, bp, Msg(1, 0, "ORE_IRON", "ORE_COPPER", 10)).En);
            Assert.Equal("Slot taken.", BackpackOps.Move(p, bp, Msg(1, 0, "ORE_IRON", "SWORD_STEEL", 3)).En);
            // Moving all 10 iron swaps them with the sword; the 3-of-10 attempt before it changed
            // nothing.
            Assert.False(BackpackOps.Move(p, bp, Msg(1, 0, "ORE_IRON", "SWORD_STEEL", 10)).Any);
            Assert.Equal(("ORE_IRON", 10), Slot(bp, 0));
            Assert.Equal(("SWORD_STEEL", 1), Slot(bp, 1));
        }

        [Fact]
        public void TotalsCheck_AcceptsPlaceChanges_RejectsCountChanges()
        {
            // SameTotals is private, so it is looked up by name; after a rename GetMethod returns
            // null and the Invoke call throws.
            var same = typeof(BackpackOps).GetMethod("SameTotals", BindingFlags.NonPublic | BindingFlags.Static);
            bool Same(params object[] a) => (bool)same.Invoke(null, a);
            // Each call passes two places before and then after, as id and count pairs: 5 A split
            // into 3 + 2 keeps the total, and so does swapping A and B; 3 + 3 makes 6 and 2 + 5
            // becomes 2 + 4, so both of those fail.
            Assert.True(Same("A", 5, null, 0, "A", 3, "A", 2));
            Assert.True(Same("A", 5, "B", 2, "B", 2, "A", 5));
            Assert.False(Same("A", 5, null, 0, "A", 3, "A", 3));
            Assert.False(Same("A", 5, "B", 2, "B", 2, "A", 4));
        }

        [Fact]
        public void Sort_Overflow_LeavesTheBackpackAlone()
        {
            // 30 copper over a 20 limit needs two stacks; with the iron that is three stacks for two slots.
            var bp = Pack(2, (0, "ORE_IRON", 5), (1, "ORE_COPPER", 30));
            // The player holds nothing here, and Sort has to refuse before touching either slot,
            // as the checks below show.
            Notice n = BackpackOps.Sort(Player(), bp);
            Assert.Equal("It doesn't fit once sorted.", n.En);
            Assert.Equal(("ORE_IRON", 5), Slot(bp, 0));
            Assert.Equal(("ORE_COPPER", 30), Slot(bp, 1));
        }

        [Fact]
        public void Discard_CapsAtWhatTheSlotHolds_OncePerSlot_MatchingIdsOnly()
        {
            var bp = Pack(3, (0, "ORE_COPPER", 15), (1, "ORE_IRON", 10), (2, "SWORD_STEEL", 1));
            // Slot 0 is listed twice but is cut only once and capped at its 15; slot 1 loses 4;
            // slot 2 holds a sword, not copper; slot 7 is past the three slots. So 2 slots change
            // and 15 + 4 = 19 items go.
            var msg = new ActionMsg { Slots = new[] { 0, 0, 1, 2, 7 }, ItemIds = new[] { "ORE_COPPER", "ORE_COPPER", "ORE_IRON", "ORE_COPPER", "ORE_IRON" }, Counts = new[] { 100, 100, 4, 1, 1 } };
            Assert.Equal(2, BackpackOps.Discard(bp, msg, out int items, out _, out _));
            Assert.Equal(19, items);
            Assert.True(bp.IsEmpty(0));
            Assert.Equal(("ORE_IRON", 6), Slot(bp, 1));
            Assert.Equal(("SWORD_STEEL", 1), Slot(bp, 2));
            // Slot 2 still holds the sword, so an iron discard there changes nothing and returns
            // 0.
            Assert.Equal(0, BackpackOps.Discard(bp, new ActionMsg { Slots = new[] { 2 }, ItemIds = new[] { "ORE_IRON" }, Counts = new[] { 1 } }, out _, out _, out _));
        }

        [Fact]
        public void Wire_ProtocolIsTheLastSuffix_StateCutToTheShortestArray_TruncatedHelloReadsAsNothing()
        {
            sw::Backpack.Plugin.Log ??= new BepInEx.Logging.ManualLogSource("Backpack");
            // The protocol is the number after the last "|p": 3 for the first string and 2 for the
            // two-suffix one; no suffix, a non-number or null all give 0.
            Assert.Equal(new[] { 3, 2, 0, 0, 0 }, System.Array.ConvertAll(new[] { "1.1.0|p3", "x|p3|p2", "1.1.0", "1.1.0|pz", null }, BackpackNet.ParseProtocol));
            // The backpack message types need their serializers registered before
            // NetworkWriter.Write and NetworkReader.Read can handle them.
            BackpackNet.RegisterSerializers();
            var w = new Mirror.NetworkWriter();
            // Slots claims 3, but the arrays hold 2 ids and 3 counts; the read keeps 2 slots, and
            // string.Join shows the null id as an empty part.
            w.Write(new sw::Backpack.Net.BackpackStateMsg { Slots = 3, Revision = 7, ItemIds = new[] { "A", null }, Counts = new[] { 5, 0, 9 } });
            var state = new Mirror.NetworkReader(w.ToArray()).Read<sw::Backpack.Net.BackpackStateMsg>();
            Assert.Equal((2, 7, "A|", "5,0"), (state.Slots, state.Revision, string.Join("|", state.ItemIds), string.Join(",", state.Counts)));
            // A hello without its slot count (another layout): the default, whose null Version the host drops.
            var hello = new Mirror.NetworkWriter();
            hello.WriteString("1.1.0|p3");
            Assert.Null(new Mirror.NetworkReader(hello.ToArray()).Read<sw::Backpack.Net.BackpackHelloMsg>().Version);
        }
    }
}
