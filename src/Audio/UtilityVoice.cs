/*
 * Turns a spoken line's text into a slug, finds a recorded clip for it under Resources, and plays
 * recordings one entry at a time through a single 2D AudioSource on a hidden, persistent host.
 * Entries queue by a priority taken from keywords in the slug, with duplicates dropped and stale
 * entries skipped when they reach the front. A runner on the host calls Pump every frame, which
 * steps through an entry's clips by unscaled time and then starts the next entry. EnsureSource
 * creates the host lazily, so nothing plays or advances before the first lookup, enqueue or scale
 * call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    // Plays a bundled recording for a line a utility reads aloud.
    public static class UtilityVoice
    {
        public enum Priority { Low, Normal, High }

        private const string ResourceRoot = "Audio/UtilityVoice/";
        private const float VoiceBaseline = 0.9f;
        private static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();
        private static readonly string[] HighWords = { "falls", "killed", "dies", "dead",
            "heavy_wound", "gravely", "poison", "stung", "lands_on",
            "above_you", "kicks_you", "knocks_you", "wraps_around_you", "has_seen_you",
            "caught_your_scent", "notices_you", "careful", "bolts", "lunges", "warning",
            "beware", "gets_you", "devoured", "gives_way", "time_is_almost_up", "energy_is" };
        private static readonly string[] LowWords = { "facing", "prowls", "points_awarded",
            "added_to_your_supplies", "gold_gained" };

        private struct Pending
        {
            public AudioClip[] Clips;
            public float QueuedAt;
            public Priority Pri;
        }
        private static readonly List<Pending> _queue = new List<Pending>();
        private const int MAX_QUEUED = 6;
        private static AudioClip[] _current;
        private static Priority _currentPri;
        private static int _currentIndex;
        private static float _clipEndsAt;

        public static void Reset()
        {
            // Reset forgets only the loaded clips, including the cached misses, and leaves
            // whatever is playing or queued untouched.
            _cache.Clear();
        }

        public static bool TryPlay(string text, bool urgent)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            return TryPlayBySlug(Slugify(text), urgent);
        }

        public static Priority PriorityOf(string slug)
        {
            // Padding with underscores makes each keyword match whole slug words. 'the_wolf_falls'
            // becomes '_the_wolf_falls_', which contains '_falls_', while 'deadline' never
            // contains '_dead_'. High words are checked first, so a slug holding both kinds counts
            // as High.
            var s = "_" + slug + "_";
            foreach (var w in HighWords)
                if (s.Contains("_" + w + "_"))
                    return Priority.High;
            foreach (var w in LowWords)
                if (s.Contains("_" + w + "_"))
                    return Priority.Low;
            return Priority.Normal;
        }

        // How long a queued line may wait before it is dropped.
        private static float MaxWait(Priority p)
            => p == Priority.High ? 8f : p == Priority.Normal ? 3f : 2f;

        public static bool TryPlayBySlug(string slug, bool urgent)
        {
            // Returns false only when no clip is found, including while a screen reader is on. It
            // returns true even when Enqueue skips the line as a duplicate or drops it from a full
            // queue.
            var c = LookupClipBySlug(slug);
            if (c == null)
                return false;
            Enqueue(new[] { c }, urgent, PriorityOf(slug));
            return true;
        }


        // True while a bundled line is being played.
        public static bool IsSpeaking { get { return _current != null; } }

        /// <summary>
        /// Checks only the clip at the current entry's current index, so a clip that is queued or
        /// not yet reached reports false.
        /// </summary>
        public static bool IsPlaying(AudioClip c)
            => c != null && _current != null && _currentIndex >= 0 && _currentIndex < _current.Length
               && _current[_currentIndex] == c;

        private static void Enqueue(AudioClip[] clips, bool urgent, Priority pri = Priority.Normal)
        {
            EnsureSource();
            // A line already playing or queued is not queued again.
            if (SameAs(_current, clips))
                return;
            foreach (var q in _queue)
                if (SameAs(q.Clips, clips))
                    return;
            // An urgent line whose priority is equal to or higher than the current one starts at
            // once, cutting the current entry off without requeueing it, and clears queued lines
            // of lower priority. An urgent Normal line during a Low one removes the queued Low
            // lines but keeps the Normal and High ones.
            if (urgent)
            {
                // When a line of higher priority is being said, the urgent line queues
                // at its place in the order instead of cutting it off.
                if (_current != null && _currentPri > pri)
                {
                    Insert(clips, pri);
                    return;
                }
                _queue.RemoveAll(q => q.Pri < pri);
                StartEntry(clips, pri);
                return;
            }
            if (_current == null)
            {
                StartEntry(clips, pri);
                return;
            }
            // A High line cuts off a Low one instead of waiting behind it.
            if (pri == Priority.High && _currentPri == Priority.Low)
            {
                StartEntry(clips, pri);
                return;
            }
            // Any other line waits here, including a High line behind a Normal or High one.
            Insert(clips, pri);
        }

        // Queues in priority order, then arrival; beyond MAX_QUEUED the oldest entry
        // of the lowest priority is dropped.
        private static void Insert(AudioClip[] clips, Priority pri)
        {
            // New entries go before the first entry of lower priority, so the queue stays sorted
            // from High to Low and first come, first served within each priority.
            var at = _queue.FindIndex(q => q.Pri < pri);
            var entry = new Pending { Clips = clips, QueuedAt = Time.unscaledTime, Pri = pri };
            if (at < 0)
                _queue.Add(entry);
            else
                _queue.Insert(at, entry);
            while (_queue.Count > MAX_QUEUED)
            {
                var low = Priority.High;
                foreach (var q in _queue)
                    if (q.Pri < low)
                        low = q.Pri;
                // FindIndex returns the front-most, and so the oldest, entry of the lowest
                // priority. If six High lines are queued and a Low one arrives, the new Low line
                // itself is removed.
                _queue.RemoveAt(_queue.FindIndex(q => q.Pri == low));
            }
        }

        private static bool SameAs(AudioClip[] a, AudioClip[] b)
        {
            // Clips are compared element by element with Unity's equality, and a null array never
            // matches anything, not even another null.
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        private static void StartEntry(AudioClip[] clips, Priority pri = Priority.Normal)
        {
            _current = clips;
            _currentPri = pri;
            // Starting at -1 means the increment at the top of AdvanceClip lands on the first
            // clip.
            _currentIndex = -1;
            AdvanceClip();
        }

        private static void AdvanceClip()
        {
            while (true)
            {
                _currentIndex++;
                if (_current == null || _currentIndex >= _current.Length)
                {
                    _current = null;
                    _src.Stop();
                    return;
                }
                var c = _current[_currentIndex];
                // Null clips in a sequence are skipped, so an entry with no playable clip ends at
                // once.
                if (c == null)
                    continue;
                _src.clip = c;
                _src.Play();
                // The entry advances by the clock rather than by watching the source, and the
                // unscaled clock ignores Time.timeScale.
                _clipEndsAt = Time.unscaledTime + c.length;
                return;
            }
        }

        // Called every frame by the runner: moves to the next clip and starts the next
        // queued entry, skipping those that waited too long.
        private static void Pump()
        {
            // An entry that finishes here leaves _current null, so the loop below can start the
            // next entry in the same frame.
            if (_current != null && Time.unscaledTime >= _clipEndsAt)
                AdvanceClip();
            while (_current == null && _queue.Count > 0)
            {
                var e = _queue[0];
                _queue.RemoveAt(0);
                // Wait time is measured from queueing, so a Normal line queued 3.5 s ago is
                // dropped and the loop moves on to the next entry.
                if (Time.unscaledTime - e.QueuedAt > MaxWait(e.Pri))
                    continue;
                StartEntry(e.Clips, e.Pri);
            }
        }

        public static AudioClip LookupClip(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return LookupClipBySlug(Slugify(text));
        }

        public static AudioClip LookupClipBySlug(string slug)
        {
            // Both early returns come before the cache, so a screen reader switched on or off
            // takes effect on the next lookup and those misses are never cached.
            if (string.IsNullOrEmpty(slug))
                return null;
            // No bundled voice while a screen reader is on.
            if (PathwayToMiririx.Accessibility.ScreenReaderMode.On)
                return null;
            EnsureSource();
            string gender = CurrentGender();
            string key = gender + ":" + slug;
            // Misses are cached as null too, so a missing recording is searched for in Resources
            // only once until Reset.
            if (!_cache.TryGetValue(key, out var clip))
            {
                clip = Resources.Load<AudioClip>(ResourceRoot + gender + "/" + FileName(slug));
                if (clip == null && gender != "male" && gender != "narrator")
                    clip = Resources.Load<AudioClip>("Audio/UtilityVoice/male/" + FileName(slug));
                _cache[key] = clip;
            }
            return clip;
        }

        // Plays a pre-built sequence of clips as one entry.
        public static void PlaySequence(AudioClip[] clips, bool urgent)
        {
            Enqueue(clips, urgent);
        }

        private static string CurrentGender()
        {
            return "narrator";
        }

        public static void Stop()
        {
            // Drops the current entry without letting it finish. _src is checked because Stop can
            // run before any source exists.
            _queue.Clear();
            _current = null;
            if (_src != null)
                _src.Stop();
        }

        // With -voicecheck followed by comma-separated slugs, logs which clips are
        // bundled and which are missing.
        public static void VoiceCheck()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-voicecheck");
            if (i < 0 || i + 1 >= args.Length)
                return;
            foreach (var slug in args[i + 1].Split(','))
            {
                // While a screen reader is on, every slug is reported as missing.
                var clip = LookupClipBySlug(slug);
                Debug.Log($"[VOICECHECK] {(clip != null ? "found" : "MISSING")} " +
                          $"{FileName(slug)} ({slug.Length} chars)");
            }
        }

        // Clips already shipped keep their names. A slug too long for a file
        // name on the target platform keeps its head plus a hash of the whole
        // string, so two long variants can never share a file.
        private const int MAX_NAME = 60;
        private const int KEEP = 48;
        public static string FileName(string slug)
        {
            if (slug.Length <= MAX_NAME)
                return slug;
            uint h = 2166136261u;
            // Computes a 32-bit xor-then-multiply hash over the UTF-8 bytes, wrapping on overflow.
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(slug)) { h ^= b; h *= 16777619u; }
            // A 75-character slug keeps its first 48 characters, minus trailing underscores, plus
            // '_' and 8 hex digits, giving at most 57 characters, within MAX_NAME.
            return slug.Substring(0, KEEP).TrimEnd('_') + "_" + h.ToString("x8");
        }

        // Collapses non [a-z0-9] runs to single underscores and trims leading/trailing
        // underscores. ToLowerInvariant keeps the result independent of the locale.
        public static string Slugify(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            var sb = new System.Text.StringBuilder(text.Length);
            // Starting as true drops leading separators. '  Wolf's bite!' becomes 'wolf_s_bite':
            // the apostrophe and space become underscores, and the trailing one from '!' is
            // removed.
            bool lastUnderscore = true;
            var lower = text.ToLowerInvariant();
            foreach (var ch in lower)
            {
                bool alnum = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
                if (alnum)
                {
                    sb.Append(ch);
                    lastUnderscore = false;
                }
                else if (!lastUnderscore)
                {
                    sb.Append('_');
                    lastUnderscore = true;
                }
            }
            if (sb.Length > 0 && sb[sb.Length - 1] == '_')
                sb.Length -= 1;
            return sb.ToString();
        }

        // Scales the voice's baseline volume on the Voice bus.
        public static void SetScale(float k)
        {
            EnsureSource();
            // A k of 0.5 gives a baseline of 0.45. The source is created first if needed, so the
            // call always has a host to act on.
            var b = _host.GetComponent<BoundAudioSource>();
            if (b != null)
                b.SetBaseline(VoiceBaseline * k);
        }

        private static void EnsureSource()
        {
            if (_src != null)
                return;
            _host = new GameObject("[UtilityVoice]");
            _host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_host);
            _src = _host.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = false;
            _src.spatialBlend = 0f;
            _src.volume = VoiceBaseline;
            var bound = _host.AddComponent<BoundAudioSource>();
            bound.Bus = "Voice";
            bound.SetBaseline(VoiceBaseline);
            _host.AddComponent<VoiceGainFilter>();
            _runner = _host.AddComponent<UtilityVoiceRunner>();
        }

        private static AudioSource _src;
        private static GameObject _host;
        private static UtilityVoiceRunner _runner;

        private sealed class UtilityVoiceRunner : MonoBehaviour
        {
            private void Update() => Pump();
        }
    }
}
