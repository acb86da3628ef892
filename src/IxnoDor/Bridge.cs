/*
 * Mirrors a Unity-style scene into Godot nodes. Track and Attach register renderers, lights,
 * cameras, particle systems and animated models, and Sync, run once per frame, walks each list: it
 * creates or updates the matching Godot node and frees the node once its source object is gone.
 * Changes are detected by comparing the source's _version counters with the ones cached in each
 * item, so an unchanged transform, mesh or material costs one comparison. Sync also drives the
 * shared Environment (background, ambient, fog, dream effects) and, when PictureQuality.Flat is
 * set, a top-down 2D map on a canvas layer in place of 3D drawing. Init must run first, because
 * every other step adds nodes under the world it creates.
 */
using System;
using System.Collections.Generic;
using SysMath = System.Math;
using UnityEngine;

namespace IxnoDor {

public static class Bridge {
    static readonly List<MeshItem> _meshes = new();
    static readonly List<LightItem> _lights = new();
    static readonly List<CamItem> _cams = new();
    static readonly List<PsItem> _ps = new();
    /// <summary>
    /// Renderers wait here until the next Sync turns them into MeshItems, so a renderer tracked
    /// mid-frame gets its Godot node at the following Sync.
    /// </summary>
    static readonly List<Renderer> _pendingRenderers = new();
    static readonly List<CharItem> _chars = new();

    /// <summary>
    /// Parent of every tracked light, camera, mesh, particle and character node; Clear frees those
    /// children and leaves this node in place.
    /// </summary>
    static Godot.Node3D _world;
    static Godot.WorldEnvironment _envNode;
    static Godot.Environment _env;
    /// <summary>
    /// Made current whenever no suitable Unity camera is found.
    /// </summary>
    static Godot.Camera3D _fallbackCam;
    static Godot.Node _root;
    /// <summary>
    /// A nullable bool never equals true or false while unset, so the first ApplyPictureScale call
    /// always writes the viewport.
    /// </summary>
    static bool? _lowScaled;   // the drawing size last set

    // How dreamy the scene is, going from 0 (crisp) to 1 (a dream): glow, a softer
    // picture and, further in, a focus pull. Only touched when the number changes.
    static float _dreamNow;
    /// <summary>
    /// Built lazily the first time the focus pull is needed, then reused and only its distances are
    /// rewritten.
    /// </summary>
    static Godot.CameraAttributesPractical _dreamFocus;
    /// <summary>
    /// Created the first time fog is shown and kept for later frames.
    /// </summary>
    static Godot.ProceduralSkyMaterial _fogSky;

    /// <summary>
    /// Must be called once, with the scene root, before any Track, Attach or Sync call. Fog sky
    /// influence starts at 0; Sync raises it when fog is shown.
    /// </summary>
    internal static void Init(Godot.Node root) {
        _root = root;
        _world = new Godot.Node3D { Name = "World" };
        root.AddChild(_world);

        _env = new Godot.Environment {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Godot.Color(0.035f, 0.02f, 0.028f, 1f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            TonemapMode = Godot.Environment.ToneMapper.Linear,
            FogSkyAffect = 0f,
            FogSunScatter = 0f,
            FogAerialPerspective = 0f,
        };
        _envNode = new Godot.WorldEnvironment { Environment = _env };
        root.AddChild(_envNode);

        _fallbackCam = new Godot.Camera3D { Name = "FallbackCamera" };
        root.AddChild(_fallbackCam);
    }

    // If the drawing is made at 60% of the screen Godot pulls it back up at the end. Only
    // when the number changes, because pulling a screenful back up is not free.
    static void ApplyPictureScale() {
        // Low draws with FSR at 0.6 scale, otherwise bilinear at full scale.
        bool low = PictureQuality.Low;
        if (_lowScaled == low) return;
        var vp = _world?.GetViewport();
        // With no viewport yet, _lowScaled stays unchanged, so the next frame tries again.
        if (vp == null) return;
        vp.Scaling3DMode = low ? Godot.Viewport.Scaling3DModeEnum.Fsr : Godot.Viewport.Scaling3DModeEnum.Bilinear;
        vp.Scaling3DScale = low ? 0.6f : 1f;
        _lowScaled = low;
        Debug.Log($"[PICTURE] drawing at {(low ? 60f : 100f):0}% of the screen");
    }

    /// <summary>
    /// Maps the clamped dream value onto glow, colour adjustment and, for stronger values, depth of
    /// field. Example with dream 0.5: glow intensity 1.25, bloom 0.19, saturation 0.775, contrast
    /// 0.9, brightness 1.05.
    /// </summary>
    static void ApplyDream() {
        float dream = SysMath.Clamp(RenderSettings.dream, 0f, 1f);
        // An exact comparison: any change, however small, re-applies everything below.
        if (dream == _dreamNow) return;
        _dreamNow = dream;

        // Below 0.001 counts as off, though _dreamNow still records the value so the next small
        // change is seen.
        bool any = dream > 0.001f;
        _env.GlowEnabled = any;
        _env.AdjustmentEnabled = any;
        if (!any) { _envNode.CameraAttributes = null; return; }

        _env.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Screen;
        _env.GlowHdrThreshold = 0.55f;
        _env.GlowIntensity = 0.5f + 1.5f * dream;
        _env.GlowBloom = 0.04f + 0.3f * dream;
        _env.AdjustmentSaturation = 1f - 0.45f * dream;
        _env.AdjustmentContrast = 1f - 0.2f * dream;
        _env.AdjustmentBrightness = 1f + 0.1f * dream;

        // Squaring makes the focus pull arrive later than the glow. Dream 0.15 gives 0.0225, under
        // 0.03, so there is no blur; the blur starts near dream 0.173.
        float amount = dream * dream;
        if (amount < 0.03f) { _envNode.CameraAttributes = null; return; }
        if (_dreamFocus == null) {
            _dreamFocus = new Godot.CameraAttributesPractical {
                DofBlurFarEnabled = true, DofBlurNearEnabled = true,
                DofBlurFarTransition = 30f, DofBlurNearTransition = 6f,
            };
        }
        // For dream 0.5 (amount 0.25): far blur starts at 12 + 0.75 × 300 = 237, near blur ends at
        // 3.5 and blur amount is 0.07. At dream 1 the far blur begins at 12.
        _dreamFocus.DofBlurFarDistance = 12f + (1f - amount) * 300f;
        _dreamFocus.DofBlurNearDistance = 14f * amount;
        _dreamFocus.DofBlurAmount = 0.28f * amount;
        _envNode.CameraAttributes = _dreamFocus;
    }

    // ---------------- conversions ----------------
    // Unity is left-handed and Godot right-handed: negate Z.
    internal static Godot.Transform3D ToGodot(UnityEngine.Matrix4x4 m) =>
        new(new Godot.Basis(new Godot.Vector3(m.m00, m.m10, -m.m20), new Godot.Vector3(m.m01, m.m11, -m.m21), new Godot.Vector3(-m.m02, -m.m12, m.m22)),
            new Godot.Vector3(m.m03, m.m13, -m.m23));

    internal static Godot.Vector3 ToGodot(UnityEngine.Vector3 v) => new(v.x, v.y, -v.z);

    /// <summary>
    /// Components are copied as they stand, with no colour-space conversion.
    /// </summary>
    internal static Godot.Color ToGodot(this UnityEngine.Color c) => new(c.r, c.g, c.b, c.a);

    // ---------------- tracking ----------------
    internal static void Track(Renderer r) {
        if (r is UnityEngine.ParticleSystemRenderer) return;   // drawn by its particle system
        _pendingRenderers.Add(r);
    }

    /// <summary>
    /// The Godot node class is chosen from the light type at tracking time; Sync replaces the node
    /// if the Unity type changes later.
    /// </summary>
    internal static void Track(UnityEngine.Light l) {
        Godot.Light3D n = l.type switch { UnityEngine.LightType.Directional => new Godot.DirectionalLight3D(), UnityEngine.LightType.Spot => new Godot.SpotLight3D(), _ => new Godot.OmniLight3D() };
        _world.AddChild(n);
        _lights.Add(new LightItem { L = l, Node = n, Type = l.type });
    }

    /// <summary>
    /// The node starts as a child of _world; SyncInset may later move it into a SubViewport.
    /// </summary>
    internal static void Track(UnityEngine.Camera c) {
        var n = new Godot.Camera3D();
        _world.AddChild(n);
        _cams.Add(new CamItem { C = c, Node = n });
    }

    /// <summary>
    /// Starts not emitting; SyncParticles sets emission once the system's data version is first
    /// applied.
    /// </summary>
    internal static void Track(UnityEngine.ParticleSystem p) {
        var n = new Godot.CpuParticles3D { Emitting = false, OneShot = false };
        _world.AddChild(n);
        _ps.Add(new PsItem { P = p, Node = n });
    }

    // ---------------- characters ----------------
    // A character's model stays as it is and only its pose crosses each frame: one
    // Node3D wraps it, with the flip applied once at the wrapper.

    internal static void Attach(UnityEngine.AnimatedModel m) {
        // The wrapper carries the Unity transform each frame, so the model's own nodes never need
        // converting.
        var wrap = new Godot.Node3D { Name = "Char_" + m.gameObject.name };
        _world.AddChild(wrap);
        // The model's own yaw offset, inside the wrapper.
        var spin = new Godot.Node3D { RotationDegrees = new Godot.Vector3(0f, m.YawOffset, 0f) };
        wrap.AddChild(spin);
        // The model's root node is moved into the Godot tree here, under the yaw offset.
        spin.AddChild(m.Root);
        _chars.Add(new CharItem { M = m, Wrap = wrap });
    }

    /// <summary>
    /// Returns how many characters were dropped. Forget is called only on models that still exist,
    /// while every wrapper is queued for freeing.
    /// </summary>
    internal static int FreeChars() {
        int freed = _chars.Count;
        foreach (var c in _chars) {
            if (!UnityEngine.Object.IsNull(c.M)) c.M.Forget();
            c.Wrap.QueueFree();
        }
        _chars.Clear();
        return freed;
    }

    // One model gave up, so Godot throws away its wrapper too. Leaving it in _chars
    // would have the next pass drive a model which is no longer there.
    internal static void Detach(UnityEngine.AnimatedModel m) {
        // Backward so RemoveAt does not skip the next entry. Every entry for the model is removed,
        // and only its wrapper is freed here.
        for (int i = _chars.Count - 1; i >= 0; i--) {
            if (_chars[i].M != m) continue;
            _chars[i].Wrap.QueueFree();
            _chars.RemoveAt(i);
        }
    }

    /// <summary>
    /// Places, culls and ticks every attached character. The cull distance gets 4 m of slack: if
    /// Cap returns 60, far is 64 and the squared test compares against 4096. A cull of 0 or less
    /// turns culling off.
    /// </summary>
    static void SyncChars() {
        float cull = PictureQuality.Cap(RenderSettings.drawDistance);
        float far = cull > 0f ? cull + 4f : 0f;
        // No camera yet: cull nothing this frame rather than hide everything.
        var cam = far > 0f ? _world.GetViewport()?.GetCamera3D() : null;
        // Only read when cam is non-null.
        var eye = cam != null ? cam.GlobalPosition : Godot.Vector3.Zero;
        for (int i = _chars.Count - 1; i >= 0; i--) {
            var c = _chars[i];
            // The model is gone, so its wrapper goes too.
            if (UnityEngine.Object.IsNull(c.M)) { c.Wrap.QueueFree(); _chars.RemoveAt(i); continue; }
            bool live = c.M.enabled && c.M.gameObject.activeInHierarchy;
            var t = c.M.transform;
            // A hidden character keeps the last pose it had while live.
            if (live && t._version != c.TV) {
                c.Wrap.Transform = ToGodot(t.localToWorldMatrix);
                c.TV = t._version;
            }
            // Past the cull there is nothing to gain and work to lose. Distance to the
            // root, not any one bone, so the whole person goes at once. Animation is
            // switched off with the shapes.
            bool near = cam == null || c.Wrap.Transform.Origin.DistanceSquaredTo(eye) < far * far;
            // The wrapper's origin is used, which is the converted Unity position.
            bool vis = live && near;
            if (vis != c.Vis) {
                c.Wrap.Visible = vis; c.Vis = vis;
                // The animation player runs only while the character is drawn.
                if (c.M.Player != null) c.M.Player.Active = vis;
            }
            // Tick runs for every live character, whether near or culled.
            if (live) c.M.Tick();
        }
    }

    /// <summary>
    /// Called once per frame. Order: characters, the flat map (timed into FlatTicks), new
    /// renderers, meshes, lights, cameras and inset views, the choice of view camera, dream,
    /// background, fog sky, ambient, fog, and then particles last.
    /// </summary>
    public static void Sync() {
        SyncChars();
        long flatStart = System.Diagnostics.Stopwatch.GetTimestamp();
        SyncFlat();
        FlatTicks += System.Diagnostics.Stopwatch.GetTimestamp() - flatStart;
        FlatFrames++;
        // Each pending renderer gets a node with whatever mesh its filter has now. Vis starts true
        // to match a new node's visibility.
        foreach (var it in _pendingRenderers) {
            if (UnityEngine.Object.IsNull(it)) continue;
            var mf = it.GetComponent<UnityEngine.MeshFilter>();
            var n = new Godot.MeshInstance3D { Mesh = MeshFor(mf?.mesh) };
            _world.AddChild(n);
            _meshes.Add(new MeshItem { R = it, Node = n, Vis = true });
        }
        // Cleared after the loop, so renderers tracked during this Sync wait for the next one.
        _pendingRenderers.Clear();
        // Runs backward so destroyed renderers can be removed in place. New items have MeshRef
        // null, so their mesh and material are set again below in this same Sync, which records
        // their versions.
        for (int i = _meshes.Count - 1; i >= 0; i--) {
            var it = _meshes[i];
            if (UnityEngine.Object.IsNull(it.R)) { it.Node.QueueFree(); _meshes.RemoveAt(i); continue; }
            bool vis = it.R.enabled && it.R.gameObject.activeInHierarchy;
            if (vis != it.Vis) { it.Node.Visible = vis; it.Vis = vis; }
            if (!vis) continue;    // hidden: not even mesh/material lookups matter
            var xf = it.R.transform;
            // TV starts at -1, so the first pass always copies. Moved stamps the time of the
            // change, which the flat map uses to tell moving shapes from still ones.
            if (xf._version != it.TV) {
                it.Node.Transform = ToGodot(xf.localToWorldMatrix);
                it.TV = xf._version;
                it.Moved = UnityEngine.Time.unscaledTime;
            }
            // The MeshFilter is looked up once and only fetched again after it has been destroyed.
            if (it.MF == null || UnityEngine.Object.IsNull(it.MF)) it.MF = it.R.GetComponent<UnityEngine.MeshFilter>();
            var m = it.MF?.mesh;
            // A version of -1 stands for no mesh, so a swap between null and a mesh is also
            // caught.
            if (m != it.MeshRef || (m != null && m._version != it.MeshV)) {
                it.Node.Mesh = MeshFor(m);
                it.MeshRef = m;
                it.MeshV = m != null ? m._version : -1;
            }
            // Compared by reference and version, like the mesh, so MaterialFor runs only when the
            // material changes.
            var mat = it.R._shared;
            if (mat != it.Mat || (mat != null && mat._version != it.MatV)) {
                it.Node.MaterialOverride = MaterialFor(mat);
                it.Mat = mat;
                it.MatV = mat != null ? mat._version : -1;
            }
            // Low picture quality casts no shadows.
            var shadow = it.R.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off || PictureQuality.Low
                ? Godot.GeometryInstance3D.ShadowCastingSetting.Off
                : Godot.GeometryInstance3D.ShadowCastingSetting.On;
            // Written only on change.
            if (it.Node.CastShadow != shadow) it.Node.CastShadow = shadow;
            // An object's own nonzero range wins over the scene's; then Low's cut of it.
            float dd = PictureQuality.Cap(it.R.drawDistance != 0f ? it.R.drawDistance : RenderSettings.drawDistance);
            // DD starts at -2, so the first pass always writes. A range of 0 or less becomes 0,
            // which in Godot leaves the range end off.
            if (dd != it.DD) { it.Node.VisibilityRangeEnd = dd > 0 ? dd : 0f; it.DD = dd; }
        }
        for (int i = _lights.Count - 1; i >= 0; i--) {
            var it = _lights[i];
            if (UnityEngine.Object.IsNull(it.L)) { it.Node.QueueFree(); _lights.RemoveAt(i); continue; }
            // A light whose type changed gets a new node of the right class. TV -1 forces its
            // transform to be copied below.
            if (it.L.type != it.Type) {
                it.Node.QueueFree();
                it.Node = it.L.type switch { UnityEngine.LightType.Directional => new Godot.DirectionalLight3D(), UnityEngine.LightType.Spot => new Godot.SpotLight3D(), _ => new Godot.OmniLight3D() };
                _world.AddChild(it.Node); it.Type = it.L.type; it.TV = -1;
            }
            bool vis = it.L.enabled && it.L.gameObject.activeInHierarchy && it.L.intensity > 0f;
            // Visibility is written every frame. Lights with zero intensity are hidden instead of
            // being drawn dark.
            it.Node.Visible = vis; if (!vis) continue;
            var xf = it.L.transform;
            // Orthonormalizing removes scale and shear from the basis, so a scaled Unity transform
            // leaves only the placement and direction of the light node.
            if (xf._version != it.TV) { it.Node.Transform = Orthonormal(ToGodot(xf.localToWorldMatrix)); it.TV = xf._version; }
            it.Node.LightColor = ToGodot(it.L.color);
            it.Node.LightEnergy = it.L.intensity;
            it.Node.ShadowEnabled = it.L.shadows != UnityEngine.LightShadows.None && !PictureQuality.Low;
            if (it.Node is Godot.OmniLight3D o) {
                o.OmniRange = it.L.range;
                o.OmniAttenuation = 1f;   // inverse-square ~ Unity's physical falloff
            } else if (it.Node is Godot.SpotLight3D s) {
                s.SpotRange = it.L.range;
                // Unity's spotAngle is the full cone, Godot's the half
                s.SpotAngle = Godot.Mathf.Clamp(it.L.spotAngle * 0.5f, 0.1f, 89f);
            }
        }
        // The camera the player looks through. An inset camera moves with the rest,
        // but it is never the view and never the fallback.
        UnityEngine.Camera? cam = UnityEngine.Camera.main;
        for (int i = _cams.Count - 1; i >= 0; i--) {
            var it = _cams[i];
            // The inset layer holds the SubViewport, frame and texture, so freeing it also frees
            // those.
            if (UnityEngine.Object.IsNull(it.C)) { it.Node.QueueFree(); it.Layer?.QueueFree(); _cams.RemoveAt(i); continue; }
            if (cam == null && it.C.enabled && it.C.gameObject.activeInHierarchy && it.C.inset.width <= 0f) cam = it.C;
            var xf = it.C.transform;
            if (xf._version != it.TV) { it.Node.Transform = Orthonormal(ToGodot(xf.localToWorldMatrix)); it.TV = xf._version; }
            it.Node.Fov = it.C.fieldOfView;
            // The near plane is kept at 0.01 or more.
            it.Node.Near = SysMath.Max(0.01f, it.C.nearClipPlane);
            // Low cuts the distance.
            it.Node.Far = PictureQuality.Low ? SysMath.Min(it.C.farClipPlane, 150f) : it.C.farClipPlane;
            // Every tracked camera updates its inset, whether or not it is the view.
            SyncInset(it);
        }
        var camNode = _fallbackCam;
        // Camera.main itself may be an inset camera.
        if (cam != null && cam.inset.width > 0f) cam = null;   // see above: never the fallback
        // A camera that was never tracked has no node, so the fallback stays current.
        foreach (var it in _cams) if (it.C == cam) camNode = it.Node;
        // MakeCurrent runs only when the chosen node is not already current.
        if (!camNode.Current) camNode.MakeCurrent();

        ApplyDream();

        // With no camera, the background colour keeps its last value.
        if (cam != null && cam.clearFlags == UnityEngine.CameraClearFlags.Color)
            _env.BackgroundColor = ToGodot(cam.backgroundColor);
        else if (cam != null)
            _env.BackgroundColor = new Godot.Color(0.19f, 0.3f, 0.47f, 1f);   // skybox mid-tone, linear

        // With fog on and a draw distance, the background is a sky in the fog's colour.
        bool fog = RenderSettings.fog && PictureQuality.Cap(RenderSettings.drawDistance) > 0f;
        ApplyPictureScale();
        if (fog) {
            // Fog colour in the sky too: a horizon keeps the scene's colour.
            var fcLin = ToGodot(RenderSettings.fogColor);
            // The sun disc is switched off and the curves are flat, so the whole dome reads as one
            // fog colour.
            _fogSky ??= new Godot.ProceduralSkyMaterial { SunAngleMax = 0f, GroundCurve = 1f, SkyCurve = 1f, EnergyMultiplier = 1f };
            // All four colours are set together, so checking the top colour is enough to spot a
            // change.
            if (_fogSky.SkyTopColor != fcLin) {
                _fogSky.SkyTopColor = fcLin;
                _fogSky.SkyHorizonColor = fcLin;
                _fogSky.GroundBottomColor = fcLin;
                _fogSky.GroundHorizonColor = fcLin;
            }
            // The Sky is created once and kept after fog turns off; the background mode below
            // decides whether it is used.
            if (_env.Sky == null) _env.Sky = new Godot.Sky { SkyMaterial = _fogSky, RadianceSize = Godot.Sky.RadianceSizeEnum.Size32 };
        }
        // Switching the background mode each frame would rebuild it
        var bg = fog ? Godot.Environment.BGMode.Sky : Godot.Environment.BGMode.Color;
        if (_env.BackgroundMode != bg) _env.BackgroundMode = bg;
        // Fog tints the sky only while the fog sky is the background.
        float affect = fog ? 1f : 0f;
        if (_env.FogSkyAffect != affect) _env.FogSkyAffect = affect;
        // Ambient: the flat colour, or the sky colour at the scene's intensity.
        var amb = RenderSettings.ambientMode == UnityEngine.Rendering.AmbientMode.Flat ? RenderSettings.ambientLight : RenderSettings.ambientSkyColor;
        _env.AmbientLightColor = ToGodot(amb);
        // Flat ambient uses full energy. Sky ambient uses the scene's intensity, at least 0.01.
        _env.AmbientLightEnergy = RenderSettings.ambientMode == UnityEngine.Rendering.AmbientMode.Flat ? 1f : SysMath.Max(0.01f, RenderSettings.ambientIntensity);

        // While fog is off, the settings below are left as they were and only the enable flag
        // changes.
        _env.FogEnabled = RenderSettings.fog;
        if (RenderSettings.fog) {
            _env.FogLightColor = ToGodot(RenderSettings.fogColor);
            _env.FogLightEnergy = 1f;
            switch (RenderSettings.fogMode) {
                case UnityEngine.FogMode.Linear:
                    // Unity's start and end as Godot's depth begin and end.
                    _env.FogMode = Godot.Environment.FogModeEnum.Depth;
                    _env.FogDepthBegin = RenderSettings.fogStartDistance;
                    _env.FogDepthEnd = RenderSettings.fogEndDistance;
                    // Curve 1 and density 1 give a straight ramp from full clear at the start
                    // distance to full fog at the end.
                    _env.FogDepthCurve = 1f;
                    _env.FogDensity = 1f;
                    break;
                case UnityEngine.FogMode.Exponential:
                    _env.FogMode = Godot.Environment.FogModeEnum.Exponential;
                    _env.FogDensity = RenderSettings.fogDensity;
                    break;
                default: // ExponentialSquared
                    _env.FogMode = Godot.Environment.FogModeEnum.Exponential;
                    _env.FogDensity = RenderSettings.fogDensity * 0.8326f;   // SQRT(ln2)
                    break;
            }
        }

        SyncParticles();
    }

    /// <summary>
    /// Rebuilds a transform with an orthonormal basis and the same origin; used for lights and
    /// cameras.
    /// </summary>
    static Godot.Transform3D Orthonormal(Godot.Transform3D t) => new(t.Basis.Orthonormalized(), t.Origin);

    // A mesh with a model of its own draws that; one still loading draws nothing; one
    // built in code is built here, cached by its version; a primitive shares one Godot
    // mesh per kind.
    static readonly Dictionary<UnityEngine.PrimitiveType, Godot.Mesh> _primMeshes = new();
    /// <summary>
    /// Keyed weakly on the Unity mesh, so an entry lives only as long as its mesh. Each entry pairs
    /// the mesh version it was built from with the Godot mesh.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UnityEngine.Mesh, Tuple<int, Godot.Mesh>> _custom = new();
    /// <summary>
    /// Checked in order: a ready model, a model still loading (returns null, so nothing is drawn),
    /// a mesh built in code, and finally a primitive. A null mesh, for example a renderer with no
    /// MeshFilter, is drawn as the shared cube.
    /// </summary>
    static Godot.Mesh MeshFor(UnityEngine.Mesh m) {
        if (m?.Model != null) return m.Model;
        if (m != null && m.Reload != null) return null;
        if (m != null && m.Primitive == null) {
            // A cached build is reused only if it was made from the current version; otherwise the
            // mesh is rebuilt and the entry replaced.
            if (_custom.TryGetValue(m, out var hit) && hit.Item1 == m._version) return hit.Item2;
            var built = BuildCustom(m);
            _custom.AddOrUpdate(m, Tuple.Create(m._version, built));
            return built;
        }
        var kind = m?.Primitive ?? UnityEngine.PrimitiveType.Cube;
        if (_primMeshes.TryGetValue(kind, out var shared)) return shared;
        // Sizes follow Unity's built-in primitives: unit cube and sphere, capsule and cylinder 2
        // tall with radius 0.5, plane 10 × 10, quad 1 × 1.
        shared = kind switch {
            UnityEngine.PrimitiveType.Sphere => new Godot.SphereMesh { Radius = 0.5f, Height = 1f },
            UnityEngine.PrimitiveType.Capsule => new Godot.CapsuleMesh { Radius = 0.5f, Height = 2f },
            UnityEngine.PrimitiveType.Cylinder => new Godot.CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 2f },
            UnityEngine.PrimitiveType.Plane => new Godot.PlaneMesh { Size = new Godot.Vector2(10f, 10f) },
            UnityEngine.PrimitiveType.Quad => new Godot.QuadMesh { Size = new Godot.Vector2(1f, 1f) },
            _ => new Godot.BoxMesh { Size = Godot.Vector3.One },
        };
        _primMeshes[kind] = shared;
        return shared;
    }

    // Vertices, triangles and vertex colours as given; the winding turned into Godot's
    // and the normals worked out again.
    static Godot.Mesh BuildCustom(UnityEngine.Mesh m) {
        // Builds a triangle list with every corner added separately, so no vertex is shared
        // through an index buffer.
        var st = new Godot.SurfaceTool();
        st.Begin(Godot.Mesh.PrimitiveType.Triangles);
        var verts = m.vertices; var tris = m.triangles;
        // Colours are used only when there is exactly one per vertex; otherwise none are set.
        var cols = m.colors != null && m.colors.Length == verts.Length ? m.colors : null;
        // A trailing incomplete triangle is ignored: with 7 indices the loop runs for t = 0 and t
        // = 3 only.
        for (int t = 0; t + 2 < tris.Length; t += 3) {
            // 0,2,1: the flip of the world mirrors what is seen, inverting the winding.
            foreach (int v in new[] { tris[t], tris[t + 2], tris[t + 1] }) {
                if (v < 0 || v >= verts.Length) continue;
                // SurfaceTool applies a set colour to the next vertex added, so it must come
                // before AddVertex.
                if (cols != null) st.SetColor(ToGodot(cols[v]));
                st.AddVertex(ToGodot(verts[v]));
            }
        }
        st.GenerateNormals();
        return st.Commit();
    }

    // Plain opaque materials are shared, matched on colour, emission, transparency,
    // texture, tiling, triplanar projection and normal map.
    static readonly Dictionary<(UnityEngine.Color, UnityEngine.Color, bool, UnityEngine.Texture, UnityEngine.Vector2, bool, UnityEngine.Texture), Godot.StandardMaterial3D> _litShared = new();

    /// <summary>
    /// Returns a Godot material for any renderer material. Distant materials share one instance.
    /// Other non-lit kinds get a new particle material on every call. Lit materials with
    /// transparency or emission are built fresh, and the rest come from _litShared. Sync calls this
    /// only when a renderer's material or its version changes.
    /// </summary>
    static Godot.StandardMaterial3D MaterialFor(UnityEngine.Material m) {
        if (m == null) m = UnityEngine.Material.DefaultLit;   // a renderer with none gets the shader default
        if (m.Kind == UnityEngine.Material.DrawKind.Distant) return DistantMaterial();
        if (m.Kind != UnityEngine.Material.DrawKind.Lit) return ParticleMaterial(m);
        var c = m.color;
        // Transparent only when the mode is 2 or more, or an alpha keyword is on, and the colour's
        // alpha is also below 0.999.
        bool alpha = (m.Mode >= 2f || m.IsKeywordEnabled("_ALPHABLEND_ON") || m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON")) && c.a < 0.999f;
        var em = m.Emission;
        if (alpha || em.r + em.g + em.b > 0.0001f) return BuildLit(m);   // unshared
        var key = (c, em, alpha, m.mainTexture, m.mainTextureScale, m.IsKeywordEnabled("_TRIPLANAR"), m.GetTexture("_BumpMap"));
        // The assignment expression stores the new material and returns it in one step.
        return _litShared.TryGetValue(key, out var mat) ? mat : _litShared[key] = BuildLit(m);
    }

    /// <summary>
    /// Builds one StandardMaterial3D from the Unity material's colour, transparency, emission, main
    /// texture, tiling and bump map. Roughness is 0.5, or 0.92 for triplanar.
    /// </summary>
    static Godot.StandardMaterial3D BuildLit(UnityEngine.Material m) {
        var c = m.color;
        var mat = new Godot.StandardMaterial3D { AlbedoColor = ToGodot(c), Roughness = 0.5f, Metallic = 0f };
        if ((m.Mode >= 2f || m.IsKeywordEnabled("_ALPHABLEND_ON") || m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON")) && c.a < 0.999f)
            mat.Transparency = Godot.BaseMaterial3D.TransparencyEnum.Alpha;
        var em = m.Emission;
        if (em.r + em.g + em.b > 0.0001f) {
            mat.EmissionEnabled = true; mat.Emission = new Godot.Color(em.r, em.g, em.b, 1f); mat.EmissionEnergyMultiplier = 1f;
        }
        // A texture whose Godot counterpart is not yet loaded leaves the material untextured; the
        // material is not rebuilt later unless its version changes.
        if (m.mainTexture is UnityEngine.Texture2D tex && tex._godot != null) mat.AlbedoTexture = tex._godot;
        if (m.IsKeywordEnabled("_TRIPLANAR")) {
            // Projection per axis in world units instead of the mesh's UV, so a floor
            // and the wall beside it tile the same way.
            var tile = m.mainTextureScale;
            mat.Uv1Triplanar = true; mat.Uv1WorldTriplanar = true;
            // The mesh's UV tiling x is used for both horizontal axes, so floor and wall tile
            // alike.
            mat.Uv1Scale = new Godot.Vector3(tile.x, tile.y, tile.x);
            mat.Roughness = 0.92f;
        } else if (m.mainTextureScale != UnityEngine.Vector2.one) mat.Uv1Scale = new Godot.Vector3(m.mainTextureScale.x, m.mainTextureScale.y, 1f);
        if (m.GetTexture("_BumpMap") is UnityEngine.Texture2D bump && bump._godot != null) {
            mat.NormalEnabled = true; mat.NormalTexture = bump._godot;
        }
        return mat;
    }

    // The sky and far scenery: vertex colour, no lighting, no culling, no fog.
    static Godot.StandardMaterial3D _distant;
    /// <summary>
    /// Built on first use and shared by every Distant material.
    /// </summary>
    static Godot.StandardMaterial3D DistantMaterial() {
        return _distant ??= new Godot.StandardMaterial3D {
            ShadingMode = Godot.BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            AlbedoColor = Godot.Colors.White,
            CullMode = Godot.BaseMaterial3D.CullModeEnum.Disabled,
            DisableFog = true,                    // the sky is what the fog is over
        };
    }

    // ---------------- flat picture ----------------
    // With 3D drawing off, a top-down 2D map around the player, turned to the camera's
    // heading. Large still shapes are the layout, rebuilt every couple of seconds; small
    // or moving shapes and characters are drawn only while the camera can see them.
    const float FLAT_SMALL = 2.5f;   // narrower than this both ways is small
    /// <summary>
    /// A mesh counts as moving for this long after its transform last changed.
    /// </summary>
    const float FLAT_STILL = 3.0f;   // seconds after the mesh last moved
    static float _flatNextRebuild;
    /// <summary>
    /// Inside this horizontal distance from the player, things are shown without any sight test.
    /// </summary>
    const float FLAT_NEAR = 2.5f;    // always seen this close to the player
    const float FLAT_SIGHT = 90f;    // far end of the cone
    const float FLAT_REBUILD = 2.0f; // seconds between layout rebuilds
    const float FLAT_SIGHT_EVERY = 0.12f;   // seconds between sight checks
    /// <summary>
    /// Ticks and frames summed by Sync and read and reset by FlatCost.
    /// </summary>
    internal static long FlatTicks; internal static int FlatFrames;   // cost of the flat picture
    static float _flatNextSight;
    static readonly List<FlatShape> _flatLayout = new();
    /// <summary>
    /// Each entry is a map rectangle, a fill colour, and whether it is drawn as a circle
    /// (characters) or a rectangle.
    /// </summary>
    static readonly List<(Godot.Rect2 r, Godot.Color c, bool round)> _flatSeen = new();
    /// <summary>
    /// A fixed seed, so the spread of sight-check times is the same from run to run.
    /// </summary>
    static readonly System.Random _flatRng = new(7);

    static Godot.CanvasLayer _flatLayer;
    static Godot.Node2D _flatTurn;     // player at the middle, turned to the camera's way
    /// <summary>
    /// Offset by minus the player's map position, so the player sits at the origin of _flatTurn.
    /// </summary>
    static Godot.Node2D _flatWorld;
    static FlatPainter _flatStatic;
    static FlatPainter _flatMoving;
    static Godot.ColorRect _flatBack;
    static UnityEngine.Transform _flatPlayer;
    /// <summary>
    /// Set after the one -flatdump report.
    /// </summary>
    static bool _flatDumped;

    /// <summary>
    /// Matched as case-insensitive substrings: any name containing one of these, such as
    /// "PineCluster", counts as a tree.
    /// </summary>
    static readonly string[] TreeWords = { "Tree", "Maple", "Cedar", "Willow", "Pine", "Oak", "Palm", "Bamboo", "Bush", "Birch", "Fern" };

    /// <summary>
    /// Average milliseconds per flat-map frame since the last call, after which the counters reset.
    /// Example: 30,000 ticks over 3 frames at 10,000,000 ticks per second gives 3 ms, so 1.00 ms.
    /// </summary>
    public static string FlatCost() {
        double ms = FlatFrames > 0 ? FlatTicks * 1000d / System.Diagnostics.Stopwatch.Frequency / FlatFrames : 0d;
        FlatTicks = 0; FlatFrames = 0;
        return $"{ms:0.00} ms, {_flatLayout.Count} layout, {_flatSeen.Count} seen";
    }

    static bool IsTree(string n) {
        foreach (var w in TreeWords)
            if (n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Runs every Sync, even when the map is off, so that 3D drawing is switched back on and the
    /// map layer hidden.
    /// </summary>
    static void SyncFlat() {
        bool flat = PictureQuality.Flat;
        var vp = _world?.GetViewport();
        if (vp != null && vp.Disable3D != flat) {
            vp.Disable3D = flat;
            Debug.Log("[PICTURE] 3D drawing " + (flat ? "off: the 2D picture" : "on"));
        }
        if (!flat) {
            if (_flatLayer != null && _flatLayer.Visible) _flatLayer.Visible = false;
            return;
        }
        if (_flatLayer == null) MakeFlat();
        // Showing the layer again sets the rebuild time to 0, so the layout is rebuilt at once.
        if (!_flatLayer.Visible) { _flatLayer.Visible = true; _flatNextRebuild = 0f; }
        // The Player tag is looked up on each frame in which no live player transform is held.
        if (_flatPlayer == null || UnityEngine.Object.IsNull(_flatPlayer))
            _flatPlayer = UnityEngine.GameObject.FindGameObjectWithTag("Player")?.transform;
        var cam = UnityEngine.Camera.main;
        // Position prefers the player, then the camera, then the origin. Heading prefers the
        // camera, then the player, then +Z.
        var at = _flatPlayer != null ? _flatPlayer.position : cam != null ? cam.transform.position : UnityEngine.Vector3.zero;
        var fwd = cam != null ? cam.transform.forward : _flatPlayer != null ? _flatPlayer.forward : UnityEngine.Vector3.forward;
        fwd.y = 0f;
        // A camera looking straight up or down has no level heading, so +Z is used.
        if (fwd.sqrMagnitude < 0.0001f) fwd = UnityEngine.Vector3.forward;
        fwd.Normalize();
        // Yaw 0 faces +Z. Turning the map by -yaw brings the heading to the top of the screen:
        // facing +X gives yaw π/2, and the map point (1, 0) rotated by -π/2 lands at (0, -1),
        // which is up.
        float yaw = MathF.Atan2(fwd.x, fwd.z);
        var size = vp.GetVisibleRect().Size;
        // A 720-pixel-tall view gives about 10.3 pixels per metre.
        float scale = size.Y / 70f;   // seventy metres from top to bottom
        _flatBack.Size = size;
        // The player sits 72% of the way down, leaving more of the map ahead than behind. At 1280
        // × 720 that is (640, 518.4).
        _flatTurn.Position = new Godot.Vector2(size.X * 0.5f, size.Y * 0.72f);
        _flatTurn.Rotation = -yaw;
        _flatTurn.Scale = new Godot.Vector2(scale, scale);
        // The map uses (x, -z), so the player's map point (at.x, -at.z) lands on the origin.
        _flatWorld.Position = new Godot.Vector2(-at.x, at.z);
        // Unscaled time keeps rebuilds and sight checks running while game time is slowed or
        // paused.
        float now = UnityEngine.Time.unscaledTime;
        if (now >= _flatNextRebuild) {
            _flatNextRebuild = now + FLAT_REBUILD;
            RebuildFlatLayout(now);
            _flatStatic.QueueRedraw();
        }
        if (now >= _flatNextSight) {
            _flatNextSight = now + FLAT_SIGHT_EVERY;
            RebuildFlatSeen(now, cam, at);
        }
        _flatMoving.QueueRedraw();
    }

    /// <summary>
    /// Built once and placed under the tree's root, not _world, on canvas layer 10, below the
    /// insets on 50. Children draw in the order added: background, layout, seen shapes, then the
    /// player arrow on top.
    /// </summary>
    static void MakeFlat() {
        _flatLayer = new Godot.CanvasLayer { Layer = 10, Name = "FlatPicture" };
        _world.GetTree().Root.AddChild(_flatLayer);
        _flatBack = new Godot.ColorRect { Color = new Godot.Color(0.06f, 0.055f, 0.05f, 1f), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        _flatLayer.AddChild(_flatBack);
        _flatTurn = new Godot.Node2D { Name = "Turn" };
        _flatLayer.AddChild(_flatTurn);
        _flatWorld = new Godot.Node2D { Name = "World" };
        _flatTurn.AddChild(_flatWorld);
        _flatStatic = new FlatPainter { Paint = PaintLayout };
        _flatMoving = new FlatPainter { Paint = PaintSeen };
        _flatWorld.AddChild(_flatStatic);
        _flatWorld.AddChild(_flatMoving);
        var you = new FlatPainter { Paint = PaintYou };
        _flatTurn.AddChild(you);
    }

    // A shape's ground rectangle (x, -z) with its top and bottom, cached until it moves
    // or its mesh changes. Too large or too thin a shape has none.
    static bool Footprint(MeshItem it, out Godot.Rect2 r, out float top, out float bottom) {
        if (it.FTV != it.TV || it.FMV != it.MeshV) {
            it.FTV = it.TV; it.FMV = it.MeshV; it.FOk = false;
            var n = it.Node;
            if (n.Mesh != null) {
                var box = n.GlobalTransform * n.GetAabb();
                if (box.Size.X <= 700f && box.Size.Z <= 700f && box.Size.X * box.Size.Z > 0.02f) {
                    it.FR = new Godot.Rect2(box.Position.X, -box.End.Z, box.Size.X, box.Size.Z);
                    it.FTop = box.End.Y;
                    it.FBot = box.Position.Y;
                    it.FOk = true;
                }
            }
        }
        r = it.FR; top = it.FTop; bottom = it.FBot;
        return it.FOk;
    }

    /// <summary>
    /// The material's colour is used for plain meshes. Meshes drawn from a model get a neutral
    /// tone, or green for tree names. Near white is swapped for a tone chosen by name prefix, then
    /// by whether the footprint's cached top is under 1 m.
    /// </summary>
    static Godot.Color FlatColour(MeshItem it) {
        var mat = it.R._shared;
        bool model = it.MeshRef != null && (it.MeshRef.Model != null || it.MeshRef.Reload != null);
        var c = mat != null && !model ? mat.color : new UnityEngine.Color(0.5f, 0.46f, 0.4f);
        string name = it.R.gameObject.name;
        if (model && IsTree(name)) c = new UnityEngine.Color(0.22f, 0.36f, 0.18f);
        // Near white reads as nothing on the map: a colour by what it is.
        if (c.r > 0.85f && c.g > 0.85f && c.b > 0.85f)
            c = name.StartsWith("Street") ? new UnityEngine.Color(0.27f, 0.25f, 0.23f)
              : name.StartsWith("Market") ? new UnityEngine.Color(0.45f, 0.42f, 0.38f)
              : it.FTop < 1f ? new UnityEngine.Color(0.47f, 0.43f, 0.36f)
              : new UnityEngine.Color(0.55f, 0.53f, 0.5f);
        return new Godot.Color(c.r, c.g, c.b, 1f);
    }

    /// <summary>
    /// Both sides must be under 2.5 m: a 2 × 10 wall is not small.
    /// </summary>
    static bool IsSmall(Godot.Rect2 r) => r.Size.X < FLAT_SMALL && r.Size.Y < FLAT_SMALL;

    /// <summary>
    /// Rebuilds the list of large still shapes from visible meshes whose last move was at least 3 s
    /// ago. Merged meshes are broken into their placements, and shapes are sorted by height.
    /// </summary>
    static void RebuildFlatLayout(float now) {
        _flatLayout.Clear();
        foreach (var it in _meshes) {
            if (!it.Vis || UnityEngine.Object.IsNull(it.R) || now - it.Moved < FLAT_STILL) continue;
            if (!Footprint(it, out var r, out float top, out _)) continue;
            // Wider than 300 m with a top above 5 m counts as a backdrop and is left off the map.
            if (r.Size.X > 300f && top > 5f) continue;   // a backdrop, not ground
            if (UnityEngine.Models.FlatParts.TryGetValue(it.R.gameObject, out var parts)) {
                // One merged mesh of many placed models: each placement its own shape.
                var unit = UnityEngine.Models.Size(parts.Item1);
                bool tree = IsTree(parts.Item1);
                var col = tree ? new Godot.Color(0.22f, 0.36f, 0.18f, 1f) : FlatColour(it);
                var xf = it.R.transform;
                foreach (var p in parts.Item2) {
                    float hx = unit.x * p.Scale.x * 0.5f, hz = unit.z * p.Scale.z * 0.5f;
                    // A placement that is small both ways is skipped, the same test as IsSmall
                    // applied to its own size.
                    if (hx * 2f < FLAT_SMALL && hz * 2f < FLAT_SMALL) continue;
                    var pos = xf.TransformPoint(p.Pos);
                    // The placement's yaw plus the object's, in radians. PaintLayout draws the
                    // shape square to the axes if this lands on a quarter turn.
                    float ang = (p.Yaw + xf.eulerAngles.y) * MathF.PI / 180f;
                    _flatLayout.Add(new FlatShape {
                        C = new Godot.Vector2(pos.x, -pos.z),
                        Half = tree ? new Godot.Vector2(MathF.Min(hx, hz) * 0.45f, 0f) : new Godot.Vector2(hx, hz),
                        Ang = ang, Top = pos.y + unit.y * p.Scale.y, Round = tree, Col = col,
                    });
                }
                continue;
            }
            // Small ordinary shapes are left to the sight pass.
            if (IsSmall(r)) continue;
            bool round = IsTree(it.R.gameObject.name);
            _flatLayout.Add(new FlatShape {
                C = r.GetCenter(),
                Half = round ? new Godot.Vector2(MathF.Min(r.Size.X, r.Size.Y) * 0.25f, 0f) : r.Size * 0.5f,
                Top = top, Round = round, Col = FlatColour(it),
            });
        }
        _flatLayout.Sort((a, b) => a.Top.CompareTo(b.Top));   // lowest first, so the tall ones are drawn over
        // Entries for destroyed objects are pruned from FlatParts, and only on rebuilds that
        // produced some layout.
        if (_flatLayout.Count > 0) {
            var gone = new List<UnityEngine.GameObject>();
            foreach (var go in UnityEngine.Models.FlatParts.Keys) if (UnityEngine.Object.IsNull(go)) gone.Add(go);
            foreach (var go in gone) UnityEngine.Models.FlatParts.Remove(go);
        }
        // A single report, run only with the -flatdump argument, after 6 s and with more than 200
        // meshes. It logs the 25 largest footprints and each name seen more than 20 times,
        // counting names without their "<parent" suffix.
        if (!_flatDumped && now > 6f && _meshes.Count > 200 && Array.IndexOf(System.Environment.GetCommandLineArgs(), "-flatdump") >= 0) {
            _flatDumped = true;
            var big = new List<(float area, string name, Godot.Rect2 r, float top, Godot.Color col)>();
            foreach (var it in _meshes) {
                if (!it.Vis || UnityEngine.Object.IsNull(it.R) || !it.FOk || IsSmall(it.FR)) continue;
                var parent = it.R.transform.parent;
                big.Add((it.FR.Size.X * it.FR.Size.Y, it.R.gameObject.name + (parent != null ? "<" + parent.name : ""), it.FR, it.FTop, FlatColour(it)));
            }
            big.Sort((a, b) => b.area.CompareTo(a.area));
            var counts = new Dictionary<string, int>();
            foreach (var b in big) {
                string key = b.name.Split('<')[0];
                counts[key] = counts.TryGetValue(key, out int k) ? k + 1 : 1;
            }
            for (int i = 0; i < SysMath.Min(25, big.Count); i++)
                Debug.Log($"[FLATDUMP] {big[i].name} {big[i].r.Size.X:0}x{big[i].r.Size.Y:0} top {big[i].top:0.0} colour {big[i].col}");
            foreach (var kv in counts)
                if (kv.Value > 20) Debug.Log($"[FLATDUMP] {kv.Value} x {kv.Key}");
        }
    }

    /// <summary>
    /// Refills the list of shapes to draw this moment: moving meshes and small still ones that pass
    /// Sees, and every other live character that passes it. The player and its children are left
    /// out.
    /// </summary>
    static void RebuildFlatSeen(float now, UnityEngine.Camera cam, UnityEngine.Vector3 at) {
        _flatSeen.Clear();
        var eye = cam != null ? cam.transform.position : at + UnityEngine.Vector3.up * 1.6f;
        var fwd = cam != null ? cam.transform.forward : UnityEngine.Vector3.forward;
        fwd.y = 0f;
        fwd.Normalize();
        float aspect = _world.GetViewport().GetVisibleRect().Size.Aspect();
        // Half the picture's width as an angle, and five degrees more.
        float halfWide = MathF.Atan(MathF.Tan((cam != null ? cam.fieldOfView : 60f) * 0.5f * MathF.PI / 180f) * aspect) + 0.08726647f;
        float cosHalf = MathF.Cos(halfWide);
        // The sight range is the draw distance, capped at 90 m, or 90 m when there is no draw
        // distance.
        float far = RenderSettings.drawDistance > 0f ? MathF.Min(RenderSettings.drawDistance, FLAT_SIGHT) : FLAT_SIGHT;

        // True when the point is within 2.5 m of the player horizontally. Otherwise it must be
        // within range, inside the level view cone and not blocked. The ray stops 0.4 m short of
        // the point, and the mask leaves out layer 2.
        bool Sees(UnityEngine.Vector3 point, UnityEngine.Transform self) {
            var flatOff = new UnityEngine.Vector3(point.x - at.x, 0f, point.z - at.z);
            if (flatOff.magnitude <= FLAT_NEAR) return true;
            var to = point - eye;
            float dist = to.magnitude;
            if (dist > far) return false;
            var level = new UnityEngine.Vector3(to.x, 0f, to.z);
            // A point almost straight above or below the eye has no level direction, so the cone
            // test is skipped.
            if (level.sqrMagnitude > 0.0001f && UnityEngine.Vector3.Dot(level.normalized, fwd) < cosHalf) return false;
            // Something else in the way hides it; the thing itself or the player does not.
            if (UnityEngine.Physics.Raycast(eye, to / dist, out var hit, dist - 0.4f, ~(1 << 2), UnityEngine.QueryTriggerInteraction.Ignore)) {
                var hitT = hit.collider != null ? hit.collider.transform : null;
                // A hit on the object, a child of it or a parent of it does not count as blocking.
                bool itself = hitT != null && self != null && (hitT == self || hitT.IsChildOf(self) || self.IsChildOf(hitT));
                bool player = hitT != null && _flatPlayer != null && (hitT == _flatPlayer || hitT.IsChildOf(_flatPlayer));
                if (!itself && !player) return false;
            }
            return true;
        }

        foreach (var it in _meshes) {
            if (!it.Vis || UnityEngine.Object.IsNull(it.R)) continue;
            bool moving = now - it.Moved < FLAT_STILL;
            if (!Footprint(it, out var r, out float top, out float bottom)) continue;
            if (!moving && !IsSmall(r)) continue;   // the layout draws these
            var centre = r.GetCenter();
            float dx = centre.X - at.x, dz = -centre.Y - at.z;
            // A rough squared-distance cut with 10 m of slack, run before the costlier sight test.
            if (dx * dx + dz * dz > (far + 10f) * (far + 10f)) continue;
            var mid = new UnityEngine.Vector3(centre.X, (top + bottom) * 0.5f, -centre.Y);
            if (_flatPlayer != null && it.R.transform.IsChildOf(_flatPlayer)) continue;
            bool seen;
            // A still shape reuses its last answer until FNext. A moving one is checked on every
            // pass.
            if (!moving && now < it.FNext) seen = it.FSeen;
            else {
                seen = Sees(mid, it.R.transform);
                it.FSeen = seen;
                // The next check falls between 0.45 and 0.75 s later, so still shapes do not all
                // cast rays on the same frame.
                it.FNext = now + 0.45f + (float)_flatRng.NextDouble() * 0.3f;   // spread the checks out
            }
            if (seen) _flatSeen.Add((r, FlatColour(it), false));
        }
        foreach (var ch in _chars) {
            if (UnityEngine.Object.IsNull(ch.M) || !ch.M.enabled || !ch.M.gameObject.activeInHierarchy) continue;
            var t = ch.M.transform;
            if (_flatPlayer != null && (t == _flatPlayer || t.IsChildOf(_flatPlayer))) continue;
            // Characters are tested at a point 1 m above their root and drawn as 0.9 m red
            // circles.
            var body = t.position + UnityEngine.Vector3.up * 1f;
            if ((body - at).sqrMagnitude > (far + 10f) * (far + 10f) || !Sees(body, t)) continue;
            _flatSeen.Add((new Godot.Rect2(body.x - 0.45f, -body.z - 0.45f, 0.9f, 0.9f), new Godot.Color(0.85f, 0.28f, 0.22f, 1f), true));
        }
    }

    /// <summary>
    /// Draws the layout in its sorted order. A shape within 0.02 rad of a quarter turn is drawn as
    /// a plain rectangle, with its sides swapped when the angle is near an odd quarter turn. For
    /// example, Ang = π/2 has remainder 0 modulo π/2 and remainder about 1.57 modulo π, so its
    /// sides are swapped. Any other angle becomes a rotated quad.
    /// </summary>
    static void PaintLayout(FlatPainter c) {
        var edge = new Godot.Color(0f, 0f, 0f, 0.35f);
        foreach (var s in _flatLayout) {
            if (s.Round) { c.DrawCircle(s.C, s.Half.X, s.Col); continue; }
            if (MathF.Abs(MathF.IEEERemainder(s.Ang, MathF.PI / 2f)) < 0.02f) {
                // Square to the axes: a plain rectangle, turned a quarter if need be.
                var half = MathF.Abs(MathF.IEEERemainder(s.Ang, MathF.PI)) > 0.5f ? new Godot.Vector2(s.Half.Y, s.Half.X) : s.Half;
                var rect = new Godot.Rect2(s.C - half, half * 2f);
                c.DrawRect(rect, s.Col);
                // Only shapes more than 6 m across on some side get an outline.
                if (half.X > 3f || half.Y > 3f) c.DrawRect(rect, edge, false, 0.08f);
            } else {
                // The angle is negated because the map's (x, -z) axes mirror the world's turning
                // sense.
                float ca = MathF.Cos(-s.Ang), sa = MathF.Sin(-s.Ang);
                Godot.Vector2 P(float x, float y) => s.C + new Godot.Vector2(x * ca - y * sa, x * sa + y * ca);
                c.DrawColoredPolygon(new[] { P(-s.Half.X, -s.Half.Y), P(s.Half.X, -s.Half.Y), P(s.Half.X, s.Half.Y), P(-s.Half.X, s.Half.Y) }, s.Col);
            }
        }
    }

    /// <summary>
    /// Characters are drawn as circles with a dark 16-segment rim, and other shapes as rectangles
    /// with a light edge.
    /// </summary>
    static void PaintSeen(FlatPainter c) {
        foreach (var (r, col, round) in _flatSeen) {
            if (round) {
                c.DrawCircle(r.GetCenter(), r.Size.X * 0.5f, col);
                c.DrawArc(r.GetCenter(), r.Size.X * 0.5f, 0f, MathF.Tau, 16, new Godot.Color(0f, 0f, 0f, 0.6f), 0.08f);
            } else {
                c.DrawRect(r, col);
                c.DrawRect(r, new Godot.Color(1f, 1f, 1f, 0.35f), false, 0.06f);
            }
        }
    }

    // The player: an arrow pointing up the screen.
    static void PaintYou(FlatPainter c) {
        // In _flatTurn's units (metres), with the tip 0.9 m ahead. The arrow is never rotated,
        // because the map turns under it.
        var pts = new[] { new Godot.Vector2(0f, -0.9f), new Godot.Vector2(0.6f, 0.6f), new Godot.Vector2(0f, 0.25f), new Godot.Vector2(-0.6f, 0.6f) };
        c.DrawColoredPolygon(pts, new Godot.Color(0.98f, 0.8f, 0.3f, 1f));
        c.DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] }, new Godot.Color(0f, 0f, 0f, 0.8f), 0.08f);
    }

    // ---------------- particles ----------------
    static void SyncParticles() {
        for (int i = _ps.Count - 1; i >= 0; i--) {
            var it = _ps[i];
            if (UnityEngine.Object.IsNull(it.P)) { it.Node.QueueFree(); _ps.RemoveAt(i); continue; }
            var d = it.P.D;
            var xf = it.P.transform;
            bool active = it.P.gameObject.activeInHierarchy;
            it.Node.Visible = active;
            // Particle speed follows both game time scale and the system's own simulation speed,
            // so a time scale of 0 freezes them.
            it.Node.SpeedScale = UnityEngine.Time.timeScale * d.simulationSpeed;
            if (xf._version != it.TV) { it.Node.Transform = ToGodot(xf.localToWorldMatrix); it.TV = xf._version; }
            var mat = it.P.GetComponent<UnityEngine.ParticleSystemRenderer>()?._shared;
            // A missing mesh also forces a build, which covers the first pass.
            if (mat != it.Mat || mat != null && mat._version != it.MatV || it.Node.Mesh == null) {
                // Each emitter owns its draw mesh: sharing one let whichever ran last overwrite the rest
                var qm = new Godot.QuadMesh { Size = Godot.Vector2.One };
                qm.Material = mat != null ? ParticleMaterial(mat) : DefaultParticleMaterial();
                it.Node.Mesh = qm; it.Mat = mat; it.MatV = mat != null ? mat._version : -1;
            }
            // module changes go to the node as fields; a version that did not move is
            // the same module, so nothing is built again
            if (d.version != it.DV) {
                it.DV = d.version;
                Configure(it.Node, d);
                // A clear request is consumed once and restarts the node.
                if (d.clearRequest) { d.clearRequest = false; it.Node.Restart(); }
                bool emitting = d.playing && d.emissionEnabled && d.rateOverTime.Max > 0f;
                // PV starts at 0, so a system whose play version is still 0 is not restarted here.
                if (it.PV != d.playVersion && emitting) { it.PV = d.playVersion; it.Node.Restart(); }
                it.Node.Emitting = emitting;
            }
        }
    }

    static Godot.StandardMaterial3D _defaultParticle;
    /// <summary>
    /// Built once and shared by emitters that have no renderer material.
    /// </summary>
    static Godot.StandardMaterial3D DefaultParticleMaterial() {
        if (_defaultParticle != null) return _defaultParticle;
        return _defaultParticle = new Godot.StandardMaterial3D {
            ShadingMode = Godot.BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = Godot.BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            BillboardMode = Godot.BaseMaterial3D.BillboardModeEnum.Particles,
            CullMode = Godot.BaseMaterial3D.CullModeEnum.Disabled,
        };
    }

    /// <summary>
    /// Builds a new material on each call, tinted by _TintColor, and additive for the
    /// ParticleAdditive kind. Depth writes are off, so particles do not hide each other.
    /// </summary>
    static Godot.StandardMaterial3D ParticleMaterial(UnityEngine.Material m) {
        var color = m.GetColor("_TintColor");
        bool additive = m.Kind == UnityEngine.Material.DrawKind.ParticleAdditive;
        var mat = new Godot.StandardMaterial3D {
            ShadingMode = Godot.BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = Godot.BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = additive ? Godot.BaseMaterial3D.BlendModeEnum.Add : Godot.BaseMaterial3D.BlendModeEnum.Mix,
            VertexColorUseAsAlbedo = true,
            BillboardMode = Godot.BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            CullMode = Godot.BaseMaterial3D.CullModeEnum.Disabled,
            DepthDrawMode = Godot.BaseMaterial3D.DepthDrawModeEnum.Disabled,
            AlbedoColor = ToGodot(color),
            DisableFog = true,
        };
        if (m.mainTexture is UnityEngine.Texture2D tex && tex._godot != null) mat.AlbedoTexture = tex._godot;
        return mat;
    }

    /// <summary>
    /// Copies the particle data onto the Godot node's fields.
    /// </summary>
    static void Configure(Godot.CpuParticles3D n, UnityEngine.ParticleSystem.Data d) {
        float fl = SysMath.Max(0.05f, d.startLifetime.Max), fn = SysMath.Max(0.01f, d.startLifetime.Min);
        n.Lifetime = fl;
        // Lifetimes of 2 to 4 give fl 4 and fn 2, so the randomness is 1 - 2/4 = 0.5.
        n.LifetimeRandomness = SysMath.Clamp(1.0 - fn / fl, 0d, 1d);
        // The smallest number that holds this much at this rate.
        n.Amount = SysMath.Clamp((int)SysMath.Ceiling(d.rateOverTime.Max * fl) + 1, 1, SysMath.Max(1, d.maxParticles));
        n.LocalCoords = d.simulationSpace == UnityEngine.ParticleSystemSimulationSpace.Local;
        n.InitialVelocityMin = d.startSpeed.Min; n.InitialVelocityMax = d.startSpeed.Max;
        n.ScaleAmountMin = d.startSize.Min; n.ScaleAmountMax = d.startSize.Max;
        n.AngleMin = d.startRotation.Min * 57.295776f;   // radians to degrees
        n.AngleMax = d.startRotation.Max * 57.295776f;
        var sc = d.startColor;
        // Two-colour starts use the midpoint; every other mode uses .color.
        n.Color = ToGodot(sc.mode == UnityEngine.ParticleSystemGradientMode.TwoColors ? UnityEngine.Color.Lerp(sc.colorMin, sc.colorMax, 0.5f) : sc.color);
        // With the shape module off, -1 matches no case and falls to a point emitter.
        switch (d.shapeEnabled ? d.shapeType : (UnityEngine.ParticleSystemShapeType)(-1)) {
            case UnityEngine.ParticleSystemShapeType.Sphere:
            case UnityEngine.ParticleSystemShapeType.Hemisphere:
                n.EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Sphere;
                n.EmissionSphereRadius = d.radius;
                n.Direction = new Godot.Vector3(0f, 1f, 0f);
                // A hemisphere is treated like a sphere: a spread of 180 emits in every direction.
                n.Spread = 180f;
                break;
            case UnityEngine.ParticleSystemShapeType.Box:
                n.EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Box;
                // Extents are half of the box size times the shape scale.
                n.EmissionBoxExtents = new Godot.Vector3(d.boxSize.x * d.scale.x, d.boxSize.y * d.scale.y, d.boxSize.z * d.scale.z) * 0.5f;
                n.Direction = new Godot.Vector3(0f, 0f, -1f);
                n.Spread = 0f;
                break;
            case UnityEngine.ParticleSystemShapeType.Cone:
            case UnityEngine.ParticleSystemShapeType.ConeVolume:
            case UnityEngine.ParticleSystemShapeType.Circle:
                // Cones and circles become a flat ring emitting along -Z, which is Unity's +Z. The
                // cone angle is used as the spread, kept within 0 to 180.
                n.EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Ring;
                n.EmissionRingAxis = new Godot.Vector3(0f, 0f, 1f);
                n.EmissionRingRadius = SysMath.Max(0.001f, d.radius);
                n.EmissionRingInnerRadius = 0f;
                n.EmissionRingHeight = 0f;
                n.Direction = new Godot.Vector3(0f, 0f, -1f);
                n.Spread = SysMath.Clamp(d.angle, 0f, 180f);
                break;
            default:
                n.EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Point;
                n.Direction = new Godot.Vector3(0f, 0f, -1f);
                n.Spread = 0f;
                break;
        }
        // A gravity modifier of 1 gives -9.81 on Y. The force's z is negated for the handedness
        // flip.
        float grav = -9.81f * d.gravityModifier.Max;
        // Unity's force has its own enable flag: a nonzero vector with it off pushes nothing.
        var f = d.forceEnabled ? new Godot.Vector3(d.fx.Max, d.fy.Max, -d.fz.Max) : Godot.Vector3.Zero;
        n.Gravity = new Godot.Vector3(f.X, f.Y + grav, f.Z);
        // Colour over lifetime, sampled at nine points.
        if (d.colEnabled) {
            // The gradient is sampled at 0, 0.125, … 1. With no gradient, a two-stop ramp of the
            // constant colour is used.
            var gr = d.colGradient.gradient;
            var g = new Godot.Gradient();
            if (gr != null) {
                var offs = new List<float>(); var cols = new List<Godot.Color>();
                for (int k = 0; k <= 8; k++) {
                    float s = k / 8f;
                    offs.Add(s);
                    cols.Add(ToGodot(gr.Evaluate(s)));
                }
                g.Offsets = offs.ToArray(); g.Colors = cols.ToArray();
            } else {
                g.Offsets = new[] { 0f, 1f };
                g.Colors = new[] { ToGodot(d.colGradient.color), ToGodot(d.colGradient.color) };
            }
            n.ColorRamp = g;
        } else n.ColorRamp = null;
        if (d.sizeEnabled) {
            var c = d.sizeCurve;
            var curve = new Godot.Curve();
            float m = 0.0001f;
            var pts = new List<(float t, float v)>();
            // Curve mode samples the curve times its multiplier; any other mode uses the constant
            // Max at every point. m tracks the largest sample.
            for (int k = 0; k <= 8; k++) { float t = k / 8f; float v = c.mode == UnityEngine.ParticleSystemCurveMode.Curve && c.curve != null ? c.curve.Evaluate(t) * c.curveMultiplier : c.Max; pts.Add((t, v)); m = SysMath.Max(m, v); }
            // The curve's ceiling is raised to at least the largest sample, so sizes above 1 are
            // not clipped.
            curve.MaxValue = SysMath.Max(1f, m);
            foreach (var (t, v) in pts) curve.AddPoint(new Godot.Vector2(t, v), 0f, 0f, Godot.Curve.TangentMode.Free, Godot.Curve.TangentMode.Free);
            n.ScaleAmountCurve = curve;
        } else n.ScaleAmountCurve = null;
    }

    // ---------------- inset viewport ----------------
    // The inset: a SubViewport filling a rectangle at Unity's normalised position,
    // drawn above the game in a frame. Shares the main world, so it shows the same
    // objects rather than a duplicate.
    static void SyncInset(CamItem it) {
        bool live = it.C.inset.width > 0f && it.C.enabled && it.C.gameObject.activeInHierarchy;
        if (!live) {
            if (it.Layer != null && it.Layer.Visible) { it.Layer.Visible = false; it.Sv.RenderTargetUpdateMode = Godot.SubViewport.UpdateMode.Disabled; }
            return;
        }
        var win = _root.GetViewport().GetVisibleRect().Size;
        var r = it.C.inset;
        // The rectangle is scaled to the window, with r.y measured from the top. On 1280 × 720, an
        // inset of (0.7, 0.05, 0.25, 0.25) sits at (896, 36) with size 320 × 180.
        var pos = new Godot.Vector2(r.x * win.X, r.y * win.Y);
        var size = new Godot.Vector2(r.width * win.X, r.height * win.Y);
        if (it.Sv == null) {
            it.Layer = new Godot.CanvasLayer { Layer = 50, Name = "InsetLayer" };
            _root.AddChild(it.Layer);
            it.Sv = new Godot.SubViewport { Name = "InsetView", TransparentBg = false, HandleInputLocally = false };
            it.Layer.AddChild(it.Sv);
            // Sharing World3D lets the inset show the same nodes without copying them.
            it.Sv.World3D = _world.GetViewport().World3D;   // share the one world
            // The camera node moves from _world into the SubViewport. A SubViewport is not a
            // Node3D, so the node's Transform is still its world placement.
            it.Node.GetParent()?.RemoveChild(it.Node);
            it.Sv.AddChild(it.Node);
            it.Frame = new Godot.ColorRect { Color = new Godot.Color(0.08f, 0.07f, 0.06f, 0.95f), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            it.Layer.AddChild(it.Frame);
            it.Tex = new Godot.TextureRect { Texture = it.Sv.GetTexture(), ExpandMode = Godot.TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = Godot.TextureRect.StretchModeEnum.Scale, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            it.Layer.AddChild(it.Tex);
        }
        it.Layer.Visible = true;
        it.Sv.RenderTargetUpdateMode = Godot.SubViewport.UpdateMode.Always;
        // At least 16 pixels each way.
        var pixels = new Godot.Vector2I(SysMath.Max(16, (int)size.X), SysMath.Max(16, (int)size.Y));
        if (it.Sv.Size != pixels) it.Sv.Size = pixels;
        // A 4-pixel border on every side.
        it.Frame.Position = pos - new Godot.Vector2(4, 4); it.Frame.Size = size + new Godot.Vector2(8, 8);
        it.Tex.Position = pos; it.Tex.Size = size;
        // Current within the SubViewport, which has its own current camera, so the main view's
        // camera is unchanged.
        if (!it.Node.Current) it.Node.Current = true;
    }

    // A world position's place in a camera's picture, in pixels from the bottom left,
    // with z its distance from the camera. Godot's answer is from the top, so it is
    // turned over.
    internal static UnityEngine.Vector3 WorldToScreen(UnityEngine.Camera c, UnityEngine.Vector3 p) {
        foreach (var it in _cams) if (it.C == c) {
            var o = it.Node.UnprojectPosition(ToGodot(p));               // top-left frame
            var win = it.Node.GetViewport().GetVisibleRect().Size;
            return new UnityEngine.Vector3(o.X, win.Y - o.Y, (ToGodot(p) - it.Node.GlobalPosition).Length());
        }
        return UnityEngine.Vector3.zero;
    }

    // ---------------- lifecycle ----------------
    internal static void Clear() {
        foreach (var it in _meshes) it.Node.QueueFree();
        foreach (var it in _lights) it.Node.QueueFree();
        foreach (var it in _cams) { it.Node.QueueFree(); it.Layer?.QueueFree(); }
        foreach (var it in _ps) it.Node.QueueFree();
        _meshes.Clear(); _lights.Clear(); _cams.Clear(); _ps.Clear();
        _litShared.Clear();
    }

    /// <summary>
    /// Only the cache is emptied: nodes keep their current materials until a material or version
    /// change makes MaterialFor run again.
    /// </summary>
    internal static void ForgetSharedMaterials() => _litShared.Clear();

    // ---------------- bookkeeping ----------------
    sealed class MeshItem {
        public Renderer R;
        public Godot.MeshInstance3D Node;
        public UnityEngine.Material Mat;
        public bool Vis;
        public UnityEngine.Mesh MeshRef;
        public UnityEngine.MeshFilter MF;
        public Godot.Rect2 FR;
        public float FTop;
        public float FBot;
        public bool FOk;
        public bool FSeen;
        public float FNext;
        public int TV = -1;
        public int MatV = -1;
        public int MeshV = -1;
        /// <summary>
        /// -2 differs from any range Sync writes, so the first pass always sets it.
        /// </summary>
        public float DD = -2f;
        /// <summary>
        /// Starting far in the past makes a new mesh count as still until its transform changes.
        /// </summary>
        public float Moved = -99f;
        /// <summary>
        /// -2, not -1, so the first Footprint call differs even from a TV or MeshV still at -1.
        /// </summary>
        public int FTV = -2;
        public int FMV = -2;
    }

    sealed class LightItem {
        public UnityEngine.Light L;
        public Godot.Light3D Node;
        /// <summary>
        /// The Unity type the current node was made for, compared each Sync.
        /// </summary>
        public UnityEngine.LightType Type;
        public int TV = -1;
    }

    sealed class CamItem {
        public UnityEngine.Camera C;
        public Godot.Camera3D Node;
        public Godot.SubViewport Sv;
        public Godot.CanvasLayer Layer;
        public Godot.TextureRect Tex;
        public Godot.ColorRect Frame;
        public int TV = -1;
    }

    sealed class PsItem {
        public UnityEngine.ParticleSystem P;
        public Godot.CpuParticles3D Node;
        /// <summary>
        /// The play version last restarted for; DV is the data version last applied.
        /// </summary>
        public int PV;
        public UnityEngine.Material Mat;
        public int TV = -1;
        public int DV = -1;
        public int MatV = -1;
    }

    sealed class CharItem {
        public UnityEngine.AnimatedModel M;
        public Godot.Node3D Wrap;
        public int TV = -1;
        /// <summary>
        /// Starts true, matching a new wrapper's visibility.
        /// </summary>
        public bool Vis = true;
    }

    /// <summary>
    /// One layout shape in map coordinates (x, -z). C is the centre. Half holds the half-sides, or
    /// the radius in X for a round shape. Ang is in radians, and Top sets the drawing order.
    /// </summary>
    struct FlatShape {
        public Godot.Vector2 C;
        public Godot.Vector2 Half;
        public float Ang;
        public float Top;
        public bool Round;
        public Godot.Color Col;
    }
}
} // namespace IxnoDor
