/*
 * Caches item data and localized item names by id on top of ItemManager. Get clears its cache
 * whenever ItemManager.Instance is a different object, and it stores only non-null results. Name
 * builds on Get and clears its own cache when Lang.Version changes. The rarity helpers map each
 * Rarity to a fixed color and a translated label.
 */
using System.Collections.Generic;
using Ixvano;
using UnityEngine;

namespace Backpack.Game
{
    // ItemManager.GetItemDataSoByID varre a lista de itens; aqui eu lembro por id,
    // cada id pesquisado uma vez.
    // _datasOwner: ItemManager.Instance é destrutível; trocou o manager, a cache é zerada.
    //
    // A tradução do nome também mora aqui, guardada por versão de idioma.
    internal static class ItemInfo
    {
        static ItemManager _datasOwner;
        static readonly Dictionary<string, ItemDataSO> Datas = new Dictionary<string, ItemDataSO>();

        public static ItemDataSO Get(string itemId)
        {
            var manager = ItemManager.Instance;
            if (string.IsNullOrEmpty(itemId) || manager == null) return null;
            // ReferenceEquals compares identity, so a replaced manager clears every entry fetched
            // from the old one.
            if (!ReferenceEquals(manager, _datasOwner)) { Datas.Clear(); _datasOwner = manager; }
            // Unity's null comparison also treats a destroyed object as null, so a cached entry
            // that was destroyed is fetched again.
            if (Datas.TryGetValue(itemId, out var data) && data != null) return data;
            data = manager.GetItemDataSoByID(itemId);
            if (data != null)
            {
                // teto para o dicionário não crescer sem limite
                if (Datas.Count >= 2048) Datas.Clear();
                Datas[itemId] = data;
            }
            return data;
        }

        static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        static int _namesLang = -1;

        public static string Name(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return "";
            if (_namesLang != Lang.Version) { _namesLang = Lang.Version; Names.Clear(); }
            if (Names.TryGetValue(itemId, out var cached)) return cached;
            var name = itemId;
            try
            {
                var data = Get(itemId);
                // An unknown id returns the id itself and is not cached, so it is looked up again
                // on the next call.
                if (data == null) return itemId;
                var local = data.GetLocalizedName();
                // An empty localized name falls back to the id, and that fallback is cached until
                // the language changes.
                if (!string.IsNullOrEmpty(local)) name = local;
            }
            catch { return itemId; }     // sem idioma pronto ainda: não cacheia, tenta de novo depois
            Names[itemId] = name;
            return name;
        }

        public static Color RarityColor(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common: return new Color(0.72156864f, 0.7372549f, 0.76862746f);
                case Rarity.Uncommon: return new Color(0.36078432f, 0.8392157f, 0.36078432f);
                case Rarity.Rare: return new Color(0.29803923f, 0.6039216f, 1f);
                case Rarity.Epic: return new Color(0.72156864f, 0.4f, 1f);
                case Rarity.Legendary: return new Color(1f, 0.72156864f, 0.14901961f);
                // Any other value gets white.
                default: return Color.white;
            }
        }

        public static string RarityName(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common: return Lang.T("Comum", "Common");
                case Rarity.Uncommon: return Lang.T("Incomum", "Uncommon");
                case Rarity.Rare: return Lang.T("Raro", "Rare");
                case Rarity.Epic: return Lang.T("Épico", "Epic");
                // Every value not listed above, not only Legendary, gets the Legendary label.
                default: return Lang.T("Lendário", "Legendary");
            }
        }
    }
}
