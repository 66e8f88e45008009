/*
 * Sets up the plugin. Awake binds the config entries, copies the row prices into Pack.Prices and
 * keeps them in step when they change, and applies every Harmony patch in the assembly. It then
 * creates a persistent hidden object carrying the Runner and Overlay components and initialises
 * keys. Menu hooks are registered only when the menu plugin is loaded, and V writes to the log
 * only while VerboseLog is on.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Backpack
{
    /// <summary>
    /// Both dependencies are soft: the plugin loads without them and checks the chainloader for
    /// them at runtime.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<MissingModAction> MissingMod;
        internal static ConfigEntry<float> HelloTimeout;
        internal static ConfigEntry<bool> VerboseLog, AutoStow, Sounds, HudCounter;
        internal static ConfigEntry<string> PanelKey, StowKey;
        internal static bool InputUtilsLoaded;
        /// <summary>
        /// One price entry per purchasable row, indexed from 0.
        /// </summary>
        internal static readonly ConfigEntry<int>[] RowPrice = new ConfigEntry<int>[Pack.MaxTier];

        /// <summary>
        /// The Harmony instance id is the plugin's Guid.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginInfo.Guid);

        private void Awake()
        {
            Log = Logger;
            MissingMod       = Config.Bind("Lobby", "MissingMod", MissingModAction.Kick, "Host only. A client without Backpack (or with another major.minor version) is kicked (Kick), or the host is told in chat and the backpack locks for everyone until the lobby closes (Warn).");
            HelloTimeout     = Config.Bind("Lobby", "HelloSeconds", 15f, new ConfigDescription("Host only. How long a joining client has to say it has Backpack.", new AcceptableValueRange<float>(5, 120)));
            VerboseLog       = Config.Bind("Testing", "VerboseLog", false, "Log every pack request, state and spill.");
            AutoStow         = Config.Bind("Player", "AutoStow", true, "Yours only. With all four hand slots full, picking something up stows the item in your hand into the pack first.");
            Sounds           = Config.Bind("Player", "Sounds", true, "The zip, thump and spill sounds (others still hear yours if they have them on).");
            HudCounter       = Config.Bind("Player", "HudCounter", true, "Show the small PACK 7/12 counter beside the weight readout.");
            PanelKey         = Config.Bind("Keys", "PanelKey", "<Keyboard>/b", "Opens the pack panel. Used when LethalCompany InputUtils isn't installed (with it, rebind in the game's keybind menu).");
            StowKey          = Config.Bind("Keys", "QuickStowKey", "<Keyboard>/x", "Stows the item in your hand into the first free pack slot. Used when InputUtils isn't installed.");
            // Checked once at load; when this is false, the PanelKey and StowKey strings are the
            // bindings in use.
            InputUtilsLoaded = Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils");

            // Rows 2 to 4, priced 150, 300 and 450 by default; the row number is i + 2, so the
            // Row2 key maps to index 0.
            int[] defaults = { 150, 300, 450 };
            for (int i = 0; i < Pack.MaxTier; i++)
            {
                // A fresh copy per iteration is needed because a C# for loop shares one i. A
                // lambda capturing i would see Pack.MaxTier after the loop.
                int index = i;
                // Prices are limited to 0..100000. The description's slot count is Pack.RowSize
                // times the row number.
                RowPrice[i] = Config.Bind("Prices", $"Row{i + 2}", defaults[i], new ConfigDescription($"Host only. Credits for backpack row {i + 2} ({Pack.RowSize * (i + 2)} pack slots for the whole crew).", new AcceptableValueRange<int>(0, 100000)));
                Pack.Prices[i] = RowPrice[i].Value;
                // Editing a price at runtime updates Pack.Prices, and a host also resends the full
                // pack state.
                RowPrice[i].SettingChanged += (_, __) =>
                {
                    Pack.Prices[index] = RowPrice[index].Value;
                    if (Net.IsHost) Net.SendFull(ulong.MaxValue);
                };
            }

            // Config entries are bound before patching, so patched code such as V can read them
            // from the start.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            GameObject go = new GameObject("Backpack.Runner");
            DontDestroyOnLoad(go);
            // The runner object survives scene loads and stays out of the hierarchy and saved
            // scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            go.AddComponent<Overlay>();
            Keys.Init();

            if (Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
                MenuHooks.Register();

            Log.LogInfo("Backpack 0.1.0 loaded.");
        }

        internal static void V(string s) { if (VerboseLog.Value) Log.LogInfo(s); }
    }
}
