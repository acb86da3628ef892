/*
 * Renders realtime convolution reflections with Steam Audio for up to MAX_SOURCES sounds at a
 * time. Tick runs with the listener transform: it initialises the native objects once, schedules
 * geometry rebuilds from scene colliders, and publishes the listener pose and slot positions under
 * _snapLock. SimLoop, on its own thread, copies that snapshot and runs the reflection simulation
 * under _simLock while adapting the ray count to measured run time. BuildScene takes the same
 * _simLock to swap scenes, so a scene is never released while it is being traced. MixInto applies
 * the reflection mixer, decodes the ambisonic result to binaural stereo and adds it, scaled by
 * Level, into an interleaved buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Phonon;
using Debug = UnityEngine.Debug;

namespace PathwayToMiririx.Audio.SteamAudio;

/// <summary>
/// Convolution reflections: a realtime simulation on a worker thread,
/// mixed in as decoded ambisonics
/// </summary>
public static class SteamAudioReflections
{
    /// <summary>
    /// Reflection level from "-reflectlevel" on the command line; else 2.5
    /// </summary>
    static float ReadLevel() {
        string[] a = Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(a, "-reflectlevel");
        // Falls back to 2.5 when the flag is absent, is the last argument, or its value does not
        // parse; invariant culture means "1.5" reads as one and a half whatever the system locale.
        if (i < 0 || i + 1 >= a.Length
            || !float.TryParse(a[i + 1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float v))
            return 2.5f;
        return v;
    }

    /// <summary>
    /// Sizes Sources, _slotPos, _slotOn and the simulator's maxNumSources, so at most this many
    /// voices reflect at once.
    /// </summary>
    public const int MAX_SOURCES = 12;
    /// <summary>IR length (s)</summary>
    public const float DURATION = 1.2f;
    /// <summary>1st-order ambisonics</summary>
    const int ORDER = 1;
    /// <summary>(order+1)² channels for the reflection IR</summary>
    const int CHANNELS = 4;
    /// <summary>Most rays cast per run</summary>
    const int RAYS = 4096;
    /// <summary><see cref="_rays"/> halves when the run average is over SLOW_MS, doubles when under FAST_MS</summary>
    const double SLOW_MS = 60, FAST_MS = 30;
    /// <summary>
    /// Exponential moving average of run time in ms, written only by the worker; it drives both the
    /// ray adaptation and the worker's sleep length.
    /// </summary>
    static double _avgMs;
    const int BOUNCES = 8;
    /// <summary>Reflection reach (m)</summary>
    const float REACH = 70f;

    /// <summary>
    /// Read once when the type initialises; both Tick and Init check it, so "-noreflect" turns
    /// everything off before any native object is made.
    /// </summary>
    public static bool Enabled =
        System.Array.IndexOf(Environment.GetCommandLineArgs(), "-noreflect") < 0;
    /// <summary>Scale on the convolved reflections</summary>
    public static float Level = ReadLevel();

    /// <summary>Pauses the simulation worker</summary>
    public static volatile bool Paused;
    /// <summary>
    /// Simulator handle created in Init; BuildScene and the worker both use it, always under
    /// _simLock when setting a scene or running.
    /// </summary>
    static nint _sim;
    /// <summary>Source handle per reflection slot</summary>
    internal static readonly nint[] Sources = new nint[MAX_SOURCES];
    /// <summary>Held while the simulation runs; the scene swap takes it too</summary>
    static readonly object _simLock = new();
    /// <summary>
    /// Indexed by slot; Assign writes these on the main thread and the worker copies them, both
    /// under _snapLock.
    /// </summary>
    static readonly IPLVector3[] _slotPos = new IPLVector3[MAX_SOURCES];
    static readonly bool[] _slotOn = new bool[MAX_SOURCES];
    static readonly object _snapLock = new();
    /// <summary>
    /// Currently committed scene; zero until the first successful build, and the worker skips
    /// tracing while it is zero.
    /// </summary>
    static nint _scene;
    static nint _decode;
    static Thread _thread;
    /// <summary>
    /// Makes Init one-shot: after any attempt, later calls just return Ready, so a failed init is
    /// not retried.
    /// </summary>
    static bool _initTried;
    /// <summary>
    /// Listener pose in Steam Audio space; written by Tick and read by the worker and MixInto, each
    /// under _snapLock.
    /// </summary>
    static IPLCoordinateSpace3 _listener;
    /// <summary>On a scene change the geometry is built after 2.5 s,
    /// again 10 s later, again 30 s after that, then no more.</summary>
    static int _sceneHandle = -1;
    static float _sceneStart;
    /// <summary>
    /// A _nextBuild of -1 means no build is pending for the current scene.
    /// </summary>
    static float _nextBuild = -1f, _nextAssign;
    static float _nextReport;
    /// <summary>
    /// Builds done in the current scene; Tick increments it after BuildScene returns, so it is 0
    /// during the first build.
    /// </summary>
    static int _builds;
    /// <summary>
    /// Solid count of the last build, compared in BuildScene to skip unchanged rebuilds.
    /// </summary>
    static int _lastColliders;
    static readonly List<SteamAudioVoice> _cands = new();
    /// <summary>
    /// Written by the worker without a lock and only read for the periodic report.
    /// </summary>
    public static double LastRunMs;
    public static int Runs;
    /// <summary>
    /// Current rays per run; SimLoop keeps it at 1024, 2048 or 4096 by halving and doubling from
    /// RAYS.
    /// </summary>
    static int _rays = RAYS;

    static readonly IPLMaterial Stone  = new(0.05f, 0.07f, 0.08f, 0.05f, 0.015f, 0.002f, 0.001f);
    static readonly IPLMaterial Rock   = new(0.13f, 0.20f, 0.24f, 0.10f, 0.015f, 0.002f, 0.001f);
    static readonly IPLMaterial Plaster= new(0.12f, 0.06f, 0.04f, 0.05f, 0.056f, 0.056f, 0.004f);
    static readonly IPLMaterial Wood   = new(0.11f, 0.07f, 0.06f, 0.20f, 0.070f, 0.014f, 0.005f);
    static readonly IPLMaterial Foliage= new(0.30f, 0.45f, 0.60f, 0.70f, 0.300f, 0.150f, 0.050f);
    static readonly IPLMaterial Earth  = new(0.35f, 0.45f, 0.55f, 0.50f, 0.010f, 0.005f, 0.002f);
    /// <summary>
    /// Array order defines the indices MaterialOf returns: Stone 0, Rock 1, Plaster 2, Wood 3,
    /// Foliage 4, Earth 5.
    /// </summary>
    static readonly IPLMaterial[] Materials =
        { Stone, Rock, Plaster, Wood, Foliage, Earth };

    /// <summary>Unity vector to Steam Audio space (x,y,-z)</summary>
    internal static IPLVector3 SA(Vector3 v) => new(v.x, v.y, -v.z);

    /// <summary>
    /// True only after every Init step succeeded and the worker started; MixInto does nothing until
    /// then.
    /// </summary>
    public static bool Ready { get; private set; }
    public static int IrSize { get; private set; }
    public static nint Mixer { get; private set; }
    /// <summary>
    /// One-frame buffers of 4 ambisonic and 2 stereo channels, reused by every MixInto call.
    /// </summary>
    static IPLAudioBuffer _ambi, _stereo;
    static float[] _stereoInter;
    /// <summary>
    /// Pins _stereoInter so its address can be passed to the native interleave call.
    /// </summary>
    static GCHandle _stereoHandle;

    /// <summary>
    /// Creates simulator, sources, mixer, decoder, buffers and worker in that order; any failed
    /// step logs and returns false, and since _initTried is already set, reflections stay off for
    /// the session.
    /// </summary>
    static bool Init() {
        if (_initTried) return Ready;
        _initTried = true;
        if (!Enabled || !SteamAudioEngine.Init()) return false;
        try {
            nint ctx = SteamAudioEngine.Context;
            // Impulse response length in samples, truncated: 1.2 s at 48000 Hz gives 57600.
            IrSize = (int)(DURATION * SteamAudioEngine.SampleRate);
            IPLAudioSettings audio = new() {
                samplingRate = SteamAudioEngine.SampleRate,
                frameSize = SteamAudioEngine.FrameSize
            };

            // REALTIME: rays traced on our own worker thread
            IPLSimulationSettings sim = new() {
                flags = IPLSimulationFlags.IPL_SIMULATIONFLAGS_REFLECTIONS,
                sceneType = IPLSceneType.IPL_SCENETYPE_DEFAULT,
                reflectionType = IPLReflectionEffectType.IPL_REFLECTIONEFFECTTYPE_CONVOLUTION,
                // Convolution only
                maxNumOcclusionSamples = 1,
                maxNumRays = RAYS,
                numDiffuseSamples = 32,
                maxDuration = DURATION,
                maxOrder = ORDER,
                maxNumSources = MAX_SOURCES,
                numThreads = 1,
                rayBatchSize = 1,
                numVisSamples = 1,
                samplingRate = SteamAudioEngine.SampleRate,
                frameSize = SteamAudioEngine.FrameSize
            };
            // maxNumRays caps the ray count; each run passes _rays, which may be lower.
            if (iplSimulatorCreate(ctx, ref sim, out _sim) != IPLerror.IPL_STATUS_SUCCESS) {
                Debug.LogWarning("[REFLECT] simulator create failed"); return false;
            }

            IPLSourceSettings src = new() {
                flags = IPLSimulationFlags.IPL_SIMULATIONFLAGS_REFLECTIONS
            };
            // One source per slot, each added to the simulator; the commit below makes the added
            // sources take effect.
            for (int i = 0; i < MAX_SOURCES; i++) {
                if (iplSourceCreate(_sim, ref src, out Sources[i])
                        != IPLerror.IPL_STATUS_SUCCESS) {
                    Debug.LogWarning("[REFLECT] source create failed"); return false;
                }
                iplSourceAdd(Sources[i], _sim);
            }
            iplSimulatorCommit(_sim);

            IPLReflectionEffectSettings fx = new() {
                type = IPLReflectionEffectType.IPL_REFLECTIONEFFECTTYPE_CONVOLUTION,
                irSize = IrSize,
                numChannels = CHANNELS
            };
            // The mixer uses the same irSize and channel count that MixInto passes in its effect
            // params.
            if (iplReflectionMixerCreate(ctx, ref audio, ref fx, out nint mixer)
                    != IPLerror.IPL_STATUS_SUCCESS) {
                Debug.LogWarning("[REFLECT] mixer create failed"); return false;
            }
            Mixer = mixer;

            // Decode the ambisonic mix to binaural stereo
            IPLSpeakerLayout layout = new() {
                type = IPLSpeakerLayoutType.IPL_SPEAKERLAYOUTTYPE_STEREO, numSpeakers = 2
            };
            IPLAmbisonicsDecodeEffectSettings dec = new() {
                speakerLayout = layout, hrtf = SteamAudioEngine.HRTF, maxOrder = ORDER
            };
            if (iplAmbisonicsDecodeEffectCreate(ctx, ref audio, ref dec, out _decode)
                    != IPLerror.IPL_STATUS_SUCCESS) {
                Debug.LogWarning("[REFLECT] decode create failed"); return false;
            }
            // Sized to one engine frame, which is why MixInto rejects buffers of any other frame
            // count.
            iplAudioBufferAllocate(ctx, CHANNELS, SteamAudioEngine.FrameSize, out _ambi);
            iplAudioBufferAllocate(ctx, 2, SteamAudioEngine.FrameSize, out _stereo);
            _stereoInter = new float[SteamAudioEngine.FrameSize * 2];
            _stereoHandle = GCHandle.Alloc(_stereoInter, GCHandleType.Pinned);

            // Background so it does not keep the process alive; below-normal priority keeps
            // tracing behind game and audio work.
            _thread = new Thread(SimLoop) {
                IsBackground = true, Name = "MiririxReflections", Priority = System.Threading.ThreadPriority.BelowNormal
            };
            _thread.Start();

            Ready = true;
            Debug.Log($"[REFLECT] ready: {MAX_SOURCES} sources, {DURATION} s, order {ORDER}, {RAYS} rays, level {Level}");
            return true;
        } catch (Exception e) {
            Debug.LogWarning("[REFLECT] init failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Called with the listener transform; a change in the active scene's handle resets the build
    /// count and schedules the first build 2.5 s later.
    /// </summary>
    public static void Tick(Transform ears) {
        if (!Enabled || ears == null) return;
        if (!Init()) return;
        Scene sc = SceneManager.GetActiveScene();
        int h = sc.handle;
        if (h != _sceneHandle) {
            _sceneHandle = h;
            _sceneStart = Time.realtimeSinceStartup;
            _builds = 0;
            _nextBuild = _sceneStart + 2.5f;
        }
        float now = Time.realtimeSinceStartup;
        if (_nextBuild > 0 && now >= _nextBuild) {
            BuildScene(sc.name);
            _builds++;
            // Build schedule per scene: first at start+2.5 s, second 10 s after that, third 30 s
            // after the second, then -1 stops further builds.
            _nextBuild = _builds == 1 ? now + 10 : _builds == 2 ? now + 30 : -1;
        }
        // Axes and origin are converted from Unity to Steam Audio space before the worker or
        // MixInto read them.
        lock (_snapLock) {
            _listener = new IPLCoordinateSpace3 {
                right = SA(ears.right),
                up = SA(ears.up),
                ahead = SA(ears.forward),
                origin = SA(ears.position)
            };
        }
        // Slots are reassigned at most every 0.2 s.
        if (now >= _nextAssign) {
            _nextAssign = now + 0.2f;
            Assign(ears.position);
        }
        // Logs every 5 s how many live voices hold a slot, with run count, last run time and
        // current rays.
        if (now >= _nextReport) {
            _nextReport = now + 5f;
            int live = 0;
            foreach (SteamAudioVoice v in SteamAudioVoice.Live)
                if (v != null && v.ReflSlot >= 0) live++;
            Debug.Log($"[REFLECT] {live} sounds reflecting, {Runs} runs, " +
                $"last {LastRunMs:0} ms, rays {_rays}");
        }
    }

    /// <summary>Hands the slots to playing voices in reach, ReflectFirst ones first, then nearest first</summary>
    static void Assign(Vector3 ears) {
        // Candidates are non-null, playing voices closer than REACH; squared distances are
        // compared, so 70 m becomes 4900.
        _cands.Clear();
        foreach (SteamAudioVoice v in SteamAudioVoice.Live) {
            if (v == null || !v.IsPlaying) continue;
            if ((v.transform.position - ears).sqrMagnitude >= REACH * REACH) continue;
            _cands.Add(v);
        }
        // ReflectFirst voices sort ahead of all others; within each group nearer voices come
        // first.
        _cands.Sort((a, b) => a.ReflectFirst != b.ReflectFirst
            ? (a.ReflectFirst ? -1 : 1)
            : (a.transform.position - ears).sqrMagnitude
                .CompareTo((b.transform.position - ears).sqrMagnitude));

        // Voices already holding a slot keep it
        bool[] used = new bool[MAX_SOURCES];
        // The first min(count, 12) sorted candidates form the keep set.
        int want = Math.Min(_cands.Count, MAX_SOURCES);
        var keep = new HashSet<SteamAudioVoice>();
        for (int i = 0; i < want; i++) keep.Add(_cands[i]);
        // Kept voices keep their current slot unless another voice already claimed that index;
        // every other slot holder is released to -1.
        foreach (SteamAudioVoice v in SteamAudioVoice.Live) {
            if (v == null) continue;
            int s = v.ReflSlot;
            if (s >= 0 && keep.Contains(v) && !used[s]) { used[s] = true; continue; }
            if (s >= 0) v.ReflSlot = -1;
        }
        // Voices in keep without a slot get the lowest free index, with EnsureReflection called
        // before the slot is set; the loop stops if no index is free.
        foreach (SteamAudioVoice v in keep) {
            if (v.ReflSlot >= 0) continue;
            int free = Array.IndexOf(used, false);
            if (free < 0) break;
            used[free] = true;
            v.EnsureReflection();
            v.ReflSlot = free;
        }

        // Slots are cleared and then re-marked only for kept voices, so a released slot is off in
        // the next worker snapshot.
        lock (_snapLock) {
            for (int i = 0; i < MAX_SOURCES; i++) _slotOn[i] = false;
            foreach (SteamAudioVoice v in keep) {
                if (v.ReflSlot < 0) continue;
                _slotOn[v.ReflSlot] = true;
                _slotPos[v.ReflSlot] = SA(v.transform.position);
            }
        }
    }

    /// <summary>Index into <see cref="Materials"/></summary>
    static int MaterialOf(GameObject go, bool outdoorScene) {
        // Matched on the object's own name and its parent's
        Transform p = go.transform.parent;
        // Object and parent names are joined and lowercased, and the first matching rule wins: a
        // "Tree" under a "Ground" parent is Foliage, and "House Floor" is Plaster, not Stone.
        string name = (go.name + " " + (p != null ? p.name : "")).ToLowerInvariant();
        if (name.Contains("house")) return 2; // Plaster
        if (name.Contains("tree") || name.Contains("trunk") || name.Contains("clump") ||
            name.Contains("hedge") || name.Contains("bush") ||
            name.Contains("canopy") || name.Contains("thorn")) return 4; // Foliage
        if (name.Contains("ground") || name.Contains("floor") || name.Contains("land") ||
            name.Contains("field") || name.Contains("road") || name.Contains("street") ||
            name.Contains("path"))
            return outdoorScene ? 5 : 0; // Earth outdoors, else Stone
        if (name.Contains("rock") || name.Contains("boulder") || name.Contains("cliff") ||
            name.Contains("cave")) return 1; // Rock
        if (name.Contains("door") || name.Contains("gate") || name.Contains("palisade") ||
            name.Contains("fence") || name.Contains("hut")) return 3; // Wood
        return 0; // Stone
    }

    /// <summary>Every active solid collider as a box with per-triangle
    /// materials in a fresh scene, swapped in under the simulation lock.
    /// Skipped when the solid count has not changed since the last build</summary>
    static void BuildScene(string sceneName) {
        var time = Time.realtimeSinceStartup;
        // Outdoor is decided by case-sensitive substrings of the scene name.
        var outdoor =
            sceneName.Contains("Forest") || sceneName.Contains("Approach") ||
            sceneName.Contains("Village") || sceneName.Contains("Summit");
        var verts = new List<IPLVector3>();
        var tris = new List<IPLTriangle>();
        // One material index per triangle
        var mats = new List<int>();
        var solids = 0;

        Vector3[] C = new Vector3[8];
        foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            // Skips disabled, trigger and inactive colliders, character controllers, anything with
            // a Rigidbody on it or above it, and anything under a root tagged Player.
            if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
            if (c is CharacterController) continue;
            if (c.GetComponentInParent<Rigidbody>() != null) continue;
            Transform root = c.transform.root;
            if (root != null && root.CompareTag("Player")) continue;
            Bounds b = c.bounds;
            // Anything under 0.6 m in every axis is left out
            Vector3 ext = b.size;
            float mx = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
            if (mx < 0.6f) continue;

            // Box colliders get their exact rotated and scaled corners; other shapes use their
            // world axis-aligned bounds. Both fill C in the same order, index = 4·x + 2·y + z with
            // each bit 1 on the high side, which Faces relies on.
            if (c is BoxCollider box)
            {
                Vector3 h = box.size * 0.5f, cc = box.center;
                Transform t = box.transform;
                int i = 0;
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        C[i++] = t.TransformPoint(cc + new Vector3(h.x*x, h.y*y, h.z*z));
            }
            else
            {
                Vector3 lo = b.min, hi = b.max;
                for (int i = 0, a = 0; a < 2; a++) for (int bb = 0; bb < 2; bb++) for (int g = 0; g < 2; g++)
                    C[i++] = new Vector3(a==0?lo.x:hi.x, bb==0?lo.y:hi.y, g==0?lo.z:hi.z);
            }
            AddBox(C, MaterialOf(c.gameObject, outdoor), verts, tris, mats);
            solids++;
        }
        // Only the count is compared, so moved colliders with the same count are not rebuilt; the
        // first build in a scene (_builds 0) is never skipped.
        if (solids == _lastColliders && _builds > 0) { Debug.Log($"[REFLECT] {sceneName}: unchanged ({solids} solids)"); return; }
        _lastColliders = solids;
        // With no triangles the previous scene stays in the simulator, though _lastColliders has
        // already been updated.
        if (tris.Count == 0) return;

        nint scene = IntPtr.Zero, mesh = IntPtr.Zero;
        IPLVector3[] vArr = verts.ToArray();
        IPLTriangle[] tArr = tris.ToArray();
        int[] mArr = mats.ToArray();
        // Arrays are pinned so the native mesh creation reads fixed addresses; they are freed in
        // finally once creation is done.
        var pinV = GCHandle.Alloc(vArr, GCHandleType.Pinned);
        var pinT = GCHandle.Alloc(tArr, GCHandleType.Pinned);
        var pinM = GCHandle.Alloc(mArr, GCHandleType.Pinned);
        var pinMat = GCHandle.Alloc(Materials, GCHandleType.Pinned);
        try
        {
            IPLSceneSettings ss = new() { type = IPLSceneType.IPL_SCENETYPE_DEFAULT };
            if (iplSceneCreate(SteamAudioEngine.Context, ref ss, out scene)
                    != IPLerror.IPL_STATUS_SUCCESS) { Debug.LogWarning("[REFLECT] scene create failed"); return; }
            IPLStaticMeshSettings ms = new() {
                numVertices = vArr.Length, numTriangles = tArr.Length,
                numMaterials = Materials.Length,
                vertices = pinV.AddrOfPinnedObject(),
                triangles = pinT.AddrOfPinnedObject(),
                materialIndices = pinM.AddrOfPinnedObject(),
                materials = pinMat.AddrOfPinnedObject()
            };
            if (iplStaticMeshCreate(scene, ref ms, out mesh)
                    != IPLerror.IPL_STATUS_SUCCESS) {
                Debug.LogWarning("[REFLECT] mesh create failed");
                // On mesh failure the new scene is released and the simulator keeps the old one.
                iplSceneRelease(ref scene); return;
            }
            iplStaticMeshAdd(mesh, scene);
            iplSceneCommit(scene);
        } finally {
            pinV.Free(); pinT.Free(); pinM.Free(); pinMat.Free();
        }

        // Free the old one WHILE nothing traces
        lock (_simLock) {
            iplSimulatorSetScene(_sim, scene);
            iplSimulatorCommit(_sim);
            nint killS = _scene;
            _scene = scene;
            if (killS != System.IntPtr.Zero) iplSceneRelease(ref killS);
        }
        // The mesh handle is released after the mesh has been added to the committed scene.
        iplStaticMeshRelease(ref mesh);
        var built = Time.realtimeSinceStartup;
        Debug.Log($"[REFLECT] {sceneName}: {solids} solids, {tArr.Length} triangles, built in {(built-time)*1000f:0} ms");
    }

    /// <summary>
    /// Each row lists a face's four corners in order around it: rows in pairs are the low and high
    /// x, y and z faces, using C's bit layout.
    /// </summary>
    static readonly int[][] Faces = {
        new[]{0,1,3,2}, new[]{4,6,7,5}, new[]{0,4,5,1}, new[]{2,3,7,6}, new[]{0,2,6,4}, new[]{1,5,7,3}
    };

    /// <summary>One box = 8 corners = 12 triangles,
    /// each wound so its normal points away from the box centre.</summary>
    static void AddBox(Vector3[] c, int mat, List<IPLVector3> verts, List<IPLTriangle> tris, List<int> mats) {
        // Base offset of this box's corners in verts; the triangle indices are stored relative to
        // the whole list.
        int b = verts.Count;
        Vector3 center = Vector3.zero;
        // Steam Audio conversion is linear, so converting the Unity-space average gives the centre
        // in Steam Audio space.
        for (int i = 0; i < 8; i++) { verts.Add(SA(c[i])); center += c[i]; }
        center /= 8f;
        IPLVector3 ct = SA(center);
        // Each quad splits into (f0,f1,f2) and (f0,f2,f3), and each triangle appends one material
        // so mats stays aligned with tris.
        foreach (int[] f in Faces) {
            Tri(b, f[0], f[1], f[2], verts, tris, ct);
            mats.Add(mat);
            Tri(b, f[0], f[2], f[3], verts, tris, ct);
            mats.Add(mat);
        }
    }

    /// <summary>
    /// Normal is (p−a)×(q−a), tested against the vector from box centre to triangle centroid; a
    /// negative dot swaps j and k. Example: a=(1,0,0), p=(1,1,0), q=(1,0,1), centre at origin gives
    /// n=(1,0,0) and d=(1,⅓,⅓), dot 1, order kept.
    /// </summary>
    static void Tri(int b, int i, int j, int k, List<IPLVector3> v,
            List<IPLTriangle> tris, IPLVector3 centre) {
        IPLVector3 a = v[b + i], p = v[b + j], q = v[b + k];
        float ex = p.x - a.x, ey = p.y - a.y, ez = p.z - a.z;
        float fx = q.x - a.x, fy = q.y - a.y, fz = q.z - a.z;
        float nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
        float dx = (a.x + p.x + q.x) / 3f - centre.x;
        float dy = (a.y + p.y + q.y) / 3f - centre.y;
        float dz = (a.z + p.z + q.z) / 3f - centre.z;
        bool ccw = nx * dx + ny * dy + nz * dz >= 0;
        tris.Add(ccw
            ? new IPLTriangle { i0 = b + i, i1 = b + j, i2 = b + k }
            : new IPLTriangle { i0 = b + i, i1 = b + k, i2 = b + j });
    }

    public static int RaysNow => _rays;

    /// <summary>
    /// Simulation inputs are built once; only each source's coordinate space changes per run.
    /// </summary>
    static void SimLoop() {
        IPLSimulationInputs input = new() {
            flags = IPLSimulationFlags.IPL_SIMULATIONFLAGS_REFLECTIONS,
            distanceAttenuationModel = new IPLDistanceAttenuationModel {
                type = IPLDistanceAttenuationModelType.IPL_DISTANCEATTENUATIONTYPE_DEFAULT,
                minDistance = 1.0f
            },
            airAbsorptionModel = new IPLAirAbsorptionModel { type = IPLAirAbsorptionModelType.IPL_AIRABSORPTIONTYPE_DEFAULT },
            directivity = new IPLDirectivity { dipoleWeight = 0, dipolePower = 1 },
            reverbScale0 = 1f, reverbScale1 = 1f, reverbScale2 = 1f,
            hybridReverbTransitionTime = 1f, hybridReverbOverlapPercent = 0.25f,
            numTransmissionRays = 1
        };
        // Local copies let _snapLock be released before the long run under _simLock.
        bool[] ons = new bool[MAX_SOURCES];
        IPLVector3[] poss = new IPLVector3[MAX_SOURCES];
        while (true)
        {
            try
            {
                IPLCoordinateSpace3 lis;
                lock (_snapLock) {
                    lis = _listener;
                    System.Array.Copy(_slotOn, ons, MAX_SOURCES);
                    System.Array.Copy(_slotPos, poss, MAX_SOURCES);
                }
                // Held for the whole setup and run, so BuildScene waits at most one run to swap
                // scenes.
                lock (_simLock) {
                // No scene loaded yet: nothing to trace
                if (_scene != System.IntPtr.Zero && !Paused) {
                IPLSimulationSharedInputs si = new() {
                    listener = lis,
                    numRays = _rays,
                    numBounces = BOUNCES,
                    duration = DURATION,
                    order = ORDER,
                    irradianceMinDistance = 1f
                };
                iplSimulatorSetSharedInputs(_sim,
                    IPLSimulationFlags.IPL_SIMULATIONFLAGS_REFLECTIONS, ref si);
                // Every slot's source is set each run; off slots sit at the listener's origin,
                // with fixed axes facing -z.
                for (int i = 0; i < MAX_SOURCES; i++) {
                    // Off slots get their source parked on the listener
                    input.source = new IPLCoordinateSpace3 {
                        right = new IPLVector3 { x = 1, y = 0, z = 0 },
                        up = new IPLVector3 { x = 0, y = 1, z = 0 },
                        ahead = new IPLVector3 { x = 0, y = 0, z = -1 },
                        origin = ons[i] ? poss[i] : lis.origin
                    };
                    iplSourceSetInputs(Sources[i], IPLSimulationFlags.IPL_SIMULATIONFLAGS_REFLECTIONS,
                        ref input);
                }
                long t0 = Stopwatch.GetTimestamp();
                iplSimulatorRunReflections(_sim);
                // Stopwatch ticks to ms: elapsed ticks × 1000 / ticks per second.
                LastRunMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                Runs++;
                // The first run seeds the average; after that, an average of 50 ms and a run of 80
                // ms give 53 ms.
                _avgMs = Runs == 1 ? LastRunMs : _avgMs * 0.9 + LastRunMs * 0.1;
                // Every 20 runs: an average of 65 ms at 4096 rays halves to 2048, and one under 30
                // ms at 1024 doubles to 2048.
                if (Runs % 20 == 0) {
                    int prev = _rays;
                    if (_avgMs > SLOW_MS && _rays > 1024) _rays /= 2;
                    else if (_avgMs < FAST_MS && _rays < RAYS) _rays *= 2;
                    if (_rays != prev) Debug.Log($"[REFLECT] runs average {_avgMs:0} ms: rays {prev} -> {_rays}");
                }
                }}
            }
            catch (Exception e) { Debug.LogWarning("[REFLECT] simulation: " + e.Message); }
            // The sleep runs after every loop, even when paused, with no scene, or after a logged
            // exception, so the loop keeps polling.
            System.Threading.Thread.Sleep(_avgMs > SLOW_MS ? 160 : 60);
        }
    }

    /// <summary>Adds the reflection mix, decoded to binaural stereo and scaled by <see cref="Level"/>, into an interleaved buffer</summary>
    public static void MixInto(float[] data, int channels) {
        // Adds nothing until Init has completed.
        if (!Ready || Mixer == System.IntPtr.Zero) return;
        int frames = data.Length / channels;
        // The buffer must hold exactly one engine frame: 2048 floats at 2 channels is 1024 frames.
        if (frames != SteamAudioEngine.FrameSize) return;

        IPLReflectionEffectParams fp = new() {
            type = IPLReflectionEffectType.IPL_REFLECTIONEFFECTTYPE_CONVOLUTION,
            numChannels = CHANNELS,
            irSize = IrSize
        };
        // The mixer output fills the 4-channel ambisonic buffer for this frame.
        iplReflectionMixerApply(Mixer, ref fp, ref _ambi);

        IPLCoordinateSpace3 lis;
        // The latest listener pose orients the decode, so reflections rotate with the head.
        lock (_snapLock) { lis = _listener; }
        IPLAmbisonicsDecodeEffectParams dp = new() {
            order = ORDER,
            hrtf = SteamAudioEngine.HRTF,
            orientation = lis,
            binaural = IPLbool.IPL_TRUE
        };
        iplAmbisonicsDecodeEffectApply(_decode, ref dp, ref _ambi, ref _stereo);
        // Interleaves into the pinned array as left, right pairs.
        iplAudioBufferInterleave(SteamAudioEngine.Context, ref _stereo,
            _stereoHandle.AddrOfPinnedObject());

        float level = Level;
        // The mix is added, not overwritten: channels 0 and 1 get left and right, a mono buffer
        // gets only left, and any further channels are left unchanged.
        for (int n = 0; n < frames; n++)
        {
            data[n * channels] += _stereoInter[n * 2] * level;
            if (channels > 1) data[n * channels + 1] += _stereoInter[n * 2 + 1] * level;
        }
    }
}
