using UnityEngine;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Audio
{
    /// <summary>Per-ground footfalls — the instrument. Drop in real
    /// recordings and set the ground move's SurfaceType; no other code
    /// changes.</summary>
    public static class Footsteps
    {
        /// <summary>
        /// The synthesized clips and the WAV header both use this rate. The dump writes GetData
        /// samples straight out, so the two must agree.
        /// </summary>
        const int SampleRate = 44100;

        static AudioClip _synthStepClip;       // ~80ms soft thud
        static AudioClip _synthBumpClip;       // the forest/rock stop sound
        static AudioClip _synthRustleClip;     // the leaf rustle against branches

        static System.Collections.Generic.Dictionary<PathwayToMiririx.Game.SurfaceType, AudioClip[]> _surfaceClips;
        static AudioSource _stepSrc, _bumpSrc, _bumpRecSrc, _rustleSrc;
        static float _lastRustleTime;   // global: one noise for a volley, not twenty
        static bool _initialized;

        /// <summary>Replaces the default Dirt surface for a whole scene (a
        /// cellar or other stonework interior), so untagged ground there
        /// plays the scene's own surface. A step with an explicit non-Dirt
        /// surface is unaffected.</summary>
        public static SurfaceType? DefaultSurfaceOverride;

        /// <summary>A place's own take pool: when set, it replaces the takes
        /// of every surface.</summary>
        public static UnityEngine.AudioClip[] WeatherPool;

        /// <summary>In the rain the dry tells don't belong: dead leaves and
        /// dead brush play as mud.</summary>
        public static bool RainSoaked;

        /// <summary>
        /// Used as both the room voice's volume and its bus baseline.
        /// </summary>
        const float ROOM_SEND = 0.04f;

        /// <summary>
        /// Runs once, before the first scene loads, so the sources exist before any scene object
        /// asks for a step.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            // A ground with drop-in numbered files (Footstep_Dirt_1..n) uses
            // them as a take pool; one without falls back to the ground's
            // single Footstep_Dirt, then to the synthesized step.
            _synthStepClip = MakeStepClip();
            _synthBumpClip = MakeBumpClip();
            _synthRustleClip = MakeRustleClip();
            // LoadOrSynth falls back to _synthStepClip, so MakeStepClip must run before this table
            // is built. If it ran later, a ground with no files would get a null take.
            _surfaceClips = new System.Collections.Generic.Dictionary<PathwayToMiririx.Game.SurfaceType, AudioClip[]>
            {
                [PathwayToMiririx.Game.SurfaceType.Dirt]       = LoadOrSynth("Audio/SFX/Footsteps/Footstep_Dirt"),
                [PathwayToMiririx.Game.SurfaceType.DeadLeaves] = LoadOrSynth("Audio/SFX/Footsteps/Footstep_DeadLeaves"),
                [PathwayToMiririx.Game.SurfaceType.DeadBrush]  = LoadOrSynth("Audio/SFX/Footsteps/Footstep_DeadBrush"),
                [PathwayToMiririx.Game.SurfaceType.Mud]        = LoadOrSynth("Audio/SFX/Footsteps/Footstep_Mud"),
                [PathwayToMiririx.Game.SurfaceType.Rocks]      = LoadOrSynth("Audio/SFX/Footsteps/Footstep_Rocks"),
                [PathwayToMiririx.Game.SurfaceType.Cobble]     = LoadOrSynth("Audio/SFX/Footsteps/Footstep_Cobble"),
                [PathwayToMiririx.Game.SurfaceType.Bones]      = LoadOrSynth("Audio/SFX/Footsteps/Footstep_Bones"),
            };
// The table is indexed directly here, so these four surfaces must stay in it.
Debug.Log($"[STEPS] leaves {_surfaceClips[PathwayToMiririx.Game.SurfaceType.DeadLeaves].Length}, mud {_surfaceClips[PathwayToMiririx.Game.SurfaceType.Mud].Length}, rocks {_surfaceClips[PathwayToMiririx.Game.SurfaceType.Rocks].Length}, dirt {_surfaceClips[PathwayToMiririx.Game.SurfaceType.Dirt].Length} step take(s)");
            // The forest-edge bump, when recorded, is a real take (one file);
            // the synthesized thud + rustle stand in until it grows more.
            var bumpRec = Resources.Load<AudioClip>("Audio/SFX/Impacts/WallBump");
            var bumpClip = bumpRec ?? _synthBumpClip;
            var rustleClip = Resources.Load<AudioClip>("Audio/SFX/Impacts/CanopyRustle") ?? _synthRustleClip;

            var go = new GameObject("[Footsteps]");
            // HideAndDontSave plus DontDestroyOnLoad keeps the host out of the hierarchy and alive
            // across scene loads. Every source is its child.
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);

            _stepSrc   = MakeSource(go, "Step", _synthStepClip, 0.32f);
            // The same steps, heard through the room: one quiet voice at
            // the player, reverbed by the submix — wet only, so it lands in
            // the hall, not at the boots (which the player also hears).
            _stepRoomSrc = MakeRoomSource(go);
            for (int ek = 0; ek < _echoSrc.Length; ek++)
                _echoSrc[ek] = MakeEchoSource(go, ek);
            _bumpSrc   = MakeSource(go, "Bump", bumpClip, 0.55f);
            // This source has no clip of its own; PlayBump hands each take to PlayOneShot.
            _bumpRecSrc = MakeSource(go, "BumpRecorded", null, 0.82f);
            _rustleSrc = MakeSource(go, "Rustle", rustleClip, 0.55f);

            // Set only after every source exists; each play method checks it first.
            _initialized = true;
            // Runs last, so the synthesized clips it reads are already built.
            MaybeDumpBumps();
        }

        /// <summary>The numbered take pool for a path (…_1 … _n, in order);
        /// the single file if only it is dropped in; the synthesized step
        /// if neither is there.</summary>
        static AudioClip[] LoadOrSynth(string resourcePath)
        {
            var list = new System.Collections.Generic.List<AudioClip>();
            // The numbering must run unbroken from _1: a missing _3 hides _4 onward, and takes
            // past _16 are never loaded. The result always holds at least one clip.
            for (int i = 1; i <= 16; i++)
            {
                var c = Resources.Load<AudioClip>($"{resourcePath}_{i}");
                if (c == null) break;
                list.Add(c);
            }
            if (list.Count == 0)
            {
                var c = Resources.Load<AudioClip>(resourcePath);
                list.Add(c != null ? c : _synthStepClip);
            }
            return list.ToArray();
        }

        static AudioSource MakeSource(GameObject host, string name, AudioClip clip, float baseline)
        {
            var child = new GameObject(name);
            child.transform.SetParent(host.transform);
            var src = child.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.loop = false;
            src.volume = baseline;
            var bound = child.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(baseline);
            return src;
        }

        /// <summary>
        /// The bare overload plays Dirt, so it also takes DefaultSurfaceOverride.
        /// </summary>
        public static void PlayStep() => PlayStep(PathwayToMiririx.Game.SurfaceType.Dirt);
        /// <summary>Plays one footstep take for the surface with a little
        /// pitch jitter, then its room and wall answers.</summary>
        public static void PlayStep(PathwayToMiririx.Game.SurfaceType surface)
        {
            if (!_initialized || _stepSrc == null) return;
            // Only the default Dirt step takes the scene's override; a
            // deliberate non-Dirt surface stands.
            if (surface == PathwayToMiririx.Game.SurfaceType.Dirt && DefaultSurfaceOverride.HasValue)
                surface = DefaultSurfaceOverride.Value;
            // Rain turns leaf litter and brush into mud.
            if (RainSoaked)
            {
                if (surface == PathwayToMiririx.Game.SurfaceType.DeadLeaves ||
                    surface == PathwayToMiririx.Game.SurfaceType.DeadBrush)
                    surface = PathwayToMiririx.Game.SurfaceType.Mud;
            }
            // A place's own take pool stands in for every surface; otherwise
            // the surface's takes, and the synthesized step last.
            AudioClip clip;
            // WeatherPool wins over every surface, including an overridden or rain-mapped one.
            if (WeatherPool != null && WeatherPool.Length > 0)
                clip = WeatherPool[UnityEngine.Random.Range(0, WeatherPool.Length)];
            else if (_surfaceClips != null && _surfaceClips.TryGetValue(surface, out var arr) && arr.Length > 0)
                clip = arr[UnityEngine.Random.Range(0, arr.Length)];
            else
                clip = _synthStepClip;
            // This one jittered pitch is handed to the room and wall voices, so all three play the
            // take at the same speed.
            _stepSrc.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            // StepGain scales only this direct take. The room send and the wall answers keep their
            // own levels.
            _stepSrc.PlayOneShot(clip, StepGain);
            PlayRoom(clip, _stepSrc.pitch);
            PlayWallEchoes(clip, _stepSrc.pitch);
            // The surface reported is the one after the override and the rain mapping, even when
            // WeatherPool supplied the clip.
            StepTaken?.Invoke(surface);
        }

        /// <summary>Raised after every step with the surface that was
        /// played.</summary>
        public static event System.Action<PathwayToMiririx.Game.SurfaceType> StepTaken;

        /// <summary>A random take for the surface, without playing it; null
        /// before the sounds are set up.</summary>
        public static AudioClip ClipFor(PathwayToMiririx.Game.SurfaceType surface)
        {
            // ClipFor ignores DefaultSurfaceOverride, RainSoaked and WeatherPool; it draws only
            // from the surface's own takes.
            if (!_initialized) return null;
            if (_surfaceClips == null || !_surfaceClips.TryGetValue(surface, out var arr) || arr.Length == 0)
                return _synthStepClip;
            return arr[UnityEngine.Random.Range(0, arr.Length)];
        }

        /// <summary>Gain applied to every footstep take.</summary>
        public static float StepGain = 1f;

        /// <summary>The step through the room. One source, following the
        /// player, fed wet-only through the SFX bus; it plays only in the
        /// scenes named in RoomEchoScenes.</summary>
        static AudioSource _stepRoomSrc;
        /// <summary>Scenes where a step is also played into the room.</summary>
        static readonly string[] RoomEchoScenes = { "Castle" };

        static AudioSource MakeRoomSource(GameObject host)
        {
            var child = new GameObject("StepRoom");
            child.transform.SetParent(host.transform);
            var src = child.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 3f;
            src.maxDistance = 20f;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.volume = ROOM_SEND;
            var bound = child.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(ROOM_SEND);
            var voice = SpatialSource.Ensure(src);
            if (voice != null) voice.WetOnly = true;
            return src;
        }

        /// <summary>The same step clip, fed to the room: pitch follows the
        /// step, so the hall sounds like the player's own walking.</summary>
        static void PlayRoom(AudioClip clip, float pitch)
        {
            if (_stepRoomSrc == null) return;
            // Only the scenes listed in RoomEchoScenes get the room send, and the check runs on
            // every step.
            if (System.Array.IndexOf(RoomEchoScenes, UnityEngine.SceneManagement.SceneManager
                    .GetActiveScene().name) < 0) return;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            // The room voice is moved to the player on every step, 0.1 above their position.
            _stepRoomSrc.transform.position = player.transform.position + Vector3.up * 0.1f;
            _stepRoomSrc.pitch = pitch;
            _stepRoomSrc.PlayOneShot(clip);
        }

        /// <summary>How far a wall may stand and still answer the step.
        /// Up to two faces carry the echo, the nearest two within this
        /// reach.</summary>
        const float ECHO_REACH = 3.5f;

        /// <summary>Ceiling of a wall answer's gain in the castle.</summary>
        const float ECHO_MAX_CASTLE = 0.056f;

        /// <summary>Ceiling of a wall answer's gain in every other scene.</summary>
        const float ECHO_MAX_ELSEWHERE = 0.07f;

        static float ECHO_MAX
        {
            get
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                if (scene == "Castle") return ECHO_MAX_CASTLE;
                return ECHO_MAX_ELSEWHERE;
            }
        }

        /// <summary>A collider narrower than this never answers.</summary>
        const float ECHO_MIN_SIZE = 1.5f;
        const float ECHO_EXTRA_DELAY = 0.018f;   // a stone face is slower to speak than air suggests
        const float ECHO_LOWPASS = 2500f;

        /// <summary>Two voices: a single one cross-faded under a sidestep,
        /// flipping hard left↔right mid-step; two stay role-separated
        /// (near face / far face).</summary>
        static readonly AudioSource[] _echoSrc = new AudioSource[2];
        static readonly RaycastHit[] _echoHits = new RaycastHit[8];
        static AudioSource MakeEchoSource(GameObject host, int n)
        {
            var child = new GameObject("StepEcho_" + n);
            child.transform.SetParent(host.transform);
            var src = child.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;   // positioned AT the wall — the tile names the bearing
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 4f;
            src.maxDistance = 20f;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            var lp = child.AddComponent<AudioLowPassFilter>();   // per instance, no global state
            lp.cutoffFrequency = ECHO_LOWPASS;
            lp.lowpassResonanceQ = 1f;   // the ghost should be one thing
            var bound = child.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            // ECHO_MAX is read here before the first scene loads. PlayWallEchoes sets the real
            // baseline on every play.
            bound.SetBaseline(ECHO_MAX);
            SpatialSource.Ensure(src);
            return src;
        }

        static readonly bool _logEchoes = System.Array.IndexOf(
            System.Environment.GetCommandLineArgs(), "-selftest") >= 0;

        /// <summary>The wall ghosts: rays in all eight directions find the
        /// nearest large faces around the player (enemies and the player's
        /// own colliders skipped); the step clip plays again from up to two
        /// of them, delayed by the round trip and quieter with distance.</summary>
        static void PlayWallEchoes(AudioClip clip, float pitch)
        {
            if (_echoSrc[0] == null || clip == null) return;
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p == null) return;
            // Only while an engaged enemy is near does anything answer the
            // step.
            if (!InSkirmish(p.transform.position)) return;
            // The rays leave at a fixed height of one metre.
            var origin = p.transform.position;
            // This is a world height, not one relative to the player, so the rays leave at y = 1
            // wherever the player stands.
            origin.y = 1f;
            // Scan all eight directions, then sort the hits by distance and
            // take the nearest two before any play.
            var nearPts = new System.Collections.Generic.List<(float d, Vector3 dir, Vector3 pt)>();
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                // Hits come back in no set order, and at most eight per ray fit in _echoHits.
                // Every ray reuses the same buffer.
                int n = Physics.RaycastNonAlloc(origin, dir, _echoHits, ECHO_REACH, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                Vector3 bestPt = default;
                for (int j = 0; j < n; j++)
                {
                    var col = _echoHits[j].collider;
                    if (col == null) continue;
                    if (col.transform.IsChildOf(p.transform)) continue;        // our own limbs/props
                    if (col.GetComponentInParent<ForestEnemyBase>() != null) continue;  // the foe's own voice, not an echo of it
                    if (Mathf.Max(col.bounds.size.x, col.bounds.size.z) < ECHO_MIN_SIZE) continue;
                    if (_echoHits[j].distance < best)   // RaycastNonAlloc preserves per-hit distances; scan for nearest non-skipped
                    {
                        best = _echoHits[j].distance;
                        bestPt = _echoHits[j].point;
                    }
                }
                // best keeps float.MaxValue when every hit was skipped, so that bearing adds no
                // candidate.
                if (best < ECHO_REACH)
                    nearPts.Add((best, dir, bestPt));
            }
            nearPts.Sort((a, b) => a.d.CompareTo(b.d));
            // At most two voices, and a direction is not spent twice: the
            // second voice is skipped while its bearing lies within 60° of
            // the first one's.
            int placed = 0;
            Vector3 firstDir = default;
            foreach (var (dist, dir, pt) in nearPts)
            {
                // The rays sit 45° apart, so this test rules out only the neighbouring bearings.
                // The second voice always comes from at least 90° off the first.
                if (placed == 1 && Vector3.Angle(firstDir, dir) < 60f) continue;
                var src = _echoSrc[placed];
                // Stand the ghost on the wall's hit point, down at the
                // player's height.
                src.transform.position = new Vector3(pt.x, 0.6f, pt.z);
                // The gain falls with the square of the remaining reach. At 1.75 m, a = 0.5 and
                // the baseline is a quarter of ECHO_MAX, which is 0.0175 outside the castle. At
                // the reach edge it falls to zero.
                float a = 1f - dist / ECHO_REACH;
                src.GetComponent<BoundAudioSource>().SetBaseline(ECHO_MAX * a * a);
                src.pitch = pitch;
                src.clip = clip;
                // Delayed by the round trip at the speed of sound, plus the
                // wall's own lag.
                src.PlayDelayed(ECHO_EXTRA_DELAY + 2f * dist / 343f);
                if (placed == 0) firstDir = dir;
                if (_logEchoes)
                    Debug.Log($"[ECHO] step answered from {dist:0.0} m, bearing {Vector3.SignedAngle(p.transform.forward, dir, Vector3.up):0}");
                if (++placed == _echoSrc.Length) break;
            }
        }

        /// <summary>True when an engaged enemy stands within
        /// SKIRMISH_RADIUS of the point, measured on the ground plane.</summary>
        static bool InSkirmish(Vector3 at)
        {
            var live = PathwayToMiririx.Game.ForestEnemyBase.Live;
            for (int i = 0; i < live.Count; i++)
            {
                var h = live[i];
                // Null entries and enemies that are not engaged are skipped.
                if (h == null || !h.Engaged) continue;
                var d = h.transform.position - at;
                d.y = 0f;
                // Only horizontal distance counts, and the test is inclusive: an engaged enemy
                // exactly 10 m away qualifies, whatever the height difference.
                if (d.magnitude <= SKIRMISH_RADIUS) return true;
            }
            return false;
        }

        /// <summary>The slip take for a surface: its own recorded file,
        /// else the rocks file, else the synthesized slip.</summary>
        public static UnityEngine.AudioClip SlipClip(PathwayToMiririx.Game.SurfaceType surface) =>
            MishapClip("Slip", surface, Footsteps.MakeSlipClip);

        public static void PlaySlip(PathwayToMiririx.Game.SurfaceType surface)
        {
            // Slips skip DefaultSurfaceOverride and RainSoaked; the surface passed in picks the
            // file directly.
            if (!_initialized || _stepSrc == null) return;
            // The slip borrows the step source and leaves its pitch jittered until the next step
            // sets its own. The volume scale of 2 doubles the take.
            _stepSrc.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            _stepSrc.PlayOneShot(MishapClip("Slip", surface, Footsteps.MakeSlipClip), 2f);
        }

        /// <summary>The fall, picked like the slip and played on the bump
        /// source, leaving the step source free and the recorded-bump
        /// source untouched.</summary>
        public static void PlayFall(PathwayToMiririx.Game.SurfaceType surface)
        {
            if (!_initialized || _bumpSrc == null) return;
            // PlayBump leaves a jittered pitch on this source, so it is reset before the fall.
            _bumpSrc.pitch = 1f;
            _bumpSrc.PlayOneShot(MishapClip("Fall", surface, Footsteps.MakeFallClip));
        }

        static readonly System.Collections.Generic.Dictionary<string, AudioClip> _mishapClips =
            new System.Collections.Generic.Dictionary<string, AudioClip>();

        /// <summary>The name a mishap's take is filed under for a surface:
        /// mud, leaves and brush each their own, everything else rocks.</summary>
        static string GroundName(PathwayToMiririx.Game.SurfaceType s) => s switch
        {
            PathwayToMiririx.Game.SurfaceType.Mud => "Mud",
            PathwayToMiririx.Game.SurfaceType.DeadLeaves => "Leaves",
            PathwayToMiririx.Game.SurfaceType.DeadBrush => "Brush",
            _ => "Rocks",
        };

        static AudioClip MishapClip(string kind, PathwayToMiririx.Game.SurfaceType surface, System.Func<AudioClip> synth)
        {
            // Dirt, Rocks, Cobble and Bones all share the "Rocks" key. A synthesized take is
            // cached like a file, so synth runs at most once per key.
            string key = kind + "_" + GroundName(surface);
            if (_mishapClips.TryGetValue(key, out var c)) return c;
            // The surface's own file, else the rocks file, else the
            // synthesized take; cached per kind and surface.
            c = Resources.Load<AudioClip>($"Audio/SFX/Impacts/{key}")
                ?? Resources.Load<AudioClip>($"Audio/SFX/Impacts/{kind}_Rocks")
                ?? synth();
            _mishapClips[key] = c;
            return c;
        }

        const float SKIRMISH_RADIUS = 10f;

        public enum BumpMaterial { Stone, Tree, Palisade, Other }

        /// <summary>The last recorded take played per material, so the same
        /// take never answers twice running while others remain.</summary>
        static readonly System.Collections.Generic.Dictionary<BumpMaterial, int> _lastTake =
            new System.Collections.Generic.Dictionary<BumpMaterial, int>();

        static readonly System.Collections.Generic.Dictionary<string, AudioClip[]> _takeSets =
            new System.Collections.Generic.Dictionary<string, AudioClip[]>();

        /// <summary>Every numbered take filed for a stem (_1...), stopping at
        /// the first missing number — the convention LoadOrSynth uses for
        /// footsteps, here for the bonk.</summary>
        static AudioClip[] LoadSet(string stem)
        {
            if (_takeSets.TryGetValue(stem, out var cached)) return cached;
            var list = new System.Collections.Generic.List<AudioClip>();
            // Unlike LoadOrSynth there is no cap; the loop ends at the first missing number. An
            // empty result is cached too, so a material with no recordings is probed only once.
            for (int i = 1; ; i++)
            {
                var c = Resources.Load<AudioClip>($"Audio/SFX/Impacts/{stem}_{i}");
                if (c == null) break;
                list.Add(c);
            }
            return _takeSets[stem] = list.ToArray();
        }

        static AudioClip[] TakesFor(BumpMaterial mat) => LoadSet($"Bump_{mat}");

        /// <summary>What the walker bumped, read off the collider alone.</summary>
        public static BumpMaterial MaterialOf(Collider c)
        {
            if (c == null) return BumpMaterial.Other;
            // The checks run in order, so a PerimeterTree component or a palisade or tree name
            // wins over the scene fallback. A PalisadeWall in the castle is Palisade, not Stone.
            if (c.GetComponent<PerimeterTree>() != null) return BumpMaterial.Tree;
            var n = c.name;
            if (n == "PalisadeWall") return BumpMaterial.Palisade;
            if (n == "Trunk" || (c.transform.parent != null && c.transform.parent.name == "Tree"))
                return BumpMaterial.Tree;
            // Boulder_Small / Side / Wide / Low / Pillar / Isolated: the
            // stone-forest props — a recorded rock bump on all of them.
            if (n.Contains("Boulder")) return BumpMaterial.Stone;
            // Whatever else the walker meets in the castle, the chamber or
            // the cave is stone too.
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (scene == "Castle" || scene == "EldersChamber" || scene == "Cave")
                return BumpMaterial.Stone;
            return BumpMaterial.Other;
        }

        public static bool HasRecording(BumpMaterial mat) => TakesFor(mat).Length > 0;

        /// <summary>Plays a recorded take for the blocker's material if one
        /// is filed, on the recorded-bump source; otherwise the synthesized
        /// thud. Returns whether a recording played.</summary>
        public static bool PlayBump(Collider blocker)
        {
            if (!_initialized || _bumpSrc == null) return false;
            var mat = MaterialOf(blocker);
            // Other never looks for recordings, so it always gets the synthesized thud.
            if (mat != BumpMaterial.Other)
            {
                var takes = TakesFor(mat);
                if (takes.Length > 0)
                {
                    int last = _lastTake.TryGetValue(mat, out int prev) ? prev : -1;
                    int idx = Random.Range(0, takes.Length);
                    // Stepping to the next index avoids an immediate repeat without a second draw.
                    // For example, with three takes, last 2 and a draw of 2, take 0 plays. A
                    // single take always plays.
                    if (takes.Length > 1 && idx == last) idx = (idx + 1) % takes.Length;
                    _lastTake[mat] = idx;
                    _bumpRecSrc.pitch = 1f;
                    _bumpRecSrc.PlayOneShot(takes[idx]);
                    return true;
                }
            }
            // The synthesized thud still sounds, but false is returned because no recording
            // played.
            PlayBump();
            return false;
        }

        /// <summary>The forest-edge thud on a collision (projectile-stuck or
        /// walker bump). Light pitch jitter so a volley doesn't machine-gun.</summary>
        public static void PlayBump()
        {
            if (!_initialized || _bumpSrc == null || _bumpSrc.clip == null) return;
            _bumpSrc.pitch = Random.Range(0.9f, 1.05f);
            _bumpSrc.PlayOneShot(_bumpSrc.clip);
        }

        /// <summary>The leaf rustle of a canopy tree. Throttled globally so
        /// a volley of trunk bonks doesn't trigger twenty rustles at once.</summary>
        public static void PlayCanopyRustle()
        {
            if (!_initialized || _rustleSrc == null || _rustleSrc.clip == null) return;
            // _lastRustleTime starts at 0, so no rustle plays in the first 0.6 s of Time.time.
            // Time.time is scaled, so the window does not advance while timeScale is 0.
            if (Time.time - _lastRustleTime < 0.6f) return;
            _lastRustleTime = Time.time;
            _rustleSrc.pitch = Random.Range(0.92f, 1.08f);
            _rustleSrc.PlayOneShot(_rustleSrc.clip);
        }

        /// <summary>With -dumpbumps &lt;dir&gt; on the command line, writes
        /// the synthesized bump sounds to WAV files in that folder and
        /// closes the game. Nothing changes without the flag.</summary>
        static void MaybeDumpBumps()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-dumpbumps");
            // The flag needs a folder after it. Given as the last argument, it does nothing.
            if (i < 0 || i + 1 >= args.Length) return;
            string dir = args[i + 1];
            System.IO.Directory.CreateDirectory(dir);
            float[] Get(AudioClip c) { var d = new float[c.samples]; c.GetData(d, 0); return d; }
            var thud = Get(_synthBumpClip);
            var leaf = Get(_synthRustleClip);
            // The shorter clip is padded with silence: the 2646-sample thud is summed into the
            // start of the 15435-sample rustle. Peaks above 1 are clamped when written.
            var sum = new float[Mathf.Max(thud.Length, leaf.Length)];
            for (int k = 0; k < sum.Length; k++)
                sum[k] = (k < thud.Length ? thud[k] : 0f) + (k < leaf.Length ? leaf[k] : 0f);
            WriteWav(System.IO.Path.Combine(dir, "Synth_Bump_Thud.wav"), thud);
            WriteWav(System.IO.Path.Combine(dir, "Synth_Bump_Leaf_Rustle.wav"), leaf);
            WriteWav(System.IO.Path.Combine(dir, "Synth_Bump_Forest_Edge.wav"), sum);
            Debug.Log("[FOOTSTEPS] bump sounds written to " + dir);
            Application.Quit();
        }

        /// <summary>Plain mono 24-bit PCM WAV — the dump exists to be
        /// played, not measured.</summary>
        static void WriteWav(string path, float[] x)
        {
            using var bw = new System.IO.BinaryWriter(System.IO.File.Create(path));
            int dataSize = x.Length * 3;
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: "WAVE" (4), the fmt header and
            // body (8 + 16), the data header (8), then the samples. That gives 36 + dataSize.
            bw.Write(36 + dataSize);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16); bw.Write((short)1); bw.Write((short)1);   // PCM, mono
            // The byte rate is the sample rate times 3 bytes per mono 24-bit frame, so 132300
            // bytes a second at 44100 Hz.
            bw.Write(SampleRate); bw.Write(SampleRate * 3);
            bw.Write((short)3); bw.Write((short)24);                // 3-byte blocks
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);
            foreach (var v in x)
            {
                // 8388607 is the largest signed 24-bit value. Clamping first keeps q inside 24
                // bits, and the three low bytes of the int are the little-endian two's-complement
                // sample. For example, v = -1 gives q = -8388607, written as 01 00 80.
                int q = Mathf.RoundToInt(Mathf.Clamp(v, -1f, 1f) * 8388607f);
                bw.Write((byte)(q & 0xFF)); bw.Write((byte)((q >> 8) & 0xFF)); bw.Write((byte)((q >> 16) & 0xFF));
            }
        }

        /// <summary>~80ms soft tap. The synthesized placeholder stands in
        /// wherever no recorded step is filed.</summary>
        static AudioClip MakeStepClip()
        {
            float dur = 0.08f;
            // 44100 × 0.08 gives 3528 samples. t runs 0..1 across the clip, not in seconds.
            int n = Mathf.CeilToInt(SampleRate * dur);
            var data = new float[n];
            float last = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // The envelope peaks at t = ln 6 / 40 ≈ 0.045, about 3.6 ms in. By the end,
                // exp(-8) leaves under 0.04% of full level.
                float env = Mathf.Exp(-8f * t) * (1f - Mathf.Exp(-40f * t));
                float noise = UnityEngine.Random.Range(-1f, 1f);
                // At 0.15 and 44100 Hz, this one-pole filter's corner lies near 1.1 kHz.
                last += 0.15f * (noise - last);   // low-passed for thud
                data[i] = last * env;
            }
            var clip = AudioClip.Create("Footstep_Synth", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>~350ms leaf rustle against branches. Sharp attack with a
        /// decay on a low-passed noise burst, kept below the bump's peak.</summary>
        static AudioClip MakeRustleClip()
        {
            float dur = 0.35f;
            int n = Mathf.CeilToInt(SampleRate * dur);
            var data = new float[n];
            float last = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // Attack: ULTRA-edge so a sync hit reads as a punch.
                float attack = 1f - Mathf.Exp(-30f * t);
                float decay = Mathf.Exp(-3f * t);
                float env = attack * decay;
                float noise = UnityEngine.Random.Range(-1f, 1f);
                last += 0.3f * (noise - last);   // slightly higher LP than the bump
                data[i] = last * env * 0.55f;     // below the bump's peak gain
            }
            var clip = AudioClip.Create("CanopyRustle_Synth", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>~300ms of grit sliding off stone: low-passed noise with a
        /// fast attack, modulated so the surface reads as rough.</summary>
        static AudioClip MakeSlipClip()
        {
            float dur = 0.3f;
            int n = Mathf.CeilToInt(SampleRate * dur);
            var data = new float[n];
            float last = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // Fast attack, gentle decay.
                float attack = (1f - Mathf.Exp(-60f * t)) * Mathf.Exp(-4f * t);
                // t·dur is in seconds, so the teeth ripple at 38 Hz, about 11 cycles across the
                // 0.3 s clip. The gain swings between 0.2 and 1.0.
                float grit = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 38f * t * dur); // surface teeth
                float noise = UnityEngine.Random.Range(-1f, 1f);
                last += 0.5f * (noise - last);   // mid-low, between the bump and the rustle
                data[i] = last * attack * grit * 0.7f;
            }
            var clip = AudioClip.Create("SlipRocks_Synth", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>~600ms fall: a short scuffle of noise, then from 0.18s the
        /// body landing — a 70Hz thump over a low rumble, fading fast.</summary>
        static AudioClip MakeFallClip()
        {
            float dur = 0.6f;
            int n = Mathf.CeilToInt(SampleRate * dur);
            var data = new float[n];
            float last = 0f;   // the landing's heavily low-passed rumble
            float scuffleLp = 0f;
            for (int i = 0; i < n; i++)
            {
                // Unlike the other generators, t here is in seconds, so 0.18 marks the landing at
                // sample 7938 of 26460.
                float t = (float)i / SampleRate;
                float noise = UnityEngine.Random.Range(-1f, 1f);
                scuffleLp += 0.5f * (noise - scuffleLp);       // low-passed: the scuffle's body

                // The scuffle plays only before 0.18 s and the body only from it on, so the two
                // never overlap.
                float scuffle = t < 0.18f ? scuffleLp * (1f - Mathf.Exp(-60f * t)) * 0.5f : 0f;
                float sinceLanding = Mathf.Max(0f, t - 0.18f);

                last += 0.06f * (noise - last);
                float env = t >= 0.18f ? Mathf.Exp(-9f * sinceLanding) : 0f;
                float body = (Mathf.Sin(2f * Mathf.PI * 70f * sinceLanding) * 0.7f + last * 1.5f) * env;
                // The clamp comes before the 0.9 scale, so the output never exceeds 0.9.
                data[i] = Mathf.Clamp(scuffle + body, -1f, 1f) * 0.9f;
            }
            var clip = AudioClip.Create("FallRocks_Synth", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>~60ms sharp knock — the small bump the player gets when
        /// they walk into a forest-edge wall, telling them they've made
        /// contact. Quick exponential decay on noise with a low tone.</summary>
        static AudioClip MakeBumpClip()
        {
            float dur = 0.06f;
            int n = Mathf.CeilToInt(SampleRate * dur);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float env = Mathf.Exp(-14f * t);
                // Mix noise with a low sine for a "wood/stone knock" tone.
                float noise = UnityEngine.Random.Range(-1f, 1f);
                float tone = Mathf.Sin(2f * Mathf.PI * 120f * t);  // 120Hz low body
                data[i] = (0.6f * noise + 0.4f * tone) * env;
            }
            var clip = AudioClip.Create("WallBump_Synth", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// <summary>A frog calling near the forest edge, in the rain only: one
    /// random slice of its clip per call, at random gaps.</summary>
    public sealed class ForestFrog : MonoBehaviour
    {
        public AudioClip Clip;
        AudioSource _src;
        float _nextCroakAt;
        public float MinGap = 8f;
        public float MaxGap = 20f;
        public float MinSliceSeconds = 1.5f;
        public float MaxSliceSeconds = 3.5f;

        void Start()
        {
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = false;
            _src.spatialBlend = 1f;
            _src.rolloffMode = AudioRolloffMode.Logarithmic;
            _src.minDistance = 4f;
            _src.maxDistance = 28f;
            _src.dopplerLevel = 0f;
            _src.spatialize = true;
            _src.spatializePostEffects = false;
            var bound = gameObject.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(0.75f);   // a frog sits below the wind rather than over it
            SpatialSource.Ensure(_src);
            // The first call comes 2 s to MaxGap after Start rather than from MinGap, so a frog
            // can be heard soon after the scene opens.
            _nextCroakAt = Time.time + UnityEngine.Random.Range(2f, MaxGap);
        }

        void Update()
        {
            if (_src == null || Clip == null) return;
            // Rain only.
            if (PathwayToMiririx.Game.ForestWeather.Now != PathwayToMiririx.Game.ForestWeather.Kind.Rain)
                return;
            if (Time.time < _nextCroakAt) return;
            if (_src.isPlaying) return;
            // The slice stays 0.1 s short of the clip's length. For example, a 2 s clip with a 3 s
            // draw gives a 1.9 s slice.
            float sliceSeconds = Mathf.Min(Clip.length - 0.1f,
                UnityEngine.Random.Range(MinSliceSeconds, MaxSliceSeconds));
            // The extra 0.05 s keeps any start from 0 to sliceStart inside the clip. A 2 s clip
            // with a 1.9 s slice starts somewhere in 0..0.05 s.
            float sliceStart = Mathf.Max(0f, Clip.length - sliceSeconds - 0.05f);
            _src.clip = Clip;
            _src.time = sliceStart > 0f ? UnityEngine.Random.Range(0f, sliceStart) : 0f;
            _src.volume = 0.9f;
            _src.Play();
            // Only one stop is ever pending, because any earlier one is cancelled before the next
            // is scheduled.
            CancelInvoke(nameof(StopNow));
            Invoke(nameof(StopNow), sliceSeconds);
            _nextCroakAt = Time.time + UnityEngine.Random.Range(MinGap, MaxGap);
        }

        void StopNow()
        {
            if (_src != null && _src.isPlaying) _src.Stop();
        }
    }
}
