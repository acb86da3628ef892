using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Hearable 360 bed: a cluster of independent spatial sources (NOT one loop split
    /// across speakers), all going through the 3D/HRTF spatializer, each started at its
    /// own phase of the clip.
    /// The room bed puts one speaker along each axis around the listener; the forest bed
    /// is a ring of six that follows the listener's position.
    /// </summary>
    public static class DirectionalAmbienceRig
    {
        private const string ROOM_TONE_CLIP = "Audio/Ambiance/Smooth Background Noise from above";

        // Kept low: present, not leading.
        public const float DirectionalBaselineVolume = 0.10f;
        const float FOREST_RADIUS = 10f;
        public const float ForestBedVolume = 0.07f;

        public static void AttachToListener()
        {
            AudioListener listener = Object.FindFirstObjectByType<AudioListener>();
            if (listener == null) { Debug.LogWarning("[DirAmbience] No AudioListener found in scene; directional bed disabled."); return; }
            // Only one rig is built. Any active object already named "DirectionalAmbienceRig"
            // blocks a second one.
            if (GameObject.Find("DirectionalAmbienceRig") != null) return;

            AudioClip clip = Resources.Load<AudioClip>(ROOM_TONE_CLIP);
            if (clip == null) { Debug.LogWarning($"[DirAmbience] Clip missing at Resources/{ROOM_TONE_CLIP}."); return; }

            var rig = new GameObject("DirectionalAmbienceRig");
            // Placed once at the listener's position. No follower is added, so this bed stays put.
            rig.transform.position = listener.transform.position;
            rig.transform.rotation = Quaternion.identity;
            SpawnRing(rig.transform, clip, RoomSlots, DirectionalBaselineVolume, 3f, 30f);
        }

        public static void AttachForestBed(string clipPath)
        {
            AudioListener listener = Object.FindFirstObjectByType<AudioListener>();
            if (listener == null || GameObject.Find("ForestBed360") != null) return;
            AudioClip clip = Resources.Load<AudioClip>(clipPath);
            if (clip == null) { Debug.LogWarning($"[DirAmbience] Clip missing at Resources/{clipPath}."); return; }

            var pts = new Vector3[6];
            for (int i = 0; i < pts.Length; i++)
            {
                float a = i * 60f * Mathf.Deg2Rad;
                // Even slots are raised to 10 m and odd slots sit at 2 m. Slot 0 is at (0, 10,
                // 10), slot 1 at (8.66, 2, 5).
                float y = (i % 2 == 0) ? 10f : 2f;
                pts[i] = new Vector3(Mathf.Sin(a) * FOREST_RADIUS, y, Mathf.Cos(a) * FOREST_RADIUS);
            }

            // The rig has no parent, so it lives at the scene root, and the name check above finds
            // it.
            var rig = new GameObject("ForestBed360"); rig.AddComponent<FollowPositionOnly>().Target = listener.transform;
            SpawnRing(rig.transform, clip, pts, ForestBedVolume, 12f, 60f);
        }

        // Room tone is directionless: one speaker above, below, left, right, ahead and behind.
        private static readonly Vector3[] RoomSlots =
        {
            new Vector3(0f, 3f, 0f), new Vector3(0f, -3f, 0f),
            new Vector3(-8f, 0f, 0f), new Vector3(8f, 0f, 0f),
            new Vector3(0f, 0f, 8f), new Vector3(0f, 0f, -8f)
        };

        private static void SpawnRing(Transform rig, AudioClip clip, Vector3[] offsets, float baseline, float minDist, float maxDist)
        {
            // One seed is shared by the whole ring. It sets the phase offsets relative to each
            // other.
            float seed = Random.Range(0f, clip.length);

            for (int i = 0; i < offsets.Length; i++)
            {
                var go = new GameObject($"BedSource_{i}");
                go.transform.SetParent(rig, false);
                go.transform.localPosition = offsets[i];

                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = minDist;
                src.maxDistance = maxDist;
                src.dopplerLevel = 0f;
                src.volume = baseline;
                src.spatialize = true;
                src.spatializePostEffects = false;
                // Bus bookkeeping for the mix.
                var bound = go.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment";
                bound.SetBaseline(baseline);
                ISpatialVoice sv = SpatialSource.Ensure(src);
                // Beds skip the reverb send. The city spots turn it on.
                if (sv != null) { sv.ReverbSend = false; }

                // Each source starts (i/N) of a clip length further on from a shared random
                // seed, so the copies of one loop never play in phase.
                src.time = Mathf.Repeat(seed + (clip.length * i / offsets.Length), clip.length);
                src.Play();
            }
        }
    }

    // Position-only follower: takes the target's position but not its rotation, so the
    // 360 bed stays world-oriented while the player turns their head.
    internal sealed class FollowPositionOnly : MonoBehaviour
    {
        public Transform Target;
        void LateUpdate()
        {
            // With no target the follower keeps its last position.
            if (Target == null) return;
            // Rotation is forced back to identity every frame, not just left alone.
            transform.SetPositionAndRotation(Target.position, Quaternion.identity);
        }
    }
}
