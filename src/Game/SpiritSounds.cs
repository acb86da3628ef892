/*
 * Builds mono AudioClips at 44.1 kHz from formulas: each public method hands a duration and a
 * per-sample function to Make, which fills a buffer and loads it into a new clip. Every call makes
 * a fresh clip. All noise comes from one System.Random seeded with 17, so the noise a clip gets
 * depends on how many samples were drawn before it.
 */
using System;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    // Mono clips synthesised on the fly.
    internal static class SpiritSounds
    {
        const int SR = 44100;
        static readonly System.Random Rng = new System.Random(17);

        /// <summary>
        /// Makes n = ceil(dur × 44100) samples, 0.5 s giving 22050; f gets t in seconds and p, the
        /// progress from 0 toward 1.
        /// </summary>
        static AudioClip Make(string name, float dur, Func<float, float, float> f)
        {
            int n = Mathf.CeilToInt(dur * SR);
            var b = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR, p = t / dur;
                b[i] = f(t, p);
            }
            // One channel, not streamed, so SetData fills it at once.
            var clip = AudioClip.Create(name, n, 1, SR, false);
            clip.SetData(b, 0);
            return clip;
        }

        /// <summary>
        /// Uniform value in [-1, 1).
        /// </summary>
        static float Noise() => (float)(Rng.NextDouble() * 2 - 1);

        // The warning: something is coming.
        public static AudioClip Warning(SpiritFoe.Kind k)
        {
            // Kinds not named in a case get the bell.
            switch (k)
            {
                case SpiritFoe.Kind.Pontianak: // claws on bark, rising
                case SpiritFoe.Kind.Langsuir:
                case SpiritFoe.Kind.Penanggal:
                    // The tone's frequency term climbs from 900 to 2300 as p goes to 1, over
                    // noise, and loudness rises with p.
                    return Make(k + "_Warn", 0.7f, (t, p) => (Noise() * 0.5f + Mathf.Sin(2 * Mathf.PI * (900 + 1400 * p) * t) * 0.3f) * p * 0.7f);
                case SpiritFoe.Kind.HantuRaya: // a door opens
                case SpiritFoe.Kind.Jembalang:
                    return Make(k + "_Warn", 0.9f, (t, p) =>
                        (Noise() * 0.6f * Mathf.Sin(2 * Mathf.PI * 70 * t) + Mathf.Sin(2 * Mathf.PI * 55 * t) * 0.4f) * Mathf.Sin(Mathf.PI * p) * 0.8f);
                default: // a bell
                    return Make(k + "_Warn", 0.5f, (t, p) =>
                        Mathf.Sin(2 * Mathf.PI * 1800 * t) * (Mathf.Sin(2 * Mathf.PI * 22 * t) > 0 ? 0.5f : 0f) * (1f - p));
            }
        }

        /// <summary>
        /// Hantu raya gets a 0.5 s low tear; every other kind a 0.25 s scratch decaying faster.
        /// </summary>
        public static AudioClip Attack(SpiritFoe.Kind k)
        {
            switch (k)
            {
                case SpiritFoe.Kind.HantuRaya: // a low tearing
                    return Make(k + "_Atk", 0.5f, (t, p) =>
                        Noise() * 0.6f * Mathf.Exp(-p * 3f) * Mathf.Sin(2 * Mathf.PI * 90 * t));
                default: // a scratch
                    return Make(k + "_Atk", 0.25f, (t, p) =>
                        (Noise() * 0.7f + Mathf.Sin(2 * Mathf.PI * 300 * t) * 0.3f) * Mathf.Exp(-p * 6f));
            }
        }

        public static AudioClip Defeated(SpiritFoe.Kind k)
        {
            // The same cry for every kind, only the clip name differs; the frequency term falls
            // from 1400 to 300.
            return Make(k + "_End", 1.4f, (t, p) =>
                (Mathf.Sin(2 * Mathf.PI * (1400 - 1100 * p) * t) * 0.5f + Noise() * 0.2f) * (1f - p) * 0.8f);
        }

        public static AudioClip JinGather()
        {
            // Both frequency terms rise with p², slowly at first, and the whole sound grows
            // linearly to full.
            return Make("Jin_Gather", 1f, (t, p) =>
                (Mathf.Sin(2 * Mathf.PI * (120 + 300 * p * p) * t) * 0.5f
                 + Mathf.Sin(2 * Mathf.PI * (180 + 450 * p * p) * t) * 0.3f
                 + Noise() * 0.15f * p) * p); // building up before the strike
        }

        public static AudioClip JinBolt()
        {
            return Make("Jin_Bolt", 0.6f, (t, p) =>
                (Noise() * 0.7f + Mathf.Sin(2 * Mathf.PI * 70 * t) * 0.5f) * Mathf.Exp(-p * 4f));
        }

        public static AudioClip Creak(int leg) // a stick going down, deep dry wood
        {
            // Leg 0 pitches at 95 Hz, others at 120. Only the positive half of a 0.33 Hz wave lets
            // sound through, shifted by 0.4 cycle per leg so the two legs do not creak together.
            return Make("Galah_Creak" + leg, 3f, (t, p) =>
                (Mathf.Sin(2 * Mathf.PI * (leg == 0 ? 95 : 120) * t + 3 * Mathf.Sin(2 * Mathf.PI * 7 * t)) * 0.35f + Noise() * 0.08f)
                * Mathf.Max(0f, Mathf.Sin(2 * Mathf.PI * (0.33f * t + leg * 0.4f)))); // down-stroke only
        }

        public static AudioClip Drip()
        {
            return Make("Vinegar_Drip", 2f, (t, p) =>
            {
                // ph restarts every 0.9 s, so the 2 s clip holds drips starting at 0, 0.9 and 1.8
                // s, each dying off quickly.
                float ph = t % 0.9f;
                return (0f + Mathf.Sin(2 * Mathf.PI * (1200 - 600 * ph * 20f) * ph) * Mathf.Exp(-ph * 40f)) * 0.5f;
            });
        }

        public static AudioClip Groan()
        {
            return Make("Mayat_Groan", 1.6f, (t, p) =>
                (Mathf.Sin(2 * Mathf.PI * (85 - 20 * p) * t) * 0.5f + Noise() * 0.25f * Mathf.Sin(2 * Mathf.PI * 85 * t)) * Mathf.Sin(Mathf.PI * p) * 0.8f);
        }

        public static AudioClip BunianVoices() // a melody that drifts on its own
        {
            return Make("Bunian_Voices", 6f, (t, p) =>
            {
                float[] notes = { 440, 494, 523, 587, 523, 494 };
                // The note changes on each whole second, so the 6 s clip plays each of the six
                // once.
                float note = notes[(int)t % notes.Length];
                float v = Mathf.Sin(2 * Mathf.PI * note * t + 0.4f * Mathf.Sin(2 * Mathf.PI * 5 * t)) * 0.25f;
                float hiss = Mathf.Sin(2 * Mathf.PI * 220 * t) * 0.15f; // breath underneath
                // Volume swells between 0.6 and 1.0 of the voice level.
                float swell = 0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * (t % 1f) * 0.5f);
                return (v * swell + hiss) * 0.6f;
            });
        }

        public static AudioClip LampHum()
        {
            // Two tones whose loudness wobbles between 0.4 and 1.0 once a second, so the 2 s clip
            // loops evenly.
            return Make("Jin_Lamp_Hum", 2f, (t, p) =>
                (Mathf.Sin(2 * Mathf.PI * 110 * t) * 0.4f + Mathf.Sin(2 * Mathf.PI * 165 * t) * 0.2f) * (0.7f + 0.3f * Mathf.Sin(2 * Mathf.PI * t)));
        }
    }
}
