/*
 * Runs a large forest enemy in two modes. Awake, RunAI patrols or chases through the base predator
 * logic, roars on a timer and starts a breath of fire at mid range. Asleep, SleepTick counts down
 * to Wake and starts lash and snort coroutines against a nearby player. A set of public Dance
 * methods is driven from outside while InDance keeps RunAI idle; DanceBusy stops these moves from
 * overlapping, and five DanceYawn calls lead through FallAsleep into LullToSleep. ApplyDamage
 * refuses all harm while GuardiansAlive reports true, and several sounds fall back to clips
 * synthesised in code when no resource is found.
 */
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The forest's largest predator. Awake it chases, roars and breathes fire.
    /// Asleep it lashes at anyone within reach and snorts fire at anyone a little
    /// further off. While its guardians live no blow can harm it.
    /// </summary>
    public sealed class Dragon : Predator
    {
        /// <summary>True while any guardian lives; until then blows glance off the dragon.</summary>
        public static System.Func<bool> GuardiansAlive;

        // Sleep time, in seconds.
        public const float SLEEP_MIN = 240f;
        /// <summary>
        /// LullToSleep picks a wake time uniformly between these bounds, so a sleep lasts four to
        /// five minutes unless the command-line override replaces it.
        /// </summary>
        public const float SLEEP_MAX = 300f;

        // Reach of the sleeping dragon's lash.
        private const float SLEEP_REACH = 3.4f;
        /// <summary>
        /// Time.time at which SleepTick calls Wake; only LullToSleep sets it.
        /// </summary>
        private float _wakeAt;
        /// <summary>
        /// Earliest times for the next sleeping lash and snort; Lash and Snort push them on after
        /// each wind-up.
        /// </summary>
        private float _nextLashAt;
        private float _nextSnortAt;
        /// <summary>
        /// Throttles the glance message in ApplyDamage to at most one every five seconds.
        /// </summary>
        private float _nextGlanceLine;
        /// <summary>
        /// True while a Lash or Snort wind-up runs, so SleepTick starts no second sleep attack.
        /// LullToSleep and Wake clear it because their StopAllCoroutines can end a coroutine before
        /// it clears the flag itself.
        /// </summary>
        private bool _sleepAttack;
        /// <summary>
        /// Set by every LullToSleep, awarded or not, so OnDragonLulled receives firstTime true at
        /// most once, and an unawarded lull also spends that first time.
        /// </summary>
        private bool _everLulled;
        private AudioClip _lashClip;
        private AudioClip _snortClip;
        private AudioClip _roarClip;

        /// <summary>
        /// Becomes MaxHealth and starting health in Start.
        /// </summary>
        public const int HEALTH = 10;
        public const int COUNT_IN_CAVE = 2;
        private const float BASE_SPEED = 1.2f;
        /// <summary>
        /// Wind-up before the fire; MakeInhale also uses it as its clip length, so the generated
        /// inhale lasts exactly the wind-up.
        /// </summary>
        private const float BREATH_TELL = 1.1f;
        /// <summary>
        /// RunAI starts a breath only with the player between BREATH_MIN and BREATH_RANGE, 4 to 9
        /// metres; closer in, PredatorAggroTick handles the fight.
        /// </summary>
        private const float BREATH_MIN = 4f;
        private const float BREATH_RANGE = 9f;
        /// <summary>
        /// Half the width of the lane Breath tests for a hit, measured sideways from the aim line.
        /// </summary>
        private const float BREATH_HALF_WIDTH = 0.9f;
        private const float BREATH_COOLDOWN = 8f;

        /// <summary>
        /// Wind-up of the sleeping lash; Start also uses it as the base StrikeWindup.
        /// </summary>
        private const float LASH_TELL = 0.9f;
        private const float LASH_GAP_MIN = 3.5f;
        private const float LASH_GAP_MAX = 6.5f;
        private const float SNORT_TELL = 1f;
        private const float SNORT_RANGE = 4.5f;
        private const float SNORT_HALF_WIDTH = 1.2f;
        private const float SNORT_GAP_MIN = 12f;
        private const float SNORT_GAP_MAX = 20f;

        // Where the head sits on the body; breath is cast from here.
        private static readonly Vector3 HEAD_AT = new Vector3(0f, 2f, 2.8f);

        /// <summary>
        /// Next time the awake dragon may breathe; Start and Wake set it 3 to 6 seconds ahead,
        /// Breath sets the cooldown after each wind-up.
        /// </summary>
        private float _nextBreathAt;
        /// <summary>
        /// True during a breath wind-up; it blocks RunAI's aggro handling and the roar timer, and
        /// counts toward DanceBusy.
        /// </summary>
        private bool _breathing;
        private AudioClip _inhaleClip;
        private AudioClip _fireClip;
        private AudioClip _snoreClip;

        /// <summary>
        /// Scale, yaw turn and glowing bone name applied to the loaded model in BuildVisual.
        /// </summary>
        private const float VISUAL_SCALE = 4.5f;
        private const float YAW_OFFSET = 180f;
        private const string JAW_BONE = "head";

        /// <summary>
        /// Sizes _yawnClips; DanceYawn starts the fall on reaching this count.
        /// </summary>
        private const int YAWNS = 5;
        /// <summary>
        /// Seconds after the last yawn begins at which FallAsleep tips the dragon over, and the
        /// fallback wait when that yawn clip is missing.
        /// </summary>
        private const float LAST_YAWN_FALLS_AT = 5f;
        private int _yawnsDone;
        /// <summary>
        /// True from the moment FallAsleep tips the dragon over until it is put to sleep.
        /// </summary>
        private bool _fallingOver;

        private const float EYE_SPREAD = 1.2f;

        /// <summary>
        /// While true and the dragon is awake, RunAI does nothing, leaving movement and attacks to
        /// the Dance methods.
        /// </summary>
        public bool InDance;
        private bool _lurching;
        private bool _smiting;
        private const float DANCE_TELL = 0.9f;
        private const float BODY_REACH = 3f;
        private const float CLAW_REACH = 2.2f;
        private const float DANCE_STEP_EVERY = 0.2f;

        /// <summary>
        /// Read by RunAI, ApplyDamage, Lash, Snort and the animator delegate; only LullToSleep,
        /// Wake and a lethal sleeping blow change it.
        /// </summary>
        public bool Asleep { get; private set; }

        public override string DisplayName => "dragon";
        protected override float GuardRange => 12f;

        /// <summary>
        /// Calls base.Start first and then overwrites the stats it may have set, builds the visual,
        /// and loads each clip, using a generated one where a resource is missing.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.Dragon;
            Wound = PlayerStats.WoundTier.Large;
            MaxHealth = HEALTH;
            _health = MaxHealth;
            MoveSpeed = BASE_SPEED;
            SightRange = 14f;
            LoseSightRange = 24f;
            AttackRange = 2.4f;
            AttackCooldown = 2f;
            DeathZone = 1.3f;
            StrikeWindup = LASH_TELL;
            PounceMin = 3.5f;
            PounceMax = 6f;
            PounceTelegraph = 1f;
            PounceDistance = 3.5f;
            PounceSpeed = 9f;
            PounceStopShort = 1.2f;
            PounceCooldown = 7f;
            StalkSeconds = 3f;
            // Keeps the first breath at least 3 to 6 seconds after spawning.
            _nextBreathAt = Time.time + UnityEngine.Random.Range(3f, 6f);
            BuildVisual();
            // Resources.Load gives null for a missing clip, so ?? switches to the synthesised
            // sound. Yawn, fall, shut-eye and missed-eye clips have no fallback and stay null, and
            // the code that plays them checks for that.
            _roarClip = Load("Dragon_Roar") ?? MakeRoar(0.9f);
            StrikeTelegraphClip = _roarClip;
            _lashClip = Load("Dragon_Sleep_Lash") ?? MakeLash();
            _snortClip = Load("Dragon_Sleep_Snort") ?? MakeInhale();
            PounceTelegraphClip = Load("Dragon_Spring") ?? MakeRoar(1f, true);
            PresenceClip = Load("Dragon_Breathing") ?? MakeBreathing();
            _inhaleClip = Load("Dragon_Inhale") ?? MakeInhale();
            _fireClip = Load("Dragon_Fire") ?? MakeFire();
            _snoreClip = Load("Dragon_Snore") ?? MakeBreathing(snore: true);
            // Resource names count from 1, so Dragon_Yawn_1 lands in index 0 and Dragon_Yawn_5 in
            // index 4.
            for (int i = 0; i < YAWNS; i++) _yawnClips[i] = Load($"Dragon_Yawn_{i + 1}");
            LoadDanceSounds();
            NoticedLine = "A dragon has seen you.";
        }
        /// <summary>
        /// All dragon clips live under one Resources folder; only the name differs.
        /// </summary>
        private static AudioClip Load(string name) =>
            Resources.Load<AudioClip>("Audio/Enemies/Dragon/" + name);

        /// <summary>
        /// Plays the fall sound from its own object at the dragon's spot near ground level. It is
        /// destroyed after the clip length divided by pitch plus half a second, since a lower pitch
        /// plays longer: a 4 s clip at SnoreTone 0.8 lasts 5 s, so the object lives 5.5 s.
        /// </summary>
        private void PlayFall()
        {
            var clip = Load("Dragon_Fall");
            // No generated fallback; with no clip the fall is silent.
            if (clip == null) return;
            var go = new GameObject("DragonFall");
            go.transform.position = new Vector3(transform.position.x, 0.3f, transform.position.z);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 4f;
            src.maxDistance = 45f;
            src.pitch = SnoreTone;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            SpatialSource.Ensure(src);
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length / src.pitch + 0.5f);
        }

        protected override void OnDeath()
        {
            // The fall sound starts before the base death handling runs.
            PlayFall();
            base.OnDeath();
        }

        private void BuildVisual()
        {
            // The body and head cubes lose their colliders so that the single capsule added at the
            // end is the dragon's only collider.
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            body.transform.SetParent(transform);
            body.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            body.transform.localScale = new Vector3(2.2f, 1.8f, 4.5f);
            body.GetComponent<MeshRenderer>().material.color = new Color(0.3f, 0.1f, 0.08f);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());

            var head = GameObject.CreatePrimitive(PrimitiveType.Cube);
            head.name = "Head";
            head.transform.SetParent(transform);
            head.transform.localPosition = HEAD_AT;
            head.transform.localScale = new Vector3(1f, 0.9f, 1.4f);
            head.GetComponent<MeshRenderer>().material.color = new Color(0.24f, 0.08f, 0.06f);
            UnityEngine.Object.Destroy(head.GetComponent<Collider>());

            // The model, when present, replaces the stand-in cubes.
            var model = AnimatedModel.BuildCreature(gameObject, "Creatures/Dragon.glb", YAW_OFFSET);
            // Without a model the cubes stay visible; with one, their renderers are hidden but the
            // objects remain.
            if (model != null)
            {
                body.GetComponent<MeshRenderer>().enabled = false;
                head.GetComponent<MeshRenderer>().enabled = false;
                model.SetScale(VISUAL_SCALE);
                model.Retexture("Creatures/dragon_black.png", new Color(0.7f, 0.66f, 0.66f), new Color(1f, 0.25f, 0.05f), 0.06f);
                model.BoneLight(JAW_BONE, new Color(1f, 0.35f, 0.08f), 2.2f, 5f, Vector3.zero);
                var anim = CreatureAnimator.Attach(this, model);
                // The animator calls back into Asleep, so it follows every later change to the
                // sleep state without being told.
                anim.IsAsleep = () => Asleep;
                anim.WalkSpeedRef = BASE_SPEED;
                anim.ImpactAt = 0.5f;
                Debug.Log("[DRAGON] model on: bones " + string.Join(",", model.BoneNames()));
            }

            // The capsule lies along z, 5 m long with 1.1 m radius, centred a little forward to
            // cover body and head.
            var col = gameObject.AddComponent<CapsuleCollider>();
            col.direction = 2;   // along z
            col.height = 5f;
            col.radius = 1.1f;
            col.center = new Vector3(0f, 1.1f, 0.3f);
        }

        /// <summary>
        /// Sleep is checked first, so a sleeping dragon still runs SleepTick while InDance is set.
        /// Any state other than Patrol or Aggro falls through and does nothing.
        /// </summary>
        protected override void RunAI()
        {
            if (Asleep) { SleepTick(); return; }
            if (InDance) return;
            // Restores the base speed on every awake tick before the state logic runs.
            MoveSpeed = BASE_SPEED;
            float dist = DistToPlayer();
            switch (_state)
            {
                case State.Patrol:
                    PatrolTick(dist, 5f);
                    return;
                case State.Aggro:
                    // Losing the player beyond 24 m drops back to Patrol at once, without roaring
                    // or attacking that tick.
                    if (dist > LoseSightRange) { _state = State.Patrol; return; }
                    RoarAtIntervals();
                    // While a breath winds up, nothing else runs, including the base aggro tick.
                    if (_breathing) return;
                    // All five conditions must hold. With the player 6 m away, no attack running
                    // and the cooldown passed, a breath starts only if TryReserveStrike also
                    // succeeds with the wind-up length; at 3 m the range test fails and control
                    // goes to PredatorAggroTick.
                    if (!AttackInProgress && dist >= BREATH_MIN && dist <= BREATH_RANGE && Time.time >= _nextBreathAt
                        && TryReserveStrike(Tell(BREATH_TELL)))
                    {
                        StartCoroutine(Breath());
                        return;
                    }
                    PredatorAggroTick(dist);
                    return;
            }
        }

        public bool FallingOver => _fallingOver;

        /// <summary>
        /// Yawn clips indexed by yawn count, and five shut-eye clips indexed by spell minus one.
        /// </summary>
        private readonly AudioClip[] _yawnClips = new AudioClip[YAWNS];
        private readonly AudioClip[] _shutEyeClips = new AudioClip[5];
        private AudioClip _missedEyeClip;
        private AudioSource _leftEye, _rightEye;
        /// <summary>Plays an eye sound beside the dragon's head, shifted to the player's
        /// left or right by <paramref name="side"/>. A positive <paramref name="spell"/>
        /// picks a shut-eye clip, otherwise the missed-eye clip plays.</summary>
        public void EyeSound(int side, int spell)
        {
            // A negative side uses the left source; zero or positive uses the right. Spell 1 to 5
            // pick _shutEyeClips[0] to [4]; zero or less plays the missed-eye clip.
            var ear = side < 0 ? _leftEye : _rightEye;
            var clip = spell > 0 ? _shutEyeClips[spell - 1] : _missedEyeClip;
            // Plays nothing when either source, the clip or the player transform is missing.
            if (ear == null || clip == null || _playerT == null) return;
            // Moves the source to the head's world point, then sideways along the player's right:
            // side -1 puts it 1.2 m to the player's left, side 1 the same to the right.
            ear.transform.position = transform.position + transform.rotation * HEAD_AT + _playerT.right * (side * EYE_SPREAD);
            ear.PlayOneShot(clip);
        }

        // One yawn per call; the fifth starts the fall into sleep.
        public int DanceYawn()
        {
            // Returns the yawn count. After five yawns further calls change nothing, and without a
            // voice source the count does not advance. The fifth call starts FallAsleep with that
            // yawn's length, or five seconds if its clip is missing.
            if (_yawnsDone >= YAWNS || _voice == null) return _yawnsDone;
            var clip = _yawnClips[_yawnsDone];
            _yawnsDone++;
            if (clip != null) _voice.PlayOneShot(clip);
            if (_yawnsDone == YAWNS) StartCoroutine(FallAsleep(clip != null ? clip.length : LAST_YAWN_FALLS_AT));
            return _yawnsDone;
        }

        public bool AllSpellsLanded => _yawnsDone >= YAWNS;

        private AudioSource BuildEyeSource()
        {
            // Same voice source setup with a wider audible range, 6 to 40 m.
            var s = BuildVoiceSource();
            s.minDistance = 6f; s.maxDistance = 40f;
            return s;
        }

        // Falls over five seconds into the last yawn and sleeps once that yawn has ended.
        private IEnumerator FallAsleep(float length)
        {
            // With a 7 s last yawn the dragon falls at 5 s and sleeps at 7 s; with a yawn shorter
            // than five seconds, Max clamps the second wait to zero and sleep follows the fall at
            // once. Death during the first wait ends the sequence; LullToSleep itself ignores a
            // dead dragon.
            yield return new WaitForSeconds(LAST_YAWN_FALLS_AT);
            if (_state == State.Dead) yield break;
            _fallingOver = true;
            GetComponent<CreatureAnimator>()?.FallOver();
            Debug.Log("[DRAGON] falls");
            yield return new WaitForSeconds(Mathf.Max(0f, length - LAST_YAWN_FALLS_AT));
            _fallingOver = false;
            // Resetting the count lets the yawn sequence run again after the dragon wakes.
            _yawnsDone = 0;
            // Called last because LullToSleep's StopAllCoroutines also ends this coroutine.
            LullToSleep(award: true);
        }

        /// <summary>True while a lurch, a blow or a breath is under way.</summary>
        public bool DanceBusy => _lurching || _smiting || _breathing;

        /// <summary>
        /// Filled by LoadDanceSounds; either list may be empty, and DanceStep and DanceGore check
        /// the count before picking a clip.
        /// </summary>
        private readonly List<AudioClip> _stepClips = new(), _goreClips = new();
        private AudioSource _stepSrc;
        private AudioClip _deathCry;

        private void LoadDanceSounds()
        {
            // Called from Start, so the step and eye sources exist before any Dance method runs.
            _stepSrc = BuildVoiceSource();
            _stepSrc.pitch = 0.6f;
            // Up to four footstep and four gore clips; missing ones are skipped rather than stored
            // as null.
            for (int i = 1; i <= 4; i++)
            {
                var s = Resources.Load<AudioClip>($"Audio/Enemies/Monster/Monster_Footstep_{i}");
                if (s != null) _stepClips.Add(s);
                var g = Resources.Load<AudioClip>($"Audio/SFX/Combat/Gore_Large_{i}");
                if (g != null) _goreClips.Add(g);
            }
            _deathCry = Resources.Load<AudioClip>("Audio/SFX/Combat/Esmler_Demise_Mono");
            for (int i = 0; i < _shutEyeClips.Length; i++) _shutEyeClips[i] = Load($"Dragon_Shuteye_{i + 1}");
            _missedEyeClip = Load("Dragon_MissedEye");
            _leftEye = BuildEyeSource(); _rightEye = BuildEyeSource();
        }

        /// <summary>
        /// Pitch of the snore loop in LullToSleep and of the fall sound in PlayFall.
        /// </summary>
        public float SnoreTone = 1f;

        /// <summary>Slow step; a footstep every 0.2s. <paramref name="seconds"/> is the lurch's length.</summary>
        public void DanceLurch(Vector3 target, Vector3 facing, float seconds)
        {
            // A lurch asked for while busy or dead is dropped, not queued.
            if (DanceBusy || _state == State.Dead) return;
            StartCoroutine(Lurch(target, facing, seconds));
        }
        /// <summary>
        /// Moves along a straight line from the start to the target over the given seconds, adding
        /// a push along facing that peaks at 0.8 m at the midpoint, and rocks yaw by up to 14
        /// degrees and roll by up to 9. Lean picks one of two sides at random for the whole lurch.
        /// </summary>
        private IEnumerator Lurch(Vector3 target, Vector3 facing, float seconds)
        {
            _lurching = true;
            var from = transform.position;
            float lean = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            float nextStep = 0f;
            for (float t = 0f; t < seconds && _state != State.Dead; t += Time.deltaTime)
            {
                // u runs from 0 toward 1 across the lurch, driving both the line and the sine
                // sway.
                float u = t / seconds;
                float sway = Mathf.Sin(u * Mathf.PI) * 0.8f * lean;
                transform.position = Vector3.Lerp(from, target, u) + facing * sway;
                transform.rotation = Quaternion.LookRotation(facing, Vector3.up)
                    * Quaternion.Euler(0f, 14f * lean * Mathf.Sin(u * Mathf.PI * 2f), 9f * lean * Mathf.Sin(u * Mathf.PI));
                // A step sounds on the first frame and then every 0.2 s, so a one-second lurch
                // gives five or six steps; one step per frame at most, so long frames give fewer.
                if (t >= nextStep) { DanceStep(); nextStep += DANCE_STEP_EVERY; }
                yield return null;
            }
            // Clears the rocking so the dragon ends facing straight along facing.
            transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
            _lurching = false;
        }
        private void DanceStep()
        {
            // Plays a random footstep at the lowered step pitch.
            if (_stepSrc != null && _stepClips.Count > 0) _stepSrc.PlayOneShot(_stepClips[UnityEngine.Random.Range(0, _stepClips.Count)]);
        }

        public void DanceSmite()
        {
            if (DanceBusy || _state == State.Dead || _playerT == null) return;
            // Range with int bounds never returns 3, so body, claws and fire are equally likely.
            int kind = UnityEngine.Random.Range(0, 3);
            Debug.Log("[DANCE] smites with its " + (kind == 0 ? "body" : kind == 1 ? "claws" : "fire"));
            // Fire reuses the awake Breath, whose _breathing flag keeps DanceBusy true.
            if (kind == 2) { StartCoroutine(Breath()); return; }
            StartCoroutine(DanceBlow(body: kind == 0));
        }

        /// <summary>
        /// The target point is fixed when the wind-up starts, then the dragon slides to it in 0.25
        /// s. Reach is tested against the player's position after the slide, so a player who moved
        /// away during the wind-up can escape.
        /// </summary>
        private IEnumerator DanceBlow(bool body)
        {
            _smiting = true;
            AnnounceTelegraph(TelegraphKind.Strike, Tell(DANCE_TELL));
            if (_voice != null && _roarClip != null) _voice.PlayOneShot(_roarClip);
            var aim = _playerT.position; aim.y = transform.position.y;
            yield return new WaitForSeconds(Tell(DANCE_TELL));
            var from = transform.position;
            for (float t = 0f; t < 0.25f && _state != State.Dead; t += Time.deltaTime)
            {
                transform.position = Vector3.Lerp(from, aim, t / 0.25f);
                yield return null;
            }
            DanceStep();
            var off = _playerT.position - transform.position; off.y = 0f;
            // Body blows reach 3 m and claw blows 2.2 m, on the ground plane.
            if (_state != State.Dead && off.magnitude <= (body ? BODY_REACH : CLAW_REACH))
            {
                DanceGore();
                PlayerStats.OnPlayerHit(this, forceHeavy: true, fended: false);
                // The cry plays only when this hit leaves the player dying.
                if (PlayerStats.IsDying) DanceCry();
            }
            _smiting = false;
        }

        public void DanceKill()
        {
            // Unlike the other Dance methods, this one ignores DanceBusy and cancels whatever
            // runs.
            if (_state == State.Dead || _playerT == null) return;
            StopAllCoroutines();
            // Stopped coroutines never clear their own flags, so they are cleared here.
            _lurching = _smiting = _breathing = false;
            // Two metres from the player, along its own heading.
            var out_ = transform.forward; out_.y = 0f;
            // Places the dragon 2 m from the player on the side its heading comes from, so it ends
            // facing the player; a nearly vertical forward falls back to world forward.
            transform.position = _playerT.position - (out_.sqrMagnitude > 0.001f ? out_.normalized : Vector3.forward) * 2f;
            AnnounceTelegraph(TelegraphKind.Strike, 0.1f);
            DanceGore();
            DanceCry();
            PlayerStats.OnPlayerMauled(this);
        }
        private void DanceGore()
        {
            if (_voice != null && _goreClips.Count > 0) _voice.PlayOneShot(_goreClips[UnityEngine.Random.Range(0, _goreClips.Count)]);
        }
        private void DanceCry()
        {
            // Plays at about head height above the player rather than from the dragon.
            if (_deathCry != null && _playerT != null) AudioSource.PlayClipAtPoint(_deathCry, _playerT.position + Vector3.up * 1.6f);
        }

        private float _nextRoarAt;
        private const float ROAR_EVERY = 4.3f;
        private const float ROAR_LOOP_VOLUME = 0.56f;

        /// <summary>
        /// While an attack or breath is running, the next roar keeps being pushed 4.3 s ahead, so
        /// the first roar after it comes 4.3 s after it ends.
        /// </summary>
        private void RoarAtIntervals()
        {
            // Never roar over its own attack or breath.
            if (AttackInProgress || _breathing) { _nextRoarAt = Time.time + ROAR_EVERY; return; }
            if (Time.time < _nextRoarAt || _voice == null || _roarClip == null) return;
            // Roars at 0.56 volume, quieter than the full-volume roar of the wind-ups.
            _voice.PlayOneShot(_roarClip, ROAR_LOOP_VOLUME);
            _nextRoarAt = Time.time + ROAR_EVERY;
            Debug.Log("[DRAGON] roars");
        }

        /// <summary>A short cone of flame with trailing smoke from <paramref name="mouth"/>
        /// along <paramref name="dir"/>; emission stops after <paramref name="seconds"/>.</summary>
        public static void FlameJet(Vector3 mouth, Vector3 dir, float range, float seconds)
        {
            // The host sits at the mouth facing dir; both particle systems hang under it but
            // simulate in world space, so emitted particles stay where they were released.
            var host = new GameObject("DragonFlame");
            host.transform.position = mouth;
            host.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            const float rise = 0.7f;

            var flames = Burst(host.transform, "Flames", Resources.Load<Material>("Visual/VillageGlow"));
            var fm = flames.main;
            // Speed is range divided by lifetime, so flames travel about the given range: for
            // range 9, speeds of 11.6 to 13.5 m/s over 0.6 to 0.7 s carry them roughly 6.9 to 9.5
            // m.
            fm.startLifetime = new ParticleSystem.MinMaxCurve(rise * 0.85f, rise);
            fm.startSpeed = new ParticleSystem.MinMaxCurve(range / rise * 0.9f, range / rise * 1.05f);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
            fm.maxParticles = 90;
            var fe = flames.emission;
            fe.rateOverTime = 45f;
            var fs = flames.shape;
            fs.shapeType = ParticleSystemShapeType.Cone;
            fs.angle = 5f;
            fs.radius = 0.15f;
            var fsz = flames.sizeOverLifetime;
            fsz.enabled = true;
            fsz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.8f));
            Fade(flames, new Color(1f, 0.85f, 0.45f), new Color(0.85f, 0.2f, 0.05f), 0.6f);
            flames.Play();

            var smoke = Burst(host.transform, "Smoke", Resources.Load<Material>("Visual/BlackSmoke"));
            fm = smoke.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3f);
            // Smoke moves slower and lives longer: range 9 gives 3 to 4.1 m/s for 2 to 3 s,
            // drifting upward under the world-space force.
            fm.startSpeed = new ParticleSystem.MinMaxCurve(range / 3f, range / 2.2f);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            fm.maxParticles = 60;
            fe = smoke.emission;
            fe.rateOverTime = 12f;
            fs = smoke.shape;
            fs.shapeType = ParticleSystemShapeType.Cone;
            fs.angle = 12f;
            fs.radius = 0.3f;
            fsz = smoke.sizeOverLifetime;
            fsz.enabled = true;
            fsz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 3f));
            var force = smoke.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;
            force.y = new ParticleSystem.MinMaxCurve(0.8f);   // smoke rises as it goes
            Fade(smoke, new Color(0.3f, 0.27f, 0.25f), new Color(0.18f, 0.18f, 0.18f), 0.7f);
            smoke.Play();

            // Emission stops after the given seconds; the host lasts 3.5 s longer, past the 3 s
            // longest smoke life, so released particles can finish before removal.
            host.AddComponent<StopAfter>().At = Time.time + seconds;
            UnityEngine.Object.Destroy(host, seconds + 3.5f);
        }

        /// <summary>
        /// Checks the time each frame, stops every active child system once, then disables itself
        /// so it runs no more.
        /// </summary>
        private sealed class StopAfter : MonoBehaviour
        {
            public float At;
            private void Update()
            {
                if (Time.time < At) return;
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(false)) ps.Stop();
                enabled = false;
            }
        }

        /// <summary>
        /// A new ParticleSystem is stopped and cleared at once so it is not playing while the
        /// callers change its settings; they start it with Play. Unity adds the renderer together
        /// with the system, which GetComponent then finds.
        /// </summary>
        private static ParticleSystem Burst(Transform parent, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var m = ps.main;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // random starting rotation, 0-360 degrees
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.Deg2Rad * 360f);
            return ps;
        }
        /// <summary>
        /// Colour runs from a to b across each particle's life; alpha rises from 0 to the peak by
        /// 10% of its life and falls back to 0 at its end.
        /// </summary>
        private static void Fade(ParticleSystem ps, Color a, Color b, float peakAlpha)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peakAlpha, 0.1f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
        }

        /// <summary>
        /// The aim is the flattened direction to the player, or the current forward when the player
        /// stands right above. The hit test measures from the start position but reads the player's
        /// position after the wind-up, so stepping out of the lane during it avoids the fire.
        /// </summary>
        private IEnumerator Breath()
        {
            _breathing = true;
            var origin = transform.position;
            var aim = _playerT.position - origin; aim.y = 0f;
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : transform.forward;
            // Fix the heading now, before the wind-up; the model must not
            // track during it.
            transform.rotation = Quaternion.LookRotation(aim, Vector3.up);
            AnnounceTelegraph(TelegraphKind.Breath, Tell(BREATH_TELL));
            if (_voice != null && _inhaleClip != null) _voice.PlayOneShot(_inhaleClip);
            yield return new WaitForSeconds(Tell(BREATH_TELL));
            // The cooldown starts after the wind-up: with Tempo 2 it is 8 / 2 = 4 seconds.
            // _breathing clears here, before the flame, so RunAI can move on while the fire shows.
            _nextBreathAt = Time.time + BREATH_COOLDOWN / ForestEnemyBase.Tempo;
            _breathing = false;
            if (_state == State.Dead || _playerT == null) yield break;

            if (_voice != null && _fireClip != null) _voice.PlayOneShot(_fireClip);
            // Fire leaves from the head's world point along the fixed aim, with a 0.8 s emission.
            FlameJet(transform.position + transform.rotation * HEAD_AT, aim, BREATH_RANGE, 0.8f);
            var off = _playerT.position - origin; off.y = 0f;
            // along is the player's distance down the aim line and across the sideways distance: 6
            // m ahead and 0.5 m aside is a hit, 1 m aside misses, and anyone behind gives negative
            // along and misses.
            float along = Vector3.Dot(off, aim);
            float across = (off - aim * along).magnitude;
            if (along > 0f && along <= 10f && across <= BREATH_HALF_WIDTH)
            {
                Speech.FireSubtitleOnly("Dragon fire.", true, "", 1.5f);
                PlayerStats.OnPlayerHit(this, forceHeavy: false, fended: false);
            }
        }

        // ------------------------------------------------------------------
        // Sleep
        // ------------------------------------------------------------------

        public void LullToSleep(bool award = true)
        {
            // Ignored when dead or already asleep. StopAllCoroutines cancels any breath, lash,
            // snort or dance move in progress, and the flags they would have cleared are reset by
            // hand.
            if (_state == State.Dead || Asleep) return;
            StopAllCoroutines();
            _lurching = _smiting = _breathing = false;
            _sleepAttack = false;
            // Idle keeps RunAI's awake switch empty; Wake sets Aggro again.
            _state = State.Idle;
            Asleep = true;
            _wakeAt = Time.time + UnityEngine.Random.Range(SLEEP_MIN, SLEEP_MAX);
            // Debug hook: "-dragonsleep <seconds>" on the command line shortens the wait.
            {
                var args = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(args, "-dragonsleep");
                // For example "-dragonsleep 30" wakes it after 30 seconds. Invariant culture makes
                // "2.5" parse in every locale; a missing or unreadable value keeps the random
                // time.
                if (i >= 0 && i + 1 < args.Length && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var secs))
                    _wakeAt = Time.time + secs;
            }
            // The first lash can come 2 to 4 s after falling asleep, the first snort 6 to 20 s.
            _nextLashAt = Time.time + UnityEngine.Random.Range(2f, 4f);
            _nextSnortAt = Time.time + UnityEngine.Random.Range(6f, 20f);
            if (_voice != null && _snoreClip != null)
            {
                _voice.clip = _snoreClip;
                _voice.loop = true;
                _voice.volume = 0.8f;
                _voice.pitch = SnoreTone;
                // Starts the loop somewhere in its first 90%, so the snore does not always begin
                // at the start of the clip.
                _voice.time = UnityEngine.Random.Range(0f, _snoreClip.length * 0.9f);
                _voice.Play();
            }
            // Award also decides the fall sound and the OnDragonLulled report.
            if (award) PlayFall();
            Debug.Log($"[DRAGON] asleep for {(_wakeAt - Time.time) / 60f:0.0} min");
            if (award) PlayerStats.OnDragonLulled(this, firstTime: !_everLulled);
            _everLulled = true;
        }

        /// <summary>
        /// Clears the snore loop settings from the voice before roaring, sets Aggro so the chase
        /// begins at once, and gives a 3 to 6 s grace before the first breath.
        /// </summary>
        private void Wake()
        {
            Asleep = false;
            _sleepAttack = false;
            StopAllCoroutines();
            if (_voice != null)
            {
                _voice.Stop();
                _voice.loop = false;
                _voice.clip = null;
                _voice.volume = 1f;
                _voice.pitch = 1f;
            }
            if (_voice != null && _roarClip != null) _voice.PlayOneShot(_roarClip);
            _state = State.Aggro;
            _nextBreathAt = Time.time + UnityEngine.Random.Range(3f, 6f);
            Debug.Log("[DRAGON] wakes");
            Speech.SayUrgent("A dragon wakes.");
        }

        // Asleep it lashes at anyone within reach and snorts fire at anyone a little further off.
        private void SleepTick()
        {
            // The wake check comes first. When the player is within both reaches, the lash is
            // tried first and returns if started, so the snort waits; the snort reaches out to 5.5
            // m.
            if (Time.time >= _wakeAt) { Wake(); return; }
            if (_playerT == null || _sleepAttack) return;
            float dist = DistToPlayer();
            if (dist <= SLEEP_REACH && Time.time >= _nextLashAt
                && TryReserveStrike(Tell(LASH_TELL))) { StartCoroutine(Lash()); return; }
            if (dist <= 5.5f && Time.time >= _nextSnortAt
                && TryReserveStrike(Tell(SNORT_TELL))) StartCoroutine(Snort());
        }

        private IEnumerator Lash()
        {
            _sleepAttack = true;
            AnnounceTelegraph(TelegraphKind.Strike, Tell(LASH_TELL));
            if (_voice != null && _lashClip != null) _voice.PlayOneShot(_lashClip);
            yield return new WaitForSeconds(Tell(LASH_TELL));
            // The next lash comes 3.5 to 6.5 s after this wind-up, divided by Tempo.
            _nextLashAt = Time.time + UnityEngine.Random.Range(LASH_GAP_MIN, LASH_GAP_MAX) / ForestEnemyBase.Tempo;
            _sleepAttack = false;
            if (!Asleep || _state == State.Dead || _playerT == null) yield break;
            // Distance is measured again after the wind-up, so moving beyond 3.4 m during it
            // avoids the blow.
            if (DistToPlayer() <= SLEEP_REACH)
            {
                Speech.FireSubtitleOnly("The sleeping dragon lashes out.", true, "", 1.5f);
                PlayerStats.OnPlayerHit(this, forceHeavy: false, fended: false);
            }
        }

        /// <summary>
        /// Unlike Breath, the snort fires along the dragon's current facing and does not turn
        /// toward the player, so only a player in front can be hit.
        /// </summary>
        private IEnumerator Snort()
        {
            _sleepAttack = true;
            AnnounceTelegraph(TelegraphKind.Breath, Tell(SNORT_TELL));
            if (_voice != null && _snortClip != null) _voice.PlayOneShot(_snortClip, 0.8f);
            yield return new WaitForSeconds(Tell(SNORT_TELL));
            // The next snort comes 12 to 20 s after this wind-up, divided by Tempo.
            _nextSnortAt = Time.time + UnityEngine.Random.Range(SNORT_GAP_MIN, SNORT_GAP_MAX) / ForestEnemyBase.Tempo;
            _sleepAttack = false;
            if (!Asleep || _state == State.Dead || _playerT == null) yield break;
            if (_voice != null && _fireClip != null) _voice.PlayOneShot(_fireClip, 0.6f);

            // The jaws point sits 0.8 m up, lower than HEAD_AT's 2 m.
            var jaws = transform.position + transform.rotation * new Vector3(0f, 0.8f, 2.8f);
            var toPlayer = _playerT.position - transform.position; toPlayer.y = 0f;
            var fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
            FlameJet(jaws, fwd, SNORT_RANGE, 0.35f);
            float along = Vector3.Dot(toPlayer, fwd);
            float across = (toPlayer - fwd * along).magnitude;
            // A player 4 m straight ahead is hit (along 4, within 4.5); the same distance behind
            // gives along -4 and misses.
            if (along > 0f && along <= SNORT_RANGE && across <= SNORT_HALF_WIDTH)
            {
                Speech.FireSubtitleOnly("Smoky fire from the sleeping dragon.", true, "", 1.5f);
                PlayerStats.OnPlayerHit(this, forceHeavy: false, fended: false);
            }
        }

        /// <summary>While any guardian lives, blows glance off. Awake, damage is taken as
        /// usual; asleep, a blow either kills it or only makes it stir.</summary>
        public override bool ApplyDamage(int amount)
        {
            // Returns true only when the blow kills. While guardians live every blow returns
            // false. Awake damage goes through the base class; asleep, health drops directly and a
            // blow that does not kill leaves the dragon asleep: at 10 health a blow of 4 leaves 6
            // and a quiet lash sound.
            if (_state == State.Dead) return false;
            if (GuardiansAlive != null && GuardiansAlive())
            {
                if (Time.time >= _nextGlanceLine)
                {
                    _nextGlanceLine = Time.time + 5f;
                    Speech.SayUrgent("Your blow glances off the dragon's hide. While its guardians live, no blade can bite.");
                }
                return false;
            }
            if (!Asleep) return base.ApplyDamage(amount);
            _health -= amount;
            if (_health <= 0)
            {
                // State is set to Dead before OnDeath, and the snore loop is stopped since Wake
                // never runs.
                _state = State.Dead;
                Asleep = false;
                if (_voice != null) { _voice.Stop(); _voice.loop = false; _voice.pitch = 1f; }
                OnDeath();
                return true;
            }
            if (_voice != null && _lashClip != null) _voice.PlayOneShot(_lashClip, 0.5f);
            return false;
        }

        // ------------------------------------------------------------------
        // Sound
        // ------------------------------------------------------------------

        private static AudioClip Make(string name, float dur, Func<float, float, float> f)
        {
            // Builds a mono 44.1 kHz clip of ceil(dur × 44100) samples, so 0.9 s gives 39690; f
            // receives each sample's time and the full length.
            int n = Mathf.CeilToInt(dur * 44100f);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = f(i / 44100f, dur);
            var c = AudioClip.Create(name, n, 1, 44100, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// Mixes two sawtooth waves at f and 1.5 f with low-passed noise. The roar wobbles 55 ± 10
        /// Hz three times a second; the rising variant climbs 45 to 90 Hz. The half-sine envelope
        /// reaches zero near 91% of the clip and stays silent after it.
        /// </summary>
        private static AudioClip MakeRoar(float dur, bool rising = false)
        {
            // lp is captured by the lambda, so each sample's filter state carries over to the
            // next.
            float lp = 0f;
            return Make(rising ? "DragonSpring" : "DragonRoar", dur, (t, d) =>
            {
                float env = Mathf.Sin(Mathf.PI * Mathf.Min(1f, t / d * 1.1f));
                float f = rising ? Mathf.Lerp(45f, 90f, t / d) : 55f + 10f * Mathf.Sin(2f * Mathf.PI * 3f * t);
                float raw = (2f * ((f * t) % 1f) - 1f) * 0.45f + (2f * ((f * 1.5f * t) % 1f) - 1f) * 0.25f;
                lp += 0.15f * (UnityEngine.Random.Range(-1f, 1f) - lp);
                return (raw + lp * 0.6f) * env * 0.6f;
            });
        }

        private static AudioClip MakeBreathing(bool snore = false)
        {
            // Heavy and slow; the snore adds the nasal overtone on top.
            float lp = 0f;
            // The snore is 3.2 s long against 2.4 s for breathing; its 38 Hz tone swells and fades
            // 22 times a second.
            return Make(snore ? "DragonSnore" : "DragonBreathing", snore ? 3.2f : 2.4f, (t, d) =>
            {
                float env = Mathf.Sin(Mathf.PI * (t / d));
                lp += 0.04f * (UnityEngine.Random.Range(-1f, 1f) - lp);
                float nasal = snore ? Mathf.Sin(2f * Mathf.PI * 38f * t) * 0.3f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 22f * t)) : 0f;
                return (lp * 2.2f + nasal) * env * 0.5f;
            });
        }

        /// <summary>
        /// The filter opens from 0.08 to 0.4 across the clip, so the noise brightens, under a 70 Hz
        /// growl pulsing at 13 Hz.
        /// </summary>
        private static AudioClip MakeLash()
        {
            float lp = 0f;
            return Make("DragonLash", 0.9f, (t, d) =>
            {
                float env = t / d;
                lp += Mathf.Lerp(0.08f, 0.4f, env) * (UnityEngine.Random.Range(-1f, 1f) - lp);
                float growl = Mathf.Sin(2f * Mathf.PI * 70f * t) * 0.25f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 13f * t));
                return (lp * 1.2f + growl) * Mathf.Sin(Mathf.PI * env) * 0.7f;
            });
        }

        /// <summary>
        /// Noise that brightens and grows linearly louder, peaking as the fire is released.
        /// </summary>
        private static AudioClip MakeInhale()
        {
            float lp = 0f;
            return Make("DragonInhale", BREATH_TELL, (t, d) =>
            {
                float env = t / d;
                lp += Mathf.Lerp(0.03f, 0.25f, env) * (UnityEngine.Random.Range(-1f, 1f) - lp);
                return lp * env * 1.4f;
            });
        }

        /// <summary>
        /// The volume rises over the first 50 ms, then decays exponentially to about 15% at 1.2 s.
        /// Crackles fall on about 0.4% of samples, near 176 per second.
        /// </summary>
        private static AudioClip MakeFire()
        {
            float lp = 0f;
            return Make("DragonFire", 1.2f, (t, d) =>
            {
                float env = Mathf.Min(1f, t * 20f) * Mathf.Exp(-1.6f * t);
                lp += 0.35f * (UnityEngine.Random.Range(-1f, 1f) - lp);
                float crack = UnityEngine.Random.value < 0.004f ? UnityEngine.Random.Range(-0.8f, 0.8f) : 0f;
                return (lp + crack) * env * 0.8f;
            });
        }
    }
}
