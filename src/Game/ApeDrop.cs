/*
 * Sets up the ape as a GroundPrimate: Setup fills the inherited tuning fields, builds a visible
 * body from two primitives, and loads a call clip or generates one. When the ape hits the player
 * without killing them, OnPlayerStruck turns the hit into a grievous wound. The spoken warning is
 * given only if the player is not already grievously wounded.
 */
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// ape — a large animal (3 HP) that hits harder and moves faster, but
    /// telegraphs its lunge for a beat before charging.
    /// </summary>
    public sealed class ApeDrop : GroundPrimate
    {
        protected override bool    DiveSaves     => false;
        public override string     DisplayName   => "ape";
        protected override float   FightSecondsMin => 35f;
        protected override float   FightSecondsMax => 55f;

        protected override void Setup()
        {
            Tier          = PlayerStats.EnemyTier.LargeAnimal;
            Wound         = PlayerStats.WoundTier.Large;
            MaxHealth     = 3;
            // Set after MaxHealth so the ape starts at its full 3 HP.
            _health       = MaxHealth;
            DamageOnTouch = 10;
            MoveSpeed     = 1.8f;
            AttackRange   = 1.8f;
            AttackCooldown= 1.6f;
            DeathZone     = 0.9f;
            StrikeWindup  = 0.80f;   // a visible beat before it swings
            PounceMin = 3f; PounceMax = 5.5f; PounceTelegraph = 0.85f;
            PounceDistance = 3.5f; PounceSpeed = 7f; PounceStopShort = 1f; PounceCooldown = 5f;
            CentreWidth = 1.75f; ReAim = 0.75f; StalkSeconds = 2f;

            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body"; body.transform.SetParent(transform);
            body.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            body.transform.localScale    = new Vector3(1f, 1.4f, 0.8f);
            body.GetComponent<MeshRenderer>().material.color = new Color(0.14f, 0.10f, 0.08f);
            // A primitive comes with its own collider; destroying it leaves the cube as a visual
            // part only.
            Destroy(body.GetComponent<Collider>());

            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head"; head.transform.SetParent(transform);
            head.transform.localPosition = new Vector3(0f, 1.75f, 0.2f);
            head.transform.localScale    = new Vector3(0.6f, 0.6f, 0.6f);
            head.GetComponent<MeshRenderer>().material.color = new Color(0.10f, 0.08f, 0.07f);
            Destroy(head.GetComponent<Collider>());
            // Resources.Load gives null when no clip exists at that path, so the generated grunt
            // fills in.
            Call = Resources.Load<AudioClip>("Audio/SFX/Nuisances/ApeDrop") ?? MakeChestGrunt();
        }

        protected override void OnPlayerStruck(bool fatal)
        {
            // A fatal hit returns here, before any wound is applied.
            if (fatal) return;    // a mortal hit is no longer a wound, it is an ending
            // The line is spoken only on the first wound, so further hits while wounded stay
            // silent.
            if (!PlayerStats.GrievouslyWounded)
                PathwayToMiririx.Accessibility.Speech.SayUrgent("The ape wounds you gravely. A medicinal fungus will heal it.");
            // A wound, not a knockdown.
            PlayerStats.Grievous();
        }

        /// <summary>Sub-bass chest pound + breath rasp — generated, not sampled.</summary>
        static AudioClip MakeChestGrunt()
        {
            // Samples 1.8 s at 44100 Hz, mono: ceil(79380) gives 79380 samples.
            int n = Mathf.CeilToInt(44100 * 1.8f); var s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t  = i / 44100f;
                // Starts at zero, rises quickly through the attack term, then decays slowly, so
                // the onset has no click.
                float env = Mathf.Exp(-1.4f * t) * (1f - Mathf.Exp(-6f * t));
                float thump = Mathf.Sin(2f * Mathf.PI * 55f * t) * 0.35f;
                // A sawtooth at 80 Hz running from -1 to 1, scaled to ±0.25.
                float saw   = (2f * ((80f * t) % 1f) - 1f) * 0.25f;
                // Noise is added only after the first second and then fades, giving a breath after
                // the pound.
                float air = t > 1f ? (Random.Range(-1f, 1f)) * Mathf.Exp(-5f * (t - 1f)) * 0.4f : 0f;
                // The three parts peak at 0.35 + 0.25 + 0.4 = 1.0, and the envelope stays below 1,
                // so samples stay within ±0.6.
                s[i] = (thump + saw + air) * env * 0.6f;
            }
            var clip = AudioClip.Create("ApeGrunt", n, 1, 44100, false);
            clip.SetData(s, 0); return clip;
        }
    }
}
