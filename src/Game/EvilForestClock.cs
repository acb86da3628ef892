using UnityEngine;
using UnityEngine.SceneManagement;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// In the Evil Forest the player gets 90 minutes, then the forest devours them: a game
    /// over. Half an hour before the end the way out is offered. Two minutes before the end:
    /// an eerie alarm and a warning (subtitled). At the end: "The Evil Forest has devoured
    /// you." through the same path as being killed.
    /// -evilminutes N overrides the 90 (for testing). A saved game may resume the clock with
    /// the time it had left. The clock is owned by the Evil Forest scene: when that scene
    /// unloads, it is gone.
    /// </summary>
    public sealed class EvilForestClock : MonoBehaviour
    {
        public const float LIMIT_MINUTES = 90f;
        const float ALARM_LEAD = 120f;  // two minutes before the end: the alarm
        const string ALARM_CLIP = "Audio/SFX/EvilForest/Evil_Forest_Alarm";
        const string DEVOUR_CLIP = "Audio/SFX/EvilForest/Evil_Forest_Devour";
        const float ALARM_VOLUME = 0.6f;
        const string ALARM_CAPTION = "An eerie alarm: the Evil Forest is stirring. Your time here is almost up.";
        const string DEVOUR_TEXT = "The Evil Forest has devoured you.";

        static EvilForestClock _instance;
        public static float ResumeSecondsLeft;   // set by the load, consumed by Awake
        float _endsAt;
        bool _alarmed, _done, _offered;
        AudioSource _alarm;

        public static float SecondsLeft
        {
            // Zero means there is no clock in the scene. A running or stopped clock reports at
            // least one second, and a positive ResumeSecondsLeft is what Awake takes as a resume.
            get { return _instance == null ? 0f : _instance._done ? 1f : Mathf.Max(1f, _instance._endsAt - Time.time); }
        }

        void Awake()
        {
            // The newest clock registers itself. OnDestroy clears the static only if it still
            // points here.
            _instance = this;
            float minutes = LIMIT_MINUTES;
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-evilminutes");
            // Parsed with the invariant culture so "1.5" reads the same on every locale.
            // -evilminutes 1.5 gives 90 seconds, so both the offer and the alarm fire on the first
            // Update.
            if (i >= 0 && i + 1 < args.Length
                && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float m))
                minutes = m;
            _endsAt = Time.time + minutes * 60f;
            // A resumed time overrides both the limit and the command line. It is cleared once
            // used, so the next fresh entry gets the full limit.
            if (ResumeSecondsLeft > 0f)
            {
                _endsAt = Time.time + ResumeSecondsLeft;
                Debug.Log($"[EVILCLOCK] resumed from save: {ResumeSecondsLeft / 60f:0.0} min left");
                ResumeSecondsLeft = 0f;
            }
            else Debug.Log($"[EVILCLOCK] the Evil Forest allows {minutes} min");
        }

        // takes time off the clock, but always leaves at least a minute
        public static void Lose(float seconds)
        {
            if (_instance == null || _instance._done) return;
            // The floor is a minute from now. With 5 minutes left, Lose(600) leaves 1 minute; with
            // 30 seconds left, the end moves out to a minute. A stopped or devoured clock is left
            // alone.
            _instance._endsAt = Mathf.Max(Time.time + 60f, _instance._endsAt - seconds);
        }

        // the way out stops the clock for good - destroying the clock would resume it
        public static void Stop() { if (_instance != null) { _instance._done = true; if (_instance._alarm != null) _instance._alarm.Stop(); } }

        void OnDestroy() { if (_instance == this) _instance = null; }

        void Update()
        {
            if (_done) return;
            // The leads are measured against the current end, so a Lose that pulls the end in can
            // make the offer or the alarm fire at once. Each flag lets its step run only once.
            const float OFFER_LEAD = 30f * 60f;
            if (!_offered && Time.time >= _endsAt - OFFER_LEAD)
            {
                _offered = true;
                Debug.Log("[EVILCLOCK] half an hour left: the way out is offered");
                Speech.SayMenuParts(OFFER_PARTS, string.Join(" ", OFFER_PARTS), urgent: true);
            }
            if (!_alarmed && Time.time >= _endsAt - ALARM_LEAD)
            {
                _alarmed = true;
                SoundAlarm();
            }
            // With a very short limit, the offer, the alarm and the devouring can all happen in
            // one frame, in that order.
            if (Time.time < _endsAt) return;
            // Set before Devour so the kill runs only once.
            _done = true;
            Devour();
        }

        // the two-minutes-left alarm goes through the normal subtitle path - hearing
        // impaired and screen reader alike
        void SoundAlarm()
        {
            Debug.Log("[EVILCLOCK] the eerie alarm: two minutes left");
            Speech.FireSubtitleOnly(ALARM_CAPTION, true, "", 0f);
            // Falls back to a synthesized clip when the file cannot be loaded.
            var clip = Resources.Load<AudioClip>(ALARM_CLIP) ?? SynthAlarm();
            var go = new GameObject("EvilForestAlarm");
            // Parented to the clock, so the alarm goes away with the clock and its scene.
            go.transform.SetParent(transform, false);
            _alarm = go.AddComponent<AudioSource>();
            _alarm.clip = clip;
            _alarm.loop = true;
            // Fully 2D: the same volume wherever the listener stands.
            _alarm.spatialBlend = 0f;
            _alarm.playOnAwake = false;
            _alarm.volume = ALARM_VOLUME;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(ALARM_VOLUME);
            _alarm.Play();
        }

        void Devour()
        {
            Debug.Log("[EVILCLOCK] time is up: the Evil Forest devours the player");
            if (_alarm != null) _alarm.Stop();
            // Must be set before KillPlayer runs.
            DemoEnding.DeathEndsDemo = true; // the demo's ending, even when devoured
            PlayerStats.KillPlayer(DEVOUR_TEXT, Resources.Load<AudioClip>(DEVOUR_CLIP), null);
        }

        // a low drone swelling in and out with a tolling strike every three seconds, 6 s:
        // the stand-in for the alarm file
        static AudioClip SynthAlarm()
        {
            const int rate = 44100;
            // 6 s mono at 44.1 kHz makes 264,600 samples.
            int n = 6 * rate;
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // Zero at 0 s and 6 s and full at 3 s, so the drone is silent at the loop seam.
                float swell = 0.5f - 0.5f * Mathf.Cos(6.2831855f * t / 6f); // swell in, fade out
                // 55 Hz against 58.3 Hz beats about 3.3 times a second.
                float tone = Mathf.Sin(6.2831855f * 55f * t) * 0.3f + Mathf.Sin(6.2831855f * 58.3f * t) * 0.25f + Mathf.Sin(6.2831855f * 82.4f * t) * 0.12f;
                // the toll, struck anew every three seconds
                float since = t % 3f;
                // By the next strike the toll has decayed to e^-4.8, under 1%.
                float toll = Mathf.Exp(-since * 1.6f) * (Mathf.Sin(6.2831855f * 196f * since) * 0.35f + Mathf.Sin(6.2831855f * 277f * since) * 0.2f);
                // Worst case is (0.67 + 0.55) × 0.55 ≈ 0.67, below clipping.
                data[i] = (tone * swell + toll) * 0.55f;
            }
            var clip = AudioClip.Create("EvilForestAlarm_Synth", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
        static readonly string[] OFFER_PARTS = {
            "You have half an hour until a catastrophe befalls you.",
            "You can quit now with whatever you have gathered and fend for yourself outside these dangerous grounds, or stay.",
            "Quit or take the chance.",
            "If you happen to have gathered a wand, take it out from your supplies and just give it a swing."
        };
    }

    /// <summary>
    /// The wand: swung in the Evil Forest, it plays a shimmering sound and carries the
    /// player out onto the path through a fade. The wand is spent and the clock stops.
    /// </summary>
    public static class EvilForestEscape
    {
        const string ESCAPE_CLIP = "Audio/SFX/EvilForest/Wand_Escape";
        const string ESCAPE_TEXT = "The wand carries you out of the Evil Forest.";
        static bool _going;

        // the usable Wand supplies item swings it: out of the forest, and the wand is spent
        public static void Swing()
        {
            // Stops a second swing during the fade. Arrived clears it.
            if (_going) return;  // still on the way out
            // Checked before the wand is spent, so a swing elsewhere keeps the wand.
            if (SceneManager.GetActiveScene().name != "EvilForest")
            { Speech.SaySubtitled("The wand does nothing here.", "The wand does nothing here."); return; }
            _going = true;
            Supplies.UseUpWand();
            // Stopped before the fade, so the forest cannot devour the player on the way out.
            EvilForestClock.Stop();  // the way out: the clock stops for good
            Debug.Log("[ESCAPE] the wand is swung: out of the Evil Forest, to the path");
            PlaySound();
            Speech.SayUrgent(ESCAPE_TEXT);
            PathwayToMiririx.Scenes.SceneFader.FadeToScene("EvilForestPath");
            SceneManager.sceneLoaded += Arrived;
        }

        static void Arrived(Scene s, LoadSceneMode m)
        {
            // Unhooks on the first scene load after the swing, whichever scene that is.
            SceneManager.sceneLoaded -= Arrived;
            _going = false;
        }

        static void PlaySound()
        {
            var clip = Resources.Load<AudioClip>(ESCAPE_CLIP) ?? Shimmer();
            var go = new GameObject("WandEscapeSound");  // survives the scene change
            // Kept across the scene change so the sound is not cut off, and removed half a second
            // after the clip ends.
            Object.DontDestroyOnLoad(go);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 0f;
            src.ignoreListenerVolume = true;
            // The listener volume is bypassed and the SFX bus level applied instead, read once
            // when the sound starts.
            src.volume = 0.7f * AudioBus.GetLinearMultiplier("SFX");
            src.Play();
            Object.Destroy(go, clip.length + 0.5f);
        }

        // stand-in: a rising, trembling pair of tones over a breath of noise, 2.5 s
        static AudioClip Shimmer()
        {
            const int rate = 44100;
            // 2.5 s at 44.1 kHz makes 110,250 samples.
            int n = (int)(2.5f * rate);
            var data = new float[n];
            // A fixed seed gives the same noise every time.
            var rng = new System.Random(7);
            float noise = 0f, p1 = 0f, p2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // Zero at both ends, with the peak at 1.25 s.
                float env = Mathf.Sin(Mathf.PI * t / 2.5f);
                float freq = Mathf.Lerp(420f, 1400f, t / 2.5f);
                // The phase is accumulated because the pitch glides from 420 to 1400 Hz.
                // sin(2π·f·t) with a changing f would overshoot the glide. The second tone stays
                // at 1.5 times the first.
                p1 += 6.2831855f * freq / rate;
                p2 += 6.2831855f * freq * 1.5f / rate;
                // A one-pole low-pass on white noise, so it sounds like a soft breath rather than
                // hiss.
                noise += 0.05f * ((float)rng.NextDouble() * 2f - 1f - noise);
                // A 9 Hz tremble between 0.2 and 1.0.
                float shimmer = 0.6f + 0.4f * Mathf.Sin(6.2831855f * 9f * t);
                float tones = (Mathf.Sin(p1) * 0.18f + Mathf.Sin(p2) * 0.1f) * shimmer;
                data[i] = env * (tones + noise * 0.8f);
            }
            var clip = AudioClip.Create("WandEscape_Synth", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
