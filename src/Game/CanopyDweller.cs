using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Something that lives in the canopy and comes down when you get under it.
    ///
    /// Floats at a perch height up in the canopy while idle, watches for the player drawing
    /// close, then drops onto them or sweeps across overhead. Nuisance kinds drain energy
    /// when they connect; the others deal damage.
    /// </summary>
    public abstract class CanopyDweller : ForestEnemyBase
    {
        [Header("Canopy")]
        public float  CanopyHeight           = 7f;         // metres up
        public float  ProximityTriggerRadius = 3.5f;       // metres of overhead alignment needed to drop
        public float  DropDuration           = 0.9f;       // how long the vertical drop takes
        public float  RetreatDuration        = 2.5f;       // how long to climb back up after the drop
        public float  CooldownBetweenDrops   = 8f;         // breather after a drop before watching again
        public float  MissRadius             = 1.5f;       // XZ distance that counts as landing on the player

        private enum Phase { Perched, Warning, Dropping, Landed, Retreating, Cooldown }

        private float _myFirstDiveAt;

        private Phase _phase   = Phase.Perched;
        private Vector3 _perchPos;
        private Vector3 _dropTarget;
        private float _phaseStart;
        protected AudioClip TellClip;

        protected abstract void SubclassInit();
        protected override TerrainTactics.Body Body => TerrainTactics.Body.Floating;

        protected virtual bool IsNuisance => true;
        public override bool IsSmallNuisance => IsNuisance;

        // ---------------- back with a vengeance ----------------
        //
        // For a while after the call, nuisance drops only need room in the encounter and
        // come with a shortened gap between them.
        private static float _vengeanceUntil;
        /// <summary>
        /// Static, so the test dive fires once per run across all swarms, not once per swarm.
        /// </summary>
        private static bool  _swarmDiveFired;      // the [SWARM] test dive fires once
        private static bool InVengeance => Time.time < _vengeanceUntil;
        private static float VengeanceSpeedUp =>
            GamePace.Current != GamePace.Level.Gentle ? 2f : 1.5f;

        private static readonly bool SwarmTest =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-swarmsonly") >= 0;
        private static readonly bool SwarmDiveTest =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-swarmdive") >= 0;

        // --- following the player through the canopy, and the gap between nuisance drops ----
        private const float FOLLOW_RANGE        = 10f;   // metres beyond which a follower re-picks its spot
        private const float CANOPY_TRAVEL       = 3f;    // m/s past overhead
        private const float NUISANCE_GAP_MIN    = 12f;   // s between drop and drop
        private const float NUISANCE_GAP_MAX    = 24f;   // s
        /// <summary>
        /// Starts in the past so the first nuisance drop is held back only by each creature's
        /// staggered first dive.
        /// </summary>
        private static float _nextNuisanceDropAt = -99f;
        // only a few of the canopy ones follow at a time - the rest stay perched. A follower
        // wanders a while, then goes back to its post and may not follow again for a while.
        private const int   MAX_FOLLOWERS      = 3;
        private const float FOLLOW_STINT_MIN   = 60f;
        private const float FOLLOW_STINT_MAX   = 150f;
        private const float REJOIN_AFTER       = 45f;
        private static readonly List<CanopyDweller> _followers = new List<CanopyDweller>();
        private float _followUntil;
        private float _mayFollowAt;
        private const float NUISANCE_WARN_SECONDS = 2f;

        // warning time, scaled by the game's tempo
        private static float NuisanceWarn => NUISANCE_WARN_SECONDS / GamePace.Tempo;
        private const float NUISANCE_MIN_DROP     = 0.8f;
        private const float NUISANCE_MISS_RADIUS  = 0.9f;
        private const float NUISANCE_LINGER       = 1.8f;  // how long a dropper hangs visibly before vanishing
        private bool _lingerCried;
        private bool _lingerStruck;                        // a hanging body strikes once
        /// <summary>
        /// The delay before the hanging strike (1.2 s).
        /// </summary>
        private const float NUISANCE_RESTRIKE = 1.2f;      // the delay before a hanging body strikes
        private Vector3 _followTarget;
        private float _nextFollowPick;
        private Vector3 _swoopFrom;
        private bool _ownDescent;                          // the warning owns the drop's cue

        private static AudioClip[] _cracks;
        private static AudioClip _leafRustle;
        private const string DESCENT_WHOOSH_RESOURCE_PATH = "Audio/Cues/Canopy_Descent_Whoosh";
        private AudioSource _descentSrc;
        private static AudioClip _descentWhooshClip;

        public static void BackWithAVengeance()
        {
            // Outside Gentle the span is 60 s.
            float span = GamePace.Current == GamePace.Level.Gentle ? 40f : 60f;
            _vengeanceUntil = Time.time + span;
            // This overwrites any grace set by BeginNuisanceGrace, so the first nuisance may come
            // 6 to 10 s after the call.
            _nextNuisanceDropAt = Time.time + UnityEngine.Random.Range(6f, 10f);
            Debug.Log($"[CANOPY] back with a vengeance for {span:0} s");
            CanopyWakes();
        }

        /// <summary>
        /// Two insect crashes from the canopy over the player, one to each side.
        /// </summary>
        private static void CanopyWakes()
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            for (int i = 0; i < 2; i++)
            {
                AudioClip clip = Resources.Load<AudioClip>(
                    $"Audio/SFX/Canopy/Insect_Swarm_Drop_{UnityEngine.Random.Range(1, 4)}");
                if (clip == null) continue;
                var go = new GameObject("CanopyWakes");
                go.transform.position = player.transform.position
                    + player.transform.right * (i == 0 ? -6f : 6f) + Vector3.up * 7f;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 4f; src.maxDistance = 40f;
                src.playOnAwake = false;
                src.spatialize = true; src.spatializePostEffects = false;
                PathwayToMiririx.Audio.SpatialSource.Ensure(src);
                var ba = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                ba.Bus = "SFX"; ba.SetBaseline(0.6f);
                // The second crash starts 0.35 s late. The extra second before destruction still
                // covers that delay.
                src.PlayDelayed(i * 0.35f);
                UnityEngine.Object.Destroy(go, clip.length + 1f);
            }
        }

        /// <summary>Whether a dive may start now: not during a strong fight (unless swarm testing)
        /// nor while the weather keeps canopy creatures away. During a vengeance it only needs
        /// room; otherwise the encounter director must let it join.</summary>
        private bool MayDiveNow()
        {
            if (EncounterDirector.StrongFight && !SwarmTest) return false;
            if (ForestWeather.NoCanopyCreatures) return false;
            // During a vengeance the director's join check is skipped; only room in the encounter
            // is needed.
            if (InVengeance) return EncounterDirector.RoomIgnoringBreather;
            return EncounterDirector.CanJoin(this);
        }

        /// <summary>The energy a nuisance drains when it connects.</summary>
        protected virtual int NuisanceEnergy => 2;

        /// <summary>What the player is told when one of these lands.</summary>
        protected virtual string NuisanceWord => "Nipped.";

        /// <summary>Holds nuisance drops back for 30 to 40 seconds.</summary>
        public static void BeginNuisanceGrace() { _nextNuisanceDropAt = Time.time + UnityEngine.Random.Range(30f, 40f); }

        /// <summary>
        /// Attacking while fighting, or for a nuisance while it warns, drops or hangs.
        /// </summary>
        protected override bool IsAttacking =>
            IsFighting || (IsNuisance && (_phase == Phase.Warning
                || _phase == Phase.Dropping || _phase == Phase.Landed));

        protected override void OnDisable()
        {
            base.OnDisable();
            _followers.Remove(this);
        }

        /// <summary>Are you one of the followers right now? If not, try to be - if there's a seat and
        /// you've rested - so no more than a few follow and the rest stay up their trees.</summary>
        private bool IsFollower()
        {
            if (_followers.Contains(this))
            {
                if (Time.time < _followUntil) return true;
                // Clearing the target makes a later stint start hovering until its first pick.
                _followers.Remove(this);             // the stint is up - back to the canopy, and rest before a new one
                _mayFollowAt = Time.time + REJOIN_AFTER;
                _followTarget = Vector3.zero;
                return false;
            }
            // The seat count is shared by all dwellers. OnDisable frees a seat, so a disabled
            // follower does not hold one.
            if (_followers.Count >= MAX_FOLLOWERS || Time.time < _mayFollowAt) return false;
            _followers.Add(this);
            _followUntil = Time.time + UnityEngine.Random.Range(FOLLOW_STINT_MIN, FOLLOW_STINT_MAX);
            return true;
        }

        /// <summary>A nuisance creature died.</summary>
        public static event System.Action<Type> NuisanceKilled;

        protected override void OnDeath()
        {
            base.OnDeath();
            // Passes the concrete subclass type, so listeners can tell kinds apart.
            if (IsNuisance) NuisanceKilled?.Invoke(GetType());
        }

        protected override bool IsFighting
        {
            get
            {
                // Nuisances never count as fighting. They count as attacking only through
                // IsAttacking's phase check.
                if (IsNuisance) return false;
                return _phase == Phase.Dropping || _phase == Phase.Landed;
            }
        }

        protected override State InitialState() => State.Idle;

        protected override void Start()
        {
            base.Start();
            _perchPos = transform.position;
            _phase    = Phase.Perched;
            _phaseStart = Time.time;

            // Default health-bar tier: small animals. Subclasses can override.
            Tier        = PlayerStats.EnemyTier.SmallAnimal;
            Wound       = PlayerStats.WoundTier.Small;
            MaxHealth   = 1;
            _health     = MaxHealth;
            DamageOnTouch = 5;

            SubclassInit();

            // Stagger first dives so a batch of these doesn't all come down at once.
            _myFirstDiveAt = Time.time + UnityEngine.Random.Range(0f, 20f);

            // the creature's own cry - a random numbered slot when there are any, the single clip otherwise
            var tell = Resources.Load<AudioClip>($"Audio/SFX/Nuisances/{GetType().Name}");
            if (tell != null) TellClip = tell;
            int slots = 0;
            // Probing stops at the first missing number: with _1, _2 and _4 present, only two
            // slots count. Any numbered slot replaces the single clip.
            while (Resources.Load<AudioClip>(
                $"Audio/SFX/Nuisances/{GetType().Name}_{slots + 1}") != null) slots++;
            if (slots > 0) TellClip = Resources.Load<AudioClip>(
                $"Audio/SFX/Nuisances/{GetType().Name}_{UnityEngine.Random.Range(1, slots + 1)}");
            // vary the cooldown per creature
            CooldownBetweenDrops *= UnityEngine.Random.Range(0.8f, 1.6f);
            EnsureHitCollider();
        }

        /// <summary>
        /// A dropping body must be able to be hit: anything without a collider on its prefab
        /// gets a small trigger capsule here.
        /// </summary>
        private void EnsureHitCollider()
        {
            // Any existing collider, trigger or not, is left as it is.
            if (GetComponent<Collider>() != null) return;
            CapsuleCollider c = gameObject.AddComponent<CapsuleCollider>();
            c.isTrigger = true;
            c.height = 0.8f; c.radius = 0.35f;
            c.center = new Vector3(0f, 0.3f, 0f);
        }

        /// <summary>Called on landing, regardless of combat/nuisance; subclasses override to add SFX</summary>
        protected virtual void OnLandImpact() { }

        /// <summary>Called when the dropping creature actually connects with the player. Nuisance
        /// creatures drain energy, the others deal damage; then the landing impact plays.</summary>
        protected virtual void OnCaughtPlayer(float distance)
        {
            if (IsNuisance)
            {
                PlayerStats.OnPlayerNuisance(this, NuisanceEnergy, NuisanceWord);
            }
            else
            {
                ApplyPlayerDamage();
            }
            OnLandImpact();
        }

        // ---------------- shared ----------------

        /// <summary>Where the creature waits between sorties. Followers move it as they
        /// wander; the rest stay put.</summary>
        protected Vector3 PerchPosition => _perchPos;

        /// <summary>Whether the player passing under the perch starts a dive.</summary>
        protected virtual bool UsesProximityTrigger => true;
        protected bool IsPerched => _phase == Phase.Perched;

        /// <summary>Start a drop from a given perch: the next Update leg
        /// descends onto the target from there, then climbs back and cools down there.</summary>
        protected void DropFrom(Vector3 perch, Vector3 target, float duration)
        {
            _perchPos = perch;
            // Snaps straight to the given perch. This bypasses the warning, the shared gap and the
            // encounter checks.
            transform.position = perch;
            DropDuration = duration;
            _phase = Phase.Dropping;
            _phaseStart = Time.time;
            _dropTarget = new Vector3(target.x, 1.2f, target.z);
            AnnounceTelegraph(TelegraphKind.Drop, duration);
            if (_voice != null && TellClip != null) _voice.PlayOneShot(TellClip);
            PlayDescentWhoosh();
        }

        /// <summary>Land and hang there until released.</summary>
        protected void HoldLanded()    { _phase = Phase.Landed; _phaseStart = float.MaxValue; }
        /// <summary>
        /// Backdates the phase start by one second instead of ending it, so the Landed timer
        /// decides what happens next. A combat body retreats on the next frame, since 1 s is past
        /// its 0.4 s. A nuisance hangs about 0.8 s more (1.8 - 1) and still gets its hanging strike
        /// after about 0.2 s (1.2 - 1).
        /// </summary>
        protected void ReleaseLanded() { _phaseStart = Time.time - 1f; }

        protected override void RunAI()
        {
            switch (_phase)
            {
                case Phase.Perched:
                    if (_playerT == null) break;
                    // -swarmdive: the first insect swarm dives near the player shortly after load,
                    // for fast iteration on attack tuning.
                    if (SwarmDiveTest && !_swarmDiveFired && this is InsectSwarm && Time.timeSinceLevelLoad > 8f)
                    {
                        _swarmDiveFired = true;
                        // The test dive skips the gap, the first-dive stagger and the strike
                        // reservation.
                        _perchPos = _playerT.position + new Vector3(1.5f, CanopyHeight, 1.5f);
                        transform.position = _perchPos;
                        Debug.Log("[SWARM] test dive");
                        BeginWarning();
                        break;
                    }
                    FollowThroughCanopy();
                    // nuisances wait for their gap and their first dive time; combat creatures
                    // drop whenever the player is overhead
                    if (!IsNuisance || (Time.time >= _nextNuisanceDropAt && Time.time >= _myFirstDiveAt
                        && MayDiveNow()))
                    {
                        bool overhead = UsesProximityTrigger && Vector2.Distance(
                                new Vector2(_playerT.position.x, _playerT.position.z),
                                new Vector2(_perchPos.x, _perchPos.z)) < ProximityTriggerRadius;
                        // Asks for the warning plus the 0.8 s minimum drop, which is 2.8 s at
                        // tempo 1. If the request is refused, nothing advances the gap, so the
                        // check runs again next frame.
                        if (overhead && IsNuisance && TryReserveStrike(NuisanceWarn + NUISANCE_MIN_DROP))
                        {
                            BeginWarning();
                            break;
                        }
                        // Combat creatures drop with no spoken warning. The target is taken in
                        // BeginDrop at that moment.
                        if (overhead && !IsNuisance)
                        {
                            BeginDrop();
                            break;
                        }
                    }
                    break;

                case Phase.Warning:
                    if (Time.time - _phaseStart >= NuisanceWarn) BeginDrop();
                    break;

                case Phase.Dropping:
                {
                    // Vector3.Lerp clamps t, so a late frame lands exactly on the target.
                    // Touchdown happens on the first frame with t at or past 1.
                    float t = (Time.time - _phaseStart) / DropDuration;
                    transform.position = Vector3.Lerp(_perchPos, _dropTarget, t);
                    if (t >= 1f)
                    {
                        _phase = Phase.Landed;
                        _phaseStart = Time.time;
                        // The phase becomes Landed before the catch is judged. Each touchdown is
                        // judged once here; only nuisances get a second chance, in the hanging
                        // strike.
                        if (_playerT != null && SwoopCatches())
                            OnCaughtPlayer(Vector2.Distance(
                                new Vector2(_playerT.position.x, _playerT.position.z),
                                new Vector2(transform.position.x, transform.position.z)));
                        // A fly-off asked for mid-drop waits until after the touchdown check, so
                        // that drop can still connect.
                        if (_flyOffOnLanding && _state != State.Dead) BeginRetreat();
                    }
                    break;
                }

                case Phase.Landed:
                    // nuisances hang there a while; if the player is still under them after a
                    // beat, they strike once
                    if (IsNuisance && !_lingerCried)
                    {
                        _lingerCried = true;
                        if (_voice != null && TellClip != null) _voice.PlayOneShot(TellClip, 0.8f);
                    }
                    // The strike uses the tighter 0.9 m nuisance radius. Its flag, like the cry's,
                    // is reset only in BeginRetreat, once per landing.
                    if (IsNuisance && !_lingerStruck && Time.time - _phaseStart >= NUISANCE_RESTRIKE
                        && _playerT != null)
                    {
                        _lingerStruck = true;
                        float d = Vector2.Distance(new Vector2(_playerT.position.x, _playerT.position.z),
                                                   new Vector2(transform.position.x, transform.position.z));
                        if (d < NUISANCE_MISS_RADIUS) OnCaughtPlayer(d);
                    }
                    if (Time.time - _phaseStart > (IsNuisance ? NUISANCE_LINGER : 0.4f))
                        BeginRetreat();
                    break;

                case Phase.Retreating:
                {
                    float t = (Time.time - _phaseStart) / RetreatDuration;
                    // Retreat runs back from the drop target to the perch. The perch cannot drift
                    // meanwhile, because FollowThroughCanopy is not called in this phase.
                    transform.position = Vector3.Lerp(_dropTarget, _perchPos, t);
                    if (t >= 1f)
                    {
                        _phase = Phase.Cooldown;
                        _phaseStart = Time.time;
                        transform.position = _perchPos;
                    }
                    break;
                }

                case Phase.Cooldown:
                    FollowThroughCanopy();
                    // Cooldown counts from arriving back at the perch, not from the drop.
                    // Followers keep drifting through it.
                    if (Time.time - _phaseStart > CooldownBetweenDrops)
                    {
                        _phase = Phase.Perched;
                        _phaseStart = Time.time;
                    }
                    break;
            }
        }

        /// <summary>
        /// Nuisance followers drift through the canopy around the player between drops.
        /// A combat dweller stays put.
        /// </summary>
        private void FollowThroughCanopy()
        {
            if (!IsNuisance || _playerT == null) return;
            if (!IsFollower()) return;
            Vector2 gap = new Vector2(_playerT.position.x - _perchPos.x, _playerT.position.z - _perchPos.z);
            // Below 10 m a new spot is picked only when the timer runs out. Between 10 and 15 m
            // the outer test passes but the inner one does not, so the body keeps heading for its
            // old spot. Past 15 m it re-picks at once.
            if (gap.magnitude > FOLLOW_RANGE || Time.time >= _nextFollowPick)
            {
                if (Time.time >= _nextFollowPick || gap.magnitude > 15f)
                {
                    // The direction is normalised, so the new spot is always 3 to 8 m from the
                    // player, never right overhead.
                    var around = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 8f);
                    _followTarget = new Vector3(_playerT.position.x + around.x, _perchPos.y, _playerT.position.z + around.y);
                    _nextFollowPick = Time.time + UnityEngine.Random.Range(6f, 12f);
                }
            }
            if (_followTarget == Vector3.zero) return;   // a fresh follower: hovering where it spawned until its first pick
            // Moving the perch also moves the proximity trigger, which is measured from _perchPos.
            _perchPos = Vector3.MoveTowards(_perchPos, _followTarget, CANOPY_TRAVEL * Time.deltaTime);
            transform.position = _perchPos;
        }

        /// <summary>Where the creature will come down from, relative to the player's facing.</summary>
        private string WarnWhere()
        {
            if (_playerT == null) return "Above you.";
            Vector3 to = _perchPos - _playerT.position;
            to.y = 0f;
            // Within 1.2 m horizontally no direction is spoken.
            if (to.magnitude < 1.2f) return "Above you.";
            Vector3 fwd = _playerT.forward; fwd.y = 0f;
            // Around the up axis a positive signed angle is clockwise seen from above, which is to
            // the player's right.
            float a = Vector3.SignedAngle(fwd, to, Vector3.up);
            if (Mathf.Abs(a) <= 45f) return "Above you, ahead.";
            if (Mathf.Abs(a) >= 135f) return "Above you, behind.";
            return a > 0f ? "Above you, right." : "Above you, left.";
        }

        /// <summary>A subclass returns true when it voices its own approach; then the warning
        /// skips the shared tell and the descent cue.</summary>
        protected virtual bool OnWarningBegins(Vector3 perch, Vector3 target, float secondsToLand)
            => false;

        /// <summary>Whether the swoop starts ahead of the player. A non-zero centre width judges
        /// the touchdown against the line the swoop travelled.</summary>
        protected virtual bool DivesFromAhead => false;
        protected virtual float SwoopCentreWidth => 0f;

        /// <summary>Did the touchdown land on the player? A radius by default; with a centre width,
        /// the distance across and along the swoop's line, where a dive always dodges and a jump
        /// is judged with a wider window.</summary>
        private bool SwoopCatches()
        {
            Vector2 p = new Vector2(_playerT.position.x, _playerT.position.z);
            Vector2 c = new Vector2(transform.position.x, transform.position.z);
            if (SwoopCentreWidth <= 0f)
                return Vector2.Distance(p, c) < (IsNuisance ? NUISANCE_MISS_RADIUS : MissRadius);
            // horizontal distance to the line the swoop travelled, and how far along it
            Vector2 from = new Vector2(_swoopFrom.x, _swoopFrom.z);
            Vector2 along = c - from;
            // If the touchdown is straight below the swoop's start, there is no travel direction,
            // so an arbitrary one stands in.
            Vector2 dir = along.sqrMagnitude > 0.0001f ? along.normalized : Vector2.up;
            Vector2 rel = p - c;
            // dir is a unit vector, so this 2D cross product is the perpendicular distance from
            // the line. The dot product below is the offset along it, positive past the touchdown.
            float across = Mathf.Abs(rel.x * dir.y - rel.y * dir.x);
            float ahead = Vector2.Dot(rel, dir);
            bool catches;
            if (PathwayToMiririx.Scenes.PlayerController.Diving) catches = false;
            else if (PathwayToMiririx.Scenes.PlayerController.Jumping)
                catches = across < 3.5f && ahead > -2.0f && ahead < 3.0f;
            else
                catches = across <= SwoopCentreWidth
                       && ahead > -1.2f && ahead < 1.2f;
            Debug.Log($"[CENTRE] {DisplayName} swoops {across:0.0} m off its line: "
                + $"{(catches ? "caught" : "missed")}"
                + $"{(PathwayToMiririx.Scenes.PlayerController.Diving ? " (you dived)" : PathwayToMiririx.Scenes.PlayerController.Jumping ? " (you jumped into it)" : "")}");
            return catches;
        }

        /// <summary>Telegraph cue: the branch-crack is the canopy dwellers' own warning, then
        /// where to look, the creature's voice and a rustle.</summary>
        private void BeginWarning()
        {
            // creatures that dive from ahead take a perch 3-5 m in front of the player,
            // within 20 degrees of their facing
            if (DivesFromAhead && _playerT != null)
            {
                Vector3 ahead = _playerT.forward; ahead.y = 0f;
                if (ahead.sqrMagnitude < 0.0001f) ahead = Vector3.forward;
                ahead = Quaternion.Euler(0f, UnityEngine.Random.Range(-20f, 20f), 0f) * ahead.normalized;
                _perchPos = new Vector3(_playerT.position.x, CanopyHeight, _playerT.position.z)
                          + ahead * UnityEngine.Random.Range(3f, 5f);
                transform.position = _perchPos;
            }
            // the gap to the next nuisance drop, shortened in a vengeance
            _nextNuisanceDropAt = Time.time + NuisanceWarn
                + UnityEngine.Random.Range(NUISANCE_GAP_MIN, NUISANCE_GAP_MAX)
                  / GamePace.WaitTempo / (InVengeance ? VengeanceSpeedUp : 1f);
            _phase = Phase.Warning;
            _phaseStart = Time.time;
            // _playerT is used unchecked. Both callers reach this only from Perched after the null
            // check there.
            _dropTarget = new Vector3(_playerT.position.x, 1.2f, _playerT.position.z);
            // _swoopFrom is set only here. The centre-width judgement measures the swoop's line
            // from where the body stood when the warning began.
            _swoopFrom = transform.position;
            AnnounceTelegraph(TelegraphKind.Drop, NuisanceWarn + Mathf.Max(DropDuration, NUISANCE_MIN_DROP));
            if (_voice != null) _voice.PlayOneShot(BranchCrack(), 1f);
            // where to look; a creature that owns its own approach's sound doesn't compete with it
            Speech.SayUrgent(WarnWhere());
            // Telegraph length is the warning plus the drop, with the drop held to at least 0.8 s,
            // the same floor BeginDrop applies.
            bool owns = OnWarningBegins(_perchPos, _dropTarget, NuisanceWarn + Mathf.Max(DropDuration, NUISANCE_MIN_DROP));
            _ownDescent = owns;
            if (!owns && _voice != null && TellClip != null) _voice.PlayOneShot(TellClip);
            // a rustle under the whole warning
            if (_voice != null) _voice.PlayOneShot(LeafRustle(), 0.8f);
        }

        private void BeginDrop()
        {
            if (IsNuisance)
            {
                // This writes the field, so the 0.8 s floor stays for every later drop of this
                // creature.
                DropDuration = Mathf.Max(DropDuration, NUISANCE_MIN_DROP);
            }
            else
            {
                _dropTarget = new Vector3(_playerT.position.x, 1.2f, _playerT.position.z);
                if (_voice != null && TellClip != null) _voice.PlayOneShot(TellClip);
            }

            _phase = Phase.Dropping;
            _phaseStart = Time.time;
            // A creature that voiced its own approach also skips the whoosh. The flag is cleared
            // so the next drop starts from the default.
            if (!_ownDescent) PlayDescentWhoosh();
            _ownDescent = false;
        }

        /// <summary>Is the body descending or hanging.</summary>
        protected bool DivingOrLanded => _phase == Phase.Dropping || _phase == Phase.Landed;
        protected Vector3 DropTarget => _dropTarget;

        /// <summary>Retreat now when landed, or as soon as it lands when still dropping.</summary>
        protected void FlyOffAtOnce()
        {
            // In any other phase this does nothing.
            if (_phase == Phase.Landed) BeginRetreat();
            else if (_phase == Phase.Dropping) _flyOffOnLanding = true;
        }
        private bool _flyOffOnLanding;

        private void BeginRetreat()
        {
            _lingerCried = false;
            _lingerStruck = false;
            _flyOffOnLanding = false;
            _phase = Phase.Retreating;
            _phaseStart = Time.time;
            OnRetreatBegins();
        }

        /// <summary>Called when the dropping-then-landed leg begins its return trip - a hook for
        /// subclasses to deactivate their visuals between drops.</summary>
        protected virtual void OnRetreatBegins() { }

        /// <summary>
        /// A branch crack: one of the recorded clips at random, or a synthesized one when
        /// none are bundled.
        /// </summary>
        private static AudioClip BranchCrack()
        {
            if (_cracks == null)
            {
                // any number of numbered slots on disk counts
                var cracks = new List<AudioClip>();
                // Loads numbered clips until the first missing one. The list is cached, including
                // the synthesized fallback, so the disk is searched only once.
                for (int i = 1; ; i++)
                {
                    var one = Resources.Load<AudioClip>($"Audio/SFX/Canopy/Branch_Crack_{i}");
                    if (one == null) break;
                    cracks.Add(one);
                }
                if (cracks.Count == 0) cracks.Add(MakeCrack());
                _cracks = cracks.ToArray();
            }
            return _cracks[UnityEngine.Random.Range(0, _cracks.Length)];
        }

        private static AudioClip MakeCrack()   // the no-bundle fallback
        {
            // 0.15 s at 44100 Hz is 6615 samples.
            int n = Mathf.CeilToInt(0.15f * 44100);
            var s = new float[n];
            // A fixed seed gives the same crack every time it is built.
            var rng = new System.Random(7);
            float lp = 0f, prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // a quick snap with a second, later tail
                float env = Mathf.Exp(-t * 90f)
                    + 0.6f * (t > 0.035f ? Mathf.Exp(-(t - 0.035f) * 120f) : 0f);
                float w = (float)(rng.NextDouble() * 2 - 1);
                // high-passed noise plus a short tone
                lp = 0.85f * (lp + w - prev); prev = w;
                float body = Mathf.Sin(2f * Mathf.PI * 1900f * t) * Mathf.Exp(-t * 60f) * 0.35f;
                s[i] = Mathf.Clamp((lp * 0.9f + body) * env, -1f, 1f) * 0.9f;
            }
            var c = AudioClip.Create("BranchCrack_Synth", n, 1, 44100, false);
            c.SetData(s, 0);
            return c;
        }

        /// <summary>
        /// A brushy rustle under the whole warning: the recorded clip, or a synthesized one
        /// when it isn't bundled.
        /// </summary>
        private static AudioClip LeafRustle()
        {
            if (_leafRustle != null) return _leafRustle;
            {
                var clip = Resources.Load<AudioClip>("Audio/SFX/Impacts/CanopyRustle");
                // The synthesized clip is cached in the same field below, so a missing recording
                // is looked for only once.
                if (clip != null) return _leafRustle = clip;
            }
            // 0.9 s at 44100 Hz is 39690 samples. The last bunch ends at 0.58 + 0.26 = 0.84 s,
            // inside the clip.
            int n = Mathf.CeilToInt(0.9f * 44100);
            var s = new float[n];
            var rng = new System.Random(7);
            // three bunches of brushing spread over the warning
            float[] onsets = { 0.05f, 0.33f, 0.58f };
            foreach (var onset in onsets)
            {
                int brushes = rng.Next(90, 140);
                for (int k = 0; k < brushes; k++)
                {
                    float t0 = onset + (float)rng.NextDouble() * 0.26f;
                    float amp = 0.2f + (float)rng.NextDouble() * 0.8f;
                    // The sine swells and fades each bunch over its 0.26 s window.
                    amp *= Mathf.Sin(Mathf.PI * (t0 - onset) / 0.26f);
                    int start = (int)(t0 * 44100);
                    int len = rng.Next(40, 180);
                    for (int i = 0; i < len && start + i < n; i++)
                    {
                        s[start + i] += amp * (float)(rng.NextDouble() * 2 - 1)
                            * Mathf.Exp(-i / (len * 0.3f));   // quick attack, quicker decay
                    }
                }
            }
            // The tiny starting peak keeps the normalising division off zero if every sample is
            // silent.
            float lpL = 0f, prevL = 0f, peakL = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                float o = 0.85f * (lpL + s[i] - prevL); prevL = s[i]; lpL = o;
                s[i] = o;
                peakL = Mathf.Max(peakL, Mathf.Abs(o));
            }
            // Scales the loudest sample to 0.6.
            for (int i = 0; i < n; i++) s[i] *= 0.6f / peakL;
            _leafRustle = AudioClip.Create("CanopyWarnRustle_Synth", n, 1, 44100, false);
            _leafRustle.SetData(s, 0);
            return _leafRustle;
        }

        /// <summary>
        /// A descent cue, pitched per-instance to the drop time so a quick dive and a slow one
        /// read as different weights. Shared clip; each instance gets its own AudioSource so
        /// overlapping drops don't cut it.
        /// </summary>
        private void PlayDescentWhoosh()
        {
            if (_descentWhooshClip == null)
            {
                _descentWhooshClip = Resources.Load<AudioClip>(DESCENT_WHOOSH_RESOURCE_PATH);
                if (_descentWhooshClip == null) _descentWhooshClip = MakeDescentWhooshClip();
            }
            // One source per creature, created on first use and parented to it. A creature's next
            // drop restarts its own whoosh; other creatures' whooshes carry on.
            if (_descentSrc == null) _descentSrc = BuildDescentSource(_descentWhooshClip);
            // the whoosh is ~1 s; stretch/shorten it to cover this creature's drop
            _descentSrc.pitch = _descentWhooshClip.length / Mathf.Max(DropDuration, 0.05f);
            _descentSrc.Play();
        }

        /// <summary>
        /// A one-second downward whoosh, synthesized when no clip is bundled.
        /// </summary>
        private static AudioClip MakeDescentWhooshClip()
        {
            int n = Mathf.CeilToInt(44100f);
            var s = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f, k = t / 1f;
                float env = Mathf.Sin(Mathf.PI * k);
                float freq = Mathf.Lerp(1100f, 260f, k);    // falling pitch
                float tone = Mathf.Sin(2f * Mathf.PI * freq * t) * 0.5f;
                // Unseeded, unlike the crack and rustle, so the whoosh differs each time it is
                // built.
                float white = UnityEngine.Random.Range(-1f, 1f);
                float cutoff = Mathf.Lerp(0.5f, 0.08f, k);
                // The coefficient falls from 0.5 to 0.08, so the noise darkens along with the
                // falling tone.
                lp += cutoff * (white - lp);
                s[i] = (tone + lp * 0.6f) * env * 0.7f;
            }
            var clip = AudioClip.Create("CanopyDescentWhoosh_Synth", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        private AudioSource BuildDescentSource(AudioClip clip)
        {
            var go = new GameObject("DescentWhoosh");
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;   // on the dweller: it follows the descent
            var src = go.AddComponent<AudioSource>();
            src.clip = clip; src.loop = false; src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 1.5f; src.maxDistance = 25f;
            src.volume = 0.8f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            PathwayToMiririx.Audio.SpatialSource.Ensure(src);
            var ba = go.AddComponent<BoundAudioSource>();
            ba.Bus = "SFX"; ba.SetBaseline(0.8f);
            return src;
        }
    }
}
