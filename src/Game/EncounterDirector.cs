using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Game;

// The rhythm of the forest: it decides WHEN a creature starts hunting the player, how many
// may attack at once, and from which side, so that after one attack there is a gap of
// quiet before the next.
public sealed class EncounterDirector : MonoBehaviour
{
    public static int MaxAttackers
    {
        get
        {
            // Compared by scene name on every read. Only a scene named exactly "Cave" gets 4.
            return SceneManager.GetActiveScene().name == "Cave" ? 4 : MAX_ATTACKERS;
        }
    }

    // Two attackers at a time in the woods; the cave allows more.
    public const int MAX_ATTACKERS = 2;
    private const float FIRST_HUNT_MIN = 10f, FIRST_HUNT_MAX = 25f;
    private const float GAP_MIN = 8f, GAP_MAX = 70f;             // the quiet after one attack ends
    /// <summary>
    /// GAP_MAX already equals this cap. The cap matters once low intensity stretches the gap.
    /// </summary>
    private const float GAP_CAP = 70f;                            // even adjusted, the gap never runs longer
    private const float QUICK_CHANCE = 0.20f;                     // once in a while the wood comes at you again at once
    private const float QUICK_MIN = 3f, QUICK_MAX = 7f;
    private const float SECOND_CHANCE = 0.30f;                    // chance that a second attacker follows the first
    private const float SECOND_DELAY_MIN = 15f, SECOND_DELAY_MAX = 30f;
    private const float RETRY_SECONDS = 8f;                       // if no creature could be launched, try again soon
    private const float HUNT_MIN_DIST = 16f, HUNT_MAX_DIST = 30f; // a hunt starts from this distance band
    private const float HUNT_TIMEOUT = 100f;                      // a hunt that came to nothing does not run forever

    // The forest answers how the player has been doing: encounters won with few blows taken
    // raise the intensity, many blows lower it. It shortens the next gap, raises the chance
    // of a second attacker and scales the tempo.
    private float _intensity;
    private int _blowsAtStart;

    private const float OFFSCREEN_BIAS = 0.5f;

    private int _killsThisEncounter;
    private const float DISENGAGE_SECONDS = 4f;                   // an attacker that just disengaged still counts as the same fight

    // True while a creature that is not a small nuisance is fighting or hunting.
    public static bool StrongFight { get; private set; }
    private int _strongKills;

    private static EncounterDirector _instance;
    private readonly List<Hunt> _hunts = new List<Hunt>();
    private float _nextLaunchAt;
    private bool _secondPending;
    private bool _wasBusy;
    private int _loggedBusy;
    private Transform _playerT;
    private float _breatherUntil;          // the breather the forest gives after a fight
    private const float BREATHER_MIN = 15f, BREATHER_MAX = 22f;
    private System.Type _lastKind;         // not the same kind of animal twice running
    private int _lastSide = -1;
    private float _nextNoteAt;
    private const float PRESS_RANGE = 3f;  // within this, a player is being pressed

    // The gap between attacks, and the occasional one that comes straight back at you.
    private static float NextGap()
    {
        // About one gap in five is 3–7 s instead of 8–70 s.
        if (Random.value < QUICK_CHANCE) return Random.Range(QUICK_MIN, QUICK_MAX);
        return Random.Range(GAP_MIN, GAP_MAX);
    }

    // A small tempo change that follows the forest's intensity.
    public static float TempoScale =>
        _instance != null ? 1f + 0.1f * _instance._intensity
                          : 1f;

    private void Awake()
    {
        _instance = this;
        // The first hunt comes 10–25 s after start, and this wait is not scaled by WaitTempo.
        _nextLaunchAt = Time.time + Random.Range(FIRST_HUNT_MIN, FIRST_HUNT_MAX);
        ForestEnemyBase.Died += OnCreatureDied;
        Debug.Log($"[PACE] forest pace {GamePace.Name(GamePace.Current)} (tempo {GamePace.Tempo:0.00})");
    }

    private void OnDestroy()
    {
        ForestEnemyBase.Died -= OnCreatureDied;
        // Only the current instance clears shared state, so an older director destroyed later
        // leaves a newer one alone.
        if (_instance == this) { _instance = null; StrongFight = false; }
    }

    // Kills during an encounter feed the adaptation; kills during a strong fight decide
    // whether it was won.
    private void OnCreatureDied(ForestEnemyBase e)
    {
        if (_wasBusy) _killsThisEncounter++;
        // A ground primate's death never counts towards winning a strong fight.
        if (StrongFight && e != null && !e.IsSmallNuisance && !(e is GroundPrimate)) _strongKills++;
    }

    private static bool ComputeStrongFight()
    {
        IReadOnlyList<ForestEnemyBase> creatures = ForestEnemyBase.Live;
        for (int i = 0; i < creatures.Count; i++)
        {
            ForestEnemyBase e = creatures[i];
            if (e != null && e.Engaged && !e.IsSmallNuisance) return true;
        }
        if (_instance != null)
            foreach (Hunt h in _instance._hunts)
                if (h.Creature != null && !h.Creature.IsSmallNuisance) return true;
        return false;
    }

    // When a strong fight ends with at least one kill, the canopy comes back.
    private void TrackStrongFight()
    {
        bool now = ComputeStrongFight();
        // Only a change of state acts, so the kill count resets at the start of a fight and is
        // read once at its end.
        if (now == StrongFight) return;
        StrongFight = now;
        if (now)
        {
            _strongKills = 0;
            Debug.Log("[DIRECTOR] a strong fight: the canopy holds back");
        }
        else
        {
            Debug.Log("[DIRECTOR] the strong fight is over (" + (_strongKills > 0 ? "won" : "no kill") + ")");
            if (_strongKills > 0) CanopyDweller.BackWithAVengeance();
        }
    }

    // Room for another attacker, leaving the breather after a fight aside.
    public static bool RoomIgnoringBreather
    {
        // This ignores the grace period as well as the breather.
        get { return Units().Count < MaxAttackers; }
    }

    private void Adapt()
    {
        int blows = ForestEnemyBase.BlowsTaken - _blowsAtStart;
        // Example: a fight won with 1 blow taken adds 0.25. A fight with 3 or more blows takes
        // away 0.30. Kills with 2 blows, or no kills and no blows, leave the intensity as it is.
        if (_killsThisEncounter > 0 && blows <= 1) _intensity += 0.25f;
        else if (blows >= 3) _intensity -= 0.30f;
        else if (_killsThisEncounter == 0 && blows > 0) _intensity -= 0.1f;
        _intensity = Mathf.Clamp(_intensity, -1f, 1f);
    }

    // Is this creature one the forest has sent hunting?
    public static bool IsHunter(ForestEnemyBase e)
    {
        if (_instance == null || e == null) return false;
        foreach (Hunt h in _instance._hunts)
            if (h.Creature == e) return true;
        return false;
    }

    // The attack units already out: engaged creatures and the ones sent hunting.
    private static readonly HashSet<object> _units = new HashSet<object>();
    public static bool CanJoin(ForestEnemyBase e)
    {
        HashSet<object> units = Units();
        // A unit that is already out may always join, even at the cap. Several creatures can share
        // one AttackUnit.
        if (e != null && units.Contains(e.AttackUnit)) return true;
        if (units.Count >= MaxAttackers) return false;
        // While someone is already attacking, or during a breather, only a creature that
        // is already pressing the player may join.
        if (units.Count > 0 || InBreather)
        {
            if (!Pressed(e)) return false;
        }
        // This adds to this frame's cached set, so a later CanJoin in the same frame sees the
        // claim.
        if (e != null) units.Add(e.AttackUnit);
        return true;
    }

    public static bool HasRoom
    {
        get { return Units().Count < MaxAttackers && !InBreather && !ForestEnemyBase.IsGraceActive; }
    }

    private static bool InBreather =>
        _instance != null && Time.time < _instance._breatherUntil;

    // Is this creature close enough to be pressing the player right now?
    private static bool Pressed(ForestEnemyBase e)
    {
        if (e == null || _instance == null || _instance._playerT == null) return false;
        // Being near the player is no pressure for a Canopy Dweller: it waits asleep
        // until struck.
        if (e is CanopyDweller) return false;
        Vector3 d = e.transform.position - _instance._playerT.position;
        d.y = 0f;
        return d.magnitude <= PRESS_RANGE;
    }

    private static HashSet<object> Units()
    {
        // Several choices in one frame must agree about how many are out.
        if (_unitsFrame == Time.frameCount) return _units;
        _unitsFrame = Time.frameCount;
        _units.Clear();
        IReadOnlyList<ForestEnemyBase> creatures = ForestEnemyBase.Live;
        for (int i = 0; i < creatures.Count; i++)
        {
            ForestEnemyBase c = creatures[i];
            if (c != null && c.Engaged) _units.Add(c.AttackUnit);
        }
        if (_instance != null)
            foreach (Hunt h in _instance._hunts)
                if (h.Creature != null) _units.Add(h.Creature.AttackUnit);
        return _units;
    }

    private static int _unitsFrame = -1;

    private void Update()
    {
        if (_playerT == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) _playerT = p.transform;
        }
        // Nothing new is sent while the grace period is active.
        if (ForestEnemyBase.IsGraceActive) return;
        TrackHunts();
        TrackStrongFight();

        int busy = Units().Count;
        // The log line is written only when the count changes.
        if (busy != _loggedBusy)
        {
            _loggedBusy = busy;
            List<string> parts = new List<string>();
            foreach (ForestEnemyBase c in ForestEnemyBase.Live)
                if (c != null && c.Engaged) parts.Add(c.GetType().Name);
            foreach (Hunt h in _hunts)
                if (h.Creature != null && !h.Creature.Engaged) parts.Add("coming:" + h.Creature.GetType().Name);
            Debug.Log($"[DIRECTOR] attackers {busy} ({string.Join(", ", parts)})");
        }

        // Snapshots blows and kills at the start of an encounter for Adapt.
        if (busy > 0 && !_wasBusy)
        {
            _wasBusy = true;
            _blowsAtStart = ForestEnemyBase.BlowsTaken;
            _killsThisEncounter = 0;
        }
        else if (busy == 0 && _wasBusy)
        {
            _wasBusy = false;
            _secondPending = false;
            Adapt();
            // A higher intensity shortens the next gap, which stays capped.
            _nextLaunchAt = Time.time + Mathf.Min(GAP_CAP, NextGap() * (1f - 0.30f * _intensity) / GamePace.WaitTempo);
            // After a fight, a breather in which nothing new may join.
            _breatherUntil = Time.time + Random.Range(BREATHER_MIN, BREATHER_MAX) / GamePace.WaitTempo;
        }

        // Notes are logged at most once every 15 s.
        if (Time.time >= _nextLaunchAt && busy > 0 && Time.time >= _nextNoteAt)
        {
            _nextNoteAt = Time.time + 15f;
            List<string> parts = new List<string>();
            foreach (ForestEnemyBase c in ForestEnemyBase.Live)
                if (c != null && c.Engaged) parts.Add(c.GetType().Name);
            foreach (Hunt h in _hunts)
                if (h.Creature != null) parts.Add("hunt:" + h.Creature.GetType().Name);
            Debug.Log($"[DIRECTOR] waiting: busy {busy} ({string.Join(", ", parts)})");
        }
        if (Time.time < _nextLaunchAt || busy >= MaxAttackers) return;
        // While an attack is under way, a second one only comes when it was planned.
        if (busy > 0 && !_secondPending) return;

        if (!TryLaunch())
        {
            // After a failed draw the next try comes 8 s later.
            _nextLaunchAt = Time.time + RETRY_SECONDS;
            if (Time.time >= _nextNoteAt)
            {
                _nextNoteAt = Time.time + 15f;
                NoteNoCandidate();
            }
            return;
        }
        Debug.Log($"[DIRECTOR] an attack is launched ({busy + 1} attacking)");
        // The chance of a second attacker runs from 0.15 at intensity −1 to 0.45 at intensity 1.
        if (busy == 0 && Random.value < SECOND_CHANCE + 0.15f * _intensity)
        {
            _secondPending = true;
            _nextLaunchAt = Time.time + Random.Range(SECOND_DELAY_MIN, SECOND_DELAY_MAX) / GamePace.WaitTempo;
        }
        else
        {
            _secondPending = false;
            // Nothing new launches until the encounter ends and the gap is set again.
            _nextLaunchAt = float.MaxValue;
        }
    }

    // A hunt ends when its creature dies or is gone, when it has been disengaged for a
    // moment after fighting, or when it never engaged before the timeout.
    private void TrackHunts()
    {
        for (int i = _hunts.Count - 1; i >= 0; i--)
        {
            Hunt h = _hunts[i];
            if (h.Creature == null || h.Creature.IsDead)
            {
                _hunts.RemoveAt(i);
                continue;
            }
            if (h.Creature.Engaged)
            {
                h.Engaged = true;
                h.LastEngaged = Time.time;
            }
            else
            {
                bool finished = h.Engaged && Time.time - h.LastEngaged > DISENGAGE_SECONDS;
                bool came_to_nothing = !h.Engaged && Time.time - h.Started > HUNT_TIMEOUT;
                if (finished || came_to_nothing)
                {
                    // The hunt is removed before EndHunt, so it no longer counts as a unit while
                    // the creature stands down.
                    _hunts.RemoveAt(i);
                    h.Creature.EndHunt();
                }
            }
        }
    }

    private bool TryLaunch()
    {
        if (_playerT == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (p == null) return false;
            _playerT = p.transform;
        }
        // Every living creature that can hunt, is not already busy and is within the
        // hunting distance band, grouped by kind.
        Dictionary<System.Type, List<ForestEnemyBase>> readyByKind = new Dictionary<System.Type, List<ForestEnemyBase>>();
        IReadOnlyList<ForestEnemyBase> live = ForestEnemyBase.Live;
        for (int i = 0; i < live.Count; i++)
        {
            ForestEnemyBase candidate = live[i];
            // Creatures already engaged or already hunting are never drawn twice.
            if (candidate == null || candidate.IsDead || candidate.Engaged || IsHunter(candidate)) continue;
            if (!candidate.CanHunt || !InHuntingRange(candidate)) continue;
            System.Type kind = candidate.GetType();
            if (!readyByKind.TryGetValue(kind, out List<ForestEnemyBase> group)) readyByKind[kind] = group = new List<ForestEnemyBase>();
            group.Add(candidate);
        }

        // The small creatures take part in the same draw. No kind is picked twice running
        // while another kind is ready.
        List<System.Type> smallReady = SmallCreatures.ReadyKinds();
        if (readyByKind.Count + smallReady.Count == 0) return false;
        // The last kind is excluded only if another kind is ready, so at least one choice always
        // remains.
        if (_lastKind != null && (readyByKind.Count + smallReady.Count) > 1)
        {
            readyByKind.Remove(_lastKind);
            smallReady.Remove(_lastKind);
        }
        int total = readyByKind.Count + smallReady.Count;
        // The draw is uniform over kinds, not creatures, so a kind with five ready creatures is as
        // likely as a kind with one.
        int pickIndex = Random.Range(0, total);
        if (pickIndex >= readyByKind.Count)
        {
            // A failed small launch returns false and leaves the last kind as it was.
            if (!SmallCreatures.Launch(smallReady[pickIndex - readyByKind.Count])) return false;
            // A small hunt does not claim a side for the next choice.
            _lastKind = smallReady[pickIndex - readyByKind.Count];
            _lastSide = 0;
            return true;
        }
        List<System.Type> kinds = new List<System.Type>(readyByKind.Keys);
        List<ForestEnemyBase> candidates = readyByKind[kinds[pickIndex]];
        _lastKind = kinds[pickIndex];

        int firstSide = CurrentAttackerSide();
        if (firstSide >= 0)
        {
            // While something is out, prefer a creature from the same side, of the chosen
            // kind or else of any ready kind, rather than opening a second front.
            List<ForestEnemyBase> continuing = candidates.FindAll(e => SideOf(e) == firstSide);
            if (continuing.Count == 0)
            {
                List<ForestEnemyBase> anywhere = new List<ForestEnemyBase>();
                foreach (List<ForestEnemyBase> g in readyByKind.Values)
                    anywhere.AddRange(g.FindAll(e => SideOf(e) == firstSide));
                continuing = anywhere;
            }
            if (continuing.Count > 0) candidates = continuing;
        }
        else
        {
            // No one is out: prefer a side other than the last attack's.
            List<ForestEnemyBase> elsewhere = candidates.FindAll(e => SideOf(e) != _lastSide);
            if (elsewhere.Count > 0) candidates = elsewhere;
            // Half the time, prefer a creature that is not in front of the player.
            List<ForestEnemyBase> open = candidates.FindAll(e => SideOf(e) != 0);
            // The bias applies only when some candidate is not in front, and then only half the
            // time.
            if (open.Count > 0 && Random.value < OFFSCREEN_BIAS) candidates = open;
        }

        ForestEnemyBase creature = candidates[Random.Range(0, candidates.Count)];
        _lastSide = SideOf(creature);
        _hunts.Add(new Hunt { Creature = creature, Started = Time.time });
        creature.BeginHunt();
        // Releases any hidden groups owned by this creature as its hunt starts.
        DramaReveal.Trigger(creature);
        return true;
    }

    // Logs why no attacker was ready, so the pacing can be judged and tuned.
    private void NoteNoCandidate()
    {
        if (_playerT == null) return;
        int alive = 0, huntable = 0, inRange = 0;
        float nearest = float.MaxValue;
        foreach (ForestEnemyBase c in ForestEnemyBase.Live)
        {
            if (c == null || c.IsDead) continue;
            alive++;
            if (!c.CanHunt) continue;
            huntable++;
            Vector3 d = c.transform.position - _playerT.position;
            d.y = 0f;
            nearest = Mathf.Min(nearest, d.magnitude);
            if (InHuntingRange(c)) inRange++;
        }
        Debug.Log($"[DIRECTOR] no attacker ready: {alive} alive, {huntable} can hunt, {inRange} in range, nearest hunter {nearest:0} m");
    }

    private bool InHuntingRange(ForestEnemyBase e)
    {
        Vector3 d = e.transform.position - _playerT.position;
        d.y = 0f;
        float dist = d.magnitude;
        return dist >= HUNT_MIN_DIST && dist <= HUNT_MAX_DIST;
    }

    // What side the attack already under way is coming from, or -1 if no one is out.
    private int CurrentAttackerSide()
    {
        foreach (ForestEnemyBase c in ForestEnemyBase.Live)
            if (c != null && !c.IsDead && c.Engaged && !c.IsSmallNuisance) return SideOf(c);
        foreach (Hunt h in _hunts)
            if (h.Creature != null && !h.Creature.IsDead) return SideOf(h.Creature);
        return -1;
    }

    // Which way, from the player, the creature comes from: 0 = in front (a ground primate
    // always counts as in front), 1 = right, 2 = behind, 3 = left.
    private int SideOf(ForestEnemyBase e)
    {
        if (e is GroundPrimate) return 0;
        Vector3 d = e.transform.position - _playerT.position;
        d.y = 0f;
        Vector3 f = _playerT.forward;
        f.y = 0f;
        // A creature standing on the player, or a flat forward vector, counts as in front.
        if (d.sqrMagnitude < 0.0001f || f.sqrMagnitude < 0.0001f) return 0;
        // The angle is signed around world up. For example, 90° gives right (1), −90° gives left
        // (3), and 180° gives behind (2).
        float angle = Vector3.SignedAngle(f, d, Vector3.up);
        if (angle >= -45f && angle < 45f) return 0;
        if (angle >= 45f && angle < 135f) return 1;
        if (angle >= -135f && angle < -45f) return 3;
        return 2;
    }

    private sealed class Hunt
    {
        public ForestEnemyBase Creature;
        public float Started;
        public bool Engaged;
        public float LastEngaged;
    }
}
