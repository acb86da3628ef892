/*
 * Reads a clip's samples once into a loudness envelope of one value per 50 ms window, scaled 0 to
 * 1 over a 30 dB range below its loudest window. Each frame it eases Level toward the envelope
 * value at the playback position. Level heads toward 0 while the source is stopped, and toward 1
 * when no envelope exists.
 */
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    internal sealed class SpiritChant : MonoBehaviour
    {
        public AudioSource Source;
        public float Level { get; private set; }

        private float[] _env;
        private const int RATE = 20;

        private void Start()
        {
            var clip = Source != null ? Source.clip : null;
            if (clip == null)
                return;
            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0))
            {
                Debug.LogWarning("[SPIRIT] could not read the lament; movement stays steady");
                return;
            }
            // Counts samples per window across interleaved channels: 44100 Hz stereo gives
            // 44100*2/20 = 4410 values, or 50 ms. Samples after the last full window are never
            // read.
            var window = clip.frequency * clip.channels / RATE;
            _env = new float[Mathf.Max(1, data.Length / window)];
            var peak = 1e-6f;
            for (var w = 0; w < _env.Length; w++)
            {
                double sum = 0;
                for (var i = w * window; i < (w + 1) * window; i++)
                    sum += data[i] * data[i];
                _env[w] = Mathf.Sqrt((float)(sum / window));
                peak = Mathf.Max(peak, _env[w]);
            }
            for (var w = 0; w < _env.Length; w++)
                _env[w] = Mathf.Clamp01(1f + 20f * Mathf.Log10(_env[w] / peak + 1e-9f) / 30f);
            var singing = 0;
            foreach (var v in _env)
                if (v > 0.5f)
                    singing++;
            Debug.Log($"[SPIRIT] chant read: singing {100 * singing / _env.Length}% of the lament");
        }

        private void Update()
        {
            var target = 1f;
            if (_env != null && Source != null && Source.clip != null)
            {
                var t = Mathf.FloorToInt(Source.timeSamples / (float)Source.clip.frequency * RATE);
                target = Source.isPlaying ? _env[Mathf.Clamp(t, 0, _env.Length - 1)] : 0f;
            }
            // Lerping by 1 - exp(-4 dt) keeps the easing independent of frame rate, closing about
            // 6% of the gap per frame at 60 fps.
            Level = Mathf.Lerp(Level, target, 1f - Mathf.Exp(-Time.deltaTime * 4f));
        }
    }
}
