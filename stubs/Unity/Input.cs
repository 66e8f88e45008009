// Stand-in for UnityEngine input (legacy Input, KeyCode) and UnityEngine.InputSystem (Keyboard, Mouse, controls,
// InputAction/InputActionMap bound to paths like <Keyboard>/b). The host sets the devices through UnityEngine.Host;
// edges (pressed/released this frame) are against the state at the end of the previous frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Equals = 61,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => InputState.Keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => GetKey(key) && !InputState.PrevKeys.Contains(key);
        public static bool GetMouseButton(int button) => InputState.Buttons[button];
        public static bool GetMouseButtonUp(int button) => !InputState.Buttons[button] && InputState.PrevButtons[button];
    }

    // The devices' state as the host set it.
    internal static class InputState
    {
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>(), PrevKeys = new HashSet<KeyCode>();
        internal static readonly bool[] Buttons = new bool[3], PrevButtons = new bool[3];
        internal static Vector2 Mouse = new Vector2(Screen.width / 2f, Screen.height / 2f);

        internal static Vector2 GuiMouse => new Vector2(Mouse.x, Screen.height - Mouse.y);
        internal static EventModifiers Modifiers =>
            (Keys.Contains(KeyCode.LeftControl) || Keys.Contains(KeyCode.RightControl) ? EventModifiers.Control : 0) |
            (Keys.Contains(KeyCode.LeftShift) || Keys.Contains(KeyCode.RightShift) ? EventModifiers.Shift : 0) |
            (Keys.Contains(KeyCode.LeftAlt) || Keys.Contains(KeyCode.RightAlt) ? EventModifiers.Alt : 0);

        internal static Key ToKey(KeyCode k)
        {
            string n = k.ToString().Replace("Alpha", "Digit").Replace("Control", "Ctrl").Replace("BackQuote", "Backquote").Replace("KeypadEnter", "NumpadEnter");
            if (k == KeyCode.Return) n = "Enter";
            return Enum.TryParse(n, out Key key) ? key : Key.None;
        }

        internal static void SetKey(KeyCode k, bool down)
        {
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2) { SetButton(k - KeyCode.Mouse0, down); return; }
            if (down ? !Keys.Add(k) : !Keys.Remove(k)) return;
            Key key = ToKey(k);
            if (key != Key.None) Keyboard.current[key]._value = down ? 1f : 0f;
            Host.GuiQueue.Add(new Event { type = down ? EventType.KeyDown : EventType.KeyUp, _raw = GuiMouse, modifiers = Modifiers });
        }

        internal static void SetButton(int b, bool down)
        {
            if (Buttons[b] == down) return;
            Buttons[b] = down;
            InputSystem.Mouse.current.Button(b)._value = down ? 1f : 0f;
            Host.GuiQueue.Add(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = b, _raw = GuiMouse, modifiers = Modifiers });
        }

        internal static void MoveMouse(Vector2 to)
        {
            Mouse = to;
            InputSystem.Mouse.current.position._value = to;
            bool drag = Buttons.Any(x => x);
            Host.GuiQueue.Add(new Event { type = drag ? EventType.MouseDrag : EventType.MouseMove, button = Array.IndexOf(Buttons, true) is int i && i >= 0 ? i : 0,
                _raw = GuiMouse, modifiers = Modifiers });
        }

        internal static void BeginFrame() => InputAction.FireAll();

        internal static void EndFrame()
        {
            PrevKeys.Clear(); PrevKeys.UnionWith(Keys);
            Array.Copy(Buttons, PrevButtons, 3);
            foreach (ButtonControl b in ButtonControl.All) b._prev = b._value;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        internal abstract object Boxed { get; }
        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        internal override object Boxed => ReadValue();
    }

    public abstract class InputDevice
    {
        internal readonly Dictionary<string, InputControl> Controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        internal T Add<T>(T c, string n) where T : InputControl { c.name = n; Controls[n] = c; return c; }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        // Controls are named as in binding paths: "b", "leftCtrl", "1".
        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                _keys[k] = Add(new KeyControl(), n);
            }
        }

        public KeyControl this[Key key] => _keys[key];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        private Mouse()
        {
            position = Add(new Vector2Control(), "position");
            position._value = InputState.Mouse;
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
        }

        internal ButtonControl Button(int b) => b == 0 ? leftButton : b == 1 ? rightButton : middleButton;

        // Resolves a binding path such as "<Keyboard>/b" or "<Mouse>/leftButton".
        internal static InputControl Find(string path)
        {
            // Only the Keyboard and Mouse layouts resolve, and only by exact control name (case
            // aside), with none of the wildcards, usages or other devices that Unity accepts. A
            // path that does not resolve gives null, and the action drops that binding without any
            // message.
            int slash = path?.IndexOf('/') ?? -1;
            if (slash < 0) return null;
            string dev = path.Substring(0, slash).Trim('<', '>');
            InputDevice d = dev == "Keyboard" ? Keyboard.current : dev == "Mouse" ? (InputDevice)current : null;
            return d != null && d.Controls.TryGetValue(path.Substring(slash + 1), out InputControl c) ? c : null;
        }
    }

    public enum InputActionType { Value, Button }

    public sealed class InputAction
    {
        private static readonly List<InputAction> Enabled = new List<InputAction>();
        private readonly List<string> _paths = new List<string>();
        private bool _down;

        /// <summary>
        /// type, interactions, processors and expectedControlType are ignored, so every action
        /// behaves as a button. Unlike in Unity, an interaction such as hold does not change when
        /// performed fires.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void AddBinding(string path) => _paths.Add(path);
        private IEnumerable<InputControl> Controls => _paths.Select(Mouse.Find).Where(c => c != null);
        private bool Pressed() => Controls.OfType<ButtonControl>().Any(b => b.isPressed);

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            _down = Pressed();
            Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            Enabled.Remove(this);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            // Returns the first bound control whose value is a TValue, even when a different bound
            // control is the one actuated, and returns default when none matches. Unity reads the
            // control driving the action and throws on a value type mismatch.
            if (!enabled) return default;
            foreach (InputControl c in Controls)
                if (c.Boxed is TValue t) return t;
            return default;
        }

        // Runs at the start of each frame: buttons that went down are performed, ones that came up are canceled.
        internal static void FireAll()
        {
            // Only ButtonControl bindings count as pressed, so an action bound only to a Vector2
            // control such as <Mouse>/position never fires. Unity raises performed for Value
            // actions whenever the value changes, and it also raises started, which this stub does
            // not.
            foreach (InputAction a in Enabled.ToArray())
            {
                bool down = a.Pressed();
                if (!a.enabled || down == a._down) continue;
                a._down = down;
                Raise(down ? a.performed : a.canceled);
            }
        }

        private static void Raise(Action<CallbackContext> handlers)
        {
            if (handlers == null) return;
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(new CallbackContext()); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;

        // No handler reads anything from it.
        public struct CallbackContext { }
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var a = new InputAction(name, type, binding, interactions, processors, expectedControlLayout) { actionMap = this };
            _actions.Add(a);
            return a;
        }

        public void Enable() { foreach (InputAction a in _actions) a.Enable(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal float _value;
        public override float ReadValue() => _value;
        internal static readonly List<ButtonControl> All = new List<ButtonControl>();
        internal float _prev;
        public ButtonControl() { All.Add(this); }
        public bool isPressed => _value > 0.5f;
        public bool wasPressedThisFrame => _value > 0.5f && _prev <= 0.5f;
        public bool wasReleasedThisFrame => _value <= 0.5f && _prev > 0.5f;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _value;
        public override Vector2 ReadValue() => _value;
    }
}
