using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    // Game-wide pause (P): a three-way cycle with an accessibility aim — let the noise of
    // the world be heard, but let the player take in one thought at a time without
    // distraction. NOT the menu's PauseController (which owns Esc-while-playing and the
    // pause menu). Resume restores timeScale / mutes / music from state this class holds.
    //
    //   P press 1 — game fully paused: timeScale 0, sounds and music muted, the pause
    //               music plays (the start-screen theme as a stand-in until a proper
    //               pause track is supplied).
    //   P press 2 — environment audible, everything else still: environment bus unmuted
    //               and the pause music stopped, so the player hears the world without
    //               anything else going on around it.
    //   P press 3 — full resume.
    public static class GamePause
    {
        public enum PauseState { NotPaused, PausedMusic, PausedEnvironment }

        static PauseState _state = PauseState.NotPaused;
        public static bool IsPaused => _state != PauseState.NotPaused;
        public static PauseState State => _state;

        static AudioSource _pauseMusicSrc;
        static float _savedTimeScale = 1f;

        // Advance one step (bound to P).
        public static void Cycle()
        {
            switch (_state)
            {
                // Each press moves exactly one state along the cycle. There is no default branch.
                case PauseState.NotPaused:         EnterPausedMusic();        break;
                case PauseState.PausedMusic:       EnterPausedEnvironment();  break;
                case PauseState.PausedEnvironment: Resume();                  break;
            }
        }

        // We cross scenes / reset the player while paused (Esc to the main menu, then a new
        // game, reload, or graduation). Those flows rebuild the world without running Cycle's
        // resume step, so timeScale 0 and the muted buses would leak into the fresh game.
        // Any path that rebuilds the scene calls this to put the runtime back to a
        // known-good state. No-op when not paused.
        public static void HardReset()
        {
            if (_state == PauseState.NotPaused) return;
            RestorePausedRuntime();
        }

        static void RestorePausedRuntime()
        {
            // Every bus is unmuted whichever pause stage was reached, so HardReset works from
            // either stage.
            StopPauseMusic();
            AudioBus.SetMuted("Music", false);
            AudioBus.SetMuted("SFX", false);
            AudioBus.SetMuted("Environment", false);
            // _savedTimeScale is captured only on entering a pause. A saved value of 0 or below
            // (for example, paused while already frozen) resumes at 1 so the game cannot stay
            // stopped.
            Time.timeScale = _savedTimeScale > 0f ? _savedTimeScale : 1f;
            _state = PauseState.NotPaused;
        }

        static void EnterPausedMusic()
        {
            // Captured before zeroing, so resume returns to whatever scale was running, such as a
            // 0.5 slow-motion.
            _savedTimeScale = Time.timeScale;
            Time.timeScale  = 0f;
            AudioBus.SetMuted("Music",       true);   // pause music plays on its own untouched source below
            AudioBus.SetMuted("SFX",         true);
            AudioBus.SetMuted("Environment", true);
            StartPauseMusic();
            // The state is set only after the runtime changes and the music start.
            _state = PauseState.PausedMusic;
            Speech.SayUrgent("Game paused. Press P again for world sounds, or once more to resume.");
        }

        static void EnterPausedEnvironment()
        {
            StopPauseMusic();
            AudioBus.SetMuted("Environment", false);   // open the world up while everything else stays stopped
            _state = PauseState.PausedEnvironment;
            Speech.SayUrgent("Listening to the world. Press P to resume.");
        }

        static void Resume()
        {
            RestorePausedRuntime();
            Speech.SayUrgent("Resumed.");
        }

        // ---- pause music (start-screen theme as a stand-in) ----

        static void EnsurePauseMusicSource()
        {
            if (_pauseMusicSrc != null) return;
            var clip = Resources.Load<AudioClip>("Audio/Music/PathwayToMiririx_StartScreen");
            // With no clip, no source is created. StartPauseMusic then does nothing, the pause is
            // silent, and the load is tried again on the next pause.
            if (clip == null) return;
            // Hidden, unsaved and kept across scene loads, so one source serves every pause. It is
            // recreated only if Unity has destroyed it.
            var go = new GameObject("[GamePauseMusic]") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _pauseMusicSrc = go.AddComponent<AudioSource>();
            _pauseMusicSrc.clip        = clip;
            _pauseMusicSrc.loop        = true;
            _pauseMusicSrc.playOnAwake = false;
        }

        // Volume tied straight to the in-game Music bus scaled onto a 50.1% level,
        // so the pause track reads as quiet, background, but audible.
        static void StartPauseMusic()
        {
            EnsurePauseMusicSource();
            if (_pauseMusicSrc == null) return;
            float musicPct = AudioBus.GetPercent("Music");
            // Example: a Music bus at 80% gives 0.501 × 0.8 ≈ 0.40. The percentage is clamped to
            // 0–1 first, so values over 100 cap at 0.501.
            _pauseMusicSrc.volume = 0.501f * Mathf.Clamp01(musicPct / 100f);
            _pauseMusicSrc.Play();
        }

        static void StopPauseMusic()
        {
            if (_pauseMusicSrc == null) return;
            // No-op when nothing is playing, so HardReset and the environment step can call it
            // freely.
            if (_pauseMusicSrc.isPlaying) _pauseMusicSrc.Stop();
        }
    }
}
