using System.Collections;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using PathwayToMiririx.UI;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// A named place in the castle. Entering speaks its line; a dungeon place also switches the
    /// room acoustics and tells the hunt that the souls are in the dungeon.
    /// </summary>
    public sealed class CastlePlace : MonoBehaviour
    {
        public string Line;
        public bool Dungeon;
        /// <summary>
        /// Shared by every place, so the repeat guard below works across all places: the same line
        /// is not spoken twice within 3 seconds, while a different line always is.
        /// </summary>
        private static float _last;
        private static string _lastLine;

        private void OnTriggerExit(Collider other)
        {
            if (!Dungeon || other.GetComponent<PlayerController>() == null) return;
            CastleAcoustics.Go("Castle");
            Object.FindFirstObjectByType<CastleHunt>()?.SoulsInDungeon(false);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerController>() == null) return;
            if (Dungeon)
            {
                CastleAcoustics.Go("CastleDungeon");
                Object.FindFirstObjectByType<CastleHunt>()?.SoulsInDungeon(true);
            }
            // The acoustics and the hunt flag are set above this early return, so they still
            // change during the first 3 seconds; only the spoken line waits.
            if (Time.timeSinceLevelLoad < 3f) return;
            // A trigger fires once when you are nearly inside and again when you arrive, and it can
            // fire more than once on a return.
            if (Line == _lastLine && Time.time - _last < 3f) return;
            _last = Time.time;
            _lastLine = Line;
            Speech.SayUrgent(Line);
        }
    }

    /// <summary>
    /// The dungeon is its own room. OpenAL presets cannot cross-fade, so this glides across 0.6
    /// seconds on a smoothstep: a doorway that snapped reverberation from one sentence to the next
    /// would be a worse tell than the one it announces.
    /// </summary>
    public sealed class CastleAcoustics : MonoBehaviour
    {
        private const float GLIDE = 0.6f;
        private static CastleAcoustics _i;
        private readonly float[] _from = new float[20];
        private float[] _to;
        private float _t = 1f;
        private string _target = "Castle";

        public static void Go(string room)
        {
            if (_i == null)
            {
                _i = new GameObject("CastleAcoustics").AddComponent<CastleAcoustics>();
            }
            // A repeat call for the current room does not restart the glide. The target starts as
            // "Castle", so a first Go("Castle") does nothing.
            if (_i._target == room) return;
            _i._target = room;
            // Snapshot of the room at this moment. A new Go during a glide therefore starts from
            // the current room rather than jumping back. CurrentRoom must hold at least 20 values,
            // or Array.Copy throws.
            System.Array.Copy(OpenAl.CurrentRoom, _i._from, _i._from.Length);
            _i._to = OpenAl.Preset(room);
            _i._t = 0f;
            Debug.Log("[CASTLE] acoustics -> " + room);
        }

        private void Update()
        {
            if (_t >= 1f || _to == null) return;
            // Unscaled time keeps the glide running while the game is paused.
            _t = Mathf.Min(1f, _t + Time.unscaledDeltaTime / GLIDE);
            // Smoothstep: t = 0.25 gives 0.156 and t = 0.5 gives 0.5, so the change eases in and
            // out.
            OpenAl.BlendRoom(_from, _to, _t * _t * (3f - 2f * _t));
        }

        private void OnDestroy()
        {
            if (_i == this) _i = null;
        }
    }

    /// <summary>
    /// The blocked wall. It takes an action as well as a line, so a bump can do something.
    /// </summary>
    public sealed class BlockedMessage : MonoBehaviour
    {
        public string Line;
        public System.Action Bumped;
    }

    /// <summary>
    /// The gate at the foot of the stairs. While you close in on it from the front, it asks once
    /// you are within a uniform random 5 to 10 m; walking back out past 12 m lets it ask again.
    /// Bumping it roars, or opens the stairs once it has been granted.
    /// </summary>
    public sealed class StairGate : MonoBehaviour
    {
        private const float ASK_MIN = 5f;
        private const float ASK_MAX = 10f;
        private const float REARM = 12f;
        private Transform _player;
        private float _lastDist = -1f;
        private float _askAt;
        private bool _asked;
        public bool Granted;
        private AudioClip _roar;
        private AudioClip _ask;
        private AudioSource _roarSrc;

        private void Start()
        {
            GetComponent<BlockedMessage>().Bumped = Roar;
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) _player = p.transform;
            _roar = Resources.Load<AudioClip>("Audio/SFX/Castle/Stair_Forbidden_Roar");
            _ask = Resources.Load<AudioClip>("Audio/Voice/Castle/Stair_Are_You_Sure");
            _askAt = Random.Range(ASK_MIN, ASK_MAX);
        }

        private void Awake()
        {
            // Start hooks the roar into the BlockedMessage, so there must be one.
            if (GetComponent<BlockedMessage>() == null)
            {
                gameObject.AddComponent<BlockedMessage>();
            }
        }

        private void Update()
        {
            if (_player == null || _ask == null || Granted) return;
            Vector3 d = _player.position - transform.position;
            d.y = 0f;
            float dist = d.magnitude;
            // World z, not the gate's local facing: "in front" means the world -z side of the
            // gate.
            bool inFront = d.z < 0f;
            if (_asked)
            {
                // Each re-arm draws a new threshold, so the ask distance differs between
                // approaches.
                if (dist > REARM) { _asked = false; _askAt = Random.Range(ASK_MIN, ASK_MAX); }
            }
            else if (inFront && Time.timeSinceLevelLoad > 3f && _lastDist >= 0f
                     && dist < _lastDist - 0.01f && dist <= _askAt)
            {
                _asked = true;
                Play(_ask, "Voice", 0.9f, true);
                Debug.Log($"[STAIRS] the gate asks (at {dist:0.0} m)");
            }
            _lastDist = dist;
        }

        private void Roar()
        {
            if (Granted)
            {
                Object.FindFirstObjectByType<CastleHunt>()?.OpenStairs();
                return;
            }
            if (_roar == null) return;
            // Bumping again while the roar plays does nothing, so roars never overlap.
            if (_roarSrc != null && _roarSrc.isPlaying) return;
            // A mono roar plays in the world; a stereo one plays flat.
            _roarSrc = Play(_roar, "SFX", 0.9f, _roar.channels == 1);
            Debug.Log($"[STAIRS] the forbidden staircase roars ({_roar.channels} ch, {(_roar.channels == 1 ? "3D" : "stereo")})");
        }

        private AudioSource Play(AudioClip clip, string bus, float volume, bool spatial)
        {
            var go = new GameObject(clip.name);
            go.transform.SetParent(transform, false);
            // 0.7 below the slab's origin.
            go.transform.position = transform.position + Vector3.up * -0.7f;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.playOnAwake = false;
            src.dopplerLevel = 0f;
            if (spatial)
            {
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 3f;
                src.maxDistance = 30f;
                src.spatialize = true;
                src.spatializePostEffects = false;
                SpatialSource.Ensure(src);
            }
            else
            {
                src.spatialBlend = 0f;
            }
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = bus;
            bound.SetBaseline(volume);
            src.Play();
            // Half a second of margin past the clip before the object goes.
            Object.Destroy(go, clip.length + 0.5f);
            return src;
        }
    }

    /// <summary>
    /// The souls: three pale wisps slowly circling the hall, each a smoke particle system with a
    /// dim point light.
    /// </summary>
    public static class CastleLife
    {
        private const int WISPS_PER_HALL = 3;

        public static void Attach(Transform hallRoot)
        {
            var smoke = Resources.Load<Material>("Visual/VillageSmoke");
            for (int i = 0; i < WISPS_PER_HALL; i++)
            {
                var go = new GameObject("SoulWisp_" + i);
                go.transform.SetParent(hallRoot, false);
                var wisp = go.AddComponent<SoulWisp>();
                // Wisps start about 2.1 radians apart. The jitter of under 1 radian keeps them
                // from bunching.
                wisp.Phase = i * 2.1f + Random.Range(0f, 1f);
                wisp.Radius = Random.Range(10f, 17f);
                // Odd-numbered wisps circle the other way.
                wisp.Speed = Random.Range(0.025f, 0.04f) * (i % 2 == 0 ? 1f : -1f);
                if (smoke != null)
                {
                    var ps = go.AddComponent<ParticleSystem>();
                    // Kept stopped while it is set up; ps.Play starts it once configured.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var r = go.GetComponent<ParticleSystemRenderer>();
                    r.sharedMaterial = smoke;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    var main = ps.main;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.12f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    main.maxParticles = 30;
                    var emission = ps.emission;
                    emission.rateOverTime = 5f;
                    var shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.35f;
                    var fade = ps.colorOverLifetime;
                    fade.enabled = true;
                    var g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(Pale, 0f), new GradientColorKey(Pale, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.22f, 0.3f), new GradientAlphaKey(0f, 1f) });
                    fade.color = g;
                    ps.Play();
                    wisp.Particles = ps;
                }
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Pale;
                light.range = 4.5f;
                // SoulWisp sets the intensity every frame, starting from dark. The light is added
                // even without the smoke material.
                light.intensity = 0f;
                wisp.Glow = light;
            }
        }

        private static readonly Color Pale = new Color(0.72f, 0.82f, 1f);
    }

    /// <summary>
    /// Circles the hall's centre, rising and falling, its distance kept between 9.5 and 19.5 m.
    /// </summary>
    public sealed class SoulWisp : MonoBehaviour
    {
        public float Radius = 12f;
        public float Phase;
        public float Speed = 0.03f;
        public ParticleSystem Particles;
        public Light Glow;
        private const float GLOW_MAX = 0.35f;

        private void Update()
        {
            // Speed is in turns per second: at 0.03, one lap takes about 33 s.
            float a = Time.time * Speed * Mathf.PI * 2f + Phase;
            // Weaving in and out, but never nearer than 9.5 m or further than 19.5 m.
            float r = Radius + 2.5f * Mathf.Sin(a * 2.3f + Phase);
            r = Mathf.Clamp(r, 9.5f, 19.5f);
            float y = 1.8f + 0.5f * Mathf.Sin(a * 1.7f + Phase * 2f);
            transform.localPosition = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
            // They fade in and out, slowly.
            float glow = Mathf.Clamp01(0.5f + 0.8f * Mathf.Sin(Time.time * 0.21f + Phase * 3f));
            if (Glow != null) Glow.intensity = GLOW_MAX * glow;
            if (Particles != null)
            {
                var e = Particles.emission;
                // Matches the 5 per second set in Attach, at full glow.
                e.rateOverTime = 5f * glow;
            }
        }
    }

    public sealed class CastleStairs : MonoBehaviour
    {
        public CastleHunt Hunt;
        /// <summary>One run in five is armed, and on an armed run one stair is a trap.</summary>
        public const float ARMED_CHANCE = 0.2f;
        /// <summary>Points for clearing the trap by a control leap.</summary>
        public const int STAIR_BONUS = 2000;

        /// <summary>When the thud lands in the fall: 3.3 s of air, then the impact.</summary>
        private const float THUD_AT = 3.3f;

        /// <summary>
        /// Static, so the count survives across climbs and scenes until ResetForNewGame.
        /// </summary>
        public static int Falls;
        /// <summary>The first fall costs nothing, the second 1000 points, the third 2000; the
        /// fourth ends the run.</summary>
        public const int FALLS_TO_RESTART = 4;

        private bool _onStairs;
        private int _stair;
        private bool _armed;
        private int _trap;
        private bool _leapt;
        private bool _falling;
        private Transform _player;

        private void OnTriggerEnter(Collider other)
        {
            // A new climb cannot start while one is under way or a fall is playing.
            if (_onStairs || _falling) return;
            if (other.GetComponent<PlayerController>() == null) return;
            // The stairs open only once the lower part is done and you are not already upstairs.
            if (Hunt == null || Hunt.Upstairs || !Hunt.LowerDone) return;
            _player = other.transform; BeginClimb();
        }

        private void BeginClimb()
        {
            _onStairs = true; _stair = 0; _leapt = false;
            // On an armed run the trap is on a random stair from 1 to 20.
            _armed = Random.value < ARMED_CHANCE;
            // Random.Range with ints excludes the upper bound, so the trap lands on 1 to 20 and
            // never on stair 0, where the climb starts.
            _trap = _armed ? Random.Range(1, 21) : -1;
            // "-stairtrap N" puts the trap on stair N (0 disarms) for testing.
            string[] pa = System.Environment.GetCommandLineArgs();
            int ti = System.Array.IndexOf(pa, "-stairtrap");
            if (ti >= 0 && ti + 1 < pa.Length && int.TryParse(pa[ti + 1], out int tr))
            { _armed = tr > 0; _trap = tr > 0 ? tr : -1; }
            Debug.Log("[STAIRS] climb begins: " + (_armed ? $"ARMED, trap on stair {_trap}" : "safe"));
            PlayerController.InputLocked = true;
            CastleHunt.Place(_player, Hunt.transform.position + CastleHunt.StairTop(0), 0f);
            Speech.SayUrgent("The staircase. Twenty stairs lead up.");
        }

        private void Update()
        {
            if (!_onStairs || _falling || _player == null) return;
            // No climbing while the game is paused or the save prompt is open.
            if (GamePause.IsPaused || SavePrompt.IsOpen) return;
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (control) Leap(); else StepTo(_stair + 1);
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Down on stair 0 leaves the stairs instead of clamping in place.
                if (_stair == 0) Leave(); else StepTo(_stair - 1);
            }
        }

        /// <summary>
        /// Control and Up leaps three stairs at once, only on an armed run and only once a climb.
        /// Leaping over the trap earns the bonus.
        /// </summary>
        private void Leap()
        {
            if (!_armed) { Speech.SayUrgent("You cannot leap here."); return; }
            if (_leapt) { Speech.SayUrgent("You cannot leap again."); return; }
            // Set before the step, so a leap that ends in a fall still uses up the one leap for
            // this climb.
            _leapt = true;
            Debug.Log($"[STAIRS] leap from {_stair} over {_stair + 1} and {_stair + 2}");
            // The bonus needs the trap to be one of the two stairs passed over. Landing on it
            // (stair + 3) calls Fall inside StepTo, which sets _falling before the bonus check.
            bool hitTrap = _trap == _stair + 1 || _trap == _stair + 2;
            StepTo(_stair + 3, leap: true);
            // No bonus if the leap itself landed on the trap.
            if (hitTrap && !_falling) PlayerStats.AwardBonus("Leaping the trap", STAIR_BONUS, "Audio/SFX/Bonus_Points_Announcement");
        }

        /// <summary>
        /// One step to stair k, kept between 0 and 20: the trap stair falls, stair 20 is the top.
        /// </summary>
        private void StepTo(int k, bool leap = false)
        {
            // A leap from 18 or 19 would overshoot, so it lands on 20.
            if (k >= 21) k = 20;
            if (k < 0) k = 0;
            _stair = k;
            CastleHunt.Place(_player, Hunt.transform.position + CastleHunt.StairTop(k), 0f);
            Audio.Footsteps.PlayStep(SurfaceType.Rocks);   // stone rings on the way up
            // The trap is checked before the top, so a trap on stair 20 falls instead of reaching
            // the upper hall.
            if (_armed && k == _trap) Fall();
            else if (k >= 20) Reach();
        }

        private void Leave()
        {
            _onStairs = false;
            PlayerController.InputLocked = false;
            // Set 8.5 m back on -z from the hunt's origin and turned 180 degrees.
            CastleHunt.Place(_player, Hunt.transform.position + new Vector3(0, 0.05f, -8.5f), 180f);
            Speech.SayUrgent("You step down from the stairs.");
        }

        private void Reach()
        {
            _onStairs = false;
            PlayerController.InputLocked = false;
            Speech.SayUrgent("You reach the top of the stairs. The upper hall.");
            Hunt.OnStaircaseCleared();
            Hunt.ArriveUpstairs();
        }

        /// <summary>
        /// The trapdoor gives way. With the castle samples present, snap, hinge, scream, thud and
        /// gore play around the listener; otherwise one fall sample (or a synthesised one) plays.
        /// </summary>
        private void Fall()
        {
            _falling = true;
            Debug.Log($"[STAIRS] the trap on stair {_trap} gives way");
            if (Resources.Load<AudioClip>("Audio/SFX/Castle/Trapdoor_Snap") != null)
            {
                var anchor = Audio.OpenAlOutput.Ears != null ? Audio.OpenAlOutput.Ears : _player;
                var fall = new GameObject("TrapdoorFall");
                // The fall sounds are kept if the scene changes during the fall.
                DontDestroyOnLoad(fall);
                var snap = FallPart(fall, "Trapdoor_Snap", anchor.position + new Vector3(0.2f, 0.7f, 0.3f), true, 0f);
                var hinge = FallPart(fall, "Trapdoor_Hinge", anchor.position + new Vector3(-0.9f, 0.6f, 0.1f), true, 0f);
                FallPart(fall, "Trapdoor_Scream", anchor.position, false, 0.25f);
                FallPart(fall, "Trapdoor_Thud", anchor.position + new Vector3(0f, -1.6f, 0.4f), true, THUD_AT);
                // The gore lands just after the thud.
                FallPart(fall, "Audio/SFX/Combat/Gore_Large_1", anchor.position + new Vector3(0.7f, -1.6f, -0.2f), true, 3.33f);
                // Snap and hinge rise by 8·f² m, where f is the fraction of the 3.3 s fall.
                // Halfway through they are 2 m up, and at the end 8 m, so they sound as if left
                // above.
                StartCoroutine(DrawAway(new[] { snap, hinge }, THUD_AT));
                Destroy(fall, 7.5f);
                // 3.7 s puts the death just after the thud at 3.3 s and the gore at 3.33 s.
                StartCoroutine(DieAfter(3.7f, cry: false));
                return;
            }
            var go = new GameObject("TrapdoorFall");
            go.transform.position = _player.position;
            var src = go.AddComponent<AudioSource>();
            var fallSample = Resources.Load<AudioClip>("Audio/SFX/Castle/Trapdoor_Fall");
            src.clip = fallSample != null ? fallSample : MakeFallClip();
            src.playOnAwake = false;
            src.spatialBlend = 0f;   // the player's own ears
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            DontDestroyOnLoad(go);
            src.Play();
            Destroy(go, src.clip.length + 0.5f);
            // A missing sample uses the synthesised 2.4 s clip, so death comes at 0.7 × 2.4 = 1.68
            // s, followed by the demise cry.
            StartCoroutine(DieAfter(fallSample != null ? 3.7f : src.clip.length * 0.7f, cry: fallSample == null));
        }

        /// <summary>
        /// One part of the fall: a castle sample (or a full "Audio/" path) placed at a point and
        /// played after a delay, in 3D or flat.
        /// </summary>
        private static Transform FallPart(GameObject root, string name, Vector3 at, bool spatial, float delay)
        {
            var clip = Resources.Load<AudioClip>(name.StartsWith("Audio/") ? name : "Audio/SFX/Castle/" + name);
            var part = new GameObject(name.Substring(name.LastIndexOf('/') + 1));
            part.transform.SetParent(root.transform, false);
            part.transform.position = at;
            if (clip == null) return part.transform;
            var a = part.AddComponent<AudioSource>();
            a.clip = clip; a.playOnAwake = false;
            a.spatialBlend = spatial ? 1f : 0f;
            if (spatial)
            {
                a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.minDistance = 3f;
                a.maxDistance = 40f;
                a.dopplerLevel = 0f;
                a.spatialize = true;
                a.spatializePostEffects = false;
                SpatialSource.Ensure(a);
            }
            var bb = part.AddComponent<BoundAudioSource>();
            bb.Bus = "SFX";
            bb.SetBaseline(1f);
            a.PlayDelayed(delay);
            return part.transform;
        }

        /// <summary>The parts rise away over the fall, quickening as they go.</summary>
        private static IEnumerator DrawAway(Transform[] parts, float seconds)
        {
            var from = new Vector3[parts.Length];
            for (int i = 0; i < parts.Length; i++) from[i] = parts[i].position;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                float f = t / seconds;
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] != null) parts[i].position = from[i] + Vector3.up * (8f * f * f);
                yield return null;
            }
        }

        /// <summary>Clears the fall count for a new game.</summary>
        public static void ResetForNewGame() => Falls = 0;

        /// <summary>Points lost by the fall count: nothing for the first, 1000 and 2000 after.</summary>
        private static readonly int[] FALL_COST = { 0, 0, 1000, 2000 };

        private IEnumerator DieAfter(float seconds, bool cry)
        {
            yield return new WaitForSeconds(seconds);
            // Counted only after the delay. If this object is destroyed before then, the coroutine
            // stops and the fall is not counted.
            Falls++;
            Debug.Log($"[STAIRS] fall {Falls} of {FALLS_TO_RESTART}");
            // The fourth fall kills the player.
            if (Falls >= FALLS_TO_RESTART)
            {
                // _falling and _onStairs stay set after the kill, so Update ignores the stair keys
                // from then on.
                PlayerController.InputLocked = false;
                var last = cry ? Resources.Load<AudioClip>("Audio/SFX/Combat/Esmler_Demise") : null;
                PlayerStats.KillPlayer(
                    "The stair gives way beneath you for the fourth time. You fall into the pit.",
                    last, _player.position + Vector3.down * 3f);
                yield break;
            }
            yield return new WaitForSeconds(1.5f);
            // Falls is 1 to 3 here, because 4 or more returned above. Index 0 is never read.
            // Example: the third fall costs FALL_COST[3] = 2000.
            int cost = FALL_COST[Falls];
            // The score never drops below zero.
            if (cost > 0 ) Protagonist.Score = Mathf.Max(0, Protagonist.Score - cost);
            _falling = false;
            _onStairs = false;
            CastleHunt.Place(_player, Hunt.transform.position + CastleHunt.LOWER_SPAWN, 0f);
            PlayerController.InputLocked = false;
            string back = "You come to where you began, in the main hall.";
            string line;
            switch (Falls)
            {
                case 1: line = back + " Your score is untouched. That was your first fall."; break;
                case 2: line = back + " You lose 1000 points. That was your second fall."; break;
                default: line = back + " You lose 2000 points. That was your third fall. One more, and the game begins again."; break;
            }
            Speech.SaySubtitled(Falls == 1 ? "Back in the main hall." : $"Minus {cost} points.", line);
        }

        private void OnDestroy()
        {
            // Releases the input lock if this goes away mid-climb.
            if (_onStairs) PlayerController.InputLocked = false;
        }

        // Synthesised stand-in for a missing fall sample: a short noise burst, then a darkening rush.
        private static AudioClip MakeFallClip()
        {
            const int rate = 44100;
            // 44100 × 2.4 = 105840 samples, mono.
            int n = Mathf.CeilToInt(rate * 2.4f);
            var d = new float[n];
            // A fixed seed makes the clip identical every time.
            var rng = new System.Random(7);
            float low = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // the burst: noise over the first 250 ms
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // Decays by e^(-25t), about 8% at 0.1 s, and is shaded at 60 Hz.
                float burst = t < 0.25f ? noise * Mathf.Exp(-t * 25f) * (0.6f + 0.4f * Mathf.Sin(120 * Mathf.PI * t)) : 0f;
                // a rushing tail, darker as it goes
                float rush = Mathf.Lerp(0.25f, 0.02f, Mathf.Clamp01((t - 0.2f) / 2f)) * (noise - low);
                low += rush;
                // A half-sine envelope from 0.15 s reaches zero at 2.35 s, so the clip ends
                // silent.
                float tail = t > 0.15f ? low * Mathf.Sin(Mathf.PI * Mathf.Clamp01((t - 0.15f) / 2.2f)) * 1.4f : 0f;
                d[i] = Mathf.Clamp(burst + tail, -1f, 1f);
            }
            var clip = AudioClip.Create("TrapdoorFall_Synth", n, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
