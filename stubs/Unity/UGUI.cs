// Stand-in for UnityEngine UI (RectTransform, Canvas, RectTransformUtility) and UnityEngine.UI (Graphic, Image,
// RawImage, Outline, CanvasScaler). The rect maths is Unity's: a rect's size is its parent's size
// times (anchorMax - anchorMin) plus sizeDelta; its pivot sits at anchoredPosition from the anchor point. A root
// overlay canvas covers the screen at the CanvasScaler's scale, so world space is screen pixels.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class RectTransform : Transform
    {

        internal Canvas _canvas;   // a root canvas on this object drives the rect
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        internal void CopyFrom(RectTransform o)
        {
            anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot; sizeDelta = o.sizeDelta; anchoredPosition = o.anchoredPosition;
        }

        private bool Driven => _parent == null && !Dead(_canvas) && _canvas.renderMode != RenderMode.WorldSpace;
        private Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (Driven) { float s = _canvas.scaleFactor; size = new Vector2(Screen.width / s, Screen.height / s); return new Rect(-size / 2f, size); }
                Rect p = ParentRect;
                size = Vector2.Scale(p.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        private Vector2 AnchorRef
        {
            get
            {
                Rect p = ParentRect;
                Vector2 a = new Vector2(Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x), Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
                return p.min + Vector2.Scale(p.size, a);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (Driven) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 p = AnchorRef + anchoredPosition;
                return new Vector3(p.x, p.y, _localPosition.z);
            }
            set { anchoredPosition = (Vector2)value - AnchorRef; _localPosition.z = value.z; }
        }

        public override Vector3 localScale
        {
            get { if (Driven) { float s = _canvas.scaleFactor; return new Vector3(s, s, s); } return _localScale; }
            set => _localScale = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the screen point is used as a world point, which matches
            // Unity only for overlay canvases; Unity projects through the camera and returns false
            // when the ray misses the rect's plane.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>
        /// The camera is ignored and z is dropped, so only overlay coordinates come out right;
        /// Unity projects the point through the given camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        // The screen rect a RectTransform covers (pixels, y up).
        internal static Rect ScreenRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            float x0 = Mathf.Min(c[0].x, c[2].x), x1 = Mathf.Max(c[0].x, c[2].x), y0 = Mathf.Min(c[0].y, c[2].y), y1 = Mathf.Max(c[0].y, c[2].y);
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float _scale = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor
        {
            get { UI.CanvasScaler s = GetComponent<UI.CanvasScaler>(); return s != null && s.enabled ? s.Scale : _scale; }
            set => _scale = value;
        }
        internal override void OnAdded() { if (transform is RectTransform rt) rt._canvas = this; }
    }

}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial360 }
        public enum OriginVertical { Bottom }

        private float _fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float Scale
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
                float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                switch (screenMatchMode)
                {
                    case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                    case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                    default:
                        // Averaged in log space, as Unity does.
                        float log = Mathf.LerpUnclamped(Mathf.Log(w, 2), Mathf.Log(h, 2), matchWidthOrHeight);
                        return Mathf.Pow(2, log);
                }
            }
        }
    }
}
