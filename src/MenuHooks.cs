/*
 * Adds four controls to the mod menu's Backpack tab: a tier choice, a tier reset, a test fill of
 * the host's own pack, and the sync overlay toggle. Each action callback returns the message to
 * show, and the availability callbacks return null when the control can be used or a reason when
 * it cannot. The first three are gated on hosting; the overlay toggle has no gate and only flips a
 * local flag. Register is kept out of line so ModMenu's types load only when it is called.
 */
using System;
using System.Runtime.CompilerServices;
using ModMenu;

namespace Backpack
{
    /// <summary>Host controls in the mod menu: tier, reset, test fill and the sync overlay.</summary>
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";
        private const string Tab = "Backpack";

        /// <summary>
        /// Returns null when the caller is the host of an online game; otherwise returns the
        /// reason.
        /// </summary>
        private static string NotHosting()
        {
            if (!Net.Online) return "not in a game";
            return Net.IsHost ? null : "host only";
        }

        // Kept apart so the mod menu types load only when that mod is present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            var tiers = new string[4];
            for (int t = 0; t <= Pack.MaxTier; t++)
                tiers[t] = string.Format("{0} ({1} slots)", t, Pack.RowSize * (t + 1));

            MenuApi.Choice(Tab, "Backpack tier", tiers, (Func<int, string>)(t =>
            {
                Pack.HostSetTier(t);
                // Reads Pack.Tier and Unlocked back after the call, so the message shows the
                // values actually set.
                return string.Format("backpack tier {0} ({1} pack slots)", Pack.Tier, Pack.Unlocked);
            }), true, true, NotHosting, "Sets it for the whole crew; saved with the ship.");

            MenuApi.Button(Tab, "Reset tier", (Func<string>)(() =>
            {
                Pack.HostSetTier(0);
                return "backpack tier reset to 0";
            }), true, true, NotHosting, "Anything in a locked row spills at its owner's feet.");

            MenuApi.Button(Tab, "Fill my pack with test scrap", (Func<string>)(() =>
            {
                int filled = Pack.HostFillOwnPack();
                // Returning null when nothing was filled shows no message.
                return filled > 0 ? string.Format("filled {0} pack slot(s) with scrap", filled) : null;
            }), true, true, (Func<string>)(() =>
            {
                string why = NotHosting();
                if (why != null) return why;
                if (GameNetworkManager.Instance?.localPlayerController == null) return "not in a game";
                // Usable only when hosting with a local player and a pack that is not yet full.
                return Pack.Count(Net.LocalIdx) < Pack.Unlocked ? null : "pack is full";
            }), null);

            MenuApi.Toggle(Tab, "Sync overlay", (Func<bool>)(() => Overlay.Shown), (Func<bool, string>)(on =>
            {
                // Only the local flag changes; nothing is sent.
                Overlay.Shown = on;
                return on ? "sync overlay on" : "sync overlay off";
            }), false, false, null, "Your pack next to the host's last state for you, to spot a desync.");
        }
    }
}
