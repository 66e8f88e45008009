// Stand-in for UnityEngine.UIElements: VisualElement with the inline styles the emote wheel sets (opacity and
// background image). Nothing is laid out; the styles are data the host can read.
namespace UnityEngine.UIElements
{
    public struct StyleFloat
    {
        public float value;
        public StyleFloat(float v) { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct Background
    {
        public Sprite sprite;
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleBackground(Sprite v) { value = new Background { sprite = v }; }
    }

    public interface IStyle
    {
        StyleFloat opacity { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    public class VisualElement
    {
        private sealed class InlineStyle : IStyle
        {
            public StyleFloat opacity { get; set; } = 1f;
            public StyleBackground backgroundImage { get; set; }
        }

        public IStyle style { get; } = new InlineStyle();
    }

    public class Label : VisualElement
    {
        public string text { get; set; } = "";
    }
}
