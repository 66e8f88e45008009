/*
 * Each frame a runner object makes sure the pack panel exists and calls network registration.
 * While online it ticks the handshake and then the pack; offline it clears both sessions instead.
 * Preview builds, on the panel's first open, a hidden rig far below the world: a free layer, an
 * orthographic camera rendering a 4x4 board into one RenderTexture, a fixed-exposure volume and
 * two lamps per cell. Each open frame, Tick compares every slot's item id with the cached one,
 * rebuilds changed cells as mesh copies of the item, and turns their pivots. Any exception
 * switches previews off for good through Fail.
 */
using System;
using UnityEngine;
using GameNetcodeStuff;

namespace Backpack
{
    internal class Runner : MonoBehaviour
    {
        void Update()
        {
            if (Panel.Instance == null)
                Panel.Create();

            Net.Register();

            // Offline, both sessions are cleared every frame and returned from, so Hello and Pack
            // only tick while online, Hello first.
            if (!Net.Online)
            {
                Pack.ClearSession();
                Hello.ClearSession();
                return;
            }

            Hello.Tick();
            Pack.Tick();
        }

    }

    // Item previews for the pack panel: a second camera renders the pack's items into a
    // RenderTexture, one cell per slot.
    internal static partial class Preview
    {
        /// <summary>
        /// Slot index whose preview turns continuously. -1 matches no slot (0 to 15), so by default
        /// every item eases back to its resting yaw.
        /// </summary>
        internal static int Spin = -1;
        private const int CellPx = 160;
        /// <summary>
        /// Set by Build to the highest unnamed layer; -1 until then.
        /// </summary>
        private static int _layer = -1;
        // A y offset far away from the world.
        private static readonly Vector3 Origin = new Vector3(0f, -3000f, 0f);
        private const int N = 4;     // the 4x4 board

        /// <summary>
        /// Ev is pushed into the volume on every open frame, so changes apply live. The lamp
        /// outputs are read only when Build creates the lamps.
        /// </summary>
        internal static float Ev = 4;
        internal static float KeyLumen = 600, FillLumen = 220;
        /// <summary>
        /// Used for both the camera background and the HD camera's clear colour.
        /// </summary>
        internal static readonly Color32 Clear = new Color32(40, 26, 16, 255);

        private static bool _failed;
        private static RenderTexture _rt;
        private static Camera _cam;
        private static UnityEngine.Rendering.Volume _volume;
        private static UnityEngine.Rendering.HighDefinition.Exposure _exposure;
        private static GameObject _root;

        // What each cell currently holds: an item id, or 0 for nothing.
        private static readonly ulong[] _ids = new ulong[N * N];
        // One pivot per pack slot; each turns on its own.
        private static readonly Transform[] _pivots = new Transform[N * N];
        /// <summary>
        /// Meshes baked from skinned renderers for each slot. They are owned here and destroyed by
        /// Remove, unlike shared meshes, which belong to the item.
        /// </summary>
        private static readonly System.Collections.Generic.List<Mesh>[] _baked = new System.Collections.Generic.List<Mesh>[N * N];
        /// <summary>
        /// Current yaw per slot, in degrees.
        /// </summary>
        private static readonly float[] _yaw = new float[N * N];
        /// <summary>
        /// Cells are one unit apart with row 0 at the top. Slot 0 sits at Origin + (-1.5, 1.5, 0),
        /// slot 5 at (-0.5, 0.5) and slot 15 at (1.5, -1.5). The board therefore spans four units,
        /// matching the camera's orthographic size of 2.
        /// </summary>
        private static Vector3 CellCentre(int slot) => Origin + new Vector3(slot % N - (N - 1) / 2f, (N - 1) / 2f - slot / N, 0f);

        internal static bool Ok => !_failed && _rt != null;
        internal static Texture Texture => _rt;

        /// <summary>
        /// Texture coordinates start at the bottom, so rows are flipped. Slot 5 (row 1, column 1)
        /// gives x 0.25, y 1 - 2/4 = 0.5, with width and height 0.25.
        /// </summary>
        internal static Rect UvOf(int slot)
        {
            int row = slot / N;
            return new Rect((slot % N) / (float)N, 1f - (row + 1) / (float)N, 1f / N, 1f / N);
        }

        /// <summary>
        /// Closing only disables the camera, keeping the rig and the cached cells for the next
        /// open. Slots at or beyond unlocked are treated as empty.
        /// </summary>
        internal static void Tick(bool open, ulong[] pack, int unlocked)
        {
            if (_failed)
                return;

            try
            {
                if (!open)
                {
                    if (_cam != null && _cam.enabled)
                        _cam.enabled = false;
                    return;
                }

                if (_root == null)
                {
                    Build();
                    if (_failed)
                        return;
                }

                for (int i = 0; i < N * N; i++)
                {
                    ulong id = i < unlocked ? pack[i] : 0;
                    if (id != _ids[i])
                    {
                        Remove(i);
                        // A failed Make (item not resolvable) stores 0, so the id still differs
                        // next frame and the cell is retried.
                        _ids[i] = id == 0 || Make(i, id) ? id : 0;
                    }

                    Transform p = _pivots[i];
                    if (p == null)
                        continue;

                    // unscaledDeltaTime keeps turning independent of time scale. The spinning slot
                    // gains 45 degrees a second; the rest ease back to 35 degrees at 90 a second.
                    _yaw[i] = (i == Spin) ? _yaw[i] + 45f * Time.unscaledDeltaTime
                                          : Mathf.MoveTowardsAngle(_yaw[i], 35f, 90f * Time.unscaledDeltaTime);
                    // The yaw turns the item about its own vertical axis first, then the whole
                    // turned item is tilted 18 degrees about x.
                    p.rotation = Quaternion.Euler(18f, 0f, 0f) * Quaternion.Euler(0f, _yaw[i], 0f);
                }


                if (_exposure != null)
                    _exposure.fixedExposure.value = Ev;

                // The camera renders only while the panel is open and nothing has failed.
                _cam.enabled = true;
            }
            catch (Exception e)
            {
                Fail("updating", e);
            }
        }

        /// <summary>
        /// _failed is never reset, so after this Tick returns at once and Ok stays false.
        /// </summary>
        private static void Fail(string what, Exception ex)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Backpack: item previews off (showing icons) after an error {what}: {ex}");
            if (_cam != null)
                _cam.enabled = false;
        }

        /// <summary>
        /// The lamp is parented with worldPositionStays false, then placed in world space. Shadows
        /// and volumetrics are off, and range 1.5 limits how far each lamp reaches past its cell.
        /// </summary>
        private static void Lamp(Vector3 at, float lumen)
        {
            var l = new GameObject("Lamp") { layer = _layer, };
            l.transform.SetParent(_root.transform, false);
            l.transform.position = at;

            Light light = l.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;

            UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd = l.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            hd.SetIntensity(lumen, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
            hd.range = 1.5f;
            hd.affectsVolumetric = false;
        }

        /// <summary>
        /// Destroying the pivot takes the copied parts with it. Only meshes baked by Make are
        /// destroyed, never the item's shared meshes.
        /// </summary>
        private static void Remove(int i)
        {
            if (_pivots[i] != null)
                UnityEngine.Object.Destroy(_pivots[i].gameObject);
            _pivots[i] = null;
            if (_baked[i] != null)
            {
                foreach (Mesh m in _baked[i])
                    UnityEngine.Object.Destroy(m);
                _baked[i] = null;
            }
        }

        /// <summary>
        /// Copies the resolved item's visible meshes under a new pivot at the slot's cell, then
        /// scales and centres them. Returns false only when the item cannot be resolved; a result
        /// with no usable meshes still returns true.
        /// </summary>
        private static bool Make(int i, ulong id)
        {
            GrabbableObject it = Pack.Resolve(id);
            if (it == null)
                return false;


            var pivot = new GameObject($"Slot{i}") { layer = _layer, }.transform;
            pivot.SetParent(_root.transform, false);
            pivot.position = CellCentre(i) + Vector3.up * 0.1f;

            var model = new GameObject("Model") { layer = _layer, }.transform;
            model.SetParent(pivot, false);
            // The copy takes the item's resting rotation; the pivot's tilt and yaw are applied on
            // top of it.
            model.localRotation = Quaternion.Euler(it.itemProperties.restingRotation);

            Transform root = it.transform;
            var baked = new System.Collections.Generic.List<Mesh>();
            Bounds bounds = default;
            bool any = false;

            // Passing true includes inactive children, but the next filter skips any renderer not
            // active in the hierarchy.
            foreach (Renderer r in it.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                    continue;
                // Renderers tagged DoNotSet or InteractTrigger, and scan-node objects by component
                // or layer, are left out of the copy.
                if (!r.gameObject.activeInHierarchy || r.CompareTag("DoNotSet") || r.CompareTag("InteractTrigger") || r.GetComponent<ScanNodeProperties>() != null || LayerMask.LayerToName(r.gameObject.layer) == "ScanNode")
                    continue;

                Mesh mesh;
                if (r is SkinnedMeshRenderer skin)
                {
                    if (skin.sharedMesh == null)
                        continue;

                    mesh = new Mesh();
                    // BakeMesh snapshots the skinned mesh in its current pose into a new mesh
                    // owned by this slot.
                    skin.BakeMesh(mesh);
                    baked.Add(mesh);
                }
                else
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                        continue;
                    mesh = filter.sharedMesh;
                }

                var part = new GameObject(r.name) { layer = _layer, }.transform;
                part.SetParent(model, false);
                // Each part is placed relative to the item root, so the copy reproduces the item's
                // layout wherever the item is in the world.
                part.localPosition = root.InverseTransformPoint(r.transform.position);
                part.localRotation = Quaternion.Inverse(root.rotation) * r.transform.rotation;
                // Divide out the object's own scale.
                Vector3 lossy = r.transform.lossyScale, whole = root.lossyScale;
                // Nz stops a zero root scale from dividing by zero. For example, a root lossy
                // scale of 2 and a renderer lossy scale of 2 give a part scale of 1.
                part.localScale = new Vector3(lossy.x / Nz(whole.x), lossy.y / Nz(whole.y), lossy.z / Nz(whole.z));

                part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = part.gameObject.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                // Bounds are gathered in world space while the model still has unit scale and zero
                // offset, so they describe the unscaled copy around the pivot.
                if (!any) { bounds = mr.bounds; any = true; }
                else bounds.Encapsulate(mr.bounds);
            }

            _pivots[i] = pivot;
            _baked[i] = baked;
            // A new item starts at the resting yaw rather than keeping the previous occupant's
            // angle.
            _yaw[i] = 35f;

            if (!any)
            {
                Plugin.V($"Backpack: no meshes to preview for {it.itemProperties.itemName} ({id})");
                return true; // remembered, so the scan is not retried every frame
            }

            // The bounds diagonal is scaled to 0.76 units, so the copy stays inside its one-unit
            // cell at any rotation. For example, bounds of size (0.4, 0.3, 1.2) have a diagonal of
            // 1.3, giving a scale of about 0.585. The 0.01 floor avoids dividing by zero.
            float size = Mathf.Max(bounds.size.magnitude, 0.01f);
            float scale = 0.76f / size;
            model.localScale = Vector3.one * scale;
            // Moves the scaled model so the bounds centre lands on the pivot, so the item turns
            // about its own centre. The pivot is still unrotated at this point.
            model.localPosition = -(bounds.center - pivot.position) * scale;
            return true;
        }
        private static float Nz(float v) => Mathf.Abs(v) < 1e-5f ? 1f : v;

        /// <summary>
        /// The rig, once: a root at Origin on a free layer, an orthographic camera filming the
        /// 4x4 board into the texture, a fixed exposure, and a key and a fill lamp per cell.
        /// </summary>
        private static void Build()
        {
            try
            {
                // Searches from 31 downward and stops at the first unnamed layer, so the highest
                // free layer is used; layer 0 is never taken.
                for (int l = 31; l > 0 && _layer < 0; l--)
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) _layer = l;
                if (_layer < 0) throw new InvalidOperationException("no free layer");

                _root = new GameObject("Backpack.Preview") { layer = _layer, };
                // The rig survives scene loads and is hidden from the hierarchy and not saved.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _root.hideFlags = HideFlags.HideAndDontSave;
                _root.transform.position = Origin;

                // 640 by 640 pixels with a 24-bit depth buffer, 160 pixels per cell.
                _rt = new RenderTexture(N * CellPx, N * CellPx, 24) { name = "Backpack.Preview" };
                _rt.Create();

                var eye = new GameObject("Camera") { layer = _layer, };
                eye.transform.SetParent(_root.transform, false);
                // Five units in front of the board, looking along +z; near 0.1 and far 10 enclose
                // the board's plane.
                eye.transform.position = Origin + Vector3.back * 5f;
                _cam = eye.AddComponent<Camera>();
                _cam.orthographic = true;
                _cam.orthographicSize = N / 2f;
                _cam.nearClipPlane = 0.1f;
                _cam.farClipPlane = 10f;
                // The culling mask and volume mask both cover only the preview layer, so the game
                // world and its volumes stay out of the previews. The camera stays disabled until
                // Tick enables it.
                _cam.cullingMask = 1 << _layer;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = Clear;
                _cam.targetTexture = _rt;
                _cam.enabled = false;
                var hdCam = eye.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
                // HDRP clears from its own camera data, so the background colour is set here as
                // well.
                hdCam.clearColorMode = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color;
                hdCam.backgroundColorHDR = Clear;
                hdCam.volumeLayerMask = 1 << _layer;

                var look = new GameObject("Volume") { layer = _layer, };
                look.transform.SetParent(_root.transform, false);
                _volume = look.AddComponent<UnityEngine.Rendering.Volume>();
                _volume.isGlobal = true;
                // A global volume at priority 100 with fixed exposure makes the preview brightness
                // follow Ev alone.
                _volume.priority = 100f;
                _volume.profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
                _exposure = _volume.profile.Add<UnityEngine.Rendering.HighDefinition.Exposure>(true);
                _exposure.mode.Override(UnityEngine.Rendering.HighDefinition.ExposureMode.Fixed);
                _exposure.fixedExposure.Override(Ev);

                for (int i = 0; i < N * N; i++)
                {
                    // Key lamp above, left and in front of each cell; fill lamp below and right.
                    // Both sit toward the camera (negative z).
                    Lamp(CellCentre(i) + new Vector3(-0.5f, 0.6f, -0.8f), KeyLumen);
                    Lamp(CellCentre(i) + new Vector3(0.6f, -0.3f, -0.6f), FillLumen);
                }
            }
            catch (Exception e)
            {
                Fail("building", e);
            }
        }
    }
}
