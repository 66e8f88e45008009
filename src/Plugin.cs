/*
 * Exposes a small static API that lets other mods read and remove items in a player's backpack,
 * and boots the BepInEx plugin that wires everything up. The host-side calls go through
 * BackpackServer and only work while a Mirror server is active, while the client-side read and
 * change event go through BackpackClient's replicated state. Awake sets the logger, loads the
 * save, registers network serializers, applies Harmony patches class by class and then attaches
 * the runtime components to the plugin's GameObject.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Backpack.Client;
using Backpack.Net;
using Backpack.Server;
using Backpack.UI;

namespace Backpack
{
    /// <summary>Outros mods usam isto pra guardar coisas direto na mochila do jogador.</summary>
    public static class BackpackApi
    {
        public const int Version = 1;

        /// <summary>Os itens da mochila do jogador (só funciona no host). Não mexe em nada.</summary>
        public static bool TryGetItems(FirstPersonController player, System.Collections.Generic.List<(int slot, string itemId, int count)> into)
        {
            // Any exception is logged as a warning and turned into false, so a bad call never
            // breaks the calling mod.
            try
            {
                // The list is cleared before any check, so on a false result the caller is left
                // holding an empty list rather than stale entries.
                into?.Clear();
                var backpack = HostBackpack(player);
                if (backpack == null || into == null) return false;

                // Walks every slot up to backpack.Slots and copies only the non-empty ones, so the
                // slot numbers in the result can have gaps.
                for (int s = 0; s < backpack.Slots; s++)
                    if (!backpack.IsEmpty(s)) into.Add((s, backpack.Ids[s], backpack.Counts[s]));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Backpack: erro em BackpackApi.TryGetItems: " + e.Message);
                return false;
            }
        }

        /// <summary>Tira uma quantidade exata de um slot (só no host).</summary>
        public static bool TryRemove(FirstPersonController player, int slot, string itemId, int count)
        {
            try
            {
                var backpack = HostBackpack(player);
                if (backpack == null) return false;

                // Either the exact slot, id and count match and are removed, or nothing changes.
                bool ok = BackpackOps.RemoveExact(backpack, slot, itemId, count);
                if (ok)
                {
                    // Dirty is set only on success, marking that the backpack changed after this
                    // external removal.
                    backpack.Dirty = true;
                    Plugin.Log.LogInfo($"Backpack: {backpack.Name} teve {count}x {itemId} tirado da mochila por outro mod.");
                }
                return ok;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Backpack: erro em BackpackApi.TryRemove: " + e.Message);
                return false;
            }
        }

        /// <summary>Os itens da sua mochila, vendo direto do client (funciona em LAN e remoto).</summary>
        public static bool TryGetLocalItems(System.Collections.Generic.List<(int slot, string itemId, int count)> into)
        {
            try
            {
                into?.Clear();
                // Returns false when there is no client state yet or LocalBackpack.Active is set,
                // without touching the list beyond clearing it.
                if (into == null || !BackpackClient.HasState || LocalBackpack.Active) return false;
                BackpackStateSnapshot(into);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Backpack: erro em BackpackApi.TryGetLocalItems: " + e.Message);
                return false;
            }
        }

        /// <summary>Avisa toda vez que a mochila do jogador muda (a sua, em LAN ou remoto).</summary>
        public static event Action LocalChanged
        {
            // The accessors forward straight to BackpackClient.Changed, so handlers attached here
            // are attached to that event itself.
            add => BackpackClient.Changed += value;
            remove => BackpackClient.Changed -= value;
        }

        static PlayerBackpack HostBackpack(FirstPersonController player)
        {
            // Returns null unless this instance is running as a Mirror server, so callers on a
            // pure client always get false.
            if (!Mirror.NetworkServer.active || player == null || BackpackServer.Instance == null) return null;
            return BackpackServer.Instance.FindFor(player);
        }

        static void BackpackStateSnapshot(System.Collections.Generic.List<(int slot, string itemId, int count)> into)
        {
            var st = BackpackClient.State;
            if (st.ItemIds == null || st.Counts == null) return;
            // Reads only as far as the shortest of Slots and the two arrays; with Slots 6 but only
            // 4 ids, slots 0 to 3 are read.
            int n = Math.Min(st.Slots, Math.Min(st.ItemIds.Length, st.Counts.Length));
            for (int s = 0; s < n; s++)
            {
                // A slot counts as filled only with a non-empty id and a positive count.
                if (!string.IsNullOrEmpty(st.ItemIds[s]) && st.Counts[s] > 0) into.Add((s, st.ItemIds[s], st.Counts[s]));
            }
        }
    }

    [BepInPlugin("tordania.stonewards.backpack", "Backpack", Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Version = "1.1.0";
        internal static ManualLogSource Log;
        internal const int BaseSlots = 2;
        internal const int MaxSlots = 12;
        internal const int FirstSlotPrice = 200;
        internal const int SlotPriceStep = 150;
        internal const int FirstInventorySlot = 2;

        internal static readonly bool VerboseLog;

        private Harmony _harmony;

        /// <summary>
        /// Slots up to BaseSlots + 1 cost FirstSlotPrice, and each later slot adds SlotPriceStep;
        /// slot 5 costs 200 + 150 * (5 - 3) = 500.
        /// </summary>
        internal static int SlotPrice(int slot) =>
            FirstSlotPrice + SlotPriceStep * (Math.Max(BaseSlots + 1, slot) - (BaseSlots + 1));

        internal static void Verbose(string text)
        {
            if (VerboseLog) Log.LogInfo(text);
        }

        private void Awake()
        {
            // Set first because everything after this, including patch failures, logs through Log.
            Log = Logger;

            BackpackSave.Load();
            BackpackNet.RegisterSerializers();

            _harmony = new Harmony("tordania.stonewards.backpack");
            // Patching runs before the components are added, so the patched game methods are
            // already in place when they start.
            PatchEachClass();

            gameObject.AddComponent<BackpackServer>();
            gameObject.AddComponent<BackpackClient>();
            gameObject.AddComponent<BackpackWindow>();
            gameObject.AddComponent<InputGuard>();
            gameObject.AddComponent<QuickStore>();

            Log.LogInfo($"Backpack v{Version} carregado. {BackpackSave.Slots} espaços na mochila.");
        }

        /// <summary>Cada arquivo de patch é uma classe com [HarmonyPatch]. Patch cada uma à parte pra uma
        /// assinatura mudada não derrubar todas as outras.</summary>
        private void PatchEachClass()
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var type in AccessTools.GetTypesFromAssembly(asm))
            {
                // Types without a HarmonyPatch attribute are skipped.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                // A failure is logged and the loop goes on, so one broken patch class leaves the
                // others applied.
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError($"Backpack: não deu para aplicar {type.Name} (o jogo mudou?): {e.GetBaseException().Message}"); }
            }
        }

        /// <summary>
        /// Removes every patch made under this Harmony id when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchSelf();
    }
}
