/*
 * Boosts one narrow band on every channel of an AudioSource's own signal in place, with
 * coefficients fixed once in Awake from the output sample rate.
 */
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// A narrow +GainDb peaking biquad on the native signal path, for sources
    /// whose overhead cue the native panner flattens.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class OverheadCue : MonoBehaviour
    {
        public float FreqHz = 8000f, GainDb = 8f, Q = 1.2f;

        /// <summary>
        /// Each channel keeps its own last two inputs and outputs, for up to eight channels; any
        /// channel past the eighth passes through untouched.
        /// </summary>
        readonly float[] _x1 = new float[8], _x2 = new float[8], _y1 = new float[8], _y2 = new float[8];
        float _b0, _b1, _b2, _a1, _a2;

        /// <summary>
        /// Design runs only here, so changing FreqHz, GainDb or Q afterwards has no effect until
        /// the component wakes again.
        /// </summary>
        void Awake() => Design(AudioSettings.outputSampleRate);

        void Design(int sr)
        {
            // A is the square root of the linear gain: the default 8 dB gives A = 10^0.2 ≈ 1.585.
            float A = Mathf.Pow(10f, GainDb / 40f);
            float w = 2f * Mathf.PI * FreqHz / sr;
            float alpha = Mathf.Sin(w) / (2f * Q), cos = Mathf.Cos(w);
            float a0 = 1f + alpha / A;
            _b0 = (1f + alpha * A) / a0;
            _b1 = -2f * cos / a0;
            _b2 = (1f - alpha * A) / a0;
            _a1 = -2f * cos / a0;
            _a2 = (1f - alpha / A) / a0;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            int ch = Mathf.Min(channels, 8);
            for (int i = 0; i < data.Length; i++)
            {
                int c = i % channels;
                if (c >= ch) continue;
                float x = data[i];
                float y = _b0 * x + _b1 * _x1[c] + _b2 * _x2[c] - _a1 * _y1[c] - _a2 * _y2[c];
                _x2[c] = _x1[c]; _x1[c] = x;
                _y2[c] = _y1[c]; _y1[c] = y;
                data[i] = y;
            }
        }
    }
}
