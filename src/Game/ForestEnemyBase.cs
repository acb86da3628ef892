using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Base behaviour for forest enemies. Each extends this base with its own AI.
    ///
    /// Common structure:
    ///   Idle  -> Patrol  (drift within home zone)
    ///   Patrol -> Aggro  (player enters detection range)
    ///   Aggro -> Attacking (enters attack range)
    ///   Attacking -> Aggro (attack on cooldown)
    ///   Any -> Dead (HP <= 0)
    /// </summary>
    public abstract class ForestEnemyBase : MonoBehaviour
    {
        [Header("Tuning")]
        public int MaxHealth = 2;
        public int DamageOnTouch = 10;
        public float MoveSpeed = 1.6f;
        public float SightRange = 15f;
        public float LoseSightRange = 22f;
        public float AttackRange = 1.6f;
        public float AttackCooldown = 1.2f;
        public int KillPointsOverride = -1;
        public PlayerStats.EnemyTier Tier;
        /// <summary>The wound tier this enemy carries.</summary>
        public PlayerStats.WoundTier Wound;

        /// <summary>
        /// How far, in feet, the killing arrow flew. Held only across <see cref="OnDeath"/>;
        /// -1 for anything else.
        /// </summary>
        private float _pendingArrowKillDistanceFeet = -1f;

        protected enum State { Idle, Patrol, Aggro, Attacking, Peaceful, Dead }
        /// <summary>The kinds of telegraphed attack.</summary>
        public enum TelegraphKind { Strike, Spring, Cast, Drop, Breath }

        /// <summary>
        /// Fires when an attack gets locked in, with how long the player has to react.
        /// </summary>
        public static event System.Action<ForestEnemyBase, TelegraphKind, float> TelegraphStarted;

        protected State _state = State.Idle;
        protected Transform _playerT;
        protected int _health;
        protected float _lastAttackTime;

        /// <summary>When set, wandering stays near this post.</summary>
        public bool HasGuardPost;
        public Vector3 GuardPost;
        protected const float GUARD_WANDER_RADIUS = 5f;

        /// <summary>
        /// Reserves a strike that lands <paramref name="windup"/> seconds from now.
        /// Refused while the village is clear, or when it would land before the
        /// spacing after the previously reserved strike has passed.
        /// </summary>
        public static bool TryReserveStrike(float windup)
        {
            // Every enemy shares one strike clock. With Time.time 10, windup 0.5 and
            // GamePace.Tempo 1, the strike lands at 10.5 and the next may land no earlier than
            // 11.5. A refused call reserves nothing.
            if (VillageClear) return false;
            float landsAt = Time.time + windup;
            if (landsAt < _nextStrikeMayLand) return false;
            // The spacing is scaled by GamePace.Tempo alone, not by the combined Tempo, so
            // encounter and weather pace do not change it.
            _nextStrikeMayLand = landsAt + STRIKE_SPACING / GamePace.Tempo;
            return true;
        }

        /// <summary>Counts a blow that landed and holds the next one off for the recovery time.</summary>
        public static void NoteBlowLanded()
        {
            BlowsTaken++;
            // The Max means a landed blow can only push the next allowed strike later, never pull
            // an existing reservation earlier. At time 20 and tempo 1 the next strike waits until
            // at least 20.9.
            _nextStrikeMayLand = Mathf.Max(_nextStrikeMayLand, Time.time + RECOVERY_SECONDS / GamePace.Tempo);
        }

        const float RECOVERY_SECONDS = 0.9f;
        const float STRIKE_SPACING = 1f;
        static float _nextStrikeMayLand;

        public const float TEMPO = 1f;

        /// <summary>
        /// The current pace of creatures, combining the encounter, game and weather tempos.
        /// </summary>
        public static float Tempo => TEMPO * EncounterDirector.TempoScale
            * GamePace.Tempo * ForestWeather.CreatureTempo;

        /// <summary>Blows that have landed on the player.</summary>
        public static int BlowsTaken { get; private set; }

        protected void AnnounceTelegraph(TelegraphKind kind, float secondsToLand)
            => TelegraphStarted?.Invoke(this, kind, secondsToLand);

        /// <summary>Scales a wind-up duration by the current tempo.</summary>
        protected static float Tell(float seconds) => seconds / Tempo;

        protected AudioSource _voice;
        protected Vector3 _patrolTarget;
        protected float _patrolPickTime;
        const float FALL_SIDE = 1.5f;

        bool _goneForVillage;

        // ------------------------------------------------------------------
        public abstract string DisplayName { get; }
        protected abstract void RunAI();

        /// <summary>
        /// There is one grace timer, shared by every enemy.
        /// </summary>
        static float _graceEndsAt;

        /// <summary>
        /// Holds aggression off for at least <paramref name="seconds"/> more,
        /// never shortening a grace already running.
        /// </summary>
        public static void HoldOff(float seconds)
            => _graceEndsAt = Mathf.Max(_graceEndsAt, Time.time + seconds);

        /// <summary>
        /// This overwrites the grace outright, so unlike HoldOff it can shorten a grace that is
        /// already running.
        /// </summary>
        public static void BeginEncounterGrace(float seconds)
            => _graceEndsAt = Time.time + seconds;

        /// <summary>
        /// A won village counts as permanent grace, so HoldAggro stays true however long ago the
        /// timer ran out.
        /// </summary>
        protected static bool GraceActive => Time.time < _graceEndsAt || VillageClear;

        /// <summary>
        /// Line of centre for a given aim: from this enemy toward the player, flattened.
        /// </summary>
        protected (Vector3 at, Vector3 along) AimLine()
        {
            var at = transform.position;
            at.y = 0f;
            var to = _playerT != null ? (_playerT.position - transform.position) : transform.forward;
            to.y = 0f;
            // With the player within 0.01 m horizontally the direction is undefined, so the
            // enemy's own facing is used instead.
            return (at, to.sqrMagnitude > 1e-4f ? to.normalized : transform.forward);
        }

        /// <summary>
        /// Whether the player is within <paramref name="width"/> of the given line.
        /// </summary>
        protected bool OnCentreLine((Vector3 at, Vector3 along) line, float width)
        {
            if (_playerT == null) return false;
            var off = _playerT.position - line.at; off.y = 0f;
            // Cross(up, along) is the horizontal perpendicular of the line, so the dot gives the
            // sideways distance and Abs makes both sides count. A player 1 m ahead and 0.8 m to
            // the side is 0.8 m off the line.
            var offLine = Mathf.Abs(Vector3.Dot(off, Vector3.Cross(Vector3.up, line.along)));
            var onLine = offLine <= width;
            Debug.Log($"[CENTRE] {DisplayName}'s blow: {offLine:0.0} m off its line "
                + $"({(onLine ? "on" : "off")}, zone {width:0.00} m)");
            return onLine;
        }

        /// <summary>Whether the attack cooldown, scaled by tempo, has passed since the last attack.</summary>
        protected bool CooledDown => Time.time - _lastAttackTime >= AttackCooldown / Tempo;

        /// <summary>Every enemy that exists right now.</summary>
        public static IReadOnlyList<ForestEnemyBase> Live => _liveEnemies;
        static readonly List<ForestEnemyBase> _liveEnemies = new List<ForestEnemyBase>();

        /// <summary>
        /// Hidden enemies stay enabled, so they remain in this list and HiddenForVillage can count
        /// them.
        /// </summary>
        protected virtual void OnEnable() { _liveEnemies.Add(this); }
        protected virtual void OnDisable() { _liveEnemies.Remove(this); }

        /// <summary>Whether this one is drawn into a fight.</summary>
        protected virtual bool IsFighting => _state == State.Aggro;

        /// <summary>
        /// Whether any enemy is in a fight.
        /// </summary>
        protected static bool AnyEnemyFighting()
        {
            for (int i = 0; i < _liveEnemies.Count; i++)
            {
                var e = _liveEnemies[i];
                // A destroyed enemy can still sit in the list until it is disabled, hence the null
                // check.
                if (e != null && e.IsFighting) return true;
            }
            return false;
        }

        /// <summary>True while aggression must wait: during the grace, or when the
        /// encounter director will not let this enemy join.</summary>
        protected bool HoldAggro
            => GraceActive || !EncounterDirector.CanJoin(this);

        public static bool AnyFightInProgress => AnyEnemyFighting();

        public static bool IsGraceActive => GraceActive;

        /// <summary>
        /// Hit this enemy. Returns true if it died.
        /// </summary>
        public virtual bool ApplyDamage(int amount)
        {
            // A dead enemy ignores further hits and returns false, so a kill is reported once
            // only.
            if (_state == State.Dead) return false;
            // Only positive damage refreshes the fight memory. Zero still falls through to the
            // Aggro switch below.
            if (amount > 0) MarkExchange();
            _health -= amount;
            if (_health <= 0)
            {
                _state = State.Dead;
                OnDeath();
                return true;
            }
            else
            {
                // Any hit that does not kill forces Aggro from whatever state the enemy was in,
                // including Patrol or Peaceful.
                _state = State.Aggro;
                return false;
            }
        }

        /// <summary>
        /// Hit this enemy with an arrow that flew <paramref name="arrowKillDistanceFeet"/>
        /// feet from the shooter. Delegates to the plain hit, holding the distance in
        /// <see cref="_pendingArrowKillDistanceFeet"/> only across OnDeath() so a
        /// non-lethal arrow never leaves a stale value behind.
        /// </summary>
        public bool ApplyDamage(int amount, float arrowKillDistanceFeet)
        {
            // The order matters here. The distance is set before the hit because OnDeath reads it,
            // and it is reset afterwards whether or not the hit was a kill.
            _pendingArrowKillDistanceFeet = arrowKillDistanceFeet;
            var kill = ApplyDamage(amount);
            _pendingArrowKillDistanceFeet = -1f;
            return kill;
        }

        /// <summary>True while this enemy is alive and attacking.</summary>
        public bool Engaged => _state != State.Dead && IsAttacking;

        /// <summary>True once this enemy has died.</summary>
        public bool IsDead => _state == State.Dead;

        /// <summary>
        /// What this enemy is to the encounter director. Default is the enemy itself.
        /// </summary>
        public virtual object AttackUnit => this;

        public virtual bool IsSmallNuisance => false;

        /// <summary>Whether it may hunt. False by default.</summary>
        public virtual bool CanHunt => false;

        public virtual void BeginHunt() { }
        public virtual void EndHunt() { }

        protected bool IsHunter => EncounterDirector.IsHunter(this);

        protected virtual bool IsAttacking => IsFighting;

        public static event System.Action<ForestEnemyBase> Died;

        protected virtual void Start()
        {
            _health = MaxHealth;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) _playerT = player.transform;
            _voice = BuildVoiceSource();
            _state = InitialState();
            _patrolTarget = transform.position;
            _weavePhase = Random.Range(0f, 100f);
        }

        protected virtual State InitialState() => State.Patrol;

        protected virtual void OnDeath()
        {
            // Died listeners run before the kill is credited to the player.
            Died?.Invoke(this);
            PathwayToMiririx.Accessibility.Speech.SayUrgent(
                "The " + DisplayName + " falls.");
            Game.PlayerStats.OnEnemyKilled(this, _pendingArrowKillDistanceFeet);
            // The object lingers for 0.8 s after death, and Update returns early for the dead, so
            // it does nothing in that time.
            Destroy(gameObject, 0.8f);
        }

        /// <summary>Forces the side the body falls to: 0 left, 1 front, 2 right.
        /// Any other value picks one at random.</summary>
        public int FallSide = -1;

        /// <summary>
        /// Puts the kill's fall sound beside the player on the fall side, with a
        /// matching leaves sound where one exists.
        /// </summary>
        protected void PlayBodyFall(string prefix, float delay)
        {
            if (_playerT == null) return;
            string[] names = { "Left", "Front", "Right" };
            // Random.Range with ints excludes the upper bound, so the random side is 0, 1 or 2.
            int side = FallSide >= 0 && FallSide <= 2 ? FallSide : Random.Range(0, 3);
            var clip = Resources.Load<AudioClip>(
                prefix + names[side]);
            // Without the base clip, no fall sound plays and the leaves file is not looked up
            // either.
            if (clip == null) return;
            // The side is read against the player's own facing.
            var fwd = _playerT.forward;
            fwd.y = 0f; fwd.Normalize();
            // This is fwd turned a quarter clockwise about up, the player's right. A forward of
            // (0,0,1) gives a right of (1,0,0).
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            Vector3 hitDir;
            switch (side)
            {
                case 2: hitDir = right; break;
                case 0: hitDir = -right; break;
                default: hitDir = fwd; break;
            }
            var go = new GameObject("BodyFall_" + names[side]);
            // The sound sits 0.3 m up, offset 1.5 m from the enemy's own position along the chosen
            // direction relative to the player.
            go.transform.position = new Vector3(transform.position.x, 0.3f,
                transform.position.z) + hitDir * FALL_SIDE;
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = 4f;
            a.maxDistance = 40f;
            a.dopplerLevel = 0f;
            a.spatialize = true;
            a.spatializePostEffects = false;
            var bf = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bf.Bus = "SFX"; bf.SetBaseline(1f);
            PathwayToMiririx.Audio.SpatialSource.Ensure(a);
            a.PlayDelayed(delay);
            // The extra 0.5 s keeps the object alive until the delayed clip has fully finished.
            Destroy(go, delay + clip.length + 0.5f);
            // A second, matching file a little further along, where one exists.
            var leaves = Resources.Load<AudioClip>(prefix + names[side] + "_Leaves");
            if (leaves != null)
            {
                var sgo = new GameObject("BodyFallLeaves_" + names[side]);
                // The leaves sound sits 0.9 m further along the fall direction and 0.6 m to its
                // side, so the two sounds are heard apart.
                sgo.transform.position = go.transform.position + hitDir * 0.9f
                    + Vector3.Cross(Vector3.up, hitDir) * 0.6f;
                var sa = sgo.AddComponent<AudioSource>();
                sa.clip = leaves;
                sa.playOnAwake = false;
                sa.spatialBlend = 1f;
                sa.rolloffMode = AudioRolloffMode.Logarithmic;
                sa.minDistance = 4f;
                sa.maxDistance = 40f;
                sa.dopplerLevel = 0f;
                sa.spatialize = true;
                sa.spatializePostEffects = false;
                var ss = sgo.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                ss.Bus = "SFX"; ss.SetBaseline(1f);
                PathwayToMiririx.Audio.SpatialSource.Ensure(sa);
                sa.PlayDelayed(delay);
                Destroy(sgo, delay + leaves.length + 0.5f);
            }
            Debug.Log("[FALL] " + clip.name + " lands " + names[side].ToLowerInvariant());
        }

        /// <summary>The village is won: living creatures hide and stand down.</summary>
        public static bool VillageClear;

        /// <summary>
        /// How many enemies are currently hidden for the village.
        /// </summary>
        public static int HiddenForVillage
        {
            get
            {
                var hidden = 0;
                foreach (var e in _liveEnemies)
                    if (e != null && e._goneForVillage) hidden++;
                return hidden;
            }
        }

        /// <summary>
        /// Hides or restores this enemy's models and renderers, and turns its solid
        /// colliders into triggers while hidden.
        /// </summary>
        void HideForVillage(bool hide)
        {
            // Repeated calls with the same value do nothing, so Update can call this every frame.
            if (hide == _goneForVillage) return;
            _goneForVillage = hide;
            if (hide)
            {
                // Animated models drive their renderers themselves, so they are switched off too.
                foreach (var am in GetComponentsInChildren<AnimatedModel>(false))
                    if (am.enabled) { am.enabled = false; _hiddenModels.Add(am); }
                foreach (var r in GetComponentsInChildren<Renderer>(false))
                    if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
                foreach (var col in GetComponentsInChildren<Collider>(false))
                    if (!col.isTrigger) { col.isTrigger = true; _ghostColliders.Add(col); }
            }
            else
            {
                foreach (var am in _hiddenModels)
                    if (am != null) am.enabled = true;
                foreach (var r in _hiddenRenderers)
                    if (r != null) r.enabled = true;
                foreach (var col in _ghostColliders)
                    if (col != null) col.isTrigger = false;
                _hiddenModels.Clear();
                _hiddenRenderers.Clear();
                _ghostColliders.Clear();
            }
        }

        readonly List<Behaviour> _hiddenModels = new List<Behaviour>();
        readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        readonly List<Collider> _ghostColliders = new List<Collider>();

        protected virtual void Update()
        {
            // The dead are never hidden. A hidden enemy that dies, or any enemy once VillageClear
            // is cleared, is shown again.
            HideForVillage(VillageClear && _state != State.Dead);
            if (_state == State.Dead) return;
            if (_playerT == null) return;

            // Peaceful and Idle enemies are left as they are. RunAI still runs for all living
            // enemies after this.
            if (VillageClear)
            {
                // Every enemy holding an attack stands back to its patrol.
                if (_state == State.Aggro || _state == State.Attacking)
                {
                    _state = State.Patrol;
                    Debug.Log($"[FLOATING] {DisplayName} stands down for the village");
                }
            }
            RunAI();
        }

        protected AudioSource BuildVoiceSource()
        {
            var go = new GameObject("Voice");
            go.transform.SetParent(transform);
            // The voice sits 1.5 m above the enemy's origin.
            go.transform.localPosition = new Vector3(0, 1.5f, 0);
            var s = go.AddComponent<AudioSource>();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 2f;
            s.maxDistance = 30f;
            s.playOnAwake = false;
            s.loop = false;
            s.spatialize = true;
            s.spatializePostEffects = false;
            PathwayToMiririx.Audio.SpatialSource.Ensure(s);
            return s;
        }

        /// <summary>Horizontal distance to the player.</summary>
        protected float DistToPlayer()
        {
            // With no player, every range check against this distance fails.
            if (_playerT == null) return float.MaxValue;
            var d = _playerT.position - transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        // ------------------------------------------------------------------
        // Reflex-Assist ability support. While active, this enemy's movement runs
        // at a reduced speed. The multiplier is 1 normally.
        private float _reflexAssistMultiplier = 1f;

        /// <summary>
        /// Trigger a Reflex-Assist slowdown on this enemy for the given duration,
        /// then snap back to normal. Restarts the countdown if called again while
        /// already active.
        /// </summary>
        public void TriggerReflexAssist(float durationSeconds = 0.15f, float slowFactor = 0.55f)
        {
            // The earlier routine is stopped so its timer cannot reset the multiplier partway
            // through the new slowdown.
            if (_reflexAssistRoutine != null) StopCoroutine(_reflexAssistRoutine);
            _reflexAssistRoutine = StartCoroutine(ReflexAssistRoutine(durationSeconds, slowFactor));
        }

        private Coroutine _reflexAssistRoutine;

        private System.Collections.IEnumerator ReflexAssistRoutine(float durationSeconds, float slowFactor)
        {
            _reflexAssistMultiplier = slowFactor;
            // This counts real time, so the slowdown length ignores Time.timeScale.
            yield return new WaitForSecondsRealtime(durationSeconds);
            _reflexAssistMultiplier = 1f;
            _reflexAssistRoutine = null;
        }

        // ------------------------------------------------------------------
        // Terrain: the ground underfoot, sampled at most every quarter second,
        // shapes speed and stumbling together with the body size.
        protected virtual TerrainTactics.Body Body => TerrainTactics.Body.Small;

        SurfaceType _footing = SurfaceType.DeadLeaves;
        float _footingAt = -10f;

        protected SurfaceType Footing
        {
            get
            {
                // The starting stamp of -10 forces a fresh sample on the first read. After that
                // the ground is sampled at most every 0.25 s.
                if (Time.time - _footingAt > 0.25f)
                {
                    _footingAt = Time.time;
                    _footing = TerrainTactics.At(transform.position);
                }
                return _footing;
            }
        }

        float GroundSpeed => TerrainTactics.SpeedFactor(Body, Footing);

        /// <summary>
        /// Rolls for a stumble on the current footing. On a stumble, plays its sound
        /// and, with a pit nearby, moves the enemy over its edge. Returns true if it stumbled.
        /// </summary>
        protected bool RollStumble()
        {
            var ground = Footing;
            // A chance of 0 or less never stumbles, and 1 or more always does.
            if (Random.value >= TerrainTactics.StumbleChance(Body, ground)) return false;
            TerrainTactics.PlayStumble(transform.position, ground);
            Debug.Log($"[GROUND] {DisplayName} stumbles on {ground}");
            Vector3? pit = TerrainTactics.PitNear?.Invoke(transform.position);
            if (pit.HasValue)
            {
                Debug.Log("[GROUND] " + DisplayName + " lurches over the edge of a pit");
                // Only x and z move to the pit, and the height is kept.
                transform.position = new Vector3(pit.Value.x, transform.position.y, pit.Value.z);
            }
            return true;
        }

        protected void MoveToward(Vector3 target)
        {
            // Footing and body size shape this step.
            Vector3 dir = new Vector3(target.x - transform.position.x, 0, target.z - transform.position.z);
            float len = dir.magnitude;
            // Within 0.01 m the enemy stops rather than dividing by a near-zero length.
            if (len < 0.01f) return;
            // At 1.6 speed, ground factor 1, tempo 1 and a Reflex-Assist factor of 0.55, this is
            // 0.88 m per second.
            Vector3 v = (dir / len) * MoveSpeed * GroundSpeed * Tempo * _reflexAssistMultiplier * Time.deltaTime;
            // Steer receives the already-scaled step and may change both its length and its
            // direction.
            if (Steer != null) v = Steer(transform.position, v);
            transform.position += v;
            // Face the corrected course, not the raw goal.
            if (v.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(v, Vector3.up);
        }

        const float WEAVE_NONE = 2.5f;
        const float WEAVE_FULL = 4.5f;
        /// <summary>
        /// Each enemy gets its own phase so a group does not weave in step.
        /// </summary>
        float _weavePhase;

        /// <summary>
        /// Like <see cref="MoveToward"/>, but weaving side to side on the way in.
        /// No weaving within WEAVE_NONE of the target, full weaving from WEAVE_FULL out.
        /// </summary>
        protected void MoveTowardWithEvasion(Vector3 target, float weaveStrength = 0.45f, float weaveFrequency = 2f)
        {
            Vector3 dir = new Vector3(target.x - transform.position.x, 0, target.z - transform.position.z);
            float len = dir.magnitude;
            if (len < 0.01f) return;
            Vector3 fwd = dir / len;
            Vector3 side = new Vector3(-fwd.z, 0, fwd.x);
            float weave = Mathf.Sin((Time.time + _weavePhase) * weaveFrequency) * weaveStrength;
            // Weaving fades in linearly from 2.5 m to 4.5 m. At 3.5 m it is at half strength.
            weave *= Mathf.Clamp01((len - WEAVE_NONE) / (WEAVE_FULL - WEAVE_NONE));
            // The sum is normalized, so weaving turns the step without making it faster.
            Vector3 v = (fwd + side * weave).normalized * MoveSpeed * GroundSpeed * Tempo * _reflexAssistMultiplier * Time.deltaTime;
            if (Steer != null) v = Steer(transform.position, v);
            transform.position += v;
            if (v.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(v, Vector3.up);
        }

        /// <summary>
        /// Walks toward a patrol target, picking a fresh one every few seconds within
        /// <paramref name="pickRadius"/> — around the guard post when there is one.
        /// </summary>
        protected void WanderTick(float pickRadius)
        {
            if (Time.time >= _patrolPickTime)
            {
                // Without a guard post the centre moves with the enemy, so wandering drifts
                // freely.
                var centre = HasGuardPost ? GuardPost : transform.position;
                var offset = Random.insideUnitCircle
                    * (HasGuardPost ? Mathf.Min(pickRadius, GUARD_WANDER_RADIUS) : pickRadius);
                _patrolTarget = new Vector3(centre.x + offset.x, transform.position.y, centre.z + offset.y);
                // A target inside a keep-out area becomes the current spot, so the enemy stands
                // still until the next pick.
                if (ForestKeepOut.Contains(_patrolTarget, 0f)) _patrolTarget = transform.position;
                // A new target is chosen every 3 to 6 seconds, whether or not the old one was
                // reached.
                _patrolPickTime = Time.time + Random.Range(3f, 6f);
            }
            MoveToward(_patrolTarget);
        }

        /// <summary>Maps a desired step to the actual one. Null = identity.</summary>
        public static System.Func<Vector3, Vector3, Vector3> Steer;

        public const float HUMAN_CENTRE = 1.25f;

        // ------------------------------------------------------------------
        // Exchanges: a hit either way keeps the fight remembered for FIGHT_MEMORY seconds.
        const float FIGHT_MEMORY = 15f;
        float _lastExchangeAt = -100f;

        protected void ApplyPlayerDamage()
        {
            MarkExchange();
            PlayerStats.OnPlayerHit(this, false, false);
        }

        protected void MarkExchange()
        {
            _lastExchangeAt = Time.time;
        }

        /// <summary>
        /// The starting stamp of -100 means no fight is remembered until the first exchange. After
        /// that it lasts 15 s.
        /// </summary>
        protected bool FightOn => Time.time - _lastExchangeAt < FIGHT_MEMORY;
    }
}
