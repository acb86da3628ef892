using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Bakes REVERB INTO a copy of the clip, dry/wet, with a tail added for the ring-out.
    /// Results are cached per source clip and wet level.
    /// </summary>
    public static class ClipReverb
    {
        /// <summary>
        /// Keyed by the wet level rounded to whole percent, so 0.304 and 0.296 share one clip. The
        /// tail is not in the key, so a later call with another tail gets the first result.
        /// </summary>
        private static readonly Dictionary<(AudioClip, int), AudioClip> _made =
            new Dictionary<(AudioClip, int), AudioClip>();

        /// <param name="wet">0 = dry, 1 = all tail.</param>
        /// <param name="tail">Seconds added to the clip for the ring-out to land.</param>
        public static AudioClip With(AudioClip src, float wet = 0.30f, float tail = 1.4f)
        {
            // Null input or a non-positive wet returns the source itself, with no copy made.
            if (src == null || wet <= 0f) { return src; }
            var key = (src, Mathf.RoundToInt(wet * 100f));
            // A cached clip that has since been destroyed compares equal to null, and is rebuilt.
            if (_made.TryGetValue(key, out AudioClip made) && made != null) { return made; }

            int ch = src.channels, hz = src.frequency, n = src.samples;
            var dry = new float[n * ch];
            src.GetData(dry, 0);

            // Worked example: a 1.4 s tail at 48000 Hz adds 67200 frames.
            int tailSamples = Mathf.CeilToInt(tail * hz);
            int total = n + tailSamples;
            var outData = new float[total * ch];

            // Parallel damped comb filters into series all-passes, Freeverb-style tunings
            // (in samples at 44.1k), scaled to the clip's rate. Cheap, no FFT.
            float s = hz / 44100f;
            int[] combN = { 1116, 1188, 1277, 1356 };
            int[] allpassN = { 556, 441 };
            var comb = new float[4][];
            var combI = new int[4];
            var combLP = new float[4];
            // At 48 kHz the 1116-sample comb becomes 1215 samples. Max(1, …) keeps every buffer
            // non-empty, so the modulo step never divides by zero.
            for (int i = 0; i < 4; i++) { comb[i] = new float[Mathf.Max(1, Mathf.RoundToInt(combN[i] * s))]; }
            var allpass = new float[2][];
            var allpassI = new int[2];
            for (int i = 0; i < 2; i++) { allpass[i] = new float[Mathf.Max(1, Mathf.RoundToInt(allpassN[i] * s))]; }

            for (int i = 0; i < total; i++)
            {
                // Mono send per frame: the tail is a space, not a panning event.
                float x = 0f;
                // Channels are averaged into one send. Past the source's end the input is zero,
                // and only the loops ring out.
                if (i < n) { for (int c = 0; c < ch; c++) { x += dry[i * ch + c]; } x /= ch; }
                x *= 0.12f; // input gain into the feedback loops

                float sum = 0f;
                for (int k = 0; k < 4; k++)
                {
                    float[] buf = comb[k]; int j = combI[k]; float o = buf[j];
                    combLP[k] = o * 0.75f + combLP[k] * 0.25f; // damping: tails go dark, no hiss
                    buf[j] = x + combLP[k] * 0.84f;
                    combI[k] = (j + 1) % buf.Length;
                    sum += o;
                }
                // Series all-passes: smear without colouring, giving density instead of echoes.
                for (int k = 0; k < 2; k++)
                {
                    float[] buf = allpass[k]; int j = allpassI[k]; float bufo = buf[j], o = bufo - sum;
                    buf[j] = sum + bufo * 0.5f; sum = o; // g = 0.5
                    allpassI[k] = (j + 1) % buf.Length;
                }

                for (int c = 0; c < ch; c++)
                {
                    float d = i < n ? dry[i * ch + c] : 0f;
                    // With wet = 0.3, dry is scaled by 0.7 and the reverb by 0.9, then clipped to
                    // [-1, 1].
                    outData[i * ch + c] = Mathf.Clamp(d * (1f - wet) + sum * wet * 3f, -1f, 1f);
                }
            }

            AudioClip made2 = AudioClip.Create(src.name + "_Reverb", total, ch, hz, false);
            made2.SetData(outData, 0);
            _made[key] = made2;
            return made2;
        }
    }
}
