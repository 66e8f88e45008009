// Stand-in for ModMenu (MenuApi): keeps every registered control so the host can list and use them.
using System;
using System.Collections.Generic;

namespace ModMenu
{
    public static class MenuApi
    {
        /// <summary>One registered control: a choice, a button or a toggle.</summary>
        public sealed class Control
        {
            public string Tab, Name, Kind;
            public string[] Options;
            public Func<string> Disabled;
            public Func<string, string> Use;
            public Func<string> Value;

            public string DisabledReason => Disabled?.Invoke();
        }

        public static readonly List<Control> Controls = new List<Control>();

        public static void Choice(string tab, string name, string[] options, Func<int, string> onChoose,
            bool hostOnly, bool inGameOnly, Func<string> disabled, string tooltip)
        {
            Controls.Add(new Control { Tab = tab, Name = name, Kind = "choice", Options = options, Disabled = disabled,
                Use = arg => onChoose(int.Parse(arg)) });
        }

        public static void Button(string tab, string name, Func<string> onClick,
            bool hostOnly, bool inGameOnly, Func<string> disabled, string tooltip)
        {
            Controls.Add(new Control { Tab = tab, Name = name, Kind = "button", Disabled = disabled, Use = _ => onClick() });
        }

        public static void Toggle(string tab, string name, Func<bool> get, Func<bool, string> set,
            bool hostOnly, bool inGameOnly, Func<string> disabled, string tooltip)
        {
            Controls.Add(new Control { Tab = tab, Name = name, Kind = "toggle", Disabled = disabled,
                Value = () => get() ? "on" : "off", Use = arg => set(arg == null ? !get() : arg == "on") });
        }
    }
}
