using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

using IxnoDor;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Accessibility
{
    /// <summary>The game's own recorded voice by default, the screen reader behind a switch. Everything the game says aloud goes through here.</summary>
    public static class Speech
    {
        /// <summary>
        /// When off, speech with no recorded clip stays silent and only the subtitle goes up;
        /// when on, it goes to the screen reader.
        /// </summary>
        public static bool UseTolkFallback = false;

        /// <summary>Fires once per game-say, BEFORE the voice-enabled check, so the subtitle overlay reflects ALL game speech regardless of the voice setting.</summary>
        public static event Action<string, bool, string, float> TextSpoken;

        // ---- voice enable/disable persistence ----
        private static bool _voiceEnabled = true;
        /// <summary>
        /// Becomes true once a settings file loads, the player sets the voice, or -voiceoff is
        /// given.
        /// </summary>
        private static bool _hasBeenConfigured = false;

        private static string SettingsPath => Path.Combine(Application.persistentDataPath, "voice_settings.json");

        [System.Serializable]
        private class VoiceSettings { public bool voiceEnabled = true; }

        private static void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                string json = File.ReadAllText(SettingsPath);
                var v = JsonUtility.FromJson<VoiceSettings>(json);
                // A null result leaves the defaults and HasBeenConfigured false. A throw is logged
                // and does the same.
                if (v != null) { _voiceEnabled = v.voiceEnabled; _hasBeenConfigured = true; }
            }
            catch (Exception e) { Debug.LogWarning("Speech: failed to load voice settings — " + e.Message); }
        }

        private static void SaveSettings()
        {
            try
            {
                string json = JsonUtility.ToJson(new VoiceSettings { voiceEnabled = _voiceEnabled });
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception e) { Debug.LogWarning("Speech: failed to save voice settings — " + e.Message); }
        }

        public static void SetVoiceEnabled(bool enabled)
        {
            _voiceEnabled = enabled;
            _hasBeenConfigured = true;
            SaveSettings();
        }
        public static bool VoiceEnabled => _voiceEnabled;
        public static bool HasBeenConfigured => _hasBeenConfigured;

        // ---- backend plumbing ----
        private static ISpeechBackend _backend;

        /// <summary>
        /// Runs before the first scene, so the saved voice setting and the backend are ready before
        /// any scene speaks.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap() { Debug.Log("[SPEECH] Bootstrap: BeforeSceneLoad hook fired"); EnsureBackend(); }

        private static void EnsureBackend()
        {
            // Every speaking path calls this, so the guard makes it one-time. The settings file is
            // read only here.
            if (_backend != null) return;

            LoadSettings(); // load before backend creation so first Say() sees correct state

            // Read after LoadSettings so it overrides the saved value. A later SetVoiceEnabled
            // would still save.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-voiceoff") >= 0)
            {
                _voiceEnabled = false;
                _hasBeenConfigured = true;
                Debug.Log("[SPEECH] -voiceoff: voice prompts off for this run (not saved)");
            }

            _backend = CreateBackend();
            Debug.Log($"[SPEECH] EnsureBackend: chose {_backend.GetType().Name} on platform {Application.platform}");

            // A failed Initialize still leaves _backend set, so it is never retried. Tolk calls
            // then find the backend not loaded and do nothing.
            try
            {
                _backend.Initialize();
                Debug.Log("[SPEECH] EnsureBackend: backend Initialize() succeeded; HasScreenReader=" + _backend.HasScreenReader);
            }
            catch (Exception e)
            {
                Debug.LogError("[SPEECH] backend Initialize threw: " + e);
            }
        }

        private static ISpeechBackend CreateBackend()
        {
            RuntimePlatform p = Application.platform;
            // Only Windows gets the screen reader. Elsewhere every backend call goes to
            // NullBackend.
            if (p == RuntimePlatform.WindowsEditor || p == RuntimePlatform.WindowsPlayer) return new TolkBackend();
            return new NullBackend();
        }
        public static void Say(string text)
        {
            // The subtitle goes up before the voice check, so it shows even with the voice off.
            TextSpoken?.Invoke(text, false, "", 0f);
            if (!_voiceEnabled) return;
            if (UtilityVoice.TryPlay(text, false)) return; // recorded clip replaces Tolk
            if (!UseTolkFallback) return; // the voice is the clip or nothing
            EnsureBackend();
            _backend.Say(text, SpeechPriority.Polite);
        }
        public static void SayUrgent(string text)
        {
            // Math.Min keeps Substring from throwing on text under 60 characters. The text must
            // not be null.
            Debug.Log("[SPEECH] SayUrgent: \"" + text.Substring(0, Math.Min(60, text.Length)) + "\"");
            TextSpoken?.Invoke(text, true, "", 0f);
            if (!_voiceEnabled) { Debug.Log("[SPEECH] SayUrgent: voice DISABLED, not speaking"); return; }
            if (UtilityVoice.TryPlay(text, urgent: true)) return; // recorded clip replaces Tolk
            if (!UseTolkFallback) return; // the voice is the clip or nothing
            EnsureBackend();
            _backend.Say(text, SpeechPriority.Urgent);
        }
        /// <summary>
        /// Menu speech: the recorded clip when there is one, otherwise the screen reader,
        /// whatever UseTolkFallback says.
        /// </summary>
        public static void SayMenu(string text, bool urgent = true)
        {
            Debug.Log("[SPEECH] SayMenu: \"" + text.Substring(0, Math.Min(60, text.Length)) + "\"");
            TextSpoken?.Invoke(text, urgent, "", 0f);
            if (!_voiceEnabled) { Debug.Log("[SPEECH] SayMenu: voice DISABLED, not speaking"); return; }
            if (UtilityVoice.TryPlay(text, urgent)) { Debug.Log("[SPEECH] SayMenu: played via Kokoro clip"); return; }
            Debug.Log("[SPEECH] SayMenu: no Kokoro clip, falling back to Tolk");
            // Menus ignore UseTolkFallback, so a menu line with no clip still reaches the screen
            // reader.
            EnsureBackend();
            _backend.Say(text, urgent ? SpeechPriority.Urgent : SpeechPriority.Polite);
        }

        /// <summary>Decomposed version of SayMenu: plays the recorded clip of each part in sequence, one subtitle for the whole line. The moment any part lacks a recording, the whole line goes to the screen reader instead, so nothing is skipped.</summary>
        public static void SayMenuParts(string[] spokenParts, string subtitleText, bool urgent = true)
        {
            TextSpoken?.Invoke(subtitleText, urgent, "", 0f);
            if (!_voiceEnabled) return;

            var clips = new AudioClip[spokenParts.Length];
            bool allFound = true;
            string missing = null;
            for (int i = 0; i < spokenParts.Length; i++)
            {
                var c = UtilityVoice.LookupClip(spokenParts[i]);
                // The loop stops at the first missing part, and the clips gathered so far go
                // unused.
                if (c == null) { allFound = false; missing = spokenParts[i]; break; }
                clips[i] = c;
            }

            if (allFound)
            {
                Debug.Log("[SPEECH] SayMenuParts: full Kokoro sequence");
                UtilityVoice.PlaySequence(clips, urgent);
                return;
            }

            Debug.Log("[SPEECH] SayMenuParts: no Kokoro clip for \"" + missing + "\", falling back to Tolk for the whole line");
            EnsureBackend();
            // The screen reader gets subtitleText, not the joined parts.
            _backend.Say(subtitleText, urgent ? SpeechPriority.Urgent : SpeechPriority.Polite);
        }

        /// <summary>Urgent sequence of parts: one subtitle for the whole joined line, the recorded clip of each part, and the whole line through the screen reader only when a part has no recording and UseTolkFallback is on.</summary>
        public static void SayUrgentParts(params string[] spokenParts)
        {
            string subtitle = string.Join(" ", spokenParts);
            Debug.Log("[SPEECH] SayUrgentParts: \"" + subtitle.Substring(0, Math.Min(80, subtitle.Length)) + "\"");
            TextSpoken?.Invoke(subtitle, true, "", 0f);
            if (!_voiceEnabled) return;
            var clips = new System.Collections.Generic.List<AudioClip>();
            for (int i = 0; i < spokenParts.Length; i++)
            {
                var c = UtilityVoice.LookupClip(spokenParts[i]);
                if (c != null) clips.Add(c);
                else Debug.Log("[SPEECH] SayUrgentParts: no recording for \"" + spokenParts[i] + "\"");
            }
            // Three parts with two recorded: with UseTolkFallback off, the two clips play. With it
            // on, none play and the whole line goes to the screen reader. An empty array matches
            // Count == Length and plays nothing.
            if (clips.Count == spokenParts.Length || (clips.Count > 0 && !UseTolkFallback)) { if (clips.Count > 0) UtilityVoice.PlaySequence(clips.ToArray(), urgent: true); return; }
            if (!UseTolkFallback) return;
            EnsureBackend();
            _backend.Say(subtitle, SpeechPriority.Urgent);
        }

        /// <summary>Fires only the subtitle event, no voice playback. Used when the caller handles voice separately.</summary>
        public static void FireSubtitleOnly(string text, bool urgent, string channel, float minLifetimeSeconds)
        {
            // A null channel becomes "", so subscribers never see null.
            TextSpoken?.Invoke(text, urgent, channel ?? "", minLifetimeSeconds);
        }

        /// <summary>Speaks spokenText (respects voice-enabled setting) without firing subtitle event. Caller pairs with FireSubtitleOnly.</summary>
        public static void SayVoiceOnly(string spokenText, bool urgent)
        {
            if (!_voiceEnabled) return;
            if (UtilityVoice.TryPlay(spokenText, urgent)) return;
            if (!UseTolkFallback) return; // the voice is the clip or nothing
            EnsureBackend();
            _backend.Say(spokenText, urgent ? SpeechPriority.Urgent : SpeechPriority.Polite);
        }

        /// <summary>Updates only the subtitle overlay without any voice (no Kokoro, no Tolk, even when voice is enabled).</summary>
        public static void SubtitleOnly(string subtitleText) { FireSubtitleOnly(subtitleText, false, "", 0f); }

        /// <summary>
        /// Subtitle first, then voice. The voice path checks the voice setting; the subtitle never
        /// does.
        /// </summary>
        public static void SaySubtitled(string spokenText, string subtitleText) { FireSubtitleOnly(subtitleText, false, "", 0f); SayVoiceOnly(spokenText, urgent: false); }
        public static void SayUrgentSubtitled(string spokenText, string subtitleText) { FireSubtitleOnly(subtitleText, true, "", 0f); SayVoiceOnly(spokenText, urgent: true); }

        /// <summary>Ignores the voice-enabled setting and UseTolkFallback: the recorded clip when there is one, otherwise the screen reader. No subtitle.</summary>
        public static void SayForced(string text)
        {
            // No subtitle fires on the forced paths.
            if (UtilityVoice.TryPlay(text, false)) return;
            EnsureBackend();
            _backend.Say(text, SpeechPriority.Polite);
        }
        public static void SayUrgentForced(string text)
        {
            Debug.Log("[SPEECH] SayUrgentForced: \"" + text.Substring(0, Math.Min(60, text.Length)) + "\"");
            if (UtilityVoice.TryPlay(text, urgent: true)) return;
            EnsureBackend();
            _backend.Say(text, SpeechPriority.Urgent);
        }

        /// <summary>
        /// Fired by Stop(): voice players elsewhere in the game that are not Speech's Say() path
        /// subscribe here so one Stop() call still goes silent everywhere.
        /// </summary>
        public static event Action Silenced;

        /// <summary>Also stops every voice-bus source in the scene, not just game speech (Kokoro/Tolk).</summary>
        public static void Stop()
        {
            UtilityVoice.Stop();
            DramaticVoice.StopAll();
            // Scans the scene on every call. The bus name must match "Voice" exactly.
            foreach (var n in UnityEngine.Object.FindObjectsByType<BoundAudioSource>(FindObjectsSortMode.None))
                if (n != null && n.Bus == "Voice") n.StopSpeech();
            // The backend stops after the clip players, so the screen reader is silenced too.
            EnsureBackend();
            _backend.StopAll();
            // Raised last, after the built-in players have stopped.
            Silenced?.Invoke();
        }

        // ---- state queries ----
        public static bool HasScreenReader { get { EnsureBackend(); return _backend.HasScreenReader; } }
        public static bool SupportsRate { get { EnsureBackend(); return _backend.SupportsRate; } }
        public static void SetRate(int rate) { EnsureBackend(); _backend.SetRate(rate); }

        // ---- Toughie announcement wrappers ----
        // Speaks "Toughie: <text>" through the screen reader, with the subtitle on the
        // "toughie" channel. Polite and urgent variants.
        public static void Toughie(string text) { TextSpoken?.Invoke(text, false, "toughie", 0f); EnsureBackend(); _backend.Say("Toughie: " + text, SpeechPriority.Polite); }
        /// <summary>
        /// These wrappers skip the voice setting, UseTolkFallback and recorded clips, and always go
        /// to the backend. The name prefix is spoken but left off the subtitle.
        /// </summary>
        public static void ToughieUrgent(string text) { TextSpoken?.Invoke(text, true, "toughie", 0f); EnsureBackend(); _backend.Say("Toughie: " + text, SpeechPriority.Urgent); }

        // Speaks "Satinacus: <text>" through the screen reader, with the subtitle on the
        // "satinacus" channel. Same polite/urgent split as the Toughie wrappers above.
        public static void Satinacus(string text) { TextSpoken?.Invoke(text, false, "satinacus", 0f); EnsureBackend();  _backend.Say("Satinacus: " + text, SpeechPriority.Polite); }
        public static void SatinacusUrgent(string text) { TextSpoken?.Invoke(text, true, "satinacus", 0f); EnsureBackend(); _backend.Say("Satinacus: " + text, SpeechPriority.Urgent); }
    }
}
