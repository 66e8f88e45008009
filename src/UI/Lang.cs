using System;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Catedral
{
    /// <summary>
    /// Texto do mod em português ou inglês: português quando o idioma escolhido no jogo é português,
    /// inglês em qualquer outro.
    /// </summary>
    internal static class Lang
    {
        private static Locale _locale;
        private static bool _portuguese;
        private static int _version;

        /// <summary>Muda a cada troca de idioma; os caches de texto guardam o valor com que montaram.</summary>
        public static int Version
        {
            get { Refresh(); return _version; }
        }

        public static bool Portuguese
        {
            get { Refresh(); return _portuguese; }
        }

        public static string T(string pt, string en) => Portuguese ? pt : en;

        private static void Refresh()
        {
            Locale locale = null;
            // Antes da Localization ficar pronta não há idioma escolhido: vale o inglês.
            try { locale = LocalizationSettings.SelectedLocale; }
            catch (Exception) { }
            if (ReferenceEquals(locale, _locale)) return;
            _locale = locale;
            string code = locale != null ? locale.Identifier.Code : null;
            _portuguese = code != null && code.StartsWith("pt", StringComparison.OrdinalIgnoreCase);
            _version++;
        }
    }
}
