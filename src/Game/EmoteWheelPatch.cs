using System;
using Backpack.Client;
using Backpack.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Backpack.Game
{
    /// <summary>
    /// Durante a partida, a primeira fatia vazia da roda de emotes vira a mochila; escolhê-la
    /// abre a janela da mochila. Fora de uma partida, a roda do jogo continua como está.
    /// </summary>
    [HarmonyPatch(typeof(EmoteWheel))]
    internal static class EmoteWheelPatch
    {
        private static EmoteWheel _owner;
        private static EmoteWheel.Emote _slice;
        private static Vector2Int _direction;
        private static bool _selected;

        private static string SliceName => Catedral.Lang.T("Mochila", "Backpack");

        [HarmonyPostfix, HarmonyPatch(nameof(EmoteWheel.RefreshEmotes))]
        private static void AfterRefreshEmotes(EmoteWheel __instance) => Apply(__instance);

        [HarmonyPostfix, HarmonyPatch(nameof(EmoteWheel.OnEmoteWheelOpened))]
        private static void AfterOpened(EmoteWheel __instance) => Apply(__instance);

        // Antes de tudo: reaplica o Data da fatia anterior da mesma roda, e só depois escolhe a fatia de novo.
        private static void Apply(EmoteWheel wheel)
        {
            try
            {
                // The previously taken slice on this same wheel gets its Data assigned again
                // before a new slice is chosen.
                if (_slice != null && _owner == wheel) _slice.Data = _slice.Data;
                _slice = null;
                _owner = wheel;
                _selected = false;
                // Outside a match, _slice stays null, and every other patch here then lets the
                // game's code run unchanged.
                if (wheel == null || wheel._directionEmoteMap == null || !BackpackClient.InMatch) return;
                // The first slice without valid Data, in this clockwise order starting from up,
                // becomes the backpack.
                var slots = new[] { wheel._emoteUp, wheel._emoteUpRight, wheel._emoteRight, wheel._emoteDownRight,
                    wheel._emoteDown, wheel._emoteDownLeft, wheel._emoteLeft, wheel._emoteUpLeft };
                foreach (var slot in slots)
                    if (slot != null && !slot.Data.IsValid) { _slice = slot; break; }
                if (_slice == null) return;
                // The slice's direction is found by reference, for comparison in SelectEmote.
                foreach (var item in wheel._directionEmoteMap)
                    if (ReferenceEquals(item.Value, _slice)) { _direction = item.Key; break; }
                _slice._visual.style.opacity = 0.85f;
                _slice._iconVisual.style.backgroundImage = new StyleBackground(PixelArt.BackpackWhite);
            }
            catch (Exception e) { _slice = null; Ui.LogOnce("roda de emote", e); }
        }

        // Se a direção aponta a fatia da mochila, o prefixo a seleciona no lugar do SelectEmote do jogo.
        [HarmonyPrefix, HarmonyPatch(nameof(EmoteWheel.SelectEmote))]
        private static bool BeforeSelectEmote(EmoteWheel __instance)
        {
            _selected = false;
            if (_slice == null || _owner != __instance) return true;
            try
            {
                // The controller stick is read first. If it is at rest, the mouse offset from the
                // screen centre is used. Inside the game's minimum selection distance, the game
                // handles the input itself.
                Vector2 d = InputManager.PlayerInputActions.EmoteWheel.ControllerLook.ReadValue<Vector2>();
                if (d == Vector2.zero)
                {
                    if (Mouse.current == null) return true;
                    Vector2 pos = Mouse.current.position.ReadValue();
                    var mouse = new Vector2(pos.x - Screen.width / 2f, pos.y - Screen.height / 2f);
                    if (mouse.sqrMagnitude < __instance._minSelectionSqrDistance) return true;
                    d = mouse.normalized;
                }
                // Rounding each axis snaps to one of eight directions. For example, (0.7, 0.7)
                // becomes (1, 1) and (0.3, 0.95) becomes (0, 1).
                if (new Vector2Int(Mathf.RoundToInt(d.x), Mathf.RoundToInt(d.y)) != _direction) return true;
                _slice.Select(true);
                // With no selected emote, the game has nothing to play, and the PlaySelectedEmote
                // prefix relies on this null.
                __instance._selectedEmote = null;
                __instance._emoteLabel.text = SliceName;
                _selected = true;
                // Returning false skips the game's SelectEmote.
                return false;
            }
            catch (Exception e) { Ui.LogOnce("roda de emote", e); return true; }
        }

        // Depois que a roda fecha com a fatia escolhida: abre a janela da mochila.
        [HarmonyPrefix, HarmonyPatch(nameof(EmoteWheel.PlaySelectedEmote))]
        private static void BeforePlaySelectedEmote(EmoteWheel __instance, out bool __state)
        {
            // __state carries the decision to the postfix. _selected is reset so that one
            // selection opens the window at most once.
            __state = _selected && _slice != null && _owner == __instance && __instance._selectedEmote == null;
            _selected = false;
        }

        [HarmonyPostfix, HarmonyPatch(nameof(EmoteWheel.PlaySelectedEmote))]
        private static void AfterPlaySelectedEmote(bool __state)
        {
            if (!__state) return;
            try { BackpackWindow.Instance?.OpenFromWheel(); }
            catch (Exception e) { Ui.LogOnce("abrir a mochila", e); }
        }
    }
}
