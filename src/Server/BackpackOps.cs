/*
 * Runs on the host and applies every backpack request: moving items from the inventory to the
 * backpack (Store), from the backpack to the inventory (Take), between backpack slots (Move), plus
 * Sort, Discard and RemoveExact. Store and Take first check that the slot indexes are valid and
 * that both slots still hold what the client saw. They then choose one of three cases: filling an
 * empty slot, topping up a stack of the same item, or swapping whole stacks. The resulting counts
 * go to Apply, which writes the inventory and the backpack together. Each public operation returns
 * a Notice, where default means done or silently ignored. Every successful change increments
 * bp.Revision.
 */
using System.Collections.Generic;
using Backpack.Game;
using Backpack.Net;
using Mirror;
using UnityEngine;

namespace Backpack.Server;

/// <summary>
/// Regras das trocas entre mochila e inventário — só rodando no host.
/// Cada pedido é conferido contra o estado atual (o item «visto» pelo cliente
/// é comparado antes); nada do que o cliente mandou é confiado sem checagem.
/// </summary>
internal static class BackpackOps
{
    /// <summary>
    /// Avisos com os textos finais em português e inglês.
    /// </summary>
    public static readonly Notice BackpackChanged = new("A mochila mudou.", "The backpack changed.");
    public static readonly Notice InventoryChanged = new("O inventário mudou.", "The inventory changed.");
    public static readonly Notice SlotFull = new("Esse espaço está cheio.", "That slot is full.");
    public static readonly Notice Occupied = new("Espaço ocupado.", "Slot taken.");
    public static readonly Notice CantSwap = new("Não dá para trocar esses dois.", "Can't swap those two.");
    public static readonly Notice WrongSlot = new("Esse item não vai nesse espaço.", "That item doesn't go in that slot.");
    public static readonly Notice Failed = new("Não deu certo; nada mudou.", "Didn't work; nothing changed.");

    /// <summary>
    /// Scratch collections shared by Sort and Discard so they don't allocate on every request. Each
    /// call clears the ones it uses before filling them, so two calls must not run at the same
    /// time.
    /// </summary>
    private static readonly Dictionary<string, int> SortTotals = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, int> SortCheck = new(System.StringComparer.Ordinal);
    private static readonly List<string> SortIds = new();
    private static readonly List<(string Id, int Count)> SortStacks = new();
    /// <summary>
    /// Slot indexes already handled within one Discard call, so a slot listed twice in the same
    /// request is processed once at most.
    /// </summary>
    private static readonly HashSet<int> DiscardSeen = new();

    /// <summary>Quanto cabe na pilha desse item. Mochila não tem limite próprio: usa o do inventário do jogador, ou o do item.</summary>
    public static int StackLimit(FirstPersonController player, ItemDataSO data)
    {
        // A non-stackable item, or a null one, always holds one per slot.
        if (data == null || !data.isStackable) return 1;
        try
        {
            var s = player != null ? player.InventorySystem : null;
            // The inventory's own limit is used only when the InventorySystem is bound to a
            // player. Any exception from that lookup falls through to the item's maxStackSize.
            if (s != null && s.player != null) return Mathf.Max(1, s.GetMaxItemStackCount(data));
        }
        catch { }
        // Max(1, …) keeps a zero or negative configured size from blocking every move.
        return Mathf.Max(1, data.maxStackSize);
    }

    /// <summary>
    /// If this returns false, Store and Take return a default Notice, so a request from a player
    /// without inventory entries is dropped with no message.
    /// </summary>
    private static bool Ready(FirstPersonController player, out InventorySystem inv)
    {
        inv = player != null ? player.InventorySystem : null;
        return inv != null && inv.InventoryEntries != null;
    }

    /// <summary>Pilha cheia: aviso só para item empilhável; senão, nada.</summary>
    private static Notice FullOrNothing(ItemDataSO data) => (data != null && data.isStackable) ? SlotFull : default;

    /// <summary>
    /// O item do espaço de destino ainda é o que o cliente viu.
    /// </summary>
    private static bool SeenMatches(PlayerBackpack bp, int slot, string seen) =>
        (bp.IsEmpty(slot) ? "" : bp.Ids[slot]) == (seen ?? "");

    /// <summary>
    /// Moves items from inventory slot msg.From to backpack slot msg.To. If msg.To holds a
    /// different item, the stacks are swapped instead.
    /// </summary>
    public static Notice Store(FirstPersonController player, PlayerBackpack bp, in BackpackActionMsg msg)
    {
        if (!Ready(player, out var inv)) return default;
        var entries = inv.InventoryEntries;
        int fromInv = msg.From, toBack = msg.To;
        // Inventory indexes below Plugin.FirstInventorySlot are never accepted as a source.
        if (fromInv < Plugin.FirstInventorySlot || fromInv >= entries.Count) return InventoryChanged;
        if (toBack < 0 || toBack >= bp.Slots) return BackpackChanged;

        var entry = entries[fromInv];
        if (entry.IsEmpty || entry.itemID != msg.ItemId) return InventoryChanged;
        // The client sent what it believed was in the destination slot. If the backpack changed
        // since then, the request is refused and nothing is moved.
        if (!SeenMatches(bp, toBack, msg.ToItemId)) return BackpackChanged;

        var data = ItemInfo.Get(entry.itemID);
        if (data == null) return Failed;

        var id = entry.itemID;
        int total = entry.count;
        // Clamping forces the amount into the range 1..total. With 10 in the stack, a request for
        // 25 moves at most 10, and a request for 0 moves 1.
        int amount = Mathf.Clamp(msg.Amount, 1, total);
        int limit = StackLimit(player, data);

        if (bp.IsEmpty(toBack))
        {
            // Example: amount 10 with limit 8 puts 8 in the backpack and leaves 2 in the
            // inventory.
            int moved = Mathf.Min(amount, limit);
            return Apply(inv, fromInv, id, total - moved, bp, toBack, id, moved);
        }
        if (bp.Ids[toBack] == id)
        {
            // Example: limit 20, with 15 already in the backpack and 10 requested. Room is 5, so
            // the backpack becomes 20 and the inventory keeps total - 5.
            int room = limit - bp.Counts[toBack];
            // A non-stackable item has limit 1, so an occupied slot of the same item always lands
            // here. FullOrNothing then returns no notice at all.
            if (room <= 0) return FullOrNothing(data);
            int moved = Mathf.Min(amount, room);
            return Apply(inv, fromInv, id, total - moved, bp, toBack, id, bp.Counts[toBack] + moved);
        }

        // Item diferente no destino: só troca a pilha inteira, e só se os dois lados aceitarem.
        if (amount < total) return Occupied;
        var otherId = bp.Ids[toBack];
        int otherCount = bp.Counts[toBack];
        var other = ItemInfo.Get(otherId);
        // A swap needs four things: the other item is known, the whole inventory stack fits the
        // backpack limit, the inventory slot accepts the other item, and the other stack fits its
        // own limit.
        if (other == null || total > limit || !entry.slotParameters.CanReceiveItem(otherId)
            || otherCount > StackLimit(player, other))
            return CantSwap;
        // The inventory slot receives the backpack's stack and the backpack slot receives the
        // whole inventory stack.
        return Apply(inv, fromInv, otherId, otherCount, bp, toBack, id, total);
    }

    public static Notice Take(FirstPersonController player, PlayerBackpack bp, in BackpackActionMsg msg)
    {
        if (!Ready(player, out var inv)) return default;
        var entries = inv.InventoryEntries;
        int fromBack = msg.From, toInv = msg.To;
        if (fromBack < 0 || fromBack >= bp.Slots) return BackpackChanged;
        if (toInv < Plugin.FirstInventorySlot || toInv >= entries.Count) return InventoryChanged;
        // The source check is the same idea as in Store, mirrored. The backpack slot must still
        // hold msg.ItemId, and the inventory slot is compared against msg.ToItemId on the next
        // lines.
        if (bp.IsEmpty(fromBack) || bp.Ids[fromBack] != msg.ItemId) return BackpackChanged;

        var entry = entries[toInv];
        string entryId = entry.IsEmpty ? "" : entry.itemID;
        if (entryId != (msg.ToItemId ?? "")) return InventoryChanged;

        var id = bp.Ids[fromBack];
        int total = bp.Counts[fromBack];
        var data = ItemInfo.Get(id);
        if (data == null) return Failed;
        int amount = Mathf.Clamp(msg.Amount, 1, total);
        int limit = StackLimit(player, data);

        if (entry.IsEmpty)
        {
            // An empty inventory slot can still restrict what it accepts, so its slotParameters
            // are checked before anything is placed there.
            if (!entry.slotParameters.CanReceiveItem(id)) return WrongSlot;
            int moved = Mathf.Min(amount, limit);
            return Apply(inv, toInv, id, moved, bp, fromBack, id, total - moved);
        }
        if (entry.itemID == id)
        {
            int room = limit - entry.count;
            if (room <= 0) return FullOrNothing(data);
            int moved = Mathf.Min(amount, room);
            return Apply(inv, toInv, id, entry.count + moved, bp, fromBack, id, total - moved);
        }

        if (amount < total) return Occupied;
        var other = ItemInfo.Get(entry.itemID);
        // Unlike Store, the acceptance check here is for the backpack item entering the inventory
        // slot. The displaced inventory stack must also fit its own limit in the backpack.
        if (other == null || !entry.slotParameters.CanReceiveItem(id) || total > limit || entry.count > StackLimit(player, other))
            return CantSwap;
        return Apply(inv, toInv, id, total, bp, fromBack, entry.itemID, entry.count);
    }

    public static Notice Move(FirstPersonController player, PlayerBackpack bp, in BackpackActionMsg msg)
    {
        int from = msg.From, to = msg.To;
        // Dropping an item onto its own slot does nothing, and Revision is left unchanged.
        if (from == to) return default;
        if (from < 0 || from >= bp.Slots || to < 0 || to >= bp.Slots) return BackpackChanged;
        if (bp.IsEmpty(from) || bp.Ids[from] != msg.ItemId || !SeenMatches(bp, to, msg.ToItemId))
            return BackpackChanged;

        var id = bp.Ids[from];
        int total = bp.Counts[from];
        int amount = Mathf.Clamp(msg.Amount, 1, total);
        // The item data is not required here. An unknown id gives limit 1 through StackLimit
        // instead of a refusal.
        var data = ItemInfo.Get(id);
        int limit = StackLimit(player, data);

        if (bp.IsEmpty(to))
        {
            int moved = Mathf.Min(amount, limit);
            // The destination is written before the source. When everything is moved, the source
            // gets count 0.
            bp.Set(to, id, moved); bp.Set(from, id, total - moved);
        }
        else if (bp.Ids[to] == id)
        {
            int room = limit - bp.Counts[to];
            if (room <= 0) return FullOrNothing(data);
            int moved = Mathf.Min(amount, room);
            bp.Set(to, id, bp.Counts[to] + moved); bp.Set(from, id, total - moved);
        }
        else
        {
            if (amount < total) return Occupied;
            var tId = bp.Ids[to]; int tCount = bp.Counts[to];
            // Both stacks were already in the backpack and stay whole, so no limit or slot check
            // is made for the swap.
            bp.Set(to, id, total); bp.Set(from, tId, tCount);
        }
        // Only the three write paths reach this line. The full-stack and Occupied returns leave
        // Revision unchanged.
        bp.Revision++;
        return default;
    }

    /// <summary>
    /// Grava o espaço do inventário e o da mochila no mesmo passo, só se o total de cada item continuar igual.
    /// Se o inventário recusar a mudança, a mochila volta como estava.
    /// </summary>
    private static Notice Apply(InventorySystem inv, int invSlot, string invId, int invCount, PlayerBackpack bp, int bpSlot, string bpId, int bpCount)
    {
        var entries = inv.InventoryEntries;
        var entry = entries[invSlot];
        string oldInvId = entry.IsEmpty ? null : entry.itemID;
        int oldInvCount = entry.IsEmpty ? 0 : entry.count;
        string oldBpId = bp.IsEmpty(bpSlot) ? null : bp.Ids[bpSlot];
        int oldBpCount = bp.IsEmpty(bpSlot) ? 0 : bp.Counts[bpSlot];
        // A side that drops to zero or below is written with a null id, meaning empty.
        if (invCount <= 0) invId = null;
        if (bpCount <= 0) bpId = null;
        // Example: inventory (wood 5) and an empty backpack slot become (wood 3) and (wood 2).
        // Wood totals 5 before and 5 after, so the change is accepted. Any case that would create
        // or lose items is logged and rejected before either side is touched.
        if (!SameTotals(oldInvId, oldInvCount, oldBpId, oldBpCount, invId, invCount, bpId, bpCount))
        {
            Plugin.Log.LogWarning($"Backpack: pedido recusado porque mudaria a quantidade de itens ({oldInvId} {oldInvCount} + {oldBpId} {oldBpCount} "
                                  + $"→ {invId} {invCount} + {bpId} {bpCount}).");
            return Failed;
        }

        // The backpack is written first, and the old backpack values are kept. If the inventory
        // write then fails, the backpack can be put back.
        var updated = entry;
        updated.itemID = invId;
        updated.count = invId == null ? 0 : invCount;
        updated.MarkDirty();
        bp.Set(bpSlot, bpId, bpCount);
        // Setting the entry may throw. The catch reads the slot back to see whether the new value
        // actually stuck.
        try { entries[invSlot] = updated; }
        catch (System.Exception e)
        {
            var now = entries[invSlot];
            // If the slot holds the new id and count, the exception happened after the write. The
            // change is kept and only the error is logged.
            if (now.itemID != updated.itemID || now.count != updated.count)
            {
                bp.Set(bpSlot, oldBpId, oldBpCount);
                Plugin.Log.LogWarning("Backpack: o inventário não aceitou a mudança; a mochila voltou como estava: " + e.Message);
                return Failed;
            }
            Plugin.Log.LogWarning("Backpack: erro de um ouvinte do inventário (a mudança valeu): " + e.Message);
        }
        // A failure to update the save slot is only logged. Both slots keep their new contents.
        try { inv.UpdateSaveDataSlot(SlotStruct.SlotType.Inventory, invSlot); }
        catch (System.Exception e) { Plugin.Verbose("Backpack: não deu para atualizar o save da partida: " + e.Message); }
        bp.Revision++;
        return default;
    }

    /// <summary>
    /// Para cada item envolvido, o total antes (a, b) é igual ao total depois (c, d): aceita trocar de lugar e rejeita o que muda a quantidade.
    /// </summary>
    private static bool SameTotals(string a, int ca, string b, int cb, string c, int cc, string d, int cd)
        => Total(a, ca, b, cb, a) == Total(c, cc, d, cd, a)
        && Total(a, ca, b, cb, b) == Total(c, cc, d, cd, b)
        && Total(a, ca, b, cb, c) == Total(c, cc, d, cd, c)
        && Total(a, ca, b, cb, d) == Total(c, cc, d, cd, d);

    /// <summary>
    /// Adds the counts of x and y whose id equals id. A null or empty id gives 0, so SameTotals'
    /// checks for empty sides always pass. Example: a = wood 5, and after the change c = stone 2, d
    /// = wood 3. For wood, 5 ≠ 3, so the change is rejected.
    /// </summary>
    private static int Total(string x, int cx, string y, int cy, string id)
        => string.IsNullOrEmpty(id) ? 0 : (x == id ? cx : 0) + (y == id ? cy : 0);

    /// <summary>
    /// Reagrupa os itens e reempilha tudo: empilháveis primeiro, depois raridade alta→baixa. Usa listas reaproveitadas.
    /// </summary>
    public static Notice Sort(FirstPersonController player, PlayerBackpack bp)
    {
        // SortTotals sums each id across all slots. SortIds records each id once, in the order it
        // is first seen.
        SortTotals.Clear(); SortIds.Clear(); SortStacks.Clear();
        for (int i = 0; i < bp.Slots; i++)
            if (!bp.IsEmpty(i))
            {
                if (SortTotals.TryGetValue(bp.Ids[i], out var have)) SortTotals[bp.Ids[i]] = have + bp.Counts[i];
                else { SortTotals[bp.Ids[i]] = bp.Counts[i]; SortIds.Add(bp.Ids[i]); }
            }
        // An empty backpack is a no-op with no notice.
        if (SortIds.Count == 0) return default;

        SortIds.Sort(CompareItems);
        foreach (var id in SortIds)
        {
            var data = ItemInfo.Get(id);
            int limit = StackLimit(player, data);
            int left = SortTotals[id];
            while (left > 0)
            {
                // Splits each total into stacks at the limit. Example: 45 items with limit 20 give
                // stacks of 20, 20 and 5.
                int take = Mathf.Min(limit, left);
                SortStacks.Add((id, take));
                left -= take;
            }
        }
        // If the regrouped stacks need more slots than the backpack has, nothing is written and
        // the player gets this notice.
        if (SortStacks.Count > bp.Slots)
            return new("Não coube organizado.", "It doesn't fit once sorted.");

        // Recounts the planned stacks against the original totals. Any mismatch aborts before a
        // single slot is written.
        SortCheck.Clear();
        foreach (var (id, count) in SortStacks)
        {
            SortCheck.TryGetValue(id, out int have);
            SortCheck[id] = have + count;
        }
        foreach (var kv in SortTotals)
            if (!SortCheck.TryGetValue(kv.Key, out int got) || got != kv.Value)
            {
                Plugin.Log.LogWarning("Backpack: organizar mudaria o conteúdo; nada foi alterado.");
                return Failed;
            }

        // The stacks are written into the leading slots and every slot after them is cleared.
        // Revision increases only if at least one slot actually differs.
        bool changed = false;
        for (int i = 0; i < bp.Slots; i++)
        {
            var id = i < SortStacks.Count ? SortStacks[i].Id : null;
            int count = i < SortStacks.Count ? SortStacks[i].Count : 0;
            var currentId = bp.IsEmpty(i) ? null : bp.Ids[i];
            int currentCount = bp.IsEmpty(i) ? 0 : bp.Counts[i];
            changed |= currentId != id || currentCount != count;
            bp.Set(i, id, count);
        }
        if (changed) bp.Revision++;
        return default;
    }

    /// <summary>Ordem da organização: empilháveis primeiro, raridade maior, depois nome e id.</summary>
    private static int CompareItems(string a, string b)
    {
        // An unknown id sorts as non-stackable with rarity 0.
        var da = ItemInfo.Get(a); var db = ItemInfo.Get(b);
        bool sa = da != null && da.isStackable;
        bool sb = db != null && db.isStackable;
        if (sa != sb) return sa ? -1 : 1;
        int ra = da != null ? (int)da.Rarity : 0;
        int rb = db != null ? (int)db.Rarity : 0;
        // The arguments are reversed so that higher rarity comes first.
        if (ra != rb) return rb.CompareTo(ra);
        int sn = string.Compare(ItemInfo.Name(a), ItemInfo.Name(b), System.StringComparison.InvariantCultureIgnoreCase);
        // When names are equal, the ordinal id comparison makes the order fixed, so repeated sorts
        // give the same layout.
        return sn != 0 ? sn : string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Joga fora as quantidades pedidas dos espaços da mochila; devolve quantas pilhas foram mexidas (0 se nada bateu).
    /// </summary>
    public static int Discard(PlayerBackpack bp, in BackpackActionMsg msg, out int items, out string lastId, out int lastCount)
    {
        // The out values are reset so that callers never see values from an earlier call.
        items = 0; lastId = null; lastCount = 0;
        if (msg.Slots == null || msg.ItemIds == null || msg.Counts == null) return 0;
        // Only as many entries as the shortest of the three arrays are read. Any extra entries are
        // ignored.
        int n = Mathf.Min(msg.Slots.Length, Mathf.Min(msg.ItemIds.Length, msg.Counts.Length));
        int groups = 0;
        DiscardSeen.Clear();
        // Cada espaço uma vez e nunca mais do que a mochila tem nele.
        for (int i = 0; i < n; i++)
        {
            int slot = msg.Slots[i];
            if (slot < 0 || slot >= bp.Slots) continue;
            // The slot is marked as seen before the item check. A slot whose first entry is
            // skipped for a mismatch also skips its later entries.
            if (!DiscardSeen.Add(slot)) continue;
            if (bp.IsEmpty(slot) || bp.Ids[slot] != msg.ItemIds[i]) continue;
            if (msg.Counts[i] <= 0) continue;
            // The amount taken is capped by what the slot holds. With 7 in the slot and 10
            // requested, 7 are removed.
            int take = Mathf.Min(bp.Counts[slot], msg.Counts[i]);
            // Only the last discarded entry is kept. The caller uses it for its log message when
            // just one stack was discarded.
            lastId = bp.Ids[slot]; lastCount = take;
            bp.Set(slot, bp.Ids[slot], bp.Counts[slot] - take);
            items += take; groups++;
        }
        if (groups > 0) bp.Revision++;
        return groups;
    }

    /// <summary>
    /// All or nothing: the method removes exactly count items only when the slot holds at least
    /// that many of itemId. Otherwise it returns false and changes nothing.
    /// </summary>
    public static bool RemoveExact(PlayerBackpack bp, int slot, string itemId, int count)
    {
        if (string.IsNullOrEmpty(itemId) || count <= 0 || slot < 0 || slot >= bp.Slots) return false;
        if (bp.IsEmpty(slot) || bp.Ids[slot] != itemId || bp.Counts[slot] < count) return false;
        bp.Set(slot, itemId, bp.Counts[slot] - count);
        bp.Revision++;
        return true;
    }
}
