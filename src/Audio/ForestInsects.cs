/*
 * Plays insect recordings from the Resources folder through five coroutine patches, each owning
 * one 3D AudioSource on the Environment bus. Attach loads the takes and builds the object, and
 * Start then finds the ears and launches every patch. Each patch loops forever: it moves its
 * source to a random point 5-18 m from the ears, plays a random take at a slightly varied pitch,
 * then waits out the clip plus a 3-12 s gap. Patch indexes _takes and reads _gain, so Attach must
 * set both before Start runs.
 */
using System;
using System.Collections;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Crickets, cicadas, mosquitoes on the forest floor. Patches scattered across it, 5-18 m
    /// from the ears, gaps of 3-12 s. Each take plays at a random bearing with a slight pitch drift.</summary>
    public sealed class ForestInsects : MonoBehaviour
    {
        private const int PATCHES = 5;          // simultaneous, so always the forest around
        private const float NEAR = 5f, FAR = 18f;
        private const float GAP_MIN = 3f, GAP_MAX = 12f;
        private const float VOLUME = 0.45f;

        private AudioClip[] _takes;
        private Transform _ears;

        /// <summary>
        /// Returns null and creates nothing when the folder holds no clips, so callers must cope
        /// with a missing insect layer. gain scales each patch's baseline; for example, gain 2
        /// gives 0.45 × 2 = 0.9.
        /// </summary>
        public static ForestInsects Attach(Transform parent, float gain = 1f)
        {
            var takes = Resources.LoadAll<AudioClip>("Audio/Ambiance/Insects");
            if (takes.Length == 0) return null;
            var go = new GameObject("ForestInsects");
            if (parent != null) go.transform.SetParent(parent, false);
            var fi = go.AddComponent<ForestInsects>();
            fi._takes = takes; fi._gain = gain;
            Debug.Log($"[INSECTS] {takes.Length} takes, {PATCHES} patches on the forest floor");
            return fi;
        }

        private float _gain = 1f;

        private void Start()
        {
            // Prefers OpenAlOutput.Ears and falls back to the first AudioListener. If neither
            // exists, _ears stays null and every patch idles in one-second waits.
            _ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears
                : FindFirstObjectByType<AudioListener>()?.transform;
            for (int i = 0; i < PATCHES; i++) StartCoroutine(Patch(i));
        }

        private IEnumerator Patch(int n)
        {
            var go = new GameObject("InsectPatch_" + n);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false; src.loop = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 2f; src.maxDistance = 30f;
            src.dopplerLevel = 0f;
            src.spatialize = true; src.spatializePostEffects = false;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(VOLUME * _gain);
            var voice = SpatialSource.Ensure(src);
            if (voice != null) voice.ReverbSend = true;

            // The first wait staggers the patches. Patch 3, for example, waits 1-12 s plus 4.5 s,
            // so the patches do not all begin at once.
            yield return new WaitForSeconds(UnityEngine.Random.Range(1f, GAP_MAX) + n * 1.5f); // stagger

            while (true)
            {
                if (_ears == null) { yield return new WaitForSeconds(1f); continue; }
                // all around the ears, a random bearing
                float bearing = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(NEAR, FAR);
                var c = _ears.position;
                // Sin on x and Cos on z put bearing 0 along +z and 90° along +x. The height is a
                // fixed world y of 0.15, whatever the ear height.
                go.transform.position = new Vector3(c.x + Mathf.Sin(bearing) * dist, 0.15f,
                                                    c.z + Mathf.Cos(bearing) * dist);
                src.clip = _takes[UnityEngine.Random.Range(0, _takes.Length)];
                src.pitch = UnityEngine.Random.Range(0.96f, 1.04f);   // natural drift only, 4% each way
                src.Play();
                if (LogBursts) Debug.Log($"[INSECTS] patch {n}: {src.clip.name}, {dist:0} m at {bearing * Mathf.Rad2Deg:0} degrees");
                // Waits for the clip's playing time, which shrinks as pitch rises: a 10 s take at
                // pitch 1.04 lasts about 9.6 s.
                yield return new WaitForSeconds(src.clip.length / src.pitch);
                yield return new WaitForSeconds(UnityEngine.Random.Range(GAP_MIN, GAP_MAX));
            }
        }

        /// <summary>
        /// Burst logging is on only when the process was launched with -selftest. Being a static
        /// readonly field, it is read once.
        /// </summary>
        private static readonly bool LogBursts = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0;
    }
}
