/*
 * Draws a debug panel listing each backpack slot's local id beside the id last received from the
 * host. A line turns red when the two differ or when the item it names is not held by the local
 * player as expected. The panel is toggled through the static Shown flag and drawn only while
 * online with a local player controller present. The header line also shows the tier, the unlocked
 * count and the counters Pack keeps for applied and refused updates.
 */
using System.Text;
using UnityEngine;

namespace Backpack;

/// Debug panel: each slot's local id vs. what the host believes.
internal class Overlay : MonoBehaviour
{
    internal static bool Shown;
    GUIStyle _style;

    void OnGUI()
    {
        if (!Shown || !Net.Online)
        {
            return;
        }
        // The style is built lazily because GUI.skin can only be read inside OnGUI.
        _style ??= new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };

        int local = Net.LocalIdx;
        var pc = GameNetworkManager.Instance?.localPlayerController;
        if (pc == null) { return; }

        var sb = new StringBuilder();
        sb.Append($"<b>Backpack</b> tier {Pack.Tier} ({Pack.Unlocked} slots){(Pack.Locked ? " LOCKED" : "")}  " +
                  $"states {Pack.StatesApplied} fulls {Pack.FullsApplied} refused {Pack.Refused}\n");
        int diff = 0;
        var localIds = Pack.Of(local);
        var hostIds = Pack.LastFromHost(local);
        for (int i = 0; i < Pack.Slots; i++)
        {
            // Before any host array arrives, b is 0, but the comparison below is skipped, so only
            // the local checks count.
            ulong a = localIds[i], b = hostIds != null ? hostIds[i] : 0;
            string extra = "";
            if (a != 0)
            {
                var o = Pack.Resolve(a);
                // GONE means the id resolves to no object, and "not held" means another player
                // holds it. "visible" means the local player holds it while it is neither pocketed
                // nor in hand. Any of these counts as a mismatch even when the ids agree.
                extra = o == null ? " GONE" : o.playerHeldBy != pc ? " not held" :
                    !o.isPocketed && pc.currentlyHeldObjectServer != o ? " visible" : "";
            }
            bool mismatch = (hostIds != null && a != b) || extra.Length > 0;
            if (mismatch)
            {
                diff++;
            }
            // Slots at or past Unlocked are tagged. With 8 unlocked, slots 8 to 15 show
            // "(locked)".
            string line = $"{i,2}{(i >= Pack.Unlocked ? " (locked)" : "")}: {a} | host {(hostIds == null ? "-" : b.ToString())}{extra}";
            sb.Append(mismatch ? $"<color=#ff6060>{line}</color>" : line).Append('\n');
        }
        sb.Append(diff == 0 ? "<color=#80ff80>in sync</color>" : $"<color=#ff6060>{diff} slot(s) differ</color>");

        // The label sits inside the box, inset by 6 px horizontally and 4 px vertically.
        GUI.Box(new Rect(10, 120, 300, 310), GUIContent.none);
        GUI.Label(new Rect(16, 124, 290, 304), sb.ToString(), _style);
    }
}
