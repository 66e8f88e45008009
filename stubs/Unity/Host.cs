// Stand-in for Unity's player loop: the host program drives frames through UnityEngine.Host (Step), which runs
// Awake/OnEnable/Start/Update/LateUpdate/OnGUI/OnDisable/OnDestroy, end-of-frame destruction, input
// edges and IMGUI events. Not a Unity API: this is the console host's side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>What one IMGUI draw call drew during the last Repaint (rect in screen pixels, y down).</summary>
    public sealed class GuiDraw
    {
        public string Kind;      // Label, Box, Texture
        public Rect Rect;
        public string Text;
        public string Texture;
        public Color Color;
        public override string ToString() => $"{Kind} {Rect} {(Text ?? Texture)}";
    }

    /// <summary>A clip an AudioSource played.</summary>
    public sealed class PlayedSound
    {
        public AudioSource Source;
        public string Clip;
        public float Volume;
        public override string ToString() => $"{Clip} on {(Source != null ? Source.name : "?")} at {Volume:0.##}";
    }

    /// <summary>A visible UGUI text with its rect on the screen (pixels, y up as Unity's screen space).</summary>
    public sealed class ScreenText
    {
        public string Text;
        public Rect Rect;
        public override string ToString() => $"{Rect} {Text}";
    }

    public static class Host
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        private static readonly List<(Object obj, float at)> _doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Event> GuiQueue = new List<Event>();

        /// <summary>Frames run at this fixed rate.</summary>
        public const int FramesPerSecond = 60;
        /// <summary>Raised each frame after input and before Start/Update (the netcode stand-ins pump their sockets here).</summary>
        public static event Action BeforeUpdate;
        /// <summary>What IMGUI drew in the last Repaint.</summary>
        public static readonly List<GuiDraw> Drawn = new List<GuiDraw>();
        /// <summary>Every clip played through AudioSource.PlayOneShot/Play, oldest first (the host may clear it).</summary>
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

        /// <summary>Runs frames: input edges, Start, Update, LateUpdate, OnGUI, then end-of-frame destruction.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Wait(float seconds) => Step(Math.Max(1, (int)Math.Round(seconds * FramesPerSecond)));

        private static void Frame()
        {
            Time.Advance(1f / FramesPerSecond);
            InputState.BeginFrame();
            BeforeUpdate?.Invoke();
            List<Behaviour> live = Live();
            foreach (Behaviour b in live)
                if (!b._started && b.isActiveAndEnabled) { b._started = true; Call(b, "Start"); }
            foreach (Behaviour b in live) if (b._started && b.isActiveAndEnabled) Call(b, "Update");
            foreach (Behaviour b in live) if (b._started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            RunGui();
            foreach ((Object o, float at) in _doomed.ToArray())
                if (at <= Time.time) { _doomed.RemoveAll(d => ReferenceEquals(d.obj, o)); if (!o._destroyed) DestroyNow(o); }
            InputState.EndFrame();
        }

        private static List<Behaviour> Live()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in Objects.ToArray())
                if (!go._destroyed && go.activeInHierarchy)
                    foreach (Component c in go._components.ToArray())
                        if (c is Behaviour b && b._awoken && !b._destroyed) list.Add(b);
            return list;
        }

        /// <summary>Every live GameObject, in creation order.</summary>
        public static IReadOnlyList<GameObject> AllObjects => Objects.Where(g => !g._destroyed).ToList();

        // ---- messages ----

        // A message method (no parameters) the type or a base declares, public or not.
        private static MethodInfo Find(Type type, string method)
        {
            if (_methods.TryGetValue((type, method), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(type, method)] = m;
        }

        internal static bool Call(object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return false;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        // Awake then OnEnable for a component on an active object.
        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b._awoken || b._destroyed) return;
            b._awoken = true;
            Call(b, "Awake");
            if (b.enabled && !b._destroyed && b.gameObject.activeInHierarchy) SetEnabled(b, true);
        }

        internal static void SetEnabled(Behaviour b, bool on)
        {
            if (b._onEnabled == on) return;
            b._onEnabled = on;
            Call(b, on ? "OnEnable" : "OnDisable");
        }

        // After objects changed their activeInHierarchy: wake or enable the newly active, disable the newly inactive.
        internal static void Reconcile(List<GameObject> tree, bool[] was)
        {
            for (int i = 0; i < tree.Count; i++)
            {
                bool now = tree[i].activeInHierarchy;
                if (now == was[i]) continue;
                foreach (Component c in tree[i]._components.ToArray())
                {
                    if (!(c is Behaviour b) || b._destroyed) continue;
                    if (now) { if (!b._awoken) Wake(b); else if (b.enabled) SetEnabled(b, true); }
                    else if (b._awoken) SetEnabled(b, false);
                }
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object o, float at)
        {
            if (!_doomed.Any(d => ReferenceEquals(d.obj, o))) _doomed.Add((o, at));
        }

        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                List<GameObject> tree = go.Subtree();
                foreach (GameObject g in tree)
                    foreach (Component c in g._components.ToArray())
                        if (c is Behaviour b && b._awoken && !b._destroyed) SetEnabled(b, false);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g._components.ToArray()) DestroyComponent(c);
                    g._destroyed = true;
                    Objects.Remove(g);
                }
                Transform t = go.transform;
                t._parent?._children.Remove(t);
                t._parent = null;
                return;
            }
            if (o is Transform) { DestroyNow(((Component)o).gameObject); return; }
            if (o is Component comp)
            {
                if (comp is Behaviour b && b._awoken) SetEnabled(b, false);
                DestroyComponent(comp);
                comp.gameObject?._components.Remove(comp);
                return;
            }
            Call(o, "OnDisable");
            Call(o, "OnDestroy");
            o._destroyed = true;
            Assets.Remove(o);
        }

        private static void DestroyComponent(Component c)
        {
            if (c._destroyed) return;
            if (c is Behaviour b && b._awoken) Call(c, "OnDestroy");
            c._destroyed = true;
        }

        // ---- IMGUI ----

        private static void RunGui()
        {
            List<Behaviour> withGui = Live().Where(b => b is MonoBehaviour && b.isActiveAndEnabled && Find(b.GetType(), "OnGUI") != null).ToList();
            var events = GuiQueue.ToList();
            GuiQueue.Clear();
            foreach (Event e in events)
            {
                Dispatch(withGui, new Event { type = EventType.Layout, _raw = e._raw, modifiers = e.modifiers });
                Dispatch(withGui, e);
            }
            Drawn.Clear();
            Vector2 at = InputState.GuiMouse;
            Dispatch(withGui, new Event { type = EventType.Layout, _raw = at, modifiers = InputState.Modifiers });
            Dispatch(withGui, new Event { type = EventType.Repaint, _raw = at, modifiers = InputState.Modifiers });
        }

        private static void Dispatch(List<Behaviour> behaviours, Event e)
        {
            // Lower GUI.depth draws on top and gets events first; Unity sorts by the depth each script set last.
            // Repaint runs back to front, so Host.Drawn is in paint order.
            IEnumerable<Behaviour> order = e.type == EventType.Repaint ? behaviours.OrderByDescending(GUI.DepthOf) : behaviours.OrderBy(GUI.DepthOf);
            foreach (Behaviour b in order)
            {
                if (b._destroyed || !b.isActiveAndEnabled) continue;
                GUI.Begin(b);
                Event.current = e;
                try { Call(b, "OnGUI"); }
                finally { Event.current = null; GUI.End(b); }
            }
        }

        // ---- input (the player's hands) ----

        /// <summary>Presses or releases a key on the keyboard (legacy Input and the Input System alike); IMGUI gets KeyDown/KeyUp.</summary>
        public static void Key(KeyCode key, bool down) => InputState.SetKey(key, down);
        /// <summary>Moves the mouse to a screen point (pixels, origin bottom-left as Unity's screen space).</summary>
        public static void MouseMove(Vector2 screen) => InputState.MoveMouse(screen);
        /// <summary>Presses or releases a mouse button (0 left, 1 right, 2 middle) where the mouse is.</summary>
        public static void MouseButton(int button, bool down) => InputState.SetButton(button, down);

        // ---- reading the screen ----

        /// <summary>Each visible UGUI text (TMP_Text under an enabled Canvas) with its screen rect, top of the screen first.</summary>
        public static List<ScreenText> Texts()
        {
            var list = new List<ScreenText>();
            foreach (Graphic g in Object.Scan<Graphic>(false))
            {
                if (!g.isActiveAndEnabled || !(g is IHasText t) || string.IsNullOrEmpty(t.Shown)) continue;
                Canvas c = g.GetComponentInParent<Canvas>();
                if (c == null || !c.enabled) continue;
                // Fully transparent text is not visible.
                if (g.color.a <= 0.001f) continue;
                list.Add(new ScreenText { Text = t.Shown, Rect = RectTransformUtility.ScreenRect(g.rectTransform) });
            }
            return list.OrderByDescending(s => s.Rect.yMax).ThenBy(s => s.Rect.xMin).ToList();
        }

        /// <summary>Clears the sounds played so far.</summary>
        public static void ClearPlayed() => Played.Clear();
    }

    // Text shown by a UGUI graphic, for Host.Texts.
    internal interface IHasText { string Shown { get; } }

    // Instantiate: copies a GameObject with its components (public and serialized fields) and children.
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool place = false, Vector3 pos = default, Quaternion rot = default)
        {
            if (Object.Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject copy = CopyTree(src, map);
                copy.name = src.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
                Transform t = copy.transform;
                // A copy keeps the original's world place unless it goes under a parent with worldPositionStays false.
                if (parent == null || worldPositionStays) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
                if (parent != null)
                {
                    if (worldPositionStays) t.SetParent(parent, true);
                    else { t._parent = parent; parent._children.Add(t); }
                }
                if (place) { t.position = pos; t.rotation = rot; }
                foreach (GameObject g in copy.Subtree())
                    if (g.activeInHierarchy)
                        foreach (Component c in g._components.ToArray()) Host.Wake(c);
                return original is GameObject ? copy : (Object)map[original];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, null);
            clone.name = original.name + "(Clone)";
            if (clone is ScriptableObject) Host.Assets.Add(clone);
            return clone;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.transform;
            var go = new GameObject(src.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go._active = src._active;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform t = go.transform;
            map[st] = t;
            t._localPosition = st._localPosition; t._localRotation = st._localRotation; t._localScale = st._localScale;
            if (st is RectTransform sr) ((RectTransform)t).CopyFrom(sr);
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._go = go;
                go._components.Add(nc);
                if (c is Behaviour cb) ((Behaviour)nc).enabled = cb.enabled;
                map[c] = nc;
            }
            foreach (Transform child in st._children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform._parent = t;
                t._children.Add(cc.transform);
            }
            // Added components have their host-side hook run once the fields are in.
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool stub = t.Assembly == typeof(Object).Assembly;
                    if (!stub && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (f.IsNotSerialized || f.IsInitOnly && !stub) continue;
                    object v = f.GetValue(from);
                    if (map != null && v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    else if (v is Array a && !stub) v = a.Clone();
                    else if (v is System.Collections.IList list && v.GetType().IsGenericType && !stub) v = Activator.CreateInstance(v.GetType(), list);
                    f.SetValue(to, v);
                }
            if (to is Component nc) nc.OnAdded();
        }
    }
}
