/*
 * Runs a version handshake between host and clients. On the host, each connecting client goes into
 * Pending with its connect time, and Tick times out clients that send no hello. A hello with a
 * matching major.minor version gets a welcome and the full state; a mismatch or a timeout goes to
 * Missing, which either kicks the client or locks the pack for the lobby. On a client, Tick sends
 * up to five hellos, three seconds apart, until ClientGotWelcome sets HostHasMod. ClearSession
 * resets this state between sessions, and ModdedClients and Tick share the Scratch buffer.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backpack
{
    /// <summary>
    /// The handshake: clients say hello to the host, the host answers with a welcome and the full
    /// state, and a client that stays silent or runs another version is kicked or locks the pack.
    /// </summary>
    internal static class Hello
    {
        private const string Version = PluginInfo.Version;

        /// <summary>
        /// Client id mapped to Time.realtimeSinceStartup at connect; an entry leaves on hello,
        /// disconnect or timeout.
        /// </summary>
        private static readonly Dictionary<ulong, float> Pending = new();
        /// <summary>
        /// Ids whose hello passed the major.minor check.
        /// </summary>
        private static readonly HashSet<ulong> Modded = new();
        /// <summary>
        /// Reused buffer: ModdedClients hands it out directly, so its contents change on the next
        /// ModdedClients or host Tick.
        /// </summary>
        private static readonly List<ulong> Scratch = new();
        /// <summary>
        /// One "id: reason" line per kick; ClearSession leaves it untouched.
        /// </summary>
        internal static readonly List<string> KickLog = new();

        /// <summary>
        /// Hellos sent this session; Tick stops at 5.
        /// </summary>
        private static int _helloTries;
        private static float _nextHello;
        /// <summary>
        /// When true, Tick sends nothing and uses up no try.
        /// </summary>
        internal static bool SuppressHello;

        internal static bool HostHasMod { get; private set; }

        internal static void ClearSession()
        {
            // _nextHello is only set alongside a try, so _helloTries being 0 already covers it.
            if (Pending.Count == 0 && Modded.Count == 0 && !HostHasMod && _helloTries == 0) return;
            Pending.Clear();
            Modded.Clear();
            HostHasMod = false;
            _helloTries = 0;
            _nextHello = 0f;
        }

        internal static IEnumerable<ulong> ModdedClients()
        {
            Scratch.Clear();
            // Id 0 is skipped here, as OnClientConnected also ignores it.
            foreach (ulong cid in Modded)
                if (cid != 0) Scratch.Add(cid);
            return Scratch;
        }

        internal static string Reason =>
            "This lobby uses Backpack " + MajorMinor(Version) + ". Install it from Thunderstore.";

        /// <summary>
        /// Keeps the first two dot-separated parts: "1.4.2" gives "1.4", "1" stays "1", null gives
        /// "".
        /// </summary>
        private static string MajorMinor(string v)
        {
            string[] parts = (v ?? "").Split('.');
            if (parts.Length < 2) return v ?? "";
            return parts[0] + "." + parts[1];
        }

        internal static void OnClientConnected(ulong cid)
        {
            if (!Net.IsHost || cid == 0) return;
            // A reconnecting id overwrites its entry, so the timeout restarts.
            Pending[cid] = Time.realtimeSinceStartup;
            Plugin.V(string.Format("Backpack: client {0} connected; waiting {1:F0} s for its hello", cid, Plugin.HelloTimeout.Value));
        }

        internal static void OnClientDisconnected(ulong cid)
        {
            Pending.Remove(cid);
            Modded.Remove(cid);
        }

        internal static void HostGotHello(ulong cid, string ver)
        {
            // Removed before the version check, so a mismatched client is handled once here and
            // never again by the timeout.
            Pending.Remove(cid);
            // "1.4.0" and "1.4.3" match; "1.5.0" against "1.4.3" does not.
            if (MajorMinor(ver) != MajorMinor(Version))
            {
                Missing(cid, "has Backpack " + ver + ", the host " + Version);
                return;
            }
            // Welcome and full state are resent for every hello, since a client retries until a
            // welcome arrives; only the first hello is logged.
            bool added = Modded.Add(cid);
            Net.SendWelcome(cid);
            Net.SendFull(cid);
            if (added) Plugin.Log.LogInfo(string.Format("Backpack: client {0} said hello ({1})", cid, ver));
        }

        private static void Missing(ulong cid, string why)
        {
            // Kick mode disconnects the client with Reason; any other setting keeps it and locks
            // the pack instead.
            if (Plugin.MissingMod.Value == MissingModAction.Kick)
            {
                KickLog.Add(string.Format("{0}: {1}", cid, why));
                Plugin.Log.LogWarning(string.Format("Backpack: kicking client {0}: {1}", cid, why));
                Net.NM.DisconnectClient(cid, Reason);
                return;
            }
            Plugin.Log.LogWarning(string.Format("Backpack: client {0} {1}; the backpack is locked for this lobby", cid, why));
            var hud = HUDManager.Instance;
            if (hud != null)
                hud.DisplayTip("Backpack locked", "A player joined without Backpack " + MajorMinor(Version) + " (" + why + ").", true, false, "LC_Tip1");
            Pack.HostLock();
        }

        internal static void Tick()
        {
            if (Net.IsHost)
            {
                if (Pending.Count == 0) return;
                float now = Time.realtimeSinceStartup;
                // Expired ids are gathered first and removed afterwards, because the dictionary
                // cannot be changed while it is being enumerated. The loop runs over a copy, since
                // Missing can refill Scratch through ModdedClients.
                Scratch.Clear();
                foreach (var kv in Pending)
                    if (now - kv.Value > Plugin.HelloTimeout.Value) Scratch.Add(kv.Key);
                foreach (ulong cid in Scratch.ToArray())
                {
                    Pending.Remove(cid);
                    // A client that already left has nothing to punish.
                    if (Net.NM.ConnectedClientsIds.Contains(cid))
                        Missing(cid, string.Format("sent no hello in {0:F0} s", Plugin.HelloTimeout.Value));
                }
                return;
            }
            // Client side: stop once the host answered, after five tries, or while not connected.
            if (HostHasMod || _helloTries >= 5 || !Net.NM.IsConnectedClient) return;
            // Waits until the local player and the round exist.
            if (GameNetworkManager.Instance?.localPlayerController == null || StartOfRound.Instance == null) return;
            if (Time.realtimeSinceStartup < _nextHello) return;
            if (SuppressHello) return;
            _helloTries++;
            // With no welcome, tries go out at t, t+3, t+6, t+9 and t+12, then stop.
            _nextHello = Time.realtimeSinceStartup + 3f;
            Net.SendHello();
            Plugin.V(string.Format("Backpack: hello sent ({0})", _helloTries));
        }

        internal static void ClientGotWelcome(string ver)
        {
            // Logs only the first welcome.
            if (!HostHasMod) Plugin.Log.LogInfo("Backpack: the host has Backpack " + ver);
            HostHasMod = true;
        }
    }
}
