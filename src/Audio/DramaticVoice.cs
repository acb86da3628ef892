/*
 * Plays recorded dramatic lines through one 2D AudioSource per channel, each created on first use
 * under a single hidden host that survives scene loads. Speak builds the Resources path from the
 * capitalized channel and the line id. A found clip replaces whatever that channel was playing and
 * sends its text only as a subtitle; a missing clip drops to the subtitle-plus-synthesized-voice
 * path instead. Channels play independently, so two channels can overlap, but a new line on one
 * channel cuts off that channel's previous line.
 */
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Recorded-voice playback for dramatic moments. Channel-keyed AudioSources, clip lookup
    /// in Resources/Audio/Voice/{Channel}/{lineId}. Falls back to TTS when no clip exists,
    /// which lets the same call sites drive both authored recordings and the placeholder
    /// (synthesized via UtilityVoice).
    /// </summary>
    public static class DramaticVoice
    {
        /// <summary>
        /// Keyed by the raw channel string, so "hag" and "Hag" get separate sources even though
        /// both load clips from the same "Hag" folder.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, AudioSource> _sources
            = new System.Collections.Generic.Dictionary<string, AudioSource>();
        private const string VoiceRootPath = "Audio/Voice/";
        const float VoiceBaseline = 0.9f;

        static GameObject _host;

        public const string PresenterChannel = "presenter";

        // Satinacus sits hard left, quieter and muffled.
        const float SATINACUS_PAN = -1f;
        const float SATINACUS_VOLUME_SCALE = 0.6f;
        const float SATINACUS_LOWPASS_HZ = 3200f;

        /// <summary>
        /// Reflects recorded clips only: the TTS fallback path never plays through these sources.
        /// </summary>
        public static bool AnySpeaking
        {
            get
            {
                foreach (AudioSource src in _sources.Values)
                    if (src != null && src.isPlaying) return true;
                return false;
            }
        }

        public static void Toughie(string lineId, string fallbackText = null) { /* Toughie dialogue retired: no dramatic-voice path speaks as Toughie. */ }
        public static void Satinacus(string lineId, string fallbackText = null) => Speak("satinacus", lineId, fallbackText);
        public static void Hag(string lineId, string fallbackText = null)        => Speak("hag", lineId, fallbackText);
        public static void Witch(string lineId, string fallbackText = null)      => Speak("witch", lineId, fallbackText);
        public static void Narrator(string lineId, string fallbackText = null)   => Speak("narrator", lineId, fallbackText);

        /// <summary>
        /// Slugifies the text the same way Presenter does, so it answers whether Presenter(text)
        /// would find a recording.
        /// </summary>
        public static bool HasPresenterLine(string text) => LookupClip(PresenterChannel, UtilityVoice.Slugify(text)) != null;
        public static bool HasPresenterId(string lineId) => LookupClip(PresenterChannel, lineId) != null;
        /// <summary>
        /// Passes no fallback text, so a presenter line with no clip logs a warning and stays
        /// silent.
        /// </summary>
        public static void Presenter(string textOrId, bool isId = false) => Speak(PresenterChannel, isId ? textOrId : UtilityVoice.Slugify(textOrId));

        public static bool IsSpeaking(string channel)
        {
            // A channel that has never spoken has no source yet and reports false.
            return _sources.TryGetValue(channel, out AudioSource src) && src != null && src.isPlaying;
        }

        public static void StopAll()
        {
            foreach (AudioSource src in _sources.Values)
            {
                if (src != null && src.isPlaying) src.Stop();
            }
        }

        /// <summary>Stop a single channel's voice.</summary>
        public static void Stop(string channel)
        {
            if (_sources.TryGetValue(channel, out AudioSource src) && src != null && src.isPlaying) src.Stop();
        }

        public static void Speak(string channel, string lineId, string fallbackText = null)
        {
            if (string.IsNullOrEmpty(channel))
            {
                Debug.LogWarning("[DramaticVoice] empty channel — cannot Speak.");
                return;
            }
            if (string.IsNullOrEmpty(lineId))
            {
                Debug.LogWarning($"[DramaticVoice] {channel}: empty lineId — nothing to look up. Falling back to TTS.");
                // Without fallback text this path returns silently after the warning.
                if (!string.IsNullOrEmpty(fallbackText)) SpeakTtsFallback(channel, fallbackText, true);
                return;
            }

            string path = VoiceRootPath + Capitalize(channel) + "/" + lineId;
            AudioClip clip = Resources.Load<AudioClip>(path);
            // The source is created before the clip check, so a channel gets a source even when
            // only TTS ends up speaking.
            AudioSource src = EnsureSource(channel);
            if (clip != null)
            {
                // Stopping first makes the new line replace the current one on this channel from
                // its start, rather than layering over it.
                if (src.isPlaying) src.Stop();
                src.clip = clip;
                src.Play();
                // The recording carries the voice; the text only goes out as a subtitle.
                if (!string.IsNullOrEmpty(fallbackText))
                    Speech.FireSubtitleOnly(fallbackText, true, channel, clip.length + 0.5f);
                Debug.Log($"[DramaticVoice] {channel}: played clip '{lineId}' ({clip.length:F1}s).");
                return;
            }
            if (string.IsNullOrEmpty(fallbackText))
            {
                Debug.LogWarning($"[DramaticVoice] {channel}: no clip at Resources/{path} AND no fallback text — silent no-op.");
                return;
            }
            SpeakTtsFallback(channel, fallbackText, true);
        }

        /// <summary>The Resources clip for this channel+line, or null.</summary>
        public static AudioClip LookupClip(string channel, string lineId)
        {
            if (string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(lineId)) return null;
            return Resources.Load<AudioClip>(VoiceRootPath + Capitalize(channel) + "/" + lineId);
        }

        /// <summary>
        /// Subtitle first, then the synthesized voice; the screen reader only when that
        /// fails and is allowed, prefixed with the channel's display name.
        /// </summary>
        static void SpeakTtsFallback(string channel, string text, bool urgent)
        {
            // Passes 0 as the duration because there is no clip length to go by here.
            Speech.FireSubtitleOnly(text, urgent, channel, 0f);
            if (UtilityVoice.TryPlay(text, urgent)) return;
            if (!Speech.UseTolkFallback) return;
            if (!Speech.VoiceEnabled) return;
            DramaticChannel.Info info = DramaticChannel.Get(channel);
            // The prefix comes from the registry: "hag" gives "Hag: text", while an unregistered
            // channel such as "guard" falls back to its own string, giving "guard: text".
            Speech.SayUrgentForced(string.IsNullOrEmpty(info.DisplayName) ? text : info.DisplayName + ": " + text);
        }

        static AudioSource EnsureSource(string channel)
        {
            // A cached source that has been destroyed compares equal to null, so it is rebuilt and
            // its dictionary entry overwritten.
            if (_sources.TryGetValue(channel, out AudioSource cached) && cached != null) return cached;
            EnsureHost();
            var go = new GameObject(Capitalize(channel));
            go.transform.SetParent(_host.transform);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f; // 2D - voices belong to a channel, not a world position
            // Only the exact lowercase "satinacus" gets the hard-left pan, the 0.6 scale (0.9 ×
            // 0.6 = 0.54) and the 3200 Hz low-pass.
            bool satinacus = channel == "satinacus";
            float volume = VoiceBaseline * (satinacus ? SATINACUS_VOLUME_SCALE : 1f);
            src.volume = volume;
            src.panStereo = satinacus ? SATINACUS_PAN : 0f;
            if (satinacus)
            {
                var lowPass = go.AddComponent<AudioLowPassFilter>();
                lowPass.cutoffFrequency = SATINACUS_LOWPASS_HZ;
                lowPass.lowpassResonanceQ = 1f;
            }
            // Bus bookkeeping for the mix.
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Voice";
            // The bus baseline is the already-scaled volume, so Satinacus registers 0.54 rather
            // than 0.9.
            bound.SetBaseline(volume);
            go.AddComponent<VoiceGainFilter>();
            _sources[channel] = src;
            return src;
        }

        static void EnsureHost()
        {
            if (_host != null) return;
            _host = new GameObject("[DramaticVoice]");
            // Hidden and unsaved, and kept across scene loads, so the cached sources under it
            // remain valid for the whole session.
            _host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_host);
        }

        /// <summary>
        /// Uppercases only the first character: "narrator" becomes "Narrator", and the rest of the
        /// string is left as it was.
        /// </summary>
        static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
