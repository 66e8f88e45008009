/*
 * Adds a backpack upgrade card to the shop and answers the game's unlock and upgrade queries for
 * it from BackpackSave. AddCard inserts the one shared instance. The GetUpgradableLevel prefixes
 * report BackpackSave.Level, and the acquired and purchasable prefixes answer true.
 * LevelUpUpgradable is replaced by Buy, which charges meta currency only after the new slot count
 * has been written. AcquireObject and SetObjectPurchasable are skipped for the card, and every
 * other unlockable falls through to the original methods.
 */
using System;
using System.Collections.Generic;
using Backpack.Client;
using Ixvano;
using HarmonyLib;
using UnityEngine;

namespace Backpack.Game
{
    // Cartão da mochila na loja, entre os upgradables: cada nível comprado é um espaço a mais.
    // O nível vem do BackpackSave, não do save do jogo.
    internal sealed class BackpackShopItem : IUpgradable, IUnlockable
    {
        public string ID => "TORDANIA_BACKPACK";
        /// <summary>
        /// Ten levels on top of Plugin.BaseSlots, where the level is the slot count minus the base.
        /// </summary>
        public int MaxLevel => 10;
        public bool Unlockable => true;
        public UnlockableCategory Category => UnlockableCategory.Upgrades;

        public UnityEngine.Sprite Icon => UI.PixelArt.Backpack;

        public int MetaCurrencyCost => GetMetaCurrencyCost(BackpackSave.Level + 1);

        public int GetMetaCurrencyCost(int nextLevel)
        {
            // The price is looked up by the slot count the level reaches: level 1 costs
            // SlotPrice(BaseSlots + 1). Levels outside 1..10 are clamped into that range.
            return Plugin.SlotPrice(Plugin.BaseSlots + Mathf.Clamp(nextLevel, 1, MaxLevel));
        }

        public string GetLocalizedTitle() => Lang.T("Mochila", "Backpack");

        public string GetLocalizedDescription()
        {
            int s = BackpackSave.Slots;
            // At Plugin.MaxSlots the description shows no next value.
            return s >= Plugin.MaxSlots
                ? Lang.T($"Segure B na partida para abrir.\nEspaços: {s}",
                         $"Hold B in a run to open.\nSlots: {s}")
                : Lang.T($"Segure B na partida para abrir.\nEspaços: {s} → {s + 1}",
                         $"Hold B in a run to open.\nSlots: {s} → {s + 1}");
        }

        /// <summary>
        /// Being one shared instance lets AddCard's Contains check keep it from being added twice.
        /// </summary>
        public static readonly BackpackShopItem Instance = new BackpackShopItem();

        public static void Buy()
        {
            int level = BackpackSave.Level;
            // Nothing happens at the top level or without a ResourceManager.
            if (level >= Instance.MaxLevel || ResourceManager.Instance == null) return;
            int price = Instance.GetMetaCurrencyCost(level + 1);
            if (!ResourceManager.HasMoney(price)) return;
            // The slots are saved before the money is taken, so a failed write charges nothing.
            if (!BackpackSave.TrySetSlots(BackpackSave.Slots + 1)) return;
            ResourceManager.Instance.RemoveMetaCurrency(price);
            // The game's own save is what keeps the removed meta currency, while the slot count
            // lives in the mod's file.
            MyBox.Singleton<SaveManager>.Instance.TrySave(SaveBackupManager.BackupReason.Normal);
            Plugin.Log.LogInfo($"Backpack: comprado o {BackpackSave.Slots}º espaço da mochila por {price} gold.");
        }
    }

    [HarmonyPatch]
    internal static class ShopPatch
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ShopMenu), nameof(ShopMenu.InitUnlockablesAndUpgradables))]
        static void AddCard(ShopMenu __instance)
        {
            try
            {
                var upgradables = __instance.upgradables;
                if (upgradables != null && !upgradables.Contains(BackpackShopItem.Instance))
                    upgradables.Add(BackpackShopItem.Instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Backpack: não deu para pôr a mochila na loja: {e.Message}"); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.GetUpgradableLevel),
               typeof(IUpgradable), typeof(List<UpgradableData>))]
        static bool GetLevel(IUpgradable _Upgradable, ref int __result)
        {
            // Any other upgradable falls through to the original method by returning true.
            if (!(_Upgradable is BackpackShopItem)) return true;
            __result = BackpackSave.Level;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.GetUpgradableLevel),
               typeof(IUpgradable))]
        static bool GetLevelShort(IUpgradable _Upgradable, ref int __result) => GetLevel(_Upgradable, ref __result);

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.IsItemAcquired),
               typeof(IUnlockable))]
        static bool IsAcquired(IUnlockable _Unlockable, ref bool __result)
        {
            if (!(_Unlockable is BackpackShopItem)) return true;
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.IsItemAcquired),
               typeof(IUnlockable), typeof(List<UpgradableData>))]
        static bool IsAcquiredInList(IUnlockable _Unlockable, ref bool __result)
        {
            // Both IsItemAcquired overloads report the card as acquired.
            if (!(_Unlockable is BackpackShopItem)) return true;
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.IsItemPurchasable))]
        static bool IsPurchasable(IUnlockable _Unlockable, ref bool __result)
        {
            if (!(_Unlockable is BackpackShopItem)) return true;
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.LevelUpUpgradable))]
        static bool LevelUp(IUpgradable _Upgradable)
        {
            if (!(_Upgradable is BackpackShopItem)) return true;
            // An exception in Buy is logged, and the original method is still skipped.
            try { BackpackShopItem.Buy(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Backpack: erro na compra da mochila: {e.Message}"); }
            return false;      // Buy já desconta o gold e grava
        }

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.AcquireObject))]
        static bool Acquire(IUnlockable _Unlockable) => !(_Unlockable is BackpackShopItem);

        [HarmonyPrefix, HarmonyPatch(typeof(UnlockableManager), nameof(UnlockableManager.SetObjectPurchasable))]
        static bool SetPurchasable(IUnlockable _Unlockable) => !(_Unlockable is BackpackShopItem);
    }
}
