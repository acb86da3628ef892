using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Generic AttachToArena-style helper for a small cluster of random-positioned
    /// looping AudioSources inside an arena. Arenas can call with their own
    /// clip path / count / reverb preset without re-implementing the iteration.
    /// Each source uses Logarithmic rolloff with a modest range so the cluster reads
    /// as "scattered around the floor" rather than a single punctuation source.
    /// </summary>
    public static class WorldScatterAmbience
    {
        /// <summary>
        /// count ≤ 0 leaves an empty root. Each call adds a new root, so calling twice doubles the
        /// cluster.
        /// </summary>
        public static void AttachToArena(
            Transform sceneRoot,
            string clipPath,
            int count = 16,
            float halfExtent = 40f,
            UnityEngine.AudioReverbPreset reverbPreset = AudioReverbPreset.Forest,
            float volumeBaseline = 0.2f,
            float minDistance = 2f,
            float maxDistance = 20f,
            float minY = 0.5f,
            float maxY = 5f,
            float silenceGapMin = 0f,
            float silenceGapMax = 0f)
        {
            var clip = Resources.Load<AudioClip>(clipPath);
            if (clip == null)
            {
                Debug.LogWarning("[WorldScatter] Clip not found at Resources/" + clipPath + " — no ambient scatter.");
                return;
            }

            // Sparse-playback path. When silenceGapMax > 0 each source becomes a one-shot
            // in a coroutine loop (play clip → wait random gap → play again) instead of
            // simultaneously-looping continuous playback. silenceGapMax == 0 (default)
            // keeps the loop-continuous behaviour.
            bool sparse = silenceGapMax > 0.001f;

            var go = new GameObject("WorldScatterAmbience");
            go.transform.SetParent(sceneRoot);
            // Child positions below are set in world space, so the scatter square centres on the
            // world origin wherever sceneRoot sits.
            go.transform.localPosition = Vector3.zero;

            for (int i = 0; i < count; i++)
            {
                // A 2 m margin keeps sources off the edge. With halfExtent 40, x and z fall in
                // [-38, 38].
                float x = Random.Range(-halfExtent + 2f, halfExtent - 2f);
                float z = Random.Range(-halfExtent + 2f, halfExtent - 2f);
                float y = Random.Range(minY, maxY);

                var s = new GameObject("Scatter_" + i);
                s.transform.SetParent(go.transform);
                s.transform.position = new Vector3(x, y, z);

                var src = s.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = minDistance;
                src.maxDistance = maxDistance;
                src.volume = volumeBaseline;
                src.loop = !sparse;
                src.playOnAwake = false;
                // HRTF panning for per-cluster spatial separation.
                src.spatialize = true;
                src.spatializePostEffects = false;
                // No Doppler on arena ambience.
                src.dopplerLevel = 0f;
                // BoundAudioSource binds this source to the "Environment" bus so the
                // environment volume control drives the scatter layer.
                var bound = s.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment";
                bound.SetBaseline(volumeBaseline);
                // The return value is unused, so unlike the wind, scatter sources do not turn on a
                // reverb send.
                SpatialSource.Ensure(src);

                if (sparse)
                {
                    var driver = s.AddComponent<SparsePlaybackDriver>();
                    driver.Source = src;
                    driver.Clip = clip;
                    driver.SilenceGapMin = silenceGapMin;
                    driver.SilenceGapMax = silenceGapMax;
                    driver.Baseline = volumeBaseline;
                    // Stagger so the sources do not all start in sync; first-fire
                    // delay is uniform random in [0, silenceGapMax + clip.length] so
                    // the cluster is sparse from frame 0 rather than slowly thinning.
                    driver.InitialDelay = Random.Range(0f, silenceGapMax + clip.length);
                }
                else
                {
                    // A random offset spreads the looping copies so the same clip does not sound
                    // in unison.
                    src.time = Random.Range(0f, clip.length);
                    src.Play();
                }
            }
        }
    }

    /// <summary>
    /// Drives one AudioSource in sparse-playback mode: one-shot the clip, wait a random
    /// gap, repeat. Started per scatter source by WorldScatterAmbience when silenceGapMax
    /// &gt; 0.
    ///
    /// For clips longer than EXCERPT_THRESHOLD, plays a random 3-6 s excerpt with a
    /// fade in/out instead of the full track, so long clips don't always start from the
    /// same opening. Short clips (≤ EXCERPT_THRESHOLD) play to the end.
    /// </summary>
    public sealed class SparsePlaybackDriver : MonoBehaviour
    {
        public AudioSource Source;
        public AudioClip Clip;
        public float SilenceGapMin;
        public float SilenceGapMax;
        /// <summary>
        /// AttachToArena overwrites this default with its volumeBaseline.
        /// </summary>
        public float Baseline = 0.35f;
        public float InitialDelay;

        private const float EXCERPT_THRESHOLD = 12f;  // longer than this → excerpt path
        private const float EXCERPT_MIN = 3f;
        private const float EXCERPT_MAX = 6f;
        private const float FADE_IN = 0.5f;
        private const float FADE_OUT = 0.8f;

        private BoundAudioSource _bound;

        private void Start()
        {
            // _bound may be null. SetLevel then writes AudioSource.volume directly.
            _bound = GetComponent<BoundAudioSource>();
            StartCoroutine(RunLoop());
        }

        private System.Collections.IEnumerator RunLoop()
        {
            if (InitialDelay > 0f) yield return new WaitForSeconds(InitialDelay);
            while (true)
            {
                // Checked every cycle, so destroying the source or clearing the clip ends the
                // loop.
                if (Source == null || Clip == null) yield break;

                // A clip exactly EXCERPT_THRESHOLD long still plays whole.
                if (Clip.length > EXCERPT_THRESHOLD) yield return PlayExcerpt();
                else { Source.Play(); yield return new WaitForSeconds(Clip.length); }

                // With SilenceGapMin 0 a gap can be near zero, so plays may run back to back.
                var gap = Random.Range(SilenceGapMin, SilenceGapMax);
                yield return new WaitForSeconds(gap);
            }
        }

        private System.Collections.IEnumerator PlayExcerpt()
        {
            float len = Random.Range(EXCERPT_MIN, EXCERPT_MAX);
            // For a 20 s clip and a 5 s excerpt, the start falls in [0, 14.9]. Clips over 12 s
            // keep this range positive since len ≤ 6.
            Source.time = Random.Range(0f, Clip.length - len - 0.1f);
            SetLevel(0f);
            Source.Play();
            float t = 0f;
            while (t < len)
            {
                t += Time.deltaTime;
                // Fade-in and fade-out multiply. With len 4, t 0.25 gives 0.5·1 = 0.5 and t 3.6
                // gives 1·0.5 = 0.5.
                float k = Mathf.Min(1f, t / FADE_IN) * Mathf.Min(1f, (len - t) / FADE_OUT);
                SetLevel(Mathf.Clamp01(k));
                yield return null;
            }
            Source.Stop();
            // The short-clip path never sets the level, so it has to be back at Baseline here.
            SetLevel(1f);  // restore full level before the next fade
        }

        // Drive volume through BoundAudioSource when bound so the bus doesn't
        // stomp the fade multiplier; falls back to direct AudioSource.volume when
        // the source isn't bound.
        private void SetLevel(float k)
        {
            if (_bound != null) _bound.SetBaseline(Baseline * k);
            else Source.volume = Baseline * k;
        }
    }
}
