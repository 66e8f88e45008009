// Stand-in for UnityEngine graphics (textures, sprites, meshes, materials, renderers, cameras, lights) and
// UnityEngine.Rendering / UnityEngine.Rendering.HighDefinition (Volume, Exposure, HD light and camera data).
// Nothing renders: these are inert data; textures keep their pixels, renderers and meshes their bounds.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        public Texture() { Host.Assets.Add(this); }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;
        private bool _readable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, and every texture keeps one Color32 per
        /// pixel with no mip levels, whereas Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture => _white != null ? _white : _white = Solid("UnityWhite", Color.white);
        private static Texture2D Solid(string n, Color c) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels(new[] { c, c, c, c, c, c, c, c, c, c, c, c, c, c, c, c }); return t; }

        private void Check() { if (!_readable) throw new UnityException($"Texture '{name}' is not readable."); }
        public void SetPixels(Color[] colors) { Check(); for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Check(); Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Nothing is allocated and success is always reported; Unity allocates the GPU resource
        /// here.
        /// </summary>
        public bool Create() => true;
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pivot and pixels-per-unit are not stored, while Unity keeps both on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var s = new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
            Host.Assets.Add(s);
            return s;
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public sealed class Mesh : Object
    {
        public Mesh() { Host.Assets.Add(this); }
        public Bounds bounds { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader argument is dropped; in Unity it becomes the material's shader.
        /// </summary>
        public Material(Shader shader) { Host.Assets.Add(this); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // World-space box around the mesh's local bounds, or a point at the object when it has none.
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                Bounds local = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Physics.WorldBox(transform, local.center, local.size);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
        /// <summary>
        /// Only the source mesh's bounds are copied, whereas Unity bakes the posed vertices into
        /// the given mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
    }

    public class Animator : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value) { this.value = value; }
        public T value { get; set; }
        /// <summary>
        /// Only the value is set; Unity also marks the parameter as overridden, and this stub has
        /// no such flag.
        /// </summary>
        public void Override(T x) => value = x;
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value) : base(value) { } }

    public class VolumeComponent : ScriptableObject
    {
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
        public VolumeProfile profile { get => sharedProfile ??= ScriptableObject.CreateInstance<VolumeProfile>(); set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen = 1 }
    public enum ExposureMode { Fixed = 0 }

    public sealed class ExposureModeParameter : VolumeParameter<ExposureMode> { public ExposureModeParameter(ExposureMode value) : base(value) { } }

    public sealed class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float range { get; set; } = 10f;
        public bool affectsVolumetric { get; set; } = true;
        /// <summary>
        /// The empty body discards the intensity, which HDRP applies to the light.
        /// </summary>
        public void SetIntensity(float value, LightUnit unit) { }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color }
        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = -1;
    }
}
