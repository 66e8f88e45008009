/*
 * Watches the input state each frame and steps in when a game menu opens while the backpack window
 * holds the GeneralMenu state, so that closing the game menu does not leave input stuck in
 * GeneralMenu. Both the Harmony patch on BaseMenu.HandleInput and the transition check in
 * LateUpdate point such a menu's previousState at the gameplay state and call MarkPending.
 * MarkPending opens a 60-second window kept in a static field that both share. While the window is
 * open, LateUpdate rechecks on state changes or on a timer. It returns input to gameplay once
 * input sits in GeneralMenu with neither the backpack window nor a GeneralMenu game menu open.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Backpack.UI
{
    /// <summary>
    /// Keeps the game's input state from getting stuck in the general-menu state after a
    /// vanilla menu was opened on top of the backpack window.
    /// </summary>
    internal class InputGuard : MonoBehaviour
    {
        /// <summary>
        /// Seconds after the latest MarkPending call during which LateUpdate keeps watching; each
        /// new mark pushes the deadline forward again.
        /// </summary>
        private const float PendingTimeout = 60f;

        /// <summary>
        /// Absolute unscaled-time deadline shared by the patch and every InputGuard instance; -1 is
        /// below any unscaled time, so it means nothing is pending.
        /// </summary>
        private static float _pendingUntil = -1f;

        /// <summary>
        /// Window and input state from the previous LateUpdate, used to spot the frame where a game
        /// menu replaced GeneralMenu.
        /// </summary>
        private bool _ourWindowWasOpen;
        private InputManager.InputState _lastState;
        /// <summary>
        /// Earliest unscaled time for the next timed recheck while pending.
        /// </summary>
        private float _nextCheck;

        private static bool Pending => _pendingUntil > Time.unscaledTime;

        internal static void MarkPending()
        {
            _pendingUntil = Time.unscaledTime + PendingTimeout;
        }

        private static void ClearPending()
        {
            _pendingUntil = -1f;
        }

        internal static bool OurWindowOpen()
        {
            return BackpackWindow.Instance != null && BackpackWindow.Instance.IsOpen;
        }

        private void LateUpdate()
        {
            InputManager input = InputManager.Instance;
            if (input == null)
            {
                // Without an InputManager there is nothing to guard, so the frame-to-frame memory
                // and any pending window are dropped.
                _ourWindowWasOpen = false;
                ClearPending();
                return;
            }

            InputManager.InputState state = input.CurrentInputState;
            bool windowOpen = OurWindowOpen();

            // Fires on the frame the state moves from GeneralMenu, with the backpack window open
            // the frame before, into a game menu state.
            if (_ourWindowWasOpen && _lastState == InputManager.InputState.GeneralMenu && IsVanillaMenuState(state))
            {
                MarkPending();
                FixOpenMenus();
            }

            if (Pending)
            {
                // Reaching gameplay, death or the main menu, or losing the GameManager, ends the
                // watch, since nothing is left to restore.
                if (state == InputManager.InputState.Game
                    || state == InputManager.InputState.Dead
                    || state == InputManager.InputState.MainMenu
                    || GameManager.Instance == null)
                {
                    ClearPending();
                }
                else if (state != _lastState || Time.unscaledTime >= _nextCheck)
                {
                    // Rechecks on a state change or when the timer runs out: every 1 second while
                    // a game menu is up and every 0.25 seconds otherwise, so sitting in
                    // GeneralMenu is checked four times a second.
                    bool vanillaMenu = IsVanillaMenuState(state);
                    _nextCheck = Time.unscaledTime + (vanillaMenu ? 1f : 0.25f);
                    if (vanillaMenu)
                    {
                        // Re-applied so that game menus opened during the window also get a
                        // gameplay previousState.
                        FixOpenMenus();
                    }
                    else if (state == InputManager.InputState.GeneralMenu && !windowOpen && !VanillaGeneralMenuOpen())
                    {
                        // GeneralMenu with no backpack window and no GeneralMenu game menu open
                        // means nothing holds that state, so input is sent back to gameplay and
                        // the watch ends.
                        Plugin.Log.LogInfo("Backpack: input preso em GeneralMenu depois de um menu do jogo; voltando para o jogo.");
                        RestoreGameplay();
                        ClearPending();
                    }
                }
            }

            // Stored last so that the next frame's transition test compares against this frame.
            _ourWindowWasOpen = windowOpen;
            _lastState = state;
        }

        /// <summary>
        /// Any InputState value other than the six listed counts as a game menu.
        /// </summary>
        private static bool IsVanillaMenuState(InputManager.InputState state)
        {
            return state != InputManager.InputState.GeneralMenu
                && state != InputManager.InputState.Game
                && state != InputManager.InputState.Dead
                && state != InputManager.InputState.None
                && state != InputManager.InputState.MainMenu
                && state != InputManager.InputState.Chat;
        }

        internal static InputManager.InputState GameplayState()
        {
            // Returns Dead when the local player's stats report death, and Game otherwise,
            // including when there is no GameManager or player.
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            bool dead = player != null && player.PlayerStats != null && player.PlayerStats.isDead;
            return dead ? InputManager.InputState.Dead : InputManager.InputState.Game;
        }

        internal static void RestoreGameplay()
        {
            // Acts only while input is still in GeneralMenu, so it does not override a state that
            // another menu has since set.
            if (InputManager.Instance != null && InputManager.Instance.CurrentInputState == InputManager.InputState.GeneralMenu)
            {
                InputManager.Instance.SetState(GameplayState(), true);
            }
        }

        private static void FixOpenMenus()
        {
            InputManager.InputState gameplay = GameplayState();
            // Includes inactive objects; only open menus that would return to GeneralMenu but do
            // not use it themselves are redirected to the gameplay state.
            foreach (BaseMenu menu in UnityEngine.Object.FindObjectsByType<BaseMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (menu != null && menu.IsOpen && menu.previousState == InputManager.InputState.GeneralMenu && menu.InputState != InputManager.InputState.GeneralMenu)
                {
                    menu.previousState = gameplay;
                }
            }
        }

        private static bool VanillaGeneralMenuOpen()
        {
            // The craft menu is checked directly before the scan of every BaseMenu for an open one
            // that uses GeneralMenu.
            if (CraftManager.Instance != null && CraftManager.Instance.craftMenu != null && ((BaseMenu)CraftManager.Instance.craftMenu).IsOpen)
            {
                return true;
            }
            foreach (BaseMenu menu in UnityEngine.Object.FindObjectsByType<BaseMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (menu != null && menu.IsOpen && menu.InputState == InputManager.InputState.GeneralMenu)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// When a vanilla menu opens while the backpack window holds the general-menu state, make it
    /// return to gameplay instead of back into the general-menu state when it closes.
    /// </summary>
    [HarmonyPatch(typeof(BaseMenu), "HandleInput")]
    internal static class BackpackBaseMenuHandleInputPatch
    {
        /// <summary>
        /// Captures, before HandleInput runs, whether a menu is being shown while the backpack
        /// window holds GeneralMenu; any exception leaves __state false, so Postfix does nothing.
        /// </summary>
        private static void Prefix(bool _Show, out bool __state)
        {
            __state = false;
            try
            {
                __state = _Show
                    && InputManager.Instance != null
                    && InputManager.Instance.CurrentInputState == InputManager.InputState.GeneralMenu
                    && InputGuard.OurWindowOpen();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Harmony passes the Prefix result in __state. If the shown menu recorded GeneralMenu as
        /// the state to return to, it is pointed at gameplay instead and LateUpdate's watch starts.
        /// </summary>
        private static void Postfix(BaseMenu __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                if (__instance.previousState == InputManager.InputState.GeneralMenu && __instance.InputState != InputManager.InputState.GeneralMenu)
                {
                    __instance.previousState = InputGuard.GameplayState();
                    InputGuard.MarkPending();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Backpack: não consegui ajustar o menu do jogo: " + e.Message);
            }
        }
    }
}
