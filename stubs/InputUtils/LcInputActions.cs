// Stand-in for LethalCompanyInputUtils (Api): LcInputActions builds an action for each [InputAction] property.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    /// <summary>
    /// Only the keyboard path and Name are kept here; InputUtils' own attribute also takes a
    /// GamepadPath.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public readonly string KbmPath;
        public string Name;

        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            var map = new InputActionMap(GetType().Name);
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var a = p.GetCustomAttribute<InputActionAttribute>();
                if (a == null || p.PropertyType != typeof(InputAction)) continue;
                p.SetValue(this, map.AddAction(a.Name ?? p.Name, InputActionType.Button, a.KbmPath));
            }
        }
    }
}
