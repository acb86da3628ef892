using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// An unarmed, non-player actor perched in the canopy. Four species: Owl (a two-hoot call
    /// with a short silence between the hoots), Woodpecker (a fast drum roll), Vulture (a low
    /// cry) and Crow (a higher cry). CanopyDweller handles the positioning, the tell timer and
    /// the player hook; this class only defines what each bird looks and sounds like.
    /// </summary>
    public abstract class Bird : CanopyDweller
    {
        /// <summary>
        /// Sets the stats, builds the placeholder body, then makes the tell. A MakeTell override
        /// runs from here, so it sees only what is set by this point.
        /// </summary>
        protected override string NuisanceWord { get { return "Pecked."; } }

        protected override void SubclassInit()
        {
            MaxHealth = 1;
            // Set after MaxHealth so every bird starts at full health, which is a single hit.
            _health = MaxHealth;
            DamageOnTouch = 4;
            ProximityTriggerRadius = 4f;
            DropDuration = 0.9f;
            RetreatDuration = 1.6f;
            CooldownBetweenDrops = 7f;

            // Placeholder body: a small sphere with two flat wing quads, recoloured per species.
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The names "Body", "Wing" and "Beak" are the ones passed to CreatureLooks.Dress
            // below. Renaming a part here without changing that call loses the link.
            body.name = "Body";
            body.transform.SetParent(transform);
            body.transform.localPosition = Vector3.zero;
            body.transform.localScale = new Vector3(0.4f, 0.35f, 0.55f);
            body.GetComponent<MeshRenderer>().material.color = BodyColor;
            var bodyCol = body.GetComponent<Collider>();
            // CreatePrimitive gives every primitive a collider. Removing it keeps the decorative
            // parts out of physics.
            if (bodyCol != null) UnityEngine.Object.Destroy(bodyCol);

            // side takes only -1 and 1, which mirrors the wings: x at ±0.45 and a ±12° tilt.
            for (int side = -1; side <= 1; side += 2)
            {
                var wing = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wing.name = "Wing";
                wing.transform.SetParent(transform);
                wing.transform.localPosition = new Vector3(0.45f * side, 0.05f, 0f);
                wing.transform.localScale = new Vector3(0.7f, 0.03f, 0.4f);
                wing.transform.localRotation = Quaternion.Euler(0f, 0f, side * 12f);
                wing.GetComponent<MeshRenderer>().material.color = WingColor;
                var wingCol = wing.GetComponent<Collider>();
                if (wingCol != null) UnityEngine.Object.Destroy(wingCol);
            }

            var beak = GameObject.CreatePrimitive(PrimitiveType.Cube);
            beak.name = "Beak";
            beak.transform.SetParent(transform);
            beak.transform.localPosition = new Vector3(0f, 0f, 0.35f);
            beak.transform.localScale = new Vector3(0.08f, 0.08f, 0.2f);
            beak.GetComponent<MeshRenderer>().material.color = new Color(0.75f, 0.65f, 0.2f);
            var beakCol = beak.GetComponent<Collider>();
            if (beakCol != null) UnityEngine.Object.Destroy(beakCol);

            // Built once here and kept. The noise inside is random, so two birds of one species
            // get slightly different samples.
            TellClip = MakeTell();
            // Woodpecker returns null here, so it skips Dress and keeps the primitives.
            if (BirdModel != null)
                Scenes.CreatureLooks.Dress(transform, BirdModel, BirdLength, Vector3.zero, "Body", "Wing", "Beak");
        }

        protected abstract string BirdName { get; }
        protected virtual string BirdModel { get { return "Animals/Crow"; } }
        protected virtual float BirdLength { get { return 0.55f; } }
        protected abstract Color BodyColor { get; }
        protected abstract Color WingColor { get; }
        protected abstract float CryBaseFreq { get; }
        public override string DisplayName { get { return BirdName; } }

        /// <summary>Synthesize a short, procedural sound at this bird's base frequency so each
        /// species sounds different. Each subclass can override MakeTell for a more elaborate
        /// voice.</summary>
        protected virtual AudioClip MakeTell()
        {
            return MakeCryClip(CryBaseFreq);
        }

        private static AudioClip MakeCryClip(float baseFreq)
        {
            // 0.45 s at 44.1 kHz gives 19845 mono samples.
            int len = Mathf.CeilToInt(44100f * 0.45f);
            float[] data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / 44100f;
                float x = t / 0.45f;
                // x runs from 0 to 1 over the clip. The right factor is a fast attack and the left
                // one a decay; at the end, exp(-6) leaves about 0.25% of full level.
                float env = Mathf.Exp(-6f * x) * (1f - Mathf.Exp(-40f * x));
                // Pitch slides down 30% over the cry, so a crow's 550 Hz ends near 385 Hz.
                float freq = baseFreq * (1f - 0.3f * x);
                // The sign of a sine is a square wave, which gives the buzzy edge of the cry.
                float tone = Mathf.Sign(Mathf.Sin(2f * Mathf.PI * freq * t)) * 0.35f;
                float noise = UnityEngine.Random.Range(-1f, 1f) * 0.25f;
                // env stays below 1, so the peak is at most (0.35 + 0.25) * 0.6 = 0.36 and no
                // clamp is needed.
                data[i] = (tone + noise) * env * 0.6f;
            }
            var clip = AudioClip.Create("BirdCry_" + baseFreq, len, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// <summary>A soft two-hoot call: "hoo-hoo", two tones over a faint noise floor with a
    /// brief silence in the middle.</summary>
    public sealed class Owl : Bird
    {
        protected override string BirdName { get { return "owl"; } }
        protected override string BirdModel { get { return "Animals/Owl"; } }
        protected override float BirdLength { get { return 0.5f; } }
        protected override Color BodyColor { get { return new Color(0.45f, 0.36f, 0.26f); } }
        protected override Color WingColor { get { return new Color(0.38f, 0.3f, 0.22f); } }
        protected override float CryBaseFreq { get { return 380f; } }

        protected override AudioClip MakeTell()
        {
            // Each hoot: a fading-in tone over a faint noise floor that sounds for 0.3 s of its
            // 0.35 s slot, leaving a short silence before the next hoot.
            const float hootDur = 0.35f;              // each hoot
            // Two 0.35 s slots make 0.7 s, or 30870 samples.
            const float total = hootDur * 2f;
            int len = Mathf.CeilToInt(44100f * total);
            float[] data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / 44100f;
                bool second = t >= hootDur;
                // local restarts at zero for the second hoot, so its phase and envelope start
                // over.
                float local = second ? t - hootDur : t;
                // First hoot is slightly higher in pitch than the second — "hoo... hoo"
                // (400 Hz then 340 Hz).
                float hootFreq = second ? 340f : 400f;
                // A half-sine over 0.3 s that rises and returns to zero. For local between 0.3 and
                // 0.35 the clamp holds it at sin(π), which is essentially silent and forms the
                // gap.
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(local / 0.3f));
                float tone = Mathf.Sin(2f * Mathf.PI * hootFreq * local);
                float noise = UnityEngine.Random.Range(-1f, 1f) * 0.08f;
                // The peak is about (0.6 + 0.08) * 0.6 ≈ 0.41.
                data[i] = (tone * 0.6f + noise) * env * 0.6f;
            }
            var clip = AudioClip.Create("OwlHoot_Synth", len, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// <summary>A fast metronomic peck-drum: tap tap tap tap, an elaborate rhythmic pattern
    /// quite different from the cry-like sounds.</summary>
    public sealed class Woodpecker : Bird
    {
        protected override string BirdName { get { return "woodpecker"; } }
        /// <summary>
        /// With no model, the primitive body is what the player sees.
        /// </summary>
        protected override string BirdModel { get { return null; } }
        protected override Color BodyColor { get { return new Color(0.1f, 0.1f, 0.1f); } }
        protected override Color WingColor { get { return new Color(0.85f, 0.85f, 0.85f); } }
        protected override float CryBaseFreq { get { return 900f; } }

        protected override AudioClip MakeTell()
        {
            float interval = 1f / 18f; // eighteen pecks per second
            float dur = 0.6f;
            int len = Mathf.CeilToInt(44100f * dur);
            float[] data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / 44100f;
                // local restarts every 1/18 s (about 55.6 ms). The 0.6 s clip holds 11 peck
                // onsets, and the last one is cut short.
                float local = t % interval;
                // Each peck falls to e^-8.9 (about 0.01%) before the next one starts. The second
                // factor fades the whole roll from 1 to 0.5.
                float env = Mathf.Exp(-160f * local) * (1f - t / dur * 0.5f);
                float crack = Mathf.Sin(2f * Mathf.PI * 1100f * local) * 0.5f
                    + UnityEngine.Random.Range(-1f, 1f) * 0.4f;
                // The peak is at most (0.5 + 0.4) * 0.7 = 0.63.
                data[i] = crack * env * 0.7f;
            }
            var clip = AudioClip.Create("WoodpeckerDrum_Synth", len, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// <summary>A large bird with a low, hoarse cry.</summary>
    public sealed class Vulture : Bird
    {
        protected override string BirdName { get { return "vulture"; } }
        /// <summary>
        /// Keeps the default crow model, dressed at length 0.9 instead of 0.55.
        /// </summary>
        protected override float BirdLength { get { return 0.9f; } }
        protected override Color BodyColor { get { return new Color(0.3f, 0.27f, 0.22f); } }
        protected override Color WingColor { get { return new Color(0.22f, 0.2f, 0.17f); } }
        protected override float CryBaseFreq { get { return 320f; } }
    }

    /// <summary>A sharp, clipped caw — higher-pitched than the vulture's cry.</summary>
    public sealed class Crow : Bird
    {
        protected override string BirdName { get { return "crow"; } }
        protected override Color BodyColor { get { return new Color(0.06f, 0.06f, 0.08f); } }
        protected override Color WingColor { get { return new Color(0.04f, 0.04f, 0.05f); } }
        protected override float CryBaseFreq { get { return 550f; } }
    }
}
