// Stand-in for UnityEngine.Localization: Locale with its identifier, and LocalizationSettings with the available
// locales and the selected one, which the host (or the game stand-in) sets.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; }
        public static Locale CreateLocale(string code)
        {
            Locale l = CreateInstance<Locale>();
            l.Identifier = new LocaleIdentifier(code);
            try { l.LocaleName = CultureInfo.GetCultureInfo(code).EnglishName; }
            catch (CultureNotFoundException) { l.LocaleName = code; }
            l.name = l.LocaleName;
            return l;
        }
        public override string ToString() => $"{LocaleName} ({Identifier.Code})";
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizationSettings : ScriptableObject
    {
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static Locale SelectedLocale { get; set; }
    }
}
