/*
 * Measures how spatialization changes each frequency band, grouped by listener distance. Each
 * voice owns one instance, whose filters keep their state across blocks; Measure adds a block's
 * band energies into static tables shared by all voices, and Take turns them into output-to-input
 * ratios in dB and then clears them, so each report covers the time since the previous Take.
 */
using System;
using System.Text;

namespace PathwayToMiririx.Audio.SteamAudio
{
    /// Per-band energy of the mono input and the stereo output, grouped by distance (`-voiceprobe`). Four bands: below 300 Hz,
    /// 300 Hz-2 kHz, 2-6 kHz, above 6 kHz. Measure() runs on the audio thread, Take() on the main thread.
    public sealed class VoiceProbe
    {
        public static readonly bool On = Array.IndexOf(Environment.GetCommandLineArgs(), "-voiceprobe") >= 0;
        public static readonly string[] BandNames = { "below 300 Hz", "300 Hz-2 kHz", "2-6 kHz", "above 6 kHz" };
        public static readonly string[] DistNames = { "under 8 m", "8-20 m", "20-50 m", "over 50 m" };

        private static readonly object Lock = new object();
        /// <summary>
        /// Indexed as [distance bucket, band], shared by every instance under Lock.
        /// </summary>
        private static readonly double[,] In = new double[4, 4], Out = new double[4, 4];

        private readonly Split _in = new Split(), _l = new Split(), _r = new Split();
        /// <summary>
        /// Scratch energies for one block, cleared at the start of each Measure.
        /// </summary>
        private readonly double[] _ei = new double[4], _eo = new double[4];

        public void Measure(float[] mono, float[] stereo, int frames, float distance)
        {
            Array.Clear(_ei, 0, 4);
            Array.Clear(_eo, 0, 4);
            for (int f = 0; f < frames; f++)
            {
                _in.Add(mono[f], _ei);
                _l.Add(stereo[f * 2], _eo);
                _r.Add(stereo[f * 2 + 1], _eo);
            }

            // Distance 12 falls in bucket 1 (8-20 m).
            int bucket = distance < 8 ? 0 : distance < 20 ? 1 : distance < 50 ? 2 : 3;
            lock (Lock)
                for (int b = 0; b < 4; b++)
                {
                    In[bucket, b] += _ei[b];
                    // Left and right both add into _eo, so halving it gives the average
                    // per-channel energy.
                    Out[bucket, b] += _eo[b] * 0.5;
                }
        }

        public static string Take()
        {
            var sb = new StringBuilder();
            lock (Lock)
            {
                for (int d = 0; d < 4; d++)
                {
                    double e = In[d, 0] + In[d, 1] + In[d, 2] + In[d, 3];
                    // Buckets with no input energy are left out of the report.
                    if (e <= 0) continue;
                    sb.Append($" | {DistNames[d]}:");
                    // The 1e-30 terms avoid log of zero and division by zero. Output at half the
                    // input energy prints -3.0.
                    for (int b = 0; b < 4; b++) sb.Append($" {BandNames[b]} {10.0 * Math.Log10((Out[d, b] + 1e-30) / (In[d, b] + 1e-30)):+0.0;-0.0}");
                    // Top band's share of the bucket's total input energy, in dB.
                    sb.Append($" (share of input {10.0 * Math.Log10(In[d, 3] / e):0} dB air)");
                }

                Array.Clear(In, 0, In.Length);
                Array.Clear(Out, 0, Out.Length);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Second-order low- or high-pass at f with Q 1/√2, its coefficients computed for a fixed
        /// 48000 Hz sample rate whatever the actual output rate is.
        /// </summary>
        private sealed class Bq
        {
            private readonly double b0, b1, b2, a1, a2;
            private double x1, x2, y1, y2;

            public Bq(double f, bool high)
            {
                double w = 2 * Math.PI * f / 48000.0, cs = Math.Cos(w), al = Math.Sin(w) / Math.Sqrt(2), a0 = 1 + al;
                if (high)
                {
                    b0 = (1 + cs) / 2;
                    b1 = -(1 + cs);
                    b2 = (1 + cs) / 2;
                }
                else
                {
                    b0 = (1 - cs) / 2;
                    b1 = 1 - cs;
                    b2 = (1 - cs) / 2;
                }

                b0 /= a0;
                b1 /= a0;
                b2 /= a0;
                a1 = -2 * cs / a0;
                a2 = (1 - al) / a0;
            }

            /// <summary>
            /// Direct form I: the last two inputs and outputs are kept as state.
            /// </summary>
            public double Run(double x)
            {
                double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                return y;
            }
        }

        /// <summary>
        /// Splits one stream into the four bands. Each edge uses two filters in a row, giving a
        /// steeper slope. Below 300 Hz comes from the low pass; the rest is split at 2 kHz, and the
        /// part above 2 kHz is split again at 6 kHz.
        /// </summary>
        private sealed class Split
        {
            private readonly Bq[] f =
            {
                new Bq(300, false), new Bq(300, false), new Bq(300, true), new Bq(300, true),
                new Bq(2000, false), new Bq(2000, false), new Bq(2000, true), new Bq(2000, true),
                new Bq(6000, false), new Bq(6000, false), new Bq(6000, true), new Bq(6000, true),
            };

            /// <summary>
            /// Adds each band's squared output for this sample into e.
            /// </summary>
            public void Add(double x, double[] e)
            {
                double a = f[1].Run(f[0].Run(x));
                double b = f[3].Run(f[2].Run(x));
                double c = f[5].Run(f[4].Run(b)), d = f[7].Run(f[6].Run(b));
                double g = f[9].Run(f[8].Run(d)), h = f[11].Run(f[10].Run(d));
                e[0] += a * a;
                e[1] += c * c;
                e[2] += g * g;
                e[3] += h * h;
            }
        }
    }
}
