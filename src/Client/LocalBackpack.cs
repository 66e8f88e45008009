/*
 * Keeps a backpack that lives only on this machine for the current match, used when the host runs
 * without the mod. Enqueue feeds Pending, and each Tick takes at most one action from it. Store
 * and take go through the game's own inventory commands, and the queue then stays blocked until
 * CheckWaiting sees the item's total count change or the time limit passes. Every change is handed
 * to BackpackClient.PublishLocal. A Harmony prefix on the item-collected event lets
 * SwallowCollected hide the pickup events caused by taking items back out.
 */
using System.Collections.Generic;
using Backpack.Game;
using Backpack.Net;
using Backpack.Server;
using HarmonyLib;
using UnityEngine;

namespace Backpack.Client
{
    // Mochila só deste PC, quando o host não tem o mod: guarda e tira pelo inventário,
    // confere o resultado pela contagem do item e some no fim da partida.
    internal static class LocalBackpack
    {
        /// <summary>
        /// Actions waiting to run. Only one is taken per Tick, and none while a confirmation is
        /// pending, so each store or take sees the inventory left by the one before it.
        /// </summary>
        static readonly Queue<BackpackActionMsg> Pending = new Queue<BackpackActionMsg>();
        /// <summary>
        /// The backpack itself. Being non-null is what makes Active true, and Stop throws its
        /// contents away with it.
        /// </summary>
        static PlayerBackpack _bp;
        /// <summary>
        /// _waiting blocks the queue until CheckWaiting settles. _waitingStore says whether the
        /// item count should fall (store) or rise (take).
        /// </summary>
        static bool _waiting, _waitingStore;
        static string _waitId;
        /// <summary>
        /// _waitBefore is the item's inventory total when the command was sent, and CheckWaiting
        /// measures the change against it.
        /// </summary>
        static int _waitAmount, _waitSlot, _waitBefore;
        static float _waitSince;
        const float ConfirmSeconds = 4f;   // prazo para o host confirmar

        // Itens tirados da mochila voltam por pickup: o evento de coleta deles é engolido
        // até a quantidade tirada, por um prazo curto.
        static string _swallowId;
        /// <summary>
        /// Counts down as collected events are swallowed, and zero turns swallowing off.
        /// </summary>
        static int _swallowLeft;
        static float _swallowUntil;

        public static bool Active => _bp != null;

        public static void Start(int slots)
        {
            // Any earlier backpack is replaced by an empty one, and an unfinished confirmation
            // from it is dropped.
            _bp = new PlayerBackpack(0UL, "local", slots);
            Pending.Clear();
            _waiting = false;
            Plugin.Log.LogInfo($"Backpack: o host não tem o mod; mochila só neste PC ({_bp.Slots} espaços), some no fim da partida.");
            // Publishing right away gives listeners an empty state with the slot count before any
            // action arrives.
            Publish();
        }

        public static void Stop()
        {
            if (_bp != null && _bp.Used() > 0)
                Plugin.Log.LogInfo($"Backpack: fim da partida; mochila local ({_bp.Used()} espaços com itens) esvaziada.");
            _bp = null;
            Pending.Clear();
            _waiting = false;
            // Zeroing the swallow count stops later pickups of the same item from being hidden
            // after the match.
            _swallowLeft = 0;
        }

        public static void Enqueue(BackpackActionMsg msg)
        {
            // Request actions are dropped because the state is published after every processed
            // action anyway. While inactive, nothing is queued.
            if (_bp != null && msg.Action != BackpackAction.Request) Pending.Enqueue(msg);
        }

        static void Publish() => BackpackClient.PublishLocal(_bp.ToMessage());

        public static void Tick()
        {
            if (_bp == null) return;
            var player = Match.LocalPlayer;
            var inv = player != null ? player.InventorySystem : null;
            // Without a local player or inventory the queue just waits, and nothing is discarded.
            if (inv == null || inv.InventoryEntries == null) return;

            if (_waiting) { CheckWaiting(inv); return; }
            if (Pending.Count == 0) return;

            var msg = Pending.Dequeue();
            Notice notice = default;
            switch (msg.Action)
            {
                case BackpackAction.Store:
                    notice = BeginStore(player, inv, in msg);
                    break;
                case BackpackAction.Take:
                    notice = BeginTake(player, inv, in msg);
                    break;
                case BackpackAction.Move:
                    notice = BackpackOps.Move(player, _bp, in msg);
                    break;
                case BackpackAction.Sort:
                    notice = BackpackOps.Sort(player, _bp);
                    break;
                case BackpackAction.Discard:
                    if (BackpackOps.Discard(_bp, in msg, out _, out _, out _) == 0)
                        notice = BackpackOps.BackpackChanged;
                    break;
            }
            if (notice.Any) BackpackClient.Notify(notice);
            // Publish also runs when the action was rejected, so listeners always redraw from the
            // current state.
            Publish();
        }

        static Notice BeginStore(FirstPersonController player, InventorySystem inv, in BackpackActionMsg msg)
        {
            // For Store, From is the inventory index and To is the backpack slot.
            int index = msg.From, slot = msg.To;
            if (slot < 0 || slot >= _bp.Slots) return BackpackOps.BackpackChanged;
            var occupantId = _bp.IsEmpty(slot) ? "" : _bp.Ids[slot];
            // The slot must still hold what the sender saw, with the empty string standing for
            // empty. Otherwise the backpack changed after the click.
            if (occupantId != (msg.ToItemId ?? "")) return BackpackOps.BackpackChanged;
            if (index < Plugin.FirstInventorySlot || index >= inv.InventoryEntries.Count) return BackpackOps.InventoryChanged;
            var entry = inv.InventoryEntries[index];
            if (entry.IsEmpty || entry.itemID != msg.ItemId) return BackpackOps.InventoryChanged;
            var data = ItemInfo.Get(entry.itemID);
            if (data == null) return BackpackOps.Failed;

            int limit = BackpackOps.StackLimit(player, data);
            int free;
            if (_bp.IsEmpty(slot)) free = limit;
            else if (_bp.Ids[slot] == entry.itemID) free = limit - _bp.Counts[slot];
            else return BackpackOps.Occupied;
            if (free <= 0) return data.isStackable ? BackpackOps.SlotFull : default;  // não empilhável: nada a avisar

            // For example, asking for 50 with 30 in the entry, a limit of 20 and 5 already in the
            // slot gives clamp(50,1,30)=30, then min(30,15)=15.
            int amount = Mathf.Min(Mathf.Clamp(msg.Amount, 1, entry.count), free);
            // The total is read before the removal command, so later counts can be compared
            // against it.
            Wait(true, entry.itemID, amount, slot, inv.GetItemCount(entry.itemID));
            // The backpack is not changed here. Only CheckWaiting changes it, by what actually
            // left the inventory.
            inv.CmdRemoveItemQuantity(entry.itemID, amount);
            return default;
        }

        static Notice BeginTake(FirstPersonController player, InventorySystem inv, in BackpackActionMsg msg)
        {
            int slot = msg.From;
            if (slot < 0 || slot >= _bp.Slots || _bp.IsEmpty(slot) || _bp.Ids[slot] != msg.ItemId)
                return BackpackOps.BackpackChanged;
            string id = _bp.Ids[slot];
            var data = ItemInfo.Get(id);
            if (data == null) return BackpackOps.Failed;

            int room = Capacity(player, inv, data);
            if (room <= 0) return new Notice("Inventário cheio.", "The inventory is full.");

            // For example, asking for 10 from a slot of 6 with room for 4 gives clamp(10,1,6)=6,
            // then min(6,4)=4.
            int amount = Mathf.Min(Mathf.Clamp(msg.Amount, 1, _bp.Counts[slot]), room);
            _swallowId = id;
            _swallowLeft = amount;
            // Swallowing lasts three seconds past the confirmation window, so late pickup events
            // from this take are still hidden.
            _swallowUntil = Time.unscaledTime + ConfirmSeconds + 3f;
            Wait(false, id, amount, slot, inv.GetItemCount(id));
            // The items come back as a forced pickup, and its collect events are the ones
            // SwallowCollected absorbs.
            player.CmdForcePickupItem(player, amount, id);
            return default;
        }

        // Espaço a mais: entradas que aceitam o item, vazias ou com pilha incompleta.
        // É otimista; no pior caso a confirmação percebe o parcial.
        static int Capacity(FirstPersonController player, InventorySystem inv, ItemDataSO data)
        {
            // For example, with a limit of 10, one empty accepting entry and a stack of 7 of the
            // same stackable item give 10 + 3 = 13. A non-stackable item counts only empty
            // entries.
            int limit = BackpackOps.StackLimit(player, data), total = 0;
            foreach (var entry in inv.InventoryEntries)
            {
                if (!entry.slotParameters.CanReceiveItem(data.itemID)) continue;
                if (entry.IsEmpty) total += limit;
                else if (data.isStackable && entry.itemID == data.itemID && entry.count < limit)
                    total += limit - entry.count;
            }
            return total;
        }

        static void Wait(bool store, string id, int amount, int slot, int before)
        {
            _waiting = true;
            _waitingStore = store;
            _waitId = id;
            _waitAmount = amount;
            _waitSlot = slot;
            _waitBefore = before;
            _waitSince = Time.unscaledTime;
        }

        // Confere pelo total do item no inventário; passado o prazo, conta só o que mudou.
        static void CheckWaiting(InventorySystem inv)
        {
            int now = inv.GetItemCount(_waitId);
            // Store expects the count to fall and take expects it to rise, so delta is the
            // movement in the expected direction.
            int delta = _waitingStore ? _waitBefore - now : now - _waitBefore;
            bool expired = Time.unscaledTime - _waitSince > ConfirmSeconds;
            // Stays waiting until the full amount shows up or ConfirmSeconds pass.
            if (delta < _waitAmount && !expired) return;
            _waiting = false;
            // A count that moved the wrong way counts as zero, and any extra movement counts as no
            // more than the amount requested.
            delta = Mathf.Clamp(delta, 0, _waitAmount);

            if (delta > 0)
            {
                int cur = _bp.IsEmpty(_waitSlot) ? 0 : _bp.Counts[_waitSlot];
                // For example, storing 5 of which 3 left the inventory, onto a slot holding 4,
                // sets the slot to 7. Taking those same 3 from a slot of 4 leaves 1.
                _bp.Set(_waitSlot, _waitId, _waitingStore ? cur + delta : cur - delta);
                _bp.Revision++;
            }
            if (delta < _waitAmount)
            {
                Plugin.Log.LogWarning($"Backpack: o host confirmou {delta} de {_waitAmount}x {_waitId} ao "
                                      + (_waitingStore ? "guardar" : "devolver") + "; a mochila contou só o que o inventário mostrou.");
                BackpackClient.Notify(delta == 0
                    ? new Notice("O host não respondeu; nada mudou.", "The host didn't answer; nothing changed.")
                    : new Notice("Só parte foi.", "Only part of it went."));
            }
            Plugin.Verbose($"Backpack (local): {(_waitingStore ? "guardou" : "devolveu")} {delta}x {_waitId}.");
            Publish();
        }

        // Engole a coleta dos itens tirados até a quantidade tirada; o que passar segue adiante.
        public static bool SwallowCollected(string id, ref int count)
        {
            // Nothing is swallowed for another item id, after the deadline, or once the count is
            // used up.
            if (_swallowLeft <= 0 || id != _swallowId || Time.unscaledTime > _swallowUntil) return false;
            if (count <= _swallowLeft)
            {
                _swallowLeft -= count;
                return true;
            }
            // A larger event is trimmed: with 3 left and 5 collected, the event continues with 2
            // and swallowing ends.
            count -= _swallowLeft;
            _swallowLeft = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameEvents), "ItemCollected")]
    internal static class LocalBackpackCollectedPatch
    {
        /// <summary>
        /// A Harmony prefix returning false skips the original, so a fully swallowed event never
        /// reaches the game. A trimmed event runs with the reduced count.
        /// </summary>
        static bool Prefix(string _ItemID, ref int _Count) => !LocalBackpack.SwallowCollected(_ItemID, ref _Count);
    }
}
