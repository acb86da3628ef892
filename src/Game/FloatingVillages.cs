using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
/// Two villages stand in the forest. In the last twenty minutes of a hunt the ground
/// quakes, one village tears itself free and rises, the chase music comes in, and it
/// circles the player, closing its ring. Touching its fence kills; diving flat lets it
/// pass over. Outlasting the chase settles it back in its place and pays gold. In fair
/// weather both villages rise, the second at ten minutes left; in rain or snow only one.
///
/// Escaping all of them pays a score bonus, wands and "Magical Sword" weapons. A glowing
/// tree calls now and then; climbing it ends the villages and pays their gold at once.
public sealed class FloatingVillages : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// This is one village's state. Home is the stake's world position, taken at collection.
    /// </summary>
    private sealed class Village
    {
        public UnityEngine.Transform T;
        public UnityEngine.Vector3 Home;
        public UnityEngine.GameObject Pit;
        public PathwayToMiririx.Audio.CanopyDrift Music;
        public PathwayToMiririx.Audio.VillageCuriosity MusicCuriosity;
        public UnityEngine.Vector3 MusicHome;
        /// <summary>
        /// This flag keeps a village's gold to one payment.
        /// </summary>
        public bool Rewarded;
        public VillageQuake Quake;
        public readonly System.Collections.Generic.List<PathwayToMiririx.Audio.VillageCuriosity> Near = new System.Collections.Generic.List<PathwayToMiririx.Audio.VillageCuriosity>();
        public readonly System.Collections.Generic.List<System.ValueTuple<PathwayToMiririx.Audio.BoundAudioSource, float>> Beds = new System.Collections.Generic.List<System.ValueTuple<PathwayToMiririx.Audio.BoundAudioSource, float>>();
        public readonly System.Collections.Generic.List<PathwayToMiririx.Audio.AnimalCall> Calls = new System.Collections.Generic.List<PathwayToMiririx.Audio.AnimalCall>();
        public readonly System.Collections.Generic.HashSet<UnityEngine.Collider> Fence = new System.Collections.Generic.HashSet<UnityEngine.Collider>();
    }

    /// <summary>
    /// The window opens with 20 minutes left; the quake, rise and chase take 22, 8 and 210 s by
    /// default.
    /// </summary>
    public const float START_LEFT = 20 * 60f;
    public const float QUAKE = 22f;
    public const float RISE = 8f;
    public const float CHASE = 210f;
    /// <summary>
    /// The value is ±1, the side the village circles to.
    /// </summary>
    private float _spin = 1f;
    private const float VILLAGE_SECONDS = 4 * 60f;
    public const float SECOND_LEFT = 10 * 60f;
    public const int BAGS_PER_VILLAGE = 15;
    public const int POINTS = 50000;
    public const int SINGLE_BAGS = 30;
    public const int SINGLE_POINTS = 25000;
    public const int SINGLE_WANDS = 2;
    public const int SINGLE_SWORDS = 2;
    public const string SWORD = "Magical Sword";
    private const float SPEED = 3.3f;
    private const float ORBIT_SPEED = 3.8f;
    private const float CATCH_SPEED = 4.8f;
    private const float ORBIT_TURN = 75f;
    private const string COMMIT_CLIP = "Audio/SFX/Village/Village_Commit";
    private const string COMMIT_CAPTION = "The fence lunges!";
    private bool _commitCued;
    private const float COMMIT_TURN = 5f;
    private const float RING_WIDE = 9f;
    /// <summary>
    /// A negative margin puts the ring inside the player.
    /// </summary>
    private const float RING_TOUCH = -1.5f;
    private const float TIGHTEN_SECONDS = 16f;
    private const float RETIGHTEN_FROM = 0.05f;
    private const float RING_EASE = 4f;
    private const float GHOST_SWELL = 1f;
    private const float BAR_SECONDS = 1.5f;
    private const float BEAT_SURGE = 0.25f;
    private const float CLOSE_MARGIN = 0.8f;
    /// <summary>
    /// The order of these warnings matches the indices from Side: ahead, right, behind, left.
    /// </summary>
    private static readonly string[] WARN = { "The village bears down on you, ahead.", "The village bears down on you, from the right.", "The village bears down on you, from behind.", "The village bears down on you, from the left." };
    private float _tight;
    private float _nextOrbitLog;
    private float _yourSpeed;
    private UnityEngine.Vector3 _lastPlayerAt;
    private float _spinFlipAt;
    private const float CENTRE_FROM = 0.55f;
    private const float CENTRE_WIDTH = 2.5f;
    private const string PASSED_OVER = "You dive flat. The village passes over you and circles in again.";
    private const string GRAZED = "The fence grazes you. It sweeps past and circles in again.";
    private bool _centring;
    private bool _inside;
    private const float SWEEP_SECONDS = 2.5f;
    private float _sweepUntil;
    private const float TURN = 45f;
    private const float FLOAT_HEIGHT = 1.2f;
    private const float PLAYER_RADIUS = 0.45f;
    private const float WARN_GAP = 10f;
    private const float DODGE_GAP = 4f;
    private const float CALL_COOLDOWN = 8f;
    private const float BOUND = 97f;
    private const float TREE_REACH = 1.7f;
    private const float TREE_CALL_MIN = 12f;
    private const float TREE_CALL_MAX = 18f;
    private const float MAYHEM = 2.5f;
    private const float RUSH = 4f;
    private const string RISE_CLIP = "Audio/SFX/Village/Floating_Village_Rise";
    private const string FADE_CLIP = "Audio/SFX/Village/Floating_Village_Fade";
    private const string TREE_CLIP = "Audio/SFX/Village/Climbing_Tree_Call";
    private const string CLIMB_CLIP = "Audio/SFX/Village/Climbing_Tree_Climb";
    private const string STRIKE_CLIP = "Audio/SFX/Village/Village_Ward_1";
    private const string MUSIC_CLIP = "Audio/Music/Musical Cues/Village_Chase";
    private const string QUAKE_FIRST = "The earth quakes.";
    private const string QUAKE_SECOND = "The earth quakes again.";
    private const string RISE_FIRST = "A village tears itself from the ground and rises. Keep clear of its fence.";
    private const string RISE_SECOND = "The other village tears itself from the ground.";
    private const string CHASE_ON = "The village comes for you.";
    private const string FADES = "The floating village fades like a mirage, and returns to its place.";
    private const string ESCAPED = "You escaped the floating village. Fifteen bags of gold.";
    private const string ESCAPED_SINGLE = "You escaped the floating village. Thirty bags of gold.";
    private const string DODGED = "Dodged! The village turns to chase you.";
    private const string STRUCK_FAIR = "Your touch drains the village's power. It goes limp and falls on top of you.";
    private const string STRUCK_RAIN = "Your touch draws the storm through you. An extreme electrical shock.";
    private const string STRUCK_WINTER = "Your touch draws out all the village's water. It pours on you, icy cold, and drowns you.";
    private const string DEATH_FAIR = "Audio/SFX/Village/Village_Death_Collapse";
    private const string DEATH_RAIN = "Audio/SFX/Village/Village_Death_Shock";
    private const string DEATH_WINTER = "Audio/SFX/Village/Village_Death_Drown";
    private const string SPARKS = "Audio/SFX/Village/Village_Sparks_";
    private const string THUNDER = "Audio/Ambiance/Weather/Thunder_Distant";
    private const float FLASH_MIN = 9f;
    private const float FLASH_MAX = 16f;
    private const float FLASH_QUIET = 4f;
    private const string CLIMBED = "You climb the old tree, high out of the villages' reach.";
    private const string WAND_AND_SWORD = "The villages give you a wand and a sword.";
    private const string WANDS_AND_SWORDS = "The village gives you two wands and two swords.";
    private static FloatingVillages _instance;
    private readonly System.Collections.Generic.List<Village> _villages = new System.Collections.Generic.List<Village>();
    private Village _floating;
    private UnityEngine.Vector3 _heading;
    /// <summary>
    /// Starting at -99 keeps the first warning from being held back by the cooldown.
    /// </summary>
    private float _lastCall = -99;
    /// <summary>
    /// 999 means no gap has been measured yet.
    /// </summary>
    private float _lastGap = 999;
    private float _closest = 999;
    private int _order;
    private int _escaped;
    private bool _single;
    private bool _started;
    private bool _finished;
    private bool _climbed;
    private bool _struck;
    private UnityEngine.Transform _player;
    private UnityEngine.Transform _tree;
    private UnityEngine.Light _treeLight;
    private float _nextTreeCall;
    private UnityEngine.AudioClip _music;
    private float _nextFlash;
    private UnityEngine.Light _lightning;
    /// <summary>
    /// These are set before Attach; Collect reads them and resets them.
    /// </summary>
    public static int ResumeEscaped;
    public static bool ResumeDone;
    private bool _now;
    private bool _forceSingle;
    private bool _watch;
    private float _circle;
    private bool _chaseCam;
    private float _filmWait;
    private float _filmDelay;
    private float _autoAt;
    private string _autoDodge;
    private UnityEngine.Camera _cam;
    private UnityEngine.Vector3 _camAt;
    private UnityEngine.Vector3 _camLook;
    private float _camStart;
    private bool _camHunter;
    private float _quake = QUAKE;
    private float _rise = RISE;
    private float _chase = CHASE;
    private const float CLEAR_REACH = 6f;
    private const float FELL_SECONDS = 0.9f;
    private const float CRASH_GAP = 2.5f;
    private const float CRASH_VOLUME = 0.35f;
    private System.Collections.Generic.List<UnityEngine.Transform> _standing;
    private readonly System.Collections.Generic.List<System.ValueTuple<UnityEngine.Transform, UnityEngine.Quaternion>> _down = new System.Collections.Generic.List<System.ValueTuple<UnityEngine.Transform, UnityEngine.Quaternion>>();
    private int _felled;
    private const float RISE_SECONDS = 1.5f;
    private const float KEEP_CLEAR = 1.6f;
    private const string SIGH = "Audio/SFX/Village/Penunggu_Sigh_";
    private const string SIGH_BASE = "Audio/SFX/Village/Penunggu_Breath_Base";
    private const int SIGHS = 5;
    private const int SIGHERS = 4;
    private static readonly float[] SIGH_AT = { 0f, 0.9f, 1.9f, 2.8f };
    private const float SIGH_BASE_VOLUME = 0.50f;
    private const float SIGH_VOLUME = 0.79f;
    private const float SIGH_REACH = 45f;
    private bool _sighed;
    private const float SPIRIT_RISE = 1.6f;
    private const float SPIRIT_GONE = 1.4f;
    private const float CHORUS_FADE_IN = 4.5f;
    private const float CHORUS_FADE_OUT = 6f;
    private const float SIGH_RISE = 0f;
    private const float RISE_AVG = 1f;
    private static readonly float[] SPIRIT_PITCH = { 0.86f, 1.08f, 0.95f, 1.16f };
    private const float ECHO_AT_DOWN = 0.85f;
    private const float ECHO_GAP = 0.75f;
    private const float ECHO_FADE = 4.5f;
    private const float ECHO_FROM = 1.3f;
    private static readonly float[] ECHO_LEVEL = { 0.8f, 0.55f, 0.35f, 0.2f };
    /// <summary>
    /// The cache is shared by every instance for the session.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.AudioClip, float> _audible = new System.Collections.Generic.Dictionary<UnityEngine.AudioClip, float>();
    private static readonly UnityEngine.RaycastHit[] _filmHits = new UnityEngine.RaycastHit[16];
    private float _nextCrash;
    private float _nextClear;
    private const float AFTERMATH = 30f;
    private int _clearGen;
    private const float CREATURES_AFTER = 15f;
    private float _nextPosLog;
    private const float MUSIC_FADE = 2f;
    private const float MUSIC_LEVEL = 0.80f;
    private UnityEngine.AudioSource _musicSrc;
    private float _glowUntil;

    // The folder of recorded quake layers.
    private const string QUAKE_DIR = "Audio/SFX/Village/Quake/";

    public const float CHOPPED = 2.239f;
    private const float REAL = 0.447f; // -7.0 dB a layer
    private static UnityEngine.AudioClip _treeSynth;
    private const float REAL_BED_BASE = 5.623f; // -5.00 dB each bed layer

    // The bed level, trimmed by -rumbledb when given.
    private static readonly float REAL_BED = REAL_BED_BASE * UnityEngine.Mathf.Pow(10f, RumbleTrimDb() / 20f);
    private const int ROCKFALLS = 11;

    // The hive texture, a little quieter again.
    private static readonly float ALIEN_HIVE = REAL_BED * 0.479f;

    /// <summary>Seconds into the chase music while it plays; falls back to the rise plus
    /// chase clock when the music is missing.</summary>
    float MusicBeatTime(float chaseT)
    {
        return _musicSrc != null && _musicSrc.isPlaying ? _musicSrc.time : _rise + chaseT;
    }

    public static int Escaped => _instance != null ? _instance._escaped : 0;
    public static bool Done => _instance != null && _instance._finished;
    public static bool ChaseMusicPlaying { get; private set; }

    public static void Attach(UnityEngine.Transform forest)
    {
        var go = new UnityEngine.GameObject("FloatingVillages");
        go.transform.SetParent(forest, false);
        go.AddComponent<FloatingVillages>().Collect(forest);
    }

    private void Collect(UnityEngine.Transform forest)
    {
        // The last instance collected owns the statics; the shared flags are reset here for it.
        _instance = this;
        ChaseMusicPlaying = false;
        ForestEnemyBase.VillageClear = false;
        var drifts = UnityEngine.Object.FindObjectsByType<PathwayToMiririx.Audio.CanopyDrift>(UnityEngine.FindObjectsSortMode.None);
        for (int i = 0; i < forest.childCount; i++)
        {
            var t = forest.GetChild(i);
            if (!t.name.StartsWith("Village_")) continue;
            var v = new Village { T = t, Home = t.position };
            foreach (var c in t.GetComponentsInChildren<UnityEngine.Collider>(true))
                if (VillageWard.IsFence(c)) v.Fence.Add(c);
            foreach (var curiosity in t.GetComponentsInChildren<PathwayToMiririx.Audio.VillageCuriosity>(true)) v.Near.Add(curiosity);
            foreach (var call in t.GetComponentsInChildren<PathwayToMiririx.Audio.AnimalCall>(true)) v.Calls.Add(call);
            // Sources that are also curiosities or calls get Boost or Rush instead, so no sound is
            // scaled twice.
            foreach (var bed in t.GetComponentsInChildren<PathwayToMiririx.Audio.BoundAudioSource>(true))
                if (bed.GetComponent<PathwayToMiririx.Audio.VillageCuriosity>() == null && bed.GetComponent<PathwayToMiririx.Audio.AnimalCall>() == null)
                    v.Beds.Add((bed, bed.Baseline));
            // The music drift nearest its stake, within 30 m, is its own.
            float best = 30f;
            foreach (var drift in drifts)
            {
                // Distances are horizontal. Home is local to the drift's parent, so it is turned
                // into world space first; MusicHome keeps the local value that Move offsets.
                var driftPoint = drift.transform.parent != null ? drift.transform.parent.TransformPoint(drift.Home) : drift.Home;
                float d = new UnityEngine.Vector2(driftPoint.x - v.Home.x, driftPoint.z - v.Home.z).magnitude;
                if (d < best) { best = d; v.Music = drift; v.MusicHome = drift.Home; }
            }
            if (v.Music != null)
            {
                v.MusicCuriosity = v.Music.GetComponent<PathwayToMiririx.Audio.VillageCuriosity>();
                if (v.MusicCuriosity != null) v.Near.Add(v.MusicCuriosity);
            }
            // The seed lies between 1 and int.MaxValue − 1 and is never 0.
            v.Quake = VillageQuake.Prepare(forest, t, UnityEngine.Random.Range(1, int.MaxValue));
            _villages.Add(v);
        }
        // Max(1, …) keeps the range non-empty; Start gives up anyway below two villages.
        _order = UnityEngine.Random.Range(0, UnityEngine.Mathf.Max(1, _villages.Count));
        _music = UnityEngine.Resources.Load<UnityEngine.AudioClip>(MUSIC_CLIP);
        var args = System.Environment.GetCommandLineArgs();
        _now = System.Array.IndexOf(args, "-floatnow") >= 0;
        _forceSingle = System.Array.IndexOf(args, "-floatsingle") >= 0;
        _chase = Arg(args, "-floatseconds", CHASE);
        _rise = Arg(args, "-floatrise", RISE);
        _quake = Arg(args, "-floatquake", QUAKE);
        _watch = System.Array.IndexOf(args, "-floatwatch") >= 0;
        int at = System.Array.IndexOf(args, "-floatcircle");
        if (at >= 0 && at + 1 < args.Length)
            float.TryParse(args[at + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _circle);
        _chaseCam = System.Array.IndexOf(args, "-chasecam") >= 0;
        _filmWait = Arg(args, "-filmwait", 0f);
        _filmDelay = Arg(args, "-floatdelay", 0f);
        int dodge = System.Array.IndexOf(args, "-autododge");
        if (dodge >= 0 && dodge + 1 < args.Length) _autoDodge = args[dodge + 1];
        // A resumed save carries how many villages were escaped and whether all is done.
        _escaped = UnityEngine.Mathf.Clamp(ResumeEscaped, 0, 2);
        if (ResumeDone) _finished = true;
        // The resume values are consumed once, so a later forest does not inherit them.
        ResumeEscaped = 0; ResumeDone = false;
        UnityEngine.Debug.Log($"[FLOATING] {_villages.Count} village(s) ready; village {_order + 1} floats first; music {(_music != null ? _music.name : "awaited")}; resumed escaped={_escaped} done={_finished}");
    }

    private static float Arg(string[] args, string name, float fallback)
    {
        int i = System.Array.IndexOf(args, name);
        if (i >= 0 && i + 1 < args.Length
            && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f))
            return UnityEngine.Mathf.Max(3f, f);
        return fallback;
    }

    private void OnDestroy()
    {
        // Only the current owner clears shared state; an older instance destroyed after a newer
        // Collect leaves it alone.
        if (_instance != this) return;
        ForestEnemyBase.VillageClear = false;
        VillageHush.End();
        MusicOff();
        _instance = null;
    }

    /// <summary>Dev key (Ctrl+F5): the floating village rises now.</summary>
    public static void DevRiseNow()
    {
        if (_instance == null)
        {
            PathwayToMiririx.Accessibility.Speech.SayUrgentForced("No floating village here.");
            return;
        }
        if (_instance._finished)
        {
            PathwayToMiririx.Accessibility.Speech.SayUrgentForced("The floating villages are done for this hunt.");
            return;
        }
        if (_instance._floating != null || _instance._now)
        {
            PathwayToMiririx.Accessibility.Speech.SayUrgentForced("A village is already on its way.");
            return;
        }
        // This only sets _now, which every wait in Run checks.
        _instance._now = true;
        UnityEngine.Debug.Log("[DEV] Ctrl+F5: the floating village rises now");
        PathwayToMiririx.Accessibility.Speech.SayUrgentForced("The floating village, now.");
    }

    private void SetFloating(Village v)
    {
        // As triggers, the fence colliders report contact through FenceStruck instead of blocking.
        // The previous village's fence is made solid again, so only one village floats at a time.
        if (_floating != null && _floating != v)
            foreach (var c in _floating.Fence)
                if (c != null) c.isTrigger = false;
        _floating = v;
        if (v != null)
            foreach (var c in v.Fence)
                if (c != null) c.isTrigger = true;
    }

    /// <summary>The ground clutter made passable while the quake and chase run, so you
    /// and the village can cross it; it is made solid again afterwards.</summary>
    private readonly System.Collections.Generic.List<UnityEngine.Collider> _flattened = new System.Collections.Generic.List<UnityEngine.Collider>();

    private void ClutterPassable(bool on)
    {
        if (on)
        {
            // There is one flattening at a time: calls while flattened return early. Only
            // colliders that were solid are recorded and later restored, so clutter that was
            // already a trigger stays one. If "GroundDetail" is missing, nothing changes and the
            // next call searches again.
            if (_flattened.Count > 0) return;
            var clutter = UnityEngine.GameObject.Find("GroundDetail");
            if (clutter == null) return;
            foreach (var c in clutter.GetComponentsInChildren<UnityEngine.Collider>(false))
                if (c != null && !c.isTrigger) { c.isTrigger = true; _flattened.Add(c); }
            UnityEngine.Debug.Log($"[FLOATING] the quake shakes the clutter flat: {_flattened.Count} things no longer in your way");
        }
        else if (_flattened.Count > 0)
        {
            foreach (var c in _flattened)
                if (c != null) c.isTrigger = false;
            UnityEngine.Debug.Log($"[FLOATING] the clutter stands in your way again ({_flattened.Count})");
            _flattened.Clear();
        }
    }

    /// <summary>A few of the nearest risen trees sigh back: each a breath bed and a sigh
    /// of its own pitch, a spirit standing by the tree, and the chorus faded as a whole.</summary>
    private System.Collections.IEnumerator PenungguSigh(System.Collections.Generic.List<UnityEngine.Transform> trees)
    {
        var p = Player();
        if (p == null) yield break;
        // The four nearest risen trees, at least 8 m apart.
        var near = trees.FindAll(t => t != null && Flat(t.position - p.position).magnitude <= SIGH_REACH);
        near.Sort((a, b) => new UnityEngine.Vector3(a.position.x - p.position.x, 0f, a.position.z - p.position.z)
            .sqrMagnitude.CompareTo(new UnityEngine.Vector3(b.position.x - p.position.x, 0f, b.position.z - p.position.z).sqrMagnitude));
        var four = new System.Collections.Generic.List<UnityEngine.Transform>();
        foreach (var t in near)
            if (four.Count < SIGHERS && !four.Exists(c => Flat(c.position - t.position).magnitude < 8f)) four.Add(t);
        // The five sigh takes in a different order for each tree, so no two start alike.
        var order = new System.Collections.Generic.List<int> { 1, 2, 3, 4, 5 };
        // This is a Fisher–Yates shuffle of the five takes. With at most four trees, k % 5 never
        // repeats, so no two trees share a take.
        for (int i = order.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            var swap = order[i]; order[i] = order[j]; order[j] = swap;
        }
        UnityEngine.Debug.Log($"[FLOATING] the penunggu sigh from {four.Count} trees");
        for (int k = 0; k < four.Count; k++)
            if (four[k] != null)
                StartCoroutine(TreeSpiritRises(four[k], p, k % 2 == 0, SIGH_AT[k] + 6f));
        // What was laid down, so the envelope can shape the chorus as a whole.
        var chorus = new System.Collections.Generic.List<System.ValueTuple<PathwayToMiririx.Audio.BoundAudioSource, float, float, float>>();
        float t0 = UnityEngine.Time.time, end = 0f;
        // The envelope starts before any voice is laid down. StartCoroutine runs it at once up to
        // its first yield, where it sees no voices and t = 0, so it neither fades nor exits. It
        // holds the list and the end closure by reference, so the voices and the end set by the
        // loop below reach it from the next frame.
        StartCoroutine(ChorusEnvelope(chorus, t0, () => end));
        for (int k = 0; k < four.Count; k++)
        {
            if (four[k] == null) continue;
            // From up the trunk, not its foot.
            var at = four[k].position + UnityEngine.Vector3.up * 3f;
            // Each tree's base pitch varies by ±3% and its sigh by another ±2%, so the voices do
            // not move in step.
            float pitch = SPIRIT_PITCH[k % SPIRIT_PITCH.Length] * UnityEngine.Random.Range(0.97f, 1.03f);
            float echoPitch = pitch * UnityEngine.Random.Range(0.98f, 1.02f);
            float echoAfter = UnityEngine.Random.Range(0.4f, ECHO_FROM);
            var sigh = SIGH + order[k % SIGHS];
            // Both voices start silent at volume 0; ChorusEnvelope brings them up.
            var base_ = Play(SIGH_BASE, at, 0f, 80f, false, 5f, pitch, SIGH_AT[k], false, false, false);
            var vocal = Play(sigh, at, 0f, 80f, false, 5f, echoPitch, SIGH_AT[k] + echoAfter, false, false, false);
            // Each voice's end, stretched by its pitch, sets the chorus's length.
            var baseClip = UnityEngine.Resources.Load<UnityEngine.AudioClip>(SIGH_BASE);
            var sighClip = UnityEngine.Resources.Load<UnityEngine.AudioClip>(sigh);
            if (base_ != null && baseClip != null)
            {
                // Example: a base with 4 s of sound at pitch 0.86 ends 4.65 s after its start.
                float endAt = SIGH_AT[k] + AudibleLength(baseClip) / pitch;
                // Each entry holds the source, its full level, its start and its planned end.
                chorus.Add((base_, SIGH_BASE_VOLUME, SIGH_AT[k], endAt));
                end = UnityEngine.Mathf.Max(end, endAt);
            }
            if (vocal != null && sighClip != null)
            {
                float endAt = SIGH_AT[k] + echoAfter + AudibleLength(sighClip) / echoPitch;
                chorus.Add((vocal, SIGH_VOLUME, SIGH_AT[k] + echoAfter, endAt));
                end = UnityEngine.Mathf.Max(end, endAt);
            }
        }
    }

    /// <summary>One tree's penunggu: it appears by the trunk facing the player, plays a
    /// spell idle then an idle, and after its stay sinks and shrinks into the tree.</summary>
    private System.Collections.IEnumerator TreeSpiritRises(UnityEngine.Transform tree, UnityEngine.Transform player, bool woman, float stay)
    {
        var go = new UnityEngine.GameObject("TreeSpirit");
        var fromPlayer = Flat(player.position - tree.position);
        fromPlayer = fromPlayer.sqrMagnitude > 0.01f ? fromPlayer.normalized : UnityEngine.Vector3.forward;
        var behind = tree.position + fromPlayer * 0.9f; // just off the trunk, on the player's side
        go.transform.position = behind;
        go.transform.rotation = UnityEngine.Quaternion.LookRotation(fromPlayer, UnityEngine.Vector3.up);
        var model = PathwayToMiririx.Scenes.MalaySpirits.TreeSpirit(go, woman);
        // With no model, nothing shows and the coroutine ends.
        if (model == null) { UnityEngine.Object.Destroy(go); yield break; }
        UnityEngine.Debug.Log($"[FLOATING] a tree's penunggu rises at ({behind.x:0},{behind.z:0})");
        yield return new UnityEngine.WaitForSeconds(0.2f);
        model.Play("Spell_Simple_Idle_Loop", 0.6f, 0.6f);
        yield return new UnityEngine.WaitForSeconds(SPIRIT_RISE);
        model.Play("Idle_Loop", 0.8f, 0.6f);
        // Example: a stay of 6 s waits max(0.5, 6 − 1.6 − 0.2) = 4.2 s before sinking. The wait is
        // never under 0.5 s.
        yield return new UnityEngine.WaitForSeconds(UnityEngine.Mathf.Max(0.5f, stay - SPIRIT_RISE - 0.2f));
        // ...and back into the tree, sinking as it goes.
        var from = go.transform.position;
        var into = tree.position + UnityEngine.Vector3.up * 1.2f;
        for (float t = 0f; t < SPIRIT_GONE && go != null; t += UnityEngine.Time.deltaTime)
        {
            float e = t / SPIRIT_GONE;
            go.transform.position = UnityEngine.Vector3.Lerp(from, into, e);
            // The scale eases with e² from 1 down to 0.05 as the spirit reaches the trunk 1.2 m
            // up.
            go.transform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(1f, 0.05f, e * e);
            yield return null;
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>The chorus's shared envelope: fading in over 4.5 s and out over 6 s, or over
    /// 40 and 50 per cent of its length where it is shorter. Once it is fading, each voice
    /// still playing gets a train of echoes.</summary>
    private System.Collections.IEnumerator ChorusEnvelope(System.Collections.Generic.List<System.ValueTuple<PathwayToMiririx.Audio.BoundAudioSource, float, float, float>> voices,
        float t0, System.Func<float> end)
    {
        var feed = new System.Collections.Generic.Dictionary<PathwayToMiririx.Audio.BoundAudioSource, (UnityEngine.AudioSource, float)>();
        bool struck = false;
        float liveEnd = 0f;
        while (true)
        {
            float t = UnityEngine.Time.time - t0;
            float end_ = end();
            // Once a live estimate exists (after 0.5 s), it replaces the planned end.
            if (liveEnd > 0f) end_ = liveEnd;
            // The fades shrink for short choruses: an 8 s chorus fades in over 3.2 s and out over
            // 4 s; a 20 s chorus keeps 4.5 s and 6 s.
            float fadeIn = end_ > 0f ? UnityEngine.Mathf.Min(CHORUS_FADE_IN, end_ * 0.4f) : CHORUS_FADE_IN;
            float fadeOut = end_ > 0f ? UnityEngine.Mathf.Min(CHORUS_FADE_OUT, end_ * 0.5f) : CHORUS_FADE_OUT;
            float g = UnityEngine.Mathf.Clamp01(t / fadeIn);
            // The fade-out and the exit both wait 3 s, so the first frames, before any end is
            // known, cannot close the chorus.
            float giveway = end_ > 0f && t > 3f ? UnityEngine.Mathf.Clamp01((end_ - t) / fadeOut) : 1f;
            // Both fades are squared, so the level climbs slowly then quickly, and drops quickly
            // then trails off.
            float fade = g * g * giveway * giveway;
            float bend = 1f;
            bool alive = false;
            foreach (var (bed, level, at, endAt) in voices)
            {
                if (bed == null) continue;
                alive = true;
                bed.SetBaseline(level * fade);
                if (!feed.TryGetValue(bed, out var entry))
                {
                    var src = bed.GetComponent<UnityEngine.AudioSource>();
                    entry = (src, src != null ? src.pitch : 1f);
                    feed[bed] = entry;
                }
                if (entry.Item1 != null) entry.Item1.pitch = entry.Item2 * bend;
            }
            // The chorus's length is the latest end of its playing sources.
            float chorus = 0f;
            foreach (var (_, s) in feed)
            {
                if (s.Item1 == null || s.Item1.clip == null || !s.Item1.isPlaying) continue;
                // What each voice has yet to say, at its own speed.
                chorus = UnityEngine.Mathf.Max(chorus, t + (AudibleLength(s.Item1.clip) - s.Item1.time) / UnityEngine.Mathf.Max(0.1f, s.Item1.pitch));
            }
            // Voices not yet started count with their planned end.
            foreach (var (_, _, at, endAt) in voices)
                if (t < at) chorus = UnityEngine.Mathf.Max(chorus, endAt);
            if (t > 0.5f && chorus > 0f) liveEnd = chorus;
            // As the chorus fades out, each playing voice gets fainter, later echoes.
            if (!struck && end_ > 0f && t > 3f && giveway < ECHO_AT_DOWN)
            {
                struck = true;
                int heard = 0;
                foreach (var (bed, level, at, endAt) in voices)
                {
                    if (bed == null || !feed.TryGetValue(bed, out var s) || s.Item1 == null || !s.Item1.isPlaying) continue;
                    for (int e = 0; e < ECHO_LEVEL.Length; e++)
                    {
                        // Four echoes follow, 0.75 s apart, at 0.8, 0.55, 0.35 and 0.2 of the
                        // voice's level × 1.3. A sigh at 0.79 echoes at about 0.82, 0.56, 0.36 and
                        // 0.21.
                        Echo(s.Item1, level * ECHO_FROM * ECHO_LEVEL[e], (e + 1) * ECHO_GAP);
                        heard++;
                    }
                }
                UnityEngine.Debug.Log($"[FLOATING] the penunggu's sighs echo away ({heard} echoes)");
            }
            if (t > 3f && (!alive || t >= end_)) break;
            yield return null;
        }
    }

    /// <summary>The time of a clip's last audible sample, cached per clip.</summary>
    private static float AudibleLength(UnityEngine.AudioClip c)
    {
        if (c == null) return 0f;
        if (_audible.TryGetValue(c, out float at)) return at;
        int ch = UnityEngine.Mathf.Max(1, c.channels);
        int n = c.samples;
        // The whole clip is read once. The result is cached per clip in a static map for the
        // session, so repeat calls cost only a lookup.
        var data = new float[n * ch];
        int last = n;
        if (c.GetData(data, 0))
        {
            last = 0;
            // The scan runs from the end for the last sample louder than 0.01; the index divided
            // by channels gives the frame. Example: last frame 96000 at 48 kHz gives 2.0 s. An
            // all-quiet clip gives 0, and a clip whose data cannot be read gives its full length.
            for (int i = data.Length - 1; i >= 0; i--)
                if (UnityEngine.Mathf.Abs(data[i]) > 0.01f) { last = i / ch; break; }
        }
        at = (float)last / (float)c.frequency;
        _audible[c] = at;
        return at;
    }

    /// <summary>An echo of a sigh: the same sound from the same place, later and quieter,
    /// fading away.</summary>
    void Echo(UnityEngine.AudioSource from, float level, float after)
    {
        var go = new UnityEngine.GameObject("FloatingVillageEcho");
        go.transform.position = from.transform.position;
        var src = go.AddComponent<UnityEngine.AudioSource>();
        src.clip = from.clip;
        src.playOnAwake = false;
        src.spatialBlend = 1f;
        src.rolloffMode = UnityEngine.AudioRolloffMode.Logarithmic;
        src.minDistance = from.minDistance;
        src.maxDistance = from.maxDistance;
        src.dopplerLevel = 0f;
        src.spatialize = true;
        src.spatializePostEffects = false;
        src.pitch = from.pitch;
        var bed = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bed.Bus = "SFX";
        bed.SetBaseline(level);
        PathwayToMiririx.Audio.SpatialSource.Ensure(src);
        // The echo starts at the source's current place in the clip, delayed, so it repeats what
        // is being said now.
        src.time = from.time;
        src.PlayDelayed(after);
        StartCoroutine(EchoFade(bed, level, after));
        // The echo object lives through its delay, the 4.5 s fade and half a second more.
        UnityEngine.Object.Destroy(go, after + ECHO_FADE + 0.5f);
    }

    private System.Collections.IEnumerator EchoFade(PathwayToMiririx.Audio.BoundAudioSource b, float level, float after)
    {
        yield return new UnityEngine.WaitForSeconds(after);
        for (float t = 0f; t < ECHO_FADE && b != null; t += UnityEngine.Time.deltaTime)
        {
            float e = 1f - t / ECHO_FADE;
            // The level falls from full to 0 over 4.5 s along a squared curve.
            b.SetBaseline(level * e * e);
            yield return null;
        }
    }

    /// <summary>After the disaster, the felled trees rise back into place, each only once
    /// the player is clear of it.</summary>
    private System.Collections.IEnumerator RestoreTrees()
    {
        _sighed = false;
        // The list is copied and then cleared, so trees felled while this runs go into a fresh
        // list for the next restore instead of being lost or raised twice.
        var waiting = new System.Collections.Generic.List<System.ValueTuple<UnityEngine.Transform, UnityEngine.Quaternion>>(_down);
        _down.Clear();
        if (waiting.Count == 0) yield break;
        // The ground first settles for a moment, then the trees rise.
        yield return new UnityEngine.WaitForSeconds(1.1f);
        UnityEngine.Debug.Log($"[FLOATING] the fallen trees rise again ({waiting.Count})");
        var risen = new System.Collections.Generic.List<UnityEngine.Transform>();
        // A tree never rises inside you; it waits until the player has stepped clear.
        while (waiting.Count > 0)
        {
            var here = Player();
            var rising = new System.Collections.Generic.List<System.ValueTuple<UnityEngine.Transform, UnityEngine.Quaternion, UnityEngine.Quaternion>>();
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                var (t, at) = waiting[i];
                if (t == null) { waiting.RemoveAt(i); continue; }
                // Trees within 1.6 m of the player wait and are retried every 0.5 s. The loop
                // lasts until every tree is up or destroyed.
                if (here != null && Flat(here.position - t.position).magnitude < KEEP_CLEAR) continue;
                rising.Add((t, at, t.rotation));
                waiting.RemoveAt(i);
            }
            // Once, the first time any tree starts: a few of the nearest speak back.
            if (!_sighed && rising.Count > 0)
            {
                _sighed = true;
                StartCoroutine(PenungguSigh(rising.ConvertAll(r => r.Item1)));
            }
            for (float t = 0f; t < RISE_SECONDS && rising.Count > 0; t += UnityEngine.Time.deltaTime)
            {
                float e = UnityEngine.Mathf.SmoothStep(0f, 1f, t / RISE_SECONDS);
                foreach (var (tr, at, from) in rising)
                    if (tr != null) tr.rotation = UnityEngine.Quaternion.Slerp(from, at, e);
                yield return null;
            }
            foreach (var (t, at, from) in rising)
            {
                if (t == null) continue;
                t.rotation = at;
                // Colliders turn solid only once the tree is upright, so a tree mid-rise never
                // pushes the player.
                foreach (var c in t.GetComponentsInChildren<UnityEngine.Collider>(false))
                    if (c != null) c.isTrigger = false;
                // The tree goes back into the standing list so a later chase can fell it again. If
                // ClearTrees never ran, _standing is null and nothing is added.
                _standing?.Add(t);
                risen.Add(t);
            }
            // Half a second between batches while some still wait.
            if (waiting.Count > 0) yield return new UnityEngine.WaitForSeconds(0.5f);
        }
        // The risen trees rejoin the forest's batching.
        PathwayToMiririx.Scenes.ForestLooks.Rebatch(risen);
        UnityEngine.Debug.Log($"[FLOATING] the forest stands again: {risen.Count} trees back in place");
    }

    /// <summary>Trees within 17 m of the floating village fall away from it, passable while
    /// down; they rise again in the aftermath.</summary>
    private void ClearTrees(Village v)
    {
        // Trees are checked at most every 0.15 s, not every frame.
        if (UnityEngine.Time.time < _nextClear) return;
        _nextClear = UnityEngine.Time.time + 0.15f;
        // The standing list is built on first use. After that it shrinks as trees fall and grows
        // again as they rise. Trees carrying a PerimeterTree are never felled.
        if (_standing == null)
        {
            _standing = new System.Collections.Generic.List<UnityEngine.Transform>();
            var trees = UnityEngine.GameObject.Find("Trees");
            if (trees != null)
                foreach (UnityEngine.Transform t in trees.transform)
                    if (t != null && t.name == "Tree" && t.GetComponentInChildren<PathwayToMiririx.Audio.PerimeterTree>(false) == null) _standing.Add(t);
        }
        var centre = Flat(v.T.position);
        // The reach is 17 m from the village centre, 6 m beyond its 11 m fence.
        float reach = 11f + CLEAR_REACH;
        for (int i = _standing.Count - 1; i >= 0; i--)
        {
            var t = _standing[i];
            if (t == null) { _standing.RemoveAt(i); continue; }
            var away = Flat(t.position) - centre;
            if (away.magnitude > reach) continue;
            // A tree leaves the list as it falls, so it is felled once until it rises again.
            _standing.RemoveAt(i);
            // Taken out of the batch and made passable while it lies down.
            PathwayToMiririx.Scenes.ForestLooks.Unbatch(t);
            foreach (var c in t.GetComponentsInChildren<UnityEngine.Collider>(false))
                if (c != null) c.isTrigger = true;
            // A tree right at the centre falls forward instead of along a zero vector.
            StartCoroutine(Fell(t, away.sqrMagnitude > 0.01f ? away.normalized : UnityEngine.Vector3.forward));
            _felled++;
        }
    }

    private System.Collections.IEnumerator Fell(UnityEngine.Transform tree, UnityEngine.Vector3 away)
    {
        var from = tree.rotation;
        // The tree is recorded with its standing rotation so RestoreTrees can put it back.
        _down.Add((tree, from));
        // It tilts 86° about the horizontal axis square to away, so the top falls away from the
        // village.
        var to = UnityEngine.Quaternion.AngleAxis(86f, UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, away)) * from;
        // Crash sounds play at most once per 2.5 s across all trees.
        if (UnityEngine.Time.time >= _nextCrash)
        {
            _nextCrash = UnityEngine.Time.time + CRASH_GAP;
            var fall = UnityEngine.Resources.Load<UnityEngine.AudioClip>(
                "Audio/SFX/Village/Quake_Tree_Fall_" + UnityEngine.Random.Range(1, 3));
            // Played from 3.5 s in, so only the clip's tail sounds.
            if (fall != null && fall.length > 4f)
            {
                var go = new UnityEngine.GameObject("FloatingVillageTree");
                go.transform.position = tree.position + UnityEngine.Vector3.up * 2f + away * 3f;
                var src = go.AddComponent<UnityEngine.AudioSource>();
                src.clip = fall;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = UnityEngine.AudioRolloffMode.Logarithmic;
                src.minDistance = 6f;
                src.maxDistance = 120f;
                src.dopplerLevel = 0f;
                src.spatialize = true;
                src.spatializePostEffects = false;
                var sndBed = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                sndBed.Bus = "SFX";
                sndBed.SetBaseline(CRASH_VOLUME);
                PathwayToMiririx.Audio.SpatialSource.Ensure(src);
                src.Play();
                src.time = 3.5f;
                UnityEngine.Object.Destroy(go, fall.length - 3.5f + 0.5f);
            }
        }
        for (float t = 0f; t < FELL_SECONDS && tree != null; t += UnityEngine.Time.deltaTime)
        {
            float e = t / FELL_SECONDS;
            // Squared progress makes the tree slow at the top and fastest as it lands.
            e = e * e;
            tree.rotation = UnityEngine.Quaternion.Slerp(from, to, e);
            yield return null;
        }
        if (tree != null) tree.rotation = to;
    }

    public static bool IsFloatingFence(UnityEngine.Collider c) => _instance != null && _instance._floating != null && _instance._floating.Fence.Contains(c);

    /// <summary>The floating village's fence touched the player: it reaches you once, until
    /// you are clear of it again.</summary>
    public static void FenceStruck(UnityEngine.Collider c)
    {
        if (_instance == null || _instance._floating == null || _instance._inside) return;
        var player = _instance.Player();
        if (player != null) { _instance._inside = true; _instance.Touch(_instance._floating, player); }
    }

    public static bool ChaseNear(UnityEngine.Vector3 at, float within)
        => _instance != null && _instance._floating != null && Flat(at - _instance._floating.T.position).magnitude - 11f < within;

    private void Touch(Village v, UnityEngine.Transform player)
    {
        var fromCentre = Flat(player.position - v.T.position);
        // _heading is a unit vector, so |cross.y| is the player's distance from its line of
        // travel, and the sign of the dot product says whether she is ahead of it.
        float alongSide = UnityEngine.Mathf.Abs(UnityEngine.Vector3.Cross(_heading, fromCentre).y);
        bool ahead = UnityEngine.Vector3.Dot(_heading, fromCentre) > 0f;
        UnityEngine.Debug.Log($"[FLOATING] the fence reaches you: {alongSide:0.0} m off its centre line{(ahead ? "" : ", behind it")}");
        // Just after a graze or a dive the fence is still sweeping past, so it cannot strike.
        if (UnityEngine.Time.time < _sweepUntil)
        {
            UnityEngine.Debug.Log("[FLOATING] still sweeping past: no harm");
            return;
        }
        // Dive flat: the village's fence passes over you and it circles back.
        if (PlayerController.Diving)
        {
            UnityEngine.Debug.Log("[FLOATING] you dived: it passes over you");
            Speech.SayUrgent(PASSED_OVER);
        }
        // Met ahead and near its centre line: it strikes.
        else if (ahead && alongSide <= CENTRE_WIDTH)
        {
            Strike();
            return;
        }
        else
        {
            // Off the centre line or behind it: only a graze.
            Speech.SayUrgent(GRAZED);
        }
        // A touch that does not kill loosens the ring to at most 0.05 and ends centring. It then
        // circles out and tightens again over roughly 15 s at Pace 1.
        _tight = UnityEngine.Mathf.Min(_tight, RETIGHTEN_FROM);
        _centring = false;
        _sweepUntil = UnityEngine.Time.time + SWEEP_SECONDS;
        // Sometimes it sweeps back the way it came, so you cannot learn which way it goes.
        if (UnityEngine.Random.value < 0.4f) _spin = -_spin;
    }

    private void Start()
    {
        if (_villages.Count < 2)
        {
            UnityEngine.Debug.LogWarning("[FLOATING] fewer than two villages: none will float");
            _finished = true;
            return;
        }
        if (_finished)
        {
            UnityEngine.Debug.Log("[FLOATING] already done in this hunt (from the save)");
            return;
        }
        StartCoroutine(Run());
    }

    private System.Collections.IEnumerator Run()
    {
        if (_now && _filmDelay > 0f)
            yield return new UnityEngine.WaitForSeconds(_filmDelay);
        while (!_now)
        {
            float left = HuntClock.SecondsLeft;
            // The window is between 1200 and 1.5 s left, outside a banishment. -floatnow skips it.
            if (left > 1.5f && left <= START_LEFT && !HuntClock.Banishing) break;
            yield return new UnityEngine.WaitForSeconds(0.5f);
        }
        _started = true;
        // The weather is read once, when the window opens.
        _single = _forceSingle || ForestWeather.Bad;
        PlaceTree();
        UnityEngine.Debug.Log($"[FLOATING] the window opens: {(_single ? "ONE village (rain or winter)" : "TWO villages (fair weather)")}, {HuntClock.SecondsLeft:0} s left");

        if (_single)
        {
            if (_escaped >= 1) { FinishAll(); yield break; }
            float left0 = HuntClock.SecondsLeft;
            // Example: a window opening at 1200 s left rises somewhere between 260 and 1200 s
            // left. Opened with under 260 s left, the range collapses to 260 and the wait below
            // ends at once.
            float earliest = 260f, latest = UnityEngine.Mathf.Min(left0, START_LEFT);
            float rise = _now ? left0 : UnityEngine.Random.Range(earliest, UnityEngine.Mathf.Max(earliest, latest));
            var v = _villages[UnityEngine.Random.Range(0, _villages.Count)];
            UnityEngine.Debug.Log($"[FLOATING] {v.T.name} will rise at {rise:0} s left");
            while (!_now && HuntClock.SecondsLeft > rise && !Over) yield return new UnityEngine.WaitForSeconds(0.5f);
            if (Over) yield break;
            yield return Chase(v, RISE_FIRST);
            if (Over) yield break;
            FinishAll();
        }
        else
        {
            var first = _villages[_order];
            var second = _villages[(_order + 1) % _villages.Count];
            // A resumed save that already escaped the first skips it.
            if (_escaped >= 1) first.Rewarded = true; else { yield return Chase(first, RISE_FIRST); if (Over) yield break; }
            // The second waits for ten minutes left.
            if (_now) yield return new UnityEngine.WaitForSeconds(10f);
            while (!_now && HuntClock.SecondsLeft > SECOND_LEFT && !Over) yield return new UnityEngine.WaitForSeconds(0.5f);
            if (Over) yield break;
            if (_escaped >= 2) { FinishAll(); yield break; }
            // The second line is spoken whenever one village is already counted, including one
            // counted by a resumed save.
            yield return Chase(second, _escaped >= 1 ? RISE_SECOND : RISE_FIRST);
            if (Over) yield break;
            FinishAll();
        }
    }

    /// <summary>Whether the villages' sequence is over: finished, struck, climbed, the player
    /// dying or being banished.</summary>
    private bool Over => _finished || _struck || _climbed || PlayerStats.IsDying || HuntClock.Banishing;

    /// <summary>One village's quake, rise and chase, followed by the aftermath unless the
    /// player fell.</summary>
    private System.Collections.IEnumerator Chase(Village v, string riseLine)
    {
        // Each run takes a serial, so an older aftermath backs off when a newer run owns it.
        int generation = ++_clearGen;
        try { yield return ChaseBody(v, riseLine); }
        finally
        {
            // Whether the player fell is read when the body is left. A fall leaves the forest
            // hushed. Otherwise the aftermath restores it, or, when this component can no longer
            // start coroutines, the flags and clutter are restored here at once.
            if (PlayerStats.IsDying || _struck)
                UnityEngine.Debug.Log("[FLOATING] you fell: the forest stays quiet");
            else
            {
                if (isActiveAndEnabled) StartCoroutine(Aftermath(generation));
                else
                {
                    ForestEnemyBase.VillageClear = false;
                    VillageHush.End();
                    ClutterPassable(false);
                }
            }
        }
    }

    /// <summary>The aftermath: the forest stays quiet for <see cref="AFTERMATH"/> seconds
    /// while the felled trees rise, then recovers, and the creatures hold off a while longer.
    /// A newer chase or the player's death ends it early.</summary>
    private System.Collections.IEnumerator Aftermath(int generation)
    {
        UnityEngine.Debug.Log($"[FLOATING] the aftermath: the forest stays quiet for {AFTERMATH:0} s; {_felled} trees thrown down so far");
        StartCoroutine(RestoreTrees());
        for (float t = 0f; t < AFTERMATH; t += UnityEngine.Time.deltaTime)
        {
            if (generation != _clearGen) yield break;
            if (PlayerStats.IsDying) yield break;
            yield return null;
        }
        // Only after the full 30 s are the creatures released, the clutter made solid and the hush
        // ended. The creatures then wait another 15 s.
        ForestEnemyBase.VillageClear = false;
        ClutterPassable(false);
        ForestEnemyBase.HoldOff(CREATURES_AFTER);
        VillageHush.End();
        UnityEngine.Debug.Log($"[FLOATING] the forest's sounds return; creatures free again in {CREATURES_AFTER:0} s");
    }

    private System.Collections.IEnumerator ChaseBody(Village v, string riseLine)
    {
        UnityEngine.Debug.Log($"[FLOATING] {v.T.name}: the quake ({_quake:0} s), the rise ({_rise:0} s), then the chase ({_chase:0} s)");
        bool subsequent = riseLine == RISE_SECOND;
        if (_watch && Player() != null)
        {
            // Stand opposite it, facing it, so the rise fills the view.
            var toward = Flat(-v.Home);
            var spot = toward.normalized * 38f;
            Player().position = new UnityEngine.Vector3(v.Home.x + spot.x, Player().position.y, v.Home.z + spot.z);
            Player().rotation = UnityEngine.Quaternion.LookRotation(-spot, UnityEngine.Vector3.up);
        }
        // The creatures hold back and the forest hushes from the quake to the aftermath.
        ForestEnemyBase.VillageClear = true;
        ClutterPassable(true);
        VillageHush.Begin(this, v.T);
        Mayhem(v, true);
        StartCoroutine(MayhemBuilds(v, _quake));
        UnityEngine.Debug.Log("[FLOATING] creatures held back for the quake and the chase");
        UnityEngine.Debug.Log($"[FILM] quake starts: game {UnityEngine.Time.time:F3} frame {UnityEngine.Time.frameCount} dsp {UnityEngine.AudioSettings.dspTime:F3}");
        Speech.SayUrgent(subsequent ? QUAKE_SECOND : QUAKE_FIRST);
        QuakeChop.Arm(_quake + BEAT_SURGE);
        var playerNow = Player();
        var big = PlayWide(RISE_CLIP, playerNow != null ? playerNow.position + playerNow.right * 22f + UnityEngine.Vector3.up * 2f : v.T.position + UnityEngine.Vector3.up * 2f);
        if (big != null) StartCoroutine(RumbleBuilds(big, _quake));
        StartCoroutine(RealQuake(_quake));
        // The cutaway runs until the sequence is over or the village is floating.
        if (v.Quake != null)
            StartCoroutine(v.Quake.Cutaway(_quake, _rise, v.T, () => Over || _floating == v));
        if (v.Quake != null)
            yield return v.Quake.Disaster(_quake, () => Over);
        else
            for (float t = 0f; t < _quake && !Over; t += UnityEngine.Time.deltaTime) yield return null;
        if (Over)
        {
            QuakeChop.Disarm();
            Mayhem(v, false);
            v.Quake?.Calm();
            v.Quake?.EndCutaway();
            yield break;
        }

        // It rises, and the music comes in with it.
        UnityEngine.Debug.Log($"[FLOATING] {v.T.name} rises, the music comes in; {ForestEnemyBase.HiddenForVillage} of {ForestEnemyBase.Live.Count} creatures out of sight");
        Speech.SayUrgent(riseLine);
        MusicOn(v);
        float t_ = 0f;
        while (t_ < _rise && !Over)
        {
            t_ += UnityEngine.Time.deltaTime;
            float f = UnityEngine.Mathf.Clamp01(t_ / _rise);
            float hover, wobble, sway;
            if (f < 0.45f)
            {
                // Three heaves, each higher, rocking side to side.
                float q = f / 0.45f * 3;
                int h = UnityEngine.Mathf.Min(2, (int)q);
                float local = q - h;
                hover = (0.12f + h * 0.12f) * UnityEngine.Mathf.Sin(local * UnityEngine.Mathf.PI);
                wobble = 0.12f;
                sway = 2.2f * UnityEngine.Mathf.Sin(local * UnityEngine.Mathf.PI) * (h % 2 == 0 ? 1f : -1f);
            }
            else
            {
                // 0.45 and 0.55 sum to 1, so e runs from 0 at the end of the heaves to exactly 1
                // when the rise ends. With the default 8 s rise, the heaves take 3.6 s and the lift
                // takes 4.4 s.
                float e = (f - 0.45f) / 0.55f;
                hover = FLOAT_HEIGHT * UnityEngine.Mathf.Pow(e, 2.2f);
                wobble = UnityEngine.Mathf.Lerp(0.10f, 0.02f, e);
                sway = 1.2f * (1f - e) * UnityEngine.Mathf.Sin(t_ * 3.1f);
            }
            Move(v, v.Home + new UnityEngine.Vector3(UnityEngine.Random.Range(-wobble, wobble), hover,
                UnityEngine.Random.Range(-wobble, wobble)));
            v.T.rotation = UnityEngine.Quaternion.Euler(sway, 0f, sway * 0.6f);
            yield return null;
        }
        v.T.rotation = UnityEngine.Quaternion.identity;
        // The rise is over, so a tremor still fading ends here.
        v.Quake?.Calm();
        v.Quake?.EndCutaway();
        if (Over) { Mayhem(v, false); MusicOff(); yield break; }

        SetFloating(v);
        Speech.SayUrgent(CHASE_ON);
        var player = Player();
        _heading = player != null ? Flat(player.position - v.T.position).normalized : UnityEngine.Vector3.forward;
        _spin = UnityEngine.Random.value < 0.5f ? 1 : -1; // which way it goes round you this time
        _tight = 0f; // the ring starts wide and tightens
        _yourSpeed = 0f;
        _lastPlayerAt = UnityEngine.Vector3.zero;
        _centring = false;
        _inside = false;
        _sweepUntil = 0f;
        t_ = 0f;
        _lastGap = 999;
        _closest = 999;
        _nextFlash = UnityEngine.Time.time + UnityEngine.Random.Range(2f, 5f);
        bool running = false;
        while (t_ < _chase && !Over)
        {
            float dt = UnityEngine.Time.deltaTime;
            t_ += dt;
            var at_ = v.T.position;

            // The height follows the music: a bar-long cosine swell with a slow sway,
            // eased in over the first two seconds.
            float musicT = MusicBeatTime(t_);
            float bar = musicT / BAR_SECONDS;
            // y is rebuilt from the home height every frame, replacing the transform's own y, so
            // the height never drifts. After the first 2 s it ranges from about 0.2 to 2.2 m above
            // home: 1.2 ± 0.7 ± 0.3.
            at_.y = v.Home.y + FLOAT_HEIGHT + (UnityEngine.Mathf.Cos(2 * UnityEngine.Mathf.PI * bar) * 0.7f
                + UnityEngine.Mathf.Sin(t_ * 0.37f + 0.6f) * 0.3f) * GHOST_SWELL
                * UnityEngine.Mathf.Clamp01(t_ / 2f);
            if (player != null)
            {
                var reach = Flat(player.position - at_);
                float dist = UnityEngine.Mathf.Max(0.01f, reach.magnitude), ringGap = dist - 11f;
                var toYou = reach / dist;
                // The ring tightens over time, faster at a quicker pace.
                _tight = UnityEngine.Mathf.Min(1, _tight + dt * Pace / TIGHTEN_SECONDS);
                // This is the target distance from the village centre: the 11 m fence radius plus
                // a margin falling from 9 m to -1.5 m, so a fully tightened ring sits 1.5 m inside
                // the player. Centring starts at _tight 0.55, when the margin is 9 − 10.5 × 0.55 ≈
                // 3.2 m.
                float ring = 11f + UnityEngine.Mathf.Lerp(RING_WIDE, RING_TOUCH, _tight);
                var around = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, toYou) * _spin; // round you, this way today
                // This is the pull toward or away from the player, (dist − ring) / 4, clamped to
                // [-1, 2.5]. Example: 30 m off against a ring of 20 m gives 2.5, a hard inward
                // pull; 16 m off gives -1, which backs it away while it is inside its ring.
                float tow = UnityEngine.Mathf.Clamp((dist - ring) / RING_EASE, -1f, 2.5f);
                var wanted = around + toYou * tow;
                // It looks 6 m ahead along the wanted line, so the ±97 m bound is met before the
                // village reaches it.
                var holding = Flat(at_) + wanted.normalized * 6f; // where it will be
                if (UnityEngine.Mathf.Abs(holding.x) > BOUND || UnityEngine.Mathf.Abs(holding.z) > BOUND)
                    // at the boundary it turns the other way round, at most once in three seconds
                    if (UnityEngine.Time.time > _spinFlipAt)
                    {
                        _spinFlipAt = UnityEngine.Time.time + 3f;
                        _spin = -_spin;
                        wanted = -around + toYou * tow; // skirt it the other way
                    }
                if (_tight >= CENTRE_FROM)
                {
                    if (!_centring)
                    {
                        _centring = true;
                        UnityEngine.Debug.Log("[FLOATING] it turns in to centre itself on you");
                        if (UnityEngine.Time.time - _lastCall > 2f)
                        {
                            _lastCall = UnityEngine.Time.time;
                            Speech.SayUrgent(WARN[Side(player, at_)]);
                        }
                    }
                    wanted = toYou;
                }
                // Right on top of you the heading holds where it was going.
                if (dist < 12f)
                    wanted = _heading;
                // The commit cue, once, as a centring village comes within 4 m.
                bool closing = _centring && ringGap < 4f;
                // The cue plays once per centring, and only while the gap is between 0.5 and 4 m.
                // _commitCued is cleared below whenever centring stops, so a later centring cues
                // again.
                if (closing && !_commitCued && ringGap > 0.5f)
                {
                    _commitCued = true;
                    Play(COMMIT_CLIP, at_ + toYou * 11f + UnityEngine.Vector3.up * 1f, 1f, 120f, false, 8f, 1f, 0f, false, false, false);
                    PathwayToMiririx.Accessibility.Speech.FireSubtitleOnly(
                        COMMIT_CAPTION, true, "", 1.2f);
                    UnityEngine.Debug.Log($"[FLOATING] the fence lunges: gap {ringGap:0.0} m");
                }
                if (!_centring) _commitCued = false;
                // While closing, the turn rate drops from 75°/s to 5°/s (each times Pace). The
                // lunge keeps its line and a sidestep can leave it; at the orbit rate it would
                // track the player round.
                float turn = closing ? COMMIT_TURN : ORBIT_TURN;
                _heading = UnityEngine.Vector3.RotateTowards(_heading, wanted.normalized,
                    turn * Pace * UnityEngine.Mathf.Deg2Rad * dt, 0);
                // How open the ring is and how fast you really are.
                var pos = Flat(player.position);
                // This is the player's measured ground speed. It reads 0 on the first frame of a
                // chase, while _lastPlayerAt still holds the zero set before the loop.
                float yours = dt > 0 && _lastPlayerAt.sqrMagnitude > 0 ? (pos - _lastPlayerAt).magnitude / dt : 0f;
                _lastPlayerAt = pos;
                // The speed is capped at 8 m/s and smoothed at a rate of about 2 per second, so a
                // teleport or one jerky frame barely moves it.
                _yourSpeed = UnityEngine.Mathf.Lerp(_yourSpeed, UnityEngine.Mathf.Min(yours, 8f), UnityEngine.Mathf.Clamp01(dt * 2));
                // close is 0 within 1 m of the target ring and 1 at 5 m beyond it. The speed runs
                // from the orbit speed up to the larger of the catch speed and the player's own
                // speed plus 0.8 m/s, so a distant village outruns a fleeing player. Example at
                // Pace 1: 3.8 m/s on the ring; 5 m out with the player at 6 m/s, 6.8 m/s.
                float close = UnityEngine.Mathf.InverseLerp(ring - 11f + 1, ring - 11f + 5, ringGap);
                float chosen = UnityEngine.Mathf.Lerp(ORBIT_SPEED * Pace, UnityEngine.Mathf.Max(CATCH_SPEED * Pace, _yourSpeed + 0.8f), close);
                // A twice-a-bar surge in its speed, except while committing.
                if (!closing)
                    chosen *= 1f + BEAT_SURGE * UnityEngine.Mathf.Cos(2 * UnityEngine.Mathf.PI * bar * 2);
                at_ += _heading * chosen * dt;
                // It stays within the forest's bounds.
                var kept = new UnityEngine.Vector3(UnityEngine.Mathf.Clamp(at_.x, -BOUND, BOUND), at_.y, UnityEngine.Mathf.Clamp(at_.z, -BOUND, BOUND));
                if ((kept - at_).sqrMagnitude > 1e-6f)
                {
                    // At the boundary it slides along it, giving up the part heading out.
                    _heading = Flat(_heading - UnityEngine.Vector3.Project(_heading, Flat(kept - at_).normalized)).normalized;
                    if (_heading.sqrMagnitude < 0.01f)
                        _heading = new UnityEngine.Vector3(-kept.z, 0f, kept.x).normalized;
                }
                at_ = kept;
                if (UnityEngine.Time.time >= _nextOrbitLog)
                {
                    _nextOrbitLog = UnityEngine.Time.time + 2;
                    UnityEngine.Debug.Log($"[FLOATING] circling: gap {ringGap:0.0} m, ring {ring - 11f:0.0} m, speed {chosen:0.0} m/s, yours {_yourSpeed:0.0}, music {musicT:0.00} s (bar {UnityEngine.Mathf.FloorToInt(bar) + 1}, beat {UnityEngine.Mathf.FloorToInt(bar * 4f) % 4 + 1}), height {at_.y - v.Home.y:0.00} m");
                }
            }
            Move(v, at_);
            ClearTrees(v);
            // The film's circle: the player runs round the village while it chases,
            // from -filmwait on or once it is near.
            if (_circle != 0f && player != null && !running
                && (t_ >= _filmWait || Flat(player.position - v.T.position).magnitude - 11f < 11f))
            {
                running = true;
                UnityEngine.SelfTest.HoldNow(UnityEngine.KeyCode.UpArrow, _chase - t_ + 0.3f);
                UnityEngine.Debug.Log("[FILM] running from the village");
            }
            if (player != null && running) SteerCircle(v, player);
            if (player != null && _chaseCam) ChaseCam(v, player, t_ < dt * 1.5f);
            // The test's automatic dodge while the ring closes: a dive, or a step away.
            if (player != null && _autoDodge != null && _centring && UnityEngine.Time.time > _autoAt)
            {
                var toP = Flat(player.position - v.T.position);
                float g = toP.magnitude - 11f;
                if (g < 1.3f)
                {
                    _autoAt = UnityEngine.Time.time + 3;
                    UnityEngine.Debug.Log($"[TEST] auto {_autoDodge} at gap {g:0.0}");
                    if (_autoDodge == "dive")
                        UnityEngine.SelfTest.PressNow(new UnityEngine.KeyCode[] { UnityEngine.KeyCode.LeftControl, UnityEngine.KeyCode.DownArrow });
                    else
                    {
                        // The key that steps most directly away from the village.
                        var awayP = Flat(v.T.position - player.position).normalized;
                        float onRight = UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(-player.right, awayP));
                        float onLeft = UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(player.right, awayP));
                        float onForward = UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(-player.forward, awayP));
                        bool rightOver = UnityEngine.Vector3.Dot(-player.right, awayP) < 0.3f;
                        bool leftOver = UnityEngine.Vector3.Dot(player.right, awayP) < 0.3f;
                        bool forwardOver = UnityEngine.Vector3.Dot(-player.forward, awayP) < 0.3f;
                        UnityEngine.KeyCode key = UnityEngine.KeyCode.LeftArrow;
                        float threat = 9f;
                        if (rightOver && onRight < threat) { threat = onRight; key = UnityEngine.KeyCode.LeftArrow; }
                        if (leftOver && onLeft < threat) { threat = onLeft; key = UnityEngine.KeyCode.RightArrow; }
                        if (forwardOver && onForward < threat) { threat = onForward; key = UnityEngine.KeyCode.DownArrow; }
                        UnityEngine.Debug.Log($"[TEST] tapping {key}");
                        UnityEngine.SelfTest.PressNow(new UnityEngine.KeyCode[] { key });
                    }
                }
            }
            if (player != null) Watch(v, player);
            // In rain the village draws down the storm.
            var kind = ForestWeather.Now;
            if (kind == ForestWeather.Kind.Rain) Storm(v);
            yield return null;
        }
        Mayhem(v, false);
        MusicOff();
        // A strike or a fall already ended it; no escape is spoken of.
        if (_struck || PlayerStats.IsDying) { CamOff(); yield break; }
        yield return Settle(v);
        CamOff();
    }

    /// <summary>Keep the player circling the village on the side she is on, turning back toward the centre near the edge and round obstacles.</summary>
    private void SteerCircle(Village v, UnityEngine.Transform player)
    {
        var off = Flat(player.position - v.T.position);
        if (off.sqrMagnitude < 0.01f) return;
        off.Normalize();
        var round = UnityEngine.Quaternion.Euler(0, _circle, 0) * off;
        // Beyond 50 m from the centre the run bends back inward.
        var onAt = Flat(player.position);
        // The inward bend is 0 at 50 m and full at 75 m.
        float bend = UnityEngine.Mathf.InverseLerp(50f, 75f, onAt.magnitude);
        if (bend > 0f)
        {
            var toward = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, onAt.normalized);
            if (UnityEngine.Vector3.Dot(toward, off) < 0f) toward = -toward;
            round = UnityEngine.Vector3.Slerp(round, (toward - onAt.normalized * 0.3f).normalized, bend).normalized;
        }
        // When it is close, run straight away from it.
        if ((Flat(player.position - v.T.position)).magnitude - 11f < 8f) round = off;
        // The first clear direction, trying wider turns each side.
        foreach (float turn in new float[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 100f, -100f, 130f, -130f })
        { var alt = UnityEngine.Quaternion.Euler(0, turn * UnityEngine.Mathf.Sign(_circle), 0) * round;
            if (Clear(player, alt)) { round = alt; break; } }
        player.rotation = UnityEngine.Quaternion.Slerp(player.rotation,
            UnityEngine.Quaternion.LookRotation(round, UnityEngine.Vector3.up), 6 * UnityEngine.Time.deltaTime);
        if (UnityEngine.Time.time >= _nextPosLog)
        {
            _nextPosLog = UnityEngine.Time.time + 2;
            UnityEngine.Debug.Log($"[FILM] you {Flat(player.position)} village {Flat(v.T.position)} gap {(Flat(player.position - v.T.position)).magnitude - 11f:0.0}");
        }
    }

    /// <summary>True when nothing solid stands within 4 m of the player that way.</summary>
    /// <remarks>
    /// A capsule cast rather than a ray; a collider already touching her counts only when it
    /// lies in the direction tested.
    /// </remarks>
    private static bool Clear(UnityEngine.Transform player, UnityEngine.Vector3 d)
    {
        var bottom = player.position + UnityEngine.Vector3.up * 0.8f;
        var top = player.position + UnityEngine.Vector3.up * 1.4f;
        // Triggers are ignored. At most 16 hits are kept, in a buffer shared with ChaseCam.
        int n = UnityEngine.Physics.CapsuleCastNonAlloc(bottom, top, 0.5f, d, _filmHits, 4f, ~0, UnityEngine.QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var h = _filmHits[i];
            if (h.collider == null || h.collider.transform.IsChildOf(player)) continue;
            // An initial overlap (distance 0) blocks only when its closest point lies in the
            // tested direction.
            if (h.distance <= 0f && UnityEngine.Vector3.Dot(Flat(h.collider.ClosestPoint(player.position) - player.position), d) <= 0f) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A film camera over the player's shoulder toward the village, switching every seven
    /// seconds to a view from behind the village, pulled in where something blocks it.
    /// </summary>
    private void ChaseCam(Village v, UnityEngine.Transform player, bool snap)
    {
        if (_cam == null)
        {
            _camStart = UnityEngine.Time.time;
            _camHunter = false;
            var go = new UnityEngine.GameObject("ChaseCam");
            _cam = go.AddComponent<UnityEngine.Camera>();
            _cam.fieldOfView = 55f;
            _cam.farClipPlane = 1000f;
            _cam.inset = new UnityEngine.Rect(0f, 0f, 1f, 1f);
            _cam.enabled = true;
        }
        var toVillage = Flat(v.T.position - player.position);
        float dist = toVillage.magnitude;
        var ahead = toVillage.sqrMagnitude > 0.01f ? toVillage.normalized : -player.forward;
        var side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, ahead);
        var camTarget = player.position - ahead * 7.5f + side * 3.5f + UnityEngine.Vector3.up * 3.2f;
        var aim = player.position + ahead * UnityEngine.Mathf.Min(dist * 0.45f, 14f) + UnityEngine.Vector3.up * 2.2f;
        // The view alternates every 7 s, counted from the camera's first frame.
        bool hunter = (int)((UnityEngine.Time.time - _camStart) / 7f) % 2 == 1;
        if (hunter)
        {
            // From behind the village, toward the player.
            camTarget = v.T.position + ahead * 13f - side * 3f + UnityEngine.Vector3.up * 6f;
            aim = UnityEngine.Vector3.Lerp(v.T.position - ahead * 11f, player.position, 0.6f) + UnityEngine.Vector3.up * FLOAT_HEIGHT;
        }
        var lookFrom = hunter ? v.T.position + UnityEngine.Vector3.up * 6f : player.position + UnityEngine.Vector3.up * 1.6f;
        var toCam = camTarget - lookFrom;
        int hits = UnityEngine.Physics.RaycastNonAlloc(lookFrom, toCam.normalized, _filmHits, toCam.magnitude, ~0, UnityEngine.QueryTriggerInteraction.Ignore);
        float safe = toCam.magnitude;
        for (int i = 0; i < hits; i++)
        {
            var h = _filmHits[i];
            if (h.collider == null || h.collider.transform.IsChildOf(player) || h.collider.transform.IsChildOf(v.T)) continue;
            // The camera is pulled in to 0.6 m short of a hit, but never nearer than 1.5 m.
            safe = UnityEngine.Mathf.Min(safe, UnityEngine.Mathf.Max(1.5f, h.distance - 0.6f));
        }
        camTarget = lookFrom + toCam.normalized * safe;
        // Switching view snaps rather than gliding between the two.
        if (hunter != _camHunter)
        {
            _camHunter = hunter;
            snap = true;
        }
        _camAt = snap ? camTarget : UnityEngine.Vector3.Lerp(_camAt, camTarget, 3 * UnityEngine.Time.deltaTime);
        _camLook = snap ? aim : UnityEngine.Vector3.Lerp(_camLook, aim, 3 * UnityEngine.Time.deltaTime);
        _cam.fieldOfView = 62f;
        _cam.transform.position = _camAt;
        _cam.transform.rotation = UnityEngine.Quaternion.LookRotation((_camLook - _camAt).normalized, UnityEngine.Vector3.up);
    }

    private void CamOff()
    {
        if (_cam == null) return;
        var cam = _cam;
        // The camera is cleared now so the next chase builds a new one; the old one lingers for 4
        // s.
        _cam = null;
        StartCoroutine(CamLater(cam));
    }

    private static System.Collections.IEnumerator CamLater(UnityEngine.Camera c)
    {
        yield return new UnityEngine.WaitForSeconds(4f);
        if (c != null) UnityEngine.Object.Destroy(c.gameObject);
    }

    /// <summary>The chase's pace: the game tempo, softened, over the weather's step scale.</summary>
    private static float Pace => (0.6f + 0.4f * GamePace.Tempo) / UnityEngine.Mathf.Max(0.5f, ForestWeather.PlayerStepScale);

    /// <summary>The village's mayhem builds over the quake: its sounds grow louder and its
    /// creatures' calls come faster, reaching full mayhem as the quake ends.</summary>
    private System.Collections.IEnumerator MayhemBuilds(Village v, float quake)
    {
        for (float t = 0f; t < quake && !Over; t += UnityEngine.Time.deltaTime)
        {
            float s = UnityEngine.Mathf.Clamp01(t / quake);
            // Example: halfway through the quake, ramp is 0.354 and the boost is about 1.62.
            float ramp = UnityEngine.Mathf.Pow(s, 1.5f); // slow at first, then faster
            float boost = UnityEngine.Mathf.Lerp(1.15f, 2.5f, ramp);
            // The music drift is skipped because Mayhem mutes it.
            foreach (var c in v.Near)
                if (c != null && c != v.MusicCuriosity) c.Boost = boost;
            foreach (var (b, k) in v.Beds)
                if (b != null) b.SetBaseline(k * boost);
            foreach (var call in v.Calls)
                if (call != null) call.Rush = UnityEngine.Mathf.Lerp(1.3f, RUSH, ramp);
            yield return null;
        }
        // The full mayhem values are set only if the quake ran to its end.
        if (!Over)
        {
            foreach (var c in v.Near)
                if (c != null && c != v.MusicCuriosity) c.Boost = MAYHEM;
            foreach (var (b, k) in v.Beds)
                if (b != null) b.SetBaseline(k * MAYHEM);
            foreach (var call in v.Calls)
                if (call != null) call.Rush = RUSH;
        }
    }

    /// <summary>Turns the village's mayhem on or off: its music drift muted, its other
    /// sounds boosted and its creatures' calls rushed.</summary>
    private void Mayhem(Village v, bool on)
    {
        foreach (var c in v.Near)
        {
            if (c == null) continue;
            if (c == v.MusicCuriosity) c.Mute = on; else c.Boost = on ? MAYHEM : 1f;
        }
        foreach (var (b, k) in v.Beds)
            if (b != null) b.SetBaseline(on ? k * MAYHEM : k);
        foreach (var call in v.Calls)
        {
            if (call == null) continue;
            call.Rush = on ? RUSH : 1f;
            if (on) call.Hurry();
        }
        UnityEngine.Debug.Log($"[FLOATING] {v.T.name} mayhem {(on ? "ON" : "off")}");
    }

    private void MusicOn(Village v)
    {
        if (_music == null) { UnityEngine.Debug.Log("[FLOATING] chase music awaited"); return; }
        // The regular music player is switched off first so the two scores never overlap.
        PathwayToMiririx.Audio.MusicPlayer.Instance?.SwitchTo(null);
        // A source left from an earlier chase is dropped rather than layered under the new one.
        if (_musicSrc != null) UnityEngine.Object.Destroy(_musicSrc.gameObject);
        var go = new UnityEngine.GameObject("VillageChaseMusic");
        go.transform.SetParent(transform, false);
        var a = go.AddComponent<UnityEngine.AudioSource>();
        a.clip = _music;
        a.playOnAwake = false;
        a.loop = false;
        a.spatialBlend = 0f;
        a.dopplerLevel = 0f;
        var bed = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bed.Bus = "Music";
        bed.SetBaseline(MUSIC_LEVEL);
        // Scheduled on the quake's last cut when it is due within a second; otherwise
        // started now, offset by how long ago that cut was.
        double end = QuakeChop.EndDsp;
        double now = UnityEngine.AudioSettings.dspTime;
        // When the cut is less than a second ahead, PlayScheduled lands the first sample on the
        // cut's DSP time. If the cut passed less than a second ago, the music starts that far in
        // so it stays on the same grid: a cut 0.3 s ago starts it at 0.3 s. Otherwise, including
        // when no cut is recorded, it starts from the top.
        if (end > now && end - now < 1.0) a.PlayScheduled(end);
        else
        {
            if (end > 0 && now - end < 1.0) a.time = (float)(now - end);
            a.Play();
        }
        UnityEngine.Debug.Log($"[CHOP] the music enters {(end > 0 ? (now - end) * 1000 : 0):0} ms after the last cut, held to the grid");
        _musicSrc = a;
        ChaseMusicPlaying = true;
        UnityEngine.Debug.Log($"[FLOATING] the chase music plays as the stereo bed ({_music.channels} channel(s))");
    }

    private void MusicOff()
    {
        // The shared flag makes repeated calls do nothing.
        if (!ChaseMusicPlaying) return;
        ChaseMusicPlaying = false;
        if (_musicSrc != null)
        {
            // A fade needs a coroutine, which an inactive component cannot start, so in that case
            // the music is cut at once.
            if (isActiveAndEnabled) StartCoroutine(FadeAway(_musicSrc));
            else UnityEngine.Object.Destroy(_musicSrc.gameObject);
        }
        _musicSrc = null;
    }

    private static System.Collections.IEnumerator FadeAway(UnityEngine.AudioSource src)
    {
        var bed = src != null ? src.GetComponent<PathwayToMiririx.Audio.BoundAudioSource>() : null;
        float from = bed != null ? bed.Baseline : 1f;
        for (float t = 0f; t < MUSIC_FADE && src != null; t += UnityEngine.Time.deltaTime)
        {
            if (bed != null) bed.SetBaseline(from * (1f - t / MUSIC_FADE)); else src.volume = 1f - t / MUSIC_FADE;
            yield return null;
        }
        if (src != null) UnityEngine.Object.Destroy(src.gameObject);
    }

    /// <summary>Rain: the village draws the storm down on itself. Every 9 to 16 s a flash of
    /// light, sparks by its fence and, a moment later, distant thunder; held off briefly
    /// after a warning or while the village is close.</summary>
    private void Storm(Village v)
    {
        if (UnityEngine.Time.time < _nextFlash) return;
        // The storm holds back for 4 s after a spoken warning, or while the gap is under 13 m, and
        // is rechecked 1.5 s later. _lastGap reads 999 before any measurement.
        if (UnityEngine.Time.time - _lastCall < FLASH_QUIET || (_lastGap < 13f && _lastGap > 0)) { _nextFlash = UnityEngine.Time.time + 1.5f; return; }
        _nextFlash = UnityEngine.Time.time + UnityEngine.Random.Range(FLASH_MIN, FLASH_MAX);
        StartCoroutine(Flash());
        int pick = UnityEngine.Random.Range(1, 4);
        var at = v.T.position
            + UnityEngine.Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * UnityEngine.Vector3.forward
              * 11f + UnityEngine.Vector3.up * 1.5f;
        // Sparks play at the fence radius, 1.5 m up, at volume 0.9.
        Play($"{SPARKS}{pick}", at, 0.9f, 70f);
        // The thunder follows 1.2 to 2.5 s later.
        StartCoroutine(ThunderAfter(UnityEngine.Random.Range(1.2f, 2.5f)));
        UnityEngine.Debug.Log($"[FLOATING] lightning + sparks {pick}, thunder to follow");
    }

    /// <summary>A lightning flash: a directional light flickering on two or three times,
    /// then dark.</summary>
    private System.Collections.IEnumerator Flash()
    {
        // One light is created on the first flash and reused. Random.Range(2, 4) gives 2 or 3
        // strokes.
        if (_lightning == null)
        {
            var go = new UnityEngine.GameObject("VillageLightning");
            go.transform.SetParent(transform, false);
            go.transform.rotation = UnityEngine.Quaternion.Euler(70f, UnityEngine.Random.Range(0f, 360f), 0);
            _lightning = go.AddComponent<UnityEngine.Light>();
            _lightning.type = UnityEngine.LightType.Directional;
            _lightning.color = new UnityEngine.Color(0.85f, 0.9f, 1f);
            _lightning.shadows = UnityEngine.LightShadows.None;
        }
        _lightning.transform.rotation = UnityEngine.Quaternion.Euler(UnityEngine.Random.Range(55f, 80f), UnityEngine.Random.Range(0f, 360f), 0);
        int strokes = UnityEngine.Random.Range(2, 4);
        for (int i = 0; i < strokes; i++)
        {
            _lightning.intensity = UnityEngine.Random.Range(6f, 9f);
            yield return new UnityEngine.WaitForSeconds(UnityEngine.Random.Range(0.04f, 0.09f));
            _lightning.intensity = 0.4f;
            yield return new UnityEngine.WaitForSeconds(UnityEngine.Random.Range(0.05f, 0.14f));
        }
        _lightning.intensity = 0f;
    }

    /// <summary>A distant thunder clap, 60 m off the player in a random direction.</summary>
    private System.Collections.IEnumerator ThunderAfter(float delay)
    {
        yield return new UnityEngine.WaitForSeconds(delay);
        var player = Player();
        if (player == null) yield break;
        float bearing = UnityEngine.Random.Range(0f, UnityEngine.Mathf.PI * 2f);
        var at = player.position + new UnityEngine.Vector3(
            UnityEngine.Mathf.Cos(bearing) * 60f, 25f, UnityEngine.Mathf.Sin(bearing) * 60f);
        // With a minimum distance of 70 m and the source 60 m out, the thunder is heard without
        // distance falloff.
        Play(THUNDER, at, 1.0f, 400, false, 70f);
    }

    private void Watch(Village v, UnityEngine.Transform player)
    {
        float ringGap = Flat(player.position - v.T.position).magnitude - 11f;
        // This test and the release at 0.95 m below leave half a metre of hysteresis, so standing
        // on the fence line cannot raise Touch every frame. FenceStruck sets and checks the same
        // _inside flag, so one entry is reported once, whichever path sees it first.
        if (ringGap < PLAYER_RADIUS)
        {
            // Inside the fence: it reaches you once, until you are clear again.
            if (!_inside) { _inside = true; Touch(v, player); }
            return;
        }
        if (ringGap > 0.95f) _inside = false;
        // A 1 mm tolerance keeps jitter from counting as closing.
        bool closing = ringGap < _lastGap - 0.001f;
        if (closing) _closest = UnityEngine.Mathf.Min(_closest, ringGap);
        // A warning as it closes within ten metres, at most once in eight seconds.
        if (closing && ringGap < WARN_GAP && _lastGap >= WARN_GAP && UnityEngine.Time.time - _lastCall > CALL_COOLDOWN)
        {
            _lastCall = UnityEngine.Time.time;
            Speech.SayUrgent(WARN[Side(player, v.T.position)]);
        }
        // It turned back before reaching you.
        if (!closing && _closest < DODGE_GAP && ringGap > _closest + 1.5f)
        {
            _closest = 999;
            if (UnityEngine.Time.time - _lastCall > 4f) { _lastCall = UnityEngine.Time.time; Speech.SayUrgent(DODGED); }
            UnityEngine.Debug.Log("[FLOATING] dodged");
            // The ring opens again.
            _tight = UnityEngine.Mathf.Min(_tight, RETIGHTEN_FROM);
            _centring = false;
            // Sometimes it sweeps back the way it came.
            if (UnityEngine.Random.value < 0.4f) _spin = -_spin;
        }
        if (ringGap > WARN_GAP) _closest = 999;
        _lastGap = ringGap;
    }

    private static int Side(UnityEngine.Transform player, UnityEngine.Vector3 at)
    {
        // 0 ahead, 1 to the player's right, 2 behind, 3 to the left.
        var rel = player.InverseTransformPoint(at);
        // Atan2(x, z) measures clockwise from the player's forward in her local space, so 90° is
        // to her right.
        float deg = UnityEngine.Mathf.Atan2(rel.x, rel.z) * UnityEngine.Mathf.Rad2Deg;
        if (deg < 0) deg += 360;
        // Rounding to the nearest quarter turn gives each index a 90° sector centred on its
        // direction, and the 4 produced near 360° wraps to 0. On exact boundaries Mathf.RoundToInt
        // rounds half to even: 45° gives 0 (ahead), 135° and 225° give 2 (behind), and 315° gives
        // 0.
        return UnityEngine.Mathf.RoundToInt(deg / 90f) % 4;
    }

    private void Strike()
    {
        // A strike happens at most once, and never while the player is already dying.
        if (_struck || _floating == null || PlayerStats.IsDying) return;
        _struck = true;
        var v = _floating;
        UnityEngine.Debug.Log($"[FLOATING] {v.T.name}'s fence touched the player: death");
        Mayhem(v, false);
        MusicOff();
        // The weather chooses the death: a collapse in fair weather, a shock in rain,
        // drowning in winter.
        var kind = ForestWeather.Now;
        string said = kind == ForestWeather.Kind.Winter ? STRUCK_WINTER : kind == ForestWeather.Kind.Rain ? STRUCK_RAIN : STRUCK_FAIR;
        string clip = kind == ForestWeather.Kind.Winter ? DEATH_WINTER : kind == ForestWeather.Kind.Rain ? DEATH_RAIN : DEATH_FAIR;
        // If the weather's death clip is missing, the ward sound plays instead.
        var death = UnityEngine.Resources.Load<UnityEngine.AudioClip>(clip) ?? UnityEngine.Resources.Load<UnityEngine.AudioClip>(STRIKE_CLIP);
        if (kind == ForestWeather.Kind.Rain) StartCoroutine(Flash());
        UnityEngine.Debug.Log($"[FLOATING] death by {kind}");
        PlayerStats.KillPlayer(said, death, v.T.position);
    }

    private System.Collections.IEnumerator Settle(Village v)
    {
        Play(FADE_CLIP, v.T.position + UnityEngine.Vector3.up * 2f, 1f, 60);
        // The village stops floating before the wait below, so its fence cannot kill while it
        // hovers where it stopped.
        SetFloating(null);
        // Escaped: paid unless already rewarded, climbed past or dying.
        if (!_climbed && !v.Rewarded && !PlayerStats.IsDying)
            Reward(v, FADES + " " + (_single ? ESCAPED_SINGLE : ESCAPED));
        else
            Speech.Say(FADES);
        // It returns to its stake once the player is at least 13 m from it.
        var player = Player();
        while (player != null && Flat(player.position - v.Home).magnitude < 13f) yield return new UnityEngine.WaitForSeconds(0.5f);
        Move(v, v.Home);
        UnityEngine.Debug.Log($"[FLOATING] {v.T.name} back in its place");
    }

    private void Reward(Village v, string said)
    {
        v.Rewarded = true;
        _escaped++;
        int bags = _single ? SINGLE_BAGS : BAGS_PER_VILLAGE;
        PlayerStats.GainBags(bags, PlayerStats.GoldPerBag);
        Speech.SaySubtitled(said, said + " You now have " + Inventory.GoldText() + ".");
        UnityEngine.Debug.Log($"[FLOATING] escaped {v.T.name}: +{bags} bags ({_escaped} of {(_single ? 1 : 2)})");
    }

    private void FinishAll()
    {
        // Climb, Run and AtBanish can all reach this; only the first call pays.
        if (_finished) return;
        _finished = true;
        StartCoroutine(Grand());
    }

    /// <summary>All villages escaped: the bonus after four seconds, the weapons four
    /// seconds later, and the tree goes quiet.</summary>
    private System.Collections.IEnumerator Grand()
    {
        yield return new UnityEngine.WaitForSeconds(4);
        GiveBonus();
        yield return new UnityEngine.WaitForSeconds(4);
        GiveWeapons();
        StopTree();
    }

    private void GiveBonus()
    {
        // The quest record keeps the score bonus to one payment.
        if (ForestQuests.Done("the floating villages")) return;
        int points = _single ? SINGLE_POINTS : POINTS;
        ForestQuests.Complete("the floating villages", points);
        ForestWeather.Exempt(points);
    }

    private void GiveWeapons()
    {
        // Two wands and two swords in the single-village weather, one of each otherwise.
        int wands = _single ? SINGLE_WANDS : 1, sword = _single ? SINGLE_SWORDS : 1;
        Supplies.Wands += wands;
        for (int i = 0; i < sword; i++) Weapons.Add(SWORD, true);
        Speech.Say(_single ? WANDS_AND_SWORDS : WAND_AND_SWORD);
        UnityEngine.Debug.Log($"[FLOATING] full reward: {(_single ? SINGLE_POINTS : POINTS)} + {wands} wand(s) + {sword} {SWORD}");
    }

    /// <summary>The hunt is ending: every moved village returns to its stake at once, the
    /// one under way is counted as escaped, and, if that completes the set, the bonus and
    /// weapons are paid. Returns roughly how long the banishment should wait.</summary>
    public static float AtBanish()
    {
        var inst = _instance;
        if (inst == null || !inst._started || inst._finished || inst._struck || inst._climbed) return 0f;
        // Every coroutine on this component stops here, the chase included.
        inst.StopAllCoroutines();
        inst.MusicOff();
        Village keep = inst._floating;
        foreach (var v in inst._villages)
        {
            // Unity's Vector3 == is a near-equality, so a village moved back by Move(v, v.Home)
            // counts as home.
            if (v.T.position == v.Home) continue;
            // With none floating, the first village off its stake counts as the one under way.
            if (keep == null) keep = v;
            inst.Mayhem(v, false);
            inst.Move(v, v.Home);
        }
        inst.SetFloating(null);
        if (keep != null && !keep.Rewarded)
            inst.Reward(keep, FADES + " " + (inst._single ? ESCAPED_SINGLE : ESCAPED));
        if (inst._escaped >= (inst._single ? 1 : 2))
        {
            inst._finished = true;
            inst.GiveBonus();
            inst.GiveWeapons();
            inst.StopTree();
            // The wait is 9 s when the set completes here, 4 s when one village was paid, and 0
            // when nothing was under way.
            return 9f;
        }
        inst.StopTree();
        return keep == null ? 0f : 4f;
    }

    /// <summary>Picks a tree 25 to 90 m from the centre and at least 30 m from both
    /// villages, and gives it a warm glow that pulses with its call.</summary>
    private void PlaceTree()
    {
        var trees = UnityEngine.GameObject.Find("Trees");
        if (trees == null) { UnityEngine.Debug.LogWarning("[FLOATING] no trees to climb"); return; }
        const float TREE_INNER = 25f;
        const float TREE_OUTER = 90f;
        var ok = new System.Collections.Generic.List<UnityEngine.Transform>();
        for (int i = 0; i < trees.transform.childCount; i++)
        {
            var t = trees.transform.GetChild(i);
            if (t.name != "Tree") continue;
            float d = Flat(t.position).magnitude;
            if (d < TREE_INNER || d > TREE_OUTER) continue;
            // Not near either village's stake.
            bool nearVillage = false;
            foreach (var v in _villages)
                if (Flat(t.position - v.Home).magnitude < 30f) nearVillage = true;
            if (!nearVillage) ok.Add(t);
        }
        // With no candidate, _tree stays null, so the tree never calls and cannot be climbed.
        if (ok.Count == 0) return;
        _tree = ok[UnityEngine.Random.Range(0, ok.Count)];
        // -floattree picks the tree nearest the centre.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-floattree") >= 0)
        {
            foreach (var t in ok)
                if (Flat(t.position).magnitude < Flat(_tree.position).magnitude) _tree = t;
        }
        var light = new UnityEngine.GameObject("ClimbingTreeLight");
        light.transform.SetParent(_tree, false);
        light.transform.localPosition = new UnityEngine.Vector3(0f, 7f, 0f);
        _treeLight = light.AddComponent<UnityEngine.Light>();
        _treeLight.type = UnityEngine.LightType.Point;
        _treeLight.color = new UnityEngine.Color(1f, 0.9f, 0.6f);
        _treeLight.range = 28f;
        _treeLight.intensity = 0f;
        _treeLight.shadows = UnityEngine.LightShadows.None;
        _nextTreeCall = UnityEngine.Time.time + 3;
        UnityEngine.Debug.Log($"[FLOATING] the climbing tree stands at {_tree.position}");
    }

    private void StopTree()
    {
        if (_treeLight != null) _treeLight.intensity = 0f;
        _tree = null;
    }

    private void Update()
    {
        if (_tree == null || !_started) return;
        // The tree calls every 12 to 18 s, glowing for three seconds as it does.
        if (UnityEngine.Time.time >= _nextTreeCall)
        {
            _nextTreeCall = UnityEngine.Time.time + UnityEngine.Random.Range(TREE_CALL_MIN, TREE_CALL_MAX);
            _glowUntil = UnityEngine.Time.time + 3;
            Play(TREE_CLIP, _tree.position + UnityEngine.Vector3.up * 4f, 1f, 70, true);
        }
        if (_treeLight != null)
        {
            // glow runs from 1 to 0 over 3 s, so sin(glow·π) is 0 at both ends and reaches 6 at
            // 1.5 s.
            float glow = UnityEngine.Mathf.Clamp01((_glowUntil - UnityEngine.Time.time) / 3);
            _treeLight.intensity = 6f * UnityEngine.Mathf.Sin(glow * UnityEngine.Mathf.PI);
        }
        if (_climbed || _finished || _struck || PlayerStats.IsDying) return;
        var player = Player();
        if (player == null) return;
        // Reaching within 1.7 m of the trunk climbs it.
        if (Flat(player.position - _tree.position).magnitude < TREE_REACH) Climb();
    }

    private void Climb()
    {
        _climbed = true;
        UnityEngine.Debug.Log("[FLOATING] the tree climbed");
        // This halts the chase and every other coroutine here. Villages still off their stakes get
        // a fresh Settle below.
        StopAllCoroutines();
        // A quake, chase or aftermath under way gets a fresh aftermath, so the forest recovers.
        if (ForestEnemyBase.VillageClear) StartCoroutine(Aftermath(++_clearGen));
        Play(CLIMB_CLIP, _tree.position + UnityEngine.Vector3.up * 1.5f, 1f, 30f);
        SetFloating(null);
        MusicOff();
        int bags = 0;
        if (_single)
        {
            // In a single-village hunt, 30 bags are paid only if it was not yet escaped. With two
            // villages, 15 bags go to each unpaid one, so the total is 0, 15 or 30.
            if (_escaped < 1) bags = SINGLE_BAGS;
            foreach (var v in _villages) v.Rewarded = true;
            _escaped = 1;
        }
        else
        {
            foreach (var v in _villages) if (!v.Rewarded) { v.Rewarded = true; bags += BAGS_PER_VILLAGE; }
            _escaped = 2;
        }
        if (bags > 0) PlayerStats.GainBags(bags, PlayerStats.GoldPerBag);
        // 30 bags read "Thirty" and 15 read "Fifteen". With none, the gold line is empty and Trim
        // drops the trailing space.
        string gold = bags >= SINGLE_BAGS ? "Thirty bags of gold."
            : bags > 0 ? "Fifteen bags of gold." : "";
        Speech.SaySubtitled((CLIMBED + " " + gold).Trim(), $"{CLIMBED} {gold} You now have {Inventory.GoldText()}.");
        foreach (var v in _villages)
            if (v.T.position != v.Home)
            {
                Mayhem(v, false);
                // Because Rewarded is already set, Settle only speaks FADES.
                StartCoroutine(Settle(v));
            }
        FinishAll();
    }

    private void Move(Village v, UnityEngine.Vector3 pos)
    {
        var delta = pos - v.Home; // distance from where it belongs
        v.T.position = pos;
        // The pit it leaves shows while it is more than 20 cm off its stake.
        bool moved = delta.sqrMagnitude > 0.04f;
        if (moved && v.Pit == null) v.Pit = MakePit(v);
        if (v.Pit != null && v.Pit.activeSelf != moved) v.Pit.SetActive(moved);
        if (v.Music != null) v.Music.Home = v.MusicHome + new UnityEngine.Vector3(delta.x, 0, delta.z); // the drift moves with its village
        foreach (var c in v.Near)
        {
            if (c == null) continue;
            // Each curiosity keeps its own height.
            c.Centre = new UnityEngine.Vector3(pos.x, c.Centre.y, pos.z);
        }
    }

    /// <summary>The cleared place a village leaves when it is off its stake: a dark muddy disc at its home, made at the first move.</summary>
    private static UnityEngine.GameObject MakePit(Village v)
    {
        var pit = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cylinder);
        pit.name = "VillagePit";
        pit.transform.SetParent(v.T.parent, true);
        // Just above the ground at its stake.
        pit.transform.position = v.Home + UnityEngine.Vector3.up * 0.045f;
        // The cylinder primitive is 1 m across and 2 m tall at unit scale, so the pit is 22 m wide
        // (the fence's 11 m radius) and 2 cm thick.
        pit.transform.localScale = new UnityEngine.Vector3(22f, 0.01f, 22f);
        // Colliders are removed so the pit can be walked over.
        foreach (var c in pit.GetComponents<UnityEngine.Collider>()) UnityEngine.Object.Destroy(c);
        pit.GetComponent<UnityEngine.MeshRenderer>().material.color = new UnityEngine.Color(0.10f, 0.075f, 0.06f);
        GroundLook.Keep(pit, GroundLook.Kind.Mud, 0.9f, 3f);
        return pit;
    }

    private UnityEngine.Transform Player()
    {
        // The player is looked up by tag until found, then cached.
        if (_player == null)
        {
            var go = UnityEngine.GameObject.FindGameObjectWithTag("Player");
            if (go != null) _player = go.transform;
        }
        return _player;
    }

    /// <summary>The horizontal part of a direction.</summary>
    private static UnityEngine.Vector3 Flat(UnityEngine.Vector3 v) => new UnityEngine.Vector3(v.x, 0f, v.z);

    /// <summary>Rumble-bed trim in dB; default 0, -rumbledb N overrides.</summary>
    static float RumbleTrimDb()
    {
        var a = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(a, "-rumbledb");
        return i >= 0 && i + 1 < a.Length
            && float.TryParse(a[i + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float db) ? db : 0f;
    }

    /// <summary>The recorded quake around the player: forest and hive beds either side,
    /// stones joining for the last 16.4 s, two high chopped layers to the right, and
    /// rockfalls scattered round at quickening intervals, all swelling as it goes.</summary>
    private System.Collections.IEnumerator RealQuake(float quake)
    {
        var player = Player();
        var centre = player != null ? player.position : UnityEngine.Vector3.zero;
        float face = player != null ? player.eulerAngles.y : 0f;
        // The reverb holds through the quake, the rise and 3 s more.
        QuakeReverb.Begin().End(quake + _rise + 3f);
        var layers = new System.Collections.Generic.List<PathwayToMiririx.Audio.BoundAudioSource>();

        // A point at a bearing off the player's facing, a distance out and a height up.
        UnityEngine.Vector3 Around(float deg, float dist, float up) =>
            centre + (UnityEngine.Quaternion.Euler(0f, face + deg, 0f) * UnityEngine.Vector3.forward) * dist + UnityEngine.Vector3.up * up;

        void LayBed(string name, float deg, float delay)
        {
            // Beds start at 0.3 of their level to match the swell's start, 24 m out and 1.5 m up.
            var bed = Play(QUAKE_DIR + name, Around(deg, 24f, 1.5f), REAL_BED * 0.3f, 220f, false, 16f, 1f, delay, false, false, true);
            if (bed != null)
            {
                QuakeTreble.Add(bed.gameObject);
                layers.Add(bed);
            }
        }

        LayBed("Quake_Forest_L", -45f, 0f);
        LayBed("Quake_Forest_R", 135f, 0f);
        var hive = new System.Collections.Generic.List<PathwayToMiririx.Audio.BoundAudioSource>();
        foreach (var (name, deg) in new[] { ("Quake_Texture_Alien_Hive_L", -45f), ("Quake_Texture_Alien_Hive_R", 135f) })
        {
            var bed = Play(QUAKE_DIR + name, Around(deg, 24f, 1.5f), ALIEN_HIVE * 0.3f, 220f, false, 16f, 1f, 0f, false, false, true);
            if (bed != null) { QuakeTreble.Add(bed.gameObject); hive.Add(bed); }
        }
        // The stones come in for the last 16.4 s of the quake.
        float stoneFrom = UnityEngine.Mathf.Max(0, quake - 16.4f);
        LayBed("Quake_Stones_L", -135f, stoneFrom);
        LayBed("Quake_Stones_R", 45f, stoneFrom);
        var high = new System.Collections.Generic.List<PathwayToMiririx.Audio.BoundAudioSource>();
        foreach (var (name, deg) in new[] { ("Quake_Cave_High_Front", 80f), ("Quake_Cave_High_Back", 100f) })
        {
            var chop = Play(QUAKE_DIR + name, Around(deg, 20f, 1.5f), CHOPPED * 0.3f, 200f, false, 14f, 1f, 0f, true, false, false);
            if (chop != null) high.Add(chop);
        }
        UnityEngine.Debug.Log($"[FLOATING] the real quake: {layers.Count} recorded layers round you, {high.Count} high chopped layers far right, rockfalls scattered");
        // Rockfalls from bearings dealt out in a shuffled order, never straight ahead.
        var toss = new System.Collections.Generic.List<int>();
        int lastFall = 0;
        float next = 1.5f;
        for (float t = 0f; t < quake && !Over; t += UnityEngine.Time.deltaTime)
        {
            float phase = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(t / quake), 1.5f);
            float swell = UnityEngine.Mathf.Lerp(0.30f, 1f, phase);
            foreach (var b in layers) if (b != null) b.SetBaseline(REAL_BED * swell);
            foreach (var b in hive) if (b != null) b.SetBaseline(ALIEN_HIVE * swell);
            foreach (var b in high) if (b != null) b.SetBaseline(CHOPPED * swell);
            if (t >= next)
            {
                if (toss.Count == 0)
                {
                    // There are eight 45° sectors. Sector 2 (90°, to the right, where the high
                    // layers sit at 80° and 100°) is left out. Each round of seven is dealt out
                    // before a reshuffle.
                    for (int i = 0; i < 8; i++) if (i != 2) toss.Add(i);
                    for (int i = toss.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (toss[i], toss[j]) = (toss[j], toss[i]); }
                }
                int sector = toss[0];
                toss.RemoveAt(0);
                // Random.Range(1, 12) takes 1 to 11, matching ROCKFALLS, and never repeats the
                // last take. The loop needs at least two takes to end.
                int n; do { n = UnityEngine.Random.Range(1, ROCKFALLS + 1); } while (n == lastFall);
                lastFall = n;
                float bearing = sector * 45f;
                float jitter;
                // Sectors beside 90° jitter only away from it: sector 3 spans 135° to 153°, sector
                // 1 spans 27° to 45°.
                if (sector == 3)
                    jitter = UnityEngine.Random.Range(0f, 18f);
                else if (sector == 1)
                    jitter = UnityEngine.Random.Range(-18f, 0f);
                else
                    jitter = UnityEngine.Random.Range(-18f, 18f);
                float deg = bearing + jitter;
                float dist = UnityEngine.Random.Range(7f, 38f);
                // Some fall from high up, most near the ground.
                float lift = UnityEngine.Random.value < 0.35f ? UnityEngine.Random.Range(3f, 8f) : UnityEngine.Random.Range(0f, 1.5f);
                var fall = Play("Audio/SFX/Village/Quake/Rockfall_" + n, Around(deg, dist, lift), REAL * UnityEngine.Mathf.Lerp(0.55f, 1f, phase), 110f, false, 5f, UnityEngine.Random.Range(0.9f, 1.08f), 0f, false, true, false);
                if (fall != null) QuakeTreble.Add(fall.gameObject);
                // Rockfalls come 1.7 to 3.1 s apart at the start and 0.39 to 0.72 s apart at the
                // end; the first comes at 1.5 s.
                next = t + UnityEngine.Mathf.Lerp(2.4f, 0.55f, phase) * UnityEngine.Random.Range(0.7f, 1.3f);
            }
            yield return null;
        }
        // After the quake, every layer is held at full level.
        foreach (var b in hive) if (b != null) b.SetBaseline(ALIEN_HIVE);
        foreach (var b in layers) if (b != null) b.SetBaseline(REAL_BED);
        foreach (var b in high) if (b != null) b.SetBaseline(CHOPPED);
    }

    /// <summary>The rise's rumble swells over the quake from a fifth of its level to full.</summary>
    private static System.Collections.IEnumerator RumbleBuilds(PathwayToMiririx.Audio.BoundAudioSource b, float quake)
    {
        for (float t = 0f; t < quake && b != null; t += UnityEngine.Time.deltaTime)
        {
            // Halfway through, the level is 0.18 + 0.82 × 0.5^1.8 ≈ 0.42 of CHOPPED.
            b.SetBaseline(CHOPPED * UnityEngine.Mathf.Lerp(0.18f, 1f, UnityEngine.Mathf.Pow(t / quake, 1.8f)));
            yield return null;
        }
        if (b != null) b.SetBaseline(CHOPPED);
    }

    private PathwayToMiririx.Audio.BoundAudioSource PlayWide(string path, UnityEngine.Vector3 at)
    {
        var clip = UnityEngine.Resources.Load<UnityEngine.AudioClip>(path);
        if (clip == null) { UnityEngine.Debug.Log("[FLOATING] sound awaited: " + path); return null; }
        var go = new UnityEngine.GameObject("FloatingVillageQuake") { transform = { position = at } };
        var s = go.AddComponent<UnityEngine.AudioSource>();
        s.clip = clip;
        s.playOnAwake = false;
        s.spatialBlend = 1f;
        s.rolloffMode = UnityEngine.AudioRolloffMode.Logarithmic;
        s.minDistance = 25f;
        s.maxDistance = 260f;
        s.dopplerLevel = 0f;
        s.spatialize = true;
        s.spatializePostEffects = false;
        var bed = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bed.Bus = "SFX";
        bed.SetBaseline(1f);
        QuakeChop.Add(s);
        QuakeEdge.Add(go);
        QuakeTreble.Add(go);
        PathwayToMiririx.Audio.SpatialSource.Ensure(s);
        QuakeReflect.Mark(go);
        QuakeSend.Add(go);
        s.Play();
        UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        return bed;
    }

    private PathwayToMiririx.Audio.BoundAudioSource Play(string path, UnityEngine.Vector3 at, float volume, float maxDistance,
        bool synth = false, float minDistance = 6f, float pitch = 1f, float delay = 0f, bool chop = false, bool edge = false, bool send = false)
    {
        var clip = UnityEngine.Resources.Load<UnityEngine.AudioClip>(path);
        // The chime is used only when asked for; it is built once and shared.
        if (clip == null && synth) clip = _treeSynth ??= TreeChime();
        if (clip == null) { UnityEngine.Debug.Log("[FLOATING] sound awaited: " + path); return null; }
        var go = new UnityEngine.GameObject("FloatingVillageSound");
        go.transform.position = at;
        var s = go.AddComponent<UnityEngine.AudioSource>();
        s.clip = clip;
        s.playOnAwake = false;
        s.spatialBlend = 1f;
        s.rolloffMode = UnityEngine.AudioRolloffMode.Logarithmic;
        s.minDistance = minDistance;
        s.maxDistance = maxDistance;
        s.dopplerLevel = 0f;
        s.spatialize = true;
        s.spatializePostEffects = false;
        var bed = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bed.Bus = "SFX";
        bed.SetBaseline(volume);
        if (chop) QuakeChop.Add(s);
        if (chop || edge) QuakeEdge.Add(go);
        PathwayToMiririx.Audio.SpatialSource.Ensure(s);
        if (chop || edge || send)
        {
            QuakeReflect.Mark(go);
            QuakeSend.Add(go);
        }
        s.pitch = pitch;
        if (delay > 0f) s.PlayDelayed(delay);
        else s.Play();
        // Lifetime example: a 6 s clip at pitch 0.86 delayed 1.9 s lives 1.9 + 6.98 + 0.5 ≈ 9.4 s.
        // Pitch is floored at 0.5 in this sum.
        UnityEngine.Object.Destroy(go, delay + clip.length / UnityEngine.Mathf.Max(0.5f, pitch) + 0.5f);
        return bed;
    }

    /// <summary>A four-note bell chime, built once, for the tree's call when its clip is
    /// missing.</summary>
    private static UnityEngine.AudioClip TreeChime()
    {
        // The chime is 2.4 s of mono at 44.1 kHz, 105840 samples.
        int total = UnityEngine.Mathf.CeilToInt(44100 * 2.4f);
        var data = new float[total];
        float[] notes = { 659.3f, 784f, 987.8f, 1318.5f };
        for (int n = 0; n < notes.Length; n++)
        {
            int at = (int)(n * 0.28f * 44100);
            for (int i = at; i < total; i++)
            {
                float t = (i - at) / 44100f;
                // Each note reaches full level in 1/400 s and then decays as e^(-2.6t). The
                // partial at 2.76× dies faster. Notes start 0.28 s apart.
                float env = UnityEngine.Mathf.Exp(-t * 2.6f) * UnityEngine.Mathf.Min(1, t * 400f);
                data[i] += (UnityEngine.Mathf.Sin(2 * UnityEngine.Mathf.PI * notes[n] * t)
                    + 0.3f * UnityEngine.Mathf.Sin(2 * UnityEngine.Mathf.PI * notes[n] * 2.76f * t) * UnityEngine.Mathf.Exp(-t * 6)) * env * 0.22f;
            }
        }
        var clip = UnityEngine.AudioClip.Create("ClimbingTree_Synth", total, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }
}
}
