using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Per-AudioSource static makeup gain with a soft limit. Every sample is raised by
    /// BOOST_DB and then passed through a soft knee so a boosted utterance never clips.
    /// The gain is applied to every channel alike, so it never pans.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class VoiceGainFilter : MonoBehaviour
    {
        /// <summary>
        /// 6 dB gives a linear gain of 10^(6/20), about 1.995, so a full-scale input lands near 2.0
        /// before the knee.
        /// </summary>
        public const float BOOST_DB = 6.0f;

        /// <summary>Linear gain for BOOST_DB.</summary>
        private static readonly float Gain = Mathf.Pow(10.0f, BOOST_DB / 20.0f);

        // Soft-limit knee: loudness below this is linear (no coloration); above it the
        // excess is put through an exponential curve, which continues to rise but can
        // never exceed 1.0. For boosted signals this bends the crest of each peak rather
        // than clipping it flat.
        private const float KNEE = 0.8f;

        /// <summary>
        /// Samples are interleaved, but every sample gets the same curve, so the channel count
        /// never matters.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; i++)
            {
                float s = data[i] * Gain;

                float m = Mathf.Abs(s);
                if (m > KNEE)
                {
                    float over = m - KNEE;
                    float room = 1.0f - KNEE;
                    // With KNEE 0.8 the room is 0.2. An input of 0.8 becomes 1.596, the excess
                    // 0.796 maps to about 0.996, and the result stays below 1.0.
                    m = KNEE + room * (1.0f - Mathf.Exp(-over / room));
                    // Sign is restored after shaping the magnitude, so negative peaks bend the
                    // same way as positive ones.
                    s = Mathf.Sign(s) * m;
                }

                data[i] = s;
            }
        }
    }
}
