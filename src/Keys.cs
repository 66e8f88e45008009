/*
 * Sets up the two button actions, panel toggle and quick stow. The actions come from the
 * InputUtils-backed BackpackInputs when that mod is loaded, and otherwise from a local action map
 * bound to config paths. LocalPatches enables the keys with StartOfRound's OnEnable and disables
 * them with OnDisable. While the panel is open, its prefixes return false so the player's item,
 * interact, scroll and emote handlers are skipped. The grab prefix also passes to Local.AutoStow.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace Backpack
{
    /// <summary>The two key actions, from InputUtils when it is loaded, else from the config.</summary>
    internal static class Keys
    {
        private static InputAction _panel;
        private static InputAction _stow;

        internal static void Init()
        {
            if (Plugin.InputUtilsLoaded) FromInputUtils();
            // Falls back to config bindings if InputUtils is absent or left either action null.
            if (_panel == null || _stow == null)
            {
                var map = new InputActionMap("Backpack");
                // The config values are used as binding paths for the action.
                _panel = map.AddAction("Backpack.Panel", InputActionType.Button, Plugin.PanelKey.Value);
                _stow = map.AddAction("Backpack.QuickStow", InputActionType.Button, Plugin.StowKey.Value);
            }
            // The handlers run on each completed press.
            _panel.performed += _ => OnPanel();
            _stow.performed += _ => OnStow();
        }

        // Kept apart so the InputUtils types load only when that mod is present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FromInputUtils()
        {
            _panel = BackpackInputs.Instance.Panel;
            _stow = BackpackInputs.Instance.QuickStow;
        }

        internal static void Enable(bool on)
        {
            // Before Init there are no actions; _stow is set together with _panel.
            if (_panel == null) return;
            if (on)
            {
                _panel.Enable();
                _stow.Enable();
                return;
            }
            _panel.Disable();
            _stow.Disable();
        }

        /// <summary>
        /// A missing player counts as typing, so callers return before dereferencing it.
        /// </summary>
        private static bool Typing(PlayerControllerB p) =>
            p == null || p.isTypingChat || p.inTerminalMenu || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen);

        private static void OnPanel()
        {
            var me = Local.Me;
            if (Panel.Instance == null) return;
            // Closing is always allowed; only opening needs a live, controlled player who is not
            // typing.
            if (Panel.Instance.IsOpen)
            {
                Panel.Instance.Close();
                return;
            }
            if (Typing(me) || !me.isPlayerControlled || me.isPlayerDead) return;
            Panel.Instance.Open();
        }

        private static void OnStow()
        {
            var me = Local.Me;
            // Same gate as opening the panel; Local.BeginQuickStow does its own hand and pack
            // checks.
            if (Typing(me) || !me.isPlayerControlled || me.isPlayerDead) return;
            Local.BeginQuickStow();
        }
    }

    internal class BackpackInputs : LcInputActions
    {
        /// <summary>
        /// Shared instance that FromInputUtils reads both actions from.
        /// </summary>
        internal static readonly BackpackInputs Instance = new();

        /// <summary>
        /// Default binding; Name is the label given to the action.
        /// </summary>
        [InputAction("<Keyboard>/b", Name = "Open backpack")]
        public InputAction Panel { get; set; }

        [InputAction("<Keyboard>/x", Name = "Quick stow")]
        public InputAction QuickStow { get; set; }
    }

    /// <summary>Keys follow the round; the panel swallows the player's item and emote inputs.</summary>
    [HarmonyPatch]
    internal static class LocalPatches
    {
        /// <summary>
        /// Keys live only while a StartOfRound is enabled.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnEnable")]
        [HarmonyPostfix]
        private static void On() => Keys.Enable(true);

        [HarmonyPatch(typeof(StartOfRound), "OnDisable")]
        [HarmonyPostfix]
        private static void Off() => Keys.Enable(false);

        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyPrefix]
        private static bool Grab(PlayerControllerB __instance) => !Panel.IsOpenNow && Local.AutoStow(__instance);

        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPrefix]
        private static bool ActivateItemPerformed() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
        [HarmonyPrefix]
        private static bool ActivateItemCanceled() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "ItemSecondaryUse_performed")]
        [HarmonyPrefix]
        private static bool SecondaryUse() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "ItemTertiaryUse_performed")]
        [HarmonyPrefix]
        private static bool TertiaryUse() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyPrefix]
        private static bool ScrollMouse() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        private static bool Interact() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
        [HarmonyPrefix]
        private static bool Discard() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "InspectItem_performed")]
        [HarmonyPrefix]
        private static bool InspectItem() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "Emote1_performed")]
        [HarmonyPrefix]
        private static bool Emote1() => !Panel.IsOpenNow;

        [HarmonyPatch(typeof(PlayerControllerB), "Emote2_performed")]
        [HarmonyPrefix]
        private static bool Emote2() => !Panel.IsOpenNow;
    }
}
