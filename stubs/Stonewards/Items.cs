// Stand-in for Stonewards' item catalog: ItemDataSO (one item kind), and Ixvano.ItemManager and Rarity.
using System.Collections.Generic;
using Ixvano;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class ItemDataSO : ScriptableObject
{
    public string itemID;
    public string nameEn;
    public string namePt;
    public bool isStackable;
    public int maxStackSize = 1;
    public Rarity Rarity;
    public Sprite itemIcon;

    /// <summary>The item's name in the selected locale's language.</summary>
    public string GetLocalizedName()
    {
        var locale = LocalizationSettings.SelectedLocale;
        return locale != null && locale.Identifier.Code.StartsWith("pt") ? namePt : nameEn;
    }
}

namespace Ixvano
{
    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }

    public class ItemManager : MonoBehaviour
    {
        public static ItemManager Instance;
        public List<ItemDataSO> items = new List<ItemDataSO>();

        private void Awake() => Instance = this;

        public ItemDataSO GetItemDataSoByID(string _ItemID)
        {
            foreach (var item in items) if (item != null && item.itemID == _ItemID) return item;
            return null;
        }
    }
}
