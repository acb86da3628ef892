/*
 * Saves the four bus volume percentages between runs and turns key presses into changes to volume,
 * ear model and accessibility settings, each announced through speech. A hidden instance is
 * created before the first scene loads. Its Awake restores the saved percentages into AudioBus and
 * applies the saved accessibility switches. OnEnable then subscribes to AudioBus.VolumeChanged, so
 * every later percent change rewrites the settings file. Update first runs diagnostic logs, which
 * are gated by launch flags and timers. It then checks the hotkeys in a fixed order and returns
 * after the first one it handles, so at most one hotkey acts per frame.
 */
using System;
using System.IO;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Loads and saves the bus volume percentages, and handles the volume
    /// and accessibility hotkeys with spoken announcements.
    /// </summary>
    public sealed class AudioMixerController : MonoBehaviour
    {
        /// <summary>
        /// Shape of the JSON settings file. JsonUtility matches JSON keys to these field names, so
        /// renaming a field means values for it in existing files are no longer read. There is no
        /// mute field, so mute states are never stored.
        /// </summary>
        [System.Serializable]
        class MixerSettings
        {
            public int music = AudioBus.DefaultPercent;
            public int sfx = AudioBus.DefaultPercent;
            public int env = AudioBus.DefaultPercent;
            public int voice = AudioBus.DefaultPercent;
        }

        const string SettingsFileName = "audio_settings.json";

        /// <summary>
        /// Read once from the launch arguments; -limitlog turns on the once-per-second limiter
        /// statistics log in Update.
        /// </summary>
        static readonly bool LimitLog =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-limitlog") >= 0;
        /// <summary>
        /// Both timers start at zero, so their first checks pass on the first frame.
        /// </summary>
        float _nextLimiterNote;
        float _nextLimitLog;

        /// <summary>
        /// Runs before the first scene loads, so the controller exists in every scene without being
        /// placed. DontDestroyOnLoad keeps this single instance alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            var go = new GameObject("[AudioMixerController]") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<AudioMixerController>();
        }

        void Awake()
        {
            // Awake runs before OnEnable subscribes to VolumeChanged, so the SetPercent calls made
            // while loading do not trigger a save that writes the same values back.
            LoadSettings();
            PathwayToMiririx.Accessibility.ScreenReaderMode.ApplySaved();
            PathwayToMiririx.Accessibility.GraphicsSwitch.ApplySaved();
            PathwayToMiririx.Accessibility.PictureSwitch.ApplySaved();
        }

        void OnEnable()
        {
            AudioBus.VolumeChanged += OnBusChanged;
        }

        void OnDisable()
        {
            AudioBus.VolumeChanged -= OnBusChanged;
        }

        static readonly bool FpsLog =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fpslog") >= 0;
        bool _measuring; float _nextFps;
        /// <summary>
        /// Turns on render-time measurement for the main viewport on the first call and returns.
        /// Later calls log a summary every 5 seconds of unscaled time, so pausing or time scaling
        /// does not change the cadence.
        /// </summary>
        void LogFrames()
        {
            var vp = (Godot.Engine.GetMainLoop() as Godot.SceneTree)?.Root
                .GetViewportRid() ?? default;
            if (!_measuring) { Godot.RenderingServer.ViewportSetMeasureRenderTime(vp, true);
                _measuring = true; _nextFps = Time.unscaledTime + 5; return; }
            if (Time.unscaledTime < _nextFps) return;
            _nextFps = Time.unscaledTime + 5;
            Debug.Log($"[FPS] {Godot.Engine.GetFramesPerSecond():0} fps, graphics card {Godot.RenderingServer.ViewportGetMeasuredRenderTimeGpu(vp):0.00} ms, drawing on the processor {Godot.RenderingServer.ViewportGetMeasuredRenderTimeCpu(vp):0.00} ms, picture {PictureQuality.Mode}{(PictureQuality.Flat?", 2D cost "+IxnoDor.Bridge.FlatCost():"")}, frame {Time.unscaledDeltaTime*1000:0.0} ms");
        }

        float _nextProbe;
        void Update()
        {
            Accessibility.PictureSwitch.WatchSound();
            if (FpsLog) LogFrames();
            if (LimitLog && Time.unscaledTime >= _nextLimitLog)
            {
                _nextLimitLog = Time.unscaledTime + 1f;
                Debug.Log("[LIMITLOG] " + UnityEngine.AudioEngine.TakeLimiterStats());
            }
            // Logs the voice probe result at most every 10 seconds while the probe is on.
            if (PathwayToMiririx.Audio.SteamAudio.VoiceProbe.On
                && Time.unscaledTime >= _nextProbe)
            {
                _nextProbe = Time.unscaledTime + 10f;
                Debug.Log("[VOICEPROBE] 3D voice output against input"
                          + PathwayToMiririx.Audio.SteamAudio.VoiceProbe.Take());
            }
            // Every 30 seconds, log when the limiter held the mix down by
            // more than 3 dB.
            if (Time.unscaledTime >= _nextLimiterNote)
            {
                _nextLimiterNote = Time.unscaledTime + 30f;
                // Returns how far the limiter held the mix down, as a negative dB value. Only
                // drops beyond 3 dB are logged, together with all four bus percentages.
                float held = UnityEngine.AudioEngine.TakeLimiterDb();
                if (held < -3f)
                    Debug.Log($"[AUDIO] limiter held the mix down by {-held:0.0} dB " +
                        $"(volumes: sfx {AudioBus.GetPercent("SFX")}, env " +
                        $"{AudioBus.GetPercent("Environment")}, music " +
                        $"{AudioBus.GetPercent("Music")}, voice " +
                        $"{AudioBus.GetPercent("Voice")})");
            }

            // Alt+V toggles spoken feedback and announces the new state.
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && Input.GetKeyDown(KeyCode.V)
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                // Alt+V excludes Ctrl but not Shift, so Alt+Shift+V also toggles voice.
                bool on = !PathwayToMiririx.Accessibility.Speech.VoiceEnabled;
                PathwayToMiririx.Accessibility.Speech.SetVoiceEnabled(on);
                string w = on ? "Voice enabled." : "Voice disabled.";
                PathwayToMiririx.Accessibility.Speech.FireSubtitleOnly(w, true, "", 0f);
                PathwayToMiririx.Accessibility.Speech.SayUrgentForced(w);
                return;
            }

            // Sound mode: Alt+S turns it on, Alt+3 turns it off.
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)
                && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
            {
                // Shift is excluded here, so Alt+Shift+S is not treated as Alt+S and falls through
                // to the later checks.
                if (Input.GetKeyDown(KeyCode.S)) { SoundMode.Set(true); return; }
                if (Input.GetKeyDown(KeyCode.Alpha3)) { SoundMode.Set(false); return; }
            }
            // Alt+L toggles the picture switch.
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && Input.GetKeyDown(KeyCode.L)
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            { Accessibility.PictureSwitch.Toggle(); return; }
            // Alt+G toggles the graphics switch.
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && Input.GetKeyDown(KeyCode.G)
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            { Accessibility.GraphicsSwitch.Toggle(); return; }
            // True only for Shift on its own, so Shift+F11 and Shift+F12 can step the ear model,
            // while Ctrl or Alt combined with those keys does nothing here.
            bool shiftDown = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)
                && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt);
            // F13 and F14 step the ear model without any modifier; Shift+F11 and Shift+F12 are the
            // alternative keys for the same action.
            bool upHit = Input.GetKeyDown(KeyCode.F14) || (shiftDown && Input.GetKeyDown(KeyCode.F12));
            bool downHit = Input.GetKeyDown(KeyCode.F13) || (shiftDown && Input.GetKeyDown(KeyCode.F11));
            if (upHit || downHit)
            {
                // Step through the ear models and announce the choice.
                string now = upHit ? SteamAudio.SteamAudioEngine.NextEar() : SteamAudio.SteamAudioEngine.PreviousEar();
                PathwayToMiririx.Accessibility.Speech.SayMenuParts(new[] { "Ear model: " + now },
                    "Ear model: " + now, true);
                return;
            }
            // Any held modifier stops the plain volume keys below, so Shift+F11 and Shift+F12
            // never reach the Voice volume steps.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                return;
            if (Input.GetKeyDown(KeyCode.F5)) { Step(AudioBus.SFX, -AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F6)) { Step(AudioBus.SFX, +AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F7)) { Step(AudioBus.Environment, -AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F8)) { Step(AudioBus.Environment, +AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F9)) { Step(AudioBus.Music, -AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F10)) { Step(AudioBus.Music, +AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F11)) { Step(AudioBus.Voice, -AudioBus.StepPercent); return; }
            if (Input.GetKeyDown(KeyCode.F12)) { Step(AudioBus.Voice, +AudioBus.StepPercent); return; }
        }

        static void Step(string bus, int delta)
        {
            // Reads the percent before and after the change because AudioBus clamps to 0..100
            // silently. For example, with Voice at 100, Step(Voice, +10) leaves it at 100, no
            // VolumeChanged fires and nothing is saved, and the spoken verb becomes "Maximum."
            int before = AudioBus.GetPercent(bus);
            AudioBus.Adjust(bus, delta);
            int after = AudioBus.GetPercent(bus);

            // Unknown bus names still get a spoken label, built from the raw bus name.
            string busName = bus switch
            {
                AudioBus.Music => "Music volume",
                AudioBus.SFX => "Sound effects volume",
                AudioBus.Environment => "Environment volume",
                AudioBus.Voice => "Voice volume",
                _ => bus + " volume"
            };
            // An unchanged value means the step hit a limit, and the sign of delta tells which
            // limit: a positive delta means the maximum, a negative one the minimum.
            string verb = after == before
                ? (delta > 0 ? "Maximum." : "Minimum.")
                : (delta > 0 ? "Up." : "Down.");
            string line = $"{after} percent.";
            // The array holds the separate parts of the announcement. The second argument joins
            // them into one sentence, for example "Sound effects volume, 40 percent, down."
            PathwayToMiririx.Accessibility.Speech.SayMenuParts(new[] { busName + ".",
                line, verb },
                $"{busName}, {after} percent, {verb.TrimEnd('.').ToLowerInvariant()}.", true);
        }

        /// <summary>
        /// Any percent change on any bus rewrites the whole file; the bus and multiplier arguments
        /// are not used.
        /// </summary>
        void OnBusChanged(string bus, float newVol)
        {
            SaveSettings();
        }

        /// <summary>
        /// The file lives under Unity's per-user persistent data folder.
        /// </summary>
        string SettingsPath => Path.Combine(Application.persistentDataPath, SettingsFileName);

        void LoadSettings()
        {
            try
            {
                // With no file, every bus keeps its compiled-in starting percent of 50.
                if (!File.Exists(SettingsPath)) return;
                var json = File.ReadAllText(SettingsPath);
                var data = JsonUtility.FromJson<MixerSettings>(json);
                if (data == null) return;
                // SetPercent clamps stored values to 0..100 and ignores values that equal the
                // current percent. Each call that does change a percent also updates the master
                // stage shift.
                AudioBus.SetPercent(AudioBus.Music, data.music);
                AudioBus.SetPercent(AudioBus.SFX, data.sfx);
                AudioBus.SetPercent(AudioBus.Environment, data.env);
                AudioBus.SetPercent(AudioBus.Voice, data.voice);
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged as a warning rather than thrown; buses set
                // before the failure keep their new values.
                Debug.LogWarning($"AudioMixer: settings load failed — {ex.Message}");
            }
        }

        void SaveSettings()
        {
            try
            {
                // Takes a fresh snapshot of all four buses, so a single change still writes every
                // value.
                var data = new MixerSettings
                {
                    music = AudioBus.GetPercent(AudioBus.Music),
                    sfx = AudioBus.GetPercent(AudioBus.SFX),
                    env = AudioBus.GetPercent(AudioBus.Environment),
                    voice = AudioBus.GetPercent(AudioBus.Voice)
                };
                var json = JsonUtility.ToJson(data);
                // Overwrites the previous file completely; a failed write is only logged, and the
                // in-memory volumes stay as they are.
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"AudioMixer: settings save failed — {ex.Message}");
            }
        }
    }
}
