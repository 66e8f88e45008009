// Stand-in for TextMeshPro (TMPro): TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset,
// TMP_Settings. Text is laid out with a fixed advance of half the font size per character and 1.2 em lines, enough
// for preferred sizes and text bounds; rich-text tags are not counted.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Center = 514, MidlineLeft = 4097 }

    public class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset _default;
        /// <summary>
        /// A font asset is always made on first use here, while TextMeshPro reads the default from
        /// its settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => _default != null ? _default : _default = Make();
        private static TMP_FontAsset Make() { var f = CreateInstance<TMP_FontAsset>(); f.name = "LiberationSans SDF"; return f; }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Text : MaskableGraphic, IHasText
    {
        protected string m_text = "";
        private readonly TMP_TextInfo _info = new TMP_TextInfo();

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }

        // The text as shown: tags stripped when rich text is on.
        private string Plain => richText ? GUI.StripTags(m_text) : m_text ?? "";
        string IHasText.Shown => Plain;
        private float Advance => fontSize * 0.5f;
        private float LineHeight => fontSize * 1.2f;

        private string[] Lines(float width)
        {
            string[] raw = Plain.Split('\n');
            if (!enableWordWrapping || width <= 0) return raw;
            int per = Math.Max(1, (int)(width / Advance));
            var lines = new System.Collections.Generic.List<string>();
            foreach (string l in raw)
                for (int i = 0; i == 0 || i < l.Length; i += per) lines.Add(l.Length > i ? l.Substring(i, Math.Min(per, l.Length - i)) : "");
            return lines.ToArray();
        }

        public float preferredWidth { get { float w = 0; foreach (string l in Plain.Split('\n')) w = Math.Max(w, l.Length * Advance); return w; } }
        public float preferredHeight => Lines(rectTransform != null ? rectTransform.rect.width : 0).Length * LineHeight;

        public TMP_TextInfo textInfo
        {
            get
            {
                // Only characterCount is filled in; TextMeshPro also fills per-character, word and
                // line data.
                _info.characterCount = Plain.Length;
                return _info;
            }
        }

        /// <summary>The box the glyphs cover, in the text's local space, placed by the alignment inside its rect.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform.rect;
                string[] lines = Lines(r.width);
                float w = 0;
                foreach (string l in lines) w = Math.Max(w, l.Length * Advance);
                float h = Plain.Length == 0 ? 0 : lines.Length * LineHeight;
                int a = (int)alignment;
                float x = (a & 4) != 0 ? r.xMax - w : (a & 2) != 0 ? r.center.x - w / 2f : r.xMin;
                float y = (a & 256) != 0 ? r.yMax - h : (a & 1024) != 0 ? r.yMin : r.center.y - h / 2f;
                return new Bounds(new Vector3(x + w / 2f, y + h / 2f, 0f), new Vector3(w, h, 0f));
            }
        }

        /// <summary>
        /// Nothing is rebuilt here because sizes, bounds and textInfo are computed on each read;
        /// TextMeshPro regenerates its mesh and text info in this call.
        /// </summary>
        public void ForceMeshUpdate() { }
        public override string ToString() => $"{name}: {m_text}";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.EventSystems.UIBehaviour
    {
        private string _text = "";
        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                if (textComponent != null) textComponent.text = _text;
            }
        }
        public TMP_Text textComponent { get; set; }
    }
}
