using System;
using UnityEngine;

namespace Backpack.UI
{
    /// <summary>
    /// Shows a short in-game notification, skipping an identical one shown within the last
    /// three seconds; falls back to the log when the notification holder is unavailable.
    /// </summary>
    internal static class Notices
    {
        private static string _last;
        private static float _lastAt;

        /// <summary>
        /// Null or empty text is ignored. The same text again within 3 unscaled seconds is dropped,
        /// while a different text restarts the window.
        /// </summary>
        public static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (text == _last && Time.unscaledTime - _lastAt < 3f) return;

            // The timestamp is recorded before display, so a failed notification still suppresses
            // repeats.
            _last = text;
            _lastAt = Time.unscaledTime;
            try
            {
                if (NotificationHolder.Instance != null)
                {
                    NotificationHolder.Instance.CreateNotification(new BasicNotification
                    {
                        Icon = PixelArt.Backpack,
                        Description = text,
                        DisplayTime = 3f
                    });
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Verbose("Backpack: notificação do jogo falhou: " + e.Message);
            }
            // Reached when the holder is missing or creating the notification threw.
            Plugin.Log.LogInfo("Backpack: " + text);
        }
    }
}
