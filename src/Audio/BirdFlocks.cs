using System;
using System.Linq;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// The sky, by compass point. Four flocks sit overhead — Front, Right, Back, Left — at a
    /// fixed distance and height around the listener, on a rig that follows the listener's
    /// position only.
    /// </summary>
    public static class BirdFlocks
    {
        /// <summary>
        /// In metres from the rig. Rolloff starts at 10 m and ends at 60 m, and the flocks sit 30 m
        /// out, so they are already attenuated.
        /// </summary>
        private const float DISTANCE = 30f, HEIGHT = 15f;
        private const float VOLUME = 0.5f;
        private const float MIN_DIST = 10f, MAX_DIST = 60f;

        public static GameObject Attach(Transform parent, float gain = 1f)
        {
            var clips = Resources.LoadAll<AudioClip>("Audio/Ambiance/BirdFlocks");
            // With no clips nothing is built and the caller gets null.
            if (clips.Length == 0) return null;

            // Prefers OpenAlOutput.Ears and falls back to the first AudioListener. With neither,
            // no rig is built.
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            if (ears == null) return null;

            var rig = new GameObject("BirdFlocks");
            if (parent != null) rig.transform.SetParent(parent, false);

            var follow = rig.AddComponent<FollowPositionOnly>();
            follow.Target = ears;

            int spots = 0;
            // Clips are matched by exact name and missing ones are skipped, so spots can be fewer
            // than four.
            foreach (var (name, angleDeg) in Flocks)
            {
                var clip = clips.FirstOrDefault(c => c.name == name);
                if (clip == null) continue;

                float a = angleDeg * Mathf.Deg2Rad;
                // 0° is +Z and 90° is +X. Example: 90° gives (30, 15, 0).
                var pos = new Vector3(Mathf.Sin(a) * DISTANCE, HEIGHT, Mathf.Cos(a) * DISTANCE);
                var go = new GameObject(name);
                // Keeps local coordinates, so pos is relative to the rig.
                go.transform.SetParent(rig.transform, false);
                go.transform.localPosition = pos;
                // A flock drifts around its spot rather than sitting at a constant heading.
                go.AddComponent<FlockDrift>().Home = pos;

                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = MIN_DIST;
                src.maxDistance = MAX_DIST;
                // No Doppler: the flocks are near-stationary, so a pitch shift is an artifact.
                src.dopplerLevel = 0f;
                src.spatialize = true;
                src.spatializePostEffects = false;
                // Example: gain 1 gives 0.5 before the bus is applied.
                float linear = VOLUME * gain;
                src.volume = linear;

                var bound = go.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment";
                // AddComponent already ran Awake, which took linear from src.volume; this call
                // sets it explicitly and reapplies it with the bus.
                bound.SetBaseline(linear);
                var voice = SpatialSource.Ensure(src);
                if (voice != null) voice.ReverbSend = true;

                // Stagger the loops so the flocks do not play in step.
                src.time = name.Contains("Right") ? clip.length * 0.5f
                         : name.Contains("Front") ? 0f
                         : UnityEngine.Random.Range(0f, clip.length);
                // Started after time is set, so each loop begins at its offset.
                src.Play();
                spots++;
            }

            Debug.Log($"[BIRDS] {spots} flocks at the compass points");
            return rig;
        }

        private static readonly (string name, float angle)[] Flocks =
        {
            ("BirdFlock_Front_Above", 0f),
            ("BirdFlock_Right_Above", 90f),
            ("BirdFlock_Back_Above", 180f),
            ("BirdFlock_Left_Above", 270f),
        };
    }

    /// <summary>A flock drifts a few metres around its spot, so that its direction and
    /// distance are not constant.</summary>
    internal sealed class FlockDrift : MonoBehaviour
    {
        public Vector3 Home;
        float _seed;

        /// <summary>
        /// A different seed per flock, so their drift paths differ.
        /// </summary>
        void Awake() { _seed = UnityEngine.Random.Range(0f, 100f); }
        void Update()
        {
            // t grows by 0.03 per second, so the drift is slow. Offsets reach about ±4 m across
            // and ±1.5 m in height.
            float t = Time.time * 0.03f;
            transform.localPosition = Home + new Vector3(
                (Mathf.PerlinNoise(_seed, t) - 0.5f) * 8f,
                (Mathf.PerlinNoise(_seed + 10f, t) - 0.5f) * 3f,
                (Mathf.PerlinNoise(_seed + 20f, t) - 0.5f) * 8f);
        }
    }
}
