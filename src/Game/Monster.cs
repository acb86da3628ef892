using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using PathwayToMiririx.Accessibility;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Starts with the retreat fields at their defaults of 0 and -1, so a new monster is fighting
    /// and its bolt timer is unarmed.
    /// </summary>
    public sealed class Monster : Predator
    {
        // Escape beat. When RetreatsWhenWounded is set, a hit the monster
        // survives while it is fighting sends it backing off toward its den,
        // where it lies low for a few seconds and then comes back to fight.
        public bool RetreatsWhenWounded;
        int _retreat;            // 0 = fighting, 1 = backing off, 2 = lying low
        Vector3 _retreatTo;
        const float RETREAT_SPEED = 2.3f, LIE_LOW_MIN = 4f, LIE_LOW_MAX = 8f,
                    RETREAT_MAX = 10f;

        // The retreat opens with a short, fast bolt before the walk back.
        const float BOLT_SPEED = 6f, BOLT_SECONDS = .9f;
        /// <summary>
        /// Negative means the bolt has not started. BeginRetreat resets it, and RetreatTick starts
        /// it only once the flinch is over.
        /// </summary>
        float _boltUntil = -1f;

        // Where the monster backs off to after a wounding hit: the den when it
        // is within ten metres, otherwise ten metres toward it.
        public Vector3 Den;

        // Optional gate: while it returns false the monster only wanders, and a
        // monster lying low keeps waiting. Left unset, every monster fights.
        public Func<Monster, bool> MayEngage;

        // Set once a wounded monster has come back to fight.
        public bool Returned { get; private set; }
        float _returnAt;

        // Spawn-time overrides.
        public int PointsFirst = -1, PointsAfterReturn = -1;
        /// <summary>
        /// Any value of zero or below falls back to the base guard range, not just -1.
        /// </summary>
        public float GuardRangeOverride = -1f;

        protected override float GuardRange =>
            GuardRangeOverride > 0f ? GuardRangeOverride : base.GuardRange;
        public bool Retreating => _retreat != 0;

        public string LookFile { get; private set; } = "";
        /// <summary>
        /// Must match the file name MonsterLook.For returns for the werewolf. Only this look ever
        /// howls.
        /// </summary>
        public bool IsWerewolfLook => LookFile == "Lycan";

        public override string DisplayName => "monster";

        // Kills the monster at once, announcing the line first if one is given.
        public void KillOutright(string line)
        {
            // A second call on a dead monster returns here, so the line is never spoken twice.
            if (_state == State.Dead) return;
            if (!string.IsNullOrEmpty(line)) Speech.SayUrgent(line);
            // ApplyDamage always takes exactly one, so leaving one point makes this blow the kill.
            // A killing blow skips the struggle cue and the retreat.
            _health = 1;                // this one hit takes it all
            ApplyDamage(1);
        }

        AudioClip _growlClip;
        AudioClip _attackClip;
        const string AUDIO = "Audio/Enemies/Monster/";
        static AudioClip _struggleClip;
        static AudioClip _deathClip;
        AudioSource _struggle, _fightLoop;
        const float FIGHT_VOLUME = .8f, FIGHT_DUCKED = .3f, FIGHT_FADE_SECONDS = .5f;
        float _duckUntil;

        // Walking pace, and the short burst after the first wound.
        const float BASE_SPEED = 1.8f, BURST_SPEED = 2.3f, BURST_SECONDS = 1.5f;
        bool _burstUsed;
        float _burstEndTime;

        // Four blows kill; the last-struggle cue plays on the third.
        const int BLOWS_TO_KILL = 4, LAST_STRUGGLE_BLOW = 3;
        const float FALL_BEFORE_ROAR_END = .6f;

        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.Monster;
            Wound = PlayerStats.WoundTier.Large;
            MaxHealth = BLOWS_TO_KILL; _health = MaxHealth;
            DamageOnTouch = 10;
            MoveSpeed = BASE_SPEED;
            SightRange = 14f; AttackRange = 1.7f; DeathZone = .9f;
            StrikeWindup = .7f;                       // the bestiary's thrust
            PounceMin = 2.5f; PounceMax = 3.5f;
            PounceTelegraph = .8f; PounceDistance = 2.5f;
            PounceSpeed = 10f; PounceStopShort = .8f;
            PounceCooldown = 3.5f; CentreWidth = 2.25f;
            BuildVisual();
            _growlClip = MakeGrowlClip();
            _attackClip = MakeAttackClip();
            // The bestiary's own cues: a low lunge-and-cry under the telegraph,
            // a prowl growl when the monster comes on the player.
            StrikeTelegraphClip = Resources.Load<AudioClip>(AUDIO + "Monster_Strike_Warning") ?? _attackClip;
            var prowl = Resources.Load<AudioClip>(AUDIO + "Monster_Prowl");
            PresenceClip = prowl != null ? prowl : _growlClip;
            BuildFightLoop();
            var voice = _voice != null ? _voice.transform : null;
            // The voice sways from side to side while the monster hunts, and
            // its footsteps play from under it.
            if (voice != null)
            {
                var dodge = gameObject.AddComponent<RoarDodge>();
                dodge.Voice = voice;
                // One side-to-side pass of the sway lasts one presence clip, or 2.6 s when there
                // is none.
                dodge.RoarSeconds = PresenceClip ? PresenceClip.length : 2.6f;
                // Hunting: stalking the player, or aggroed.
                dodge.Hunting = () => _state != State.Dead && (IsHunter || _state == State.Aggro);
                dodge.Telegraphing = () => AttackInProgress;
                // No sway inside 6 m, full sway from 10 m out.
                dodge.Plant = 6f; dodge.Full = 10f;
                dodge.FootstepPath = AUDIO + "Monster_Footstep";
                // Parented under the swaying voice so the anger loop moves with it.
                if (_fightLoop != null) { _fightLoop.transform.SetParent(voice, false); _fightLoop.transform.localPosition = Vector3.zero; }
            }
            // This is a static event shared by every enemy. OnDestroy unsubscribes, or the event
            // would keep calling into destroyed monsters.
            ForestEnemyBase.TelegraphStarted += OnTelegraph;
            // Spoken callouts.
            PresenceLine = "A monster prowls nearby.";
            NoticedLine = "The monster has caught your scent.";
            StalkSeconds = 2f;                        // enough for the warning to land
            // Warning cue before the pounce, with a synthesized fallback.
            PounceTelegraphClip = Resources.Load<AudioClip>(AUDIO + "Monster_Spring_Warning")
                ?? MakeSpringClip(110f, .8f);
        }

        void BuildVisual()
        {
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body"; body.transform.SetParent(transform);
            body.transform.localPosition = new Vector3(0f, .9f, 0f);
            body.transform.localScale = new Vector3(.8f, 1.8f, .6f);
            body.GetComponent<MeshRenderer>().material.color = new Color(.18f, .32f, .15f);
            Object.Destroy(body.GetComponent<Collider>());

            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head"; head.transform.SetParent(transform);
            head.transform.localPosition = new Vector3(0f, 2.05f, 0.05f);
            head.transform.localScale = new Vector3(.55f, .55f, .55f);
            head.GetComponent<MeshRenderer>().material.color = new Color(.14f, .22f, .12f);
            Object.Destroy(head.GetComponent<Collider>());

            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 2.2f; col.radius = .5f; col.center = new Vector3(0f, 1.1f, 0f);



            // The look is chosen per spawn. In the evil forest it is random, so two monsters there
            // may differ.
            var look = MonsterLook.For(SceneManager.GetActiveScene().name, gameObject.name); LookFile = look.File;



            var model = AnimatedModel.Build(gameObject,

                "Creatures/Bestiary/" + look.File + ".glb",

                null, false, MonsterLook.Anims, 180f);

            if (model != null)

            {

                // The animated model replaces the placeholder primitives.

                body.GetComponent<MeshRenderer>().enabled = false;

                head.GetComponent<MeshRenderer>().enabled = false;

                if (look.Scale != 1f) model.SetScale(look.Scale);

                var anim = CreatureAnimator.Attach(this, model);

                anim.Idle = "Idle_Loop";

                anim.Walk = "Walk_Loop";

                anim.Run = "Jog_Fwd_Loop";

                anim.Attack = look.Attack;

                anim.Die = "Death01";

                anim.WalkSpeedRef = 1.4f; anim.RunAbove = 2.4f; anim.ImpactAt = .45f;

            }
        }

        public override bool ApplyDamage(int amount)
        {
            // The base may leave health unchanged. Comparing with this value keeps the cue,
            // retreat and burst to blows that actually landed.
            int before = _health;

            // Every blow counts as one. The last-struggle cue plays under the
            // third blow; the kill cuts it off.
            var died = base.ApplyDamage(1);
            // The cue plays on the third blow: health goes 4, 3, 2, 1, and 4 - 1 = 3.
            if (!died && _health < before && BLOWS_TO_KILL - _health == LAST_STRUGGLE_BLOW)
            {
                if (!_struggleClip) _struggleClip = Resources.Load<AudioClip>(AUDIO + "Monster_Last_Struggle");
                _struggle = PlayStereo(_struggleClip, "MonsterLastStruggle");
            }
            // Starts only from fighting. Hits while backing off or lying low do not restart it.
            // Once the monster returns, _retreat is 0 again, so the next survived hit sends it
            // back once more.
            if (!died && _health < before && RetreatsWhenWounded && _retreat == 0)
            {
                BeginRetreat();
                // Returns before the burst, so a hit that starts a retreat does not use up the
                // burst.
                return false;
            }
            // The burst happens at most once per life.
            if (!died && !_burstUsed && _health < before)
            {
                _burstUsed = true; MoveSpeed = BURST_SPEED; _burstEndTime = Time.time + BURST_SECONDS;
            }
            return died;
        }

        // The bestiary's own anger loop under the chase: it plays while the
        // monster is aggroed, fades out while it stalks, and ducks under its
        // own attack warnings.
        void BuildFightLoop()
        {
            var clip = Resources.Load<AudioClip>(AUDIO + "Monster_Fight_Loop");
            // With no clip, _fightLoop stays null and every later use returns early.
            if (clip == null) return;
            _fightLoop = BuildVoiceSource();
            _fightLoop.gameObject.name = "FightLoop";
            _fightLoop.clip = clip;
            _fightLoop.loop = true;
            // Starts silent. TickFightLoop fades it in and plays it only while aggroed.
            _fightLoop.volume = 0f;
        }

        void OnTelegraph(ForestEnemyBase enemy, ForestEnemyBase.TelegraphKind kind, float secondsToLand)
        {
            // Every enemy raises this event, so only this monster's own telegraphs duck its loop.
            if (enemy == this) _duckUntil = Time.time + secondsToLand;
        }

        void TickFightLoop()
        {
            if (_fightLoop == null) return;
            bool want = _state == State.Aggro && !Stalking;
            float target = !want ? 0f : Time.time < _duckUntil ? FIGHT_DUCKED : FIGHT_VOLUME;
            // While fighting, a drop in volume (the duck) comes in fast; every
            // other change fades.
            bool fightRenewed = want && !_fightLoop.isPlaying;
            if (fightRenewed) _fightLoop.Play();
            // The rate covers the full 0 to 0.8 range in the given seconds. The duck from 0.8 to
            // 0.3 takes about 0.06 s, and a full fade takes 0.5 s.
            float seconds = want && target < _fightLoop.volume ? .1f : FIGHT_FADE_SECONDS;
            _fightLoop.volume = Mathf.MoveTowards(_fightLoop.volume, target,
                Time.deltaTime * FIGHT_VOLUME / seconds);
            // Stops only once silent, so the fade-out completes first.
            if (!want && _fightLoop.volume <= 0f && _fightLoop.isPlaying) _fightLoop.Stop();
        }

        protected override void OnDeath()
        {
            if (_fightLoop != null) _fightLoop.Stop();
            // The kill cuts off the last-struggle cue.
            if (_struggle != null) Object.Destroy(_struggle.gameObject);
            if (!_deathClip) _deathClip = Resources.Load<AudioClip>(AUDIO + "Monster_Death");
            PlayStereo(_deathClip, "MonsterDeath");
            // With no death clip the fall plays at once.
            PlayFall(_deathClip ? _deathClip.length : 0f);
            base.OnDeath();
        }

        // The bestiary's own body fall, trailing off the finished roar.
        void PlayFall(float roarSeconds)
        {
            // Starts the fall 0.6 s before the roar ends. A roar shorter than that gets no delay
            // at all.
            PlayBodyFall(AUDIO + "Monster_Fall_", Mathf.Max(0f, roarSeconds - FALL_BEFORE_ROAR_END));
        }

        void OnDestroy()
        {
            ForestEnemyBase.TelegraphStarted -= OnTelegraph;
        }

        // Stereo cue that outlives the enemy.
        static AudioSource PlayStereo(AudioClip clip, string name)
        {
            if (clip == null) return null;
            var go = new GameObject(name);
            var src = go.AddComponent<AudioSource>();
            // 2D and not parented to the monster, so it keeps playing after the monster is gone.
            // It is destroyed 0.5 s after the clip ends.
            src.clip = clip; src.playOnAwake = false; src.spatialBlend = 0f;
            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX"; bound.SetBaseline(1f);
            src.Play();
            Object.Destroy(go, clip.length + .5f);
            return src;
        }

        // The werewolf howls now and then while it patrols the normal forest:
        // long quiet stretches between howls, none while the village is clear,
        // and no two wolves howling close together.
        const float HOWL_GAP_MIN = 60f, HOWL_GAP_MAX = 140f;
        AudioSource _howl;
        /// <summary>
        /// Zero means the first howl is not yet scheduled, and -1 means this wolf never howls. Any
        /// other value is the time of the next try.
        /// </summary>
        float _nextHowl;
        /// <summary>
        /// Static, so the spacing is shared by all monsters, not kept per wolf.
        /// </summary>
        static float _nextAnyHowl;

        void HowlTick()
        {
            if (!IsWerewolfLook || _state != State.Patrol || Time.time < _nextHowl) return;
            if (_howl == null)
            {
                // Time.time < -1 never holds, so the ruled-out wolf has to be caught here.
                if (_nextHowl < 0f) return;
                var clip = SceneManager.GetActiveScene().name == "NormalForest"
                    ? Resources.Load<AudioClip>(AUDIO + "Werewolf_Howl") : null;
                if (clip == null)
                {
                    _nextHowl = -1f; // no clip, or not the forest: this wolf never howls
                    return;
                }
                if (_nextHowl == 0f)
                {
                    // Stagger each wolf's first howl so three of them in one
                    // scene don't start in the same second.
                    _nextHowl = Time.time + Random.Range(15f, HOWL_GAP_MAX);
                    return;
                }
                var go = new GameObject("WerewolfHowl");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 2f, 0f);   // from the snout, not the ground
                _howl = go.AddComponent<AudioSource>();
                _howl.clip = clip;
                _howl.playOnAwake = false;
                _howl.loop = false;
                _howl.spatialBlend = 1f;
                _howl.rolloffMode = AudioRolloffMode.Logarithmic;
                _howl.minDistance = 10f; _howl.maxDistance = 160f;
                // Without doppler, pitch changes come only from the per-howl jitter below.
                _howl.dopplerLevel = 0f;
                _howl.spatialize = true; _howl.spatializePostEffects = false;
                _howl.volume = FIGHT_VOLUME;
                var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                bound.Bus = "SFX"; bound.SetBaseline(FIGHT_VOLUME);
                var voice = PathwayToMiririx.Audio.SpatialSource.Ensure(_howl);
                if (voice != null) voice.ReverbSend = true;  // a howl carries across the close
            }
            // With the village clear, or another wolf's howl too recent, try
            // again a little later.
            if (ForestEnemyBase.VillageClear || Time.time < _nextAnyHowl || _nextAnyHowl > Time.time + 600f)
            {
                // A retry 5 to 20 s later keeps this wolf ready without howling over another.
                _nextHowl = Time.time + Random.Range(5f, 20f);
                return;
            }
            _howl.pitch = Random.Range(0.96f, 1.03f);
            _howl.Play();
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0)
                Debug.Log($"[WEREWOLF] howls at ({transform.position.x:0},{transform.position.z:0}), {DistToPlayer():0} m away");
            // Gaps are measured from the start of the howl. With an 8 s clip, this wolf next howls
            // 68 to 148 s later, and any other wolf waits 38 to 78 s.
            _nextHowl = Time.time + _howl.clip.length + Random.Range(HOWL_GAP_MIN, HOWL_GAP_MAX);
            _nextAnyHowl = Time.time + _howl.clip.length + Random.Range(30f, 70f);
        }

        protected override void RunAI()
        {
            // These run before the retreat check, so the loop fades and howls keep ticking during
            // a retreat.
            TickFightLoop();
            HowlTick();
            // The burst is over: back to walking pace.
            if (_burstUsed && Time.time >= _burstEndTime && MoveSpeed != BASE_SPEED)
                MoveSpeed = BASE_SPEED;
            // While retreating or lying low, the normal state machine is skipped entirely.
            if (RetreatTick()) return;
            float d = DistToPlayer();
            switch (_state)
            {
                case State.Patrol:
                    // While the gate says no, the monster wanders instead of patrolling.
                    if (MayEngage != null && !MayEngage(this)) WanderTick(6f);
                    else PatrolTick(d, 6f); break;
                case State.Aggro:
                    // Beyond LoseSightRange the chase ends and the monster goes back to patrol.
                    if (d > LoseSightRange) { _state = State.Patrol; break; }
                    PredatorAggroTick(d); break;
            }
        }

        void BeginRetreat()
        {
            _retreat = 1;
            _boltUntil = -1f;
            var toDen = Den - transform.position; toDen.y = 0f;
            // Distance is measured flat. With the den 25 m away, the monster stops 10 m toward it,
            // at its own height.
            _retreatTo = toDen.magnitude <= RETREAT_MAX ? Den : transform.position + toDen.normalized * RETREAT_MAX;
            // Leaving aggro also fades the fight loop out.
            _state = State.Patrol; MoveSpeed = RETREAT_SPEED;
            Debug.Log($"[CAVE] a wounded monster backs off ({_health} blows left)");
            Speech.Say("The wounded monster backs off.");
        }

        // Returns true when the retreat is in charge this frame.
        bool RetreatTick()
        {
            if (_retreat == 1)
            {
                // The wound's flinch holds it in place first, then it bolts away.
                if (Time.time < FlinchUntil) return true;
                // The bolt clock starts at the first tick after the flinch ends, not at the hit.
                if (_boltUntil < 0f) _boltUntil = Time.time + BOLT_SECONDS;
                MoveSpeed = Time.time < _boltUntil ? BOLT_SPEED : RETREAT_SPEED;
                MoveToward(_retreatTo);
                var offset = transform.position - _retreatTo; offset.y = 0f;
                // Arrival counts within 1.5 m on the flat, ignoring height.
                if (offset.magnitude < 1.5f)
                {
                    // 4 to 8 s scaled by Tempo. At a Tempo of 2 it lies low for 2 to 4 s.
                    _retreat = 2; _returnAt = Time.time + Random.Range(LIE_LOW_MIN, LIE_LOW_MAX) / ForestEnemyBase.Tempo;
                    Debug.Log($"[CAVE] the wounded monster lies low for {_returnAt - Time.time:0} s");
                }
                return true;
            }
            if (_retreat == 2)
            {
                // It keeps lying low until it may engage again.
                if (Time.time < _returnAt || (MayEngage != null && !MayEngage(this))) return true;
                _retreat = 0; Returned = true;
                // A value of -1 keeps the existing kill points.
                if (PointsAfterReturn >= 0) KillPointsOverride = PointsAfterReturn;
                MoveSpeed = BASE_SPEED; _state = State.Aggro;
                // Swaps the line only for this call, so later notices say the usual line again.
                var said = NoticedLine;
                NoticedLine = "A wounded monster returns to fight.";
                Noticed();
                NoticedLine = said;
                Debug.Log("[CAVE] a wounded monster returns");
                return true;
            }
            return false;
        }

        void PlayGrowl()
        {
            if (_voice != null && _growlClip != null) _voice.PlayOneShot(_growlClip);
        }

        // Synthesized pounce warning: low-passed noise that brightens as it
        // goes, under a rising sawtooth, in a rise-and-fall envelope.
        static AudioClip MakeSpringClip(float baseFreq, float dur)
        {
            int n = Mathf.CeilToInt(dur * 44100f);
            var s = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Rises to a peak at about 43% of the clip, reaches zero at 87%, and stays silent
                // after that.
                float ampEnv = Mathf.Sin(Mathf.PI * Mathf.Min(1f, (t / dur) * 1.15f));
                float noise = UnityEngine.Random.Range(-1f, 1f);
                // A one-pole low-pass whose coefficient climbs from 0.05 to 0.45, so the noise
                // brightens.
                lp += Mathf.Lerp(0.05f, 0.45f, t / dur) * (noise - lp);
                // Sweeps from baseFreq to 1.8 times it. For the pounce warning that is 110 Hz up
                // to 198 Hz.
                float sweepFreq = baseFreq * (1f + 0.8f * (t / dur));
                float saw = (2f * (sweepFreq * t % 1f) - 1f) * 0.35f;
                // The filtered noise stays within ±1, so the peak is at most (0.7 + 0.35) × 0.6 =
                // 0.63.
                s[i] = ((lp * 0.7f) + saw) * ampEnv * .6f;
            }
            var clip = AudioClip.Create("PredatorSpring", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        // Synthesized growl ("Monster_Prowl" replaces it as the presence cue
        // when that clip is present).
        static AudioClip MakeGrowlClip()
        {
            // That is 33075 mono samples at 44.1 kHz, which is 0.75 s.
            int n = Mathf.CeilToInt(44100f * .75f);
            var s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // A fast rise at 15 per second and a slower decay at 2.5 per second. The peak
                // stays under 0.51 after the 0.6 gain.
                float env = Mathf.Exp(-2.5f * t) * (1 - Mathf.Exp(-15f * t));
                float buzz = (2f * (60f * t % 1f) - 1f) * 0.35f;
                float rasp = (2f * (85f * t % 1f) - 1f) * 0.25f + UnityEngine.Random.Range(-1f, 1f) * 0.25f;
                s[i] = (buzz + rasp) * env * .6f;
            }
            var clip = AudioClip.Create("MonsterGrowl", n, 1, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        // A short, loud impact under the damage - the hit has to read with the
        // sound alone.
        static AudioClip MakeAttackClip()
        {
            const int RATE = 44100;
            // 11025 samples, or 0.25 s. The decay ends at about a tenth of the starting level.
            int n = Mathf.CeilToInt(RATE * .25f);
            var s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)RATE;
                float env = Mathf.Exp(-9f * t);
                float crack = UnityEngine.Random.Range(-1f, 1f) * env * .6f;
                s[i] = crack;
            }
            var clip = AudioClip.Create("MonsterAttack", n, 1, RATE, false);
            clip.SetData(s, 0);
            return clip;
        }
    }
}
