/*
 * Supplies Unity-shaped renderer, light, camera, particle and IMGUI style types on top of Godot;
 * most of them are plain data holders, and engine work is handed to IxnoDor.Bridge and
 * IxnoDor.GuiCanvas. Renderers, lights, cameras and particle systems register themselves with
 * IxnoDor.Bridge from EngineAwake. A ParticleSystem keeps all of its settings and run state in one
 * Data object. Every module property returns a fresh struct handle over that same object, so
 * Unity-style "copy the module, then set a field" code writes straight into shared state, and most
 * setters increment Data.version as a change counter. Camera works out rays from Screen size and
 * its own transform, and Primitives builds ready-made mesh objects with a matching collider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Godot;

// Compatibility layer: provides the Unity-API SUBSET that Miririx's Assembly-CSharp uses
// (UnityEngine.Mathf/Vector3/Color/..., MonoBehaviour/Component/GameObject/Transform,
// lifecycle callbacks), backed by Godot nodes.
// ---------------------------------------------------------------------------
namespace UnityEngine
{
    /// <summary>
    /// Holds a single material slot shared by the singular and plural material APIs, and reports a
    /// world-space box computed from the sibling MeshFilter.
    /// </summary>
    public class Renderer : Component
    {
        /// <summary>
        /// One field backs both sharedMaterial and material, and _ownsInstance records whether that
        /// object is this renderer's private copy. That flag decides whether the material getter
        /// must clone before returning.
        /// </summary>
        internal Material _shared;           // shared (material property) semantics
        private bool _ownsInstance;
        private bool _enabled = true;

        public int sortingOrder;
        public float drawDistance;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get => _enabled;
            set => _enabled = value; }
        /// <summary>
        /// True only when the renderer is enabled and its GameObject is active in the hierarchy; no
        /// camera or frustum test is involved.
        /// </summary>
        public bool isVisible { get => _enabled && gameObject.activeInHierarchy; }

        /// <summary>
        /// Assigning a shared material clears ownership, so the next material read clones it
        /// instead of handing out the shared object for mutation.
        /// </summary>
        public Material sharedMaterial { get => _shared;
            set { _shared = value; _ownsInstance = false; } }
        /// <summary>Unity returns a per-renderer instance; mutate-then-assign must round trip.</summary>
        public Material material
        {
            // There are three cases. With no material, a new one is built from Material.DefaultLit
            // and owned. With a shared, unowned material, a renamed clone replaces it and is
            // owned. With an owned material, it is returned as is, so repeated reads give the same
            // object and edits persist. For example, "Rock" becomes "Rock (Instance)" on the first
            // read and stays that way afterwards.
            get
            {
                if (_shared == null) { _shared = new Material(Material.DefaultLit); _ownsInstance = true; }
                else if (!_ownsInstance) { _shared = new Material(_shared) { name = _shared.name + " (Instance)" }; _ownsInstance = true; }
                return _shared;
            }
            // The assigned object is marked as owned, so later reads return it directly without
            // cloning.
            set { _shared = value; _ownsInstance = true; }
        }
        /// <summary>
        /// Reports at most one entry, and an empty array when there is no material. The setter
        /// keeps only element 0, and a null or empty array clears the slot.
        /// </summary>
        public Material[] sharedMaterials { get => _shared != null ? new[] { _shared } : Array.Empty<Material>();
            set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null; }
        /// <summary>
        /// Reading materials goes through the material getter, so it also triggers the instance
        /// copy.
        /// </summary>
        public Material[] materials { get => new[] { material };
            set => material = value != null && value.Length > 0 ? value[0] : null; }

        public Bounds bounds
        {
            // Unity returns a WORLD-space AABB: transform the mesh's local bounds by the
            // local-to-world matrix and rebuild an axis-aligned box from the absolute
            // values of the transformed extents axes.
            get
            {
                var mfil = GetComponent<MeshFilter>();
                // Without a MeshFilter or mesh, a unit-size box at the local origin stands in for
                // the local bounds.
                Bounds lb = mfil?.mesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
                var M = transform.localToWorldMatrix;
                // MultiplyPoint3x4 applies translation to the centre, while MultiplyVector below
                // applies only rotation and scale to the half-axes.
                Vector3 c = M.MultiplyPoint3x4(lb.center);
                var e = lb.extents;
                var a = M.MultiplyVector(new Vector3(e.x, 0, 0));
                var b = M.MultiplyVector(new Vector3(0, e.y, 0));
                var d = M.MultiplyVector(new Vector3(0, 0, e.z));
                // Summing the absolute components of the three transformed half-axes gives the
                // smallest axis-aligned half-size enclosing the rotated box. For example, extents
                // (1,1,1) rotated 45° about Y give a≈(0.707,0,∓0.707), d≈(0.707,0,±0.707) and
                // b=(0,1,0), so ext≈(1.414,1,1.414).
                var ext = new Vector3(Math.Abs(a.x)+Math.Abs(b.x)+Math.Abs(d.x),
                                      Math.Abs(a.y)+Math.Abs(b.y)+Math.Abs(d.y),
                                      Math.Abs(a.z)+Math.Abs(b.z)+Math.Abs(d.z));
                // ext is a half-size, so it is doubled to pass a full size.
                return new Bounds(c, ext * 2f);
            }
        }
        /// <summary>
        /// Registers with IxnoDor.Bridge when awakened, as Light, Camera and ParticleSystem also
        /// do.
        /// </summary>
        internal override void EngineAwake() => IxnoDor.Bridge.Track(this);
    }
    public sealed class MeshRenderer : Renderer { }

    // ---- Light / Camera / Quality ----
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public float innerSpotAngle = 21.8f;
        public float shadowStrength = 1f;
        public float shadowBias = 0.05f;
        public float shadowNormalBias = 0.4f;
        public float bounceIntensity = 1f;
        /// <summary>
        /// -1 has every bit set, so the default mask includes all layers.
        /// </summary>
        public int cullingMask = -1;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public bool useColorTemperature;
        public float colorTemperature = 6570f;
        internal override void EngineAwake() => IxnoDor.Bridge.Track(this);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        /// <summary>
        /// Components are written as byte values divided by 255 to get the 0..1 range.
        /// </summary>
        public Color backgroundColor = new Color(49f / 255f, 77f / 255f, 121f / 255f, 0f);
        public float depth;
        public Rect inset;
        public float orthographicSize = 5f;
        public bool orthographic;
        public int cullingMask = -1;
        /// <summary>
        /// Read live from Screen on every access; for example, 1920x1080 gives about 1.778. A
        /// non-positive height returns the fixed 1.7777 instead of dividing by zero.
        /// </summary>
        public float aspect { get { if (Screen.height <= 0) return 1.7777f; return Screen.width / (float)Screen.height; } }

        /// <summary>Unity: the display camera — the enabled, active MainCamera-tagged camera,
        /// found live at query time.</summary>
        public static Camera main
        {
            // Scans live GameObjects on every call and returns the first one, in enumeration
            // order, that is tagged, active and has an enabled Camera. It returns null when none
            // match, so callers must handle a missing camera.
            get
            {
                foreach (var n in Runtime.LiveGameObjects())
                    if (n.tag == "MainCamera" && n.activeInHierarchy
                        && n.GetComponent<Camera>() is Camera c && c.enabled)
                        return c;
                return null;
            }
        }
        public static Camera current => main;
        /// <summary>
        /// Built from a scene search each time it is read, so the array is a fresh snapshot.
        /// </summary>
        public static Camera[] allCameras => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);

        /// <summary>Shim projection; the bridge maps the world point to screen space.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => IxnoDor.Bridge.WorldToScreen(this, p);

        /// <summary>
        /// Maps a pixel to the range -1..1 on each axis, with y=0 giving -1, which is the downward
        /// side of transform.up. A zero-sized screen maps every point to the centre.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p)
        {
            // For example, on a 1920x1080 screen, x=1440 gives nx=0.5 and y=540 gives ny=0.
            float nx = Screen.width > 0 ? 2f * p.x / Screen.width - 1f : 0f;
            float ny = Screen.height > 0 ? 2f * p.y / Screen.height - 1f : 0f;
            var t = transform;
            // Orthographic rays all point forward, and only their origin shifts across a view
            // orthographicSize high on each side of centre and aspect times that wide.
            if (orthographic)
                return new(t.position + t.right * (nx * orthographicSize * aspect) + t.up * (ny * orthographicSize), t.forward);
            // fieldOfView*PI/360 is half the vertical angle in radians, so h is the half-height of
            // the view at unit distance. At 60° h≈0.577, and the example point on a 1.778 aspect
            // screen tilts the ray right by 0.5*0.577*1.778≈0.513 before normalising.
            float h = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new(t.position, (t.forward + t.right * (nx * h * aspect) + t.up * (ny * h)).normalized);
        }

        internal override void EngineAwake() => IxnoDor.Bridge.Track(this);
    }

    /// <summary>
    /// Static values held in memory, read and written through plain auto-properties.
    /// </summary>
    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
    }

    // ---- Particles ----
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        /// <summary>
        /// Declares three floats; only maxParticleSize has a non-zero default.
        /// </summary>
        public float maxParticleSize = 0.5f, minParticleSize, sortingFudge;
        /// <summary>Used when renderMode == Mesh.</summary>
        public Mesh mesh;
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// One mutable record shared by the component and every module handle, mixing authored
        /// settings with run state (playing, clear and burst requests).
        /// </summary>
        internal sealed class Data
        {
            public float duration = 5f;          public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f,
                               startRotation = 0f, gravityModifier = 0f, startDelay = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public float simulationSpeed = 1f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            // Per-module ENABLED gates (each Unity init module is independently switched).
            public bool emissionEnabled = true, shapeEnabled = true, colEnabled, sizeEnabled,
                        forceEnabled, velEnabled, noiseEnabled;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, arc = 360f;
            public Vector3 scale = Vector3.one, boxSize = Vector3.one;
            public MinMaxGradient colGradient = Color.white;
            public MinMaxCurve sizeCurve = 1f;
            public MinMaxCurve fx = 0f, fy = 0f, fz = 0f, vx = 0f, vy = 0f, vz = 0f;
            public ParticleSystemSimulationSpace forceSpace = ParticleSystemSimulationSpace.Local,
                                                 velSpace = ParticleSystemSimulationSpace.Local;
            public float noiseStrength = 1f, noiseFrequency = 0.5f;
            /// <summary>
            /// version increases on most setting and state changes, while playVersion increases
            /// only in Play, so a fresh Play can be told apart from a settings edit.
            /// </summary>
            public int version, playVersion;
            public bool playing, clearRequest;
            /// <summary>
            /// Emit adds to this count, so Emit(3) called twice leaves 6 pending.
            /// </summary>
            public int burstEmit;
        }
        /// <summary>
        /// The reference is readonly but the object it points to is mutated in place.
        /// </summary>
        internal readonly Data D = new();

        /// <summary>
        /// Each access builds a new handle over D, so `var m = ps.main; m.loop = false;` still
        /// changes this system.
        /// </summary>
        public MainModule main => new(D);
        public EmissionModule emission => new(D);
        public ShapeModule shape => new(D);
        public ColorOverLifetimeModule colorOverLifetime => new(D);
        public SizeOverLifetimeModule sizeOverLifetime => new(D);
        public ForceOverLifetimeModule forceOverLifetime => new(D);
        public VelocityOverLifetimeModule velocityOverLifetime => new(D);
        public NoiseModule noise => new(D);

        /// <summary>
        /// Both properties read the same flag; there is no separate emitting state.
        /// </summary>
        public bool isPlaying => D.playing;
        public bool isEmitting => D.playing;
        public bool isStopped => !D.playing;
        public int particleCount => D.playing ? 1 : 0;

        public void Play() => Play(true);
        /// <summary>
        /// Children are found with GetComponentsInChildren, which already reaches all descendants,
        /// so each one is played with withChildren=false to avoid playing deeper systems more than
        /// once.
        /// </summary>
        public void Play(bool withChildren)
        {
            D.playing = true; D.playVersion++; D.version++;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// Only StopEmittingAndClear also requests a clear; StopEmitting just drops the playing
        /// flag. The same behaviour is passed to every descendant.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior b)
        {
            D.playing = false;
            if (b == ParticleSystemStopBehavior.StopEmittingAndClear) D.clearRequest = true;
            D.version++;
            if (withChildren) foreach (var c in Children()) c.Stop(false, b);
        }
        public void Clear() => Clear(true);
        /// <summary>
        /// Requests a clear without changing the playing flag.
        /// </summary>
        public void Clear(bool withChildren) { D.clearRequest = true; D.version++; }
        /// <summary>Pause: stop simulating WITHOUT flagging a clear.</summary>
        public void Pause() { D.playing = false; D.version++; }
        public void Emit(int count) { D.burstEmit += count; D.version++; }
        public void Simulate(float t) { }

        /// <summary>
        /// GetComponentsInChildren(true) includes inactive objects and this component itself, so
        /// self is filtered out.
        /// </summary>
        private IEnumerable<ParticleSystem> Children()
        {
            foreach (var c in GetComponentsInChildren<ParticleSystem>(true))
                if (c != this) yield return c;
        }

        internal override void EngineAwake()
        {
            // Makes sure a ParticleSystemRenderer sits beside the system before it is tracked.
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            IxnoDor.Bridge.Track(this);
        }

        internal override void EngineEnable()
        {
            // Starts playback on each enable when playOnAwake is set and the system is not already
            // playing. Play(false) starts only this system; descendants are not started from here.
            if (D.playOnAwake && !D.playing) Play(false);
        }

        // ===== Unity-shaped value types and module handles =====
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            /// <summary>
            /// The implicit float conversion below uses this constructor, so `startSpeed = 5f`
            /// yields Constant mode with every constant set to 5.
            /// </summary>
            public MinMaxCurve(float c) { mode = ParticleSystemCurveMode.Constant; constant = constantMin = constantMax = c; curveMultiplier = 1; curve = curveMin = curveMax = null; }
            /// <summary>
            /// constant mirrors the maximum, so code reading only constant sees the upper value.
            /// </summary>
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; curveMultiplier = 1; curve = curveMin = curveMax = null; }
            /// <summary>
            /// The constant fields are set to the multiplier, so constant-based reads see it.
            /// </summary>
            public MinMaxCurve(float mult, AnimationCurve c) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = mult; curve = c; constant = constantMin = constantMax = mult; curveMin = curveMax = null; }
            public static implicit operator MinMaxCurve(float c) => new(c);
            /// <summary>
            /// Min and Max pick the value by mode: TwoConstants uses the pair, Curve uses
            /// curveMultiplier, and any other mode uses constant. For example, new MinMaxCurve(2,
            /// 5) gives Min 2 and Max 5.
            /// </summary>
            internal float Min => mode == ParticleSystemCurveMode.TwoConstants ? constantMin : mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constant;
            internal float Max => mode == ParticleSystemCurveMode.TwoConstants ? constantMax : mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constant;
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color c) { mode = ParticleSystemGradientMode.Color; color = colorMin = colorMax = c; gradient = gradientMin = gradientMax = null; }
            /// <summary>
            /// color takes the second colour, so readers of color alone get colorMax.
            /// </summary>
            public MinMaxGradient(Color a, Color b) { mode = ParticleSystemGradientMode.TwoColors; colorMin = a; colorMax = b; color = b; gradient = gradientMin = gradientMax = null; }
            /// <summary>
            /// Gradient mode leaves the plain colours at white.
            /// </summary>
            public MinMaxGradient(Gradient g) { mode = ParticleSystemGradientMode.Gradient; gradient = g; color = colorMin = colorMax = Color.white; gradientMin = gradientMax = null; }
            public static implicit operator MinMaxGradient(Color c) => new(c);
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
        }

        public struct MainModule
        {
            private readonly Data d; private bool _prewarm;
            internal MainModule(Data d) { this.d = d; }
            public float duration { get => d.duration; set { d.duration = value; d.version++; } }
            public bool loop { get => d.loop; set { d.loop = value; d.version++; } }
            /// <summary>
            /// This setter does not bump version; EngineEnable reads playOnAwake directly.
            /// </summary>
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set { d.startLifetime = value; d.version++; } }
            /// <summary>
            /// The getter reports Max, and the setter replaces the whole curve with a constant. A
            /// (2,5) lifetime reads 5, and setting 3 makes it Constant 3.
            /// </summary>
            public float startLifetimeMultiplier { get => d.startLifetime.Max; set { d.startLifetime = value; d.version++; } }
            public MinMaxCurve startSpeed { get => d.startSpeed; set { d.startSpeed = value; d.version++; } }
            public MinMaxCurve startSize { get => d.startSize; set { d.startSize = value; d.version++; } }
            public float startSizeMultiplier { get => d.startSize.Max; set { d.startSize = value; d.version++; } }
            public MinMaxCurve startRotation { get => d.startRotation; set { d.startRotation = value; d.version++; } }
            public MinMaxCurve startDelay { get => d.startDelay; set { d.startDelay = value; d.version++; } }
            public MinMaxGradient startColor { get => d.startColor; set { d.startColor = value; d.version++; } }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set { d.gravityModifier = value; d.version++; } }
            public int maxParticles { get => d.maxParticles; set { d.maxParticles = value; d.version++; } }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set { d.simulationSpace = value; d.version++; } }
            public float simulationSpeed { get => d.simulationSpeed; set { d.simulationSpeed = value; d.version++; } }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set { d.scalingMode = value; d.version++; } }
            /// <summary>Unity prewarm: start as if the system had already been running.
            /// Stored on this module handle only.</summary>
            public bool prewarm { readonly get => _prewarm; set => _prewarm = value; }
        }
        public struct EmissionModule
        {
            private readonly Data d;
            internal EmissionModule(Data d) { this.d = d; }
            public bool enabled { get => d.emissionEnabled; set { d.emissionEnabled = value; d.version++; } }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set { d.rateOverTime = value; d.version++; } }
            public float rateOverTimeMultiplier { get => d.rateOverTime.Max; set { d.rateOverTime = value; d.version++; } }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set { d.rateOverDistance = value; d.version++; } }
            public void SetBursts(Burst[] b) { }
        }
        public struct Burst { public Burst(float t, short c) { } public Burst(float t, short a, short b) { } }

        public struct ShapeModule
        {
            private readonly Data d; private Vector3 _position, _rotation;
            internal ShapeModule(Data d) { this.d = d; }
            public bool enabled { get => d.shapeEnabled; set { d.shapeEnabled = value; d.version++; } }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set { d.shapeType = value; d.version++; } }
            public float angle { get => d.angle; set { d.angle = value; d.version++; } }
            public float radius { get => d.radius; set { d.radius = value; d.version++; } }
            public float arc { get => d.arc; set { d.arc = value; d.version++; } }
            public Vector3 scale { get => d.scale; set { d.scale = value; d.version++; } }
            public Vector3 position { readonly get => _position; set => _position = value; }
            public Vector3 rotation { readonly get => _rotation; set => _rotation = value; }
            }
        public struct ColorOverLifetimeModule
        {
            private readonly Data d;
            internal ColorOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.colEnabled; set { d.colEnabled = value; d.version++; } }
            public MinMaxGradient color { get => d.colGradient; set { d.colGradient = value; d.version++; } }
            }
        public struct SizeOverLifetimeModule
        {
            private readonly Data d;
            internal SizeOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.sizeEnabled; set { d.sizeEnabled = value; d.version++; } }
            public MinMaxCurve size { get => d.sizeCurve; set { d.sizeCurve = value; d.version++; } }
            /// <summary>
            /// Changes only the multiplier and leaves the mode, curve and constants as they were.
            /// </summary>
            public float sizeMultiplier { get => d.sizeCurve.curveMultiplier; set { var c = d.sizeCurve; c.curveMultiplier = value; d.sizeCurve = c; d.version++; } }
        }
        public struct ForceOverLifetimeModule
        {
            private readonly Data d;
            internal ForceOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.forceEnabled; set { d.forceEnabled = value; d.version++; } }
            public MinMaxCurve x { get => d.fx; set { d.fx = value; d.version++; } }
            public MinMaxCurve y { get => d.fy; set { d.fy = value; d.version++; } }
            public MinMaxCurve z { get => d.fz; set { d.fz = value; d.version++; } }
            public ParticleSystemSimulationSpace space { get => d.forceSpace; set { d.forceSpace = value; d.version++; } }
        }
        public struct VelocityOverLifetimeModule
        {
            private readonly Data d;
            internal VelocityOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.velEnabled; set { d.velEnabled = value; d.version++; } }
            public MinMaxCurve x { get => d.vx; set { d.vx = value; d.version++; } }
            public MinMaxCurve y { get => d.vy; set { d.vy = value; d.version++; } }
            public MinMaxCurve z { get => d.vz; set { d.vz = value; d.version++; } }
            public ParticleSystemSimulationSpace space { get => d.velSpace; set { d.velSpace = value; d.version++; } }
        }
        public struct NoiseModule
        {
            private readonly Data d; private MinMaxCurve _scrollSpeed; private int _octaveCount;
            internal NoiseModule(Data d) { this.d = d; }
            public bool enabled { get => d.noiseEnabled; set { d.noiseEnabled = value; d.version++; } }
            /// <summary>
            /// Strength is stored as one float: the setter keeps value.Max and the getter rewraps
            /// it as a constant. Setting (0.5, 2) reads back as Constant 2.
            /// </summary>
            public MinMaxCurve strength { get => d.noiseStrength; set { d.noiseStrength = value.Max; d.version++; } }
            public MinMaxCurve scrollSpeed { readonly get => _scrollSpeed; set => _scrollSpeed = value; }
            public float strengthMultiplier { get => d.noiseStrength; set { d.noiseStrength = value; d.version++; } }
            public int octaveCount { readonly get => _octaveCount; set => _octaveCount = value; }
            public float frequency { get => d.noiseFrequency; set { d.noiseFrequency = value; d.version++; } }
        }
    }

    internal static class Primitives
    {
        /// <summary>
        /// Builds a named GameObject with a MeshFilter whose Mesh records the primitive kind, a
        /// MeshRenderer sharing Material.DefaultLit, and a collider chosen by type.
        /// </summary>
        public static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mf = go.AddComponent<MeshFilter>();
            mf.mesh = new Mesh { Primitive = type, name = type.ToString() };
            var mr = go.AddComponent<MeshRenderer>();
            // Assigned as shared, so a later read of material clones it instead of editing the
            // default.
            mr.sharedMaterial = Material.DefaultLit;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // Cylinders get a CapsuleCollider as an approximation.
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break; // cylinder collider approx
                // Flat shapes get a MeshCollider sized as a thin box: 10x10 for Plane and 1x1 for
                // Quad, with a near-zero third axis.
                case PrimitiveType.Plane: { var mc = go.AddComponent<MeshCollider>(); mc.LocalSize = new Vector3(10f, 0.001f, 10f); break; }
                case PrimitiveType.Quad: { var mc = go.AddComponent<MeshCollider>(); mc.LocalSize = new Vector3(1f, 1f, 0.001f); break; }
            }
            return go;
        }
    }

    public sealed class Font : Object { }
    /// <summary>Minimal GUIContent / GUIStyle / GUISkin surface (font, fontSize,
    /// normal.textColor, etc).</summary>
    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string t) { text = t; }
        /// <summary>
        /// Returns a new object on every access, so edits to one never reach another caller.
        /// </summary>
        public static GUIContent none => new("");
    }
    public sealed class GUIStyleState { public Texture2D background; public Color textColor = new(0.9f, 0.9f, 0.9f, 1f); }
    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
        /// <summary>
        /// horizontal and vertical are the summed insets on each axis, so (2,3,4,5) gives 5 and 9.
        /// </summary>
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public FontStyle fontStyle;
        public Font font;
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public bool clipping;
        public GUIStyle() { }
        /// <summary>
        /// A null source leaves the defaults. normal and padding are rebuilt as new objects, so
        /// editing the copy's text colour or padding leaves the source untouched.
        /// </summary>
        public GUIStyle(GUIStyle o) { if (o == null) return; fontSize = o.fontSize; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText; fontStyle = o.fontStyle; font = o.font; normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background }; padding = new RectOffset(o.padding.left, o.padding.right, o.padding.top, o.padding.bottom); }
        public static GUIStyle none => new();
        /// <summary>
        /// Null content or null text is measured as an empty string; CalcSize passes width 0, while
        /// CalcHeight passes the given width and keeps only the height.
        /// </summary>
        public Vector2 CalcSize(GUIContent c) => IxnoDor.GuiCanvas.Measure(c?.text ?? "", this, 0f);
        public float CalcHeight(GUIContent c, float width) => IxnoDor.GuiCanvas.Measure(c?.text ?? "", this, width).y;
    }
    public sealed class GUISkin : Object
    {
        public Font font;
        /// <summary>
        /// The skin's label style word-wraps and uses light grey text.
        /// </summary>
        public GUIStyle label = new() { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box = new() { alignment = TextAnchor.UpperCenter };
        public GUIStyle button = new() { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>The active GUI Event.</summary>
    public sealed class Event
    {
        public KeyCode keyCode;
        public bool shift, control, alt;
        public EventType type = EventType.Repaint;
        /// <summary>
        /// Use marks the event as consumed by switching its type to Used.
        /// </summary>
        public void Use() => type = EventType.Used;
        /// <summary>
        /// Starts as a default Repaint event; only code in this assembly can replace it.
        /// </summary>
        public static Event current { get; internal set; } = new Event();
    }
}
