using System;
using System.Collections;
using System.Globalization;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Plays the hidden end of the hunt: a warning, a looping timer, alarms in the last minute,
    /// then the banishment. Awake registers this as the instance the static members read, so with
    /// no clock in the scene SecondsLeft is 0 and Banishing is false.
    /// </summary>
    public sealed class HuntClock : MonoBehaviour
    {
        // SATINACUS: the forest is a timed test. The player never sees
        // the count, so the way they know is the way every blind player
        // knows how long they have: the world runs out. A warning first,
        // alarms in the last minute, and then Satinacus takes them home.
        //
        // -huntminutes N is the test harness knob for the forest time.
        // Set from a save so a reloaded forest resumes with the time
        // that was left instead of the full time; used once, then cleared.
        public static float ResumeSecondsLeft;
        /// <summary>
        /// Static, so a value set by -huntminutes also applies to every later forest in the same
        /// process.
        /// </summary>
        public static float HuntMinutes = 40f;
        /// <summary>
        /// Realtime clock value at which the triumph audio ends; -1 until a triumph has played.
        /// </summary>
        public static float TriumphEndsAt { get; private set; } = -1f;
        public const float RAIN_WINTER_MINUTES = 60f;
        const float TIMER_LEAD = 120f; // the count earns its own audio
        const string WARNING_VOICE = "Audio/Voice/Forest/Time_Almost_Up";
        const string WARNING_TEXT = "Your time is almost up.";
        const string TIMER_CLIP = "Audio/SFX/Forest/Forest_Natural_SelfTimer";
        const float TIMER_VOLUME = 0.35f;
        bool _warned;
        AudioSource _timerSrc;
        const float OMEN_LEAD = 60f;         // begins the last minute
        const float CALL_GAP_MIN = 8f;
        const float CALL_GAP_MAX = 16f;
        const float FIGHT_WAIT_MAX = 45f;    // never forced mid-blade
        const string ALARM_FOLDER = "Audio/SFX/Forest/Alarm";
        const string BANISH_LINE_ID = "satinacus_banish";
        const string BANISH_TEXT =
            "Forever is not your time frame. You shall be banished from here. "
            + "Do whatever you can, and be prepared for glory, or for the worst.";

        static HuntClock _instance;
        float _endsAt;
        bool _omen;
        bool _taking;
        float _nextCall;
        AudioClip[] _alarms;
        Transform _playerT;

        void Awake()
        {
            _instance = this;
            // -huntminutes N: a test harness sets the forest time to N
            // minutes so the warning and the banishment can be reached
            // quickly instead of after a full run.
            string[] args = Environment.GetCommandLineArgs();
            // The flag needs a value after it, parsed in the invariant culture so "0.5" reads the
            // same under any locale; a missing or unparsable value leaves HuntMinutes as it was.
            // For example, -huntminutes 0.5 ends the hunt 30 s after Awake, already inside both
            // leads, so the warning and the alarms start on the first Update.
            int i = Array.IndexOf(args, "-huntminutes");
            if (i >= 0 && i + 1 < args.Length
                && float.TryParse(args[i + 1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float hm))
                HuntMinutes = hm;
            _endsAt = Time.time + HuntMinutes * 60f;
            // A resumed time replaces the full time; zero or less means no resume.
            if (ResumeSecondsLeft > 0f)
            {
                _endsAt = Time.time + ResumeSecondsLeft;
                Debug.Log(
                    $"[HUNTCLOCK] resumed from save: {ResumeSecondsLeft / 60f:0.0} min left");
                ResumeSecondsLeft = 0f;
            }
            else
                Debug.Log($"[HUNTCLOCK] forest time {HuntMinutes} min");
            // PlayAlarm indexes this array without a length check, so it is never left empty: the
            // two synthesised clips fill in when the folder has no samples.
            _alarms = Resources.LoadAll<AudioClip>(ALARM_FOLDER);
            if (_alarms == null || _alarms.Length == 0)
                _alarms = new[] { SynthLaugh(), SynthSnigger() };
        }

        public static float SecondsLeft
        {
            // A live clock never reports zero. While the banishment runs it reports 1, and past
            // the end, while a fight holds the banishment back, it also stays at 1.
            get { return _instance == null ? 0f : (_instance._taking ? 1f : Mathf.Max(1f, _instance._endsAt - Time.time)); }
        }
        public static bool Banishing { get { return _instance != null && _instance._taking; } }

        // Bad weather gives time back by moving the end
        // of the hunt later.
        public static void Extend(float seconds)
        {
            // Ignored once the banishment has started. Flags already set stay set, so an extension
            // after the warning or the last minute does not replay the warning or stop the alarms.
            if (_instance == null || _instance._taking || seconds <= 0f) return;
            _instance._endsAt += seconds;
            Debug.Log(
                $"[HUNTCLOCK] extended by {seconds / 60f:0.0} min for the weather");
        }

        // Cuts what is left of the hunt to thirty seconds.
        public static void EndSoon()
        {
            // Sets the end rather than shortening it, so a hunt with less than 30 s left gets more
            // time. After the banishment starts it has no effect, because Update returns early.
            if (_instance != null) _instance._endsAt = Time.time + 30f;
        }

        void Update()
        {
            if (_taking) return;
            // A timer the player never sees has to be heard.
            // Two minutes out a voice says so, and the self-timer clip
            // takes over underneath the alarms.
            if (!_warned && Time.time >= _endsAt - TIMER_LEAD)
            {
                _warned = true;
                // Checked before the last-minute test, so in a hunt shorter than two minutes both
                // start in the same frame.
                StartCoroutine(TwoMinuteWarning());
            }
            // The last minute. From here the alarms call around
            // the player so they hear the change.
            if (!_omen && Time.time >= _endsAt - OMEN_LEAD)
            {
                _omen = true;
                // The first alarm plays in this same frame; later ones follow the gap set below.
                _nextCall = Time.time;
            }
            if (_omen && Time.time >= _nextCall)
            {
                PlayAlarm();
                // The gap tightens as the clock runs out, but both ends are
                // jittered so it never settles into a pattern the player can
                // count and keep time off.
                float t = Mathf.Clamp01((_endsAt - Time.time) / OMEN_LEAD);
                // Worked numbers: at the start of the last minute t is 1, so the gap is 16 s times
                // 0.8 to 1.2, giving 12.8 to 19.2 s. At the end t is 0, giving 3.2 to 4.8 s. Past
                // the end t stays clamped at 0, so alarms keep coming at that rate while a fight
                // holds the banishment.
                _nextCall = Time.time
                    + Mathf.Lerp(4f, CALL_GAP_MAX, t)
                    * UnityEngine.Random.Range(0.8f, 1.2f);
            }
            if (Time.time < _endsAt) return;
            // A fight in progress holds the banishment back,
            // for at most FIGHT_WAIT_MAX seconds.
            if (ForestEnemyBase.AnyFightInProgress && Time.time < _endsAt + FIGHT_WAIT_MAX)
                return;              // hold it back while a blade is out
            // Set before the coroutine starts so no later frame starts a second Banish. It also
            // stops the alarms and freezes SecondsLeft at 1.
            _taking = true;
            StartCoroutine(Banish());
        }

        IEnumerator TwoMinuteWarning()
        {
            Debug.Log("[HUNTCLOCK] two-minute warning");
            var voice = Resources.Load<AudioClip>(WARNING_VOICE);
            // The line goes through the screen reader at once, not after
            // the sample: a screen-reader player gets the same warning
            // whether or not they hear the file.
            Speech.FireSubtitleOnly(WARNING_TEXT, true, "", 2.5f);
            // Without a voice clip the timer waits 0.5 s. Otherwise it waits the clip length plus
            // 0.4 s, so the loop never starts under the voice.
            float warn = 0.5f;
            if (voice != null)
            {
                var src = Make2D("TimeWarningVoice", "Voice", 1f);
                src.PlayOneShot(voice);
                Destroy(src.gameObject, voice.length + 0.5f);
                warn = voice.length + 0.4f;
            }
            yield return new WaitForSeconds(warn);
            // The count itself, looping until the banishment.
            var clock = Resources.Load<AudioClip>(TIMER_CLIP);
            // If the banishment began during the wait, FadeTimer has already found no timer
            // source, so a loop started now would keep ticking.
            if (clock == null || _taking) yield break;
            _timerSrc = Make2D("ForestSelfTimer", "SFX", TIMER_VOLUME);
            _timerSrc.clip = clock;
            _timerSrc.loop = true;
            _timerSrc.Play();
            Debug.Log(
                $"[HUNTCLOCK] self-timer running ({clock.length:0.0} s loop)");
        }

        /// <summary>
        /// Parented to the clock, so these sources go with it. The BoundAudioSource baseline starts
        /// at the same volume as the source.
        /// </summary>
        AudioSource Make2D(string name, string bus, float volume)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.spatialBlend = 0f;
            s.playOnAwake = false;
            s.volume = volume;
            var b = go.AddComponent<BoundAudioSource>();
            b.Bus = bus;
            b.SetBaseline(volume);
            return s;
        }

        // The timer must not keep ticking after Satinacus has taken the
        // player back. A short fade, not a cut.
        IEnumerator FadeTimer(float seconds)
        {
            if (_timerSrc == null) yield break;
            var bound = _timerSrc.GetComponent<BoundAudioSource>();
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // The source renormalises itself every frame from its
                // baseline, so fading the AudioSource volume directly
                // would do nothing at all.
                if (bound != null) bound.SetBaseline(TIMER_VOLUME * (1f - t / seconds));
                yield return null;
            }
            _timerSrc.Stop();
        }

        // The line said, the triumph played, and only then
        // the pull, sequenced rather than stacked.
        IEnumerator Banish()
        {
            // Run as its own coroutine so the fade overlaps the waits below instead of delaying
            // them.
            StartCoroutine(FadeTimer(1.5f));
            // The weather bonus is settled here, with a
            // pause so it is heard before Satinacus speaks.
            if (ForestWeather.Bad)
            {
                ForestWeather.SettleBonus();
                yield return new WaitForSeconds(3.5f);
            }
            // A tremor that never finished is settled before he can
            // banish on it.
            float tremor = FloatingVillages.AtBanish();
            // AtBanish returns how long to wait; zero or less means no wait.
            if (tremor > 0f) yield return new WaitForSeconds(tremor);
            // In the normal forest the survived hunt is answered first, and
            // a completed forest gets its own pause before the banishment.
            string scene = SceneManager.GetActiveScene().name;
            // Exact scene-name match; every other scene goes straight to the banish line.
            if (scene == "NormalForest")
            {
                ForestQuests.HuntSurvived();
                yield return new WaitForSeconds(3.5f);
                if (ForestQuests.CheckForestComplete())
                    yield return new WaitForSeconds(4f);
            }
            DramaticVoice.Satinacus(BANISH_LINE_ID, BANISH_TEXT);
            // When no clip is found, the wait assumes 10 s for the line. In both cases 0.8 s of
            // silence follows it before the triumph.
            var line = DramaticVoice.LookupClip("satinacus", BANISH_LINE_ID);
            // The triumph waits for the whole banish line, so it never
            // plays over it.
            yield return new WaitForSeconds((line != null ? line.length : 10f) + 0.8f);
            float gap = PlayTriumph();
            // The pull swell is scheduled against the
            // triumph, so it is already building by the time the cave opens.
            PlayPullSwell(gap);
            // A realtime wait, like TriumphEndsAt and the DSP-scheduled clips, so a changed
            // timeScale does not pull the fade away from the audio.
            yield return new WaitForSecondsRealtime(gap);
            SceneFader.FadeToScene("Cave", null, 0.8f);
        }

        // The mockery take is preferred; the laugh and the
        // purpose line are the fallback. Returns how long to wait before
        // the forest fades.
        static float PlayTriumph()
        {
            // Every triumph host survives the scene load, so the audio carries into the cave, and
            // is destroyed on a timer shortly after its clip ends.
            var mockery = Resources.Load<AudioClip>(MOCKERY);
            if (mockery != null)
            {
                var host = new GameObject("SatinacusMockery");
                UnityEngine.Object.DontDestroyOnLoad(host);
                float vol = 0.9f * AudioBus.GetLinearMultiplier("Voice");
                var s = Voice2D(host, mockery, vol);
                SourceGain.Add(s, MOCKERY_BOOST_DB);
                // Scheduled 0.05 s ahead on the DSP clock, the same lead added to TriumphEndsAt
                // and to the returned wait.
                s.PlayScheduled(AudioSettings.dspTime + 0.05);
                TriumphEndsAt = Time.realtimeSinceStartup + 0.05f + mockery.length;
                Debug.Log(
                    $"[HUNTCLOCK] Satinacus: the mockery ({mockery.length:0.0} s), forest fades at the thunderclap");
                UnityEngine.Object.Destroy(host, mockery.length + 0.5f);
                // Worked numbers: a 9 s mockery fades the forest after 0.05 + 6.83 = 6.88 s. A 5 s
                // mockery fades it at 5.05 s. TriumphEndsAt always counts the whole clip.
                return 0.05f + Mathf.Min(MOCKERY_THUNDER_AT, mockery.length);
            }
            const float c_leadIn = 0.05f;
            float voiceVolume = 0.9f * AudioBus.GetLinearMultiplier("Voice");
            var l = Resources.Load<AudioClip>(TRIUMPH_LAUGH);
            var p = Resources.Load<AudioClip>(TRIUMPH_PURPOSE);
            var triumphHost = new GameObject("SatinacusTriumph");
            UnityEngine.Object.DontDestroyOnLoad(triumphHost);
            double t0 = AudioSettings.dspTime + c_leadIn;
            // The laugh crests on the word 'pose' rather than marching
            // under the whole line as a track, keyed to the point so it
            // never misses it.
            float laughAt = p != null ? LAUGH_AT_POSE : 0f;
            float hold = 0f;
            if (p != null)
            {
                Voice2D(triumphHost, p, voiceVolume).PlayScheduled(t0);
                hold = p.length;
            }
            if (l != null)
            {
                var laughSrc = Voice2D(triumphHost, l, voiceVolume);
                laughSrc.PlayScheduled(t0 + laughAt);
                var fade = triumphHost.AddComponent<LaughFade>();
                fade.Src = laughSrc; fade.StartDsp = t0 + laughAt;
                fade.Length = l.length; fade.Hold = LAUGH_HOLD;
                fade.Volume = voiceVolume;
                hold = Mathf.Max(hold, laughAt + l.length);
            }
            // The clip's full length sets the wait, because the forest
            // stays for all of it now and the fade is what ends it.
            TriumphEndsAt = Time.realtimeSinceStartup + c_leadIn
                + Mathf.Max(laughAt + (l != null ? l.length : 0f),
                            p != null ? 2.8f : 0f);
            Debug.Log(
                $"[HUNTCLOCK] Satinacus: 'God allows everything for a purpose', laugh at '-pose' (+{laughAt:0.00} s), fading");
            UnityEngine.Object.Destroy(triumphHost, hold + 0.5f);
            // Worked numbers: with a 3 s purpose line and a 4 s laugh, the laugh ends at 2.36 + 4
            // = 6.36 s, which is the hold, and the host goes 0.5 s after that. The forest fades at
            // 0.05 + 2.36 = 2.41 s, on the crest. TriumphEndsAt counts the laugh's end, or 2.8 s
            // when only the purpose line exists.
            return c_leadIn + laughAt;
        }

        const string TRIUMPH_LAUGH = "Audio/Voice/Satinacus/Satinacus_Triumph_Laugh";
        const string TRIUMPH_PURPOSE = "Audio/Voice/Satinacus/Satinacus_Purpose";
        // The gap between the purpose line starting and
        // the laugh cresting on its word 'pose'.
        const float LAUGH_AT_POSE = 2.36f;
        /// <summary>
        /// Seconds the laugh stays at full volume before LaughFade starts its cosine fade.
        /// </summary>
        const float LAUGH_HOLD = 0.25f;
        const string MOCKERY = "Audio/Voice/Satinacus/Satinacus_Mockery";
        const float MOCKERY_THUNDER_AT = 6.83f;
        const float MOCKERY_BOOST_DB = 3f;
        const string PULL_SWELL = "Audio/Voice/Satinacus/Satinacus_Pull_Swell";
        /// <summary>
        /// Seconds into the swell clip at which it crests.
        /// </summary>
        const float PULL_CREST = 3.3f;
        const float PULL_VOLUME = 0.55f;

        static void PlayPullSwell(float fadeAt)
        {
            var swell = Resources.Load<AudioClip>(PULL_SWELL);
            if (swell == null) return;

            var go = new GameObject("SatinacusPull");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var src = Voice2D(go, swell, PULL_VOLUME * AudioBus.GetLinearMultiplier("Voice"));

            // Aligned so the crest lands INSIDE the fade rather than
            // after the cave is already loading.
            float delay = Mathf.Max(0.05f, fadeAt + 1.55f - PULL_CREST);
            // The crest lands 1.55 s after the forest starts fading. Worked numbers: for a fade at
            // 2.41 s the delay is 2.41 + 1.55 - 3.3 = 0.66 s. The 0.05 s floor applies when the
            // fade is under 1.8 s away, and then the crest comes later than that.
            src.PlayScheduled(AudioSettings.dspTime + delay);
            UnityEngine.Object.Destroy(go, delay + swell.length + 0.5f);
            Debug.Log(
                $"[HUNTCLOCK] Satinacus's pull: swell in {delay:0.00} s, crest in the dark");
        }

        // A 2-D voice source that ignores the listener volume.
        static AudioSource Voice2D(GameObject go, AudioClip clip,
                                    float volume)
        {
            // No BoundAudioSource is attached and listener volume is ignored, so each caller
            // multiplies in the Voice bus gain itself.
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.spatialBlend = 0f;
            s.ignoreListenerVolume = true;
            s.playOnAwake = false;
            s.volume = volume;
            return s;
        }

        void PlayAlarm()
        {
            // The player is found by tag once and cached. With no player the alarm is skipped, but
            // Update still schedules the next one.
            if (_playerT == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _playerT = p.transform;
            }
            // Positioned at a random point on a radius around the player, so it moves
            // between plays and "where is it?" is genuinely unknown; never drawn.
            var clip = _alarms[UnityEngine.Random.Range(0, _alarms.Length)];
            float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Each alarm is 8 to 16 m out horizontally and 2 to 6 m up, heard with logarithmic
            // rolloff between 6 and 45 m.
            float dist = UnityEngine.Random.Range(8f, 16f);
            var go = new GameObject("ForestAlarm");
            go.transform.position = _playerT.position
                + new Vector3(Mathf.Cos(ang) * dist,
                              UnityEngine.Random.Range(2f, 6f),
                              Mathf.Sin(ang) * dist);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 6f; src.maxDistance = 45f;
            src.playOnAwake = false;
            var b = go.AddComponent<BoundAudioSource>();
            b.Bus = "Environment";
            b.SetBaseline(0.8f);
            SpatialSource.Ensure(src);
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        }

        // ---- the tone, built where there was nothing ---------------
        // Used when the alarm folder holds no samples: synthesised once
        // and kept in memory.
        static AudioClip SynthLaugh()
        {
            // a held tone under breathy noise
            return Synth("GhostlyLaugh_Synth", 2.2f, 4, 0.42f, 320f, 180f);
        }
        static AudioClip SynthSnigger()
        {
            return Synth("GhostlySnigger_Synth", 1.1f, 5, 0.17f, 520f, 420f);
        }

        static AudioClip Synth(string name, float dur, int bursts,
                               float gap, float f0, float f1)
        {
            // Mono, 44100 Hz. A 2.2 s clip is 97020 samples.
            int n = Mathf.CeilToInt(44100 * dur);
            float[] d = new float[n];
            // Seeded by the name's length, so a given name always produces the same noise.
            var rnd = new System.Random(name.Length);
            float noise = 0f;
            for (int b = 0; b < bursts; b++)
            {
                // Burst b starts at 0.05 + b·gap s and lasts 70% of the gap. For the laugh, 4
                // bursts at 0.42 s end at 1.60 s, inside 2.2 s. The bound check below cuts off any
                // burst that would run past the clip.
                int start = (int)((0.05f + b * gap) * 44100);
                int len = (int)(gap * 0.7f * 44100);
                // Pitch steps from f0 on the first burst to f1 on the last. With a single burst
                // the Max keeps the divisor at 1 and the pitch at f0.
                float baseF = Mathf.Lerp(f0, f1, b / (float)Mathf.Max(1, bursts - 1));
                for (int i = 0; i < len && start + i < n; i++)
                {
                    float t = i / 44100f;
                    float env = Mathf.Sin(Mathf.PI * i / len);
                    // A one-pole low-pass on white noise, which gives the breathy layer.
                    noise += 0.2f * ((float)rnd.NextDouble() * 2f - 1f - noise);
                    float tone = Mathf.Sin(2 * Mathf.PI * baseF * t) * 0.25f
                        + Mathf.Sin(2 * Mathf.PI * baseF * 2.01f * t) * 0.08f;
                    d[start + i] += (tone + noise * 0.9f) * env * 0.5f;
                }
            }
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }
    }

    // Holds the laugh at full volume for Hold seconds,
    // then a cosine fade over the rest of its length.
    sealed class LaughFade : MonoBehaviour
    {
        public AudioSource Src;
        public double StartDsp;
        public float Length, Hold;
        public float Volume;
        void Update()
        {
            if (Src == null) return;
            float t = (float)(AudioSettings.dspTime - StartDsp);
            if (t <= Hold) { Src.volume = Volume; return; }
            // The Max guards against a clip no longer than the hold. Worked numbers: u = 0 gives
            // full volume, 0.5 gives half, 1 gives silence. Before the scheduled start t is
            // negative and the volume sits at full. This writes the volume every frame, overriding
            // any other setter.
            float u = Mathf.Clamp01((t - Hold) / Mathf.Max(0.1f, Length - Hold));
            Src.volume = Volume * 0.5f * (1f + Mathf.Cos(Mathf.PI * u));
        }
    }
}
