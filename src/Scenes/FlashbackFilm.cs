/*
 * builds two copies of a town far from the road, one burning at BurnAt and its ruin at NowAt, with
 * a dragon, rebels, townsfolk, mourners and banners, then plays them as a timed film seen through
 * a camera of its own. Build starts BuildAll, which spreads the building over frames through
 * Breath and gives the land a seeded Random stream of its own; Ready turns true when it finishes.
 * Play then reads one clock, the soundtrack's playback time. On each frame it sets the lighting,
 * moves Una, drives the crowd, fires the timed events from sorted tables by index and aims the
 * camera, and it publishes the time in _filmT. LateUpdate mixes the audio levels and OnGUI draws
 * the veil, vignette, title cards and chant from that same _filmT. Play, Abort and OnDestroy set
 * back the global state the film changes: the static Playing, RenderSettings.dream, paused
 * reflections and the voice scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Audio.SteamAudio;
using PathwayToMiririx.UI;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The flashback: the road melts into a film of Una's war. The burning town is built far off
    /// (x 6000) and its ruin beside it (x 9000); a camera of its own cuts between them in time with
    /// the soundtrack - the town catching fire, Una circling and breathing on the castle, the rebels
    /// killing the townsfolk beat by beat, the ruin as it is now, and the mother with the crying baby.
    /// </summary>
    public sealed class FlashbackFilm : MonoBehaviour
    {
        /// <summary>
        /// film time in seconds at which the soundtrack part ends and the cry in the ruin begins;
        /// Play's loop leaves 0.05 s early, the last camera pan ends here, and the horse charges
        /// stop here.
        /// </summary>
        public const float CRY_AT = 152.4f;
        /// <summary>
        /// seconds after the cry starts before LINE is subtitled and, if voice is on, spoken.
        /// </summary>
        public const float LINE_AFTER = 3.9f;

        /// <summary>
        /// static, so other code can tell a film is running; Play sets it first and clears it at
        /// the end, Abort and OnDestroy also clear it, and FilmMix and the fire flicker in Catches
        /// stop working once it is false.
        /// </summary>
        public static bool Playing { get; private set; }
        /// <summary>
        /// set at the natural end of Play or by Abort; once set, Abort returns at once.
        /// </summary>
        public bool Done { get; private set; }

        public const string BANNER_WORDS = "Una wins, Miririx lost.";
        public const string BANNER_CAPTION = "Una's banner: UNA WINS, MIRIRIX LOST.";

        /// <summary>
        /// at 99.2 s the cheer starts and CutToNow begins its fade; the chant follows CHANT_AFTER
        /// later, at 108.2 s.
        /// </summary>
        private const float CHEER_AT = 99.2f;
        private const float MUSIC_FADE_FROM = 151.5f;
        private const float MUSIC_FADE_TO = 155.5f;
        private const float CHANT_AFTER = 9f;

        /// <summary>
        /// called once from Play's loop when film time reaches CHEER_AT.
        /// </summary>
        private void StartCheer()
        {
            StartCoroutine(CheerLoop());
        }

        /// <summary>
        /// baseline given to every source Voice2D makes, the roar and the chant alike.
        /// </summary>
        private const float CHEER_LEVEL = 0.55f;

        public const string LINE = "That crying baby, he might be you, chosen to tread the pathway to Miririx.";

        private const string SOUNDTRACK = "Audio/Music/Flashback/Miririx_Flashback_Effects";

        private const float STEM_UP = 5.0108514f;
        private const string MUSIC_TRACK = "Audio/Music/Flashback/Miririx_Flashback_Music";
        private const float MUSIC_TRIM_BACK = 0.531f;
        /// <summary>
        /// the music stem, started with the effects track; FilmMix sets its level and pulls its
        /// time back to the track's whenever they drift more than 0.04 s apart.
        /// </summary>
        private AudioSource _music;
        private BoundAudioSource _musicBound;
        private const string CRY = "Audio/Ambiance/Flashback/Past_Baby_Cry";

        /// <summary>
        /// roots of the two towns; everything BuildLand makes is placed in their local space, so
        /// the same layout coordinates serve both towns.
        /// </summary>
        private Transform _burn, _now;
        /// <summary>
        /// _cam is the film's own camera, disabled until the melt is over; _roadCam is whatever
        /// Camera.main was at that moment, switched off for the film and switched back on
        /// afterwards.
        /// </summary>
        private Camera _cam, _roadCam;
        /// <summary>
        /// the effects soundtrack; while it plays, its time is the film clock that Play's Clock
        /// returns.
        /// </summary>
        private AudioSource _track;
        /// <summary>
        /// opacity, 0 to 1, of the full-screen veil OnGUI draws in _veil's colour; the melt, the
        /// lift after it, and FadeBlack each write it.
        /// </summary>
        private float _black;
        /// <summary>
        /// the road melts to full veil over the first 3.5 s of the clock.
        /// </summary>
        private const float ROAD_MELT = 3.5f;
        /// <summary>
        /// between ROAD_MELT and 10 s the veil lifts again, eased by SmoothStep.
        /// </summary>
        private const float VEIL_GONE = 10f;
        /// <summary>
        /// the dream value eases from 1 down to DREAM_STAYS between ROAD_MELT and 18 s, then holds
        /// at 0.3 for the rest of the soundtrack part.
        /// </summary>
        private const float DREAM_CLEAR = 18f;
        private const float DREAM_STAYS = 0.3f;

        /// <summary>
        /// animation libraries handed to every AnimatedModel.Build call for the people.
        /// </summary>
        private static readonly string[] Anims =
            { "Characters/Anims/UAL1_Standard.glb", "Characters/Anims/UAL2_Standard.glb" };
        private const string MaleBody = "Characters/Body/Superhero_Male_FullBody.gltf";
        /// <summary>
        /// bone on the mother's model that every piece of the baby bundle is attached to, at
        /// offsets from MotherBundle.
        /// </summary>
        private const string MOTHER_BONE = "spine_03";

        /// <summary>
        /// the standard bearer and his banner are kept apart from the rebels so CutToNow can shift
        /// both by the same offset into the ruin.
        /// </summary>
        private Transform _mother, _bearer, _bearerBanner;
        private BoundAudioSource _trackBound;
        /// <summary>
        /// clip of LINE followed by one clip per RebelLines entry; FilmMix checks whether any of
        /// them is playing to decide the voice scale.
        /// </summary>
        private AudioClip[] _filmClips;
        /// <summary>
        /// the voice scale last applied, so FilmMix calls SetScale only when it changes rather than
        /// every frame.
        /// </summary>
        private bool _filmLineScaled;
        private const float CHEER_DUCK = 1f;
        /// <summary>
        /// level the track and music drop to while speech other than a film line is playing.
        /// </summary>
        private const float DIP = 0.4f;
        /// <summary>
        /// passed to ChantInHead.Begin when the cry starts.
        /// </summary>
        private const float WEEPING_ENDS = 25.5f;
        /// <summary>
        /// level the weeping rises to over 3 s in Weeping.
        /// </summary>
        private const float WEEPING_LEVEL = 0.25669667f;
        /// <summary>
        /// voice scale while one of the film's own lines plays; also the base level for the horse
        /// charge and the neighs.
        /// </summary>
        public const float FILM_LEVEL = 0.226f;

        /// <summary>
        /// times must stay ascending: Play walks this table with one index and a while loop, so
        /// each line fires exactly once even when a single frame passes several times.
        /// </summary>
        private static readonly (float at, string text)[] RebelLines =
        {
            (3f, "Una has arrived to start the destruction."),
            (44f, "No way we'll lose."),
            (64f, "We will win, we are winning."),
            (84f, "Too easy, we have won. Miririx is nearly finished. Una wins, Miririx lost. Miririx's hopes remain in frost.")
        };

        /// <summary>
        /// the two towns sit 3000 m apart on x, so the film camera sees one at a time while its fog
        /// ends at 600 m at most; everything built for a town is offset from one of these.
        /// </summary>
        private static readonly Vector3 BurnAt = new Vector3(6000f, 0f, 0f);
        private static readonly Vector3 NowAt = new Vector3(9000f, 0f, 0f);

        /// <summary>
        /// soundtrack time of each blow, ascending and one per entry of BlowSide. Play starts Kill
        /// 0.6 s before each one. The 15 blows before 100 s fall in the burning town, and the last
        /// 12 fall in the ruin (see KillAt).
        /// </summary>
        private static readonly float[] Blows =
        {
            35.28f, 39.79f, 43.68f, 46.87f, 52.87f, 58.02f, 61.47f, 64.82f, 69.26f, 74.46f, 78.7f, 84.27f, 88.66f,
            93.79f, 98.19f, 102.24f, 107.2f, 110.47f, 116.5f, 119.73f, 124.81f, 128.55f, 134.41f, 138.36f, 143.18f,
            146.82f, 150.76f
        };

        /// <summary>
        /// indexed by fire region: the castle (0) catches at 33 s, the west city (1) at 36, the
        /// east city (2) at 38.5 and the forest (3) at 41; Play passes the index straight to
        /// Ignite.
        /// </summary>
        private static readonly float[] Catch = { 33f, 36f, 38.5f, 41f };
        /// <summary>
        /// colour of the veil during the melt and the tint of the dream vignette.
        /// </summary>
        private static readonly Color DreamVeil = new Color(0.6f, 0.5f, 0.58f);

        /// <summary>
        /// title cards by film time window; DrawCard fades each in and out over 0.7 s at its edges.
        /// The last three fall after CRY_AT and are reached through the _filmT that the cry loop
        /// keeps advancing.
        /// </summary>
        private static readonly (float from, float to, string line)[] Cards =
        {
            (1.8f, 6.4f, "Miririx's traumatic past"),
            (12.5f, 19.5f, "Una, the psychopathic dragon, and his equally psychopathic rebels"),
            (32f, 37.5f, "The flames of evil"),
            (152.7f, 156f, "Baby lives in fear"),
            (156.4f, 162f, "Mother's and survivors' grief for an almost futureless child"),
            (162.4f, 167.2f, "Baby that might save")
        };

        /// <summary>
        /// six spots on either town's square, relative to its centre; SpotFor picks one per blow,
        /// and BuildPeople stands a banner behind each spot in both towns.
        /// </summary>
        private static readonly Vector3[] KillSpots =
        {
            new Vector3(-35f, 0f, -7f), new Vector3(-21f, 0f, 21f), new Vector3(-7f, 0f, -21f),
            new Vector3(7f, 0f, 21f), new Vector3(21f, 0f, -7f), new Vector3(35f, 0f, 7f)
        };

        /// <summary>
        /// relative to NowAt, on top of the castle rise, which is 6 m high. The ruin's rubble keeps
        /// clear of its x, and the last shot and the pale fill are aimed from it.
        /// </summary>
        private static readonly Vector3 MotherAt = new Vector3(-95f, 6f, 46f);
        /// <summary>
        /// offset from MOTHER_BONE around which the bundle's tube and blobs are placed.
        /// </summary>
        private static readonly Vector3 MotherBundle = new Vector3(-0.02f, -0.06f, 0.16f);

        /// <summary>
        /// the words of one chant cycle, with start and end inside the 9.9 s cycle and an index
        /// into ChantColours; some windows overlap, such as 2.6–5.35 and 5.05–6.35, so two words
        /// can show at once for a moment.
        /// </summary>
        private static readonly (float from, float to, string words, int colour)[] ChantWords =
        {
            (0f, 1.15f, "UNA WINS!", 0),
            (1.15f, 2.55f, "MIRIRIX LOST!", 1),
            (2.6f, 5.35f, "MIRIRIX'S HOPES\nREMAIN IN FROST!", 2),
            (5.05f, 6.35f, "UNA WINS!", 0),
            (6.35f, 7.9f, "MIRIRIX LOST!", 1),
            (7.95f, 9.9f, "MIRIRIX'S HOPES\nREMAIN IN FROST!", 2)
        };

        private static readonly Color[] ChantColours =
        {
            new Color(1f, 0.16f, 0.12f), new Color(1f, 0.72f, 0.18f), new Color(0.72f, 0.9f, 1f)
        };

        /// <summary>
        /// film times at which the horse charge clip restarts, every 18 s.
        /// </summary>
        private static readonly float[] HorseAt = { 18f, 36f, 54f, 72f, 90f, 108f, 126f };
        /// <summary>
        /// 10 to the power -0.49, about 0.32, a multiplier on FILM_LEVEL for the horse sounds.
        /// </summary>
        private static readonly float HORSE_LEVEL = Mathf.Pow(10f, -0.49f);

        /// <summary>
        /// Home is the rebel's offset on the 8 m ring around the square centre; Kill puts him back
        /// there facing the centre after his blow.
        /// </summary>
        private sealed class Rebel
        {
            public Transform T;
            public AnimatedModel M;
            public Vector3 Home;
        }

        /// <summary>
        /// Dead and DiedAt decide who Kill picks next; RunTo and Running drive the flight in Crowd,
        /// and only living townsfolk run.
        /// </summary>
        private sealed class Townsfolk
        {
            public Transform T;
            public AnimatedModel M;
            public bool Dead;
            public float DiedAt;
            public Vector3 RunTo;
            public bool Running;
        }

        /// <summary>
        /// colour of the full-screen veil: DreamVeil from the start of Play, switched to black just
        /// before the closing fades.
        /// </summary>
        private Color _veil = Color.black;
        /// <summary>
        /// last film time Play published, or -1 when none. OnGUI, the chant, the horses, the
        /// neighs, the music fade and CheerLoop all read it, and -1 is what stops their loops.
        /// </summary>
        private float _filmT = -1f;

        // fires: particles + a light on every third, by region (0 castle, 1-2 city, 3 forest)
        private readonly List<(ParticleSystem ps, Light light, int region)> _fires =
            new List<(ParticleSystem, Light, int)>();
        /// <summary>
        /// in build order: index i%10 is the rebel used by blow i, and the odd ones are the ones
        /// picked for random leaps and swings.
        /// </summary>
        private readonly List<Rebel> _rebels = new List<Rebel>();
        private readonly List<Townsfolk> _folk = new List<Townsfolk>();
        /// <summary>
        /// each fire's particle system mapped to its smoke column, so Catches can switch the smoke
        /// on when the fire is lit.
        /// </summary>
        private readonly Dictionary<ParticleSystem, ParticleSystem> _smokeOf =
            new Dictionary<ParticleSystem, ParticleSystem>();
        /// <summary>
        /// cloth pivots of every banner, swayed each frame in LateUpdate.
        /// </summary>
        private readonly List<Transform> _cloths = new List<Transform>();
        /// <summary>
        /// level multipliers FilmMix applies to the track's and music's baselines, plus the target
        /// the cheer duck moves toward.
        /// </summary>
        private float _dip = 1, _cheerDuck = 1, _cheerWant = 1;
        /// <summary>
        /// chant display state: _chantFrom is the film time the chant began, or -1 when none shows;
        /// _chantLen is the cycle length and _chantFade the fade on its words.
        /// </summary>
        private float _chantFrom = -1f, _chantLen = 1, _chantFade = 1;
        private Vector3 _lastKill;
        private float _lastKillAt = -10f;

        /// <summary>
        /// plays the roar at once, then waits for film time to reach CHEER_AT + CHANT_AFTER before
        /// it starts the chant and hands the chant's timing to DrawChant.
        /// </summary>
        private IEnumerator CheerLoop()
        {
            _cheerWant = 1;
            var roar = Resources.Load<AudioClip>("Audio/Voice/Flashback/Rebels_Roar");
            // a missing roar is skipped, and the loop still goes on to the chant.
            if (roar != null)
            {
                // the roar's object is removed one second after the clip's length.
                Destroy(Voice2D("RebelsRoar", roar, false), roar.length + 1f);
                Debug.Log("[FLASHBACK] the rebels roar");
            }

            // 99.2 + 9 = 108.2 s of film time.
            const float chantAt = CHEER_AT + CHANT_AFTER;
            while (_filmT >= 0 && _filmT < chantAt) yield return null;

            var chant = Resources.Load<AudioClip>("Audio/Voice/Flashback/Rebels_Chant_Track");
            // gives up if the chant clip is missing, or if the film ended while it waited, since
            // _filmT goes back to -1 at the end.
            if (chant == null || _filmT < 0)
            {
                Debug.LogWarning("[FLASHBACK] no rebels' chant");
                _cheerWant = 1;
                yield break;
            }

            var go = Voice2D("RebelsCheer", chant, false);
            // 9.9 s matches the end of the last ChantWords window, so DrawChant repeats the words
            // in step with the cycle.
            _chantFrom = chantAt; _chantLen = 9.9f;
            Debug.Log($"[FLASHBACK] the rebels chant, one continuous track ({chant.length:0.0} s), fading with the music");

            // the chant's words fade out with the track's own tail
            const float hold = chantAt + 10.55f;
            // the fade of the words runs from hold (118.75 s) to the end of the chant clip.
            float end = chantAt + chant.length;
            while (_filmT >= 0 && _filmT < end)
            {
                // Max(1, …) keeps the span at 1 s or more, even when the clip ends before hold.
                // For example, with a 20 s clip the end is 128.2; at 123.5 s the base is 1 −
                // 4.75/9.45 ≈ 0.50, and raised to 1.3 that gives about 0.40.
                _chantFade = Mathf.Pow(Mathf.Clamp01(1f - (_filmT - hold) / Mathf.Max(1f, end - hold)),
                    1.3f);
                yield return null;
            }

            // clearing _chantFrom stops DrawChant; the chant source is destroyed here rather than
            // timed, so it ends with the film if the clip is longer.
            _cheerWant = 1; _chantFrom = -1;
            Destroy(go);
        }

        // a 2-D voice on its own bus: roars, chants
        private GameObject Voice2D(string name, AudioClip clip, bool loop)
        {
            // a child object with a flat (spatialBlend 0) source on the "Voice" bus at
            // CHEER_LEVEL, already playing; the caller owns destroying it.
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.loop = loop;
            a.spatialBlend = 0f;
            a.playOnAwake = false;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Voice";
            bound.SetBaseline(CHEER_LEVEL);
            a.Play();
            return go;
        }

        /// <summary>
        /// returns straight away, before anything is built; BuildAll finishes over later frames and
        /// sets Ready, and Play needs _cam, which exists only by then.
        /// </summary>
        public static FlashbackFilm Build(Transform parent)
        {
            var go = new GameObject("MiririxFlashback");
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<FlashbackFilm>();
            f.StartCoroutine(f.BuildAll());
            return f;
        }

        public bool Ready { get; private set; }

        // sliced builds: a frame break whenever a slice has run 20 ms
        private float _sliceAt;

        /// <summary>
        /// yields a frame only once the current slice has run 20 ms of real time; sooner than that
        /// it ends without yielding.
        /// </summary>
        private IEnumerator Breath()
        {
            if (Time.realtimeSinceStartup - _sliceAt < 0.02f) yield break;
            // while the land uses its seeded stream, the film's Random state is stashed and the
            // game's put back across the frame break. Other code running that frame then draws
            // from the game's stream, and the film's sequence carries on unchanged when the states
            // swap back below.
            if (_seeded)
            {
                _filmRng = Random.state;
                Random.state = _worldRng;
            }
            yield return null;
            if (_seeded)
            {
                _worldRng = Random.state;
                Random.state = _filmRng;
            }

            // the next slice is timed from when this frame break ended.
            _sliceAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// waits one frame, then builds the burning town, the ruin, Una and the people in that
        /// order, and finally the camera, setting Ready last.
        /// </summary>
        private IEnumerator BuildAll()
        {
            yield return null;
            float t0 = Time.realtimeSinceStartup;
            _sliceAt = t0;
            _glow = Resources.Load<Material>("Visual/VillageGlow");
            _smoke = Resources.Load<Material>("Visual/BlackSmoke");
            _haze = Resources.Load<Material>("Visual/VillageHaze");
            _burn = new GameObject("MiririxBurning").transform;
            _burn.SetParent(transform, false);
            _burn.position = BurnAt;
            _now = new GameObject("MiririxNow").transform;
            _now.SetParent(transform, false);
            _now.position = NowAt;
            // the game's Random state is saved, and both towns are built from the fixed seed so
            // their random choices come out the same each time.
            _worldRng = Random.state;
            Random.InitState(20261108);
            _filmRng = Random.state;
            _seeded = true; // the film's own seed while the land is built; the game's state comes back at each break
            yield return BuildLand(_burn, false);
            yield return BuildLand(_now, true);
            // the seeded stream ends here, so Una and the people draw from the game's own Random
            // state.
            _seeded = false;
            Random.state = _worldRng;
            BuildUna();
            yield return Breath();
            yield return BuildPeople();
            var camGo = new GameObject("FlashbackCamera");
            camGo.transform.SetParent(transform, false);
            // the film camera stays disabled until Play's melt ends; it clears to a solid colour
            // that Lighting sets each frame to the sky.
            _cam = camGo.AddComponent<Camera>();
            _cam.fieldOfView = 55;
            _cam.farClipPlane = 1500;
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.Color;
            Ready = true;
            Debug.Log(
                $"[FLASHBACK] sets built in {Time.realtimeSinceStartup - t0:0.0} s: {_fires.Count} fires, {_rebels.Count} rebels, {_folk.Count} townsfolk");
        }

        #region Land

        /// <summary>
        /// a unit cube scaled to size, posed in its parent's local space; its collider is removed
        /// so the props block nothing. Reading .material gives each block its own material copy,
        /// which the colour is set on.
        /// </summary>
        private static GameObject Block(Transform p, string name, Vector3 pos, Vector3 size, Color c,
            float yaw = 0f, float tilt = 0f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(p, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(tilt, yaw, 0f);
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().material.color = c;
            Destroy(go.GetComponent<Collider>());
            return go;
        }

        /// <summary>
        /// picks the GroundLook kind from a texture name; "Ground_Rubble" and "Ground_Cobble" have
        /// their own kinds, and any other name, "Ground_Earth" included, gives Earth.
        /// </summary>
        private static void Ground(GameObject block, string tex, Color tint, float tileMetres)
        {
            var kind = tex switch
            {
                "Ground_Rubble" => GroundLook.Kind.Rubble,
                "Ground_Cobble" => GroundLook.Kind.Cobble,
                _ => GroundLook.Kind.Earth
            };
            GroundLook.Apply(block, kind, tint, tileMetres);
        }

        /// <summary>
        /// lays out one town under root. The layout is shared and ruined only swaps the looks:
        /// fires that wait for Ignite in the standing town, and embers, smoke, dead trees, remains
        /// and the pale lights in the ruin.
        /// </summary>
        private IEnumerator BuildLand(Transform root, bool ruined)
        {
            var earth = ruined ? new Color(0.13f, 0.12f, 0.11f) : new Color(0.24f, 0.22f, 0.15f);

            // the land slab is 1 m thick with its top at y 0, 700 by 500 m, centred 40 m north of
            // the square.
            Ground(Block(root, "Land", new Vector3(0, -0.5f, 40), new Vector3(700, 1, 500), earth), ruined ? "Ground_Rubble" : "Ground_Earth",
                ruined ? new Color(0.42f, 0.4f, 0.38f) : new Color(0.75f, 0.68f, 0.58f), 5);
            // streets and square sit a few millimetres above the land and above each other, so the
            // stacked layers don't flicker against one another.
            Ground(Block(root, "Streets", new Vector3(0, 0.005f, 7), new Vector3(100, 0.01f, 84), earth),
                "Ground_Cobble", ruined ? new Color(0.3f, 0.29f, 0.28f) : new Color(0.62f, 0.56f, 0.5f), 3);
            Ground(Block(root, "Square", new Vector3(0, 0.012f, 0), new Vector3(30, 0.02f, 30), earth), ruined ? "Ground_Rubble" : "Ground_Cobble",
                ruined ? new Color(0.36f, 0.34f, 0.32f) : new Color(0.8f, 0.72f, 0.62f), ruined ? 4f : 2.2f);
            Block(root, "CastleRise", new Vector3(-95, 3, 70), new Vector3(90, 6, 70), earth * 1.1f);
            // six hills along the back, one every 105 m; for example i = 1 sits at x −155, z 300
            // and is 42 m tall.
            for (int i = 0; i < 6; i++)
                Block(root, "Hill", new Vector3(-260 + i * 105, 8, 270 + i % 2 * 30),
                    new Vector3(150, 30 + i % 3 * 12, 80),
                    ruined ? new Color(0.1f, 0.09f, 0.09f) : new Color(0.16f, 0.17f, 0.12f), i * 7f, 8);

            // house pieces gather between Begin and End(root), which places them under the town
            // root and returns how many were placed.
            TownHouses.Begin();
            // a 7 by 6 grid of 14 m cells, leaving out the 3 by 3 around the square, gives 33
            // houses.
            for (int ix = -3; ix <= 3; ix++)
                for (int iz = -2; iz <= 3; iz++)
                {
                    if (Mathf.Abs(ix) <= 1 && Mathf.Abs(iz) <= 1) continue; // the square
                    // each cell has its own System.Random seeded from its grid position, so both
                    // towns get the same house in the same place whatever Unity's Random state is;
                    // for example ix 2, iz −1 gives seed 20261163.
                    var rnd = new System.Random(20261108 + ix * 31 + iz * 7);
                    // jittered up to 1.5 m either way on x and z.
                    var at = new Vector3(ix * 14 + (float)(rnd.NextDouble() * 3 - 1.5), 0, iz * 14 + (float)(rnd.NextDouble() * 3 - 1.5));
                    var size = TownHouses.Sizes[rnd.Next(TownHouses.Sizes.Length)];
                    int storeys = rnd.NextDouble() < 0.45 ? 2 : 1;
                    var style = (TownHouses.Style)rnd.Next(3);
                    // the angle from the house toward the square centre is snapped to a quarter
                    // turn, then turned half round; for example at (28, 0, −14), Atan2 gives
                    // −63.4°, which rounds to −90°, and adding 180° gives 90°.
                    float yaw = Mathf.Round(Mathf.Atan2(-at.x, -at.z) * Mathf.Rad2Deg / 90f) * 90f + 180f;
                    TownHouses.House(at, yaw, size.w, size.d, storeys, style, ruined ? 1 : 0, rnd);
                    if (!ruined)
                    {
                        // houses west of the square belong to region 1 and the rest, the middle
                        // column included, to region 2, so Ignite lights the two halves at
                        // different times.
                        int region = ix < 0 ? 1 : 2;
                        // about three houses in four get a fire, set 0.8 m below the roof top;
                        // these draws use the film's seeded stream.
                        if (Random.value < 0.75f)
                            Fire(root, at + Vector3.up * (TownHouses.RoofTop(size.w, storeys) - 0.8f), region,
                                Random.Range(1.4f, 2.2f)); // low flames under the ridge
                    }
                    else
                    {
                        // in the ruin, embers (35%) and smoke (40%) are drawn separately, so a
                        // house can have both, either or neither.
                        if (Random.value < 0.35f)
                            Embers(root, at + Vector3.up * 0.8f);
                        if (Random.value < 0.4f)
                            SmokeColumn(root, at + Vector3.up * 2f, 0.4f, false);
                    }

                    yield return Breath();
                }

            Debug.Log($"[FLASHBACK] {(ruined ? "ruined" : "standing")} city: {TownHouses.End(root)} house pieces");
            yield return Breath();
            // the castle stone, darker in the ruin.
            var stone = ruined ? new Color(0.14f, 0.13f, 0.13f) : new Color(0.5f, 0.47f, 0.45f);
            // castle centre in town space, on the castle rise, which runs from y 0 to 6.
            var kc = new Vector3(-95f, 6f, 75f);
            var wallSize = Models.Size("ModularStoneWall");
            // module size measured from the wall model, falling back to 4 m when the size comes
            // back under 0.1.
            float seg = wallSize.x > 0.1f ? wallSize.x : 4, segH = wallSize.y > 0.1f ? wallSize.y : 4;
            var wallStones = new List<Models.Placement>();
            // wall columns from x −32 to 32; with 4 m modules that makes 16 columns, each centred
            // half a segment in.
            for (float x = -32f; x < 32f; x += seg)
            {
                // the standing wall has three courses everywhere; in the ruin about 30% of columns
                // are gone and the rest have one or two, since the integer Range leaves out its
                // top.
                int height = ruined
                    ? (Random.value < 0.3f ? 0 : Random.Range(1, 3)) // broken battlements
                    : 3;
                for (int s = 0; s < height; s++)
                    wallStones.Add(new Models.Placement(kc + new Vector3(x + seg * 0.5f, s * segH, -20f), 0f,
                        Vector3.one));
                // columns of the ruined wall that are lower than two courses get a rock pile at
                // their foot.
                if (ruined && height < 2)
                    Models.Spawn("WallRocks", root, kc + new Vector3(x + seg * 0.5f, 0f, -22f),
                        Random.Range(0f, 360f), Random.Range(1f, 1.6f), stone);
            }

            // the two corner towers
            for (int side = -1; side <= 1; side += 2)
                for (int s = ruined ? (side < 0 ? 4 : 2) : 6, i = 0; i < s; i++)
                    for (int c = 0; c < 4; c++)
                    {
                        // each tower course is four wall modules turned in quarter steps around
                        // the tower's centre, each pushed half a segment out. Standing towers are
                        // six courses high; in the ruin the west one has four and the east one
                        // two.
                        float yaw = c * 90f;
                        var off = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, -seg * 0.5f);
                        wallStones.Add(new Models.Placement(kc + new Vector3(side * 34f, i * segH, -20f + seg * 0.5f) + off,
                            yaw, Vector3.one));
                    }

            // if batching placed no stones, the wall falls back to a single 64 by 9 m block.
            if (Models.BatchChunked("ModularStoneWall", root, wallStones, 30, stone).Count == 0)
                Block(root, "CastleWall", kc + new Vector3(0, 4.5f, -20), new Vector3(64, 9, 2.5f), stone);
            // the keep and its tower are shorter in the ruin; the blocks are centred at half their
            // height so they stand on the rise.
            float keepH = ruined ? 14f : 26f;
            Block(root, "Keep", kc + new Vector3(0, keepH * 0.5f, 6), new Vector3(20, keepH, 16), stone * 0.9f);
            Block(root, "KeepTower", kc + new Vector3(8, (ruined ? 20f : 34f) * 0.5f, 14), new Vector3(7, ruined ? 20f : 34f, 7), stone * 0.85f);
            if (ruined)
            {
                Block(root, "KeepBroken", kc + new Vector3(11, 21, 14), new Vector3(3, 4, 6), stone * 0.8f, 12, 20);
                // up to 14 rubble blocks in front of the keep; any that land within 7 m of the
                // mother's x are skipped, so there can be fewer.
                for (int i = 0; i < 14; i++)
                {
                    var at = kc + new Vector3(Random.Range(-30f, 30f), 0.5f, Random.Range(-26f, -16f));
                    if (Mathf.Abs(at.x - MotherAt.x) < 7f) continue; // keep the mother's spot clear
                    Block(root, "Rubble", at, Vector3.one * Random.Range(1f, 2.5f), stone,
                        Random.Range(0f, 90f), Random.Range(0f, 30f));
                }

                // smoke over the ruined keep's top, smoke by the west end of the wall, and embers
                // in front.
                SmokeColumn(root, kc + new Vector3(0, keepH, 6), 1f, false);
                SmokeColumn(root, kc + new Vector3(-20, 4, -18), 0.6f, false);
                Embers(root, kc + new Vector3(4, 1, -12));
            }
            else
            {
                // castle fires, all region 0 so they catch at 33 s: the keep top, the tower top,
                // four braziers at x −21, −7, 7 and 21 along the wall top, and one on each corner
                // tower, eight in all.
                Fire(root, kc + new Vector3(0, keepH + 1, 6), 0, 3f);
                Fire(root, kc + new Vector3(8, 35, 14), 0, 2.2f);
                for (int x = -3; x <= 3; x += 2) // the wall's braziers
                    Fire(root, kc + new Vector3(x * 7f, segH * 3 + 0.5f, -20), 0, 2f);
                foreach (int side in new[] { -1, 1 }) // a brazier head each corner
                    Fire(root, kc + new Vector3(side * 34f, segH * 6 + 0.5f, -18), 0, 2.4f);
            }

            yield return Breath();

            // the forest: burning cedars, or dead trees in the ruin
            var fc = new Vector3(110, 0, 70);
            // placements are collected first so the cedars can be batched after the loop.
            var trees = new List<Models.Placement>();
            var treeSize = Models.Size("Nature/SM_Wafu_Cedar_01");
            // scale that makes the cedar model about 12 m tall, or 1 if its size is unknown.
            float scale = treeSize.y > 0.1f ? 12f / treeSize.y : 1f;
            // 70 random spots in the forest box. The ruin puts a dead tree on every even slot
            // (35), smoke on every ninth (8) and embers on every eleventh (7). The standing forest
            // has a cedar on every slot and a region-3 fire on every fourth (18).
            for (int i = 0; i < 70; i++)
            {
                var at = fc + new Vector3(Random.Range(-60f, 60f), 0f, Random.Range(-40f, 60f));
                if (ruined)
                {
                    if (i % 2 == 0) EvilForestController.DeadTree(root, at, false);
                    if (i % 9 == 0) SmokeColumn(root, at + Vector3.up * 2f, 0.5f, false);
                    if (i % 11 == 0) Embers(root, at + Vector3.up * 0.5f);
                }
                else
                {
                    trees.Add(new Models.Placement(at, Random.Range(0f, 360f),
                        Vector3.one * scale * Random.Range(0.8f, 1.2f)));
                    if (i % 4 == 0)
                        Fire(root, at + Vector3.up * Random.Range(4f, 9f), 3,
                            Random.Range(2.2f, 3.4f));
                }

                // one chance of a frame break per tree slot, not per object.
                yield return Breath();
            }

            // if the cedar batch placed nothing, each placement falls back to a green 12 m block.
            if (!ruined && Models.BatchChunked("Nature/SM_Wafu_Cedar_01", root, trees, 60f, new Color(0.7f, 0.75f, 0.6f)).Count == 0)
                foreach (var t in trees)
                    Block(root, "Tree", t.Pos + Vector3.up * 6, new Vector3(3, 12, 3), new Color(0.15f, 0.22f, 0.12f));
            if (ruined)
            {
                var bone = new Color(0.62f, 0.58f, 0.52f);
                // 40 sets of remains scattered over the ruined town, with a chance of a frame
                // break after each one.
                for (int i = 0; i < 40; i++) // the fallen, scattered across the ruin
                {
                    var at = new Vector3(Random.Range(-45f, 45f), 0.02f, Random.Range(-35f, 40f));
                    Remains.Body(root, at, Random.Range(0f, 360f), bone, 1f);
                    yield return Breath();
                }

                // a cold spot over the keep, lit only for the last shot
                var pg = new GameObject("PaleLight");
                pg.transform.SetParent(root, false);
                pg.transform.localPosition = kc + new Vector3(-10f, 70f, -60f);
                // LookAt takes a world point, so the town-space target goes through root's
                // transform first.
                pg.transform.LookAt(root.TransformPoint(kc + new Vector3(0f, 8f, 0f)));
                _paleLight = pg.AddComponent<Light>();
                _paleLight.type = LightType.Spot;
                _paleLight.spotAngle = 40;
                _paleLight.range = 160;
                _paleLight.color = new Color(0.78f, 0.84f, 1f);
                _paleLight.intensity = 0;
                // and a soft fill beside the mother
                var fillGo = new GameObject("PaleFill");
                fillGo.transform.SetParent(root, false);
                fillGo.transform.localPosition = MotherAt + new Vector3(0.6f, 2.6f, -1.2f);
                _paleFill = fillGo.AddComponent<Light>();
                _paleFill.type = LightType.Point;
                _paleFill.range = 14;
                _paleFill.color = new Color(0.75f, 0.8f, 0.95f);
                _paleFill.intensity = 0;
                // the haze only when the smoke material exists, because Haze itself does not check
                // it.
                if (_smoke != null)
                    for (int i = 0; i < 4; i++)
                        Haze(root, new Vector3(-60f + i * 50f, 6f, 40f));
            }
        }

        #endregion

        #region Particles

        /// <summary>
        /// a new system, stopped and cleared so it does nothing until Play is called. World
        /// simulation space leaves its particles where they were emitted even when the parent
        /// moves, which is what makes Una's smoke trail behind her.
        /// </summary>
        private static ParticleSystem Particles(Transform p, string name, Vector3 at, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(p, false);
            go.transform.localPosition = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            return ps;
        }

        /// <summary>
        /// colour runs from a to b over each particle's life; alpha rises from 0 to peak at 20% of
        /// the life and falls back to 0 at the end.
        /// </summary>
        private static void Colour(ParticleSystem ps, Color a, Color b, float peak)
        {
            var c = ps.colorOverLifetime;
            c.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, 0.2f), new GradientAlphaKey(0f, 1f) });
            c.color = g;
        }

        #endregion

        #region Fires, smoke, sky

        // a fire: glow blobs climbing from a point
        private void Fire(Transform root, Vector3 at, int region, float size)
        {
            // without the glow material no fire, light or smoke is made, and nothing goes into
            // _fires, so Ignite lights fewer fires.
            if (_glow == null) return;
            var ps = Particles(root, "Fire", at, _glow);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
            // speed and size scale with size; for example size 2 gives speeds of 2.4–4.8 and sizes
            // of 2.4–4.8.
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f * size, 2.4f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f * size, 2.4f * size);
            main.maxParticles = 90;
            var em = ps.emission;
            em.rateOverTime = 34f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 14;
            sh.radius = 0.8f * size;
            // turns the cone, which emits along local z, so that the flames rise.
            ps.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            Colour(ps, new Color(1f, 0.75f, 0.3f), new Color(0.95f, 0.25f, 0.08f), 0.95f);

            Light light = null;
            if (_fires.Count % 3 == 0) // at most a third of the fires cast light
            {
                var lg = new GameObject("FireLight");
                lg.transform.SetParent(root, false);
                lg.transform.localPosition = at + Vector3.up * 2f;
                light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.5f, 0.2f);
                // range is 15.6 m per unit of size; for example size 2 reaches 31.2 m.
                light.range = 26f * size * 0.6f;
                light.intensity = 0f; // dark until the fire catches
            }

            // the region recorded here is what Ignite matches when the region's Catch time comes.
            _fires.Add((ps, light, region));
            // every fire's smoke waits for it and is registered in _smokeOf under this particle
            // system.
            SmokeColumn(root, at + Vector3.up * 3f, size * 0.45f, true, ps);
        }

        // smoke: slow dark puffs rising, optionally waiting for its fire
        private void SmokeColumn(Transform root, Vector3 at, float size, bool waitForFire,
            ParticleSystem fire = null)
        {
            // without the smoke material no column is made, and a fire that asked for one just has
            // no smoke.
            if (_smoke == null) return;
            var ps = Particles(root, "Smoke", at, _smoke);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f, 13f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            // the size scales the puffs; for example size 1 gives 8–14 and size 0.4 gives 5–8.6,
            // and they grow from 0.6 to 2.4 times over their life.
            main.startSize = new ParticleSystem.MinMaxCurve(5f * size + 3f, 9f * size + 5f);
            main.maxParticles = 40;
            var em = ps.emission;
            em.rateOverTime = 3f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 10;
            sh.radius = 1.5f;
            ps.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 2.4f));
            Colour(ps, new Color(0.3f, 0.22f, 0.18f), new Color(0.16f, 0.16f, 0.16f), 0.7f);
            // only smoke made for a fire is registered, so Catches can find it.
            if (fire != null) _smokeOf[fire] = ps;
            // waiting smoke is switched off, and Catches switches it on and plays it; other smoke
            // starts right away.
            if (waitForFire) ps.gameObject.SetActive(false); // set alight with its fire
            else ps.Play();
        }

        // embers: drifting sparks over a burned hearth
        private void Embers(Transform root, Vector3 at)
        {
            // small, slow sparks from a 1.6 m sphere; nothing is made without the glow material.
            if (_glow == null) return;
            var ps = Particles(root, "Embers", at, _glow);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.maxParticles = 25;
            var em = ps.emission;
            em.rateOverTime = 9f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 1.6f;
            Colour(ps, new Color(1f, 0.45f, 0.15f), new Color(0.6f, 0.12f, 0.05f), 0.8f);
            ps.Play();
        }

        // ash hanging in the ruin's air
        private void Haze(Transform root, Vector3 at)
        {
            // a few huge, slow, faint puffs in a 25 m sphere, with alpha peaking at 0.18; it reads
            // _smoke without checking, so the caller checks it first.
            var ps = Particles(root, "AshHaze", at, _smoke);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f, 12f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(30f, 50f);
            main.maxParticles = 10;
            var em = ps.emission;
            em.rateOverTime = 1f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 25f;
            Colour(ps, new Color(0.45f, 0.42f, 0.4f), new Color(0.35f, 0.33f, 0.33f), 0.18f);
            ps.Play();
        }

        #endregion

        #region Una

        private Transform _una;
        private AnimatedModel _unaModel;
        private ParticleSystem _unaBreath, _unaSmoke;

        /// <summary>
        /// Una starts where MoveUna's first path begins, relative to the burning town. If the model
        /// fails to load, the transform, smoke and breath are still made and she flies unseen.
        /// </summary>
        private void BuildUna()
        {
            var go = new GameObject("FlashbackUna");
            go.transform.SetParent(transform, false);
            _una = go.transform;
            _una.position = BurnAt + new Vector3(260, 70, 140);
            _unaModel = AnimatedModel.BuildCreature(go, "Creatures/Una_Dragon.glb", 180f);
            if (_unaModel != null)
            {
                _unaModel.SetScale(3.4f);
                // a light on the head bone.
                _unaModel.BoneLight("Head", new Color(1f, 0.35f, 0.08f), 5f, 18f, Vector3.zero);
                _unaModel.Play("Flying_loop");
            }

            // smoke trailing from her body
            if (_smoke != null)
            {
                // smoke from her body, child of _una but simulated in world space, so it trails
                // behind her as she flies.
                _unaSmoke = Particles(_una, "UnaSmoke", new Vector3(0, 4, 9), _smoke);
                var main = _unaSmoke.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
                main.startSize = new ParticleSystem.MinMaxCurve(3f, 6f);
                main.maxParticles = 60;
                var em = _unaSmoke.emission;
                em.rateOverTime = 12f;
                var sh = _unaSmoke.shape;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = 1.5f;
                Colour(_unaSmoke, new Color(0.35f, 0.25f, 0.2f), new Color(0.15f, 0.15f, 0.15f), 0.65f);
                _unaSmoke.Play();
            }

            // her breath: a cone of fire from the mouth, played by Breathe
            if (_glow != null)
            {
                // the fire breath comes from the mouth end and stays stopped until Breathe plays
                // it for a few seconds.
                _unaBreath = Particles(_una, "UnaBreath", new Vector3(0, 3.5f, 11), _glow);
                var main = _unaBreath.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(28f, 40f);
                main.startSize = new ParticleSystem.MinMaxCurve(3f, 6f);
                main.maxParticles = 160;
                var em = _unaBreath.emission;
                em.rateOverTime = 120f;
                var sh = _unaBreath.shape;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 9;
                sh.radius = 0.6f;
                var grow = _unaBreath.sizeOverLifetime;
                grow.enabled = true;
                grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.5f, 1, 3f));
                Colour(_unaBreath, new Color(1f, 0.85f, 0.45f), new Color(0.9f, 0.2f, 0.05f), 1f);
            }
        }

        #endregion

        #region People

        // the rebels in a ring on the square, the standard bearer, the banners, the mother with her
        // baby in the ruin, the mourners around her, and the townsfolk
        private IEnumerator BuildPeople()
        {
            // ten rebels spaced 36° apart on an 8 m ring around the burning square, each facing
            // the centre.
            for (int i = 0; i < 10; i++)
            {
                float a = i / 10f * Mathf.PI * 2f;
                var home = new Vector3(Mathf.Cos(a) * 8f, 0f, Mathf.Sin(a) * 8f);
                var go = new GameObject("Rebel");
                go.transform.SetParent(transform, false);
                go.transform.position = BurnAt + home;
                go.transform.rotation = Quaternion.LookRotation(-home.normalized);
                // every third rebel wears knight cloth and the rest ranger clothes.
                var m = AnimatedModel.Build(go, MaleBody, new[]
                {
                    i % 3 == 0 ? "Characters/Outfits/Male_Knight_Cloth.gltf" : "Characters/Outfits/Male_Ranger.gltf",
                    "Characters/Hair/Hair_Buzzed.gltf"
                }, true, Anims, 180f);
                if (m != null)
                {
                    m.Tint("SuperHero", new Color(0.66f, 0.52f, 0.47f));
                    m.Tint("Male_Ranger", new Color(0.18f, 0.08f, 0.08f));
                    m.Tint("Male_Knight_Cloth", new Color(0.22f, 0.1f, 0.1f));
                    // even rebels hold an axe and odd ones a double axe.
                    m.Hold("hand_r", i % 2 == 0 ? "Axe" : "Axe_Double", new Vector3(0f, 0.05f, 0.02f),
                        new Vector3(90f, 0f, 0f), 0.2f);
                    // a random speed for each rebel keeps their idles out of step.
                    m.Play("Sword_Idle", 0f, Random.Range(0.9f, 1.15f));
                }

                _rebels.Add(new Rebel { T = go.transform, M = m, Home = home });
                yield return Breath();
            }

            var bearerGo = new GameObject("StandardBearer");
            bearerGo.transform.SetParent(transform, false);
            // the bearer stands 2.5 m north of the centre, facing south, with his banner 0.38 m
            // beside him.
            bearerGo.transform.position = BurnAt + new Vector3(0f, 0f, 2.5f);
            bearerGo.transform.rotation = Quaternion.LookRotation(Vector3.back);
            var bearer = AnimatedModel.Build(bearerGo, MaleBody,
                new[] { "Characters/Outfits/Male_Knight_Cloth.gltf", "Characters/Hair/Hair_Long.gltf" }, true, Anims, 180f);
            if (bearer != null)
            {
                bearer.Tint("SuperHero", new Color(0.66f, 0.52f, 0.47f));
                bearer.Tint("Male_Knight_Cloth", new Color(0.2f, 0.08f, 0.08f));
                bearer.Play("Idle_Torch_Loop", 0f, 1f);
            }

            var standard = Banner(transform, BurnAt + new Vector3(0.38f, 0f, 2.4f), 180f, 0f);
            _bearer = bearerGo.transform;
            _bearerBanner = standard;

            // a banner behind every kill spot, in both towns
            for (int j = 0; j < KillSpots.Length; j++)
            {
                // banners alternate 1.7 m to either side and stand 4.4 m north of each kill spot;
                // they lean up to 3° in the burning town and up to 9° in the ruin.
                float side = j % 2 == 0 ? 1.7f : -1.7f;
                var spot = KillSpots[j] + new Vector3(side, 0f, 4.4f);
                Banner(transform, BurnAt + spot, 180f, Random.Range(-3f, 3f));
                Banner(transform, NowAt + spot, 180f, Random.Range(-9f, 9f));
            }

            // one banner by the castle and one at the forest edge in each town, with the ruin's
            // copies leaning further.
            Banner(transform, BurnAt + new Vector3(-86f, 6f, 51f), 180f, 0f);
            Banner(transform, NowAt + new Vector3(-82f, 6f, 51f), 180f, -8f);
            Banner(transform, BurnAt + new Vector3(92f, 0f, 38f), 200f, 2f);
            Banner(transform, NowAt + new Vector3(95f, 0f, 42f), 200f, 10f);

            var motherGo = new GameObject("MotherAndBaby");
            motherGo.transform.SetParent(transform, false);
            motherGo.transform.position = NowAt + MotherAt;
            motherGo.transform.rotation = Quaternion.LookRotation(Vector3.back);
            var mother = AnimatedModel.Build(motherGo, "Characters/Body/Superhero_Female_FullBody.gltf",
                ZorcanDress.Woman(0, -1, "Hair_Long"), true, Anims, 180f);
            if (mother != null)
            {
                ZorcanDress.Tint(mother, new Color(0.7f, 0.64f, 0.58f));
                mother.Tint("Hair", new Color(0.12f, 0.09f, 0.08f));
                // the carry walk plays at 0.02 speed, which holds her arms in the carrying pose
                // with almost no movement.
                mother.Play("Walk_Carry_Loop", 0f, 0.02f);
                // the baby: a swaddled bundle in her arms
                var swaddle = new Color(0.6f, 0.56f, 0.48f);
                // the bundle is a tube and three blobs on the spine bone; the last, smaller blob
                // has its own warmer colour.
                mother.Tube(MOTHER_BONE, MotherBundle + new Vector3(-0.12f, 0f, 0f), new Vector3(0f, 0f, -90f),
                    0.065f, 0.08f, 0.26f, swaddle, 1f, default, 0f);
                mother.Blob(MOTHER_BONE, MotherBundle + new Vector3(-0.12f, 0f, 0f), 0.065f, swaddle, 1f, default, 0f);
                mother.Blob(MOTHER_BONE, MotherBundle + new Vector3(0.14f, 0.005f, -0.01f), 0.085f, swaddle, 1f, default, 0f);
                mother.Blob(MOTHER_BONE, MotherBundle + new Vector3(0.15f, 0.02f, 0.045f), 0.05f,
                    new Color(0.74f, 0.57f, 0.48f), 1f, default, 0f);
                // logs the bone names of the mother's model.
                Debug.Log("[FLASHBACK] mother's bones: " + string.Join(",", mother.BoneNames()));
            }

            _mother = motherGo.transform;
            yield return BuildMourners();

            // twelve townsfolk at random spots around the burning square. Every third, at i = 1,
            // 4, 7 and 10, is a woman and the rest are men; every fourth plays the crouch.
            for (int i = 0; i < 12; i++)
            {
                var go = new GameObject("Townsfolk");
                go.transform.SetParent(transform, false);
                go.transform.position = BurnAt + new Vector3(Random.Range(-40f, 40f), 0f, Random.Range(-30f, 35f));
                var m = i % 3 == 1
                    ? AnimatedModel.Build(go, "Characters/Body/Superhero_Female_FullBody.gltf",
                        ZorcanDress.Woman(i / 3 + 1, i / 3 % 4 == 3 ? -1 : i / 3, "Hair_Long"), true, Anims, 180f)
                    : AnimatedModel.Build(go, MaleBody, ZorcanDress.Man(i, i % 4 != 2, "Hair_SimpleParted"), true,
                        Anims, 180f);
                m?.Tint("Hair", new Color(0.13f, 0.1f, 0.08f));
                if (m != null) m.Play(i % 4 == 0 ? "Crouch_Idle_Loop" : "Idle_Loop", 0f, 1f);
                _folk.Add(new Townsfolk { T = go.transform, M = m });
                yield return Breath();
            }
        }

        // the mourners around the mother in the ruin, ashen, with tears
        private IEnumerator BuildMourners()
        {
            // the mourners stand around MotherAt in the ruin, each an ashen model with raw eyes
            // and a tear blob under each eye.
            var ash = new Color(0.62f, 0.55f, 0.52f);
            var rawEyes = new Color(1f, 0.72f, 0.7f);
            var tear = new Color(0.8f, 0.88f, 1f);
            var at = MotherAt;

            // returns null when the model fails to build, which the ?. calls below rely on.
            AnimatedModel Mourner(string name, Vector3 pos, float yaw, bool woman, string[] dress, string anim,
                float speed, float droop)
            {
                var go = new GameObject(name); go.transform.SetParent(transform, false);
                go.transform.position = NowAt + pos; go.transform.rotation = Quaternion.Euler(0, yaw, 0);
                var m = AnimatedModel.Build(go, woman ? "Characters/Body/Superhero_Female_FullBody.gltf" : MaleBody,
                    dress, true, Anims, 180f);
                if (m == null) return null;
                // the body material is named differently on the two body models.
                m.Tint(woman ? "Superhero_Female" : "SuperHero", ash);
                ZorcanDress.TintSkin(m, ash);
                ZorcanDress.Tint(m, new Color(0.62f, 0.57f, 0.52f));
                m.Tint("Eyes", rawEyes); m.Tint("Hair", new Color(0.13f, 0.1f, 0.08f));
                m.Play(anim, 0f, speed);
                if (droop > 0) m.SetDroop(droop);
                for (int side = -1; side <= 1; side += 2) // a tear under each eye
                    m.Blob("Head", new Vector3(side * 0.034f, 0.045f, 0.1f), 0.007f, tear, 0.7f, tear, 0.4f);
                return m;
            }

            // the banner over them
            Banner(transform, NowAt + at + new Vector3(1.6f, 0, 6.5f), 180f, 7f);

            // one lying dead, one kneeling over him
            Mourner("Fallen", at + new Vector3(-2.2f, 0, 0.4f), 90, false, ZorcanDress.Man(1, false, "Hair_SimpleParted"),
                "Death01", 1f, 0f)?.OneShot("Death01", 0f, 4f, true);
            yield return Breath();
            Mourner("MournerKneeling", at + new Vector3(-2.2f, 0, 1.5f), 180, true, ZorcanDress.Woman(1, 0, "Hair_Long"),
                "Fixing_Kneeling", 0.35f, 0.35f);
            yield return Breath();
            // one sitting on a stone seat
            Block(_now, "Seat", at + new Vector3(2.2f, 0.22f, 1.2f), new Vector3(1.2f, 0.45f, 0.8f),
                new Color(0.14f, 0.13f, 0.12f), 15);
            Mourner("MournerSitting", at + new Vector3(2.1f, 0, 0.85f), 195, false, ZorcanDress.Man(0, true, "Hair_SimpleParted"),
                "Sitting_Idle_Loop", 0.5f, 1f);
            yield return Breath();
            Mourner("MournerConfused", at + new Vector3(-3.3f, 0, 3.2f), 170, false, ZorcanDress.Man(3, true, "Hair_SimpleParted"),
                "Idle_No_Loop", 0.55f, 0.35f);
            yield return Breath();
            Mourner("MournerAngry", at + new Vector3(3.4f, 0, 3.6f), 200, false, ZorcanDress.Man(2, false, "Hair_Long"),
                "Idle_Rail_Call", 0.8f, 0f);
            yield return Breath();
            Mourner("MournerCrouched", at + new Vector3(0.9f, 0, 3), 185, true, ZorcanDress.Woman(3, -1, "Hair_Buns"),
                "Crouch_Idle_Loop", 0.4f, 0.5f);
            yield return Breath();
            Mourner("MournerDefeated", at + new Vector3(-1.2f, 0, 3.8f), 175, false, ZorcanDress.Man(1, true, "Hair_SimpleParted"),
                "Zombie_Idle_Loop", 0.45f, 0.85f);
        }

        /// <summary>
        /// the pivot sits at the pole's foot. The cloth hangs from a child pivot at the crossbar,
        /// so LateUpdate's sway swings it from the top. Two quads stand 0.14 m apart back to back,
        /// the second turned half round, so the cloth shows on both sides. The texture is loaded on
        /// every call, with a dark colour if it is missing.
        /// </summary>
        private Transform Banner(Transform parent, Vector3 at, float yaw, float lean)
        {
            var pivot = new GameObject("UnaBanner").transform;
            pivot.SetParent(parent, false);
            pivot.position = at;
            pivot.rotation = Quaternion.Euler(0, yaw, lean);
            var wood = new Color(0.12f, 0.08f, 0.06f);
            Block(pivot, "Pole", new Vector3(0, 2.3f, 0), new Vector3(0.07f, 4.6f, 0.07f), wood);
            Block(pivot, "Crossbar", new Vector3(0, 4.35f, 0), new Vector3(2.5f, 0.06f, 0.06f), wood);
            var cloth = new GameObject("ClothPivot").transform;
            cloth.SetParent(pivot, false);
            cloth.localPosition = new Vector3(0, 4.32f, 0);
            var cloth_tex = Resources.Load<Texture2D>("Visual/Una_Banner");
            for (int f = 0; f < 2; f++)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "Cloth";
                q.transform.SetParent(cloth, false);
                q.transform.localPosition = new Vector3(0, -0.92f, f == 0 ? -0.07f : 0.07f);
                q.transform.localRotation = Quaternion.Euler(0, f == 0 ? 0f : 180f, 0);
                q.transform.localScale = new Vector3(2.4f, 1.8f, 1);
                Destroy(q.GetComponent<Collider>());
                var m = q.GetComponent<MeshRenderer>().material;
                if (cloth_tex != null)
                {
                    m.color = Color.white;
                    m.mainTexture = cloth_tex;
                }
                else
                {
                    m.color = new Color(0.05f, 0.02f, 0.02f); // a plain black banner if the texture's missing
                }

                // a dim red emission keeps the cloth visible in the dark ruin.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.16f, 0.035f, 0.03f));
            }

            var lg = new GameObject("BannerLight");
            lg.transform.SetParent(pivot, false);
            lg.transform.localPosition = new Vector3(0.1f, 3.4f, -1f);
            var l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 4;
            l.intensity = 3;
            l.color = new Color(1f, 0.7f, 0.45f);
            // a small warm light on each banner, and the cloth goes into the list LateUpdate
            // sways.
            _cloths.Add(cloth);
            return pivot;
        }

        // the banners sway
        private void LateUpdate()
        {
            // the mix runs here each frame before the sway.
            FilmMix();
            for (int i = 0; i < _cloths.Count; i++)
            {
                // banners whose objects are gone are skipped.
                if (_cloths[i] == null) continue;
                // each cloth's index shifts its phase, so no two banners swing together; they tilt
                // up to 7° on x and 6° on y.
                _cloths[i].localRotation = Quaternion.Euler(
                    Mathf.Sin(Time.time * 1.7f + i) * 7f, Mathf.Sin(Time.time * 1.1f + i * 2f) * 6f, 0f);
            }
        }

        // the mix: film lines scale the voice, other speech dips the track and music, the music fades
        // out toward the end, and stays in step with the track
        private void FilmMix()
        {
            // does nothing outside a film.
            if (!Playing) return;
            bool voiced = false;
            // voiced is true while any of the film's own line clips is playing.
            if (_filmClips != null)
                foreach (var c in _filmClips)
                    if (UtilityVoice.IsPlaying(c)) voiced = true;

            if (voiced != _filmLineScaled)
            {
                _filmLineScaled = voiced;
                UtilityVoice.SetScale(voiced ? FILM_LEVEL : 1f);
            }

            // other speech dips the track and music to DIP, but a film line does not.
            float want = UtilityVoice.IsSpeaking && !voiced ? DIP : 1f;
            // the level falls four times faster than it rises; from 1 to 0.4 takes 0.15 s down and
            // 0.6 s back up.
            float dt = Time.unscaledDeltaTime / (want < _dip ? 0.25f : 1f);
            _dip = want < _dip ? Mathf.Max(want, _dip - dt) : Mathf.Min(want, _dip + dt);
            _cheerDuck = Mathf.MoveTowards(_cheerDuck, _cheerWant, Time.unscaledDeltaTime / 1.5f * 0f);
            if (_trackBound != null)
                _trackBound.SetBaseline(1.2706115f * _dip * _cheerDuck);
            // the music fades from 118.6 s to 155.5 s; for example at 137 s the base is 1 −
            // 18.4/36.9 ≈ 0.50, and raised to 1.3 that is about 0.41. Before film time exists the
            // level stays at 1.
            float musicOut = _filmT < 0f
                ? 1f
                : Mathf.Pow(Mathf.Clamp01(1f - (_filmT - 118.6f) / 36.9f), 1.3f);
            if (_musicBound != null) _musicBound.SetBaseline(0.6746947f * _dip * musicOut);
            // only while both sources are playing is the music pulled back to the track's time
            // when they drift more than 0.04 s apart.
            if (_music != null && _track != null && _music.isPlaying && _track.isPlaying &&
                Mathf.Abs(_music.time - _track.time) > 0.04f)
                _music.time = _track.time;
        }

        /// <summary>
        /// made on first need and shared by every instance.
        /// </summary>
        private static Texture2D _vignetteTex;
        private static Texture2D _veilTex;

        // the rebels' chant, word by word in big outlined letters
        private void DrawChant()
        {
            // the chant repeats in 9.9 s cycles from _chantFrom. Each word fades in over 0.08 s
            // and out over 0.15 s, and _chantFade scales it for the tail.
            if (_chantFrom < 0f || _filmT < _chantFrom) return;
            // for example at 120 s, (120 − 108.2) % 9.9 = 1.9, which falls in the "MIRIRIX LOST!"
            // window (1.15–2.55).
            float inChant = (_filmT - _chantFrom) % _chantLen;
            foreach (var (from, to, words, colour) in ChantWords)
            {
                if (inChant < from || inChant > to) continue;
                float since = inChant - from;
                float a = Mathf.Clamp01(Mathf.Min(since / 0.08f, (to - inChant) / 0.15f)) * _chantFade;
                // each word starts 18% larger and shrinks back to normal over 0.22 s; at 1080 px
                // of screen height the base size is 144 px.
                float punch = 1f + 0.18f * Mathf.Clamp01(1f - since / 0.22f);
                int size = Mathf.RoundToInt(Screen.height / 7.5f * punch);
                var st = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, alignment = TextAnchor.MiddleCenter, wordWrap = false,
                    fontStyle = FontStyle.Bold, richText = false
                };
                var rect = new Rect(0f, Screen.height * 0.38f, Screen.width, Screen.height * 0.5f);
                // the outline is eight dark copies shifted by size/14 px, at least 3; 10 px at 144
                // px text.
                int outline = Mathf.Max(3, size / 14);
                st.normal.textColor = new Color(0.05f, 0.02f, 0.02f, a * 0.9f);
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -1; oy <= 1; oy++)
                        if (ox != 0 || oy != 0)
                            GUI.Label(new Rect(rect.x + ox * outline, rect.y + oy * outline, rect.width, rect.height),
                                words, st);
                var c = ChantColours[colour];
                st.normal.textColor = new Color(c.r, c.g, c.b, a);
                GUI.Label(rect, words, st);
            }
        }

        /// <summary>
        /// each card shows during its window, fading in and out over 0.7 s, with a dark shadow 3 px
        /// down and right of the text.
        /// </summary>
        private void DrawCard()
        {
            if (_filmT < 0) return;
            foreach (var card in Cards)
            {
                if (_filmT < card.from || _filmT > card.to) continue;
                float a = Mathf.Clamp01(Mathf.Min((_filmT - card.from) / 0.7f, (card.to - _filmT) / 0.7f));
                int size = Mathf.RoundToInt(Screen.height / 17f);
                var st = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, alignment = TextAnchor.UpperCenter, wordWrap = true,
                    fontStyle = FontStyle.Bold, richText = false
                };
                float w = Screen.width * 0.8f;
                float x = Screen.width * 0.1f;
                float y = Screen.height * 0.16f;
                st.normal.textColor = new Color(0, 0, 0, a * 0.85f);
                GUI.Label(new Rect(x + 3, y + 3, w, size * 3), card.line, st);
                st.normal.textColor = new Color(0.96f, 0.86f, 0.74f, a);
                GUI.Label(new Rect(x, y, w, size * 3), card.line, st);
            }
        }

        /// <summary>
        /// counts on game time; the final value is set exactly, so a fade always ends fully black
        /// or fully clear.
        /// </summary>
        private IEnumerator FadeBlack(float seconds, bool toBlack)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                _black = toBlack ? t / seconds : 1f - t / seconds;
                yield return null;
            }

            _black = toBlack ? 1f : 0f;
        }

        /// <summary>
        /// the veil draws first, then the dream vignette, then the cards and the chant over both.
        /// </summary>
        private void OnGUI()
        {
            if (_black > 0)
            {
                if (_veilTex == null)
                {
                    // a single white pixel stretched over the screen, tinted by GUI.color.
                    _veilTex = new Texture2D(1, 1);
                    _veilTex.SetPixel(0, 0, Color.white);
                    _veilTex.Apply();
                }

                GUI.depth = -900;
                var pre_c = GUI.color;
                GUI.color = new Color(_veil.r, _veil.g, _veil.b, _black);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _veilTex);
                GUI.color = pre_c;
            }

            // the vignette shows only while film time exists and the dream value is above 0; its
            // alpha runs from 0.45 to 0.95 with the dream, so it sits at 0.6 once the dream holds
            // at 0.3.
            if (_filmT >= 0 && RenderSettings.dream > 0)
            {
                _vignetteTex ??= MakeVignette();
                var c = GUI.color;
                GUI.color = new Color(DreamVeil.r, DreamVeil.g, DreamVeil.b,
                    Mathf.Lerp(0.45f, 0.95f, RenderSettings.dream));
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _vignetteTex);
                GUI.color = c;
            }

            DrawCard();
            DrawChant();
        }

        #endregion

        #region Film

        private Light _sun;
        private Material _glow, _smoke, _haze;
        private Random.State _worldRng, _filmRng;
        private bool _seeded;

        private Light _paleLight; // the cold spot over the ruin

        private Light _paleFill; // the soft light beside the mother

        // the film itself: melts the road away, plays the burning town on the soundtrack's clock,
        // then the baby's cry in the ruin, and hands the road back
        public IEnumerator Play(Action<bool> roadView)
        {
            // roadView is invoked with false once the film camera takes over and with true when
            // the road is handed back, both times under full black.
            float startReal = 0f;
            bool gameClock = false;

            // reads the soundtrack's own time while it plays. It falls back to seconds since start
            // when -filmclock was given, when the track is missing, or once it stops.
            float Clock() =>
                gameClock || _track == null || !_track.isPlaying ? Time.time - startReal : _track.time;

            Playing = true;
            // the narrator and any subtitles are cleared, and reflections paused, for the length
            // of the film.
            DramaticVoice.Stop("narrator");
            SubtitleHud.ClearAll();
            Debug.Log($"[FLASHBACK] begins (frame {Time.frameCount}, game time {Time.time:0.000})");
            SteamAudioReflections.Paused = true;

            var soundtrack = Resources.Load<AudioClip>(SOUNDTRACK);
            var trackGo = new GameObject("FlashbackTrack");
            trackGo.transform.SetParent(transform, false);
            _track = trackGo.AddComponent<AudioSource>();
            _track.clip = soundtrack;
            _track.loop = false;
            _track.spatialBlend = 0f;
            _track.playOnAwake = false;
            var trackBound = trackGo.AddComponent<BoundAudioSource>();
            // the effects track on the SFX bus; FilmMix keeps resetting its baseline from _dip and
            // _cheerDuck.
            trackBound.Bus = "SFX";
            trackBound.SetBaseline(0.253572f);
            _trackBound = trackBound;
            trackBound.SetBaseline(1.2706115f);

            var musicClip = Resources.Load<AudioClip>(MUSIC_TRACK);
            var musicGo = new GameObject("FlashbackMusic");
            musicGo.transform.SetParent(transform, false);
            _music = musicGo.AddComponent<AudioSource>();
            _music.clip = musicClip;
            _music.loop = false;
            _music.spatialBlend = 0f;
            _music.playOnAwake = false;
            _musicBound = musicGo.AddComponent<BoundAudioSource>();
            _musicBound.Bus = "Music";
            _musicBound.SetBaseline(0.6746947f);

            // one clip per spoken film line, so FilmMix can tell them apart from other speech.
            var clips = new List<AudioClip> { UtilityVoice.LookupClip(LINE) };
            foreach (var line in RebelLines)
                clips.Add(UtilityVoice.LookupClip(line.text));
            _filmClips = clips.ToArray();

            // missing clips are only warned about; without the soundtrack, Clock runs on game
            // time.
            if (soundtrack != null) _track.Play();
            else Debug.LogWarning($"[FLASHBACK] no {SOUNDTRACK}");
            if (musicClip != null) _music.Play();
            else Debug.LogWarning($"[FLASHBACK] no {MUSIC_TRACK}");

            startReal = Time.time;
            // with -filmclock on the command line the film keeps game time even while the track
            // plays.
            gameClock = Array.IndexOf(Environment.GetCommandLineArgs(), "-filmclock") >= 0;
            _veil = DreamVeil;

            // the road melts into the dream
            float melt;
            // for the first 3.5 s the veil and the dream rise together to full, eased by
            // SmoothStep.
            while ((melt = Clock() / ROAD_MELT) < 1f)
            {
                _black = Mathf.SmoothStep(0f, 1f, melt);
                RenderSettings.dream = _black;
                yield return null;
            }

            _black = 1f;
            RenderSettings.dream = 1f;
            // taken only now, while the road camera is still tagged MainCamera, so Camera.main
            // finds the road camera and not the film camera.
            _roadCam = Camera.main;
            if (_roadCam != null) _roadCam.enabled = false;
            _cam.enabled = true;
            // from here Camera.main finds the film camera.
            _cam.gameObject.tag = "MainCamera";
            roadView?.Invoke(false);

            var args = Environment.GetCommandLineArgs();
            int atArg = Array.IndexOf(args, "-flashbackat");
            // with -flashbackat and a seconds value, the track jumps ahead, clamped to between 0
            // and one second before its end; invariant-culture parsing reads "120.5" the same in
            // any locale.
            if (soundtrack != null && atArg >= 0 && atArg + 1 < args.Length &&
                float.TryParse(args[atArg + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float jumpTo))
                _track.time = Mathf.Clamp(jumpTo, 0f, soundtrack.length - 1f);
            if (_music != null && _music.clip != null) _music.time = _track.time;

            // both wait until _filmT has a value, which happens at the end of the loop's first
            // frame.
            StartCoroutine(FloatingHorses());
            StartCoroutine(ScatteredNeighs());

            // indices into Blows, Catch and RebelLines, plus one-shot flags. Because each table is
            // walked from the start, a jump fires all earlier events on the first frame; a jump to
            // 120 s starts 20 Kill coroutines at once, blows 0 to 19.
            int blow = 0, caught = 0, rebelLine = 0;
            bool cheered = false, cut = false, breathed = false, captioned = false;
            while (true)
            {
                float t = Clock();
                if (t >= CRY_AT - 0.05f) break;
                // a soundtrack that stops on its own ends the soundtrack part, but only after 5 s
                // of clock.
                if (!gameClock && soundtrack != null && !_track.isPlaying && t > 5f) break;

                // the veil lifts between 3.5 and 10 s; before 3.5 s, InverseLerp gives 0 and it
                // stays fully black.
                _black = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ROAD_MELT, VEIL_GONE, t));
                RenderSettings.dream = Mathf.Lerp(1f, DREAM_STAYS,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ROAD_MELT, DREAM_CLEAR, t)));
                // these three run every frame from the clock and don't depend on the events below.
                Lighting(t);
                MoveUna(t);
                Crowd(t);
                // a while, not an if, so a frame that passes several Catch times lights every
                // region due.
                while (caught < Catch.Length && t >= Catch[caught])
                    Ignite(caught++);
                // the breath starts at 31.2 s for 3.2 s, while MoveUna holds her over the castle
                // from 31 to 36 s.
                if (!breathed && t >= 31.2f)
                {
                    breathed = true;
                    StartCoroutine(Breathe(3.2f));
                }

                if (!captioned && t >= 6.5f)
                {
                    captioned = true;
                    Speech.FireSubtitleOnly(BANNER_CAPTION, false, "", 4f);
                }

                // the cheer and the cut both start at CHEER_AT; the cut's 0.8 s fade reaches full
                // black at about 100 s, the time at which Lighting, MoveUna and KillAt switch to
                // the ruin.
                if (!cheered && t >= CHEER_AT)
                {
                    cheered = true;
                    StartCheer();
                }

                // each rebel line shows its subtitle for its clip's length, or 4 s without a clip,
                // and is spoken only when voice is on.
                while (rebelLine < RebelLines.Length && t >= RebelLines[rebelLine].at)
                {
                    string words = RebelLines[rebelLine++].text;
                    var lineClip = UtilityVoice.LookupClip(words);
                    Speech.FireSubtitleOnly(words, false, "", lineClip != null ? lineClip.length : 4f);
                    if (Speech.VoiceEnabled) UtilityVoice.TryPlay(words, false);
                    Debug.Log($"[FLASHBACK] rebels: \"{words}\" at {t:0.0} s{(lineClip == null ? " (no clip yet)" : "")}");
                }

                // each Kill starts 0.6 s early and is given the time left until its blow, so the
                // death lands on the beat.
                while (blow < Blows.Length && t >= Blows[blow] - 0.6f)
                {
                    StartCoroutine(Kill(blow, Blows[blow] - t));
                    blow++;
                }

                if (!cut && t >= CHEER_AT)
                {
                    cut = true;
                    StartCoroutine(CutToNow());
                }

                // the camera is aimed before _filmT is published, so OnGUI this frame draws with
                // the same time.
                Shoot(t);
                _filmT = t;
                yield return null;
            }

            // the baby cries in the ruin
            var cry = Resources.Load<AudioClip>(CRY);
            // a missing cry clip still leaves the last shot 14.6 s to run.
            float cryLen = cry != null ? cry.length : 14.6f;
            FloatingCry(cry);
            Weeping();
            Debug.Log("[FLASHBACK] the baby cries");
            ChantInHead.Begin(WEEPING_ENDS, CastleApproachController.GateZNow());
            // from here the last shot is timed on game time from the cry's start, not on the
            // track.
            float cryFrom = Time.time;
            bool spoken = false;
            while (Time.time - cryFrom < cryLen + 0.5f)
            {
                float k = Time.time - cryFrom;
                LastShot(k, cryLen);
                // film time keeps advancing past CRY_AT so the last three cards play; for example
                // at k = 5, film time is 157.4 s, within the grief card's window (156.4–162).
                _filmT = CRY_AT + k;
                if (!spoken && k >= LINE_AFTER)
                {
                    spoken = true;
                    Speech.FireSubtitleOnly(LINE, false, "", 6f);
                    if (Speech.VoiceEnabled) UtilityVoice.TryPlay(LINE, false);
                }

                yield return null;
            }

            // _filmT of −1 stops the cards, vignette and chant, and ends the horse and neigh
            // loops.
            _filmT = -1f;
            _veil = Color.black;
            // the cameras are swapped and the film's audio removed under full black, then the
            // screen fades back.
            yield return FadeBlack(1.2f, true);
            RenderSettings.dream = 0f;
            _cam.enabled = false;
            _cam.gameObject.tag = "Untagged";
            if (_roadCam != null) _roadCam.enabled = true;
            roadView?.Invoke(true);
            if (_track != null) Destroy(_track.gameObject);
            if (_music != null) Destroy(_music.gameObject);
            yield return FadeBlack(1.2f, false);
            Playing = false;
            Done = true;
            UtilityVoice.SetScale(1f);
            SteamAudioReflections.Paused = false;
            var player = GameObject.FindGameObjectWithTag("Player");
            Debug.Log("[FLASHBACK] ends; back on the road" +
                      (player != null ? $" at z {player.transform.position.z:0}" : ""));
            // the whole film object is switched off.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// t at 100 s or later gives the ruin's grey day; before that the day reddens from 33 to 50
        /// s. The sun is looked up by name and cached, and it stays null if there is none.
        /// </summary>
        private void Lighting(float t)
        {
            bool ruined = t >= 100;
            _sun ??= GameObject.Find("Sun")?.GetComponent<Light>();

            float burn = Mathf.InverseLerp(33f, 50f, t); // the day turns red from Una's entry at 33s
            var sky = ruined
                ? new Color(0.2f, 0.18f, 0.18f)
                : Color.Lerp(new Color(0.42f, 0.2f, 0.16f), new Color(0.3f, 0.09f, 0.05f), burn);
            _cam.backgroundColor = sky;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ruined
                ? new Color(0.24f, 0.24f, 0.27f)
                : Color.Lerp(new Color(0.3f, 0.2f, 0.17f), new Color(0.32f, 0.16f, 0.1f), burn);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            // fog is tinted from the sky, so distant shapes melt into the background colour.
            RenderSettings.fogColor = sky * 0.95f;
            RenderSettings.fogStartDistance = ruined ? 40 : 90;
            RenderSettings.fogEndDistance = ruined ? 330 : 600;
            if (_sun != null)
            {
                _sun.transform.rotation = Quaternion.Euler(ruined ? 50 : 8, ruined ? 160 : 250, 0f);
                _sun.color = ruined ? new Color(0.62f, 0.64f, 0.7f) : new Color(1f, 0.45f, 0.25f);
                _sun.intensity = ruined ? 0.45f : 0.55f;
            }
        }

        /// <summary>
        /// starts every fire of the region with its own random delay of 0–4 s, so a region catches
        /// fire in patches rather than all at once.
        /// </summary>
        private void Ignite(int region)
        {
            int lit = 0;
            foreach (var f in _fires)
                if (f.region == region)
                {
                    StartCoroutine(Catches(f.ps, f.light, Random.Range(0f, 4f)));
                    lit++;
                }

            Debug.Log("[FLASHBACK] " + (region == 3 ? "the forest" : region == 0 ? "the castle" : "the city")
                                     + " catches fire (" + lit + " fires)");
        }

        /// <summary>
        /// plays the fire after its delay and switches on its smoke. The fire's light, if it has
        /// one, ramps up to 2.6 over 3 s, then flickers between 2.1 and 3.1 every 0.08–0.2 s until
        /// the film stops.
        /// </summary>
        private IEnumerator Catches(ParticleSystem ps, Light light, float delay)
        {
            yield return new WaitForSeconds(delay);
            // the fire may have been destroyed while waiting.
            if (ps == null) yield break;
            ps.Play();
            if (_smokeOf.TryGetValue(ps, out ParticleSystem sm) && sm != null)
            {
                sm.gameObject.SetActive(true);
                sm.Play();
            }

            for (float t = 0; t < 3f && light != null; t += Time.deltaTime)
            {
                light.intensity = 2.6f * t / 3f;
                yield return null;
            }

            // then flickers while the film plays
            while (light != null && Playing)
            {
                light.intensity = Random.Range(2.1f, 3.1f);
                yield return new WaitForSeconds(Random.Range(0.08f, 0.2f));
            }
        }

        // Una's flight: in from afar over the town, a hover facing the castle while she breathes on
        // it, then circling
        private void MoveUna(float t)
        {
            // before 20 s Una follows a quadratic curve built from two Lerps; for example at k =
            // 0.5 she is at (22.5, 48.25, 55). From 29 to 36 s she eases over 2 s to a hover near
            // the castle. At other times she follows Wheel. Her position is set outright, and her
            // facing turns at 2.5 per second.
            if (_una == null) return;
            // her path is placed over whichever town the film is in, switching at 100 s.
            var at = t >= 100 ? NowAt : BurnAt;
            Vector3 p;
            if (t < 20)
            {
                float k = t / 20f;
                p = Vector3.Lerp(Vector3.Lerp(new Vector3(260, 70, 140), new Vector3(0, 34, 10), k),
                    Vector3.Lerp(new Vector3(0, 34, 10), new Vector3(-170, 55, 60), k), k);
            }
            else if (t is >= 29 and < 36)
            {
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(29f, 31f, t));
                p = Vector3.Lerp(Wheel(29f), new Vector3(-80, 48, 20), k);
            }
            else
            {
                p = Wheel(t);
            }

            p += at;
            // the flat step she took this frame sets her heading when she isn't hovering.
            var d = p - _una.position;
            d.y = 0;
            _una.position = p;
            // facing the castle while over it, else where she flies
            var look = t is >= 29 and < 36 ? BurnAt + new Vector3(-95, 12, 75) - p : d;
            look.y = 0;
            if (look.sqrMagnitude > 0.0001f)
                _una.rotation = Quaternion.Slerp(_una.rotation, Quaternion.LookRotation(look.normalized),
                    2.5f * Time.deltaTime);
        }

        /// <summary>
        /// an ellipse 110 by 70 m around (0, 40), starting at angle π at 20 s and turning 0.11
        /// rad/s, so a full lap takes about 57 s; her height bobs 6 m around 52.
        /// </summary>
        private static Vector3 Wheel(float t)
        {
            float a = (t - 20f) * 0.11f + Mathf.PI;
            return new Vector3(Mathf.Cos(a) * 110, 52 + Mathf.Sin(t * 0.3f) * 6, 40 + Mathf.Sin(a) * 70);
        }

        /// <summary>
        /// plays the attack once and the breath for the given seconds, then goes back to the flying
        /// loop.
        /// </summary>
        private IEnumerator Breathe(float seconds)
        {
            Debug.Log("[FLASHBACK] Una's spark: he breathes fire on the castle");
            _unaModel?.OneShot("Attack", 0.1f, 0.8f, false);
            if (_unaBreath != null) _unaBreath.Play();
            yield return new WaitForSeconds(seconds);
            if (_unaBreath != null) _unaBreath.Stop();
            _unaModel?.Play("Flying_loop", 0.3f, 1f);
        }

        // the rebels: every other one dances, the rest leap and swing, faster as Una comes in; then
        // they stand with their weapons while the townsfolk run
        private bool _danceStarted, _erupted, _danceOver;
        /// <summary>
        /// game time of the next random leap or swing.
        /// </summary>
        private float _nextRaise;

        /// <summary>
        /// the even rebels start dancing on the first call. Until 33 s the dancers speed up from
        /// 0.9 to 1.35 by 28 s, all leap together at 8 s, and the odd ones leap or swing at
        /// shrinking intervals. At 33 s everyone stops once and holds their weapons. From 34 s the
        /// living townsfolk flee.
        /// </summary>
        private void Crowd(float t)
        {
            if (!_danceStarted)
            {
                _danceStarted = true;
                for (int i = 0; i < _rebels.Count; i += 2)
                    _rebels[i].M?.Play("Dance_Loop", 0.3f, Random.Range(0.85f, 1f));
            }

            if (t < 33)
            {
                float k = Mathf.InverseLerp(0f, 28f, t);

                for (int i = 0; i < _rebels.Count; i += 2)
                {
                    var m = _rebels[i].M;
                    // speed is only set between one-shots, so a leap or swing plays at its own
                    // speed.
                    if (m != null && !m.InOneShot) m.Speed = Mathf.Lerp(0.9f, 1.35f, k);
                }

                if (!_erupted && t >= 8)
                {
                    _erupted = true; // all of them leap at once
                    for (int i = 0; i < _rebels.Count; i++)
                        StartCoroutine(Leap(_rebels[i], Random.Range(0f, 0.6f), true));
                }

                // and a steady trickle of leaps and swings from the others, quickening
                if (Time.time >= _nextRaise)
                {
                    // the gap shrinks from 1.2 to 0.3 s and is counted on game time, not film
                    // time.
                    _nextRaise = Time.time + Mathf.Lerp(1.2f, 0.3f, k);
                    // with 10 rebels, Range(0, 5) picks an odd rebel: 1, 3, 5, 7 or 9.
                    var r = _rebels[1 + 2 * Random.Range(0, _rebels.Count / 2)];
                    if (Random.value < 0.45f)
                        StartCoroutine(Leap(r, 0, false));
                    else
                        r.M?.OneShot(Random.value < 0.6f ? "Sword_Regular_A" : "Punch_Jab", 0.1f,
                            Mathf.Lerp(0.9f, 1.3f, k), false);
                }

                // between 8 and 14 s every rebel turns toward Una at 3 per second.
                if (t is >= 8 and < 14 && _una != null)
                    foreach (var rb in _rebels) // they turn toward her
                    {
                        if (rb.T == null) continue;
                        var lk = _una.position - rb.T.position;
                        lk.y = 0;
                        if (lk.sqrMagnitude > 1f)
                            rb.T.rotation = Quaternion.Slerp(rb.T.rotation, Quaternion.LookRotation(lk.normalized),
                                3f * Time.deltaTime);
                    }
            }
            else if (!_danceOver)
            {
                _danceOver = true;
                foreach (var rb in _rebels)
                    if (rb.M != null)
                    {
                        rb.M.Speed = 1f;
                        rb.M.SetLift(0); // any leap left off mid-hop lands
                        rb.M.Play("Sword_Idle", 0.2f, 1f);
                    }
            }

            // each living townsperson first heads 75 m straight out from the burning square's
            // centre, with up to 15 m of sideways jitter, at 5.5 m/s; within 1 m of the target a
            // new random point is picked in whichever town the film is in.
            if (t >= 34)
                foreach (var f in _folk)
                    if (!f.Dead && f.T != null)
                    {
                        if (!f.Running)
                        {
                            f.Running = true;
                            var from = f.T.position - BurnAt;
                            from.y = 0;
                            f.RunTo = BurnAt + from.normalized * 75 +
                                      new Vector3(Random.Range(-15f, 15f), 0, 0); // straight out of the shot
                            f.M?.Play("Sprint_Loop", 0.2f, 1f);
                        }

                        var d = f.RunTo - f.T.position;
                        d.y = 0;
                        if (d.magnitude > 1f)
                        {
                            f.T.position += d.normalized * 5.5f * Time.deltaTime;
                            f.T.rotation = Quaternion.LookRotation(d.normalized);
                        }
                        else
                        {
                            f.RunTo = (t >= 100 ? NowAt : BurnAt) +
                                      new Vector3(Random.Range(-45f, 45f), 0, Random.Range(-30f, 35f));
                        }
                    }
        }

        // one leap: a jump in place, optionally with a swing on landing
        private IEnumerator Leap(Rebel r, float delay, bool axeUp)
        {
            // a jump in place: Jump_Start, then Jump_Loop after 0.12 s, and a sine lift peaking at
            // 0.55 over 0.62 s. Jump_Land follows, and with axeUp a swing 0.25 s later.
            if (delay > 0) yield return new WaitForSeconds(delay);
            var m = r.M;
            if (m == null || r.T == null) yield break;
            m.OneShot("Jump_Start", 0.05f, 1.4f, false);
            float up = 0.62f;
            for (float t = 0; t < up && r.T != null; t += Time.deltaTime)
            {
                if (t > 0.12f && m.Current == "Jump_Start") m.OneShot("Jump_Loop", 0.05f, 1.0f, false);
                m.SetLift(Mathf.Sin(Mathf.PI * t / up) * 0.55f);
                yield return null;
            }

            m.SetLift(0);
            m.OneShot("Jump_Land", 0.05f, 1.4f, false);
            if (!axeUp) yield break;
            yield return new WaitForSeconds(0.25f);
            m.OneShot("Sword_Regular_A", 0.1f, 1.2f, false);
        }

        // one blow on the soundtrack's beat: a rebel and a townsperson meet at the kill spot
        private IEnumerator Kill(int i, float lead)
        {
            // blow i uses rebel i % 10 (blow 12 uses rebel 2) and the first living townsperson.
            // When all are dead, it reuses the one who died longest ago, so with 12 townsfolk blow
            // 12 takes the first one killed.
            var spot = KillAt(i);
            var r = _rebels[i % _rebels.Count];

            // the first townsperson still alive
            Townsfolk f = null;
            foreach (var ff in _folk)
                if (!ff.Dead && ff.T != null)
                {
                    f = ff;
                    break;
                }

            if (f == null)
                foreach (var ff in _folk) // more blows than folk: the longest dead comes back
                    if (ff.T != null && (f == null || ff.DiedAt < f.DiedAt))
                        f = ff;

            if (f == null) yield break;
            if (r.T == null || f.T == null) yield break; // fell between pick and now
            // the victim is marked dead before any waiting, so a Kill started while this one runs
            // picks someone else.
            f.Dead = true;
            f.DiedAt = Time.time;
            f.Running = false;
            // the two stand 1.7 m apart across the spot: the townsperson to the east facing west,
            // the rebel to the west facing east.
            f.T.position = spot + new Vector3(0.85f, 0, 0);
            f.T.rotation = Quaternion.LookRotation(Vector3.left);
            f.M?.Play(i % 3 == 0 ? "Crouch_Idle_Loop" : "Idle_No_Loop", 0.05f, 1f);
            r.T.position = spot - new Vector3(0.85f, 0, 0);
            r.T.rotation = Quaternion.LookRotation(Vector3.right);
            // the swing starts 0.35 s before the blow time and the death lands on it; the 0.05 s
            // floor covers a lead that is already short or negative after a jump.
            yield return new WaitForSeconds(Mathf.Max(0.05f, lead - 0.35f));
            r.M?.OneShot("Sword_Regular_B", 0.05f, 1.3f, false);
            yield return new WaitForSeconds(0.35f);
            f.M?.OneShot("Death01", 0.05f, 1.1f, true);
            _lastKill = spot;
            _lastKillAt = Time.time;
            // 2.2 + 0.6 s after the death the rebel goes back to his place on the ring around
            // BurnAt.
            yield return new WaitForSeconds(2.2f);

            // back to the ring
            yield return new WaitForSeconds(0.6f);
            if (r.T != null)
            {
                r.T.position = BurnAt + r.Home;
                r.T.rotation = Quaternion.LookRotation(-r.Home.normalized);
                r.M?.Play("Sword_Idle", 0.2f, 1f);
            }
        }

        // which side of the square each blow falls on
        private static readonly float[] BlowSide =
        {
            -0.14f, 0.24f, -0.5f, -0.2f, 0.33f, 0.37f, 0.16f, 0.56f, 0.27f, 0.57f, -0.31f, -0.04f, 0.05f, -0.09f,
            -0.57f,
            0.59f, 0.15f, -0.15f, -0.29f, 0.27f, -0.16f, 0.25f, -0.48f, -0.05f, 0.53f, 0.21f, -0.08f
        };

        /// <summary>
        /// BlowSide holds one value per blow, in −0.6..0.6, which maps linearly onto the six spots;
        /// for example −0.14 gives 0.46/1.2×5 ≈ 1.92, so spot 2, and 0.59 gives spot 5.
        /// </summary>
        private static int SpotFor(int i) =>
            Mathf.Clamp(Mathf.RoundToInt((BlowSide[i] + 0.6f) / 1.2f * (KillSpots.Length - 1)), 0,
                KillSpots.Length - 1);

        private static Vector3 KillAt(int i)
        {
            // blows before 100 s fall in the burning town and the rest in the ruin; only earlier
            // blows in the same town and on the same spot count.
            bool burning = Blows[i] < 100f;
            int before = 0;
            for (int j = 0; j < i; j++)
                if (SpotFor(j) == SpotFor(i) && Blows[j] < 100f == burning)
                    before++;

            // earlier blows on the same spot push this one back
            return (burning ? BurnAt : NowAt) + KillSpots[SpotFor(i)] + new Vector3(0, 0, -2.8f * (before % 4));
        }

        // the camera for a blow, one of four framings in turn
        private static (Vector3 from, Vector3 at, float fov) KillShot(int i, float t)
        {
            // k ramps from 0 to 1 over the 3.2 s centred on the blow; i % 4 picks the framing in
            // turn, and the spot's parity picks the side for the front shot.
            var spot = KillAt(i);
            float k = Mathf.Clamp01((t - (Blows[i] - 1.6f)) / 3.2f);
            float dir = SpotFor(i) % 2 == 0 ? 1 : -1;
            switch (i % 4)
            {
                case 0: // from behind, above
                    return (spot + new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 3, -7.5f), spot + new Vector3(0, 1.1f, 0.6f),
                        48);
                case 1: // low, from the flank
                    return (spot + new Vector3(1.3f, 0.45f, -3.2f + k * 0.4f), spot + new Vector3(-0.6f, 1.7f, 0.3f), 58);
                case 2: // closing in
                    return (spot + Vector3.Lerp(new Vector3(-0.5f, 2.2f, -11), new Vector3(-0.3f, 1.5f, -4.2f),
                        Mathf.SmoothStep(0f, 1f, k)), spot + new Vector3(0, 1.15f, 0), 44);
                default: // from the front
                    return (spot + new Vector3(-dir * 1.4f, 1.8f, 6.5f - k * 0.8f), spot + new Vector3(0, 1, -0.5f), 50);
            }
        }

        /// <summary>
        /// points the film camera at a target from a position, with an optional field of view.
        /// </summary>
        private void Aim(Vector3 from, Vector3 at, float fov = 55f)
        {
            _cam.transform.position = from;
            _cam.transform.rotation = Quaternion.LookRotation((at - from).normalized, Vector3.up);
            _cam.fieldOfView = fov;
        }

        // the shot list, by film time
        private void Shoot(float t)
        {
            // picks the shot by time band, each branch returning. The bands are: the approach (0–6
            // s), the square turning toward Una (to 12.5), Una herself (to 20), a slow orbit of
            // the square (to 31), the sweep off the castle (to 41), the burning blows (to 99), the
            // ruin panning to the keep (to 118), the ruin blows (to 136) and the last pan to the
            // forest.
            var burn = BurnAt;
            var now = NowAt;
            var keep = new Vector3(-95f, 14f, 75f);
            var forest = new Vector3(110f, 6f, 80f);
            if (t < 6f)
            {
                float k = t / 6f;
                Aim(burn + Vector3.Lerp(new Vector3(0f, 40f, -150f), new Vector3(0f, 30f, -110f), k),
                    burn + new Vector3(0f, 6f, 30f), 60f);
                return;
            }

            if (t < 12.5f)
            {
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(6f, 12.5f, t));
                var square = burn + new Vector3(0f, 2.2f, 0f);
                Aim(burn + new Vector3(5f, 2.6f, -17f),
                    Vector3.Lerp(square, Vector3.Lerp(square, _una.position, 0.45f), k), 64f);
                return;
            }

            if (t < 20f)
            {
                Aim(burn + new Vector3(6f, 3f, -14f), _una.position, 62f);
                return;
            }

            if (t < 31f)
            {
                float a = (t - 20f) * 0.12f;
                Aim(burn + new Vector3(Mathf.Sin(a) * 18f, 4.5f, -Mathf.Cos(a) * 18f), burn + Vector3.up * 1.6f, 55f);
                return;
            }

            if (t < 41f)
            {
                float k = Mathf.InverseLerp(31f, 41f, t);
                Aim(burn + Vector3.Lerp(new Vector3(-30f, 25f, -90f), new Vector3(40f, 45f, -150f), k),
                    burn + Vector3.Lerp(keep + Vector3.up * 20f, new Vector3(0f, 10f, 40f), k), 60f);
                return;
            }

            if (t < 99f)
            {
                // times with no blow within 2.6 s, and every third blow, get the wide circling
                // shot; for example at 50 s no blow is close enough, while at 52 s blow 4 (52.87)
                // is nearest and 4 % 3 gives a kill shot.
                int blow = NearestBlow(t);
                if (blow < 0 || blow % 3 == 2)
                {
                    float a = Mathf.Sin(t * 0.05f) * 0.6f;
                    Aim(burn + new Vector3(Mathf.Sin(a) * 120f, 55f, -Mathf.Cos(a) * 120f + 10f),
                        burn + new Vector3(0f, 8f, 30f), 62f);
                    return;
                }

                var (from, at, fov) = KillShot(blow, t);
                Aim(from, at, fov);
                return;
            }

            if (t < 118f)
            {
                // from 99 to 100 s InverseLerp holds the start pose while the cut's fade keeps the
                // screen black.
                float k = Mathf.InverseLerp(100f, 118f, t);
                Aim(now + Vector3.Lerp(new Vector3(-60f, 18f, -10f), new Vector3(-120f, 22f, 0f), k), now + keep, 55f);
                return;
            }

            if (t < 136f)
            {
                int blow = NearestBlow(t);
                // in the ruin, kill shots are kept to within 1.6 s of a blow.
                if (blow >= 0 && Mathf.Abs(Blows[blow] - t) < 1.6f)
                {
                    var (from, at, fov) = KillShot(blow, t);
                    Aim(from, at, fov);
                    return;
                }

                float k = Mathf.InverseLerp(118f, 136f, t);
                Aim(now + new Vector3(Mathf.Lerp(-40f, 40f, k), 3f, -20f),
                    now + new Vector3(Mathf.Lerp(-30f, 50f, k), 1.5f, 10f), 58f);
                return;
            }

            float last = Mathf.InverseLerp(136f, CRY_AT, t);
            Aim(now + Vector3.Lerp(new Vector3(60f, 10f, 0f), new Vector3(150f, 14f, 20f), last), now + forest, 58f);
        }

        /// <summary>
        /// the closest blow within 2.6 s, or −1; on an equal gap the earlier blow wins because the
        /// test is strictly less.
        /// </summary>
        private static int NearestBlow(float t)
        {
            int best = -1;
            float bestGap = 2.6f;
            for (int i = 0; i < Blows.Length; i++)
            {
                float gap = Mathf.Abs(Blows[i] - t);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = i;
                }
            }

            return best;
        }

        // the last shot: from the keep down to the mother and the baby, the pale light rising
        private void LastShot(float k, float len)
        {
            // k is seconds since the cry began and len the cry's length. The camera comes down
            // from high over the ruin toward the mother's face between 3 and 9.5 s, then closes
            // further until len. The aim moves from the keep to the baby between 4 and 9.5 s, and
            // the pale lights reach 14 and 3 over the first 4 s.
            var now = NowAt;
            var keep = new Vector3(-95f, 12f, 75f);
            var face = MotherAt + new Vector3(0f, 1.35f, 0f);
            float closing = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 9.5f, k));
            var baby = face + new Vector3(0f, -0.25f, 1.4f);
            var from = Vector3.Lerp(new Vector3(-82f, 26f, -30f), face + new Vector3(1f, 0.8f, -7.2f), closing);
            from = Vector3.Lerp(from, face + new Vector3(0.7f, 0.4f, -4.4f),
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(9.5f, len, k)));
            var at = Vector3.Lerp(keep, baby, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4f, 9.5f, k)));
            Aim(now + from, now + at, Mathf.Lerp(50f, 46f, closing));
            float pale = Mathf.InverseLerp(0f, 4f, k);
            if (_paleLight != null) _paleLight.intensity = 14f * pale;
            if (_paleFill != null) _paleFill.intensity = 3f * pale;
            // lighting 120 keeps the ruin's lighting for the whole shot.
            Lighting(120f);
        }

        /// <summary>
        /// a 256×256 white texture whose alpha grows with distance from the centre: clear within
        /// radius 0.55, solid beyond 1.25, and about 0.71 at the middle of each edge (radius about
        /// 1).
        /// </summary>
        private static Texture2D MakeVignette()
        {
            var tex = new Texture2D(256, 256);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f * 2f - 1f;
                    float v = (y + 0.5f) / 256f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.25f, r));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }

            tex.Apply();
            return tex;
        }

        /// <summary>
        /// ends the film at once without fades, stopping every coroutine on this component and
        /// undoing what Play set; after Done it does nothing.
        /// </summary>
        public void Abort()
        {
            if (Done) return;
            StopAllCoroutines();
            if (_track != null)
            {
                _track.Stop();
                Destroy(_track.gameObject);
            }

            if (_music != null)
            {
                _music.Stop();
                Destroy(_music.gameObject);
            }

            DramaticVoice.Stop("narrator");
            Speech.Stop();
            SubtitleHud.ClearAll();
            RenderSettings.dream = 0f;
            _filmT = -1f;
            if (_cam != null)
            {
                _cam.enabled = false;
                _cam.gameObject.tag = "Untagged";
            }

            if (_roadCam != null) _roadCam.enabled = true;
            Playing = false;
            Done = true;
            UtilityVoice.SetScale(1f);
            SteamAudioReflections.Paused = false;
            Debug.Log("[FLASHBACK] skipped with Enter");
            gameObject.SetActive(false);
        }

        /// <summary>
        /// clears the dream and reflection pause, and resets the voice scale only when destroyed
        /// mid-film.
        /// </summary>
        private void OnDestroy()
        {
            RenderSettings.dream = 0f;
            SteamAudioReflections.Paused = false;
            if (Playing)
            {
                Playing = false;
                UtilityVoice.SetScale(1f);
            }
        }

        private void Weeping()
        {
            // the weeping lives under the parent, so switching this object off at the end of Play
            // does not cut it off; it rises from 0 over 3 s and is removed a second after its
            // clip.
            var clip = Resources.Load<AudioClip>("Audio/Ambiance/Flashback/Weeping_Past");
            if (clip == null)
            {
                Debug.LogWarning("[FLASHBACK] no weeping");
                return;
            }

            var go = new GameObject("Weeping");
            go.transform.SetParent(transform.parent, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = false;
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(0f);
            src.Play();
            StartCoroutine(Rise(bound, WEEPING_LEVEL, 3f));
            Destroy(go, clip.length + 1f);
        }

        // the baby's cry circling close around the listener
        private void FloatingCry(AudioClip clip)
        {
            // the rig follows the listener's position, OpenAL's Ears when set or else the
            // AudioListener. The cry circles it 2.5–5 m out in full 3-D, rising to its level over
            // 2 s, and the rig is removed a second after the clip.
            if (clip == null)
            {
                Debug.LogWarning($"[FLASHBACK] no {CRY}");
                return;
            }

            var listener = FindFirstObjectByType<AudioListener>();
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : listener != null ? listener.transform : null;
            var rig = new GameObject("BabyCry");
            rig.transform.SetParent(transform.parent, false);
            if (ears != null) rig.AddComponent<FollowPositionOnly>().Target = ears;
            var go = new GameObject("Cry");
            go.transform.SetParent(rig.transform, false);
            var around = go.AddComponent<FloatAround>();
            around.MinRadius = 2.5f;
            around.MaxRadius = 5f;
            around.MinHeight = -0.3f;
            around.MaxHeight = 1.5f;
            around.MinSpeed = 14f;
            around.MaxSpeed = 28f;
            around.MinTurnGap = 0f;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = false;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 3f;
            src.maxDistance = 40f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(0f);
            src.Play();
            StartCoroutine(Rise(bound, 0.35821f, 2f));
            Destroy(rig, clip.length + 1f);
        }

        // the horses' charge, wheeling around the listener at set times
        private IEnumerator FloatingHorses()
        {
            // waits for film time, then restarts the charge at each HorseAt time. Times more than
            // 2 s past are skipped, so after a jump to 37 s the 18 s charge is dropped but the 36
            // s one still plays. The level fades from 100 s to 155.4 s; at 127.7 s it is half.
            var clip = Resources.Load<AudioClip>("Audio/Ambiance/Flashback/Horses_Charge");
            if (clip == null)
            {
                Debug.LogWarning("[FLASHBACK] no horses");
                yield break;
            }

            while (_filmT < 0f) yield return null;

            var listener = FindFirstObjectByType<AudioListener>();
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : listener != null ? listener.transform : null;
            var rig = new GameObject("Horses");
            rig.transform.SetParent(transform.parent, false);
            if (ears != null) rig.AddComponent<FollowPositionOnly>().Target = ears;
            var go = new GameObject("HorsesCharge");
            go.transform.SetParent(rig.transform, false);
            var around = go.AddComponent<FloatAround>();
            around.MinRadius = 9f;
            around.MaxRadius = 16f;
            around.MinHeight = -0.5f;
            around.MaxHeight = 1.5f;
            around.MinSpeed = 12f;
            around.MaxSpeed = 24f;
            around.MinTurnGap = 20f;
            around.MaxTurnGap = 45f;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = false;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 18f;
            src.maxDistance = 80f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(0f);

            int next = 0;
            // ends with the soundtrack part or the film, and the rig goes with it.
            while (_filmT >= 0f && _filmT < CRY_AT)
            {
                float t = _filmT;
                while (next < HorseAt.Length && t >= HorseAt[next] + 2f) next++;
                if (next < HorseAt.Length && t >= HorseAt[next])
                {
                    src.Stop();
                    src.Play();
                    next++;
                    Debug.Log($"[FLASHBACK] horses charge at {t:0} s");
                }

                bound.SetBaseline(FILM_LEVEL * HORSE_LEVEL * _cheerDuck * Mathf.Clamp01(1f - (t - 100f) / 55.4f));
                yield return null;
            }

            Destroy(rig);
        }

        // single neighs from random directions every few seconds
        private IEnumerator ScatteredNeighs()
        {
            // the first neigh comes 20–24 s in, then one every 5–12 s, alternating clips, at a
            // random spot 8–20 m around where the ears are at that moment; neighs end at 149.4 s.
            var clips = new[]
            {
                Resources.Load<AudioClip>("Audio/Ambiance/Flashback/Horse_Neigh_1"),
                Resources.Load<AudioClip>("Audio/Ambiance/Flashback/Horse_Neigh_2")
            };
            if (clips[0] == null || clips[1] == null)
            {
                Debug.LogWarning("[FLASHBACK] no neighs");
                yield break;
            }

            while (_filmT < 0f) yield return null;

            var listener = FindFirstObjectByType<AudioListener>();
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : listener != null ? listener.transform : null;
            float next = 20f + Random.Range(0f, 4f);
            int which = Random.Range(0, 2);
            int count = 0;
            while (_filmT >= 0f && _filmT < 149.4f)
            {
                float t = _filmT;
                // with no listener found, no neighs play.
                if (t >= next && ears != null)
                {
                    float angle = Random.Range(0f, Mathf.PI * 2f);
                    float dist = Random.Range(8f, 20f);
                    var go = new GameObject("Neigh");
                    go.transform.SetParent(transform.parent, false);
                    go.transform.position = ears.position +
                                            new Vector3(Mathf.Cos(angle) * dist, Random.Range(-0.5f, 1.5f),
                                                Mathf.Sin(angle) * dist);
                    var src = go.AddComponent<AudioSource>();
                    src.clip = clips[which];
                    src.loop = false;
                    src.playOnAwake = false;
                    src.pitch = Random.Range(0.92f, 1.08f);
                    src.spatialBlend = 1f;
                    src.rolloffMode = AudioRolloffMode.Logarithmic;
                    src.minDistance = 18f;
                    src.maxDistance = 80f;
                    src.spatialize = true;
                    src.spatializePostEffects = false;
                    SpatialSource.Ensure(src);
                    var bound = go.AddComponent<BoundAudioSource>();
                    bound.Bus = "Environment";
                    bound.SetBaseline(FILM_LEVEL * HORSE_LEVEL * 1.413f * _cheerDuck *
                                      Mathf.Clamp01(1f - (t - 100f) / 55.4f));
                    src.Play();
                    // the lifetime allows for pitch; a 2 s clip at pitch 0.92 lasts about 2.17 s.
                    Destroy(go, src.clip.length / src.pitch + 0.5f);
                    which = 1 - which;
                    count++;
                    next = t + Random.Range(5f, 12f);
                    if (count <= 3)
                        Debug.Log($"[FLASHBACK] horse neighs at {t:0} s, {dist:0} m off");
                }

                yield return null;
            }
        }

        /// <summary>
        /// a straight ramp from 0 to the target on game time, finishing on the exact value; it
        /// stops early if the source is gone.
        /// </summary>
        private static IEnumerator Rise(BoundAudioSource b, float to, float seconds)
        {
            for (float t = 0f; t < seconds && b != null; t += Time.deltaTime)
            {
                b.SetBaseline(to * t / seconds);
                yield return null;
            }

            if (b != null) b.SetBaseline(to);
        }

        #endregion

        #region Cut to now

        // the cut to Miririx as it is now: everyone moves over to the ruin behind a short black
        private IEnumerator CutToNow()
        {
            // behind a 0.8 s fade to black the rebels scatter walking through the ruin, the bearer
            // and his banner shift by the towns' offset, and the townsfolk move over. Running is
            // cleared so Crowd gives the living ones a new target on its next pass, then the
            // screen clears over 1.6 s.
            yield return FadeBlack(0.8f, true);
            for (int i = 0; i < _rebels.Count; i++)
            {
                var r = _rebels[i];
                if (r.T == null) continue;
                r.T.position = NowAt + new Vector3(Random.Range(-40f, 40f), 0, Random.Range(-30f, 35f));
                r.M?.Play("Walk_Loop", 0.1f, 1f);
            }

            if (_bearer != null) _bearer.position += NowAt - BurnAt;
            if (_bearerBanner != null) _bearerBanner.position += NowAt - BurnAt;
            foreach (var f in _folk)
                if (f.T != null)
                {
                    f.T.position = NowAt + new Vector3(Random.Range(-45f, 45f), 0, Random.Range(-30f, 35f));
                    f.Running = false;
                }

            Debug.Log("[FLASHBACK] Miririx as it is now");
            yield return FadeBlack(1.6f, false);
        }

        #endregion
    }
}
