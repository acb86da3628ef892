/*
 * Defines a fast, one-hit small enemy on top of GroundPrimate. Its Setup override fills in combat
 * stats and pounce and stalk timings, then builds a visible body from two primitives parented to
 * the monkey. Setup also picks its call sound, loading a clip from Resources and falling back to a
 * chatter burst synthesized by MakeChatterClip when that clip is absent.
 */
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>One monkey (GDD: Small Monkey).</summary>
    public sealed class SmallMonkey : GroundPrimate
    {
        public override string DisplayName { get { return "small monkey"; } }

        static AudioClip MakeChatterClip()
        {
            // The clip lasts 0.55 seconds at 44,100 samples per second, which is roughly 24,255
            // mono samples. CeilToInt rounds any fractional sample up.
            int n = Mathf.CeilToInt(44100 * 0.55f);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Converts the sample index to seconds, so every term below is a function of time.
                float t = i / 44100f;
                float env = Mathf.Exp(-3.0f * t);                     // quick chatter burst
                float wobble = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 14f * t); // 14 Hz warble
                float tone = Mathf.Sin(2f * Mathf.PI * 780f * t) * 0.4f;  // chip
                float noise = UnityEngine.Random.Range(-1f, 1f) * 0.25f;
                // Each sample mixes the 780 Hz tone with random noise. It is then shaped by the
                // decaying envelope and the 0-to-1 warble and halved. The peak is at most (0.4 +
                // 0.25) × 0.5 = 0.325, so the result stays well inside the -1..1 sample range.
                data[i] = (tone + noise) * env * wobble * 0.5f;
            }
            // Creates a single-channel, 44.1 kHz, non-streamed clip whose length matches the array
            // filled above.
            var clip = AudioClip.Create("MonkeyChatter", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        protected override float FightSecondsMin { get { return 25f; } }
        protected override float FightSecondsMax { get { return 40f; } }

        protected override void Setup()
        {
            Tier = PlayerStats.EnemyTier.SmallAnimal;
            Wound = PlayerStats.WoundTier.Small;
            // A single point of health means any damage kills it. _health is assigned after
            // MaxHealth so it starts full.
            MaxHealth = 1;
            _health = MaxHealth;
            DamageOnTouch = 5;
            MoveSpeed = 2.2f;
            AttackRange = 1.3f;
            AttackCooldown = 1.4f;
            // DeathZone is set to zero here alongside the other base-class tuning values.
            DeathZone = 0f;

            StrikeWindup = 0.55f;          // quick - monkeys move fast

            // A pounce waits a random 2.2 to 3.8 seconds, is telegraphed for 0.6 seconds, and
            // covers 2.8 units at speed 8. It stops 0.8 units short and then cools down for 3.5
            // seconds.
            PounceMin = 2.2f;
            PounceMax = 3.8f;
            PounceTelegraph = 0.6f;
            PounceDistance = 2.8f;
            PounceSpeed = 8f;
            PounceStopShort = 0.8f;
            PounceCooldown = 3.5f;

            CentreWidth = 1f;
            ReAim = 0.5f;
            StalkSeconds = 1.2f;

            // Primitive body and tail.
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.name = "Body";
            body.transform.SetParent(transform);
            body.transform.localPosition = new Vector3(0f, 0.35f, 0f);
            body.transform.localScale = new Vector3(0.45f, 0.55f, 0.45f);
            body.GetComponent<MeshRenderer>().material.color = new Color(0.40f, 0.28f, 0.18f);
            // The primitive's own collider is removed, so the body is purely visual and adds no
            // collision of its own.
            Destroy(body.GetComponent<Collider>());

            var tail = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tail.name = "Tail";
            tail.transform.SetParent(transform);
            tail.transform.localPosition = new Vector3(0f, 0.25f, -0.35f);
            tail.transform.localScale = new Vector3(0.07f, 0.07f, 0.55f);
            tail.GetComponent<MeshRenderer>().material.color = new Color(0.36f, 0.24f, 0.15f);
            // The tail gets the same treatment, so neither visual part collides.
            Destroy(tail.GetComponent<Collider>());

            // The Small Monkey SFX; the code synthesis stays as the fallback for a build without the clip.
            Call = Resources.Load<AudioClip>("Audio/SFX/Nuisances/SmallMonkey") ?? MakeChatterClip();
        }
    }
}
