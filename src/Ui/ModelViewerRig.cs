/*
 * Renders one model at a time into an offscreen RenderTexture, using its own camera and two
 * directional lights. The rig sits at a park point far below the scene, and everything it draws is
 * limited to one layer. The constructor builds the root, pivot, camera and lights. Show replaces
 * the model, turns it so its longest side lies along X, centres it on the pivot and stores its
 * half sizes. Resize must create the texture before Render can orbit the camera and draw. After
 * Dispose, every public method except Texture logs and returns false, and Dispose itself does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace GrabAndClimbIt.Ui
{
    internal sealed class ModelViewerRig : IModelScene, IDisposable
    {
        internal const float FieldOfView = 30f;
        private const float LogEverySeconds = 0.5f;
        private const float LightLogEverySeconds = 2f;
        /// <summary>
        /// Layers above this cannot be used, because masks are built as 1 &lt;&lt; layer in a
        /// 32-bit int.
        /// </summary>
        private const int MaxLayer = 31;
        private const float NearClip = 0.02f;
        private const float FarClip = 200f;
        private const float NearClipMin = 0.01f;
        private const float NearClipMax = 0.5f;
        private const float NearClipRadii = 1.2f;
        private const int DepthBits = 24;
        private const int MsaaSamples = 4;
        private const float QuarterTurn = 90f;
        private const float AmbientGreen = 0.95f;
        private const float AmbientBlue = 0.9f;
        private static readonly Vector3 KeyLightAngles = new Vector3(25f, 30f, 0f);
        private static readonly Vector3 FillLightAngles = new Vector3(-10f, -45f, 0f);

        /// <summary>
        /// The rig root is placed 1500 m below the world origin.
        /// </summary>
        internal static readonly Vector3 Park = new Vector3(0f, -1500f, 0f);

        private readonly int _layer;
        private readonly List<Light> _lights = new List<Light>();
        private readonly Action<string> _log;
        private readonly Func<string, GameObject> _makeModel;
        private readonly GameObject _pivot;
        private readonly string _rigName;
        private readonly ViewerSettings _settings;
        private Camera _camera;
        private float _halfWidth;
        private float _halfHeight;
        /// <summary>
        /// These start far in the past, so the first render and the first light report are logged
        /// at once.
        /// </summary>
        private float _lastLightLog = -100f;
        private float _lastLog = -100f;
        private float _radius;
        private GameObject _model;
        private string _modelId;
        private int _renders;
        private GameObject _root;
        private RenderTexture _texture;

        internal ModelViewerRig(Func<string, GameObject> makeModel, int layer,
            ViewerSettings settings, Color background, Action<string> log, string rigName = "Kydl_ViewerRig")
        {
            _makeModel = makeModel;
            _settings = settings ?? new ViewerSettings();
            _log = log;
            // An out-of-range layer is clamped and logged rather than rejected. For example, 40
            // becomes 31 and -3 becomes 0.
            _layer = Mathf.Clamp(layer, 0, MaxLayer);
            _rigName = string.IsNullOrEmpty(rigName) ? "Kydl_ViewerRig" : rigName;
            if (_layer != layer)
                Log("ModelViewerRig: layer " + layer + " is outside 0..31, using " + _layer);

            _root = new GameObject(_rigName);
            _root.transform.position = Park;

            _pivot = new GameObject("Pivot");
            _pivot.transform.SetParent(_root.transform, false);

            var camRoot = new GameObject("Camera");
            camRoot.transform.SetParent(_root.transform, false);
            _camera = camRoot.AddComponent<Camera>();
            // The camera is kept disabled, so it draws only when Render calls Camera.Render
            // itself. Its culling mask limits it to the rig layer.
            _camera.enabled = false;
            _camera.cullingMask = 1 << _layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = background;
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = NearClip;
            _camera.farClipPlane = FarClip;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;
            _camera.renderingPath = RenderingPath.Forward;

            // The lights are added in this order because SetIntensity relies on it: index 0 is the
            // key light and index 1 is the fill light.
            AddLight(camRoot.transform, "KeyLight", KeyLightAngles, _settings.KeyLight);
            AddLight(camRoot.transform, "FillLight", FillLightAngles, _settings.FillLight);

            Log("ModelViewerRig: made at " + V(Park) + ", layer " + _layer + ", fov " + FieldOfView
                + " deg, background " + background + ", " + _settings);
        }

        public Texture Texture { get { return _texture; } }

        public bool Show(string modelId)
        {
            if (_root == null) { Log("ModelViewerRig: Show(" + modelId + ") after Dispose - ignored"); return false; }
            // Any previous model is dropped first. So even a failed Show leaves no old model
            // visible, and _modelId records the last request.
            DropModel();
            _modelId = modelId;
            if (string.IsNullOrEmpty(modelId)) { Log("ModelViewerRig: no model to show"); return false; }

            GameObject made = MakeModel(modelId);
            if (made == null) { Log("ModelViewerRig: no model for '" + modelId + "' (model maker gave null)"); return false; }

            _model = made;
            // The pivot is reset so bounds are measured without any leftover rotation.
            _pivot.transform.localRotation = Quaternion.identity;
            _model.transform.SetParent(_pivot.transform, false);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;

            int renderers = Prepare(_model);
            // A model with no renderers stays attached, but Show reports false.
            if (renderers == 0)
            {
                Log("ModelViewerRig: model '" + modelId + "' has no renderers - nothing to see");
                return false;
            }

            Bounds raw = WorldBounds(_model);
            Vector3 s = raw.size;
            Quaternion flat = Quaternion.identity;
            string axis = "X";
            // Ties go to Y first, then Z. For a size of (1, 3, 2), Y is longest, and -90° about Z
            // turns local Y onto X. If Z is longest, 90° about Y does the same. If X is longest,
            // the model is left as it is.
            if (s.y >= s.x && s.y >= s.z) { flat = Quaternion.Euler(0f, 0f, -QuarterTurn); axis = "Y"; }
            else if (s.z >= s.x && s.z >= s.y) { flat = Quaternion.Euler(0f, QuarterTurn, 0f); axis = "Z"; }
            _model.transform.localRotation = flat;
            Bounds flat0 = WorldBounds(_model);
            // The model is moved so the centre of its renderer bounds lands on the pivot, which is
            // what the camera orbits and aims at.
            _model.transform.position -= (flat0.center - _pivot.transform.position);
            Bounds lying = WorldBounds(_model);
            _halfWidth = lying.extents.x;
            // The height is the larger of the Y and Z extents, because the orbit can look at the
            // model from above or from the side. The radius is the half-diagonal of the bounds.
            _halfHeight = Mathf.Max(lying.extents.y, lying.extents.z);
            _radius = lying.extents.magnitude;
            Log("ModelViewerRig: showing '" + modelId + "': " + renderers + " renderer(s), size " + V(raw.size)
                + " m, longest axis " + axis + " laid across, centre offset "
                + V(lying.center - _pivot.transform.position) + " m, half width " + F(_halfWidth)
                + " / height " + F(_halfHeight) + " / radius " + F(_radius) + " m");
            return true;
        }

        public bool Resize(int widthPx, int heightPx)
        {
            if (_root == null) { Log("ModelViewerRig: Resize after Dispose - ignored"); return false; }
            // Both sides are clamped to 16..4096 px, so a request of 3000x10 becomes 3000x16.
            // Asking again for the current size changes nothing.
            int w = Mathf.Clamp(widthPx, 16, 4096);
            int h = Mathf.Clamp(heightPx, 16, 4096);
            if (_texture != null && _texture.width == w && _texture.height == h) return true;
            if (_texture != null)
            {
                // The old texture is detached from the camera before it is released and destroyed.
                _camera.targetTexture = null;
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = new RenderTexture(w, h, DepthBits, RenderTextureFormat.ARGB32)
            {
                name = _rigName + "_Texture",
                antiAliasing = MsaaSamples
            };
            _texture.Create();
            _camera.targetTexture = _texture;
            Log("ModelViewerRig: texture " + w + "x" + h + " px (asked " + widthPx + "x" + heightPx + ")");
            return true;
        }

        public bool Render(float yawDeg, float pitchDeg, float zoom,
            float panX, float panY, float panZ)
        {
            if (_root == null || _texture == null)
            {
                Log("ModelViewerRig: Render skipped (" + (_root == null ? "disposed" : "no texture yet") + ")");
                return false;
            }

            float aspect = (float)_texture.width / _texture.height;
            float fit = ViewerMath.FitDistance(_halfWidth, _halfHeight, _radius, FieldOfView, aspect, _settings.Margin);
            // Zoom divides the fit distance, so zoom 2 halves it. A zoom at or below 0.01 is held
            // at 0.01, which gives 100 times the fit distance.
            float distance = fit / Mathf.Max(NearClipMin, zoom);
            // This is the height the view covers at the fit distance: about 0.536 × fit for a 30°
            // field of view. Pan is measured in these view heights, so it scales with the model's
            // size and not with the zoom.
            float viewHeight = 2f * fit * Mathf.Tan(0.5f * FieldOfView * Mathf.Deg2Rad);
            Vector3 off = new Vector3(panX, panY, panZ) * viewHeight;
            float ox, oy, oz;
            ViewerMath.Orbit(yawDeg, pitchDeg, distance, out ox, out oy, out oz);
            Vector3 aim = _pivot.transform.position + off;
            _camera.transform.position = aim + new Vector3(ox, oy, oz);
            _camera.transform.LookAt(aim, Vector3.up);
            // The near plane is moved close to the model's nearest possible point and clamped to
            // 0.01..0.5 m. For example, distance 3, no pan and radius 1 give 1.8, which is clamped
            // to 0.5.
            _camera.nearClipPlane = Mathf.Clamp(distance - off.magnitude - _radius * NearClipRadii, NearClipMin, NearClipMax);
            RenderLit();
            _renders++;

            float t = Time.realtimeSinceStartup;
            if (t - _lastLog >= LogEverySeconds)
            {
                _lastLog = t;
                Log("ModelViewerRig: render #" + _renders + " of " + (_modelId ?? "nothing")
                    + ": yaw " + F(yawDeg) + " / pitch " + F(pitchDeg) + " deg, zoom x" + F(zoom)
                    + ", fit " + F(fit) + " m, distance " + F(distance) + " m, aspect " + F(aspect)
                    + ", pan " + V(off) + " m (" + V(new Vector3(panX, panY, panZ)) + " view heights of " + F(viewHeight) + " m)"
                    + ", near " + F(_camera.nearClipPlane) + " m"
                    + ", model " + (_model != null ? "shown" : "none"));
            }
            return true;
        }

        public void Dispose()
        {
            if (_root == null) return;
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            UnityEngine.Object.Destroy(_root);
            _root = null;
            _model = null;
            _camera = null;
            Log("ModelViewerRig: disposed after " + _renders + " render(s)");
        }

        private void DropModel()
        {
            if (_model == null) return;
            // The model is deactivated at once because Destroy only takes effect at the end of the
            // frame.
            _model.SetActive(false);
            UnityEngine.Object.Destroy(_model);
            _model = null;
        }

        private GameObject MakeModel(string modelId)
        {
            GameObject made = null;
            Log("ModelViewerRig: making the model '" + modelId + "'");
            // A missing maker or an exception from the maker both give null, which Show reports as
            // "no model".
            try { made = _makeModel != null ? _makeModel(modelId) : null; }
            catch (Exception e) { Log("ModelViewerRig: making the model '" + modelId + "' failed: " + e.GetType().Name + ": " + e.Message); }
            return made;
        }

        private void AddLight(Transform parent, string name, Vector3 euler, float intensity)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localRotation = Quaternion.Euler(euler);
            Light l = g.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            // The blue part of the light colour reuses the AmbientBlue constant.
            l.color = new Color(1f, .96f, AmbientBlue);
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << _layer;
            l.renderMode = LightRenderMode.ForcePixel;
            // Lights start switched off. RenderLit turns them on only for the rig's own render,
            // and their culling mask is the rig layer.
            l.enabled = false;
            _lights.Add(l);
        }

        private int Prepare(GameObject model)
        {
            int renderers = 0;
            int colliders = 0;
            // Every child, including inactive ones, is moved onto the rig layer so the rig camera
            // can see it.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = _layer;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                // updateWhenOffscreen makes a skinned mesh recompute its bounds every frame.
                // WorldBounds then gets a current box.
                if (sk != null) sk.updateWhenOffscreen = true;
                renderers++;
            }
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are switched off so the shown copy takes no part in physics.
                c.enabled = false;
                colliders++;
            }
            Log("ModelViewerRig: prepared model '" + model.name + "': " + renderers + " renderer(s) on layer " + _layer
                + ", " + colliders + " collider(s) off");
            return renderers;
        }

        private static Bounds WorldBounds(GameObject go)
        {
            // Renderers on inactive children are left out: their bounds are empty at the world origin.
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(false);
            // A model with no active renderers gets a zero-size box at its own position.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            // Starting from the first renderer's bounds, rather than a default Bounds, keeps the
            // world origin out of the combined box.
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        private void RenderLit()
        {
            // The global ambient and fog settings are saved here and restored in finally, even if
            // the render throws. The rig's flat, warm ambient and fog-free view then apply to this
            // render only.
            AmbientMode mode = RenderSettings.ambientMode;
            Color ambient = RenderSettings.ambientLight;
            float ambientIntensity = RenderSettings.ambientIntensity;
            bool fog = RenderSettings.fog;
            try
            {
                // Intensities are set again from the settings on every render, so changes to the
                // settings show up on the next frame.
                SetIntensity(0, _settings.KeyLight);
                SetIntensity(1, _settings.FillLight);
                SwitchLights(true);
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(_settings.Ambient, _settings.Ambient * AmbientGreen, _settings.Ambient * AmbientBlue);
                RenderSettings.ambientIntensity = 1f;
                RenderSettings.fog = false;
                _camera.Render();
            }
            finally
            {
                // The count of lights still on after switching them off is logged next to the
                // expected value of 0.
                int leaked = SwitchLights(false);
                float t = Time.realtimeSinceStartup;
                if (t - _lastLightLog >= LightLogEverySeconds)
                {
                    _lastLightLog = t;
                    Log("ModelViewerRig: lights " + _lights.Count + " switched on for this render only, "
                        + leaked + " still on after it (expect 0); ambient put back to " + mode + " / " + ambient
                        + " x" + ambientIntensity + ", fog " + fog);
                }
                RenderSettings.ambientMode = mode;
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientIntensity = ambientIntensity;
                RenderSettings.fog = fog;
            }
        }

        private void SetIntensity(int index, float intensity)
        {
            if (index < _lights.Count && _lights[index] != null) _lights[index].intensity = intensity;
        }

        /// <summary>
        /// Null entries are skipped. The return value counts the lights that report enabled after
        /// the change.
        /// </summary>
        private int SwitchLights(bool on)
        {
            int left = 0;
            foreach (Light l in _lights)
                if (l != null) { l.enabled = on; if (l.enabled) left++; }
            return left;
        }

        private static string F(float v)
        {
            // Uses the invariant culture with up to three decimals, so 1.23456 becomes "1.235"
            // whatever the system locale.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
        private static string V(Vector3 v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }
        /// <summary>
        /// Logging is optional: with no log callback, messages are dropped.
        /// </summary>
        private void Log(string s) { if (_log != null) _log(s); }
    }
}
