using System.Collections;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// One member of a bribable cronie gang.
    ///
    /// While the gang is undeclared, the LEADER loiters at camp until you come within speaking
    /// distance, then demands gold (Demanding); followers stay near him. On a PAY the members depart,
    /// thanking you (Fleeing). When the gang turns hostile every member attacks. Striking any member
    /// turns the gang hostile.
    /// </summary>
    public sealed class BribableMinion : ForestEnemyBase
    {
        public enum Race { Dwarf, Elf }

        public Race Kind;
        public CroniesGang Gang; // set by CroniesGang.Spawn
        public bool IsLeader;

        private enum Substate { Approaching, Demanding, Fleeing, Hostile }
        private Substate _sub;
        public const float CHALLENGE_RANGE = 2f;
        private const float LOITER_SPEED = 0.6f;
        private const float LOITER_RADIUS = 2.5f;
        private const float DEPART_SPEED = 1.2f;
        private const float DEMAND_TIMEOUT_FALLBACK = 12f;
        private float _demandStartTime;
        private AudioClip _demandClip;
        private AudioClip _thankClip;
        private AudioClip _hostileClip;
        private AudioClip _breathClip;   // hostile members breathe while they close in
        private AudioClip _windupClip;   // the snarl that opens the strike telegraph
        private const float HOSTILE_SPEED_LEADER = 1.25f;
        private const float HOSTILE_SPEED_FOLLOWER = 1.05f;
        private const float WINDUP_SECONDS = 0.7f;
        private const float FOLLOWER_ATTACK_COOLDOWN = 3.2f;
        private const float FOLLOWER_JOIN_DELAY = 2f;
        public const float HOSTILE_LEASH_RANGE = 22f;  // they give up the chase past this
        private float _nextBreathTime;
        private bool _windupInProgress;
        private const float FOOTSTEP_STRIDE_M = 0.9f;
        private const float CRY_MIN_INTERVAL = 3f;
        private const float CRY_MAX_INTERVAL = 5.5f;
        // Authored race footsteps, positionally spatialised and paced by distance walked rather than on a clock
        private AudioSource _footSrc;
        private Vector3 _lastFootstepPos;
        private float _nextCryTime;
        private static AudioClip[] _dwarfFootstepPool;
        private static AudioClip[] _elfFootstepPool;
        private static AudioClip[] _dwarfCryPool;
        private static AudioClip[] _elfCryPool;
        private static AudioClip[] _dwarfDeathPool;
        private static AudioClip[] _fatalStabPool;
        private static bool _clipsLoaded;
        private const string DwarfBody = "Characters/Body/Superhero_Male_FullBody.gltf"; // the dwarf's real body
        private bool _scattered;          // Fleeing via a scatter trigger, not only PAY
        private const float SCATTER_ESCAPE_RANGE = 60f; // once this far off, a scattered member is destroyed
        private const float LURE_SECONDS_MIN = 3f;
        private const float LURE_SECONDS_MAX = 6f;
        private float _stumbleUntil;
        private float _lureUntil = -1f;   // the lure round is tried once per chase
        private Vector3 _lureDir;
        private const float WOUND_FLINCH = 0.65f;  // a struck member holds its next blow
        private float _flinchUntil;                // the window in which further blows don't flinch again
        private const float CRY_AFTER_STAB = 0.25f; // the dying cry follows the fatal stab a beat behind

        protected override State InitialState() => State.Aggro;
        /// <summary>
        /// A Demanding gang counts as fighting too.
        /// </summary>
        protected override bool IsFighting => _sub == Substate.Hostile || _sub == Substate.Demanding;

        /// <summary>
        /// With a gang, the whole gang is the attack unit rather than this member.
        /// </summary>
        public override object AttackUnit => Gang != null ? Gang : (object)this;

        public override string DisplayName => Kind == Race.Dwarf ? "dwarf" : "elf";

        protected override void Start()
        {
            base.Start();
            // Leader tougher than followers.
            Tier = PlayerStats.EnemyTier.HumanoidCronie;
            // These run after base.Start so they are the values in force; health is refilled
            // because MaxHealth changed here. The leader has 3 health, followers 2.
            KillPointsOverride = IsLeader ? 1000 : 500;
            Wound = PlayerStats.WoundTier.Large;
            MaxHealth = IsLeader ? 3 : 2;
            _health = MaxHealth;
            DamageOnTouch = 10;
            MoveSpeed = LOITER_SPEED;
            SightRange = 20f;
            AttackRange = 1.6f;
            AttackCooldown = 1.6f;
            BuildVisual();
            // Clips are generated per member. Durations: demand 0.9 s, thank 0.4 s, hostile 0.6 s.
            _demandClip = MakeVoiceClip(Kind == Race.Dwarf ? 130f : 280f, 0.9f);
            _thankClip = MakeVoiceClip(Kind == Race.Dwarf ? 150f : 320f, 0.4f);
            _hostileClip = MakeVoiceClip(Kind == Race.Dwarf ? 90f : 210f, 0.6f);
            _breathClip = MakeBreathClip(Kind == Race.Dwarf ? 110f : 180f, 0.2f);
            _windupClip = MakeWindupClip(Kind == Race.Dwarf ? 220f : 340f, 0.12f);
            EnsureAuthoredClipsLoaded();
            _footSrc = BuildFootstepSource();
            _lastFootstepPos = transform.position;
            // The first approach cry comes 1 to 3 s after spawn.
            _nextCryTime = Time.time + Random.Range(1f, 3f); // arm the approach cry
        }

        /// <summary>The race footstep source: positional, audible up to the leash range.</summary>
        private AudioSource BuildFootstepSource()
        {
            var go = new GameObject("Footstep");
            go.transform.SetParent(transform);
            go.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 1.5f;
            // Steps fade out at the same 22 m where the chase gives up.
            src.maxDistance = HOSTILE_LEASH_RANGE;
            src.playOnAwake = false;
            src.loop = false;
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            return src;
        }

        /// <summary>The authored race footstep / approach-cry / death-cry pools.</summary>
        private static void EnsureAuthoredClipsLoaded()
        {
            // The pools are static and shared by every member, so they are loaded once; calling
            // this again does nothing.
            if (_clipsLoaded) return;
            _dwarfFootstepPool = LoadNumberedPool("Audio/Enemies/Cronies/Footstep_Dwarf_");
            _elfFootstepPool = LoadNumberedPool("Audio/Enemies/Cronies/Footstep_Elf_");
            _dwarfCryPool = LoadNumberedPool("Audio/Enemies/Cronies/Cry_Dwarf_");
            _elfCryPool = LoadNumberedPool("Audio/Enemies/Cronies/Cry_Elf_");
            _dwarfDeathPool = LoadNumberedPool("Audio/Enemies/Cronies/Death_Dwarf_");
            _fatalStabPool = LoadNumberedPool("Audio/Enemies/Cronies/Fatal_Stab_");
            _clipsLoaded = true;
        }

        /// <summary>Loads the consecutively-numbered variations (…_1, _2, …) until a number has no clip.</summary>
        private static AudioClip[] LoadNumberedPool(string prefix)
        {
            var clips = new System.Collections.Generic.List<AudioClip>();
            // Stops at the first missing number, at most 12 clips. A gap at _1 gives an empty
            // array, which every pool user checks before picking.
            for (int i = 1; i <= 12; i++)
            {
                var clip = Resources.Load<AudioClip>(prefix + i);
                if (clip == null) break;
                clips.Add(clip);
            }

            return clips.ToArray();
        }

        /// <summary>Preloads the gang's body, clothing/hair and creature models with the shared animation sets.</summary>
        public static void PreloadModels()
        {
            AnimatedModel.Preload(
                new[]
                {
                    DwarfBody, "Characters/Outfits/Male_Knight.gltf", "Characters/Outfits/Male_Peasant.gltf",
                    "Characters/Hair/Hair_Beard.gltf", "Characters/Hair/Hair_Buzzed.gltf",
                    "Creatures/Bestiary/Imp.glb"
                },
                CronyAnims, new[] { DwarfBody });
        }

        private static readonly string[] CronyAnims =
        {
            "Characters/Anims/UAL1_Standard.glb",
            "Characters/Anims/UAL2_Standard.glb",
        };

        /// <summary>
        /// Builds the primitive figure, then the animated model (a dressed dwarf body, or the Imp
        /// for elves) and the body collider.
        /// </summary>
        private void BuildVisual()
        {
            bool dwarf = Kind == Race.Dwarf;

            // 1) the sized primitive figure
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            body.transform.SetParent(transform);
            float h = dwarf ? 1.0f : 1.7f;
            body.transform.localPosition = new Vector3(0, h * 0.5f, 0);
            body.transform.localScale = dwarf ? new Vector3(0.9f, 1f, 0.9f) : new Vector3(0.55f, 1.7f, 0.55f);
            body.GetComponent<MeshRenderer>().material.color = dwarf ? new Color(0.55f, 0.38f, 0.22f) : new Color(0.6f, 0.75f, 0.55f);
            // Primitive colliders are removed so the capsule added below is the only body
            // collider.
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());

            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            head.transform.SetParent(transform);
            // Head centre: dwarf 1.0 + 0.3 = 1.3, elf 1.7 + 0.35 = 2.05; the leader's cap sits
            // 0.35 above that.
            float headY = h + (dwarf ? 0.3f : 0.35f);
            head.transform.localPosition = new Vector3(0, headY, 0);
            head.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
            head.GetComponent<MeshRenderer>().material.color = dwarf ? new Color(0.75f, 0.6f, 0.42f) : new Color(0.8f, 0.85f, 0.72f);
            UnityEngine.Object.Destroy(head.GetComponent<Collider>());
            if (IsLeader)
            {
                var cap = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cap.name = "LeaderCap";
                cap.transform.SetParent(transform);
                cap.transform.localPosition = new Vector3(0, headY + 0.35f, 0);
                cap.transform.localScale = new Vector3(0.55f, 0.2f, 0.55f);
                cap.GetComponent<MeshRenderer>().material.color = new Color(0.85f, 0.15f, 0.1f);
                UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
            }

            // 2) race form: a dwarf on the body model with an outfit; elves take the rigged Imp
            var am = dwarf
                ? AnimatedModel.Build(gameObject, DwarfBody,
                    IsLeader ? new[] { "Characters/Outfits/Male_Knight.gltf", "Characters/Hair/Hair_Beard.gltf" }
                             : new[] { "Characters/Outfits/Male_Peasant.gltf", "Characters/Hair/Hair_Beard.gltf", "Characters/Hair/Hair_Buzzed.gltf" },
                    true, CronyAnims, 180f)
                : AnimatedModel.Build(gameObject, "Creatures/Bestiary/Imp.glb", null, false, CronyAnims, 180f);
            if (am != null)
            {
                // the model is in: hide the primitive figure
                foreach (var mr in GetComponentsInChildren<MeshRenderer>(false)) mr.enabled = false;
                if (dwarf)
                {
                    am.SetScale(0.66f);
                    if (!IsLeader)
                        am.Tint("Male_Peasant", new Color(0.62f, 0.50f, 0.38f));
                    am.Tint("Hair", new Color(0.45f, 0.30f, 0.18f)); // brass-brown hair
                }
                else if (IsLeader)
                {
                    am.Tint("Imp", new Color(0.45f, 0.30f, 0.3f));
                    am.Glow("Imp_Body", new Color(1.0f, 0.30f, 0.05f), 0.15f);
                }
                var anim = CreatureAnimator.Attach(this, am);
                anim.Idle = "Idle_Loop";
                anim.Walk = "Walk_Loop";
                anim.Run = "Jog_Fwd_Loop";
                anim.Attack = "Sword_Attack";
                anim.Die = "Death01";
                anim.WalkSpeedRef = dwarf ? 1.0f : 1.4f;
                anim.RunAbove = 2.4f;
                anim.ImpactAt = 0.45f;
            }

            // 3) the body collider
            var cap_col = gameObject.AddComponent<CapsuleCollider>();
            // Capsule centred at half height so its base sits at the feet: a dwarf is 1.6 tall
            // with its centre at 0.8.
            cap_col.height = h + 0.6f;
            cap_col.radius = dwarf ? 0.5f : 0.35f;
            cap_col.center = new Vector3(0, (h + 0.6f) * 0.5f, 0);
        }

        protected override void RunAI()
        {
            float dist = DistToPlayer();
            TickFootsteps();
            // The approach cry plays only while Approaching, not under HoldAggro, and within sight
            // range.
            if (_sub == Substate.Approaching && !HoldAggro && dist < SightRange) TickApproachCry();
            switch (_sub)
            {
                case Substate.Approaching:
                    // Once the gang leaves Approaching, members still Approaching do nothing here
                    // until one of the Begin methods switches their substate.
                    if (Gang != null && Gang.CurrentState == CroniesGang.State.Approaching)
                    {
                        if (IsLeader)
                        {
                            // Only the leader challenges, and only within 2 m; followers only
                            // trail him.
                            if (dist < CHALLENGE_RANGE && !HoldAggro)
                            {
                                Gang.RequestChallenge();
                                _sub = Substate.Demanding;
                                _demandStartTime = Time.time;
                            }
                            else
                            {
                                LoiterAtCamp();
                            }
                        }
                        else
                        {
                            FollowLeader();
                        }
                    }

                    break;
                case Substate.Demanding:
                    var toPlayer = _playerT.position - transform.position;
                    toPlayer.y = 0;
                    // Skips turning when you stand on the member, since a zero direction gives no
                    // rotation.
                    if (toPlayer.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);
                    // a safety valve: the gang turns hostile if the demand runs out with no pay/refuse
                    float timeout = Gang != null ? Gang.DemandTimeoutSeconds : DEMAND_TIMEOUT_FALLBACK;
                    if (Time.time - _demandStartTime > timeout && Gang != null) Gang.GoHostile();
                    break;
                case Substate.Fleeing:
                    // Departing (PAY) or scattered: run off; scattered ones leave the world once far enough
                    if (_scattered && dist > SCATTER_ESCAPE_RANGE) { Destroy(gameObject); return; }
                    var away = transform.position - _playerT.position; away.y = 0;
                    // Falls back to world forward when you and the member coincide. The target
                    // sits 4 m ahead and is recomputed every tick, so the run never stops.
                    if (away.sqrMagnitude < 0.001f) away = Vector3.forward;
                    MoveToward(transform.position + away.normalized * 4f);
                    break;
                case Substate.Hostile:
                    // Nothing moves or attacks during a wind-up or a stumble. Beyond the leash
                    // range the member stands still and stops breathing.
                    if (!_windupInProgress && Time.time >= _stumbleUntil)
                    {
                        if (dist < AttackRange) TryAttack();
                        else if (dist <= HOSTILE_LEASH_RANGE) { MoveToward(LurePoint(dist)); TickPresenceBreath(); }
                    }

                    break;
            }
        }

        private void LoiterAtCamp()
        {
            if (Time.time >= _patrolPickTime)
            {
                // A new point within 2.5 m of the gang's camp every 3 to 6 s, kept at the member's
                // own height.
                var o = UnityEngine.Random.insideUnitCircle * LOITER_RADIUS;
                var c = Gang.transform.position;
                _patrolTarget = new Vector3(c.x + o.x, transform.position.y, c.z + o.y);
                _patrolPickTime = Time.time + UnityEngine.Random.Range(3f, 6f);
            }

            MoveToward(_patrolTarget);
        }

        private void FollowLeader()
        {
            if (Gang == null || Gang.Leader == null) return;
            Vector3 target = Gang.Leader.transform.position;
            // 2 m behind the leader's facing, with a 0.1 jitter re-rolled every tick.
            var offset = target - Gang.Leader.transform.forward * 2f; // flank just behind the leader
            MoveToward(offset + UnityEngine.Random.insideUnitSphere * 0.1f);
        }

        /// <summary>Called by CroniesGang: the leader speaks his demand.</summary>
        public void SpeakLeaderIntro()
        {
            if (_voice != null && _demandClip != null) _voice.PlayOneShot(_demandClip);
        }

        public void BeginDepart()
        {
            _sub = Substate.Fleeing;
            MoveSpeed = DEPART_SPEED;
            if (_voice != null && _thankClip != null) _voice.PlayOneShot(_thankClip);
        }

        public void BeginHostile()
        {
            _sub = Substate.Hostile;
            MoveSpeed = IsLeader ? HOSTILE_SPEED_LEADER : HOSTILE_SPEED_FOLLOWER;
            if (!IsLeader)
            {
                AttackCooldown = FOLLOWER_ATTACK_COOLDOWN;
                // Backdates the last attack so this follower's first swing waits
                // FOLLOWER_JOIN_DELAY: now + 2 − 3.2 puts it 1.2 s in the past, so the 3.2 s
                // cooldown ends 2 s from now (at Tempo 1). The leader keeps the 1.6 s cooldown and
                // no join delay.
                _lastAttackTime = Time.time + FOLLOWER_JOIN_DELAY - AttackCooldown;
            }
            _nextBreathTime = Time.time + Random.Range(0.3f, 0.7f); // first breath comes shortly
            if (_voice != null && _hostileClip != null) _voice.PlayOneShot(_hostileClip);
        }

        public void BeginFlee()
        {
            _sub = Substate.Fleeing;
            // Unlike a paid departure there is no thank-you, and the speed is the follower chase
            // speed of 1.05.
            _scattered = true; // flags trigger-scatter: run off AND leave the world once clear
            MoveSpeed = HOSTILE_SPEED_FOLLOWER;
        }

        /// <summary>
        /// Where a hostile member heads: straight at you while you stand on bad ground; otherwise,
        /// once per chase, it holds off to one side for a few seconds to lure you across bad ground.
        /// </summary>
        private Vector3 LurePoint(float d)
        {
            var you = _playerT.position;
            // Standing on bad ground ends any lure at once and the member heads straight for you.
            // Setting the timer to 0 also means no lure is started later, and the log fires only
            // on the first tick of pressing in.
            if (TerrainTactics.Bad(TerrainTactics.At(you)))
            {
                if (_lureUntil != 0f)
                    Debug.Log($"[GROUND] {DisplayName} presses in: you stand on {TerrainTactics.At(you)}");
                _lureUntil = 0f;
                return you;
            }
            // A negative timer means no lure has been tried yet. Once the lure time passes, the
            // timer stays in the past and the member heads straight for you from then on.
            if (_lureUntil < 0f)
            {
                // The hold lasts 3 to 6 s, shortened or lengthened by GamePace.WaitTempo.
                _lureUntil = Time.time + UnityEngine.Random.Range(LURE_SECONDS_MIN, LURE_SECONDS_MAX) / GamePace.WaitTempo;
                var away = transform.position - you; away.y = 0;
                _lureDir = TerrainTactics.PreferDir(you, away, AttackRange + 1.2f, true);
                Debug.Log($"[GROUND] {DisplayName} works round to lure you across bad ground");
            }
            // Holds 1.6 + 1.2 = 2.8 m out from you, just past the 1.6 m attack range, so a luring
            // member does not strike.
            return Time.time < _lureUntil ? you + _lureDir * (AttackRange + 1.2f) : you;
        }

        private void TryAttack()
        {
            if (!CooledDown || _windupInProgress) return;
            // The reserve, the announcement and the wait all use the same Tell duration, so the
            // telegraph matches the real delay.
            if (!TryReserveStrike(Tell(WINDUP_SECONDS))) return;
            // The cooldown counts from the start of the wind-up, not from the blow.
            _lastAttackTime = Time.time;
            StartCoroutine(WindupThenStrike());
        }

        /// <summary>
        /// The wind-up: aim locks, the blow is telegraphed (snarl + callout), then it lands only if the
        /// player is still in range and on the aimed line.
        /// </summary>
        private IEnumerator WindupThenStrike()
        {
            _windupInProgress = true;
            // The aim is taken before the telegraph; the blow lands only if you are still within
            // attack range and within 1.25 of that line after the wait.
            var aim = AimLine();
            AnnounceTelegraph(TelegraphKind.Strike, Tell(WINDUP_SECONDS));
            if (_voice != null && _windupClip != null) _voice.PlayOneShot(_windupClip);
            yield return new WaitForSeconds(Tell(WINDUP_SECONDS));
            _windupInProgress = false;
            // The coroutine keeps running after the member dies, so the blow is dropped here. The
            // wind-up flag is cleared first so it never stays set.
            if (_state == State.Dead) yield break;
            if (DistToPlayer() < AttackRange && OnCentreLine(aim, HUMAN_CENTRE))
            {
                // A stumbled strike does no damage and freezes movement and attacks for 1.1 s
                // through the Hostile check in RunAI.
                if (RollStumble()) // the strike stumbles — body + blade paused
                {
                    _stumbleUntil = Time.time + 1.1f;
                    yield break;
                }
                if (_voice != null && _hostileClip != null) _voice.PlayOneShot(_hostileClip);
                SwordClash.PlayFrom(transform.position); // the blade lands
                ApplyPlayerDamage();
            }
        }

        private void TickPresenceBreath()
        {
            if (Time.time < _nextBreathTime) return;
            if (_voice != null && _breathClip != null) _voice.PlayOneShot(_breathClip, 0.45f); // quieter than the strike cry
            _nextBreathTime = Time.time + UnityEngine.Random.Range(0.75f, 1.15f);
        }

        /// <summary>One race footstep for every stride walked.</summary>
        private void TickFootsteps()
        {
            if (_footSrc == null) return;
            Vector3 d = transform.position - _lastFootstepPos;
            d.y = 0;
            // Compares horizontal squared distance against 0.81 (0.9 m squared). The reference
            // point moves only when a stride is reached, and it still moves when the pool is
            // empty.
            if (d.sqrMagnitude < FOOTSTEP_STRIDE_M * FOOTSTEP_STRIDE_M) return;
            _lastFootstepPos = transform.position;
            var pool = Kind == Race.Dwarf ? _dwarfFootstepPool : _elfFootstepPool;
            if (pool == null || pool.Length == 0) return;
            _footSrc.PlayOneShot(pool[UnityEngine.Random.Range(0, pool.Length)], 0.85f);
        }

        /// <summary>The authored approach cry at proximity — the signal that a member is heading toward you.</summary>
        private void TickApproachCry()
        {
            if (Time.time < _nextCryTime) return;
            _nextCryTime = Time.time + Random.Range(CRY_MIN_INTERVAL, CRY_MAX_INTERVAL);
            var pool = Kind == Race.Dwarf ? _dwarfCryPool : _elfCryPool;
            if (pool == null || pool.Length == 0) return;
            if (_voice != null) _voice.PlayOneShot(pool[UnityEngine.Random.Range(0, pool.Length)], 0.7f);
        }

        /// <summary>
        /// A struck member flinches: a blow that costs health pushes its next strike back to at least
        /// the end of the flinch window. A blow inside a running window ends that window instead.
        /// </summary>
        public override bool ApplyDamage(int amount)
        {
            int before = _health;
            bool dead = ApplyDamageInner(amount);
            // Flinch only on a blow that lowered health and did not kill; health is read before
            // and after because the inner call may also turn the gang hostile.
            if (!dead && _health < before)
            {
                // A blow inside a running window closes it and does not flinch again, so a quick
                // run of blows flinches only every other one and cannot hold the member off
                // indefinitely.
                if (UnityEngine.Time.time < _flinchUntil)
                {
                    _flinchUntil = UnityEngine.Time.time;
                    return dead;
                }
                _flinchUntil = UnityEngine.Time.time + WOUND_FLINCH;
                // Pushes the next strike back only if the cooldown, scaled by Tempo, would end
                // before the flinch does. Example: cooldown 1.6, Tempo 1, last attack at 9.0,
                // struck at 10.5: the flinch runs to 11.15, 9.0 + 1.6 = 10.6 is earlier, so the
                // last attack becomes 11.15 − 1.6 = 9.55.
                if (_lastAttackTime + AttackCooldown / ForestEnemyBase.Tempo < _flinchUntil)
                    _lastAttackTime = _flinchUntil - AttackCooldown / ForestEnemyBase.Tempo;
            }

            return dead;
        }

        private bool ApplyDamageInner(int amount)
        {
            // Striking any member provokes ALL
            if (Gang != null && Gang.CurrentState != CroniesGang.State.Hostile && Gang.CurrentState != CroniesGang.State.Broken)
                Gang.GoHostile();
            return base.ApplyDamage(amount);
        }

        protected override void OnDeath()
        {
            PlayBodyFall("Audio/Enemies/Cronies/Dwarf_Elf_Fall_", 0f);
            PlayDeathSounds();
            base.OnDeath();
            if (Gang != null) Gang.OnMemberKilled(this);
        }

        /// <summary>The authored death sounds: a fatal stab unless the body falls to a negative side, and
        /// for a dwarf follower his death cry, a beat after the stab when there is one.</summary>
        private void PlayDeathSounds()
        {
            EnsureAuthoredClipsLoaded();
            // The fatal stab plays unless the body falls to a negative side, and only when stab
            // clips exist.
            bool stabbed = FallSide >= 0 && _fatalStabPool != null && _fatalStabPool.Length > 0;
            if (stabbed)
                PlayDeathClip(_fatalStabPool[Random.Range(0, _fatalStabPool.Length)], 0f, "FatalStab");
            // Only dwarf followers have a death cry; it comes 0.25 s after a stab, or at once
            // without one.
            if (Kind != Race.Dwarf || IsLeader || _dwarfDeathPool == null || _dwarfDeathPool.Length == 0) return;
            // a beat behind the cut — not on top of it
            PlayDeathClip(_dwarfDeathPool[Random.Range(0, _dwarfDeathPool.Length)],
                          stabbed ? CRY_AFTER_STAB : 0f, "DwarfDeathCry");
        }

        /// <summary>One positional one-shot, chest high, on the SFX bus; destroyed once it has played.</summary>
        private void PlayDeathClip(AudioClip clip, float delay, string name)
        {
            // The source is not parented to the member, so it outlives the body. The clip must be
            // non-null because its length sets the destroy time: delay + length + 0.5 s.
            var go = new GameObject(name);
            go.transform.position = transform.position + Vector3.up * 1.2f;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 4f;
            src.maxDistance = 40f;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.pitch = Random.Range(0.97f, 1.03f);
            PathwayToMiririx.Audio.BoundAudioSource sink = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            sink.Bus = "SFX";
            sink.SetBaseline(1f);
            SpatialSource.Ensure(src);
            src.PlayDelayed(delay);
            Destroy(go, delay + clip.length + 0.5f);
        }

        public static bool TryPayActive() => CroniesGang.TryPayActive();
        public static void DeclareFightFromGesture() => CroniesGang.DeclareFightFromGesture();

        // ---------------------------------------------------------------- voice

        /// <summary>Low-pitched voice tone — dwarves gruff, elves bright.</summary>
        private static AudioClip MakeVoiceClip(float baseFreq, float duration)
        {
            const int sr = 44100;
            int n = Mathf.CeilToInt(duration * sr);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / sr;
                // The envelope rises at 25/s and decays at 3/s. Pitch wobbles ±15% at 3.5 Hz, and
                // each cycle ramps from −0.5 to 0.5. Example: 0.9 s gives 39690 samples.
                float env = Mathf.Exp(-3f * t) * (1f - Mathf.Exp(-25f * t));
                float freq = baseFreq * (1f + 0.15f * Mathf.Sin(3.5f * Mathf.PI * 2f * t));
                float saw = (2f * (freq * t % 1f) - 1f) * 0.5f;
                float noise = UnityEngine.Random.Range(-1f, 1f) * 0.15f;
                data[i] = (saw + noise) * env * 0.55f;
            }

            var clip = AudioClip.Create($"MinionVoice_{baseFreq}", n, 1, sr, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>A filtered breath-like exhale: low-passed white noise shaped by a soft arc, with a small tonal body per race.</summary>
        private static AudioClip MakeBreathClip(float baseFreq, float duration)
        {
            const int sr = 44100;
            int n = Mathf.CeilToInt(duration * sr);
            var data = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / sr;
                // A half-sine envelope starts and ends at zero so the breath has no click. The
                // one-pole low-pass at 0.08 softens the noise.
                float env = Mathf.Sin(Mathf.PI * (t / duration));
                float noise = UnityEngine.Random.Range(-1f, 1f);
                lp += 0.08f * (noise - lp);
                float tone = Mathf.Sin(2f * Mathf.PI * baseFreq * t) * 0.15f;
                data[i] = (lp * 0.9f + tone) * env * 0.35f;
            }

            var clip = AudioClip.Create($"MinionBreath_{baseFreq}", n, 1, sr, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>The wind-up cue: a squared-tone rattle with a short noise puff.</summary>
        private static AudioClip MakeWindupClip(float baseFreq, float duration)
        {
            const int sr = 44100;
            int n = Mathf.CeilToInt(duration * sr);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / sr;
                float env = Mathf.Exp(-14f * t) * (1f - Mathf.Exp(-120f * t));
                // The sign of the sine gives a square tone; the 120/s attack and 14/s decay make a
                // sharp 0.12 s rattle that is mostly noise.
                float tone = Mathf.Sign(Mathf.Sin(2f * Mathf.PI * baseFreq * t));
                float noise = UnityEngine.Random.Range(-1f, 1f);
                data[i] = (tone * 0.35f + noise * 0.65f) * env * 0.75f;
            }

            var clip = AudioClip.Create($"MinionWindup_{baseFreq}", n, 1, sr, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
