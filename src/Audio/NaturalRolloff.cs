using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Gives a 3D source an inverse-distance rolloff that fades to silence over the last part
    /// of its range, so it ends at maxDistance instead of hanging on. Linear sources are left alone.</summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class NaturalRolloff : MonoBehaviour
    {
        private const float FADE_SPAN = 0.3f;   // share of the range the fade-out takes
        private const int KEYS = 24;

        private void Start()
        {
            var src = GetComponent<AudioSource>();
            // Sources mostly 2D (spatialBlend below 0.5) and Linear ones keep their rolloff.
            if (src == null || src.spatialBlend < 0.5f) return;
            if (src.rolloffMode == AudioRolloffMode.Linear) return;
            Apply(src);
        }

        public static void Apply(AudioSource src)
        {
            float max = Mathf.Max(src.maxDistance, 0.01f);
            // min is kept at least 0.01 and no more than max, so min / dist never divides by zero.
            float min = Mathf.Clamp(src.minDistance, 0.01f, max);
            var curve = new AnimationCurve();
            for (int i = 0; i <= KEYS; i++)
            {
                float k = i / (float)KEYS;
                // x is distance as a share of maxDistance. Squaring puts the second key at 1/576,
                // close to the source.
                float x = k * k;                   // keys packed close to the source, where the curve bends
                float dist = x * max;
                float inverse = dist <= min ? 1f : min / dist;
                float fadeFrom = 1f - FADE_SPAN;
                // The fade starts at x = 0.7. At x = 0.85, SmoothStep is 0.5, halving the
                // inverse-distance gain.
                float fade = x <= fadeFrom ? 1f : Mathf.SmoothStep(1f, 0f, (x - fadeFrom) / FADE_SPAN);
                curve.AddKey(new Keyframe(x, inverse * fade));
            }
            // Weight 0 smooths each key's tangents so the curve has no kinks between keys.
            for (int i = 0; i < curve.length; i++) curve.SmoothTangents(i, 0f);
            src.rolloffMode = AudioRolloffMode.Custom;
            src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
        }
    }
}
