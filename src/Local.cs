/*
 * Drives the local player's pack actions. BeginSwap and BeginQuickStow validate through Check, and
 * Start records a pending action due half a second later. Tick completes it: it rechecks, waits up
 * to BusyGrace while the result is "busy", then calls Pack.RequestSwap. AutoStow, called from the
 * grab prefix, starts a quick stow and opens a regrab window, and Tick then calls the game's
 * BeginGrabObject by reflection once the hand slot is empty. Say sets the Status text and its
 * expiry time.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Backpack
{
    /// <summary>
    /// The local player's side: a pending swap or quick stow that completes after a short zip,
    /// status messages, and the auto-stow that frees a hand before a pickup.
    /// </summary>
    internal static class Local
    {
        /// <summary>
        /// Delay between starting an action and sending the swap.
        /// </summary>
        internal const float StowSeconds = 0.5f;
        /// <summary>
        /// How long a "busy" result at completion keeps the action pending.
        /// </summary>
        private const float BusyGrace = 1.5f;

        /// <summary>
        /// None means idle; every other value makes Busy true.
        /// </summary>
        internal static Kind Pending;
        internal static int PendingHand;
        internal static int PendingSlot;
        internal static float PendingStart;
        internal static float PendingDue;
        internal static string Status = "";
        internal static float StatusUntil;

        /// <summary>
        /// Regrab deadline; 0 means no regrab is waiting.
        /// </summary>
        private static float _regrabUntil;
        /// <summary>
        /// Hand slot that must empty before the regrab fires.
        /// </summary>
        private static int _regrabSlot = -1;
        /// <summary>
        /// Busy-grace deadline; 0 means no grace is running.
        /// </summary>
        private static float _busyGraceUntil;

        /// <summary>
        /// Cached handle to the player's grab method, called by Tick for the regrab.
        /// </summary>
        private static readonly MethodInfo BeginGrabM = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");

        internal enum Kind
        {
            None = 0,
            Swap = 1,
            QuickStow = 2,
        }

        internal static PlayerControllerB Me =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        internal static bool Busy => Pending != Kind.None;

        /// <summary>
        /// Start 10.0, due 10.5 and now 10.25 give 0.5; past the due time it clamps to 1.
        /// </summary>
        internal static float Progress =>
            Busy ? Mathf.Clamp01((Time.time - PendingStart) / (PendingDue - PendingStart)) : 0f;

        internal static void Say(string s)
        {
            Status = s;
            // The status is current for 2.5 s after it is set.
            StatusUntil = Time.time + 2.5f;
            Plugin.V("Backpack: " + s);
        }

        /// <summary>
        /// Returns null when the swap may go ahead, else a message; "busy" is a marker that callers
        /// do not show.
        /// </summary>
        internal static string Check(int hand, int slot)
        {
            var me = Me;
            string blocker = Pack.LocalBlocker(me);
            if (blocker != null) return blocker;
            if (Busy) return "busy";
            if (hand < 0 || hand >= me.ItemSlots.Length) return "no hand slot selected";
            // A slot past Unlocked is either out of range or in a locked row.
            if (slot < 0 || slot >= Pack.Unlocked)
            {
                if (slot >= Pack.Slots) return "no such slot";
                // slot / RowSize is the zero-based row: the message shows it one-based, and the
                // price is read one lower, so row index 1 uses Prices[0].
                return string.Format("Row {0} is locked: ${1} at the terminal", slot / Pack.RowSize + 1, Pack.Prices[slot / Pack.RowSize - 1]);
            }
            var held = me.ItemSlots[hand];
            if (held != null && held.itemProperties.twoHanded) return "Too big for the pack";
            // An empty hand with an empty slot gives nothing to exchange.
            if (held == null && Pack.Of(Net.LocalIdx)[slot] == 0) return "Nothing to stow";
            return null;
        }

        internal static bool BeginSwap(int hand, int slot)
        {
            string why = Check(hand, slot);
            if (why != null)
            {
                if (why != "busy") Say(why);
                return false;
            }
            Start(Kind.Swap, hand, slot);
            return true;
        }

        internal static bool BeginQuickStow()
        {
            var me = Me;
            if (me == null) return false;
            // Quick stow needs an item in the selected hand slot.
            if (me.currentItemSlot < 0 || me.currentItemSlot >= me.ItemSlots.Length || me.ItemSlots[me.currentItemSlot] == null)
            {
                Say("Nothing in your hand");
                return false;
            }
            // Lowest free unlocked slot, or -1.
            int slot = FreeSlot();
            if (slot < 0)
            {
                Say("Pack full");
                return false;
            }
            string why = Check(me.currentItemSlot, slot);
            if (why != null)
            {
                if (why != "busy") Say(why);
                return false;
            }
            Start(Kind.QuickStow, me.currentItemSlot, slot);
            return true;
        }

        internal static int FreeSlot()
        {
            ulong[] pack = Pack.Of(Net.LocalIdx);
            for (int i = 0; i < Pack.Unlocked; i++)
                if (pack[i] == 0) return i;
            return -1;
        }

        private static void Start(Kind kind, int hand, int slot)
        {
            Pending = kind;
            PendingHand = hand;
            PendingSlot = slot;
            PendingStart = Time.time;
            PendingDue = Time.time + StowSeconds;
            // A new action gets a fresh busy grace.
            _busyGraceUntil = 0f;
            Sfx.ZipStart(Me);
        }

        internal static void Cancel(string why)
        {
            if (!Busy) return;
            Pending = Kind.None;
            // Also drops any regrab, so an auto-stow that was cancelled grabs nothing.
            _regrabUntil = 0f;
            if (why != null) Say(why);
        }

        internal static void Tick()
        {
            var me = Me;
            // With no player or offline, pending work is dropped silently.
            if (me == null || !Net.Online)
            {
                Pending = Kind.None;
                _regrabUntil = 0f;
                return;
            }
            if (Busy)
            {
                // Death, losing control or entering the terminal cancels without a message.
                if (me.isPlayerDead || !me.isPlayerControlled || me.inTerminalMenu)
                {
                    Cancel(null);
                }
                else if (Time.time >= PendingDue)
                {
                    var kind = Pending;
                    // Cleared before Check, so Check's own Busy test does not fail on this action;
                    // "busy" can then only come from Pack.LocalBlocker.
                    Pending = Kind.None;
                    int slot = PendingSlot;
                    // The chosen slot may have filled while zipping; a quick stow moves to another
                    // free slot, and -1 becomes "Pack full".
                    if (kind == Kind.QuickStow && Pack.Of(Net.LocalIdx)[slot] != 0) slot = FreeSlot();
                    string why = slot < 0 ? "Pack full" : Check(PendingHand, slot);
                    if (why == "busy")
                    {
                        // The server is still settling the last swap; keep waiting a little.
                        if (_busyGraceUntil == 0f) _busyGraceUntil = Time.time + BusyGrace;
                        // First busy at 10.5 sets the grace to 12.0; until then the action is
                        // restored and retried on each Tick, and after it "busy" is shown.
                        if (Time.time < _busyGraceUntil)
                        {
                            Pending = kind;
                            return;
                        }
                    }
                    _busyGraceUntil = 0f;
                    if (why != null)
                    {
                        Say(why);
                        _regrabUntil = 0f;
                    }
                    else
                    {
                        // held is read only for the log line.
                        var held = me.ItemSlots[PendingHand];
                        if (_regrabUntil > 0f)
                            Plugin.V(string.Format("Backpack: auto-stow sends {0} ({1}) from hand slot {2} to pack slot {3}",
                                held != null ? held.itemProperties.itemName : "nothing", Pack.IdOf(held), PendingHand, slot));
                        Pack.RequestSwap(PendingHand, slot);
                    }
                }
            }
            if (_regrabUntil > 0f)
            {
                // When the window runs out, the regrab is abandoned.
                if (Time.time > _regrabUntil)
                {
                    _regrabUntil = 0f;
                    return;
                }
                // Fires once the stow has landed: nothing pending, the remembered hand slot empty,
                // and no grab animation running.
                if (!Busy && _regrabSlot >= 0 && _regrabSlot < me.ItemSlots.Length && me.ItemSlots[_regrabSlot] == null && !me.isGrabbingObjectAnimation)
                {
                    _regrabUntil = 0f;
                    Plugin.V(string.Format("Backpack: auto-stow regrab into hand slot {0}", _regrabSlot));
                    try
                    {
                        BeginGrabM.Invoke(me, null);
                    }
                    catch (Exception e)
                    {
                        // Method.Invoke wraps the method's own exception in a
                        // TargetInvocationException, so the inner one is logged when present.
                        Plugin.Log.LogWarning(string.Format("Backpack: auto-stow regrab failed: {0}", e.InnerException ?? e));
                    }
                }
            }
        }

        /// <summary>
        /// Grab prefix: with every hand slot full and a loose item in reach, stows the held item
        /// first and lets Tick regrab once the hand is free. Returns false to hold the grab back.
        /// </summary>
        internal static bool AutoStow(PlayerControllerB me)
        {
            // Auto-stow disabled, or another player: normal grab.
            if (!Plugin.AutoStow.Value || me != Me) return true;
            // While a regrab is waiting, further grabs are held back and the Tick regrab does the
            // pickup.
            if (_regrabUntil > 0f) return false;
            if (Busy || Pack.LocalBlocker(me) != null) return true;
            if (me.twoHanded || me.currentItemSlot < 0 || me.currentItemSlot >= me.ItemSlots.Length) return true;
            // Any empty hand slot means the grab can proceed normally.
            foreach (var item in me.ItemSlots)
                if (item == null) return true;
            var held = me.ItemSlots[me.currentItemSlot];
            if (held == null || held.itemProperties.twoHanded) return true;
            // Casts from the camera along its forward vector up to grabDistance with a fixed layer
            // mask; a hit on layer 8 or a collider not tagged PhysicsProp means no target.
            var ray = new Ray(me.gameplayCamera.transform.position, me.gameplayCamera.transform.forward);
            if (!Physics.Raycast(ray, out RaycastHit hit, me.grabDistance, 1073742656)
                || hit.collider.gameObject.layer == 8
                || hit.collider.tag != "PhysicsProp") return true;
            var target = hit.collider.GetComponent<GrabbableObject>();
            // The target must be grabbable and neither held nor pocketed.
            if (target == null || !target.grabbable || target.isHeld || target.isPocketed) return true;
            if (FreeSlot() < 0) return true;
            if (!BeginQuickStow()) return true;
            _regrabSlot = me.currentItemSlot;
            // Stow at t=10 is due at 10.5, and the regrab window closes at 12.5.
            _regrabUntil = Time.time + StowSeconds + 2f;
            Plugin.V(string.Format("Backpack: auto-stow {0} ({1}) from hand slot {2} to pick up {3} ({4})",
                held.itemProperties.itemName, Pack.IdOf(held), me.currentItemSlot, target.itemProperties.itemName, Pack.IdOf(target)));
            return false;
        }
    }
}
