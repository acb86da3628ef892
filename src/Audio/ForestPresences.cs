using System.Linq;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Distant presences over the forest: every recording in the presences folder loops from
    /// its own bearing, 70 m out and high over the canopy, with Logarithmic rolloff. The Vocal Lament
    /// wanders and chants; the others drift in the canopy and grow louder near the village.</summary>
    public static class ForestPresences
    {
        private const float DISTANCE = 70f;   // each at its own bearing
        private const float HEIGHT = 17f;     // over the canopy
        private const string Folder = "Audio/Ambiance/Presences";
        public const float SourceVolume = 0.238f;       // base level of every presence before its trim
        private const float MinDist = 15f, MaxDist = 170f;
        private const string SPIRIT = "Miririx_Forest_Vocal_Lament";     // the presence that wanders and chants
        /// <summary>
        /// Clips are sorted by name like in Attach, then kept only if the name contains "Tribal".
        /// These levels leave out Attach's gain.
        /// </summary>
        public static System.Collections.Generic.List<float> VillageVolumes() =>
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(Resources.LoadAll<AudioClip>(Folder), c => c.name))
                .Where(c => c.name.Contains("Tribal")).Select(c => SourceVolume *
                    (TrimDb.TryGetValue(c.name, out float db) ? Mathf.Pow(10f, db / 20f) : 1f)).ToList();

        /// <summary>
        /// These match MinDist and MaxDist, the range given to every presence source.
        /// </summary>
        public const float VillageMinDist = MinDist, VillageMaxDist = MaxDist;

        /// <summary>
        /// Bearings are indexed over the full sorted list, as in Attach, so each site matches its
        /// presence. Height is 0 and drift is ignored.
        /// </summary>
        public static System.Collections.Generic.List<Vector3> VillageSites() =>
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(Resources.LoadAll<AudioClip>(Folder), c => c.name))
            is AudioClip[] clips
                ? System.Linq.Enumerable.Range(0, clips.Length).Where(i => clips[i].name.Contains("Tribal"))
                    .Select(i => { float a = Bearings[i % Bearings.Length] * Mathf.Deg2Rad;
                        return new Vector3(Mathf.Sin(a) * DISTANCE, 0f, Mathf.Cos(a) * DISTANCE); }).ToList()
                : new System.Collections.Generic.List<Vector3>();

        // per-role trims, in dB
        private static readonly System.Collections.Generic.Dictionary<string, float> TrimDb =
            new() {
                { "Presence_Of_Tribal_Remnants", 0f },
                { "Miririx_Forest_Tribal_Remnants", 6f },
                { "Miririx_Forest_Vocal_Lament", 4f },

            };

        /// <summary>
        /// Bearings repeat every four clips, so a fifth clip would share the first clip's 45 degree
        /// bearing.
        /// </summary>
        private static readonly float[] Bearings = { 45f, 225f, 135f, 315f };

        public static GameObject Attach(Transform parent, float gain = 1f)
        {
            // Sorting by name fixes which clip gets which bearing. It also keeps VillageVolumes
            // and VillageSites in step with Attach.
            var clips = Resources.LoadAll<AudioClip>(Folder).OrderBy(c => c.name).ToArray();
            if (clips.Length == 0) return null;
            var root = new GameObject("ForestPresences");
            if (parent != null) root.transform.SetParent(parent, false);
            for (int i = 0; i < clips.Length; i++)
            {
                float a = Bearings[i % Bearings.Length] * Mathf.Deg2Rad;
                // At 45 degrees, sin and cos are both 0.707, which puts the presence at (49.5, 17,
                // 49.5).
                var pos = new Vector3(Mathf.Sin(a) * DISTANCE, HEIGHT, Mathf.Cos(a) * DISTANCE);
                var go = new GameObject("Presence_" + clips[i].name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = pos;
                // all but the spirit sway in the canopy; the spirit wanders instead
                   if (clips[i].name != SPIRIT)
                    go.AddComponent<CanopyDrift>().Home = pos;
                var src = go.AddComponent<AudioSource>();
                src.clip = clips[i]; src.loop = true; src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = MinDist; src.maxDistance = MaxDist;
                   // A trim of 6 dB multiplies by about 1.995, so 0.238 becomes about 0.475 at
                   // gain 1. Names without a trim keep 0.238.
                   float v = SourceVolume * gain *
                    (TrimDb.TryGetValue(clips[i].name, out float db) ? Mathf.Pow(10f, db / 20f) : 1f);
                src.volume = v;
                src.dopplerLevel = 0f;
                src.spatialize = true; src.spatializePostEffects = false;
                var pb = go.AddComponent<BoundAudioSource>();
                pb.Bus = "Environment";
                pb.SetBaseline(v);
                    var voice = SpatialSource.Ensure(src);
                    if (voice != null) voice.ReverbSend = true;
                // A random start point keeps loops of similar length from playing in phase.
                src.time = Random.Range(0f, clips[i].length);   // start somewhere in the loop
                src.Play();
                // all but the spirit grow louder near the village
                if (clips[i].name != SPIRIT) VillageCuriosity.Attach(go, go.transform.position, v);
                if (clips[i].name == SPIRIT)
                {
                    var chant = go.AddComponent<SpiritChant>();
                    chant.Source = src;
                    var wander = go.AddComponent<SpiritWander>();
                    wander.Home = pos; wander.Chant = chant;
                    go.AddComponent<SpiritWisp>().Chant = chant;
                }
            }
            Debug.Log($"[PRESENCES] {clips.Length} distant presence(s) over the canopy");
            return root;
        }
    }
}
