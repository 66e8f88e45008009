/*
 * Harmony hooks tie the pack into the game's player and round events. A prefix on dropping all
 * held items spills the pack first, door teleports copy the player's inside-factory state onto
 * stowed items, and elevator moves sync pack flags. Around the host's held-object sync for a
 * joining client, a prefix clears isHeld on stowed items so the stock sync omits them. A finalizer
 * restores them through the shared Hidden list and sends that client the full pack state. The host
 * also resends full state at landing and takeoff, and an empty-handed joiner is put back on hand
 * slot 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace Backpack
{
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DropAllHeldItems")]
        [HarmonyPrefix]
        private static void SpillPack(GameNetcodeStuff.PlayerControllerB __instance, bool itemsFall, bool disconnecting, bool setInShip, bool setInElevator, Vector3 syncedPlayerPosition, Vector3 syncedPlayerCamPosition, Vector3 syncedPlayerCamRotation)
        {
            if (!Net.Online || StartOfRound.Instance == null)
                return;

            Pack.Spill(__instance, itemsFall, disconnecting, setInShip, setInElevator, syncedPlayerPosition, syncedPlayerCamPosition, syncedPlayerCamRotation);
        }

        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SetAllItemsInElevator")]
        [HarmonyPostfix]
        private static void PackInElevator(GameNetcodeStuff.PlayerControllerB __instance, bool inShipRoom, bool inElevator)
        {
            if (Net.Online && StartOfRound.Instance != null)
                Pack.SyncFlags(__instance, inShipRoom, inElevator);
        }

        [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
        [HarmonyPostfix]
        private static void PackThroughDoorLocal()
        {
            GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            if (Net.Online && p != null)
                Factory(p);
        }

        [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayerClientRpc")]
        [HarmonyPostfix]
        private static void PackThroughDoor(int playerObj)
        {
            GameNetcodeStuff.PlayerControllerB pl = Pack.Player(playerObj);
            if (Net.Online && pl != null)
                Factory(pl);
        }

        /// <summary>
        /// The pack key is the player's index in allPlayerScripts. Only items still held by that
        /// player take its isInsideFactory value.
        /// </summary>
        private static void Factory(GameNetcodeStuff.PlayerControllerB pl)
        {
            foreach (GrabbableObject item in Pack.Items(Array.IndexOf(StartOfRound.Instance.allPlayerScripts, pl)))
            {
                if (item.playerHeldBy == pl)
                    item.isInFactory = pl.isInsideFactory;
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "SyncAlreadyHeldObjectsServerRpc")]
        [HarmonyPrefix]
        private static void HideStowed()
        {
            // Cleared first so leftovers from an earlier call are never re-marked as held.
            Hidden.Clear();
            if (!Net.IsHost || StartOfRound.Instance == null)
                return;

            foreach (KeyValuePair<int, ulong[]> pack in Pack.AllArrays())
            {
                foreach (GrabbableObject item in Pack.Items(pack.Key))
                {
                    if (item.isHeld)
                    {
                        // Stowed items still count as held. Clearing the flag keeps them out of
                        // the stock sync until ShowStowed restores it.
                        item.isHeld = false;
                        Hidden.Add(item);
                    }
                }
            }

            if (Hidden.Count > 0)
                Plugin.V($"Backpack: {Hidden.Count} stowed item(s) left out of SyncAlreadyHeldObjects");
        }

        [HarmonyPatch(typeof(StartOfRound), "SyncAlreadyHeldObjectsServerRpc")]
        [HarmonyFinalizer]
        private static void ShowStowed(int joiningClientId)
        {
            foreach (GrabbableObject item in Hidden)
            {
                if (item != null)
                    item.isHeld = true;
            }

            bool hadHidden = Hidden.Count > 0;
            Hidden.Clear();
            if (!Net.IsHost)
                return;

            ulong client = (ulong)joiningClientId;
            // Client 0 is the Netcode server's own id, so only a real, still-connected joiner is
            // sent the state.
            if (client == 0 || !Net.NM.ConnectedClientsIds.Contains(client))
                return;

            Net.SendFull(client);
            Plugin.Log.LogInfo($"Backpack: sent the pack state to joining client {client}{(hadHidden ? " (stowed items kept out of the vanilla held-item sync)" : "")}");
        }

        [HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
        [HarmonyPostfix]
        private static void JoinerOnSlotZero(int assignedPlayerObjectId)
        {
            if (!Net.Online || StartOfRound.Instance == null)
                return;

            GameNetcodeStuff.PlayerControllerB pl = Pack.Player(assignedPlayerObjectId);
            // Only a joiner on a slot other than 0 with nothing in hand and no item in any slot is
            // moved.
            if (pl == null || pl.currentItemSlot == 0 || pl.currentlyHeldObjectServer != null || pl.ItemSlots.Any(g => g != null))
                return;

            Plugin.V($"Backpack: player {assignedPlayerObjectId} joined; hand slot {pl.currentItemSlot} -> 0 (vanilla keeps the last occupant's)");
            pl.currentItemSlot = 0;
        }

        [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
        [HarmonyPostfix]
        private static void ResyncLanded()
        {
            if (Net.IsHost)
            {
                Net.SendFull(ulong.MaxValue);
                Plugin.V("Backpack: resync at landing");
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        private static void ResyncLeaving()
        {
            if (Net.IsHost)
            {
                Net.SendFull(ulong.MaxValue);
                Plugin.V("Backpack: resync at takeoff");
            }
        }

        /// <summary>
        /// Shared between HideStowed and ShowStowed within one sync call.
        /// </summary>
        private static readonly List<GrabbableObject> Hidden = new List<GrabbableObject>();
    }
}
