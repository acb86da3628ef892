using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>Forest weather &mdash; normal (foliage), rain, or winter, picked at game start
    /// (<c>-weather</c> to force one) and possibly turning to the other partway through.
    /// Bad weather is the harder hunt and doubles every point earned while it lasts; rain keeps
    /// foliage but makes the ground treacherous.</summary>
    public sealed class ForestWeather : MonoBehaviour
    {
        public enum Kind { Normal, Rain, Winter }
        public static Kind Now { get; private set; } = Kind.Normal;
        /// <summary>True while it rains or snows.</summary>
        public static bool Bad => Now != Kind.Normal;

        /// <summary>How far winter has set in, 0..1; 0 outside winter.</summary>
        public static float WinterAmount => Now != Kind.Winter ? 0f : _strength;
        /// <summary>Creatures move slower in rain and winter.</summary>
        public static float CreatureTempo => Mathf.Lerp(1f, Now == Kind.Rain ? 0.85f : Now == Kind.Winter ? 0.9f : 1f, _strength);
        /// <summary>The player's steps take longer in bad weather.</summary>
        public static float PlayerStepScale => Mathf.Lerp(1f, Bad ? 1.15f : 1f, _strength);
        /// <summary>Rain makes slipping more likely.</summary>
        public static float SlipScale => Now != Kind.Rain ? 1f : Mathf.Lerp(1f, 1.8f, _strength);
        /// <summary>The canopy creatures have left once winter is half in.</summary>
        public static bool NoCanopyCreatures => Now == Kind.Winter && _strength > 0.5f;

        private Transform _player;
        private float _turnAt = -1f;
        private Kind _turnTo;
        private bool _turning;
        private AudioSource _rain;
        private BoundAudioSource _rainBound;
        private float _nextThunder;
        private ParticleSystem _fall;
        private static float _strength;         // current 0..1
        private const float TURN_CHANCE_NORMAL = 0.25f;  // normal -> bad
        private const float TURN_CHANCE_RAIN = 0.20f;    // rain -> winter
        private const float TURN_SECONDS = 60f;          // visible glide between weathers
        private Color _fogBase, _ambientBase;
        private float _fogDensityBase;
        private List<(MeshRenderer r, Color c)> _tiles;
        private float _nextTileTint;
        private static int _scoreAtBad = -1;
        private IcePatch[] _ice;

        private const float RainLevel = 0.8f;   // ambience levels
        private const float WinterWindLevel = 1f;
        private const float WINTER_BIRD_BEDS = 0.25f;
        private static readonly Color RainFog = new Color(0.30f, 0.34f, 0.40f);
        private static readonly Color SnowFog = new Color(0.78f, 0.82f, 0.88f);
        private static readonly Color SnowGround = new Color(0.86f, 0.88f, 0.92f);
        private static readonly Color IceMoundTint = new Color(0.86f, 0.92f, 0.98f);
        private GameObject _mounds;

        /// <summary>Called by the forest controller: decides the weather, counts the clock,
        /// otherwise leaves the normal forest untouched.</summary>
        public static ForestWeather Begin(Transform forest)
        {
            var w = forest.gameObject.AddComponent<ForestWeather>();
            var args = System.Environment.GetCommandLineArgs();
            Kind kind;
            int aw = System.Array.IndexOf(args, "-weather");
            if (aw >= 0 && aw + 1 < args.Length
                && System.Enum.TryParse(args[aw + 1], true, out Kind forced))
                kind = forced;
            else
            {
                float r = Random.value;
                // Odds are half normal, a quarter rain and a quarter winter.
                kind = r < 0.5f ? Kind.Normal : r < 0.75f ? Kind.Rain : Kind.Winter;
            }
            Now = kind;
            // Starting in bad weather sets its full strength at once, so every property that lerps
            // by _strength has its bad value from the first frame; normal starts at 0 and stays there.
            _strength = kind == Kind.Normal ? 0f : 1f;
            // Statics outlive a game, so the score mark from a previous hunt is cleared here;
            // EnterBad sets a fresh one when the weather is bad.
            _scoreAtBad = -1;
            HuntClock.HuntMinutes = kind == Kind.Normal ? 40f : 60f;
            // Winter never turns; normal turns one game in four, rain one in five.
            float turnChance = kind == Kind.Rain ? TURN_CHANCE_RAIN : kind == Kind.Normal ? TURN_CHANCE_NORMAL : 0f;
            int ai = System.Array.IndexOf(args, "-weatherturn");
            // A coin is flipped per game that the weather changes partway through, mid-hunt.
            if (ai >= 0 && ai + 1 < args.Length
                && float.TryParse(args[ai + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float sec))
            {
                // A forced turn from normal goes to rain; from any other weather it goes to
                // winter.
                w._turnAt = Time.time + sec;          // force the turn (testing)
                w._turnTo = kind == Kind.Normal ? Kind.Rain : Kind.Winter;
            }
            else if (Random.value < turnChance)
            {
                // The turn lands between a third and two thirds of the hunt, e.g. 800 to 1600 s
                // into a 40-minute normal hunt.
                w._turnAt = Time.time + HuntClock.HuntMinutes * 60f * Random.Range(1f/3f, 2f/3f);
                // From normal, rain is picked 60% of the time and winter 40%.
                w._turnTo = kind == Kind.Rain ? Kind.Winter
                    : (Random.value < 0.6f ? Kind.Rain : Kind.Winter);
            }
            // A _turnAt above zero means a turn is scheduled; -1 means none.
            Debug.Log($"[WEATHER] {kind}{(w._turnAt > 0 ? $", turning to {w._turnTo} at {w._turnAt - Time.time:0} s" : "")}");
            return w;
        }

        private void Start()
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) _player = p.transform;
            // The baselines must be read before ApplyLooks, which lerps from them, and before any
            // tint is applied.
            _fogBase = RenderSettings.fogColor;
            _fogDensityBase = RenderSettings.fogDensity;
            _ambientBase = RenderSettings.ambientLight;
            CollectTiles();
            // Begin has already set Now before Start runs, so a game that starts bad gets its full
            // looks here, and its speech after 5 s.
            if (Bad) { ApplyLooks(1f); EnterBad(announce: true, delay: 5f); }
        }

        private void OnDestroy()
        {
            // The statics are read without an instance, so they are put back to normal for
            // whatever runs after this forest.
            Now = Kind.Normal; _strength = 0f;
            Footsteps.WeatherPool = null;
            Footsteps.RainSoaked = false;
        }

        private void Update()
        {
            // _turnAt stays set for the whole turn; _turning keeps the coroutine from being
            // started again each frame.
            if (_turnAt > 0f && !_turning && Time.time >= _turnAt)
                StartCoroutine(Turn(_turnTo));
            // Thunder while raining, distant, random rumbles.
            if (Now == Kind.Rain && _strength > 0.4f && Time.time >= _nextThunder) Thunder();
            // During a turn, fog and ground are re-tinted once a second rather than every frame.
            if (_turning && Time.time >= _nextTileTint)
            { _nextTileTint = Time.time + 1f; ApplyLooks(_strength); }
            // The fall emitter stays 12 units above the player; its particles are in world space
            // and do not follow him.
            if (_fall != null && _player != null)
                _fall.transform.position = _player.position + Vector3.up * 12f;
            if (_ice != null && _player != null)
                foreach (var ice in _ice)
                    ice?.Tick(_player);
        }

        private IEnumerator Turn(Kind to)
        {
            _turning = true;
            Kind from = Now;
            Debug.Log($"[WEATHER] turning: {from} -> {to}");
            // E.g. 20 minutes left becomes 30.
            HuntClock.Extend(HuntClock.SecondsLeft * 0.5f);   // half as long again
            Now = to;
            // _strength restarts at 0 under the new kind, so the new weather's speeds and slip glide in.
            // Rain's own effects stop at once when turning to winter; only its sound fades.
            _strength = 0f;
            // Coming from rain, the mark set when rain began is kept, so doubling runs on through
            // winter.
            if (from == Kind.Normal) _scoreAtBad = Protagonist.Score;  // nothing earned so far counts double
            // With _turning already true, the new sounds start silent and the loop below fades
            // them in.
            EnterBad(announce: true, delay: 30f, fromRain: from == Kind.Rain);
            for (float t = 0; t < TURN_SECONDS; t += Time.deltaTime)
            {
                // SmoothStep eases both ends; e.g. 30 s into the 60 s turn, _strength is 0.5.
                _strength = Mathf.SmoothStep(0f, 1f, t / TURN_SECONDS);
                if (_rainBound != null)
                    _rainBound.SetBaseline(RainLevel * (to == Kind.Rain ? _strength : 1f - _strength));
                if (to == Kind.Winter)
                    foreach (var wb in _windBounds) wb.SetBaseline(WinterWindLevel * _strength);
                yield return null;
            }
            // The loop stops short of t = 60, so the end values are set exactly here.
            _strength = 1f;
            ApplyLooks(1f);
            if (to == Kind.Winter && _rain != null) _rain.Stop();
            _turning = false;
            // After turning to rain there is another one-in-five chance of winter, 30% to 60% into
            // the time then left. Winter never turns again.
            _turnAt = (to == Kind.Rain && Random.value < TURN_CHANCE_RAIN)
                ? Time.time + HuntClock.SecondsLeft * Random.Range(0.3f, 0.6f) : -1f;
            _turnTo = Kind.Winter;
        }

        /// <summary>Starts the bad weather's sounds, hazards and looks; the announcement follows
        /// after the given delay, so a turning weather gives the player a warning.</summary>
        private void EnterBad(bool announce, float delay, bool fromRain = false)
        {
            // An existing mark is kept, so points already doubling are not reset.
            if (_scoreAtBad < 0) _scoreAtBad = Protagonist.Score;
            if (Now == Kind.Rain)
            {
                StartRain(_turning ? 0f : RainLevel);   // faded in by Turn() otherwise
                Footsteps.RainSoaked = true;            // the wet assets now stand for every underfoot
                _nextThunder = Time.time + Random.Range(15f, 40f);
            }
            else
            {
                // Snow footsteps replace the foliage ones.
                Footsteps.RainSoaked = false;
                var step = new List<AudioClip>();
                // Loading stops at the first missing number, so snow steps must be numbered
                // without gaps from 1, with at most 16.
                for (int i = 1; i <= 16; i++)       // 1..16
                {
                    var c = Resources.Load<AudioClip>($"Audio/SFX/Footsteps/Footstep_Snow_{i}");
                    if (c == null) break;
                    step.Add(c);
                }
                Footsteps.WeatherPool = step.Count > 0 ? step.ToArray() : null;
                Debug.Log($"[WEATHER] winter: {step.Count} snow steps");
                StartWinterWind(_turning ? 0f : WinterWindLevel);
                PlaceIce();
                PlaceIceMounds();
                Scenes.ForestVillages.GrowIcicles(transform);
                Scenes.NormalForestController.FreezeStreams();
                StartCoroutine(CanopyEmpties());
                // The birds thin over the 60 s turn, or within 2 s when the game starts in winter.
                StartCoroutine(FewBirdsInWinter(_turning ? TURN_SECONDS : 2f));
            }
            SilenceLife();
            MakeFall();
            if (announce) StartCoroutine(Announce(delay));
        }

        /// <summary>"When winter comes, there will be an announcement that winter has come and it's
        /// a much harder hunt. Every point counts double."</summary>
        private IEnumerator Announce(float delay)
        {
            yield return new WaitForSeconds(delay);
            Speech.SayUrgent(Now == Kind.Rain
                ? "Rain. A hard hunt, but every point counts double."
                : "Winter. A hard hunt, but every point counts double.");
        }

        /// <summary>Points given here are left out of the weather's doubling.</summary>
        public static void Exempt(int points) { if (_scoreAtBad >= 0) _scoreAtBad += points; }

        /// <summary>Every point earned while the forest was bad counts twice.</summary>
        public static void SettleBonus()
        {
            if (_scoreAtBad < 0) return;
            int gained = Mathf.Max(0, Protagonist.Score - _scoreAtBad);
            _scoreAtBad = -1;
            if (gained <= 0) return;
            Protagonist.Score += gained;
            Debug.Log($"[WEATHER] points doubled: +{gained} -> {Protagonist.Score}");
            Speech.SaySubtitled("The weather doubled your points.",
                $"The weather doubled your points: {gained} more. Total {Protagonist.Score}.");
        }

        private void StartRain(float level)
        {
            var clip = Resources.Load<AudioClip>("Audio/Ambiance/Weather/Rain_Bed");
            if (clip == null) return;
            var go = new GameObject("WeatherRain");
            go.transform.SetParent(transform, false);
            _rain = go.AddComponent<AudioSource>();
            _rain.clip = clip; _rain.loop = true;
            _rain.spatialBlend = 0f; _rain.playOnAwake = false;
            _rainBound = go.AddComponent<BoundAudioSource>();
            _rainBound.Bus = "Environment";
            _rainBound.SetBaseline(level);
            // The time is set after Play; each game's rain starts somewhere within the first 90%
            // of the loop.
            _rain.Play(); _rain.time = Random.Range(0f, clip.length * 0.9f);
        }

        private readonly List<BoundAudioSource> _windBounds = new List<BoundAudioSource>();

        /// <summary>The winter wind &mdash; every take floating through the air around the
        /// player's head, following his position.</summary>
        private void StartWinterWind(float level)
        {
            var clips = Resources.LoadAll<AudioClip>("Audio/Ambiance/Weather/WinterWind");
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : FindFirstObjectByType<AudioListener>()?.transform;
            // With no clips or no listener to follow, winter simply has no wind.
            if (clips.Length == 0 || ears == null) return;
            // Sorting by name gives each take the same starting angle and direction every game.
            System.Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name));
            var go = new GameObject("WinterWind");
            go.transform.SetParent(transform, false);
            go.AddComponent<FollowPositionOnly>().Target = ears;   // mobile, not rigidly on the listener
            for (int i = 0; i < clips.Length; i++)
            {
                var g = new GameObject(clips[i].name);                 // each take floats through the air at its own speed
                g.transform.SetParent(go.transform, false);
                var fa = g.AddComponent<FloatAround>();
                // Takes alternate between 30 and 210 degrees, on opposite sides, circling in
                // opposite directions.
                fa.StartAngle = i * 180f + 30f;
                fa.Direction = i % 2 == 0 ? 1f : -1f;
                fa.MinRadius = 6f; fa.MaxRadius = 14f;
                fa.MinHeight = 0f; fa.MaxHeight = 5f;                   // air above his head, not at his chest
                fa.MinSpeed = 6f; fa.MaxSpeed = 16f;
                fa.MinTurnGap = 35f; fa.MaxTurnGap = 90f;
                var src = g.AddComponent<AudioSource>();
                src.clip = clips[i]; src.loop = true; src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.spatialize = true; src.spatializePostEffects = false;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                // minDistance 16 exceeds the largest orbit radius 14, so the wind never fades with
                // distance; only its direction moves.
                src.minDistance = 16f; src.maxDistance = 60f;
                // No Doppler, so takes moving at up to 16 units a second keep their pitch.
                src.dopplerLevel = 0f;
                var bound = g.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment"; bound.SetBaseline(level);
                var sp = SpatialSource.Ensure(src);
                if (sp != null) sp.ReverbSend = true;                  // the wild wind earns the room
                // Turn() fades these baselines in from zero.
                _windBounds.Add(bound);
                src.time = Random.Range(0f, clips[i].length);
                src.Play();
            }
            Debug.Log($"[WEATHER] winter wind: {clips.Length} takes floating round the player");
        }

        /// <summary>Distant thunder from a random direction far off.</summary>
        private void Thunder()
        {
            // The next rumble is scheduled first, so a missing clip or player does not retry every
            // frame.
            _nextThunder = Time.time + Random.Range(35f, 80f);
            var clip = Resources.Load<AudioClip>("Audio/Ambiance/Weather/Thunder_Distant");
            if (clip == null || _player == null) return;
            var go = new GameObject("Thunder");
            float ang = Random.Range(0f, Mathf.PI * 2f);
            go.transform.position = _player.position
                + new Vector3(Mathf.Cos(ang), 0.4f, Mathf.Sin(ang)) * 150f;   // far off, wherever it is off to
            var src = go.AddComponent<AudioSource>();
            src.clip = clip; src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // At 150 units the thunder sits just past the 120 unit full-volume range.
            src.minDistance = 120f; src.maxDistance = 600f;        // heard for miles, faint, never lost
            src.playOnAwake = false;
            src.spatialize = true; src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment"; bound.SetBaseline(0.9f);
            src.Play();
            // Cleaned up one second after the clip ends.
            Object.Destroy(go, clip.length + 1f);
        }

        /// <summary>When winter has half set in, the small canopy creatures leave the trees.</summary>
        private IEnumerator CanopyEmpties()
        {
            while (_strength < 0.5f) yield return null;
            // Only small nuisance dwellers are switched off, and nothing here switches them back
            // on.
            int n = 0;
            foreach (var c in Object.FindObjectsByType<CanopyDweller>(FindObjectsSortMode.None))
                if (c != null && c.IsSmallNuisance) { c.gameObject.SetActive(false); n++; }
            Debug.Log($"[WEATHER] winter: {n} canopy creatures gone from the snowy trees");
        }

        /// <summary>The forest bird beds thin to a quarter of their level over the given
        /// seconds as the cold sets in.</summary>
        private IEnumerator FewBirdsInWinter(float seconds)
        {
            // Each bed's level is recorded before thinning, so the targets are quarters of that
            // level.
            var beds = new List<(BoundAudioSource b, float full)>();
            foreach (string name in new[] { "Ambient_Forest_Stereo_Bed_A", "Ambient_Forest_Stereo_Bed_B" })
            {
                var go = GameObject.Find(name);
                var b = go != null ? go.GetComponent<BoundAudioSource>() : null;
                if (b != null) beds.Add((b, b.Baseline));
            }
            Debug.Log($"[WEATHER] winter: {beds.Count} bird beds thin to a few hardy birds");
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / seconds);
                foreach (var (b, full) in beds)
                    if (b != null) b.SetBaseline(Mathf.Lerp(full, full * WINTER_BIRD_BEDS, k));
                yield return null;
            }
            // The loop stops short of the end, so the final level is set here.
            foreach (var (b, full) in beds)
                if (b != null) b.SetBaseline(full * WINTER_BIRD_BEDS);
        }

        /// <summary>Birds and insects take shelter.</summary>
        private static void SilenceLife()
        {
            foreach (string name in new[] { "BirdFlocks", "ForestInsects" })
            {
                var go = GameObject.Find(name);
                // Only an active object is switched off, so a second call logs nothing.
                if (go != null && go.activeSelf)
                {
                    go.SetActive(false);
                    Debug.Log($"[WEATHER] {name} take shelter");
                }
            }
        }

        /// <summary>Flecks of rain or snow above the player.</summary>
        private void MakeFall()
        {
            // A turn replaces the earlier weather's fall.
            if (_fall != null) Destroy(_fall.gameObject);
            var mat = Resources.Load<Material>("Visual/VillageSmoke");
            if (mat == null) return;
            var go = new GameObject(Now == Kind.Rain ? "RainFall" : "SnowFall");
            go.transform.SetParent(transform, false);
            _fall = go.AddComponent<ParticleSystem>();
            // A newly added system plays on its own; it is stopped and cleared so the settings
            // below apply from its first particle.
            _fall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var m = _fall.main;
            // World space, so particles already falling do not slide along as the emitter follows
            // the player.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            bool rain = Now == Kind.Rain;
            m.startLifetime = rain ? new ParticleSystem.MinMaxCurve(0.8f, 1.0f)
                                       : new ParticleSystem.MinMaxCurve(6f, 9f);
            // The emitter is turned to face down, so the particles fall straight down.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // Rain at 13 to 15 units a second for up to 1 s falls about 10 to 15 units, and snow
            // at 1.2 to 1.8 for 6 to 9 s about 7 to 16, near the emitter's 12-unit height.
            m.startSpeed = rain ? new ParticleSystem.MinMaxCurve(13f, 15f)
                                    : new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            m.startSize = rain ? new ParticleSystem.MinMaxCurve(0.06f, 0.10f)
                                   : new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
            m.startColor = rain ? (ParticleSystem.MinMaxGradient)new Color(0.72f, 0.80f, 0.92f, 0.6f)
                                    : (ParticleSystem.MinMaxGradient)new Color(1f, 1f, 1f, 0.95f);
            m.maxParticles = rain ? 1400 : 1800;
            var e = _fall.emission;
            // Rain keeps about 1200 x 0.9 = 1080 alive, under its cap; snow would keep up to 220 x
            // 9 = 1980, so its 1800 cap binds.
            e.rateOverTime = rain ? 1200 : 220;
            var sh = _fall.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            // After the 90 degree turn this is a flat 36 by 36 area over the player.
            sh.scale = new Vector3(36f, 36f, 0.5f);
            _fall.Play();
        }

        private void CollectTiles()
        {
            _tiles = new List<(MeshRenderer, Color)>();
            var root = GameObject.Find("GroundTiles");
            if (root == null) return;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                var r = root.transform.GetChild(i).GetComponent<MeshRenderer>();
                // Reading material makes a per-tile instance; its untinted colour is stored once,
                // so every tint lerps from the original.
                if (r != null) _tiles.Add((r, r.material.color));
            }
        }

        private void ApplyLooks(float k)
        {
            // Normal weather leaves fog, light and ground as they were.
            if (Now == Kind.Normal) return;
            bool rain = Now == Kind.Rain;
            RenderSettings.fogColor = Color.Lerp(_fogBase, rain ? RainFog : SnowFog, k);
            RenderSettings.fogDensity = _fogDensityBase * Mathf.Lerp(1f, rain ? 1.5f : 1.3f, k);
            RenderSettings.ambientLight = Color.Lerp(_ambientBase,
                rain ? _ambientBase * 0.75f
                     : Color.Lerp(_ambientBase, new Color(0.55f, 0.60f, 0.68f), 0.5f), k);
            if (_tiles == null) return;
            foreach (var (r, original) in _tiles)
            {
                if (r == null) continue;
                var target = rain ? new Color(original.r * 0.62f, original.g * 0.64f, original.b * 0.7f, 1f) : SnowGround;
                r.material.color = Color.Lerp(original, target, k);
            }
        }

        /// <summary>Thin ice: thirty plates scattered across the forest. Walking near one makes
        /// it creak; stepping onto it breaks it.</summary>
        private void PlaceIce()
        {
            // Placed once; a second call leaves the plates as they are.
            if (_ice != null) return;
            var plates = new List<IcePatch>();
            for (int i = 0; i < 30; i++)
            {
                var a = Random.Range(0f, Mathf.PI * 2f);
                float d = Random.Range(14f, 95f);
                // Plates are set at world positions 14 to 95 units from the origin. The distance
                // is uniform, so they lie denser per area near the inner edge.
                var at = new Vector3(Mathf.Cos(a) * d, 0.035f, Mathf.Sin(a) * d);
                plates.Add(IcePatch.Make(transform, at));
            }
            _ice = plates.ToArray();
            Debug.Log($"[WEATHER] {_ice.Length} patches of thin ice");
        }

        /// <summary>Twenty-four ice-bound lumps of earth scattered through the forest. Just scenery.</summary>
        private void PlaceIceMounds()
        {
            if (_mounds != null) return;
            _mounds = new GameObject("IceMounds");
            _mounds.transform.SetParent(transform, false);
            for (int i = 0; i < 24; i++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                float d = Random.Range(10f, 95f);
                var at = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                o.name = "IceMound";
                o.transform.SetParent(_mounds.transform, false);
                float sx = Random.Range(0.9f, 2.2f), sy = Random.Range(0.3f, 0.75f), sz = Random.Range(0.9f, 2.2f);
                // The unit sphere's centre at 0.4 of its height sinks the bottom tenth of each
                // mound below the ground.
                o.transform.position = new Vector3(at.x, sy * 0.4f, at.z);
                o.transform.localScale = new Vector3(sx, sy, sz);
                o.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // Without a collider the mounds do not block the player.
                Destroy(o.GetComponent<Collider>());
                var r = o.GetComponent<MeshRenderer>();
                var c = IceMoundTint;
                c.r += Random.Range(-0.03f, 0.03f);
                c.g += Random.Range(-0.03f, 0.03f);
                c.b += Random.Range(-0.02f, 0.02f);
                r.material.color = c;
            }
            Debug.Log("[WEATHER] 24 ice-bound earth mounds scattered through the forest");

        }
    }
}
