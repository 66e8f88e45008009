// Stand-in for Stonewards' player: FirstPersonController with its InventorySystem (entries with slot parameters,
// SlotStruct), PlayerStats and PlayerEquipment. Commands run on the host: a joined player's machine sends them there
// (StonewardsLobby), and the host sends the changed entries and the pickup event back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixvano;
using Mirror;
using RPG;
using UnityEngine;

public class FirstPersonController : NetworkBehaviour
{
    public string playerName;
    public ulong playerID;

    public InventorySystem InventorySystem => GetComponent<InventorySystem>();
    public PlayerEquipment PlayerEquipment => GetComponent<PlayerEquipment>();
    public PlayerStats PlayerStats => GetComponent<PlayerStats>();

    /// <summary>The server puts the amount of the item into the player's inventory, as a pickup.</summary>
    public void CmdForcePickupItem(FirstPersonController _Player, int _Amount, string _ItemID)
    {
        if (!NetworkServer.active) { NetworkClient.SendCall(nameof(CmdForcePickupItem), w => { w.WriteVarInt(_Amount); w.WriteString(_ItemID); }); return; }
        var inv = _Player.InventorySystem;
        int added = _Amount - inv.AddItem(_ItemID, _Amount);
        if (added > 0) StonewardsLobby.Collected(_Player, _ItemID, added);
    }
}

/// <summary>One inventory entry: an item id and count, and what the slot accepts.</summary>
[Serializable]
public struct SlotStruct
{
    public enum SlotType { Inventory, Equipment }

    public string itemID;
    public int count;
    public SlotParameters slotParameters;
    public bool isDirty;

    public bool IsEmpty => string.IsNullOrEmpty(itemID) || count <= 0;

    public void MarkDirty() => isDirty = true;
}

[Serializable]
public class SlotParameters
{
    /// <summary>The one item this slot is reserved for (null: any item).</summary>
    public string forcedItemID;

    public bool IsForcedItem => !string.IsNullOrEmpty(forcedItemID);

    public bool CanReceiveItem(string _ItemID) => !IsForcedItem || _ItemID == forcedItemID;
}

public class InventorySystem : NetworkBehaviour
{
    public FirstPersonController player;
    public List<SlotStruct> InventoryEntries = new List<SlotStruct>();
    /// <summary>The match save's copy of each entry, written by UpdateSaveDataSlot.</summary>
    public readonly List<SlotStruct> SavedEntries = new List<SlotStruct>();
    public int slotSelected;

    /// <summary>Two equipment entries, then the bag; reserved holds the bag indexes kept for one item.</summary>
    public void Build(int bagSlots, Dictionary<int, string> reserved)
    {
        InventoryEntries.Clear();
        SavedEntries.Clear();
        for (int i = 0; i < 2 + bagSlots; i++)
        {
            var p = new SlotParameters();
            if (reserved != null && reserved.TryGetValue(i, out var id)) p.forcedItemID = id;
            InventoryEntries.Add(new SlotStruct { slotParameters = p });
            SavedEntries.Add(InventoryEntries[i]);
        }
        slotSelected = 2;
    }

    public int GetItemCount(string _ItemID)
    {
        int n = 0;
        foreach (var e in InventoryEntries) if (!e.IsEmpty && e.itemID == _ItemID) n += e.count;
        return n;
    }

    public int GetMaxItemStackCount(ItemDataSO _ItemData) => _ItemData == null || !_ItemData.isStackable ? 1 : Mathf.Max(1, _ItemData.maxStackSize);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSaveDataSlot(SlotStruct.SlotType _SlotType, int _Index)
    {
        if (_Index < 0 || _Index >= InventoryEntries.Count) return;
        var e = InventoryEntries[_Index];
        e.isDirty = false;
        InventoryEntries[_Index] = e;
        SavedEntries[_Index] = e;
        StonewardsLobby.EntryChanged(this, _Index);
    }

    /// <summary>Puts items into bag entries (stacks with room first, then empty ones); returns what didn't fit.</summary>
    public int AddItem(string _ItemID, int _Count)
    {
        var data = ItemManager.Instance != null ? ItemManager.Instance.GetItemDataSoByID(_ItemID) : null;
        if (data == null) return _Count;
        int limit = GetMaxItemStackCount(data);
        for (int pass = 0; pass < 2 && _Count > 0; pass++)
            for (int i = 2; i < InventoryEntries.Count && _Count > 0; i++)
            {
                var e = InventoryEntries[i];
                bool fits = pass == 0 ? !e.IsEmpty && e.itemID == _ItemID && e.count < limit
                                      : e.IsEmpty && e.slotParameters.CanReceiveItem(_ItemID);
                if (!fits) continue;
                int n = Mathf.Min(_Count, limit - (e.IsEmpty ? 0 : e.count));
                e.itemID = _ItemID;
                e.count = (pass == 0 ? e.count : 0) + n;
                InventoryEntries[i] = e;
                UpdateSaveDataSlot(SlotStruct.SlotType.Inventory, i);
                _Count -= n;
            }
        return _Count;
    }

    /// <summary>The server takes the amount of the item out of the bag, last entries first.</summary>
    public void CmdRemoveItemQuantity(string _ItemID, int _Quantity)
    {
        if (!NetworkServer.active) { NetworkClient.SendCall(nameof(CmdRemoveItemQuantity), w => { w.WriteString(_ItemID); w.WriteVarInt(_Quantity); }); return; }
        for (int i = InventoryEntries.Count - 1; i >= 2 && _Quantity > 0; i--)
        {
            var e = InventoryEntries[i];
            if (e.IsEmpty || e.itemID != _ItemID) continue;
            int n = Mathf.Min(_Quantity, e.count);
            e.count -= n;
            if (e.count <= 0) { e.itemID = null; e.count = 0; }
            InventoryEntries[i] = e;
            UpdateSaveDataSlot(SlotStruct.SlotType.Inventory, i);
            _Quantity -= n;
        }
    }
}

namespace RPG
{
    public class PlayerStats : MonoBehaviour
    {
        public bool isDead;
    }

    public class PlayerEquipment : MonoBehaviour
    {
        /// <summary>A physical object carried in both hands (a crate, a body), or null.</summary>
        public GameObject CurrentCarriedObject;
    }
}
