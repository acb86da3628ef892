/*
 * Runs a toyol prankster that cannot be hurt, the stone it throws, and a hush that fades scene
 * audio. RunAI is called repeatedly and takes one branch per call, in this order: finish a windup,
 * keep darting, back off, close in, wait, or start a windup. Land resolves the trick by distance,
 * reports hits to ToyolBand, launches a FlyingRock for throws, then sends the toyol darting and
 * picks the next trick. ApplyDamage hands a bottle catch to Netted, which scores and calls Vanish.
 * VillageHush keeps one instance that rescans every AudioSource while on and fades each one toward
 * a target gain from Level, both during the hush and after End.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game;

/// <summary>
/// A toyol (Malay): a small child-spirit that plays tricks rather than fights.
///
/// They can't be killed: a swing passes through them, and only the big bottle catches one.
/// Between tricks it scampers off and darts back, kicking at the shin, tripping the feet or
/// throwing stones, and chitters while it does.
/// </summary>
public sealed class ToyolPrankster : ForestEnemyBase
{
    /// <summary>
    /// Staggers the first trick: each step of Index adds 1.5 s, so Index 2 starts 3 s later than
    /// Index 0 on the same random roll.
    /// </summary>
    public int Index;

    /// <summary>
    /// The chosen trick sets the approach distance, the tell length, the telegraph kind and the hit
    /// test used in Land.
    /// </summary>
    private enum Trick { Kick, Trip, Throw }

    private Trick _trick;
    /// <summary>
    /// All three are Time.time stamps in seconds; a _dartUntil in the past means no dart is
    /// running.
    /// </summary>
    private float _nextTrickAt, _nextChitter, _dartUntil;
    /// <summary>
    /// A value of -1 means no windup is pending, which is why RunAI tests for a value above zero.
    /// </summary>
    private float _windupEnds = -1f;
    /// <summary>
    /// _aim is taken when the windup starts, and Land measures the miss against where the player
    /// stands when it lands.
    /// </summary>
    private Vector3 _dartTo, _aim;
    /// <summary>
    /// Set only by Vanish; RunAI, ApplyDamage, Netted and Vanish all return early once it is true.
    /// </summary>
    private bool _gone;
    private bool _bottled;
    private AnimatedModel _model;
    /// <summary>
    /// Static, so every toyol shares one set of clips; Start fills them on the first instance, and
    /// _scream is built only when a struck vanish first needs it.
    /// </summary>
    private static AudioClip _chitter, _strike, _vanish, _whoosh, _thud, _scream;

    /// <summary>How many points netting one into the bottle is worth.</summary>
    public const int NET_POINTS = 400;

    public override string DisplayName => "toyol";
    public override bool IsSmallNuisance => true;

    protected override bool IsFighting => false;
    protected override State InitialState() => State.Patrol;

    protected override void Start()
    {
        base.Start();
        // Set after base.Start, so these values override anything the base set there.
        MaxHealth = 1;
        _health = 1;
        MoveSpeed = 3.4f;

        _model = Scenes.MalaySpirits.Toyol(gameObject);
        Anim("Jog_Fwd_Loop");

        // They are low.
        CapsuleCollider body = gameObject.AddComponent<CapsuleCollider>();
        // The capsule's centre sits at half its 1 m height, so it spans from the feet up to 1 m.
        body.height = 1.0f;
        body.radius = 0.35f;
        body.center = new Vector3(0f, 0.5f, 0f);

        // Each null check means only the first toyol to start loads or synthesizes a clip, and
        // later toyols reuse it.
        if (_chitter == null) _chitter = SpiritSounds.Warning(SpiritFoe.Kind.Toyol);
        if (_strike == null)  _strike  = SpiritSounds.Attack(SpiritFoe.Kind.Toyol);
        if (_vanish == null)  _vanish  = SpiritSounds.Defeated(SpiritFoe.Kind.Toyol);
        if (_whoosh == null)  _whoosh  = MakeWhoosh();
        if (_thud == null)    _thud    = MakeThud();

        // For example, Index 1 with a roll of 3.0 makes the first trick due 4.5 s after Start.
        _nextTrickAt = Time.time + Random.Range(2.0f, 5.0f) + Index * 1.5f;
        _nextChitter = Time.time + Random.Range(0.2f, 2.0f);
        PickTrick();
    }

    private void PickTrick()
    {
        float r = Random.value;
        // Roughly 40% kick (r below 0.4), 30% trip (0.4 to 0.7) and 30% throw.
        _trick = r < 0.4f ? Trick.Kick : r < 0.7f ? Trick.Trip : Trick.Throw;
    }

    protected override void RunAI()
    {
        if (_gone) return;
        float d = DistToPlayer();

        // They chitter, unless a recorded song exists for them.
        if (Time.time >= _nextChitter && Resources.Load<AudioClip>("Audio/Enemies/Toyol/Toyol_Song") == null)
        {
            // The && puts the time test first, so Resources.Load runs only when a chitter is due;
            // the next one comes 1.6 to 3 s later.
            _voice?.PlayOneShot(_chitter, 0.8f);
            _nextChitter = Time.time + Random.Range(1.6f, 3.0f);
        }

        // A trick in the air.
        if (_windupEnds > 0f)
        {
            // While a windup runs the toyol only turns toward the player, and the first call at or
            // after _windupEnds lands the trick.
            Face(_playerT.position);
            if (Time.time >= _windupEnds) Land();
            return;
        }
        // Mid-dart, dashing to a fresh side.
        if (Time.time < _dartUntil)
        {
            // For the 1.4 s of a dart, distance and trick checks are skipped.
            Anim("Jog_Fwd_Loop");
            MoveToward(_dartTo);
            return;
        }

        // Closes to just short of its trick range; a thrower backs off when the player is too near.
        float want = _trick == Trick.Throw ? 7.5f : 1.2f;
        // A thrower retreats toward a point 3 m straight away from the player while closer than
        // 5.5 m, advances while farther than 7.8 m, and waits in between; kickers and trippers
        // advance until within 1.5 m.
        if (_trick == Trick.Throw && d < 5.5f)
        {
            Anim("Jog_Fwd_Loop");
            MoveToward(transform.position + (transform.position - _playerT.position).normalized * 3f);
            return;
        }
        if (d > want + 0.3f)
        {
            Anim("Jog_Fwd_Loop");
            MoveToward(_playerT.position);
            return;
        }

        // In range but not yet due, it dances in place facing the player.
        if (Time.time < _nextTrickAt) { Anim("Dance_Loop"); Face(_playerT.position); return; }

        Anim("Crouch_Idle_Loop");
        float tell = Tell(_trick == Trick.Throw ? 0.9f : 0.8f);
        // When the reservation is refused, no windup starts and the attempt repeats 0.4 s later.
        if (!TryReserveStrike(tell)) { _nextTrickAt = Time.time + 0.4f; return; }

        // The windup length equals the telegraph length announced just below, so the tell and the
        // landing stay in step.
        _windupEnds = Time.time + tell;
        _aim = _playerT.position;
        AnnounceTelegraph(_trick == Trick.Throw ? TelegraphKind.Cast : TelegraphKind.Strike, tell);
        _voice?.PlayOneShot(_trick == Trick.Throw ? _whoosh : _chitter, 1f);
        Debug.Log($"[TOYOL] {name} winds up a {_trick.ToString().ToLowerInvariant()} ({tell:0.00} s)");
    }

    private void Land()
    {
        // Cleared first so the next RunAI goes on to the dart set below.
        _windupEnds = -1f;
        _voice?.PlayOneShot(_strike, 1f);

        if (_trick == Trick.Throw)
        {
            // Where the stone landed: a moving player has taken a step or two by then.
            Vector3 miss = _playerT.position - _aim;
            // Height is ignored, so only ground distance counts: a player who moved 1 m since the
            // windup is hit, and one who moved 2 m is missed.
            miss.y = 0f;
            bool hit = miss.magnitude < 1.3f;
            SpawnRock(hit);
            if (hit) ToyolBand.Landed("A rock hits you.", "A toyol's rock hits you.", 3, false);
            else Debug.Log("[TOYOL] the rock misses");
        }
        else
        {
            // Melee tests the live distance at landing: 1.7 m, a little more than the 1.5 m stop
            // distance, so stepping back during the tell dodges it.
            bool hit = DistToPlayer() < 1.7f;
            if (hit && _trick == Trick.Kick) ToyolBand.Landed("A toyol kicks your leg. You fall.",
                "A toyol kicks your leg and you fall.", 2, true);
            else if (hit) ToyolBand.Landed("You stumble and hurt yourself.",
                "A toyol trips you over a root. You are hurt: food and medicine will help.",
                8, true);
            else Debug.Log($"[TOYOL] the {_trick.ToString().ToLowerInvariant()} misses");
        }

        _lastAttackTime = Time.time;
        // For example, a roll of 3 s with Tempo 1.5 makes the next trick due 2 s later.
        _nextTrickAt = Time.time + Random.Range(2.5f, 4.5f) / Tempo;

        // Darts off a few steps to the side: they will not stand and trade.
        float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
        // A point 4 to 7 m from the player in a random direction, with Sin on x and Cos on z.
        _dartTo = _playerT.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Random.Range(4f, 7f);
        _dartUntil = Time.time + 1.4f;
        // Picked again after every landing, so the next approach distance can change.
        PickTrick();
    }

    private void SpawnRock(bool hit)
    {
        GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is removed so the rock is only visual; hit or miss was already decided in
        // Land.
        Destroy(rock.GetComponent<Collider>());
        rock.name = "ToyolRock";
        rock.transform.localScale = Vector3.one * 0.18f;
        rock.GetComponent<MeshRenderer>().material.color = new Color(0.42f, 0.4f, 0.37f);
        // Aimed about 1 m up on a hit and almost at ground level on a miss, starting 0.9 m above
        // the toyol.
        rock.AddComponent<FlyingRock>().Launch(transform.position + Vector3.up * 0.9f,
            _aim + Vector3.up * (hit ? 1f : 0.05f), _thud);
    }

    private string _anim;

    private void Anim(string clip)
    {
        // Calling this with the current clip does nothing, so RunAI can call it every frame
        // without restarting the crossfade.
        if (_anim == clip || _model == null) return;
        _anim = clip;
        _model.Play(clip, 0.15f, clip == "Dance_Loop" ? 1.3f : 1.2f);
    }

    private void Face(Vector3 p)
    {
        Vector3 to = p - transform.position;
        to.y = 0f;
        // Points closer than 0.1 m (a squared length of 0.01) are skipped, which keeps a near-zero
        // vector out of LookRotation; the Slerp eases the turn over several frames.
        if (to.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), Time.deltaTime * 8f);
    }

    // ---------------------------------------------------------------- being stopped

    // Shared across all of them, so the line is not repeated too often.
    private static float _nextPassLine;

    /// <summary>
    /// Only the big bottle catches one; any other blow passes through.
    /// </summary>
    public override bool ApplyDamage(int amount)
    {
        if (_gone) return false;
        // A catch needs no active weapon and the tool in hand to be "BigBottle"; only then does
        // this return true.
        if (Weapons.Active() == null && Supplies.ToolInHand == "BigBottle")
        {
            // Set before Netted so the Vanish it triggers plays no sound.
            _bottled = true;
            SpiritTools.PlayBottleTrap(_playerT, transform.position, 1.45f, true, true, 1f);
            Netted();
            return true;
        }
        if (Time.time >= _nextPassLine)
        {
            Accessibility.Speech.SaySubtitled("It passes through.",
                "Your blow passes through the toyol. Only the big bottle can take it.");
            _nextPassLine = Time.time + 6f;
        }
        return false;
    }

    /// <summary>The big bottle has taken it: scored, and out.</summary>
    public void Netted()
    {
        // Guards against scoring twice; if Netted is called without ApplyDamage, _bottled stays
        // false and the Vanish scream plays.
        if (_gone) return;
        Vanish(struck: true);
        Protagonist.Score += NET_POINTS;
        // The generic spoken line is used only when there is no band instance or OnNetted returns
        // false.
        if (ToyolBand.Instance == null || !ToyolBand.Instance.OnNetted(transform.position))
            Accessibility.Speech.SaySubtitled("Toyol trapped.",
                $"The toyol screams as the big bottle takes it. The cork goes home, and it drowns in the water inside. Plus {NET_POINTS} points. Score {Protagonist.Score}.");
        Debug.Log($"[TOYOL] {name} netted (+{NET_POINTS})");
    }

    /// <summary>Gone in a puff of smoke. Struck vanishes give a scream instead of the usual defeat
    /// sound; nothing plays when the bottle took it.</summary>
    public void Vanish(bool struck)
    {
        if (_gone) return;
        _gone = true;
        // Marked gone and Dead before anything is destroyed, so calls made later in this frame are
        // ignored.
        _state = State.Dead;
        Scenes.SmokePuff.At(transform.position + Vector3.up * 0.6f, new Color(0.72f, 0.74f, 0.7f));
        // Its own source, so the cry outlives the body.
        var sfx = new GameObject("ToyolVanish");
        sfx.transform.position = transform.position + Vector3.up * 0.6f;
        AudioSource source = sfx.AddComponent<AudioSource>();
        // A struck vanish uses the loaded scream if one exists, else the cached clip, else one
        // synthesized once and cached; otherwise the defeat clip is used.
        source.clip = struck
            ? Resources.Load<AudioClip>("Audio/Enemies/Toyol/Toyol_Scream") ?? _scream ?? (_scream = MakeScream())
            : _vanish;
        // Fully 3D, attenuating between 3 m and 35 m.
        source.spatialBlend = 1f;
        source.minDistance = 3f;
        source.maxDistance = 35f;
        source.spatialize = true;
        source.spatializePostEffects = false;
        PathwayToMiririx.Audio.SpatialSource.Ensure(source);
        var bound = sfx.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bound.Bus = "SFX";
        bound.SetBaseline(0.8f);
        // A bottled toyol still gets the sound object, which stays silent and is destroyed after 2
        // s.
        if (!_bottled) source.Play();
        Destroy(sfx, 2f);
        Debug.Log($"[TOYOL] {name} vanishes in smoke ({(struck ? "struck" : "slips away")})");
        Destroy(gameObject);
    }

    private static AudioClip MakeScream()
    {
        const float seconds = 0.9f;
        // 0.9 s at 44100 Hz gives 39690 mono samples.
        int n = (int)(seconds * 44100f);
        var data = new float[n];
        // A fixed seed makes the noise, and so the clip, identical on every build.
        var r = new System.Random(3);
        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / n;
            // The pitch rises from 900 Hz to a 2400 Hz peak at t = 0.625 and ends near 1782 Hz,
            // with a 60 Hz wobble at 9 cycles a second.
            float f = 900f + 1500f * Mathf.Sin(Mathf.PI * 0.8f * t) + 60f * Mathf.Sin(Mathf.PI * 18f * i / 44100f);
            // Accumulating the phase keeps the wave continuous while the frequency changes.
            phase += Mathf.PI * 2f * f / 44100f;
            // A tone plus its octave plus noise, reaching full level by t = 1/12 (about 75 ms) and
            // then fading linearly to zero.
            data[i] = (Mathf.Sin(phase) * 0.55f + Mathf.Sin(phase * 2f) * 0.2f
                       + (float)(r.NextDouble() * 2d - 1d) * 0.15f) * Mathf.Min(1f, t * 12f) * (1f - t);
        }
        AudioClip clip = AudioClip.Create("Toyol_Scream", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static AudioClip MakeWhoosh()
    {
        const float seconds = 0.6f;
        int n = (int)(seconds * 44100f);
        var data = new float[n];
        var r = new System.Random(5);
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / n;
            // Noise under a sine hump that is multiplied by a ramp from 0.2 to 0.8, so the swell
            // peaks past the middle.
            data[i] = (float)(r.NextDouble() * 2d - 1d) * Mathf.Sin(Mathf.PI * t) * (0.2f + 0.6f * t);
        }
        AudioClip clip = AudioClip.Create("Toyol_Throw", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static AudioClip MakeThud()
    {
        const float seconds = 0.35f;
        int n = (int)(seconds * 44100f);
        var data = new float[n];
        var r = new System.Random(9);
        for (int i = 0; i < n; i++)
        {
            // Here t is in seconds, not a 0..1 fraction: sin(190πt) is a 95 Hz tone, and exp(-18t)
            // has decayed to about 0.002 by 0.35 s.
            float t = i / 44100f;
            data[i] = (Mathf.Sin(190f * Mathf.PI * t) * 0.7f + (float)(r.NextDouble() * 2d - 1d) * 0.3f)
                           * Mathf.Exp(-t * 18f);
        }
        AudioClip clip = AudioClip.Create("Toyol_Rock", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }
}

/// <summary>
/// A stone thrown at you: it flies in an arc and thuds where it lands.
/// </summary>
public sealed class FlyingRock : MonoBehaviour
{
    private Vector3 _from, _to;
    private AudioClip _thud;

    private const float FLIGHT = 0.55f;
    private float _t;

    /// <summary>
    /// Must be called right after AddComponent; until then Update flies between zero vectors.
    /// </summary>
    public void Launch(Vector3 from, Vector3 to, AudioClip thud)
    {
        _from = from;
        _to = to;
        _thud = thud;
        transform.position = from;
    }

    private void Update()
    {
        // _t is flight progress, reaching 1 after FLIGHT seconds.
        _t += Time.deltaTime / FLIGHT;
        Vector3 p = Vector3.Lerp(_from, _to, _t);
        // The arc adds up to 1.2 m at mid-flight; Clamp01 keeps an overshooting last frame from
        // adding height, and Lerp clamps, so the rock ends on _to.
        p.y += Mathf.Sin(Mathf.Clamp01(_t) * Mathf.PI) * 1.2f;
        transform.position = p;
        if (_t < 1f) return;

        // The thud gets its own object so it keeps playing after the rock is destroyed; the 0.35 s
        // clip fits inside the 1 s lifetime.
        var scene = new GameObject("ToyolRockThud");
        scene.transform.position = _to;
        AudioSource a = scene.AddComponent<AudioSource>();
        a.clip = _thud;
        a.spatialBlend = 1f;
        a.minDistance = 2f;
        a.maxDistance = 25f;
        a.spatialize = true;
        a.spatializePostEffects = false;
        PathwayToMiririx.Audio.SpatialSource.Ensure(a);
        var bound = scene.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bound.Bus = "SFX";
        bound.SetBaseline(0.9f);
        a.Play();
        Destroy(scene, 1f);
        Destroy(gameObject);
    }
}

/// <summary>
/// While the village goes quiet, the other sounds around it fade: the village's own sources and
/// the player's stay at full, ambience eases down, and the rest falls silent. Ending it fades
/// everything back up.
/// </summary>
public sealed class VillageHush : MonoBehaviour
{
    private const float AMBIENCE = 0.4f;     // -8 dB: present, but not speaking

    /// <summary>
    /// The single hush; Begin creates it on the host only the first time and reuses it after that.
    /// </summary>
    private static VillageHush _instance;

    private Transform _village;
    private Transform _player;
    private bool _on;
    private bool _reported;

    /// <summary>
    /// Starts the hush; the sources are rescanned at no more than four times a second.
    /// </summary>
    public static void Begin(MonoBehaviour host, Transform village)
    {
        if (_instance == null)
            _instance = host.gameObject.AddComponent<VillageHush>();
        _instance._village = village;
        _instance._on = true;
        // A zero scan time forces a rescan on the next Update, and clearing _reported makes that
        // scan log the three groups.
        _instance._nextScan = 0f;
        _instance._reported = false;
        Debug.Log("[HUSH] items and creatures fade out; ambience eases down");
    }

    private const float FADE_SECONDS = 2.0f;
    private const float RESCAN = 0.25f;

    /// <summary>
    /// Maps each tracked source to the gain it is fading toward.
    /// </summary>
    private readonly Dictionary<AudioSource, float> _target = new();

    public static void End()
    {
        if (_instance == null || !_instance._on) return;
        _instance._on = false;
        // The keys are copied first because writing to the dictionary while enumerating its Keys
        // throws.
        foreach (var key in new List<AudioSource>(_instance._target.Keys))
            _instance._target[key] = 1f;
        Debug.Log("[HUSH] the forest's sounds come back");
    }

    private void OnDestroy()
    {
        // Every tracked source is put back to full gain when the hush component goes away.
        foreach (var key in _target.Keys)
            if (key != null) key.sceneGain = 1f;
        if (_instance == this) _instance = null;
    }

    private float _nextScan;

    private void Update()
    {
        if (_on && Time.time >= _nextScan)
        {
            _nextScan = Time.time + RESCAN;

            // Looks for the player again until it exists.
            if (_player == null)
            {
                GameObject found = GameObject.FindGameObjectWithTag("Player");
                if (found != null) _player = found.transform;
            }
            bool first = !_reported;
            var kept = new SortedSet<string>();
            var eased = new SortedSet<string>();
            var silenced = new SortedSet<string>();

            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source == null) continue;
                float level = Level(source);
                // In the first scan every source fades; a source found later during the hush jumps
                // straight to its level.
                if (!_target.ContainsKey(source) && !first) source.sceneGain = level;
                _target[source] = level;
                if (first) (level >= 1f ? kept : level > 0f ? eased : silenced).Add(source.name);
            }
            if (first)
            {
                _reported = true;
                Debug.Log("[HUSH] kept: " + string.Join(", ", kept));
                Debug.Log("[HUSH] eased: " + string.Join(", ", eased));
                Debug.Log("[HUSH] silenced: " + string.Join(", ", silenced));
            }
        }

        // Always: after the hush ends, the sources still have to fade back up on their own.
        if (_target.Count == 0) return;
        // The gain moves at most one unit per FADE_SECONDS, so 1 to 0 takes 2 s and 1 to 0.4 takes
        // 1.2 s.
        float step = Time.deltaTime / FADE_SECONDS;
        var done = new List<AudioSource>();
        foreach (var kv in _target)
        {
            AudioSource source = kv.Key;
            // Destroyed sources compare equal to null under Unity's check and are dropped.
            if (source == null) { done.Add(source); continue; }
            source.sceneGain = Mathf.MoveTowards(source.sceneGain, kv.Value, step);
            if (!_on && source.sceneGain >= 1f) done.Add(source);   // back to full: no longer our job
        }
        // Removed after the loop because the dictionary cannot change during enumeration.
        foreach (var key in done) _target.Remove(key);
    }

    private float Level(AudioSource s)
    {
        Transform t = s.transform;
        // Rules apply in order and the first match wins, so the tribal presence rule silences
        // those sources before the general Presence_ rule could ease them.
        if (_village != null && t.IsChildOf(_village)) return 1f;
        if (_player != null && t.IsChildOf(_player)) return 1f;       // yours
        string n = RootName(t);
        if (n.StartsWith("Presence_") && n.Contains("Tribal")) return 0f;
        if (n.StartsWith("StepEcho_") || n == "StepRoom") return 1f;
        if (n == "IceVoice") return 1f;
        if (n.StartsWith("Volcano")) return 0f;
        if (n.StartsWith("Stream_") || n.StartsWith("Wind_") || n.StartsWith("Ambient_")
            || n.StartsWith("Presence_") || n == "WeatherRain" || n == "Thunder" || n.StartsWith("Volcano"))
            return AMBIENCE;
        if (n.StartsWith("FloatingVillage") || n.StartsWith("Quake") || n == "VillageChaseMusic")
            return 1f;
        // Whatever no name rule matched stays at full when mostly non-positional, and is silenced
        // when positional.
        if (s.spatialBlend < 0.5f) return 1f;   // non-positional sounds stay
        return 0f;
    }

    private static string RootName(Transform t)
    {
        // Walks up from the source and returns the first ancestor with an ambience, volcano,
        // village or quake name; an AudioSource called Loop under Wind_North yields Wind_North.
        for (Transform cur = t; cur != null; cur = cur.parent)
        {
            string name = cur.name;
            if (name.StartsWith("Stream_") || name.StartsWith("Wind_") || name.StartsWith("Ambient_")
                || name.StartsWith("Presence_") || name == "WeatherRain" || name == "Thunder"
                || name.StartsWith("Volcano") || name.StartsWith("FloatingVillage") || name.StartsWith("Quake"))
                return name;
        }
        // With no match, the source's own name is returned, which is the only place the StepEcho_,
        // StepRoom and IceVoice rules in Level can match.
        return t.name;
    }
}
