/*
 * Holding F for half a second stores the whole stack in the selected inventory entry. This only
 * works in a match, in game input, with the backpack window closed and nothing carried. Update
 * times the hold so one press sends once. Store requires either an active local backpack or a
 * compatible modded host. It then picks a target with FindSlot from the last published state and
 * sends a Store action through BackpackClient.Send, using the stack's count as the amount.
 */
using Backpack.Game;
using Backpack.Net;
using Backpack.Server;
using Backpack.UI;
using Ixvano;
using UnityEngine;

namespace Backpack.Client
{
    // F na mão: pega o que o player está segurando e guarda: um slot que já tenha o item
    // (até o limite do empilhamento) ou o primeiro vazio.
    internal class QuickStore : MonoBehaviour
    {
        const KeyCode Key = KeyCode.F;     // tecla fixa
        const float HoldSeconds = 0.5f;

        bool _holding, _fired;
        float _since;

        void Update()
        {
            // Letting go of the key, or losing any of the readiness conditions, resets the hold so
            // the half second starts over.
            if (!Input.GetKey(Key) || !Ready(out var player, out var inv))
            {
                _holding = false;
                _fired = false;
                return;
            }
            // The first frame with the key down only starts the timer.
            if (!_holding) { _holding = true; _fired = false; _since = Time.unscaledTime; return; }
            if (_fired || Time.unscaledTime - _since < HoldSeconds) return;    // uma vez por toque
            _fired = true;
            Store(player, inv);
        }

        static bool Ready(out FirstPersonController player, out InventorySystem inv)
        {
            player = null;
            inv = null;
            if (!BackpackClient.InMatch) return false;
            if (InputManager.Instance == null || InputManager.Instance.CurrentInputState != InputManager.InputState.Game) return false;
            if (BackpackWindow.Instance != null && BackpackWindow.Instance.IsOpen) return false;
            player = Match.LocalPlayer;
            inv = player != null ? player.InventorySystem : null;
            return inv != null && inv.InventoryEntries != null && player.PlayerEquipment != null
                   && player.PlayerEquipment.CurrentCarriedObject == null;     // carregando um objeto, não guarda
        }

        static void Store(FirstPersonController player, InventorySystem inv)
        {
            // Sem mochila local, só manda com host de mod compatível.
            if (!LocalBackpack.Active)
            {
                if (!BackpackNet.NetworkingEnabled || !BackpackClient.HostHasMod || !BackpackNet.ServerCompatible)
                {
                    Notices.Show(Lang.T("A mochila ainda está chegando.", "The backpack is still on its way."));
                    return;
                }
            }
            int slot = inv.slotSelected;
            // Entries below Plugin.FirstInventorySlot are never stored.
            if (slot < Plugin.FirstInventorySlot || slot >= inv.InventoryEntries.Count) return;
            var entry = inv.InventoryEntries[slot];
            if (entry.IsEmpty) return;
            var data = ItemInfo.Get(entry.itemID);
            if (data == null) return;
            if (!FindSlot(player, data, entry.itemID, out int to, out string toId))
            {
                Notices.Show(Lang.T("Mochila cheia.", "Backpack is full."));
                return;
            }
            // ToItemId carries what the target slot held, so the receiver can reject the action if
            // that slot changed in the meantime.
            BackpackClient.Send(new BackpackActionMsg
            {
                Action = BackpackAction.Store, From = slot, To = to, ItemId = entry.itemID,
                Count = entry.count, ToItemId = toId, Amount = entry.count,
            });
            GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.6f);
            // The count shown is the stack as sent, before any limit is applied on the receiving
            // side.
            Notices.Show($"{entry.count}x {ItemInfo.Name(entry.itemID)}");
        }

        // Procura no estado publicado: primeiro uma pilha do mesmo item com espaço, depois um espaço vazio.
        static bool FindSlot(FirstPersonController player, ItemDataSO data, string id, out int slot, out string slotId)
        {
            slot = -1;
            slotId = "";
            if (!BackpackClient.HasState) return false;
            var state = BackpackClient.State;
            if (state.ItemIds == null || state.Counts == null) return false;
            // Using the shortest of the three lengths keeps a mismatched state from indexing past
            // either array.
            int slots = Mathf.Min(state.Slots, Mathf.Min(state.ItemIds.Length, state.Counts.Length));

            int limit = BackpackOps.StackLimit(player, data);
            // A partial stack of the same item is chosen before any empty slot, even one that
            // comes earlier.
            for (int i = 0; i < slots; i++)
                if (state.ItemIds[i] == id && state.Counts[i] > 0 && state.Counts[i] < limit)
                { slot = i; slotId = id; return true; }
            for (int i = 0; i < slots; i++)
                if (string.IsNullOrEmpty(state.ItemIds[i]) || state.Counts[i] <= 0)
                { slot = i; slotId = ""; return true; }
            return false;
        }
    }
}
