using UnityEngine;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Scenes
{
    // Sends the net frog's song to the subtitle track as it plays. The
    // component follows the cue source's playback time. Each line is sent
    // as the song reaches it, including after the song loops back to the
    // start.
    public sealed class SongCaptions : MonoBehaviour
    {
        // Line offsets and durations in the song.
        private static readonly (float at, float dur, string words)[] Lines =
        {
            (0.015f, 3.03f, "Ah! You have come to capture the net?"),
            (3.206f, 3.32f, "No, no, no, I won't let"),
            (6.398f, 3.10f, "you take the net, hoppity hop,"),
            (9.589f, 3.96f, "you can only run, but I can quickly hop!"),
            (13.419f, 1.99f, "I will swing the net,"),
            (15.972f, 2.08f, "use it as a wrap,"),
            (18.526f, 2.99f, "you're drawing near? Take that."),
            (21.717f, 3.96f, "Swing, swing, swing, I'm wrapping you up,"),
            (25.547f, 2.38f, "in this little net that you're coming to get."),
        };

        /// <summary>
        /// Set by whoever adds the component. While it is null or stopped, nothing is sent.
        /// </summary>
        public AudioSource Song;   // the cue source playing the song
        private float _last = -1f;

        private void Update()
        {
            if (Song == null || !Song.isPlaying)
            {
                // Reset on stop, so a fresh start goes through the first-frame rule below.
                _last = -1f;
                return;
            }
            float t = Song.time;
            foreach (var (at, dur, words) in Lines)
            {
                // Fire on entry into a line, or across a loop back to the
                // start that passes one.
                bool entered = _last < 0f
                    ? t >= at && t < at + 0.3f
                    : _last <= t ? _last < at && t >= at
                                 : _last < at || t >= at;
                if (entered)
                    Speech.FireSubtitleOnly(words, false, "", dur);
            }
            _last = t;
        }
    }
}
