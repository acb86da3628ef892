using System.Collections;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The card a level gives its quest: a subtitle on the screen and the
    /// recorded voice for it, held while the recording plays.
    ///
    /// Static, so it outlives whatever started it.
    /// </summary>
    public static class QuestNotice
    {
        private static bool _on;
        private static float _ends;

        /// <summary>
        /// Runs once, so the handler is attached once for the program's life.
        /// </summary>
        static QuestNotice()
        {
            // Everything is silenced between scenes; an overlay that still
            // thought it was on would hold the next scene's blanker shut
            Speech.Silenced += () => { _on = false; };
        }

        /// <summary>
        /// Whether the card is up right now.
        /// </summary>
        public static bool Showing => _on && Time.unscaledTime < _ends;

        /// <summary>
        /// Say it once whatever else is speaking has stopped, waiting no
        /// longer than waitUpTo seconds for that. stillWanted can call it off
        /// before it starts.
        ///
        /// The card stays up for the recording's length plus a beat, or for
        /// 40 seconds when the line has no recording.
        /// </summary>
        public static IEnumerator Show(string place, string text, float waitUpTo = 25f,
            System.Func<bool> stillWanted = null)
        {
            // The deadline counts from this call and includes the half-second wait below. With the
            // default of 25, the card waits at most 25 s after the call for other speech to end.
            float give = Time.unscaledTime + waitUpTo;

            // Realtime waits and unscaled time, so a paused game still shows the card.
            yield return new WaitForSecondsRealtime(0.5f);
            while ((UtilityVoice.IsSpeaking || DramaticVoice.AnySpeaking)
                && Time.unscaledTime < give)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.4f);

            // Called off while it waited
            if (stillWanted != null && !stillWanted())
            {
                yield break;
            }

            AudioClip voice = UtilityVoice.LookupClip(text);
            if (voice == null)
            {
                Debug.LogWarning($"[QUEST] {place} notice has no recording: \"{text}\"");
            }
            // The recording's own length plus a beat; a notice with no
            // recording still holds on screen long enough to be read
            float hold = voice != null ? voice.length + 0.5f : 40f;
            _on = true;
            _ends = Time.unscaledTime + hold;
            Debug.Log($"[QUEST] {place} notice");
            Speech.FireSubtitleOnly(text, true, "", hold);
            Speech.SayVoiceOnly(text, false);

            // Ends early when Skip or Speech.Silenced clears _on.
            while (_on && Time.unscaledTime < _ends)
            {
                yield return null;
            }
            _on = false;
        }

        /// <summary>
        /// Take the card down early. False when there was none up.
        /// </summary>
        public static bool Skip()
        {
            // Showing is false once the hold has run out, even while _on is still set.
            if (!Showing)
            {
                return false;
            }
            _on = false;
            Speech.Stop();
            PathwayToMiririx.UI.SubtitleHud.ClearAll();
            Debug.Log("[QUEST] notice skipped");
            return true;
        }
    }
}
