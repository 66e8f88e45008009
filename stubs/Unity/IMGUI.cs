// Stand-in for UnityEngine IMGUI: GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event. The host raises events into
// OnGUI (Host.cs); draw calls during Repaint are recorded (screen rect through GUI.matrix, text or texture) in
// Host.Drawn. Text is measured with a fixed advance of half the font size per character.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }
    public enum FocusType { Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, LowerRight }
    public enum FontStyle { Normal }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class Event
    {
        internal Vector2 _raw;   // GUI space before GUI.matrix: pixels from the top-left
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public Vector2 mousePosition
        {
            get => GUI.matrix.inverse.MultiplyPoint3x4(_raw);
            set => _raw = GUI.matrix.MultiplyPoint3x4(value);
        }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }

        // While another control holds the mouse (or the keyboard), its events read as Ignore for this one.
        public EventType GetTypeForControl(int controlID)
        {
            if (isMouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID) return EventType.Ignore;
            if (isKey && GUIUtility.keyboardControl != 0 && GUIUtility.keyboardControl != controlID) return EventType.Ignore;
            return type;
        }
        public override string ToString() => $"Event:{type}";
    }

    public class Font : Object
    {
        public int fontSize { get; set; } = 16;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0, 0, 0, 1);
        public Texture2D[] scaledBackgrounds { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public float lineHeight => Size * 1.2f;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        internal float Size => fontSize > 0 ? fontSize : font != null ? font.fontSize : 13;
        internal string Visible(string text) => richText ? GUI.StripTags(text) : text ?? "";
        internal float Advance => Size * 0.5f;

        /// <summary>
        /// Unity measures text with the font's glyphs; here a line of n visible characters is n
        /// times half the size wide and each line is 1.2 times the size tall. For example, "Gold"
        /// at fontSize 20 gives 40 by 24, plus padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Visible(content?.text).Split('\n');
            float w = 0;
            foreach (string l in lines) w = Math.Max(w, l.Length * Advance);
            float h = lines.Length * lineHeight;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w + padding.horizontal, fixedHeight > 0 ? fixedHeight : h + padding.vertical);
        }

        /// <summary>
        /// Text wraps by character count, at content width divided by the half-size advance, and
        /// not at word boundaries as in Unity. For example, a content width of 100 at font size 20
        /// holds 10 characters per line, whatever the words are.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            return Lines(Visible(content?.text), width - padding.horizontal) * lineHeight + padding.vertical;
        }


        internal int Lines(string text, float width)
        {
            int n = 0;
            int perLine = Math.Max(1, (int)(width / Advance));
            foreach (string l in text.Split('\n'))
                n += wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1;
            return n;
        }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, GUIContent.none, isHover, isActive, on, hasKeyboardFocus);
        /// <summary>
        /// Only isHover and isActive choose the state, and an empty state background falls back to
        /// normal's. The on and hasKeyboardFocus arguments are ignored, whereas Unity draws the
        /// on-states and the focused state for them.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUIStyleState s = isActive ? active : isHover ? hover : normal;
            GUI.Paint("Box", position, content?.text, (s.background != null ? s.background : normal.background)?.name, GUI.color * GUI.backgroundColor);
        }
        public override string ToString() => $"GUIStyle '{name}'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), normal = { textColor = new Color(0.8f, 0.8f, 0.8f) } };
    }

    public static class GUIUtility
    {
        internal static int NextId;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// hint, focus and position are ignored, though Unity uses the hint. IDs are a running
        /// count that GUI.Begin resets, so a control keeps its ID across events only while each
        /// event makes the same calls in the same order.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++NextId;
    }

    public static class GUI
    {
        private static GUISkin _skin;
        private static readonly Dictionary<Behaviour, int> Depths = new Dictionary<Behaviour, int>();
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }

        internal static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;
        internal static string StripTags(string s) => s == null ? "" : Tags.Replace(s, "");

        // Unity resets the GUI state before each OnGUI call.
        internal static void Begin(Behaviour b)
        {
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            depth = DepthOf(b);
            GUIUtility.NextId = 0;
        }
        internal static void End(Behaviour b) => Depths[b] = depth;
        internal static int DepthOf(Behaviour b) => Depths.TryGetValue(b, out int d) ? d : 0;

        internal static void Paint(string kind, Rect r, string text, string texture, Color c)
        {
            if (!Painting) return;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            Host.Drawn.Add(new GuiDraw { Kind = kind, Rect = Rect.MinMaxRect(a.x, a.y, b.x, b.y), Text = string.IsNullOrEmpty(text) ? null : StripTags(text), Texture = texture, Color = c });
        }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content?.text)) Paint("Label", position, content.text, null, color * contentColor * style.normal.textColor);
        }

        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            Paint("Box", position, content?.text, style.normal.background?.name, color * backgroundColor);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// scaleMode, alphaBlend and imageAspect are ignored, so the whole rect is always recorded
        /// as the texture's area, whereas Unity fits or crops the image for ScaleMode.ScaleToFit
        /// and the other modes.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) =>
            Paint("Texture", position, null, image != null ? image.name : null, color);
        /// <summary>
        /// texCoords and alphaBlend are ignored, so the draw is recorded as the whole texture over
        /// position, whereas Unity shows only the part of the texture that texCoords selects.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) =>
            Paint("Texture", position, null, image != null ? image.name : null, color);
    }
}
