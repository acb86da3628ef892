/*
 * Gives a small ground animal its stats, a body built from primitives, a looping chatter voice and
 * a warning-then-quill behaviour. Start sets the stats after the base setup, builds the body,
 * picks its rattle sounds and starts the chatter. RunAI is then driven by distance alone: it
 * rattles when the player is in a band around it, deals quill damage on a long cooldown when the
 * player is closer still, and only wanders while the player is outside that band. LateUpdate
 * silences the chatter once the animal is dead.
 */
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Harmless until bothered — then it closes and punishes the strike
    /// with a wound. The lesson: under the trees, "harmless" still draws
    /// blood.
    /// </summary>
    public sealed class Porcupine : ForestEnemyBase
    {
        public override string DisplayName => "porcupine";

        private AudioClip _rattleClip;

        // A porcupine wants no trouble: it offers warning, not a
        // telegraphed strike. Bristle close, win, and it punishes; run,
        // and it lets go.
        private const float BRISTLE_RANGE = 2.4f;
        private const float QUILL_DAMAGE_RANGE = 1.4f;
        private readonly System.Collections.Generic.List<UnityEngine.AudioClip> _rattles =
            new System.Collections.Generic.List<UnityEngine.AudioClip>();

        private AudioSource _chatter;
        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.SmallAnimal;
            Wound = PlayerStats.WoundTier.Small;
            MaxHealth = 2;
            // MaxHealth is changed here, after base.Start, so health is set again to match the new
            // value of 2.
            _health = MaxHealth;
            DamageOnTouch = 5;
            MoveSpeed = 0.6f;
            SightRange = 8f;
            AttackRange = QUILL_DAMAGE_RANGE;
            AttackCooldown = 0.9f;

            BuildVisual();
            var rattle = Resources.Load<AudioClip>("Audio/Enemies/Porcupine/Porcupine_Rattle_3");
            // The list holds at most this one loaded clip, so NextRattle returns either it or the
            // synthesized fallback.
            if (rattle != null) _rattles.Add(rattle);
            // A lone Porcupine keeps the synth rattle as a fallback
            // rather than staying silent.
            if (_rattles.Count == 0)
                _rattleClip = MakeRattleClip();
            BuildChatter();
        }

        private void BuildChatter()
        {
            var clip = UnityEngine.Resources.Load<AudioClip>("Audio/Enemies/Porcupine/Porcupine_Chatter");
            // When the clip is missing, _chatter stays null, which is why LateUpdate checks for
            // null.
            if (clip == null) { UnityEngine.Debug.LogWarning("[PORCUPINE] no chatter"); return; }

            var voice = new UnityEngine.GameObject("Chatter");
            voice.transform.SetParent(transform);
            voice.transform.localPosition = new UnityEngine.Vector3(0f, 0.4f, 0f);
            _chatter = voice.AddComponent<UnityEngine.AudioSource>();
            _chatter.clip = clip;
            _chatter.loop = true;
            _chatter.playOnAwake = false;
            _chatter.spatialBlend = 1f;
            _chatter.rolloffMode = AudioRolloffMode.Logarithmic;
            _chatter.minDistance = 2f;
            _chatter.maxDistance = 25f;
            _chatter.dopplerLevel = 0f;
            _chatter.spatialize = true;
            _chatter.spatializePostEffects = false;
            SpatialSource.Ensure(_chatter);
            var bound = voice.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(0.9f);
            // Out of phase with its fellows, and from a random point in
            // the loop.
            _chatter.time = UnityEngine.Random.Range(0f, clip.length * 0.95f);
            _chatter.Play();
            UnityEngine.Debug.Log($"[PORCUPINE] chatters (from {_chatter.time:0} s of {clip.length:0})");
        }
        // A beast that rests stops speaking — like the boar.
        void LateUpdate()
        {
            // Checking isPlaying makes this stop and its log happen once, not on every frame after
            // death.
            if (_chatter != null && IsDead && _chatter.isPlaying)
            {
                _chatter.Stop();
                UnityEngine.Debug.Log("[PORCUPINE] falls silent");
            }
        }

        // Every encounter a different rattle from the pile.
        private AudioClip NextRattle() =>
            _rattles.Count > 0 ? _rattles[Random.Range(0, _rattles.Count)] : _rattleClip;

        private void BuildVisual()
        {
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.name = "Body";
            body.transform.SetParent(transform);
            body.transform.localPosition = new Vector3(0f, 0.35f, 0f);
            body.transform.localScale = new Vector3(0.85f, 0.55f, 1f);
            body.GetComponent<MeshRenderer>().material.color =
                new Color(0.30f, 0.24f, 0.18f);
            // The collider of each primitive is removed, so the capsule added at the end is the
            // only collider on the animal.
            Object.Destroy(body.GetComponent<Collider>());

            // Quills: spikes radiating from the back.
            for (int i = 0; i < 8; i++)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Cube);
                q.name = "Quill";
                q.transform.SetParent(transform);
                float ang = i * 45f * Mathf.Deg2Rad;
                // The eight quills sit 45° apart on an ellipse 0.35 wide in x and 0.5 deep in z.
                // For example, i = 2 gives 90°, which puts the quill at (0, 0.55, 0.5).
                q.transform.localPosition = new Vector3(
                    0.35f * Mathf.Cos(ang), 0.55f, 0.5f * Mathf.Sin(ang));
                q.transform.localRotation = Quaternion.Euler(
                    Random.Range(-30f, 30f), Random.Range(0f, 360f),
                    Random.Range(-30f, 30f));
                q.transform.localScale = new Vector3(0.05f, 0.35f, 0.05f);
                q.GetComponent<MeshRenderer>().material.color =
                    new Color(0.20f, 0.14f, 0.08f);
                Object.Destroy(q.GetComponent<Collider>());
            }

            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 0.9f;
            col.radius = 0.5f;
            col.center = new Vector3(0f, 0.45f, 0f);
        }

        // Pure warning behavior: bristle close, release when it moves.
        protected override void RunAI()
        {
            float d = DistToPlayer();

            // Distance warning: walk into the bristle zone and it rattles.
            if (d < BRISTLE_RANGE && d > QUILL_DAMAGE_RANGE
                && Time.time - _lastAttackTime > 1.5f)
            {
                var clip = NextRattle();
                if (_voice != null && clip != null)
                {
                    _voice.PlayOneShot(clip);
                    Debug.Log($"[PORCUPINE] rattles ({clip.name}) at {d:0.0} m");
                }
                _lastAttackTime = Time.time;
            }

            switch (_state)
            {
                case State.Patrol:
                    // In Patrol it stays still inside bristle range. Aggro never moves it at all.
                    if (d > BRISTLE_RANGE)
                        WanderTick(3f);
                    break;
                case State.Aggro:
                    break;
            }

            // Quill attack: only if the player closed the distance.
            if (d < QUILL_DAMAGE_RANGE)
            {
                // _lastQuillAt starts at -100, so the first contact can hit at once. After that,
                // hits are at least 10 s apart.
                if (Time.time - _lastQuillAt >= QUILL_INTERVAL
                    && TryReserveStrike(0f))
                {
                    _lastQuillAt = Time.time;
                    _lastAttackTime = Time.time;
                    ApplyPlayerDamage();
                }
                // Aggro is set on every close tick, even when no damage is dealt. Patrol returns
                // only beyond 4.8 m (twice BRISTLE_RANGE), so between 1.4 and 4.8 m the state is
                // kept as it is.
                _state = State.Aggro;
            }
            else if (d > BRISTLE_RANGE * 2f)
            {
                _state = State.Patrol;
            }
        }
        private const float QUILL_INTERVAL = 10f;
        private float _lastQuillAt = -100f;

        // A runtime rattle: a brief burst of filtered noise.
        private static AudioClip MakeRattleClip()
        {
            // 0.5 s at 44100 Hz gives 22050 mono samples.
            int samples = Mathf.CeilToInt(0.5f * 44100);
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                // The decay falls to about 0.17 by the end of the clip, since exp(-3.5 × 0.5) ≈
                // 0.17.
                float env = Mathf.Exp(-3.5f * t);
                float noise = Random.Range(-1f, 1f);
                // The noise is pulsed at 22 Hz, with a gain between 0 and 1. With the final 0.5
                // factor, no sample goes beyond ±0.5.
                float tremor = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 22f * t);
                data[i] = noise * env * tremor * 0.5f;
            }
            var c = AudioClip.Create("PorcupineRattle", samples, 1, 44100, false);
            c.SetData(data, 0);
            return c;
        }
    }
}
