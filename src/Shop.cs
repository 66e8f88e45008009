/*
 * Adds backpack commands to the ship terminal and keeps the crew's bought row count in the save
 * file. A postfix on the terminal's parser takes the newly typed text and lets Respond replace the
 * game's node with an info, refusal or confirm node. A buy runs in two steps: BUY BACKPACK records
 * the target tier and shows the confirm node, then CONFIRM rechecks and sends the request through
 * Net. Only the host spends credits and raises the tier, in HostBuy. Save and reset patches write
 * the tier to the save file, and the host reads it back on load.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Backpack
{
    internal static class Shop
    {
        internal const string SaveKey = "Backpack_Tier";
        private static TerminalNode _info, _confirm, _bought, _denied, _refused;
        private static int _confirmTier;
        internal static int Bought, BuyRefused;

        /// <summary>
        /// Each node is created once on first use and then reused, so callers overwrite displayText
        /// every time they return it; playSyncedClip starts at -1, and only Confirm sets it to 0,
        /// on a successful order.
        /// </summary>
        private static TerminalNode Node(ref TerminalNode n, string name)
        {
            if (n == null)
            { n = ScriptableObject.CreateInstance<TerminalNode>(); n.name = name; n.clearPreviousText = true; n.playSyncedClip = -1; }
            return n;
        }

        /// <summary>
        /// Rows are indexed from 0 but shown from 1, and row r costs Prices[r - 1] with row 0 free;
        /// with RowSize 4 and Tier 1, r=0 and r=1 show 4 and 8 slots [OWNED] and r=2 shows 12 slots
        /// with the next tag.
        /// </summary>
        private static string Rows()
        {
            StringBuilder sb = new StringBuilder();
            for (int r = 0; r <= Pack.MaxTier; r++)
            {
                string cost = r == 0 ? "free" : "$" + Pack.Prices[r - 1];
                string tag = r <= Pack.Tier ? "  [OWNED]" : r == Pack.Tier + 1 ? "  <- next" : "";
                sb.Append(string.Format("* Row {0}: {1} pack slots // {2}{3}\n", r + 1, Pack.RowSize * (r + 1), cost, tag));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the last textAdded characters are the player's input, clamped so a stale count
        /// can't run past the text; punctuation is dropped, letters lowercased and runs of spaces
        /// collapsed, so "Buy  Backpack!" becomes "buy backpack"; a missing terminal or text gives
        /// "".
        /// </summary>
        internal static string Typed(Terminal term)
        {
            if (term == null || term.screenText == null) return "";
            string text = term.screenText.text;
            int added = Mathf.Clamp(term.textAdded, 0, text.Length);
            string extra = new string(text.Substring(text.Length - added).Where(c => !char.IsPunctuation(c)).ToArray());
            return string.Join(" ", extra.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // confirm and deny can be shortened, the way the game does it
        private static bool Prefix(string word, string full) { return word.Length > 0 && full.StartsWith(word); }

        /// <summary>
        /// Any input that isn't one of these commands returns the game's own result unchanged, so
        /// vanilla terminal commands keep working.
        /// </summary>
        internal static TerminalNode Respond(Terminal term, string typed, TerminalNode result)
        {
            // Confirm and deny are only checked while our confirm node is on screen; an empty
            // input fails Prefix and falls through.
            if (term != null && term.currentNode != null && term.currentNode == _confirm)
            {
                if (Prefix(typed, "confirm")) return Confirm(term);
                if (Prefix(typed, "deny")) { TerminalNode d = Node(ref _denied, "BackpackBuyDenied"); d.displayText = "Cancelled order.\n\n"; return d; }
            }
            if (typed == "backpack" || typed == "info backpack" || typed == "backpacks")
            {
                TerminalNode n = Node(ref _info, "BackpackInfo");
                n.displayText = "BACKPACK\n\nA pack on your back, beside your four hand slots. Crew-wide: every row you buy opens for everyone.\n\n" + Rows()
                    + string.Format("\nYou have {0} pack slots.", Pack.Unlocked)
                    + (Pack.Tier < Pack.MaxTier ? " Type BUY BACKPACK for the next row.\n\n" : " Every row is bought.\n\n");
                return n;
            }
            if (typed == "buy backpack" || typed == "backpack buy" || typed == "buy backpacks")
            {
                string why = BuyBlocker(term);
                if (why != null) { TerminalNode nr = Node(ref _refused, "BackpackBuyRefused"); nr.displayText = why + "\n\n"; return nr; }
                // The tier offered is remembered so Confirm can spot a tier that changed between
                // the prompt and the answer.
                _confirmTier = Pack.Tier + 1;
                TerminalNode c = Node(ref _confirm, "BackpackBuyConfirm");
                // With Tier 0 the offered tier is 1, shown to the player as row 2.
                c.displayText = string.Format("You have requested to order backpack row {0} ({1} more pack slots for the crew, {2} in all).\n", _confirmTier + 1, Pack.RowSize, Pack.RowSize * (_confirmTier + 1))
                    + string.Format("Total cost of item: ${0}.\n\nPlease CONFIRM or DENY.\n\n", Pack.NextPrice);
                return c;
            }
            return result;
        }

        // what stops a buy right now
        private static string BuyBlocker(Terminal term)
        {
            if (!Net.Online) return "Not in a game.";
            if (!Net.IsHost && !Hello.HostHasMod) return "The host doesn't have Backpack.";
            if (Pack.Locked) return "Backpack is locked for this lobby.";
            if (Pack.Tier >= Pack.MaxTier) return "Every backpack row is already bought.";
            // Row Tier + 2 is shown because the next tier is Tier + 1 and rows are numbered from
            // 1.
            if (term != null && term.groupCredits < Pack.NextPrice) return string.Format("You can't afford it: row {0} costs ${1}, you have ${2}.", Pack.Tier + 2, Pack.NextPrice, term.groupCredits);
            return null;
        }

        private static TerminalNode Confirm(Terminal term)
        {
            TerminalNode n = Node(ref _bought, "BackpackBought");
            // The blockers are checked again at confirm time, since credits, lock or host state
            // may have changed since the prompt.
            string why = _confirmTier != Pack.Tier + 1 ? "The crew's backpack changed meanwhile. Type BUY BACKPACK again." : BuyBlocker(term);
            if (why != null) { n.displayText = why + "\n\n"; n.playSyncedClip = -1; return n; }
            int price = Pack.NextPrice;
            // a client deducts right away; the host deducts when it handles the buy
            if (!Net.IsHost && term != null) term.groupCredits = Mathf.Max(0, term.groupCredits - price);
            // The host hasn't spent anything yet, so its shown balance subtracts the price; a
            // client with $500 buying a $200 row has already dropped to $300 and shows that.
            int shown = term != null ? (Net.IsHost ? term.groupCredits - price : term.groupCredits) : 0;
            n.displayText = string.Format("Ordered backpack row {0}! Everyone has {1} pack slots now. Your new balance is ${2}.\n\n",
                _confirmTier + 1, Pack.RowSize * (_confirmTier + 1), shown);
            n.playSyncedClip = 0;
            // The host sends through SendBuy as well; its own credits only drop once HostBuy runs.
            Net.SendBuy(_confirmTier);
            return n;
        }

        // the host's side of a buy; every client sends one, only the host answers
        internal static void HostBuy(ulong sender, int tier)
        {
            if (!Net.IsHost) return;
            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Checks run in order: lock, then the tier must be exactly the next one, which rejects
            // duplicate or stale requests, then a terminal must exist, then credits; Prices is
            // only indexed after the tier check passes.
            string why = Pack.Locked ? "Backpack is locked for this lobby."
                : tier != Pack.Tier + 1 || tier > Pack.MaxTier ? string.Format("The crew already has row {0}.", Pack.Tier + 1)
                : t == null ? "No terminal."
                : t.groupCredits < Pack.Prices[tier - 1] ? string.Format("Not enough credits (${0} of ${1}).", t.groupCredits, Pack.Prices[tier - 1]) : null;
            if (why != null)
            {
                BuyRefused++;
                Plugin.Log.LogInfo(string.Format("Backpack: buy of row {0} from client {1} refused: {2}", tier + 1, sender, why));
                // the client deducted in the hope; give its credits back
                if (t != null) t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
                Net.SendNote(sender, "Backpack row not bought: " + why);
                Net.SendFull(sender);
                return;
            }
            int price = Pack.Prices[tier - 1];
            // Credits are taken and synced to every client before the tier is raised.
            t.groupCredits -= price;
            t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            Bought++;
            Plugin.Log.LogInfo(string.Format("Backpack: client {0} bought row {1} for ${2}; credits now {3}", sender, tier + 1, price, t.groupCredits));
            Pack.HostSetTier(tier);
        }

        internal static string LastNote = "";
        internal static void ShowNote(string text)
        {
            // The last note is kept in LastNote as well as logged and shown as a HUD tip.
            LastNote = text;
            Plugin.Log.LogInfo("Backpack: " + text);
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Backpack", text, true, false, "LC_Tip1");
        }

        /// <summary>
        /// Challenge files never save a tier, and without a StartOfRound nothing is saved.
        /// </summary>
        internal static bool SaveAllowed { get { return StartOfRound.Instance != null && !StartOfRound.Instance.isChallengeFile; } }
        internal static void Save(string file, int tier)
        {
            // An empty file name writes nothing.
            if (string.IsNullOrEmpty(file)) return;
            ES3.Save<int>(SaveKey, tier, file);
            Plugin.V(string.Format("Backpack: saved tier {0} to {1}", tier, file));
        }
    }

    [HarmonyPatch]
    internal static class ShopPatches
    {
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence"), HarmonyPostfix, HarmonyPriority(0)]
        private static void Parse(Terminal __instance, ref TerminalNode __result)
        {
            // Priority 0 places this postfix after higher-priority postfixes; on an exception the
            // warning is logged and the game's own node is kept.
            try { __result = Shop.Respond(__instance, Shop.Typed(__instance), __result); }
            catch (Exception ex) { Plugin.Log.LogWarning(string.Format("Backpack: terminal: {0}", ex)); }
        }

        [HarmonyPatch(typeof(StartOfRound), "SetTimeAndPlanetToSavedSettings"), HarmonyPostfix]
        private static void Load()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            if (!Net.IsHost || gm == null) return;
            // A missing key loads as 0, and a challenge file always starts at tier 0.
            int tier = Shop.SaveAllowed ? ES3.Load<int>(Shop.SaveKey, gm.currentSaveFileName, 0) : 0;
            Plugin.Log.LogInfo(string.Format("Backpack: loaded tier {0} from {1}", tier, gm.currentSaveFileName));
            Pack.HostSetTier(tier);
        }

        // the vanilla save write
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues"), HarmonyPostfix]
        private static void SaveValues(GameNetworkManager __instance)
        {
            // Only the hosting game writes the tier, right after the game's own save values.
            if (!__instance.isHostingGame || !Shop.SaveAllowed) return;
            Shop.Save(__instance.currentSaveFileName, Pack.Tier);
        }

        // a fresh ship is an empty ship
        [HarmonyPatch(typeof(StartOfRound), "ResetShip"), HarmonyPostfix]
        private static void Fired()
        {
            // Clients ignore the reset; the host alone sets the tier back to 0.
            if (!Net.IsHost) return;
            Plugin.Log.LogInfo("Backpack: crew fired, tier back to 0");
            Pack.HostSetTier(0);
        }

        [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues"), HarmonyPostfix]
        private static void ResetSave(GameNetworkManager __instance)
        {
            if (!__instance.isHostingGame || !Shop.SaveAllowed) return;
            // Resetting the saved game also writes tier 0, so a later load starts with an empty
            // pack.
            Shop.Save(__instance.currentSaveFileName, 0);
        }
    }
}
