using System.Collections;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The shared shape of the ring's airborne attackers: up in the tree above
    /// you, telegraphed, and down into the cell. They fight for a while and,
    /// if not killed in time, run off into the trees. The monkey and the ape
    /// differ only in what they sound like, what they hit with and how long
    /// you have before they're away — all of which they supply, not this.
    /// </summary>
    public abstract class GroundPrimate : Predator
    {
        public Vector3 Perch;
        public Vector3 Landing;
        public object Troop;
        protected AudioClip Call;

        private const float WARN_SECONDS = 1.1f;
        private const float LEAP_SECONDS = 0.7f;
        private bool _escaping;
        private float _escapeAt;
        private Vector3 _escapeTo;

        protected override TerrainTactics.Body Body => TerrainTactics.Body.Floating;

        /// <summary>
        /// Idle until the drop finishes. Leap is what sets Aggro.
        /// </summary>
        protected override ForestEnemyBase.State InitialState() =>
            ForestEnemyBase.State.Idle;

        // A monkey and the one that follows it share their troop
        public override object AttackUnit => Troop ?? (object)this;

        /// <summary>Raised when one gets away into the trees.</summary>
        public static event System.Action<GroundPrimate> Escaped;

        // How long it stays down after landing, to be hit at: if this runs
        // out it breaks off and runs. Set by the subclass, because a monkey
        // and an ape are not the same length of fight.
        protected abstract float FightSecondsMin { get; }
        protected abstract float FightSecondsMax { get; }

        protected abstract void Setup();

        #region Aggro

        // Fighting while in the air, and once landed until it runs
        protected override bool IsFighting
            => _leaping || (_state == ForestEnemyBase.State.Aggro && !_escaping);

        protected override void Start()
        {
            base.Start();
            Setup();

            // Trigger, not solid, at about waist height: it's the one being
            // struck
            var hit = gameObject.AddComponent<CapsuleCollider>();
            hit.isTrigger = true;
            hit.height = 1f;
            hit.radius = 0.4f;
            hit.center = new Vector3(0f, 0.5f, 0f);

            // Setup runs first because this copies Call. A subclass must set Call inside Setup.
            StrikeTelegraphClip = PounceTelegraphClip = PresenceClip = Call;
            StartCoroutine(Leap());
        }

        private IEnumerator Leap()
        {
            transform.position = Perch;
            // Facing the player while it's up there
            if (_playerT != null)
            {
                // Faces from the landing spot, not the perch, so it already faces the way it will
                // after the drop.
                var toP = _playerT.position - Landing;
                toP.y = 0f;
                if (toP.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.LookRotation(toP, Vector3.up);
                }
            }
            // The telegraph covers both the warning and the 0.7 s flight.
            float tell = ForestEnemyBase.Tell(WARN_SECONDS);
            AnnounceTelegraph(ForestEnemyBase.TelegraphKind.Drop, tell + LEAP_SECONDS);
            if (_voice != null)
            {
                var chitter = Resources.Load<AudioClip>("Audio/SFX/Impacts/CanopyRustle");
                if (chitter != null) { _voice.PlayOneShot(chitter, 0.8f); }
                if (Call != null) { _voice.PlayOneShot(Call); }
            }
            // Only "ape" takes "an". Any other name is given "a".
            Speech.SayUrgent("Ahead: " + (DisplayName == "ape" ? "an ape" : "a " + DisplayName) + " leaps down.");

            Debug.Log($"[PRIMATE] {DisplayName} leaps down {Vector3.Distance(new Vector3(Perch.x, 0f, Perch.z), (_playerT != null ? _playerT.position : Landing)):0} m ahead");

            yield return new WaitForSeconds(tell);
            // The drop itself: down from the perch in an arc
            float t0 = Time.time;
            // Ends early if it dies while in the air.
            while (Time.time - t0 < LEAP_SECONDS && _state != ForestEnemyBase.State.Dead)
            {
                float k = (Time.time - t0) / LEAP_SECONDS;
                var p = Vector3.Lerp(Perch, Landing, k);
                // Height falls with k², slow first and fast last, plus a hump peaking 0.8 m at k =
                // 0.5. From a 7 m perch, k = 0.5 gives 7 × 0.75 + 0.8 = 6.05 m.
                p.y = Mathf.Lerp(Perch.y, 0f, k * k) + Mathf.Sin(k * Mathf.PI) * 0.8f;
                transform.position = p;
                yield return null;
            }
            if (_state == ForestEnemyBase.State.Dead)
            {
                yield break;
            }
            // Snapped exactly to the landing, since the last frame of the arc may stop short of k
            // = 1.
            transform.position = new Vector3(Landing.x, 0f, Landing.z);
            if (_voice != null)
            {
                _voice.PlayOneShot(Thud(), DisplayName == "ape" ? 1f : 0.7f);
            }
            // Only from here can it be damaged or run its AI.
            _leaping = false;
            _state = ForestEnemyBase.State.Aggro;
            Noticed();
            // The fight window starts at touchdown, not at launch.
            _escapeAt = Time.time + UnityEngine.Random.Range(FightSecondsMin, FightSecondsMax);
        }

        protected override void RunAI()
        {
            if (_leaping)
            {
                return;
            }
            if (_escaping)
            {
                RunOff();
                return;
            }
            if (_state != ForestEnemyBase.State.Aggro)
            {
                return;
            }
            // An attack already under way finishes before it breaks off.
            if (Time.time >= _escapeAt && !AttackInProgress)
            {
                BeginEscape();
                return;
            }
            PredatorAggroTick(DistToPlayer());
        }

        private void BeginEscape()
        {
            _escaping = true;
            // Patrol ends IsFighting while it runs.
            _state = ForestEnemyBase.State.Patrol;
            // Straight away from the player
            var away = transform.position - _playerT.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = _playerT.forward;
            }
            // The target is a fixed point 9 m out. Later player moves don't steer it.
            _escapeTo = transform.position + away.normalized * 9f;
            if (_voice != null && Call != null)
            {
                _voice.PlayOneShot(Call, 0.8f);
            }
            Debug.Log("[PRIMATE] " + DisplayName + " breaks off and runs");
        }

        private void RunOff()
        {
            float speed = MoveSpeed;
            // Raised only around MoveToward and put back, so the stored speed isn't multiplied
            // again every frame.
            MoveSpeed = speed * 1.5f;
            MoveToward(_escapeTo);
            MoveSpeed = speed;
            var left = _escapeTo - transform.position;
            left.y = 0f;
            // Within 0.6 m on the ground plane counts as away.
            if (left.magnitude > 0.6f)
            {
                return;
            }
            Speech.Say("The " + DisplayName + " escapes into the trees.");
            Debug.Log("[PRIMATE] " + DisplayName + " climbs away");
            // Raised before it is marked dead and destroyed, so SmallCreatures puts it back into
            // the pool.
            Escaped?.Invoke(this);
            _state = ForestEnemyBase.State.Dead;
            Destroy(gameObject);
        }

        #endregion

        public override bool ApplyDamage(int amount)
        {
            // Untouchable in the air: a hit during the drop does nothing.
            if (_leaping)
            {
                return false;
            }
            bool killed = base.ApplyDamage(amount);
            if (_escaping && !killed)
            {
                // struck while running: it keeps on running
                _state = ForestEnemyBase.State.Patrol;
            }
            return killed;
        }

        #region The landing thud

        private static AudioClip _thud;

        /// <summary>
        /// A synthesized thud: a low sine falling from 95 to 55Hz, decaying
        /// inside 0.35s, with a thin noise onset. Built once, shared by every
        /// primate instance; a bundled clip wins when one exists.
        /// </summary>
        private static AudioClip Thud()
        {
            if (_thud != null)
            {
                return _thud;
            }
            var res = Resources.Load<AudioClip>("Audio/SFX/Creatures/Landing_Thud");
            if (res != null)
            {
                return _thud = res;
            }
            // 44100 Hz for 0.35 s gives ceil(15435) = 15435 samples.
            int rate = 44100;
            int n = Mathf.CeilToInt(rate * THUD_SECONDS);
            var data = new float[n];
            float n1 = 0f;
            // A fixed seed, so the built thud is the same every run.
            var rng = new System.Random(3);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // e^(−16t) is about 0.0037 at 0.35 s, so the clip ends near silence.
                float env = Mathf.Exp(-t * 16f);
                // A one-pole low-pass keeps 6% of each new noise sample, softening the onset.
                n1 += NOISE_SMOOTHING * ((float)(rng.NextDouble() * 2.0 - 1.0) - n1);
                // t / BODY_DECAY runs 0..1 over the clip, sweeping the pitch from 95 to 55 Hz.
                float freq = Mathf.Lerp(95f, 55f, t / BODY_DECAY);
                float body = Mathf.Sin(2f * Mathf.PI * freq * t);
                data[i] = (body * 0.7f + n1 * NOISE_GAIN) * env * THUD_GAIN;
            }
            _thud = AudioClip.Create("PrimateLanding_Synth", n, 1, rate, false);
            _thud.SetData(data, 0);
            return _thud;
        }
        // The clip's length, the sine's sweep time, and the noise onset's
        // filter and level
        private const float THUD_SECONDS = 0.35f;
        private const float BODY_DECAY =
            0.35f;
        private const float NOISE_SMOOTHING =
            0.06f;
        private const float NOISE_GAIN =
            3f;
        private const float THUD_GAIN = 0.8f;

        #endregion

        /// <summary>
        /// Starts true, so nothing can hurt it and RunAI stays idle until the drop lands.
        /// </summary>
        private bool _leaping = true;
    }
}
