/*
 * Builds and runs the evening walk to a ruined castle, then hands over to the "Castle" scene.
 * Start lays out fields, hedges, trees, the road, the mountain slope and both gates, and adds
 * sounds and gold. It picks the way from the walk flag file and the command line. Each frame,
 * Update turns the furthest progress along the chosen way, `_p`, into sunset light, weariness,
 * step pace and fading sounds. It also holds the gate shut until the flashback ends. Arrive or
 * SkipToGate then runs ThroughTheGate, which opens the doors, walks him in and loads the next
 * scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The path to Miririx's castle at evening: an old cart-track between dead
    /// hedges and fields of brown grass, to a ravaged castle with a curtain
    /// wall of grey stone and a keep. Once the walk has been made before, a
    /// fork offers the mountain path as the other way, up a long climb to the
    /// castle's back gate. The sky reddens as he walks, a flashback plays on
    /// the way, and he goes in through the gate.
    /// </summary>
    public sealed class CastleApproachController : MonoBehaviour
    {
        // The fork, and the two ways: the old road, and the mountain path.
        private enum Way { Fork, Road, Mountain }
        private const float ROAD = 290f;             // to the gate
        /// <summary>
        /// Multiplies the z of each farm sound placed in Sounds. For example, Farm(1f, 45f, 26f)
        /// puts the pen at x 26 and z of about 29.66.
        /// </summary>
        private const float FARM_SCALE = 0.65909094f;
        private const float ROAD_HALF = 2.6f;        // walkway half-width
        private const float HEDGE_X = 3.4f;          // hedge centre line
        /// <summary>
        /// Works out to 296, six metres past the end of the road. The front wall, its doors and the
        /// front gate point used by ThroughTheGate all sit on this line.
        /// </summary>
        private const float WALL_Z = ROAD + 6f;      // the curtain wall
        private const float SUN_BEARING = 255f;      // due west, warm
        /// <summary>
        /// Measured as horizontal distance from `_walkFrom`. On a way with a bend, that point is
        /// reset when he turns north.
        /// </summary>
        private const float FILM_AFTER = 2.5f;       // the flashback starts after this much walking
        /// <summary>
        /// Used for the first door wait in ThroughTheGate when the gate clip exists, and passed to
        /// ChantInHead.GateOpening. The later waits inside the clip (2.1 s and 1.9 s) are written
        /// separately.
        /// </summary>
        private const float GATE_CLANG = 2.15f;      // the gate clip's opening clang

        /// <summary>
        /// Built in Start. Its Ready, Done and Playing flags decide when the vision begins, when
        /// the gate opens and when ambient sounds are held back.
        /// </summary>
        FlashbackFilm _film;
        /// <summary>
        /// Set by the film's callback. While false, Atmosphere is not re-run, so the sky stays
        /// where it was until the road is shown again.
        /// </summary>
        private bool _roadInView = true;             // the flashback may hide the road
        bool _filmStarted;
        /// <summary>
        /// Bird sources collected from BirdFlocks. Update rescales their baseline every frame, so
        /// they fade as `_p` grows.
        /// </summary>
        readonly List<BoundAudioSource> _birds = new List<BoundAudioSource>();
        readonly List<BoundAudioSource> _insects = new List<BoundAudioSource>();
        /// <summary>
        /// The largest horizontal distance from `_walkFrom` seen so far. Stepping back toward the
        /// start never lowers it.
        /// </summary>
        float _walked;
        /// <summary>
        /// Replaced in Start by Fork, Mountain or Road. At the fork, ForkUpdate changes it when he
        /// leaves along either way or comes back.
        /// </summary>
        Way _way = Way.Road;
        /// <summary>
        /// Time of the last fork hint. It starts at -100 so the first hint is not held back by the
        /// 10-second gap in ForkHint.
        /// </summary>
        float _hintAt = -100f;
        /// <summary>
        /// -1 means he is not pushing still against the fork hedge. Otherwise it holds the time the
        /// push began.
        /// </summary>
        private float _forkStillSince = -1f;
        private float _forkKeep = 1f;                  // the fork music's level as he leaves it
        Vector3 _walkFrom;
        Transform _player;
        Light _sun;
        Camera _cam;
        Transform _sunDisc;
        ParticleSystem _sunGlow;
        /// <summary>
        /// `_p` is progress toward the gate on the chosen way, from 0 to 1. It only ever grows, so
        /// the sunset and weariness never run back. `_insectGain` is the insects' current fade
        /// level.
        /// </summary>
        float _p, _insectGain;
        /// <summary>
        /// -1 when he is moving or not pushing forward. StuckCheck pushes it 1000 s into the future
        /// after logging, so each stuck spell is logged once.
        /// </summary>
        float _stuckSince = -1f;
        Vector3 _lastPos;
        /// <summary>
        /// One-shot latches. Each guards a coroutine or state change in Update so it happens once
        /// per walk.
        /// </summary>
        bool _insectsOn, _chariotDone, _arrived, _ridersOn, _howlsOn;
        bool _saidWeary, _saidWearier, _saidClimb, _saidFilmEnd;

        /// <summary>
        /// Spoken during the walk through the gateway, and also passed to UtilityVoice.LookupClip
        /// to find its voiced length. Both uses read this same text.
        /// </summary>
        private const string GATE_LINE = "You are so weary from the walk, and your dream of the past, the burden you carry; only your inner strength propels you into the castle to face the harrowing adventures waiting to greet you.";

        static readonly Color Dirt = new Color(0.30f, 0.24f, 0.17f);
        static readonly Color Field = new Color(0.30f, 0.27f, 0.17f);
        static readonly Color Twig = new Color(0.22f, 0.16f, 0.11f);
        private static readonly Color HedgeTint = new Color(0.95f, 0.55f, 0.32f);
        static readonly Color StoneTint = new Color(0.62f, 0.58f, 0.56f);
        static readonly Color MapleDying = new Color(0.75f, 0.45f, 0.25f);
        /// <summary>
        /// Filled by BuildCastle and BuildMountain. Arrive and SkipToGate hand one pair to
        /// ThroughTheGate, which swings them through SetDoors.
        /// </summary>
        private Transform[] _front, _back;   // the two pairs of castle doors, for the opening

        /// <summary>The gate you go in at, whichever of the two ways you took.</summary>
        internal static float GateZNow()
        {
            // Reads the most recently started instance. Before any instance exists, or when the
            // way is Road or Fork, the front wall's z (296) is returned; only the mountain way
            // gives 490.
            return _live != null && _live._way == Way.Mountain ? BACK_Z : WALL_Z;
        }

        // ----- the road to the castle, when the second walk has been earned --
        // A fork: the country road to the left, then north to the castle gate;
        // the mountain path to the right, then its climb to the back gate.
        // Either way is worth points once the choice was given. A flag file
        // remembers that the walk was made.
        private const float MX = 75f;                  // the mountain path's centre line
        /// <summary>
        /// Given once at arrival: always at the back gate, and at the front gate only when the walk
        /// had been made before. Also quoted in the fork announcement.
        /// </summary>
        public const int WALK_POINTS = 1000;           // for the road, or for the climb
        private const float CLIMB_FROM = 30f;          // where the climb begins
        private const float CLIMB_TO = 470f;           // where it ends
        private const float CLIMB_H = 24f;             // and how high
        private const float BACK_Z = 490f;             // the castle's back gate

        // the walk's own keepsakes
        const int WALK_BAGS = 5, WALK_GOLD_PER_BAG = 250;

        /// <summary>
        /// Clamped linear rise from 0 at z 30 to 24 at z 470. For example, z 250 gives InverseLerp
        /// 0.5, so height 12. Anything before 30 is 0 and anything past 470 is 24.
        /// </summary>
        static float HeightAt(float z)
        {
            // InverseLerp clamps, so the slope's top stays level at CLIMB_H beyond the climb's
            // end.
            return CLIMB_H * Mathf.InverseLerp(CLIMB_FROM, CLIMB_TO, z);
        }

        /// <summary>
        /// `_couldSkip` is taken from the flag file at Start, before Arrive may write the flag, so
        /// the skip offer and the road's points follow the state at the start of this walk.
        /// `_turnedNorth` is true once he is on the straight part of a way.
        /// </summary>
        private bool _couldSkip, _turnedNorth;
        /// <summary>
        /// Set in Start, and read only by the static GateZNow.
        /// </summary>
        static CastleApproachController _live;

        /// <summary>
        /// Ground height under a point. It is HeightAt(z) within 25 m either side of the mountain
        /// path (x 50 to 100), and 0 everywhere else.
        /// </summary>
        static float GroundY(float x, float z)
        {
            return x >= MX - 25f && x <= MX + 25f ? HeightAt(z) : 0f;
        }

        /// <summary>
        /// The flag lives in the platform's persistent data folder. Its contents are never read;
        /// only whether it exists matters.
        /// </summary>
        private static string FlagPath => Path.Combine(Application.persistentDataPath, "castle_walk_done.flag");

        /// <summary>Whether the walk to the castle has been made before.</summary>
        public static bool WalkedBefore => File.Exists(FlagPath);

        // ---- the fork -------------------------------------------------------
        // Nothing happens until he moves one way or the other.
        private bool _fork;
        /// <summary>
        /// The two looped fork pieces. Either may be null when its clip is missing, so every use
        /// checks first.
        /// </summary>
        private PathwayToMiririx.Audio.BoundAudioSource _forkRoad, _forkMountain;
        /// <summary>
        /// His position last frame, used only by ForkHint to tell whether he is standing still.
        /// </summary>
        private Vector3 _forkLast;
        private const float FORK_SPREAD = 70f;         // the fork's two pieces of music, degrees either side of north
        private const float FORK_DIST = 22f;           // and how far out along them
        private const float MOUNTAIN_SOFT = 0.5f;

        /// <summary>
        /// Works out to (37.5, 0, -37.5). This point sits halfway between the road's bend at the
        /// origin and the mountain path's bend at (75, 0, 0), 37.5 m south of both.
        /// </summary>
        static readonly Vector3 FORK = new Vector3(MX * 0.5f, 0f, -MX * 0.5f);
        /// <summary>
        /// About 53.03 m. That is the straight-line distance from FORK to each bend, so each
        /// diagonal lane is exactly this long.
        /// </summary>
        static readonly float LANE = Mathf.Sqrt(2f) * MX * 0.5f;

        static readonly Color HedgeFresh = new Color(0.88f, 1f, 0.84f);
        static readonly Color PathFresh = new Color(0.33f, 0.29f, 0.18f);
        static readonly Color Grass = new Color(0.26f, 0.34f, 0.17f);

        private void Start()
        {
            // Set to DeadBrush only for now; it is set again below once the way is known.
            Footsteps.DefaultSurfaceOverride = SurfaceType.DeadBrush;
            PlayerController.StepIntervalScale = 2f;
            PlayerAvatar.Weariness = 0f;
            Footsteps.StepGain = 1.41f;
            Transform root = new GameObject("CastleApproach").transform;
            // Read once here. A walk finished in this run does not turn the skip on partway
            // through.
            _couldSkip = WalkedBefore;
            // "-approachway road" or "-approachway mountain" walks one way without the fork
            string[] args = Environment.GetCommandLineArgs();
            // Any word after "-approachway" other than "mountain" gives the road. The flag with no
            // word after it counts as absent.
            int wayArg = Array.IndexOf(args, "-approachway");
            string wayName = wayArg >= 0 && wayArg + 1 < args.Length ? args[wayArg + 1] : null;
            // The fork appears only after an earlier walk, and only when no way was forced on the
            // command line.
            _fork = _couldSkip && wayName == null;
            _way = _fork ? Way.Fork : wayName == "mountain" ? Way.Mountain : Way.Road;
            // Must be set before BuildCastle and BuildMountain run, since those fill `_front` and
            // `_back` on this instance.
            _live = this;
            BuildGround(root, _fork);
            BuildHedges(root);
            BuildTwigs(root);
            BuildRoadPatches(root);
            BuildCountry(root);
            BuildCastle(root);
            BuildMountain(root);
            if (_fork)
            {
                BuildFork(root);
            }
            // The rolling-hills backdrop is centred 145 m up the road, the same centre as the
            // fields box.
            Transform hills = new GameObject("HillsCentre").transform;
            hills.SetParent(root, false);
            hills.localPosition = new Vector3(0f, 0f, 145f);
            Landscape.Build(hills, Landscape.Style.RollingHills, 300f, 20261106, false);
            // Either may be missing. Atmosphere checks both for null and skips the part that needs
            // them.
            _sun = GameObject.Find("Sun")?.GetComponent<Light>();
            _cam = Camera.main;
            MakeSunDisc();
            Sounds(root);
            ScatterGold(root);
            // Built under this controller. Update only starts it later, once he has walked far
            // enough past a bend.
            _film = FlashbackFilm.Build(transform);
            GameObject playerGo = GameObject.FindGameObjectWithTag("Player");
            // The default start is 3 m up the way. It is ignored at the fork, which always starts
            // at FORK.
            float startZ = 3f;
            int zArg = Array.IndexOf(args, "-approachz");
            if (zArg >= 0 && zArg + 1 < args.Length)
            {
                // If the value does not parse, TryParse leaves startZ at 0, not 3, so a bad value
                // starts him at z 0.
                float.TryParse(args[zArg + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out startZ);
            }
            Vector3 start;
            switch (_way)
            {
                case Way.Fork:
                    start = FORK;
                    break;
                case Way.Mountain:
                    // On the mountain path he is set at the slope's height for that z. For
                    // example, -approachz 250 starts him at y 12.
                    start = new Vector3(MX, HeightAt(startZ), startZ);
                    break;
                default:
                    start = new Vector3(0f, 0f, startZ);
                    break;
            }
            // With no fork there is no bend to pass, so the walk counts as already facing north.
            // The weariness line and the flashback distance can begin at once.
            if (_way != Way.Fork)
            {
                _turnedNorth = true;
            }
            if (playerGo != null)
            {
                _player = playerGo.transform;
                // Placed one metre above the ground point, facing north (yaw 0). `_walkFrom`
                // records the placed position, so the flashback's distance counts from there.
                CastleHunt.Place(_player, start + Vector3.up, 0f);
                _walkFrom = _player.position;
            }
            // The road walks on dirt. The mountain path and the fork start keep dead brush, and
            // ForkUpdate switches it once a way is taken.
            Footsteps.DefaultSurfaceOverride = _way == Way.Road ? SurfaceType.Dirt : SurfaceType.DeadBrush;
            // Sets the start-of-walk sky at once, before the first Update.
            Atmosphere(0f);
            Speech.SayUrgent(_fork
                ? $"A fork in the road. To your left, the country road. To your right, the mountain path. Walk either way to the castle for {WALK_POINTS} points. Or press Enter to go straight to the castle."
                : _way == Way.Mountain
                    ? "The mountain path."
                    : "An old country road. The castle lies ahead, to the north. Walk on.");
            if (_fork)
            {
                // Only at the fork; otherwise `_forkRoad` and `_forkMountain` stay null.
                StartForkMusic();
            }
            Debug.Log($"[APPROACH] start: {_way}; road {ROAD:0} m, mountain path {BACK_Z:0} m; walked before: {WalkedBefore}");
        }

        private void OnDestroy()
        {
            // Puts back every static that Start and Update changed, so the next scene walks at
            // normal pace and with input unlocked.
            PlayerController.StepIntervalScale = 1f;
            Footsteps.StepGain = 1f;
            PlayerAvatar.Weariness = 0f;
            Footsteps.DefaultSurfaceOverride = null;
            PlayerController.InputLocked = false;
        }

        private void Update()
        {
            if (UtilityVoice.IsSpeaking)
            {
                AttentionFocus.Hold(0.4f);
            }
            // With no tagged player, nothing below can run. Only the speaking hold above keeps
            // working.
            if (_player == null)
            {
                return;
            }
            // No film counts as done, so the gate never waits on a film that was not built.
            bool filmDone = _film == null || _film.Done;
            // The skip is offered only after an earlier walk, and only until he arrives; a menu's Enter is the menu's.
            if (!_arrived && _couldSkip && !UI.WeaponPicker.IsOpen && !UI.SuppliesMenu.IsOpen && !UI.SavePrompt.IsOpen)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    if (!filmDone)
                    {
                        // The vision is cut short, so the skip does not have to wait for it to
                        // finish.
                        _film.Abort();
                    }
                    Debug.Log("[APPROACH] skipped to the gate");
                    _arrived = true;
                    // Returns straight away, so nothing else runs this frame.
                    StartCoroutine(SkipToGate());
                    return;
                }
            }
            // Diagnostic only; it logs and never moves him.
            StuckCheck();
            if (_fork)
            {
                ForkUpdate();
            }
            Vector3 pos = _player.position;
            float along;
            // At the fork, progress stays at 0 whatever his position, so the sky holds at its
            // start until he turns onto a way.
            switch (_way)
            {
                case Way.Road:
                    // Road progress is z over 290. For example, z 145 gives 0.5.
                    along = Mathf.Clamp01(pos.z / ROAD);
                    break;
                case Way.Mountain:
                    // The mountain path divides by 490. Its progress grows more slowly per metre
                    // than the road's.
                    along = Mathf.Clamp01(pos.z / BACK_Z);
                    break;
                default:
                    along = 0f;
                    break;
            }
            if (along > _p)
            {
                _p = along;
            }
            // On a road walked without the fork this speaks on the first frame. After the fork it
            // speaks once he turns north.
            if (!_saidWeary && _way == Way.Road && _turnedNorth && !_arrived)
            {
                _saidWeary = true;
                Speech.Say("You are weary, and your steps are slow.");
            }
            if (_roadInView)
            {
                Atmosphere(_p);
            }
            // The flashback is counted only on the straight part of a chosen way. Walking around
            // the fork adds nothing.
            if (!_filmStarted && !_arrived && _film != null && _turnedNorth && _way != Way.Fork)
            {
                Vector3 moved = pos - _walkFrom;
                moved.y = 0f;
                _walked = Mathf.Max(_walked, moved.magnitude);
                // Both conditions are needed. If the film is not Ready yet, the check repeats
                // every frame until it is.
                if (_walked >= FILM_AFTER && _film.Ready)
                {
                    _filmStarted = true;
                    Speech.Say("A vision lying dormant comes over you as you walk.");
                    Debug.Log($"[APPROACH] the flashback starts, {_walked:0.0} m along the {_way}");
                    // The callback lets the film hide or show the road. While hidden, Atmosphere
                    // above is skipped.
                    StartCoroutine(_film.Play(inView => _roadInView = inView));
                }
            }
            if (_way == Way.Mountain)
            {
                // the climb slows him
                float climb = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CLIMB_FROM, CLIMB_TO, pos.z));
                // For example, halfway up the climb (z 250), InverseLerp gives 0.5 and SmoothStep
                // gives 0.5, so the step interval scale is 2.5.
                PlayerController.StepIntervalScale = Mathf.Lerp(2f, 3f, climb);
                if (!_saidClimb && climb > 0.05f && !_arrived)
                {
                    _saidClimb = true;
                    Speech.Say("The path climbs. Your legs grow heavy.");
                }
                if (!_arrived)
                {
                    // Capped at 0.22 at the top. After arrival, Arrive and ThroughTheGate set
                    // weariness themselves.
                    PlayerAvatar.Weariness = climb * 0.22f;
                }
            }
            else
            {
                // Weariness starts only past 45% of the road (z about 130.5) and is full at the
                // gate. SmoothStep eases both ends.
                float weary = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, _p));
                PlayerController.StepIntervalScale = Mathf.Lerp(2f, 2.7f, weary);
                if (!_saidWearier && weary > 0.05f && !_arrived)
                {
                    _saidWearier = true;
                    Speech.Say("Your weariness grows. Your steps grow heavier.");
                }
                float shambles = ChantInHead.Shambles;
                // Whichever is slower wins: the road's weariness or the chant's shambles. The
                // chant can slow him to 3.2 even early on the road.
                PlayerController.StepIntervalScale = Mathf.Max(PlayerController.StepIntervalScale, Mathf.Lerp(2f, 3.2f, shambles));
                if (!_arrived)
                {
                    PlayerAvatar.Weariness = Mathf.Max(weary * 0.85f, shambles);
                }
            }
            bool filmPlaying = FlashbackFilm.Playing;
            // Birds are full until 55% progress and silent from 90%. While the film plays they
            // drop to 40%. For example, `_p` 0.725 gives level 0.5 and a baseline of 0.25.
            float birdLevel = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.9f, _p))) * (filmPlaying ? 0.4f : 1f);
            foreach (BoundAudioSource bird in _birds)
            {
                if (bird != null)
                {
                    bird.SetBaseline(0.5f * birdLevel);
                }
            }
            // Starts once, after 60% progress, and never while the film plays. StartInsects sets
            // `_insectsOn` itself, even when no clips load.
            if (!_insectsOn && _p > 0.6f && !filmPlaying)
            {
                StartInsects();
            }
            if (_insectsOn)
            {
                // The target climbs from 0 at 60% to 1 at 95% progress. The gain moves by at most
                // 1/15 per second, so a full swing takes 15 s.
                _insectGain = Mathf.MoveTowards(_insectGain, Mathf.InverseLerp(0.6f, 0.95f, _p), Time.deltaTime / 15f);
                foreach (BoundAudioSource insect in _insects)
                {
                    if (insect != null)
                    {
                        insect.SetBaseline(0.18f * _insectGain);
                    }
                }
            }
            if (_filmStarted && !_saidFilmEnd && _film != null && _film.Done && !_arrived)
            {
                _saidFilmEnd = true;
                Speech.Say(_way == Way.Mountain
                    ? "The vision fades. You are jolted back to the path you were walking on."
                    : "The vision fades. You are jolted back to the road you were walking on.");
            }
            // A single pass overhead late in the walk, held back while the flashback plays.
            if (!_chariotDone && _p > 0.8f && !filmPlaying)
            {
                _chariotDone = true;
                StartCoroutine(Chariot());
            }
            // The riders exist only on the road. Like the howls, they wait until the vision has
            // started and then paused or ended.
            if (!_ridersOn && _way == Way.Road && _filmStarted && !filmPlaying)
            {
                _ridersOn = true;
                StartCoroutine(RebelRiders());
            }
            if (!_howlsOn && _filmStarted && !filmPlaying)
            {
                _howlsOn = true;
                StartCoroutine(DistantHowls());
            }
            // Until the film is done, the rest of Update is skipped. Arrival cannot trigger, and
            // he is held 1.5 m short of the gate line.
            if (!filmDone)
            {
                // the gate stays shut until the vision is over
                float stop = _way == Way.Mountain ? BACK_Z - 1.5f : ROAD - 1.5f;
                if (pos.z > stop)
                {
                    // He is held back only within 10 m of the gate's centre line. Elsewhere along
                    // the wall nothing stops him here.
                    bool atGate = _way == Way.Mountain ? Mathf.Abs(pos.x - MX) < 10f : Mathf.Abs(pos.x) < 10f;
                    if (atGate)
                    {
                        CharacterController cc = _player.GetComponent<CharacterController>();
                        // The CharacterController is turned off around the direct move, so the new
                        // position is not undone by the controller.
                        if (cc != null) cc.enabled = false;
                        _player.position = new Vector3(pos.x, pos.y, stop);
                        if (cc != null) cc.enabled = true;
                    }
                }
                return;
            }
            // 1.5 m short of the gate line and within 10 m of its centre. Arrive sets `_arrived`
            // before its first wait, so this cannot start twice.
            if (!_arrived && _way == Way.Road && pos.z >= ROAD - 1.5f && Mathf.Abs(pos.x) < 10f)
            {
                StartCoroutine(Arrive(false));
            }
            if (!_arrived && _way == Way.Mountain && pos.z >= BACK_Z - 1.5f && Mathf.Abs(pos.x - MX) < 10f)
            {
                StartCoroutine(Arrive(true));
            }
        }

        private void ForkUpdate()
        {
            Vector3 pos = _player.position;
            // Flat offset from the fork point. Its x sign tells left from right, and its z tells
            // whether he has moved forward.
            Vector3 rel = pos - FORK;
            rel.y = 0f;
            if (_way == Way.Fork)
            {
                // He has chosen once he is 3.2 m out, not behind the fork, and more than 1 m to
                // one side. Negative x (left) is the road.
                if (rel.magnitude > 3.2f && rel.z > -1.5f && Mathf.Abs(rel.x) > 1f)
                {
                    _way = rel.x < 0f ? Way.Road : Way.Mountain;
                    _turnedNorth = false;
                    Footsteps.DefaultSurfaceOverride = _way == Way.Road ? SurfaceType.Dirt : SurfaceType.DeadBrush;
                    // The road leaves at 45° to the left and the mountain path at 45° to the
                    // right, so he is turned to face along the lane he chose.
                    StartCoroutine(Face(_way == Way.Road ? -45f : 45f));
                    Speech.SayUrgent(_way == Way.Road ? "The country road." : "The mountain path.");
                    Debug.Log($"[APPROACH] took the {_way}");
                }
                else
                {
                    ForkHint(rel);
                }
            }
            else if (!_turnedNorth && rel.magnitude < 2.2f)
            {
                _way = Way.Fork;
                Footsteps.DefaultSurfaceOverride = SurfaceType.Dirt;
                Debug.Log("[APPROACH] back at the fork");
            }
            else if (!_turnedNorth)
            {
                // where the way bends north
                Vector3 corner = _way == Way.Road ? Vector3.zero : new Vector3(MX, 0f, 0f);
                Vector3 toCorner = corner - pos;
                toCorner.y = 0f;
                // He is counted as turned north when within 3.2 m of the bend or once he is less
                // than 1 m south of it. Both bends are at z 0, so reaching z -1 is enough.
                if (toCorner.magnitude < 3.2f || pos.z > corner.z - 1f)
                {
                    _turnedNorth = true;
                    StartCoroutine(Face(0f));
                    Speech.SayUrgent(_way == Way.Road
                        ? "The road turns north, towards the castle."
                        : "The path turns north, and begins to climb.");
                    Debug.Log($"[APPROACH] the {_way} turns north");
                    // The flashback distance starts again from the bend. Lane walking does not
                    // count toward the 2.5 m.
                    _walkFrom = _player.position;
                    _walked = 0f;
                }
            }
            float dist = rel.magnitude;
            // Before the bend, the music is full within 20 m of the fork and falls to 0.4 at LANE
            // (about 53 m). After the bend it fades from its last level to 0 at 1/6 per second, so
            // from 0.4 that takes 2.4 s.
            float keep = _turnedNorth
                ? Mathf.MoveTowards(_forkKeep, 0f, Time.deltaTime / 6f)
                : 1f - Mathf.InverseLerp(20f, LANE, dist) * 0.6f;
            _forkKeep = keep;
            if (_forkRoad != null)
            {
                // The road piece plays at up to 0.55. Once the mountain is chosen it is cut to 40%
                // of that, and the mountain piece likewise below.
                _forkRoad.SetBaseline(0.55f * keep * (_way == Way.Mountain ? 0.4f : 1f));
            }
            if (_forkMountain != null)
            {
                _forkMountain.SetBaseline(0.275f * keep * (_way == Way.Road ? 0.4f : 1f));
            }
            // Once faded out past the bend, both pieces are destroyed and `_fork` is cleared, so
            // Update stops calling ForkUpdate.
            if (_turnedNorth && keep <= 0f)
            {
                if (_forkRoad != null) Destroy(_forkRoad.gameObject);
                if (_forkMountain != null) Destroy(_forkMountain.gameObject);
                _fork = false;
            }
        }

        /// <summary>Pushing forward into the hedge between the two ways: say where they go.</summary>
        private void ForkHint(Vector3 rel)
        {
            // All of these must hold at once: Up held, almost no movement since last frame, and at
            // least 1.5 m ahead of the fork point, which puts him against the hedge between the
            // ways.
            bool pushing = Input.GetKey(KeyCode.UpArrow);
            bool still = (_player.position - _forkLast).sqrMagnitude < 0.01f;
            _forkLast = _player.position;
            if (!pushing || !still || rel.z < 1.5f)
            {
                _forkStillSince = -1f;
                return;
            }
            // The first still frame only starts the clock, and the hint needs 0.8 s of steady
            // pushing.
            if (_forkStillSince < 0f)
            {
                _forkStillSince = Time.time;
                return;
            }
            // Hints are at least 10 s apart, however often he pushes.
            if (Time.time - _forkStillSince < 0.8f || Time.time - _hintAt < 10f)
            {
                return;
            }
            _hintAt = Time.time;
            Speech.SayUrgent("The hedge between the two ways. Go left for the country road, or right for the mountain path.");
        }

        private IEnumerator Face(float yaw)
        {
            Quaternion target = Quaternion.Euler(0f, yaw, 0f);
            while (_player != null && Quaternion.Angle(_player.rotation, target) > 0.5f)
            {
                // Turns at 110° per second, so the 45° turn at the fork takes about 0.41 s. It
                // then snaps exactly to the target.
                _player.rotation = Quaternion.RotateTowards(_player.rotation, target, 110f * Time.deltaTime);
                yield return null;
            }
            if (_player != null)
            {
                _player.rotation = target;
            }
        }

        private BoundAudioSource ForkPiece(string name, string path, Vector3 at)
        {
            // A missing clip gives null and a warning; callers check for null.
            AudioClip clip = Resources.Load<AudioClip>(path);
            if (clip == null)
            {
                Debug.LogWarning("[APPROACH] no " + path);
                return null;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            // Fully 3D and loud within 5 m. Set on the Music bus, so the two pieces draw him
            // toward each lane by ear.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 5f;
            src.maxDistance = 80f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            BoundAudioSource b = go.AddComponent<BoundAudioSource>();
            b.Bus = "Music";
            b.SetBaseline(0.55f);
            src.Play();
            return b;
        }

        /// <summary>One piece of music along each way from the fork.</summary>
        private void StartForkMusic()
        {
            // Each piece sits 70° off north to its side, 22 m out and 1.5 m up. On the left that
            // is an offset of about (-20.7, 1.5, 7.5) from the fork point.
            float spread = FORK_SPREAD * Mathf.Deg2Rad;
            Vector3 left = new Vector3(-Mathf.Sin(spread), 0f, Mathf.Cos(spread));
            Vector3 right = new Vector3(Mathf.Sin(spread), 0f, Mathf.Cos(spread));
            _forkRoad = ForkPiece("ForkRoadPiece", "Audio/Music/Fork/Fork_Road", FORK + left * FORK_DIST + Vector3.up * 1.5f);
            _forkMountain = ForkPiece("ForkMountainPiece", "Audio/Music/Fork/Fork_Mountain", FORK + right * FORK_DIST + Vector3.up * 1.5f);
            if (_forkMountain != null)
            {
                // The mountain piece starts at half the road piece's 0.55, matching the levels
                // ForkUpdate keeps.
                _forkMountain.SetBaseline(0.275f);
            }
        }

        /// <summary>Logs what is around him when he pushes forward and does not move.</summary>
        private void StuckCheck()
        {
            // `_lastPos` only moves while he is moving or not pushing. Each stuck spell is
            // measured from where the push began.
            if (!Input.GetKey(KeyCode.UpArrow) || (_player.position - _lastPos).sqrMagnitude > 0.01f)
            {
                _stuckSince = -1f;
                _lastPos = _player.position;
                return;
            }
            if (_stuckSince < 0f)
            {
                _stuckSince = Time.time;
                return;
            }
            if (Time.time - _stuckSince < 2f)
            {
                return;
            }
            // The far-future time keeps later frames below the 2 s mark until he moves or lets go,
            // which resets it to -1.
            _stuckSince = Time.time + 1000f;
            // The mask leaves out layer 2, Unity's built-in Ignore Raycast layer. Each collider
            // within 2.5 m of his chest is listed with its parent's name.
            Collider[] near = Physics.OverlapSphere(_player.position + Vector3.up, 2.5f, ~(1 << 2), QueryTriggerInteraction.UseGlobal);
            StringBuilder names = new StringBuilder();
            foreach (Collider c in near)
            {
                names.Append(c.name).Append(c.transform.parent != null ? "<" + c.transform.parent.name : "").Append(' ');
            }
            Debug.Log($"[APPROACH] not moving at {_player.position}, locked={PlayerController.InputLocked}, down={PlayerController.PlayerIsDown}; near: {names}");
        }

        /// <summary>The sun goes down as he walks: light, sky, ambient and fog follow it.</summary>
        private void Atmosphere(float p)
        {
            // The sun falls from 38° above the horizon to 3° below as progress goes from 0 to 1.
            // For example, `_p` 0.5 gives SmoothStep 0.5, so 17.5°.
            Vector3 sunDir = SunDirection(Mathf.Lerp(38f, -3f, Mathf.SmoothStep(0f, 1f, p)));
            if (_sun != null)
            {
                // The light points from the sun toward the scene, so it looks along the reverse of
                // the sun direction.
                _sun.transform.rotation = Quaternion.LookRotation(-sunDir, Vector3.up);
                _sun.color = Ramp(p, new Color(1f, 0.95f, 0.86f), new Color(1f, 0.8f, 0.5f), new Color(1f, 0.5f, 0.24f), new Color(0.85f, 0.3f, 0.2f));
                _sun.intensity = Mathf.Lerp(1.05f, 0.32f, Mathf.SmoothStep(0f, 1f, p));
            }
            Color sky = Ramp(p, new Color(0.56f, 0.62f, 0.7f), new Color(0.76f, 0.64f, 0.47f), new Color(0.88f, 0.46f, 0.25f), new Color(0.58f, 0.22f, 0.2f));
            if (_cam != null)
            {
                // The sky is a flat colour from the same ramp as the fog, so the fog blends into
                // it at the horizon.
                _cam.clearFlags = CameraClearFlags.Color;
                _cam.backgroundColor = sky;
            }
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Ramp(p, new Color(0.4f, 0.39f, 0.37f), new Color(0.36f, 0.31f, 0.25f), new Color(0.28f, 0.18f, 0.14f), new Color(0.19f, 0.12f, 0.12f));
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = sky * 0.92f;
            RenderSettings.fogStartDistance = 70f;
            RenderSettings.fogEndDistance = 520f;
            if (_sunDisc != null && _player != null)
            {
                // The glow is kept 460 m from him along the sun direction, so it stays on the
                // horizon as he walks.
                _sunDisc.position = _player.position + sunDir * 460f;
                // `_sunGlow` is always set by MakeSunDisc together with `_sunDisc`, so the check
                // above covers it.
                ParticleSystem.MainModule glow = _sunGlow.main;
                glow.startColor = Ramp(p, new Color(1f, 0.95f, 0.75f, 0.9f), new Color(1f, 0.82f, 0.45f, 0.9f), new Color(1f, 0.5f, 0.2f, 0.95f), new Color(0.9f, 0.25f, 0.12f, 0.9f));
            }
        }

        private static Vector3 SunDirection(float elevDeg)
        {
            // Bearing 255° gives a flat direction of about (-0.97, 0, -0.26): mostly toward
            // negative x, a little south.
            float bearing = SUN_BEARING * Mathf.Deg2Rad;
            float elev = elevDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(bearing) * Mathf.Cos(elev), Mathf.Sin(elev), Mathf.Cos(bearing) * Mathf.Cos(elev));
        }

        private static Color Ramp(float p, Color a, Color b, Color c, Color d)
        {
            // Three stretches, from a to b up to 45%, then b to c up to 80%, then c to d at the
            // end. For example, p 0.6 sits 0.43 of the way from b to c.
            if (p < 0.45f)
            {
                return Color.Lerp(a, b, p / 0.45f);
            }
            if (p < 0.8f)
            {
                return Color.Lerp(b, c, (p - 0.45f) / 0.35f);
            }
            return Color.Lerp(c, d, (p - 0.8f) / 0.2f);
        }

        /// <summary>A glow in the sky where the sun is.</summary>
        private void MakeSunDisc()
        {
            GameObject go = new GameObject("SunDisc");
            _sunDisc = go.transform;
            _sunGlow = go.AddComponent<ParticleSystem>();
            // Stopped before setting up, since several main-module settings cannot be changed
            // while the system is playing.
            _sunGlow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Resources.Load<Material>("Visual/VillageHaze");
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            ParticleSystem.MainModule main = _sunGlow.main;
            // Local space keeps the glow particles with the disc as Atmosphere moves it each
            // frame.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(38f, 46f);
            main.maxParticles = 6;
            ParticleSystem.EmissionModule emission = _sunGlow.emission;
            emission.rateOverTime = 1.5f;
            ParticleSystem.ShapeModule shape = _sunGlow.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;
            _sunGlow.Play();
        }

        private static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 scale, Color colour, bool solid, float yaw = 0f)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = scale;
            // Reading `.material` gives each box its own material instance, so colours never leak
            // between boxes.
            go.GetComponent<MeshRenderer>().material.color = colour;
            if (!solid)
            {
                // Solid boxes keep the cube's collider; decoration loses it so it never blocks
                // him.
                Object.Destroy(go.GetComponent<Collider>());
            }
            return go;
        }

        /// <summary>The fields, the road on them, and a hedge behind him when there is no fork.</summary>
        private static void BuildGround(Transform root, bool fork)
        {
            // The fields span 700 m across and 790 m north to south, from z -250 to 540, and cover
            // the fork and the mountain path as well.
            GroundLook.Keep(Box(root, "Fields", new Vector3(0f, -0.5f, 145f), new Vector3(700f, 1f, 790f), Field, true, 0f),
                GroundLook.Kind.Earth, 2.3f, 4.5f);
            // The road strip runs from z -2 to 296, up to the wall. It is non-solid, laid just
            // above the fields.
            GroundLook.Keep(Box(root, "Road", new Vector3(0f, 0.005f, 147f), new Vector3(5.2f, 0.02f, 298f), Dirt, false, 0f),
                GroundLook.Kind.Mud, 2.3f, 0f);
            if (!fork)
            {
                // Without a fork, the road's south end is closed behind his start point.
                Box(root, "BackHedge", new Vector3(0f, 0.75f, -2f), new Vector3(7.8f, 1.5f, 0.9f),
                    new Color(0.24f, 0.17f, 0.1f), true, 0f);
            }
        }

        /// <summary>The old hedges along both sides of the long road.</summary>
        private static void BuildHedges(Transform root)
        {
            // Both sides run from z -1 to 289, along x -3.4 and 3.4.
            HedgeRun(root, Vector3.zero, 0f, -1f, 289f, -1, false, null);
            HedgeRun(root, Vector3.zero, 0f, -1f, 289f, 1, false, null);
        }

        /// <summary>
        /// One run of hedge beside a way, along the way's own direction
        /// (<paramref name="yaw"/>, degrees off north). Old hedges get dead
        /// sticks poking out of them; fresh ones are taller and greener.
        /// <paramref name="height"/>, when given, raises each post to the
        /// ground at its own spot. An invisible solid line keeps him on the way.
        /// </summary>
        private static void HedgeRun(Transform root, Vector3 origin, float yaw,
                                     float s0, float s1, int side, bool fresh,
                                     System.Func<float, float> height)
        {
            Vector3 hs = Models.Size("Nature/SM_Wafu_Mod_Hedge_01");
            // Posts are spaced one model's width apart, or 2 m if the model has no usable size.
            float gap = hs.x > 0.1f ? hs.x : 2f;
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 At(float x, float s)
            {
                Vector3 p = origin + rot * new Vector3(x, 0f, s);
                // With a height function the posts follow the ground, given world z after
                // rotation. Otherwise they sit at 0.
                p.y = height != null ? height(p.z) : 0f;
                return p;
            }
            List<Models.Placement> placements = new List<Models.Placement>();
            // Stops a metre short of s1, so neighbouring runs do not overlap at their ends.
            for (float s = s0; s < s1 - 1f; )
            {
                float sy = fresh ? Random.Range(1.15f, 1.45f) : Random.Range(0.7f, 1.6f);
                float x0 = side * (HEDGE_X + Random.Range(-0.15f, 0.25f));
                float wob = fresh ? 3f : 7f;
                placements.Add(new Models.Placement(
                    At(x0 - gap * 0.5f, s) + Vector3.down * (height != null ? 0.3f : 0.15f),
                    yaw + (side < 0 ? 90f : -90f) + Random.Range(-wob, wob),
                    new Vector3(Random.Range(1f, 1.15f), sy,
                        fresh ? Random.Range(1.15f, 1.35f) : Random.Range(0.9f, 1.35f))));
                s += gap;
            }
            // If nothing could be batched, a single plain box stands in along the whole run, so
            // the hedge still has a shape.
            if (Models.BatchChunked("Nature/SM_Wafu_Mod_Hedge_01", root,
                    placements, 60f, fresh ? HedgeFresh : HedgeTint).Count == 0)
            {
                Vector3 mid = At(side * HEDGE_X, (s0 + s1) * 0.5f);
                Box(root, "Hedge", mid + Vector3.up * 0.7f,
                    new Vector3(0.9f, 1.4f, s1 - s0),
                    fresh ? new Color(0.20f, 0.32f, 0.14f) : new Color(0.32f, 0.22f, 0.12f), false, yaw);
            }
            if (!fresh)
            {
                Transform sticks = new GameObject("HedgeSticks").transform;
                sticks.SetParent(root, false);
                // Sticks every 1.2 to 3.2 m, tilted up to 35° each way, standing out of the hedge
                // top.
                for (float s = s0 + 1f; s < s1 - 1f; s += Random.Range(1.2f, 3.2f))
                {
                    float h = Random.Range(0.6f, 1.6f);
                    GameObject bit = Box(sticks, "Stick", At(side * (HEDGE_X + Random.Range(-0.3f, 0.3f)), s)
                        + Vector3.up * Random.Range(1.3f, 1.9f),
                        new Vector3(0.05f, h, 0.05f), new Color(0.18f, 0.13f, 0.09f), false);
                    bit.transform.localRotation = Quaternion.Euler(Random.Range(-35f, 35f), Random.Range(0f, 180f), Random.Range(-35f, 35f));
                }
            }
            Vector3 a = At(side * HEDGE_X, s0), b = At(side * HEDGE_X, s1);
            // The invisible wall spans from a metre below the lower end to two above the higher
            // one, and stays upright. For the mountain run (z -1 to 489, heights 0 and 24) it is
            // 27 m tall.
            float lo = Mathf.Min(a.y, b.y) - 1f, hi = Mathf.Max(a.y, b.y) + 2f;
            Vector3 mid2 = (a + b) * 0.5f; mid2.y = (lo + hi) * 0.5f;
            GameObject line = Box(root, "HedgeLine", mid2, new Vector3(0.8f, hi - lo, s1 - s0), Color.black, true, yaw);
            line.GetComponent<MeshRenderer>().enabled = false;
        }

        /// <summary>One solid leg between two places on the ground.</summary>
        private static void SolidLine(Transform root, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a; d.y = 0f;
            // The blocking box is 0.4 m longer at each end than the leg and is turned to lie along
            // it, so the joints close.
            GameObject line = Box(root, "HedgeLine", (a + b) * 0.5f + Vector3.up * 0.9f,
                new Vector3(0.8f, 1.8f, d.magnitude + 0.8f), Color.black, true,
                Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            line.GetComponent<MeshRenderer>().enabled = false;
        }

        /// <summary>
        /// The fork itself: the old country road to the left with dead hedges,
        /// the mountain path to the right with fresh ones, and solid walls
        /// behind and between them.
        /// </summary>
        private static void BuildFork(Transform root)
        {
            Transform fk = new GameObject("Fork").transform;
            fk.SetParent(root, false);
            // The outer hedges run the full lane from the fork. The hedges between the ways start
            // 3.6 m out and stop 3.4 m short, so the mouth and the bends stay open.
            HedgeRun(fk, FORK, -45f, 0f, LANE, -1, false, null);
            HedgeRun(fk, FORK, -45f, 3.6f, LANE - HEDGE_X, 1, false, null);
            HedgeRun(fk, FORK, 45f, 3.6f, LANE - HEDGE_X, -1, true, null);
            HedgeRun(fk, FORK, 45f, 0f, LANE, 1, true, null);
            Box(fk, "ForkBack", FORK + new Vector3(0f, 0.75f, -2.6f), new Vector3(6f, 1.5f, 0.9f),
                new Color(0.24f, 0.20f, 0.12f), true);
            // where each way bends north, closed off on the outside
            Vector3 mtn = new Vector3(MX, 0f, 0f); // the mountain path's foot
            // Short invisible legs at each bend close the gaps where the diagonal hedges meet the
            // straight northward ones. The mountain pair mirrors the road pair.
            SolidLine(fk, new Vector3(-2.4f, 0f, -2.4f), new Vector3(-HEDGE_X, 0f, -1f));
            SolidLine(fk, new Vector3(4.8f, 0f, 0f), new Vector3(HEDGE_X, 0f, -1f));
            SolidLine(fk, mtn + new Vector3(2.4f, 0f, -2.4f), mtn + new Vector3(HEDGE_X, 0f, -1f));
            SolidLine(fk, mtn + new Vector3(-4.8f, 0f, 0f), mtn + new Vector3(-HEDGE_X, 0f, -1f));
            // the two ways themselves: the road leaves at 45 to the left, the path at 45 to the right
            Quaternion roadRot = Quaternion.Euler(0f, -45f, 0f), pathRot = Quaternion.Euler(0f, 45f, 0f);
            // Each lane is a strip rotated onto its diagonal and centred halfway along it. It is 3
            // m longer than LANE, so it overlaps the mouth and the bend.
            Box(fk, "ForkRoad", FORK + roadRot * new Vector3(0f, 0.006f, LANE * 0.5f), new Vector3(5.2f, 0.02f, LANE + 3f), Dirt, false, -45f);
            Box(fk, "ForkPath", FORK + pathRot * new Vector3(0f, 0.006f, LANE * 0.5f), new Vector3(5.2f, 0.02f, LANE + 3f), PathFresh, false, 45f);
            Box(fk, "ForkMouth", FORK + new Vector3(0f, 0.006f, 0.5f), new Vector3(5f, 0.02f, 5f), Dirt, false, 0f);
        }

        /// <summary>
        /// The mountain path: a long grassy slope with fresh hedges, wild
        /// flowers, trees and mossy rocks, up to a level top and the castle's
        /// back gate in a stone wall.
        /// </summary>
        private void BuildMountain(Transform root)
        {
            Transform m = new GameObject("MountainPath").transform;
            m.SetParent(root, false);
            // The climb is 440 m long and rises 24 m. The slope box is tilted by its pitch and
            // sized to the true slant of about 440.65 m.
            float len = CLIMB_TO - CLIMB_FROM;
            float pitch = Mathf.Atan2(CLIMB_H, len) * Mathf.Rad2Deg;       // ~3.1 degrees
            float slopeLen = Mathf.Sqrt(len * len + CLIMB_H * CLIMB_H);    // the slope's length
            // The box's centre sits 1 m below half the rise, so its top face is at 12 m at z 250,
            // matching HeightAt there.
            GameObject hill = Box(m, "Hillside", new Vector3(MX, CLIMB_H * 0.5f - 1f, CLIMB_FROM + len * 0.5f),
                new Vector3(50f, 2f, slopeLen + 1f), Grass, true, 0f);
            // A negative x rotation raises the box's north end, so the slope climbs toward the
            // back gate.
            hill.transform.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
            // the top, level, behind the gate
            Box(m, "HillTop", new Vector3(MX, CLIMB_H - 1f, BACK_Z), new Vector3(50f, 2f, 41f),
                Grass, true, 0f);
            BuildHillBanks(m, 50f);
            // The path strip is tilted the same way as the hillside and centred just above it, so
            // it lies on the slope.
            GameObject bed = Box(m, "Path", new Vector3(MX, CLIMB_H * 0.5f + 0.012f, CLIMB_FROM + len * 0.5f),
                new Vector3(5.2f, 0.02f, slopeLen + 1f), PathFresh, false, 0f);
            bed.transform.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
            Box(m, "PathFoot", new Vector3(MX, 0.006f, CLIMB_FROM - 16f), new Vector3(5.2f, 0.02f, 32f), PathFresh, false, 0f);
            Box(m, "PathTop", new Vector3(MX, CLIMB_H + 0.012f, BACK_Z - 10f), new Vector3(5.2f, 0.02f, 21f), PathFresh, false, 0f);
            // a far green mound, only a landmark
            GameObject far = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            far.name = "Mountain";
            far.transform.SetParent(m, false);
            far.transform.localPosition = new Vector3(MX + 115f, CLIMB_H - 44f, BACK_Z - 110f);
            far.transform.localScale = new Vector3(200f, 120f, 280f);
            far.GetComponent<MeshRenderer>().material.color = new Color(0.27f, 0.31f, 0.22f);
            Object.Destroy(far.GetComponent<Collider>());
            // Runs to z 489, up the slope and along the top, with posts raised by HeightAt.
            HedgeRun(m, new Vector3(MX, 0f, 0f), 0f, -1f, CLIMB_TO + 19f, -1, true, HeightAt);
            HedgeRun(m, new Vector3(MX, 0f, 0f), 0f, -1f, CLIMB_TO + 19f, 1, true, HeightAt);

            // grass, then the wild flowers, both sides of the path
            List<Models.Placement> grass = new List<Models.Placement>();
            // A clump on each side every 1.5 to 3 m, set between the path's edge (2.6 m) and 3.1 m
            // out.
            for (float z = 0f; z < BACK_Z - 2f; z += Random.Range(1.5f, 3f))
                for (int side = -1; side <= 1; side += 2)
                    grass.Add(new Models.Placement(new Vector3(MX + side * Random.Range(ROAD_HALF, 3.1f), HeightAt(z), z),
                        Random.Range(0f, 360f), Vector3.one * Random.Range(0.8f, 1.3f)));
            Models.BatchChunked("Nature/SM_Wafu_GrassClump_01", m, grass, 60f, null);
            Transform flowers = new GameObject("WildFlowers").transform;
            flowers.SetParent(m, false);
            Color[] cols = { new Color(0.95f, 0.85f, 0.25f), new Color(0.95f, 0.95f, 0.92f),
                new Color(0.62f, 0.42f, 0.8f), new Color(0.9f, 0.35f, 0.3f) };
            // 320 small flower boxes, coloured in turn from the four colours, lifted slightly
            // above the slope.
            for (int i = 0; i < 320; i++)
            {
                float z = Random.Range(0f, BACK_Z - 2f);
                float side = Random.value < 0.5f ? -1f : 1f;
                float x = MX + side * Random.Range(ROAD_HALF - 0.2f, 3f);
                float up = Random.Range(0.08f, 0.14f);
                Box(flowers, "Flower", new Vector3(x, HeightAt(z) + Random.Range(0.12f, 0.30f), z),
                    new Vector3(up, up * 0.6f, up), cols[i % cols.Length], false, Random.Range(0f, 90f));
            }

            // the hillside's trees
            Dictionary<string, List<Models.Placement>> trees = new Dictionary<string, List<Models.Placement>>
            {
                { "Nature/SM_Wafu_WeepingWillow_01", new List<Models.Placement>() },
                { "Nature/SM_Wafu_Cedar_01", new List<Models.Placement>() },
            };
            foreach (KeyValuePair<string, List<Models.Placement>> kv in trees)
            {
                Vector3 sz = Models.Size(kv.Key);
                // One scale per species brings the model to a 7 to 10 m height. Each tree then
                // varies it by up to 15%.
                float up = sz.y > 0.1f ? Random.Range(7f, 10f) / sz.y : 1f;
                for (float z = 6f; z < BACK_Z - 8f; z += Random.Range(16f, 30f))
                    for (int side = -1; side <= 1; side += 2)
                    {
                        if (Random.value < 0.7f)
                        {
                            float x = MX + side * Random.Range(7.4f, 22f);
                            // Trees stand 7.4 to 22 m off the path, so GroundY puts them on the
                            // slope's height.
                            kv.Value.Add(new Models.Placement(new Vector3(x, GroundY(x, z), z + Random.Range(-5f, 5f)),
                                Random.Range(0f, 360f), Vector3.one * up * Random.Range(0.85f, 1.15f)));
                        }
                    }
                Models.BatchChunked(kv.Key, m, kv.Value, 60f, null);
            }

            // stones down the slope among the grass
            List<Models.Placement> moss = new List<Models.Placement>();
            for (int i = 0; i < 18; i++)
            {
                float z = Random.Range(10f, BACK_Z - 10f);
                float side = Random.value < 0.5f ? -1f : 1f;
                float x = MX + side * Random.Range(5.4f, 23f);
                moss.Add(new Models.Placement(new Vector3(x, GroundY(x, z), z),
                    Random.Range(0f, 360f), Vector3.one * Random.Range(0.8f, 1.6f)));
            }
            Models.BatchChunked("Nature/SM_Wafu_MossRock_M_01", m, moss, 60f, null);

            // the back gate: the castle's stone wall and torches, the gateway left clear
            Vector3 wsz = Models.Size("ModularStoneWall");
            float wu = wsz.x > 0.1f ? wsz.x : 4f, hu = wsz.y > 0.1f ? wsz.y : 4f;
            List<Models.Placement> walls = new List<Models.Placement>();
            // With a 4 m piece, centres run from -22 to 22. The two at ±2 are left out, which
            // opens the gateway.
            for (float x = -24f; x < 24f; x += wu)
            {
                float cx = x + wu * 0.5f;
                if (Mathf.Abs(cx) >= 2f + wu * 0.5f)
                {
                    // The stretches nearest the gate are two courses high. Further out, about 30%
                    // are one course.
                    int layers = Mathf.Abs(cx) < 10f ? 2 : (Random.value < 0.3f ? 1 : 2);
                    for (int k = 0; k < layers; k++)
                        walls.Add(new Models.Placement(new Vector3(MX + cx, CLIMB_H + k * hu, BACK_Z), 0f, Vector3.one));
                }
            }
            for (int side = -1; side <= 1; side += 2)     // the jambs, squared
            {
                float cx = MX + side * 6f;
                for (int k = 0; k < 3; k++)
                    for (int d = 0; d < 4; d++)
                    {
                        float yaw = d * 90f;
                        // Each jamb is a square of four pieces turned 0°, 90°, 180° and 270°. Each
                        // piece is set half a piece out from the jamb's centre, which lies half a
                        // piece beyond the wall line.
                        Vector3 into = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, -wu * 0.5f);
                        walls.Add(new Models.Placement(new Vector3(cx, CLIMB_H + k * hu, BACK_Z + wu * 0.5f) + into, yaw, Vector3.one));
                    }
            }
            Models.BatchChunked("ModularStoneWall", m, walls, 30f, StoneTint);
            // A dark solid panel 5 m inside the gateway stops the eye and the body from going
            // through.
            Box(m, "BackGateDark", new Vector3(MX, CLIMB_H + hu, BACK_Z + 5f), new Vector3(4f, hu * 2f, 0.4f),
                new Color(0.03f, 0.02f, 0.02f), true);
            // The back doors are 4 m across (2 m each side) and 1.4 courses high, standing on the
            // slope's top.
            _back = BuildDoors(m, new Vector3(MX, CLIMB_H, BACK_Z), 2f, hu * 1.4f);
            for (int side = -1; side <= 1; side += 2)
                Models.Spawn("Torch_wall", m, new Vector3(MX + side * 2.4f, CLIMB_H + 2.2f, BACK_Z - 0.6f), 180f, 1.2f, StoneTint, new string[] { "Fire", "Flame" });
        }

        /// <summary>
        /// Trees on both banks of the long road: a few dying maples, the rest
        /// small dead trees. Kept clear of the gate.
        /// </summary>
        static void BuildRoadsideTrees(Transform root)
        {
            Transform trees = new GameObject("RoadsideTrees").transform;
            trees.SetParent(root, false);
            List<Models.Placement> green = new List<Models.Placement>();
            Vector3 msz = Models.Size("Nature/SM_Wafu_Maple_01");
            int made = 0;
            for (int side = -1; side <= 1; side += 2)
                for (float z = 2f; z < ROAD - 25f; z += Random.Range(5f, 9f))
                {
                    float x = side * (HEDGE_X + Random.Range(1.6f, 4.5f));
                    float zz = z + Random.Range(-1.5f, 1.5f);
                    // Maples are used only when their model has a size. Otherwise every slot gets
                    // a dead tree.
                    if (msz.y > 0.1f && Random.value < 0.3f)
                        green.Add(new Models.Placement(new Vector3(x, -0.1f, zz),
                            Random.Range(0f, 360f), Vector3.one * Random.Range(7f, 10f) / msz.y));
                    else
                    {
                        EvilForestController.DeadTree(trees, new Vector3(x, 0f, zz), false);
                        made++;
                    }
                }
            Models.BatchChunked("Nature/SM_Wafu_Maple_01", trees, green, 60f, MapleDying);
            Debug.Log($"[APPROACH] roadside trees: {made} dead, {green.Count} dying maples");
        }

        /// <summary>
        /// The hill under the slope: a body of earth under each 8 m span of
        /// the climb, grass banks pitched at 32 degrees down its two sides,
        /// and one bank down its back beyond the top.
        /// </summary>
        static void BuildHillBanks(Transform m, float wide)
        {
            Transform banks = new GameObject("HillBanks").transform;
            banks.SetParent(m, false);
            // Darker grass for the earth body, with alpha put back to 1, since scaling the colour
            // also scales its alpha.
            Color dirt = Grass * 0.8f; dirt.a = 1f;
            float topZ = BACK_Z + 20f;   // the hill's back end
            float bankAngle = 32f * Mathf.Deg2Rad;
            for (float s = CLIMB_FROM; s < topZ; s += 8f)
            {
                // Each span ends at its own end or at the hill's back, whichever comes first.
                float e = Mathf.Min(s + 8f, topZ);
                float mid = (s + e) * 0.5f;
                // Uses the lower end of each span, so the body stays under the slope. Spans under
                // 0.3 m high are skipped: z 30 and z 38 give none, and z 46 gives about 0.47 m.
                float h = HeightAt(s) - 0.4f;
                if (h < 0.3f)
                {
                    continue;
                }
                Box(banks, "HillBody", new Vector3(MX, h * 0.5f, mid), new Vector3(wide - 0.2f, h, e - s + 0.1f), dirt, false, 0f);
                // The bank's horizontal run at 32°. For example, a 10 m body gives a run of about
                // 16 m and a slant of about 18.9 m.
                float run = h / Mathf.Tan(bankAngle);
                float slant = Mathf.Sqrt(run * run + h * h);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each bank is centred half its run beyond the body's side and tipped by 32°
                    // outward and down.
                    GameObject bank = Box(banks, "HillBank",
                        new Vector3(MX + side * (wide * 0.5f + run * 0.5f - 0.3f), h * 0.5f - 0.3f, mid),
                        new Vector3(slant + 0.6f, 0.6f, e - s + 0.1f), Grass, false, 0f);
                    bank.transform.localRotation = Quaternion.Euler(0f, 0f, side * -32f);
                }
            }
            // The back bank falls 24 m at 32° beyond z 510. That is about 38.4 m of run and 45.3 m
            // of slant.
            GameObject back = Box(banks, "HillBack",
                new Vector3(MX, CLIMB_H * 0.5f - 0.3f, topZ + CLIMB_H / Mathf.Tan(bankAngle) * 0.5f),
                new Vector3(wide, 0.6f, CLIMB_H / Mathf.Sin(bankAngle) + 0.6f), Grass, false, 0f);
            back.transform.localRotation = Quaternion.Euler(32f, 0f, 0f);
        }

        /// <summary>Twigs across the road and dead branches at its edges.</summary>
        static void BuildTwigs(Transform root)
        {
            Transform twigs = new GameObject("Twigs").transform;
            twigs.SetParent(root, false);
            for (int i = 0; i < 260; i++)
            {
                // Twigs lie across the whole road and a little past its edges, from z 2 to 287.
                // None has a collider.
                float z = Random.Range(2f, 287f);
                float x = Random.Range(-3.2f, 3.2f);
                float len = Random.Range(0.25f, 0.9f);
                float thick = Random.Range(0.025f, 0.06f);
                Box(twigs, "Twig", new Vector3(x, thick * 0.5f + 0.01f, z), new Vector3(len, thick, thick), Twig, false, Random.Range(0f, 180f));
            }
            for (int i = 0; i < 26; i++)
            {
                float z = Random.Range(10f, 280f);
                float side = Random.value < 0.5f ? -1f : 1f;
                float len = Random.Range(1.2f, 2.6f);
                // Branches lie along the road's edges, 2.3 to 2.8 m out.
                Box(twigs, "DeadBranch", new Vector3(side * Random.Range(2.3f, 2.8f), 0.08f, z), new Vector3(len, 0.12f, 0.12f),
                    Twig * 0.85f, false, Random.Range(0f, 180f));
            }
        }

        /// <summary>Dead trees out in the fields on both sides.</summary>
        static void BuildCountry(Transform root)
        {
            BuildRoadsideTrees(root);
            Transform dead = new GameObject("DeadTrees").transform;
            dead.SetParent(root, false);
            for (float z = 8f; z < 330f; z += Random.Range(14f, 30f))
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each slot has a 75% chance of a tree, 7.4 to 40 m out, reaching north past
                    // the castle to z 330.
                    if (Random.value < 0.75f) EvilForestController.DeadTree(dead, new Vector3(side * Random.Range(7.4f, 40f), 0f, z + Random.Range(-6f, 6f)), false);
                }
        }

        private void BuildCastle(Transform root)
        {
            Transform castle = new GameObject("RavagedCastle").transform;
            castle.SetParent(root, false);
            // the curtain wall: full height near the gateway, ruined further out,
            // with fallen rocks in front of its broken stretches; the gateway left clear
            Vector3 wsz = Models.Size("ModularStoneWall");
            float wu = wsz.x > 0.1f ? wsz.x : 4f, hu = wsz.y > 0.1f ? wsz.y : 4f;   // one piece's length and height
            List<Models.Placement> ranks = new List<Models.Placement>();
            // With a 4 m piece, centres run from -58 to 58. Only the two at ±2 are left out for
            // the gateway, which is kept within 5 m of the centre.
            for (float x = -60f; x < 60f; x += wu)
            {
                float cx = x + wu * 0.5f;
                if (Mathf.Abs(cx) >= 3f + wu * 0.5f)
                {
                    // Within 12 m of the gate the wall is three courses high. Further out, 25% of
                    // stretches are one course, and the rest are two or three, since the upper
                    // bound of the integer Range is excluded.
                    int layers = Mathf.Abs(cx) < 12f ? 3 : (Random.value < 0.25f ? 1 : Random.Range(2, 4));
                    for (int k = 0; k < layers; k++)
                        ranks.Add(new Models.Placement(new Vector3(cx, k * hu, WALL_Z), 0f, Vector3.one));
                    // Fallen rocks lie only before the lower stretches, 70% of the time, and 1.5
                    // to 3.5 m in front of the wall.
                    if (layers < 3 && Random.value < 0.7f)
                        Models.Spawn("WallRocks", castle,
                            new Vector3(cx + Random.Range(-1.5f, 1.5f), 0f, WALL_Z - Random.Range(1.5f, 3.5f)),
                            Random.Range(0f, 360f), Random.Range(0.8f, 1.5f), StoneTint, null);
                }
            }
            // the gateway: two thick jambs squared beside a clear road
            for (int side = -1; side <= 1; side += 2)
            {
                // The left jamb is five courses high and the right three.
                int layers = side < 0 ? 5 : 3;
                float cx = side * 7f;
                for (int k = 0; k < layers; k++)
                    for (int d = 0; d < 4; d++)
                    {
                        float yaw = d * 90f;
                        Vector3 into = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, -wu * 0.5f);
                        ranks.Add(new Models.Placement(new Vector3(cx, k * hu, WALL_Z + wu * 0.5f) + into, yaw, Vector3.one));
                    }
            }
            Models.BatchChunked("ModularStoneWall", castle, ranks, 30f, StoneTint);
            // The dark panel is solid, 6 m inside the gateway, so nothing is seen or walked
            // through beyond the doors.
            Box(castle, "GateDark", new Vector3(0f, hu * 1.2f, WALL_Z + 6f), new Vector3(6f, hu * 2.4f, 0.4f),
                new Color(0.03f, 0.02f, 0.02f), true);
            // The front doors are 6 m across (3 m each side) and 1.6 courses high.
            _front = BuildDoors(castle, new Vector3(0f, 0f, WALL_Z), 3f, hu * 1.6f);
            Box(castle, "WallLine", new Vector3(0f, 2f, WALL_Z), new Vector3(120f, 4f, 1f), Color.black, false).GetComponent<MeshRenderer>().enabled = false;
            // the gatehouse torches
            for (int side = -1; side <= 1; side += 2)
                Models.Spawn("Torch_wall", castle, new Vector3(side * HEDGE_X, 2.2f, WALL_Z - 0.6f), 180f, 1.2f, StoneTint, new string[] { "Fire", "Flame" });
            // the keep: its main block, a tower and its broken top
            Box(castle, "Keep", new Vector3(-6f, 11f, ROAD + 36f), new Vector3(22f, 22f, 18f), new Color(0.14f, 0.13f, 0.14f), false);
            Box(castle, "KeepTower", new Vector3(10f, 15f, ROAD + 42f), new Vector3(8f, 30f, 8f), new Color(0.13f, 0.12f, 0.13f), false);
            Box(castle, "KeepBroken", new Vector3(13f, 31f, ROAD + 42f), new Vector3(3f, 4f, 7f), new Color(0.12f, 0.11f, 0.12f), false, 12f);

            // a few rocks the wall shed
            for (int i = 0; i < 10; i++)
                Models.Spawn("Rock" + Random.Range(1, 6), castle,
                    new Vector3(Random.Range(-30f, 30f), 0f, WALL_Z - Random.Range(2f, 9f)),
                    Random.Range(0f, 360f), Random.Range(0.6f, 1.4f), StoneTint, null);
        }

        private void Sounds(Transform root)
        {
            // birds, quietened as the sun goes down
            GameObject fl = BirdFlocks.Attach(transform, 1f);
            if (fl != null)
            {
                // Only sources active at this moment are gathered, and only these are faded by
                // Update.
                _birds.AddRange(fl.GetComponentsInChildren<BoundAudioSource>(false));
            }
            WindField.Attach(transform, null, null, -1f, 60f, 0.39f);

            // farm animals out in the fields
            Transform farms = new GameObject("Farms").transform;
            // A pen and, 6 m further out and 8 m north, a coop of hens. The given z is scaled by
            // FARM_SCALE.
            void Farm(float side, float z, float d)
            {
                Vector3 c = new Vector3(side * d, 1f, z * FARM_SCALE);
                AnimalLife.Call(farms, "Pen", c, 0.71f, 4f, 70f, 8f, 22f, new[] { "Animal_Goat", "Animal_Lamb" });
                // the hens beside the pen
                AnimalLife.Call(farms, "Coop", c + new Vector3(side * 6f, 0f, 8f), 0.64f, 4f, 70f, 14f, 40f, new[] { "Animal_Chicken", "Animal_Rooster" });
            }
            farms.SetParent(root, false);
            Farm(1f, 45f, 26f);
            Farm(-1f, 150f, 32f);
            Farm(1f, ROAD - 20f, 30f);
            AnimalLife.Bed(farms, "Herd", new Vector3(-28f, 1f, 95f * FARM_SCALE), "Animal_Bed_Cows_1", 0.49f, 4f, 60f);
            AnimalLife.Bed(farms, "Herd", new Vector3(30f, 1f, 205f * FARM_SCALE), "Animal_Bed_Cows_2", 0.49f, 4f, 60f);
            AnimalLife.Call(farms, "Yard", new Vector3(-24f, 1f, 230f * FARM_SCALE), 0.64f, 4f, 70f, 18f, 45f, new[] { "Animal_Dog", "Animal_Donkey" });
            AnimalLife.Call(farms, "Paddock", new Vector3(27f, 1f, 120f * FARM_SCALE), 0.64f, 4f, 70f, 16f, 40f, new[] { "Animal_Neigh", "Animal_Snort" });
            AnimalLife.Call(farms, "Crows", new Vector3(-30f, 9f, 330f * FARM_SCALE), 0.4f, 6f, 90f, 20f, 50f, new[] { "Animal_Crows" });
            AnimalLife.Call(farms, "Crows", new Vector3(34f, 9f, 400f * FARM_SCALE), 0.4f, 6f, 90f, 25f, 60f, new[] { "Animal_Crows" });
        }

        /// <summary>Crickets and evening insects in the long grass beside the way.</summary>
        private void StartInsects()
        {
            // Set before the clip check, so a missing folder does not make Update try again every
            // frame.
            _insectsOn = true;
            AudioClip[] cr = Resources.LoadAll<AudioClip>("Audio/Ambiance/Insects");
            if (cr.Length == 0)
            {
                return;
            }

            // the grass along the road, or the hillside's grass up the mountain path
            bool mtn = _way == Way.Mountain;
            float cx = mtn ? MX : 0f, toZ = mtn ? BACK_Z : ROAD;
            for (int j = 0; j < 8; j++)
            {
                // evenly along the way ahead of him, alternating sides
                float z = Mathf.Lerp(_player.position.z + 15f, toZ + 10f, j / 7f);
                float side = j % 2 == 0 ? -1f : 1f;
                GameObject go = new GameObject("EveningInsects");
                go.transform.SetParent(transform, false);
                // Alternating sides, 2.3 m outside the way's edge. On the mountain path they are
                // raised to the slope.
                go.transform.position = new Vector3(cx + side * (ROAD_HALF + 2.3f),
                    (mtn ? HeightAt(z) : 0f) + 0.4f, z);
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = cr[j % cr.Length];
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 3f;
                src.maxDistance = 30f;
                src.spatialize = true;
                src.spatializePostEffects = false;
                SpatialSource.Ensure(src);
                BoundAudioSource b = go.AddComponent<BoundAudioSource>();
                b.Bus = "Environment";
                b.SetBaseline(0f);             // faded in from nothing
                // Each source starts at a random point in its clip, so the loops do not play in
                // step.
                src.time = Random.Range(0f, Mathf.Max(0f, src.clip.length - 1f));
                src.Play();
                _insects.Add(b);
            }
            Debug.Log("[APPROACH] evening insects begin");
        }

        /// <summary>Patches of mud, dead leaves and rock along the road, each with its own footstep sound.</summary>
        private static void BuildRoadPatches(Transform root)
        {
            Transform patches = new GameObject("RoadPatches").transform;
            patches.SetParent(root, false);
            int leaves = 0, m = 0, r = 0;
            // Patches every 6 to 14 m along the road, from a random start between z 8 and 14 up to
            // 8 m before the gate.
            for (float z = 8f + Random.Range(0f, 6f); z < ROAD - 8f; z += Random.Range(6f, 14f))
            {
                float roll = Random.value;
                // One roll picks the surface: below 0.4 mud, below 0.7 dead leaves, otherwise
                // rocks. That is about 40%, 30% and 30%.
                SurfaceType st = roll < 0.4f ? SurfaceType.Mud : roll < 0.7f ? SurfaceType.DeadLeaves : SurfaceType.Rocks;
                Color col = st == SurfaceType.Mud ? new Color(0.18f, 0.13f, 0.08f)
                    : st == SurfaceType.DeadLeaves ? new Color(0.32f, 0.22f, 0.10f) : new Color(0.4f, 0.38f, 0.35f);
                float w = Random.Range(1.2f, 2.2f);
                if (st == SurfaceType.DeadLeaves) leaves++; else if (st == SurfaceType.Mud) m++; else r++;
                GroundSurface.CreatePatch(patches, "Road" + st, new Vector3(Random.Range(-1f, 1f), 0f, z), w, col, st);
            }
            Debug.Log($"[APPROACH] road patches: {leaves} leaves, {m} mud, {r} rocks");
        }

        /// <summary>Five bags of gold beside each way, each calling with a coin sound until taken.</summary>
        private void ScatterGold(Transform root)
        {
            AudioClip coin = Resources.Load<AudioClip>("Audio/SFX/Locaters/Gold_Coin_Echo_Locater");
            Transform parent = new GameObject("WalkGold").transform;
            parent.SetParent(root, false);
            // Bags go on both ways whichever is taken, so five lie along each.
            for (int way = 0; way < 2; way++)
            {
                bool mountain = way == 1;
                float cx = mountain ? MX : 0f, toZ = mountain ? BACK_Z : ROAD;
                for (int j = 0; j < WALK_BAGS; j++)
                {
                    // Each bag falls within its own fifth of the stretch from 25 m to 20 m before
                    // the gate. For example, the first road bag with a 0.5 draw sits at z 49.5.
                    float z = Mathf.Lerp(25f, toZ - 20f, (j + Random.Range(0.15f, 0.85f)) / WALK_BAGS);
                    float side = Random.value < 0.5f ? -1f : 1f;
                    Vector3 at = new Vector3(cx + side * Random.Range(1.2f, 2.2f),
                        (mountain ? HeightAt(z) : 0f) + 0.2f, z);
                    GameObject bag = new GameObject("WalkGoldBag");
                    bag.transform.SetParent(parent, false);
                    bag.transform.position = at;
                    // If the item's look cannot be applied, a gold sphere without a collider
                    // stands in.
                    if (!ItemLooks.Dress(bag.transform, "Bag of Gold", -0.15f))
                    {
                        GameObject lump = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        lump.transform.SetParent(bag.transform, false);
                        lump.transform.localScale = new Vector3(0.35f, 0.3f, 0.35f);
                        lump.GetComponent<MeshRenderer>().material.color = new Color(0.95f, 0.78f, 0.22f);
                        Object.Destroy(lump.GetComponent<Collider>());
                    }
                    SphereCollider sc = bag.AddComponent<SphereCollider>();
                    sc.isTrigger = true;
                    // A 0.9 m trigger. WalkGoldBag takes the bag when the player's collider enters
                    // it.
                    sc.radius = 0.9f;
                    bag.AddComponent<WalkGoldBag>();
                    // The calling sound, the turn-taking and attention registration are set up
                    // only when the coin clip loaded.
                    if (coin != null)
                    {
                        AudioHomingBeacon beacon = bag.AddComponent<AudioHomingBeacon>();
                        beacon.Clip = coin;
                        beacon.FacingConeDot = 0.05f;
                        beacon.SourceMinDistance = 3f;
                        beacon.SourceMaxDistance = 30f;
                        beacon.MaxDistanceForLerp = 25f;
                        beacon.MinInterval = 2.2f;
                        beacon.MaxInterval = 3.6f;
                        beacon.VolumeBase = 0.8f;
                        beacon.VolumeFacingBoost = 0.4f;
                        // In turn with other calling items. WalkGoldBag announces a bag the first
                        // time its turn comes.
                        beacon.TakesTurns = true;     // the bags call in turn
                        ItemSoundTurns.Register(bag.transform, beacon.SourceMaxDistance);
                        AttentionFocus.AddCallingItem(bag.transform, null);
                    }
                }
            }
            Debug.Log($"[APPROACH] {WALK_BAGS} bags of gold on each way, {WALK_GOLD_PER_BAG} gold each" + (coin == null ? " (no coin call found)" : ""));
        }

        /// <summary>
        /// Howls far off, every 40 to 80 s while he walks, from a point around
        /// him at a distance; held while the flashback plays.
        /// </summary>
        private IEnumerator DistantHowls()
        {
            List<AudioClip> clips = new List<AudioClip>(Resources.LoadAll<AudioClip>("Audio/Ambiance/EvilHowls"));
            AudioClip werewolfHowl = Resources.Load<AudioClip>("Audio/Enemies/Monster/Werewolf_Howl");
            if (werewolfHowl != null)
            {
                clips.Add(werewolfHowl);
            }
            Debug.Log($"[APPROACH] distant howls: {clips.Count} clip(s)");
            // With no clips the coroutine ends, and the latch in Update keeps it from starting
            // again.
            if (clips.Count == 0)
            {
                yield break;
            }
            GameObject go = new GameObject("DistantHowl");
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.loop = false;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 10f;
            src.maxDistance = 160f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            // No doppler, since the source is moved instantly from one spot to the next between
            // howls.
            src.dopplerLevel = 0f;
            SpatialSource.Ensure(src);
            BoundAudioSource b = go.AddComponent<BoundAudioSource>();
            b.Bus = "Environment";
            b.SetBaseline(0.55f);
            AudioClip last = null;
            // the first is long in coming
            yield return new WaitForSeconds(Random.Range(15f, 30f));
            while (!_arrived && _player != null)
            {
                if (!FlashbackFilm.Playing)
                {
                    AudioClip c;
                    int guard = 0;
                    do
                    {
                        c = clips[Random.Range(0, clips.Count)];
                    } while (c == last && clips.Count > 1 && ++guard < 8);
                    last = c;
                    // somewhere around him, far off
                    float side = Random.value < 0.5f ? -1f : 1f;
                    float dist = Random.Range(70f, 120f);
                    float ang = Random.Range(20f, 160f) * Mathf.Deg2Rad;
                    // An angle of 20° to 160° off north on a random side puts each howl 70 to 120
                    // m away, mostly to one side. For example, 90° at 100 m is straight left or
                    // right.
                    go.transform.position = _player.position
                        + new Vector3(side * Mathf.Sin(ang) * dist, Random.Range(2f, 6f), Mathf.Cos(ang) * dist);
                    src.clip = c;
                    src.pitch = Random.Range(0.94f, 1.03f);
                    src.Play();
                    Debug.Log($"[APPROACH] a howl far off: {c.name} at {dist:0} m");
                    // wait out the howl itself, then the gap between howls
                    yield return new WaitForSeconds(c.length / src.pitch);
                }
                // While the film plays, no howl is made, but the gap is still waited out before
                // checking again.
                yield return new WaitForSeconds(Random.Range(40f, 80f));
            }
        }

        private IEnumerator RebelRiders()
        {
            // trots, not gallops
            AudioClip clip = Resources.Load<AudioClip>("Audio/Creatures/Naggy/Naggy_Trot_Dirt");
            if (clip == null)
            {
                yield break;
            }
            yield return new WaitForSeconds(Random.Range(6f, 12f));
            while (!_arrived && _player != null)
            {
                if (!FlashbackFilm.Playing)
                {
                    // Waits for the whole pass to finish before the next gap of 20 to 40 s.
                    yield return RiderPass(clip);
                }
                yield return new WaitForSeconds(Random.Range(20f, 40f));
            }
        }

        /// <summary>
        /// One rider trotting past him along the road, from 70 m one way to
        /// 70 m the other, faded in and out at the ends.
        /// </summary>
        private IEnumerator RiderPass(AudioClip clip)
        {
            GameObject go = new GameObject("RebelRider");
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            src.pitch = Random.Range(0.95f, 1.05f);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 5f;
            src.maxDistance = 90f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.dopplerLevel = 0f;
            SpatialSource.Ensure(src);
            BoundAudioSource b = go.AddComponent<BoundAudioSource>();
            b.Bus = "Environment";
            float dir = Random.value < 0.5f ? 1f : -1f;     // from ahead or from behind
            float side = Random.value < 0.5f ? -1f : 1f;
            // Starts 70 m ahead of or behind where he is now. The route is fixed at that moment
            // and does not follow him.
            float z0 = _player.position.z + dir * 70f;
            float speed = 3.6f;
            // 140 m at 3.6 m/s takes about 38.9 s.
            float seconds = 70f * 2f / speed;
            src.time = Random.Range(0f, Mathf.Max(0f, clip.length - 0.5f));
            src.Play();
            Debug.Log("[APPROACH] a lone rider trots past, from " + (dir > 0 ? "ahead" : "behind"));
            for (float t = 0f; t < seconds && _player != null && !_arrived; t += Time.deltaTime)
            {
                // The rider keeps to 1.8 m off the road's centre on one side, trotting toward and
                // past his starting z.
                go.transform.position = new Vector3(side * 1.8f, 1f, z0 - dir * speed * t);
                // The volume rises over the first 1.5 s and falls over the last 1.5 s, reaching up
                // to 0.6 between.
                b.SetBaseline(0.6f * Mathf.Min(1f, t / 1.5f) * Mathf.Min(1f, (seconds - t) / 1.5f));
                yield return null;
            }
            UnityEngine.Object.Destroy(go);
        }
        private IEnumerator Chariot()
        {
            // Falls back to the gallop clip when the sky chariot clip is missing.
            AudioClip clip = Resources.Load<AudioClip>("Audio/Ambiance/Approach/Chariot_Sky")
                ?? Resources.Load<AudioClip>("Audio/Creatures/Naggy/Naggy_Gallop_Dirt");
            if (clip == null)
            {
                yield break;
            }
            GameObject go = new GameObject("SkyChariot");
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            src.pitch = 0.82f;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 25f;
            src.maxDistance = 400f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.dopplerLevel = 0f;
            SpatialSource.Ensure(src);
            BoundAudioSource b = go.AddComponent<BoundAudioSource>();
            b.Bus = "Environment";
            src.Play();
            Debug.Log("[APPROACH] the chariot rolls west overhead");
            // West here is the flat part of the sun's bearing, so the chariot heads toward the
            // sunset.
            Vector3 west = SunDirection(4f);
            west.y = 0f;
            west.Normalize();
            for (float t = 0f; t < 14f && _player != null; t += Time.deltaTime)
            {
                float f = t / 14f;
                // Rides along with him 45 to 70 m up, from 10 m east of him to 260 m west. The
                // f-squared term makes it speed up as it goes.
                go.transform.position = _player.position + Vector3.up * Mathf.Lerp(45f, 70f, f)
                    + west * Mathf.Lerp(-10f, 260f, f * f);
                // The volume rises over the first 2 s and eases out from 60% of the 14 s onward,
                // reaching up to 0.32.
                b.SetBaseline(0.32f * Mathf.Min(1f, t / 2f) * (1f - Mathf.SmoothStep(0.6f, 1f, f)));
                yield return null;
            }
            UnityEngine.Object.Destroy(go);
        }
        private IEnumerator Arrive(bool backGate)
        {
            // Set before the first wait, so the arrival checks in Update see it on the same frame
            // and cannot start a second Arrive.
            _arrived = true;
            PlayerController.InputLocked = true;
            PlayerAvatar.Weariness = backGate ? 0.3f : 1f;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") < 0)
            {
                // the headless self-test does not mark the walk as made
                try { File.WriteAllText(FlagPath, DateTime.Now.ToString("u")); }
                catch (Exception e) { Debug.LogWarning("[APPROACH] could not mark the walk done: " + e.Message); }
            }
            Debug.Log("[APPROACH] at the gate, at sunset");
            if (ChantInHead.Holding)
            {
                Debug.Log("[APPROACH] at the gate: the chant in his head builds on");
                while (ChantInHead.Holding) yield return null;
            }
            yield return new WaitForSeconds(1.2f);
            // The back gate always scores. The front gate scores only when the walk had been made
            // before, when a choice was offered.
            if (backGate)
            {
                // the mountain path takes him in at the back
                Protagonist.Score += WALK_POINTS;
                Debug.Log("[APPROACH] chose the mountain path: +" + WALK_POINTS +
                          " pts → total " + Protagonist.Score);
                Speech.SaySubtitled(
                    "You reach the castle's back gate as the sun goes down. For walking the mountain path, " +
                    WALK_POINTS + " points.",
                    "You reach the castle's back gate as the sun goes down. For walking the mountain path: " +
                    WALK_POINTS + " points. Total " + Protagonist.Score + ".");
            }
            else if (_couldSkip)
            {
                Protagonist.Score += WALK_POINTS;
                Debug.Log("[APPROACH] chose to walk the whole road: +" + WALK_POINTS +
                          " pts → total " + Protagonist.Score);
                Speech.SaySubtitled(
                    "You reach the castle gate as the sun goes down. For walking the whole road, " +
                    WALK_POINTS + " points.",
                    "You reach the castle gate as the sun goes down. For walking the whole road: " +
                    WALK_POINTS + " points. Total " + Protagonist.Score + ".");
            }
            else
            {
                Debug.Log("[APPROACH] first walk: no points (no choice was given)");
                Speech.SayUrgent("You reach the castle gate as the sun goes down.");
            }
            yield return new WaitForSeconds(4f);
            // Each gate uses its own doors and its own point on the gate line. ThroughTheGate
            // takes the height from where he stands.
            yield return ThroughTheGate(backGate ? _back : _front,
                backGate ? new Vector3(MX, 0f, BACK_Z) : new Vector3(0f, 0f, WALL_Z));
        }

        /// <summary>
        /// How long the gate line takes: its voiced clip's length and a little
        /// more, or nine seconds where there is no clip.
        /// </summary>
        private static float GateLineSeconds()
        {
            AudioClip clip = UtilityVoice.LookupClip(GATE_LINE);
            if (clip == null)
            {
                return 9f;
            }
            // The extra 0.6 s gives a margin after the clip.
            return clip.length + 0.6f;
        }

        /// <summary>
        /// The skip: he is set down at the gate of the way he is on, with the
        /// sunset at its end, and goes straight in.
        /// </summary>
        private IEnumerator SkipToGate()
        {
            PlayerController.InputLocked = true;
            // Skipping while still at the fork counts as the road and goes in at the front gate.
            bool back = _way == Way.Mountain;
            // the fork's two pieces of music go with it
            if (_forkRoad != null) Destroy(_forkRoad.gameObject);
            if (_forkMountain != null) Destroy(_forkMountain.gameObject);
            _fork = false;
            // The sky, weariness and pace jump straight to their end-of-walk values.
            _p = 1f;
            _roadInView = true;
            Atmosphere(1f);
            PlayerAvatar.Weariness = back ? 0.3f : 1f;
            PlayerController.StepIntervalScale = back ? 3f : 2.7f;
            if (_player != null)
            {
                // He is set 3 m short of the gate on his way. On the mountain, z 487 is past the
                // climb, so he stands at 24 m.
                Vector3 to = back ? new Vector3(MX, GroundY(MX, 487f), 487f)
                                  : new Vector3(0f, 0f, ROAD - 3f);
                CastleHunt.Place(_player, to + Vector3.up * 0.05f, 0f);
            }
            Speech.SayUrgent(back
                ? "You reach the castle's back gate as the sun goes down."
                : "You reach the castle gate as the sun goes down.");
            // A shorter pause than Arrive's, and no points are given for a skip.
            yield return new WaitForSeconds(3.5f);
            yield return ThroughTheGate(back ? _back : _front,
                back ? new Vector3(MX, 0f, BACK_Z) : new Vector3(0f, 0f, WALL_Z));
        }

        /// <summary>
        /// Through the gate: the doors swing open with the gate's sound, he
        /// walks in while the gate line is spoken, the doors slam shut behind
        /// him and the castle scene loads. Without doors or a player, only the
        /// sound and the fade. The sound's object survives the scene change.
        /// </summary>
        private IEnumerator ThroughTheGate(Transform[] doors = null, Vector3 gate = default)
        {
            PlayerController.InputLocked = true;
            const string gateWav = "Audio/SFX/Castle/Castle_Gate";
            AudioClip wav = Resources.Load<AudioClip>(gateWav);
            AudioSource src = null;
            if (wav != null)
            {
                GameObject gateGo = new GameObject("CastleGate");
                // Survives the scene load so the slam's tail is not cut off. It destroys itself
                // after 30 s.
                DontDestroyOnLoad(gateGo);
                src = gateGo.AddComponent<AudioSource>();
                src.clip = wav;
                src.playOnAwake = false;
                src.spatialBlend = 0f;     // flat
                src.volume = 1f;
                BoundAudioSource g = gateGo.AddComponent<BoundAudioSource>();
                g.Bus = "SFX";
                g.IgnoreWorldThin = true;
                g.SetBaseline(1f);
                Destroy(gateGo, 30f);
            }
            Debug.Log("[APPROACH] the castle gate " + (wav != null ? "opens" : "sound MISSING"));
            // Without doors or a player, only the sound and timing run. The clang and slam are
            // marked, and then the scene fades.
            if (doors == null || _player == null)
            {
                if (src != null) src.Play();
                ChantInHead.GateOpening(wav != null ? GATE_CLANG : 0f);
                yield return new WaitForSeconds(wav != null ? GATE_CLANG : 0f);
                ChantInHead.Slam();
                yield return new WaitForSeconds(wav != null ? 1.25f : 0.5f);
                PlayerController.InputLocked = false;
                SceneFader.FadeToScene("Castle");
                yield break;
            }
            Vector3 from = _player.position;
            // The target is 3.2 m past the gate line, on the gate's centre line, at his current
            // height.
            Vector3 to = new Vector3(gate.x, from.y, gate.z + 3.2f);   // a few strides inside
            // Tells the chant how long the whole entry lasts: the opening (at least 2 s), then the
            // walk in (the walk time at 1.1 m/s or the line's length, whichever is longer), then
            // 0.3 s.
            ChantInHead.GateOpening(Mathf.Max(2f, wav != null ? GATE_CLANG : 2f)   // the clang's own length
                + Mathf.Max(Vector3.Distance(from, to) / 1.1f, GateLineSeconds()) + 0.3f);   // the walk's own
            if (src != null) src.Play();
            float t = 0f;
            while (t < 2f)
            {
                // The doors open over 2 s, eased at both ends.
                SetDoors(doors, Mathf.SmoothStep(0f, 1f, t / 2f));
                yield return null;
                t += Time.deltaTime;
            }
            SetDoors(doors, 1f);
            // wait for the opening part of the clip
            if (src != null)
                while (src.isPlaying && src.time < 2.1f) yield return null;
            if (src != null) src.Stop();
            PlayerAvatar.Weariness = 1f;
            // the walk in under the gateway
            CharacterController cc = _player.GetComponent<CharacterController>();
            // The CharacterController is off while he is moved straight along the line. It is
            // turned back on only after the slam.
            if (cc != null) cc.enabled = false;
            Vector3 f0 = _player.position;
            Vector3 t0 = new Vector3(gate.x, f0.y, gate.z + 3.2f);
            _player.rotation = Quaternion.LookRotation(new Vector3(t0.x - f0.x, 0f, t0.z - f0.z).normalized, Vector3.up);
            float len = Vector3.Distance(f0, t0);
            float nextStep = 0f;
            Speech.Say(GATE_LINE);
            // He walks at 1.1 m/s, slowed if needed so the spoken line ends before he stops. For
            // example, 6 m with a 7 s line takes 7 s.
            float walk = Mathf.Max(len / 1.1f, GateLineSeconds());
            t = 0f;
            while (t < walk)
            {
                _player.position = Vector3.Lerp(f0, t0, t / walk);
                if (t >= nextStep)
                {
                    // A footstep every 0.8 s, on cobbles from 0.5 m before the gate line onward.
                    Footsteps.PlayStep(_player.position.z > gate.z - 0.5f ? SurfaceType.Cobble : SurfaceType.DeadBrush);
                    nextStep = t + 0.8f;   // a slow walk
                }
                yield return null;
                t += Time.deltaTime;
            }
            _player.position = t0;
            Debug.Log("[APPROACH] he walks in through the gate");
            // the slam, from later in the same clip
            if (src != null) { src.time = 1.9f; src.Play(); }
            t = 0f;
            while (t < 0.3f) { SetDoors(doors, 1f - t / 0.3f); yield return null; t += Time.deltaTime; }
            SetDoors(doors, 0f);
            Debug.Log("[APPROACH] the gate shuts behind him");
            ChantInHead.Slam();
            yield return new WaitForSeconds(1.6f);
            if (cc != null) cc.enabled = true;
            PlayerController.InputLocked = false;
            SceneFader.FadeToScene("Castle");
        }

        private static Transform[] BuildDoors(Transform parent, Vector3 at, float half, float height)
        {
            Color oak = new Color(0.20f, 0.12f, 0.07f), iron = new Color(0.07f, 0.07f, 0.08f);
            Transform[] pair = new Transform[2];
            for (int side = 0; side < 2; side++)
            {
                // Each leaf hangs from a pivot at its outer edge, `half` out from the centre and
                // 0.3 m beyond the gate line.
                float s = side == 0 ? -1f : 1f;   // pivots at its own outer edge
                float px = at.x + s * half, pz = at.z + 0.3f;
                Transform pivot = new GameObject(side == 0 ? "GateDoorLeft" : "GateDoorRight").transform;
                pivot.SetParent(parent, false);
                pivot.localPosition = new Vector3(px, at.y, pz);
                // The leaf reaches inward from its pivot to the middle, 0.04 m narrower than half
                // the opening. For the front gate the pivots are at ±3 and the leaves centre at
                // ±1.5.
                float leafX = -s * half * 0.5f;
                Box(pivot, "Leaf", new Vector3(leafX, height * 0.5f, 0f),
                    new Vector3(half - 0.04f, height, 0.3f), oak, false);
                // Bands at 18%, 50% and 82% of the door's height, on the face toward the approach.
                for (int band = 0; band < 3; band++)         // three iron bands
                    Box(pivot, "Band", new Vector3(leafX, height * (0.18f + 0.32f * band), -0.17f),
                        new Vector3(half - 0.1f, 0.18f, 0.06f), iron, false);
                Box(pivot, "Ring", new Vector3(-s * (half - 0.45f), height * 0.45f, -0.2f),
                    new Vector3(0.12f, 0.3f, 0.08f), iron, false);   // the pull, near the gap side
                pair[side] = pivot;
            }
            return pair;
        }

        /// <summary>
        /// Opening: 0 shut, 1 wide, swinging on the pivots' own edges,
        /// the right door the mirror of the left.
        /// </summary>
        private static void SetDoors(Transform[] doors, float open)
        {
            if (doors == null) return;
            // At full opening both leaves swing 95°. Rotating the left by minus and the right by
            // plus swings both ends into positive z, away from him as he walks north.
            float yaw = open * 95f;
            if (doors[0] != null) doors[0].localRotation = Quaternion.Euler(0f, -yaw, 0f);
            if (doors[1] != null) doors[1].localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>A bag of gold on the walk: announced when its call begins, taken when he walks into it.</summary>
        private sealed class WalkGoldBag : MonoBehaviour
        {
            private bool _taken;
            private bool _announced;

            private void Update()
            {
                // Announces once, the first time this bag has its turn to call. A taken bag never
                // speaks.
                if (_announced || _taken || !ItemSoundTurns.HasTurn(transform))
                {
                    return;
                }
                _announced = true;
                Speech.Say("Gold to be collected.");
                Debug.Log("[APPROACH] gold to be collected (a bag's call begins)");
            }

            private void OnTriggerEnter(Collider other)
            {
                // Only a collider carrying PlayerController counts. The latch stops a second
                // trigger in the same frame from paying twice.
                if (_taken || other.GetComponent<PlayerController>() == null)
                {
                    return;
                }
                _taken = true;
                AudioClip taken = Resources.Load<AudioClip>("Audio/Cues/Gold_Taken");
                if (taken != null)
                {
                    // The cue plays from a temporary source, so it is heard even though the bag is
                    // destroyed right after.
                    AudioSource.PlayClipAtPoint(taken, transform.position, 1f);
                }
                PlayerStats.GainBag(WALK_GOLD_PER_BAG);
                Debug.Log($"[APPROACH] a bag of gold taken on the walk, +{WALK_GOLD_PER_BAG} gold");
                // Removed from the turn-taking before destruction, so it no longer holds a turn.
                ItemSoundTurns.Unregister(transform);
                Destroy(gameObject);
            }
        }
    }
}
