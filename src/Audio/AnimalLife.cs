using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// The animal and village life sounds of the world.
    ///
    /// Two kinds of sound:
    /// <list type="bullet">
    /// <item><description><b>Room tone</b> — looping beds placed in the world,
    /// on the Environment bus.</description></item>
    /// <item><description><b>Events</b> — one-shot calls at random
    /// intervals, played only while the player is in earshot.</description></item>
    /// </list>
    /// </summary>
    public static class AnimalLife
    {
        const string DIR = "Audio/Ambiance/Animals/";

        static readonly Dictionary<string, AudioClip[]> _pools = new Dictionary<string, AudioClip[]>();

        /// <summary>
        /// Loads family_1, family_2 and so on until the first missing number. A gap in the
        /// numbering hides every clip after it.
        /// </summary>
        public static AudioClip[] Pool(params string[] families)
        {
            var all = new List<AudioClip>();
            foreach (var f in families)
            {
                AudioClip[] found;
                if (!_pools.TryGetValue(f, out found))
                {
                    var list = new List<AudioClip>();
                    for (int i = 1; ; i++)
                    {
                        var c = Resources.Load<AudioClip>($"{DIR}{f}_{i}");
                        if (c == null) break;
                        list.Add(c);
                    }
                    // Empty results are cached too, so a missing family is not searched again.
                    // Naming a family twice doubles its weight in the pool.
                    _pools[f] = found = list.ToArray();
                }
                all.AddRange(found);
            }
            return all.ToArray();
        }

        const string LIFE_DIR = "Audio/Ambiance/VillageLife/";

        // Shop bells: four different bells, not one sound on a timer.
        public static readonly string[] ShopBells =
            { "Shop_Bell_1", "Shop_Bell_2", "Shop_Bell_3", "Shop_Bell_4" };

        /// <summary>
        /// A room tone loop, started at a random point, on the Environment bus.
        /// </summary>
        public static AudioSource Bed(Transform parent, string name,
                                      Vector3 at, string clipName,
                                      float vol, float min, float max)
        {
            var clip = Resources.Load<AudioClip>(DIR + clipName);
            if (clip == null) { Debug.LogWarning("[ANIMALS] no sound for " + name); return null; }
            var src = Make(parent, name, at, vol, min, max);
            src.clip = clip;
            src.loop = true;
            // Starting at a random point up to 90% of the way in keeps beds that use the same clip
            // out of step.
            src.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            src.Play();
            return src;
        }

        /// <summary>A room tone loop of the village's own life (the shop bells).</summary>
        public static AudioSource LifeBed(Transform parent, string name,
                                          Vector3 at, string clipName,
                                          float vol, float min, float max)
        {
            var clip = Resources.Load<AudioClip>(LIFE_DIR + clipName);
            if (clip == null) { Debug.LogWarning("[VILLAGE LIFE] no sound for " + name); return null; }
            var src = Make(parent, name, at, vol, min, max);
            src.clip = clip;
            src.loop = true;
            src.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            src.Play();
            return src;
        }

        /// <summary>Random one-shots of the village's own life, on the <see cref="Call"/> clock.</summary>
        public static AnimalCall LifeCall(Transform parent, string name,
                                          Vector3 at, float vol, float min, float max,
                                          float gapMin, float gapMax, params string[] clipNames)
        {
            var clips = new List<AudioClip>();
            foreach (string n in clipNames)
            {
                var c = Resources.Load<AudioClip>(LIFE_DIR + n);
                if (c != null) clips.Add(c);
            }
            // Returns null when none of the names load, so callers must check the result.
            if (clips.Count == 0) { Debug.LogWarning("[VILLAGE LIFE] no sounds for " + name); return null; }

            var src = Make(parent, name, at, vol, min, max);
            var call = src.gameObject.AddComponent<AnimalCall>();
            // Earshot equals the source's maxDistance, beyond which the call would not be heard
            // anyway.
            call.Init(src, clips.ToArray(), gapMin, gapMax, earshot: max);
            return call;
        }

        /// <summary>
        /// Random one-shots of one or more families (pooled), with a random
        /// gap between calls.
        /// </summary>
        public static AnimalCall Call(Transform parent, string name,
                                      Vector3 at, float vol,
                                      float min, float max,
                                      float gapMin, float gapMax,
                                      params string[] families)
        {
            var clips = Pool(families);
            if (clips.Length == 0) { Debug.LogWarning("[ANIMALS] no sounds for " + name); return null; }

            var src = Make(parent, name, at, vol, min, max);
            var call = src.gameObject.AddComponent<AnimalCall>();
            call.Init(src, clips, gapMin, gapMax, earshot: max);
            return call;
        }

        static AudioSource Make(Transform parent, string name,
                                Vector3 at, float vol, float min, float max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Position is set after parenting, so at is a world position, not a local one.
            go.transform.position = at;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = min;
            src.maxDistance = max;
            src.volume = vol;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            var reg = go.AddComponent<BoundAudioSource>();
            reg.Bus = "Environment";
            reg.SetBaseline(vol);
            var voice = SpatialSource.Ensure(src);
            // The reverb send is only set when Ensure returns a voice.
            if (voice != null) voice.ReverbSend = true;
            return src;
        }
    }

    /// <summary>
    /// The clock for one ambient call source: random intervals between
    /// one-shots, shortened by <see cref="Rush"/>. See <see cref="AnimalLife"/>.
    /// </summary>
    public sealed class AnimalCall : MonoBehaviour
    {
        /// <summary>
        /// Values below 1 are treated as 1, so Rush can only shorten the gaps.
        /// </summary>
        public float Rush = 1f;
        AudioSource _src;
        AudioClip[] _clips;
        float _gapMin;
        float _gapMax;
        float _earshot;
        float _next;

        static Transform _player;

        /// <summary>
        /// The first call comes 1 s to gapMax after Init, so sources made together do not all call
        /// at once.
        /// </summary>
        public void Init(AudioSource src, AudioClip[] clips,
                         float gapMin, float gapMax, float earshot)
        {
            _src = src;
            _clips = clips;
            _gapMin = gapMin;
            _gapMax = gapMax;
            _earshot = earshot;
            _next = Time.time + UnityEngine.Random.Range(1f, gapMax);
        }

        /// <summary>Brings the next call forward to within a few seconds.</summary>
        public void Hurry()
        {
            // This only ever brings the next call forward, never delays it.
            _next = Mathf.Min(_next, Time.time + UnityEngine.Random.Range(0.3f, 3f));
        }

        void Update()
        {
            // _player is static and shared by every call source. It is looked up again if the
            // player object is destroyed.
            if (_src == null || Time.time < _next) return;
            if (_player == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _player = p.transform;
            }
            // The factory methods never pass an empty clip list, which this indexing relies on.
            var clip = _clips[UnityEngine.Random.Range(0, _clips.Length)];
            // The gap counts from the start of the clip, so calls never overlap. A 2 s clip with a
            // 10 s gap at Rush 2 gives 7 s.
            _next = Time.time + clip.length
                    + UnityEngine.Random.Range(_gapMin, _gapMax) / Mathf.Max(1f, Rush);
            // The clock keeps running out of earshot; the sound is only
            // played when the player is close enough to hear it.
            if ((_player.position - transform.position).sqrMagnitude
                > _earshot * _earshot) return;
            // Pitch varies by ±7% so repeats of one clip sound different.
            _src.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
            _src.PlayOneShot(clip);
        }
    }
}
