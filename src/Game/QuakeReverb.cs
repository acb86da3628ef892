using System;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// A small room you can feel, for the dungeon corridors. Every voice and
    /// hit that passes through a QuakeSend is mirrored into it, and this puts
    /// back a short bright echo.
    ///
    /// A Schroeder reverb: eight parallel feedback delays for density, then
    /// four all-pass diffusers to smear them. The all-pass is what makes it
    /// sound like a room instead of one dry echo. 2.6 seconds of RT60 is live
    /// enough to hear, short enough that a sentence of narration still lands
    /// on top of it.
    ///
    /// Stereo in and out: each channel has its own delay lines, the right's a
    /// little longer, so the tail is wider than the signal that fed it.
    /// </summary>
    public sealed class QuakeReverb : MonoBehaviour
    {
        // SIZE scales every line; RT60 sets how fast the tail decays.
        private const float RT60 = 2.6f;
        /// <summary>
        /// The wet signal is scaled by WET_RATIO × WET_GAIN, 0.25 × 2.87 ≈ 0.72, on each channel
        /// before the mid/side step.
        /// </summary>
        private const float WET_RATIO = 0.25f;
        private const float DAMP = 0.18f;
        private const float SIZE = 1.7f;
        private const float PREDELAY_MS = 35f;
        // Stereo width of the tail
        private const float WIDTH = 1.7f;
        private const float WET_GAIN = 2.87f;

        // The line lengths are tuned for 44.1k, so every one is scaled by the
        // actual rate. The right channel's are longer by SPREAD so the two are
        // never the same comb.
        private static readonly int[] Combs = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
        /// <summary>
        /// These are the left all-pass lengths. The right channel's are longer by SPREAD, and all
        /// are scaled by the same factor as the combs.
        /// </summary>
        private static readonly int[] Alls = { 556, 441, 341, 225 };
        private const int SPREAD = 140;

        /// <summary>
        /// Indexed ch * 8 + i. _ci holds each line's read/write position and wraps at the line's
        /// own length.
        /// </summary>
        private readonly float[][] _cb = new float[16][]; // 0..7 left, 8..15 right
        /// <summary>
        /// Indexed ch * 4 + i, with 0..3 left and 4..7 right.
        /// </summary>
        private readonly float[][] _ab = new float[8][];
        private readonly int[] _ci = new int[16];
        private readonly int[] _ai = new int[8];
        private readonly float[] _cf = new float[16]; // feedback from RT60
        private readonly float[] _cs = new float[16]; // damping state
        private readonly float[] _wet = new float[2];
        /// <summary>
        /// Interleaved L/R, so it is twice the per-channel length. At 48000 Hz, 35 ms is 1680
        /// frames, so the buffer holds 3360 floats.
        /// </summary>
        private float[] _pre;
        private int _pi;

        // The sends come in from other sources' filters and this one reads
        // them on the mixer's thread, so the signal is handed across in a
        // plain double buffer, swapped once per block.
        private static float[] _write = new float[2048];
        private static float[] _read = new float[2048];

        internal static void Send(float[] data, int channels)
        {
            // With no room playing, nothing swaps or clears the buffer, so sends are dropped
            // rather than piled up.
            if (_live == null)
            {
                return;
            }
            var w = _write;
            // Counts frames, not floats, and caps them at the buffer's 1024.
            int n = Math.Min(data.Length / channels, w.Length / 2);
            for (int i = 0; i < n; i++)
            {
                float l = data[i * channels];
                // A mono send feeds both sides equally.
                float r = channels > 1 ? data[i * channels + 1] : l;
                // Added, so every send in the same block is summed into one input.
                w[i * 2] += l;
                w[i * 2 + 1] += r;
            }
        }

        /// <summary>
        /// Start the room, or hand back the one that is already playing.
        /// </summary>
        public static QuakeReverb Begin()
        {
            if (_live != null)
            {
                return _live;
            }
            // Awake runs inside AddComponent and sets _live, so a second Begin sees this one at
            // once.
            var go = new GameObject("QuakeReverb");
            var src = go.AddComponent<AudioSource>();
            // There has to be a clip playing for OnAudioFilterRead to be
            // driven: a second of silence, looped, and the reverb is
            // generated entirely in the filter.
            src.clip = AudioClip.Create("QuakeReverbSilence", 48000, 1,
                48000, false);
            src.loop = true;
            // 2D, so the room's level never depends on where the listener stands.
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.volume = 1f;
            var rv = go.AddComponent<QuakeReverb>();
            src.Play();
            return rv;
        }

        /// <summary>Let the tail finish, then stop paying for the filter.</summary>
        public void End(float after)
        {
            // OnDestroy then clears _live, and later sends are dropped.
            UnityEngine.Object.Destroy(gameObject, after);
        }

        private void Awake()
        {
            // The rate is fixed at 48000 here, not read from the output. The pre-delay and every
            // line length assume it. k = 48000 / 44100 × 1.7 ≈ 1.850.
            int rate = 48000;
            float k = rate / 44100f * SIZE;
            _pre = new float[Mathf.RoundToInt(rate * PREDELAY_MS / 1000f) * 2];
            for (int ch = 0; ch < 2; ch++)
            {
                for (int i = 0; i < 8; i++)
                {
                    // With k ≈ 1.850, the first left comb is round(1116 × 1.850) = 2065 samples
                    // and its right twin is round(1256 × 1.850) = 2324. The 2065-sample line gets
                    // a feedback of 10^(−3·2065 / (48000·2.6)) ≈ 0.892.
                    int len = Mathf.RoundToInt((Combs[i] + ch * SPREAD) * k);
                    _cb[ch * 8 + i] = new float[len];
                    // g = 10^(-3 t / RT60), the standard feedback gain for a
                    // given decay time
                    _cf[ch * 8 + i] = Mathf.Pow(10f, -3f * len / (rate * RT60));
                }
                for (int i = 0; i < 4; i++)
                {
                    _ab[ch * 4 + i] = new float[Mathf.RoundToInt((Alls[i] + ch * SPREAD) * k)];
                }
            }
            // Two instances would share the two static buffers; only one can
            // exist at a time and Begin hands that one back.
            Array.Clear(_write, 0, _write.Length);
            // Both buffers start from silence. Whatever was left in them would otherwise play once
            // into the new room.
            Array.Clear(_read, 0, _read.Length);
            // Set last, so Send only starts accumulating once the lines exist.
            _live = this;
        }

        private void OnDestroy()
        {
            if (_live == this)
            {
                _live = null;
            }
        }

        /// <summary>
        /// Written on the main thread and read by Send on the audio thread.
        /// </summary>
        private static volatile QuakeReverb _live;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Swap the buffers, then work only from the one nothing writes to
            var input = _write;
            _write = _read;
            _read = input;
            // The next block's sends add with +=, so they must start from zero.
            Array.Clear(_write, 0, _write.Length);

            // Capped at 1024 frames. Frames past that get no reverb.
            int n = Math.Min(data.Length / channels, input.Length / 2);
            for (int s = 0; s < n; s++)
            {
                for (int ch = 0; ch < 2; ch++)
                {
                    // Pre-delay: take the old sample, put the new one in its
                    // place
                    float delayed = _pre[_pi + ch];
                    _pre[_pi + ch] = input[s * 2 + ch];

                    // The input enters the combs at 0.015 of its level. Eight combs with feedback
                    // near 0.89 all sum it.
                    float si = delayed * 0.015f;
                    float wet = 0f;
                    // Parallel combs, each with its own damper in the
                    // feedback
                    for (int i = 0; i < 8; i++)
                    {
                        int idx = ch * 8 + i;
                        var line = _cb[idx];
                        int p = _ci[idx];
                        float v = line[p];
                        // A one-pole low-pass inside the feedback keeps 18% of its last value, so
                        // highs die faster than lows each time round.
                        _cs[idx] = v * (1f - DAMP) + _cs[idx] * DAMP;
                        line[p] = si + _cs[idx] * _cf[idx];
                        _ci[idx] = p + 1 == line.Length ? 0 : p + 1;
                        wet += v;
                    }
                    // Series all-passes: the diffusion
                    for (int i = 0; i < 4; i++)
                    {
                        int idx = ch * 4 + i;
                        var line = _ab[idx];
                        int p = _ai[idx];
                        float v = line[p];
                        // An all-pass with gain 0.5: the line stores input plus half the delayed
                        // sample, and the output is the delayed sample minus the input.
                        line[p] = wet + v * 0.5f;
                        wet = v - wet;
                        _ai[idx] = p + 1 == line.Length ? 0 : p + 1;
                    }
                    _wet[ch] = wet * WET_RATIO * WET_GAIN;
                }
                // Advances one interleaved frame after both channels. It wraps at 3360, which is
                // 1680 frames, or 35 ms.
                _pi += 2;
                if (_pi >= _pre.Length)
                {
                    _pi = 0;
                }

                // Mid/side, with the side widened
                float m = (_wet[0] + _wet[1]) * 0.5f;
                // d = 0.85 (L − R), so the left output is 0.5(L + R) + 0.85(L − R) = 1.35 L − 0.35
                // R. The sides are pushed apart.
                float d = (_wet[0] - _wet[1]) * 0.5f * WIDTH;
                if (channels > 1)
                {
                    // Added to what is already there, never replacing it
                    data[s * channels] += m + d;
                    data[s * channels + 1] += m - d;
                }
                else
                {
                    // Mono output gets only the mid. The side difference has nowhere to go.
                    data[s * channels] += m;
                }
            }
        }
    }

    /// <summary>
    /// The send half: attach it to whatever should be heard in the corridor,
    /// and its audio is added into the QuakeReverb that is playing.
    /// </summary>
    public sealed class QuakeSend : MonoBehaviour
    {
        public static void Add(GameObject go)
        {
            // At most one per object. A second send would sum the same audio into the room twice.
            if (go != null && go.GetComponent<QuakeSend>() == null)
            {
                go.AddComponent<QuakeSend>();
            }
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Runs on the audio thread for this source. data is only read, so the source still
            // plays dry as before.
            QuakeReverb.Send(data, channels);
        }
    }
}
