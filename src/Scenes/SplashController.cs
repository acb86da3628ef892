using System.Collections;
using System.Collections.Generic;
using System.IO;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Copyright and dedication screen.
    ///
    /// Sighted players get a credit over a background image. Blind players
    /// get the same credit announced through speech, with the screen-reader
    /// notice first where screen reader mode is not on.
    ///
    /// The dedication follows, read one line at a time.
    ///
    /// On first launch only, the player is then asked whether to turn voice
    /// on; the answer is taken from Y or N. The pace and sound questions
    /// come next where they have not been answered yet.
    /// </summary>
    public sealed class SplashController : MonoBehaviour
    {
        /// <summary>
        /// Time before keys other than the arrows may leave the splash. MANIFEST_MIN_SECONDS
        /// applies the same way in the Manifest phase.
        /// </summary>
        private const float SPLASH_MIN_SECONDS = 3.5f;
        private const float MANIFEST_MIN_SECONDS = 8.0f;
        private const string NEXT_SCENE_NAME = "StartMenu";

        /// <summary>
        /// Phases run in this order. Done means the next scene has been requested.
        /// </summary>
        private enum Phase { Splash, Dedication, Manifest, Toggle, Pace, Sound, Done }
        private Phase _phase = Phase.Splash;
        private float _phaseTime;
        private bool _readyForInput;
        private bool _firstLaunch;
        private bool _ctrlSoloPending;

        // ---- startup notice -------------------------------------------

        public const string SCREEN_READER_NOTICE =
            "For optimum voice access, NVDA or any other screen reader is best turned off during game play.";

        // ---- music ----------------------------------------------------

        private const float MUSIC_BASELINE = 0.501f;
        private const string START_MUSIC = "Audio/Music/PathwayToMiririx_StartScreen";

        private BoundAudioSource _music;

        /// <summary>
        /// The splash's own music. It is a child of the scene and is
        /// destroyed when the scene changes; the game's music is separate and
        /// is left alone here.
        /// </summary>
        private BoundAudioSource PlayMusic(AudioClip clip, bool loop, float baseline)
        {
            // Parented to the splash so the source is destroyed with this scene.
            var holder = new GameObject("Music");
            holder.transform.SetParent(transform);
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = true;
            source.volume = baseline;
            var bound = holder.AddComponent<BoundAudioSource>();
            bound.Bus = "Music";
            bound.SetBaseline(baseline);
            source.Play();
            return bound;
        }

        private void SetupMusic()
        {
            var clip = Resources.Load<AudioClip>(START_MUSIC);
            // Without the clip there is no splash music and _music stays null. NarrationMusic
            // copes with that by skipping the fade-out.
            if (clip == null) return;
            _music = PlayMusic(clip, loop: true, MUSIC_BASELINE);
        }

        /// <summary>
        /// Swap to the narration piece while the story is read out. Low
        /// under the narrator, full again in the pauses, back to the usual
        /// music once the narration has played all the way through.
        /// </summary>
        private IEnumerator NarrationMusic()
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/Music/The_Beginning_Narration");
            if (clip == null)
            {
                Debug.LogWarning("[SPLASH] narration music missing");
                yield break;
            }
            Debug.Log($"[SPLASH] narration music {clip.length:0.00} s");
            var old = _music;
            _music = PlayMusic(clip, loop: false, NARRATION_MUSIC_UNDER);
            float start = Time.unscaledTime;
            if (old != null)
            {
                // The new piece is already playing at its low level while the old one fades out
                // over 1.5 s. The first pass runs with fade at 0.
                for (float fade = 0f; fade < 1f; fade = (Time.unscaledTime - start) / 1.5f)
                {
                    old.SetBaseline(MUSIC_BASELINE * (1f - fade));
                    yield return null;
                }
                Destroy(old.gameObject);
            }

            float level = NARRATION_MUSIC_UNDER;
            bool loggedRise = false;
            // Whether anything is speaking, in any mode.
            while (Time.unscaledTime - start < clip.length)
            {
                // The question phases count as speaking too, so the music stays low while the
                // voice, pace and sound questions wait for an answer.
                bool thinking = DramaticVoice.IsSpeaking("narrator")
                    || UtilityVoice.IsSpeaking
                    || DramaticVoice.IsSpeaking("presenter")
                    || _phase == Phase.Toggle
                    || _phase == Phase.Pace || _phase == Phase.Sound;
                float target = thinking ? NARRATION_MUSIC_UNDER : NARRATION_MUSIC_AFTER;
                if (!thinking && !loggedRise)
                {
                    loggedRise = true;
                    Debug.Log($"[SPLASH] narration ended, music rising at {Time.unscaledTime - start:0.00} s");
                }
                // The step is sized so a full swing between the two levels takes
                // NARRATION_MUSIC_RISE seconds. For example, (1.0 - 0.631) × 0.0167 / 1.0 ≈ 0.0062
                // per frame at 60 fps.
                float rate = (NARRATION_MUSIC_AFTER - NARRATION_MUSIC_UNDER) * Time.unscaledDeltaTime / NARRATION_MUSIC_RISE;
                level = Mathf.MoveTowards(level, target, rate);
                _music.SetBaseline(level);
                yield return null;
            }
            // The clip does not loop, so after its length in unscaled time it has played out. The
            // start music then comes back from silence over 2 s.
            Destroy(_music.gameObject);
            var back = Resources.Load<AudioClip>(START_MUSIC);
            if (back == null) yield break;
            _music = PlayMusic(back, loop: true, 0f);
            float from = Time.unscaledTime;
            for (float fade = 0f; fade < 1f; fade = (Time.unscaledTime - from) / 2f)
            {
                _music.SetBaseline(MUSIC_BASELINE * fade);
                yield return null;
            }
            // The loop ends once fade reaches 1 without setting that last value, so the full
            // baseline is set here.
            _music.SetBaseline(MUSIC_BASELINE);
        }
        /// <summary>
        /// Narration music sits at 0.631 under the voice, rises to 1.0 in the pauses, and takes 1 s
        /// for a full swing.
        /// </summary>
        private const float NARRATION_MUSIC_UNDER = 0.631f;
        private const float NARRATION_MUSIC_AFTER = 1.000f;
        private const float NARRATION_MUSIC_RISE = 1.0f;

        private const float DEDICATION_HOLD = 3.0f;
        private const float DEDICATION_GAP = 0.45f;

        private int _dedNext;
        private float _dedNextAt;
        private float _dedEndAt = -1f;
        /// <summary>
        /// One entry per dedication line, holding the phase time at which that line was sent. A
        /// value of -1 means the line has not been sent yet; drawing starts each line's fade from
        /// this time.
        /// </summary>
        private readonly float[] _dedShownAt = new float[DedicationLines.Length];

        /// <summary>
        /// Each line's exact text is the key for its presenter clip. Rewording a line loses its
        /// clip, and that line then falls back to the normal voice.
        /// </summary>
        private static readonly string[] DedicationLines =
        {
            "A dedication from Zaldadex, to his children.",
            "This game is especially dedicated to my two lovely children,",
            "Mirela and Tovan.",
            "This is daddy's labor of love for the two of you.",
            "Thanks for believing in your dad.",
            "Love you both very much.",
        };

        // ---- the pacing question (first launch only) ------------------

        /// <summary>
        /// Spoken after the pace question, only when a controller is
        /// connected, with the letters left out because choosing by letter
        /// is keyboard play.
        /// </summary>
        private const string PACE_PAD = "On a controller, press A for gentle, X for relaxed, or Y for fast.";

        /// <summary>
        /// The keys named here match those handled in the Pace phase, along with 1, 2 and 3.
        /// </summary>
        private const string PACE_QUESTION =
            "Choose your pace. G for gentle: half speed, long warnings, the best start. "
            + "R for relaxed: three-quarters speed. F for fast: full speed. "
            + "Enter chooses gentle. You can change it in Options.";

        private const string SOUND_QUESTION =
            "Your sound device is stereo. Are you listening on headphones? "
            + "Press Y for headphones and 3D sound, or N for speakers.";

        // ---- image ----------------------------------------------------

        private Texture2D _bgTex;
        private Texture2D _portrait;
        private bool _portraitTried;
        private Texture2D _ruleTex;

        private void Start()
        {
            Debug.Log("[SPLASH] SplashController.Start fired");
            UtilityVoice.VoiceCheck();

            // Dump every word the game can speak to a file, for coverage against
            // the voice inventory. Run with -dumpgainparts <file>.
            {
                var args = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(args, "-dumpgainparts");
                if (i >= 0 && i + 1 < args.Length)
                {
                    var gparts = new System.Collections.Generic.List<string>(Game.Inventory.AllParts());
                    // Words for 0 to 19, the tens, and the large bases, which between them make up
                    // the spoken numbers.
                    for (int v = 0; v <= 19; v++) gparts.AddRange(NumberSpeech.Words(v));
                    foreach (int t in new[] { 20, 30, 40, 50, 60, 70, 80, 90, 100, 1000, 1000000 })
                        gparts.AddRange(NumberSpeech.Words(t));
                    gparts.Add("Points awarded.");
                    gparts.Add("Score.");
                    // The file holds each string once. The logged count is taken before duplicates
                    // are removed, so it can be higher than the number of lines written.
                    System.IO.File.WriteAllLines(args[i + 1], new HashSet<string>(gparts));
                    Debug.Log($"[SPLASH] gain parts written: {gparts.Count}");
                }
            }

            // Read once at start. The voice question is only asked when speech has never been
            // configured.
            _firstLaunch = !Speech.HasBeenConfigured;
            Debug.Log($"[SPLASH] firstLaunch={_firstLaunch}");
            SetupMusic();

            // Everyone sees the credit. A screen reader user hears the notice
            // first, where screen reader mode is not on.
            StartCoroutine(NoticeThenCredit());
        }

        /// <summary>
        /// The notice goes out first and the credit waits until it has
        /// finished. The credit is sent in the forced form on first launch
        /// so it is heard before voice guidance has been chosen.
        /// </summary>
        private IEnumerator NoticeThenCredit()
        {
            if (ScreenReaderMode.On)
            {
                // Go straight to the credit.
                yield return null;
            }
            else
            {
                Debug.Log("[SPLASH] screen reader notice");
                var noticeClip = UtilityVoice.LookupClip(SCREEN_READER_NOTICE);
                // Six seconds is assumed when the notice has no clip. The subtitle stays 1 s past
                // the speech, and the credit waits 0.6 s past it.
                float noticeLen = noticeClip != null ? noticeClip.length : 6f;
                Speech.FireSubtitleOnly(SCREEN_READER_NOTICE, true, "", noticeLen + 1f);
                Speech.SayUrgentForced(SCREEN_READER_NOTICE);
                float until = Time.unscaledTime + noticeLen + 0.6f;
                while (Time.unscaledTime < until && _phase == Phase.Splash) yield return null;
                // If a key moved the player on while the notice played, the credit is dropped.
                if (_phase != Phase.Splash) yield break;
            }
            // A recorded presenter credit is used when there is one. Otherwise the credit is
            // forced on first launch, because voice guidance has not been chosen yet.
            if (DramaticVoice.HasPresenterId("splash_credit"))
            {
                DramaticVoice.Presenter("splash_credit", true);
            }
            else if (_firstLaunch)
            {
                Speech.SayUrgentForced(CreditSpeech());
            }
            else
            {
                Speech.SayUrgent(CreditSpeech());
            }
        }

        private void Update()
        {
            if (_phase == Phase.Done || _phase == Phase.Toggle || _phase == Phase.Sound)
            {
                HandleInputPolling();
                return;
            }
            if (_phase == Phase.Dedication)
            {
                _phaseTime += Time.deltaTime;
                TickDedication();
                HandleInputPolling();
                return;
            }
            // Every phase that reaches here other than Splash, including Pace and Manifest, uses
            // the 8 s minimum.
            _phaseTime += Time.deltaTime;
            float minimum = _phase == Phase.Splash ? SPLASH_MIN_SECONDS : MANIFEST_MIN_SECONDS;
            // This gates only the "any other key" skip. Arrow keys skip speech from the first
            // frame.
            if (!_readyForInput && _phaseTime >= minimum)
            {
                _readyForInput = true;
            }
            HandleInputPolling();
        }

        private void HandleInputPolling()
        {
            // Ctrl is checked before anything else in every phase and ends the frame's handling.
            // It only silences speech: it never answers a question or advances a phase.
            if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl))
            {
                Speech.Stop();
                if (_phase == Phase.Manifest) DramaticVoice.Stop("narrator");
                DramaticVoice.Stop("presenter");
                return;
            }

            // Y and the left mouse button count as yes, alongside Enter. N and the right mouse
            // button count as no, alongside Escape.
            bool enterPressed = Input.GetKeyDown(KeyCode.Y)
                || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter)
                || Input.GetMouseButtonDown(0);
            bool escapePressed = Input.GetKeyDown(KeyCode.N)
                || Input.GetKeyDown(KeyCode.Escape)
                || Input.GetMouseButtonDown(1);

            if (_phase == Phase.Toggle)
            {
                if (enterPressed) { HandleToggleKey(true); return; }
                if (escapePressed) { HandleToggleKey(false); return; }
                return;
            }

            if (_phase == Phase.Sound)
            {
                if (enterPressed || escapePressed) HandleSoundAnswer(enterPressed);
                return;
            }

            if (_phase == Phase.Pace)
            {
                // && binds tighter than ||, so the Alt test applies to G alone. Alt+G does not
                // pick gentle, while 1 and Enter still do.
                if (Input.GetKeyDown(KeyCode.G) && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)
                    || Input.GetKeyDown(KeyCode.Alpha1)
                    || enterPressed)
                {
                    HandlePaceAnswer(Game.GamePace.Level.Gentle);
                    return;
                }
                if (Input.GetKeyDown(KeyCode.R) || Input.GetKeyDown(KeyCode.Alpha2)
                    || Input.GetKeyDown(KeyCode.LeftControl) || Input.GetMouseButtonDown(1))
                {
                    HandlePaceAnswer(Game.GamePace.Level.Relaxed);
                    return;
                }
                if (Input.GetKeyDown(KeyCode.F) || Input.GetKeyDown(KeyCode.Alpha3)
                    || Input.GetKeyDown(KeyCode.Space) || Input.GetMouseButtonDown(2))
                {
                    HandlePaceAnswer(Game.GamePace.Level.Full);
                    return;
                }
                return;
            }

            bool arrowPressed = Input.GetKeyDown(KeyCode.LeftArrow)
                || Input.GetKeyDown(KeyCode.RightArrow)
                || Input.GetKeyDown(KeyCode.UpArrow)
                || Input.GetKeyDown(KeyCode.DownArrow);
            bool altAtAnyTime = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Shift, Alt and Command presses on their own, and any key pressed while Alt is held,
            // do not count. This keeps Alt shortcuts from skipping the screen.
            bool anyOtherKey = Input.anyKeyDown && !IsModifierOnly() && !altAtAnyTime;

            if (_phase == Phase.Splash)
            {
                if (arrowPressed || (_readyForInput && anyOtherKey))
                {
                    Speech.Stop();
                    DramaticVoice.Stop("presenter");
                    AdvanceToDedication();
                }
            }
            else if (_phase == Phase.Dedication)
            {
                // Outside the arrows, a key only skips the dedication after 0.4 s. A quick second
                // press on leaving the splash therefore does not also skip the dedication.
                if (arrowPressed || (_phaseTime > 0.4f && anyOtherKey))
                {
                    Debug.Log($"[SPLASH] dedication skipped by a key (t={_phaseTime:0.00}, arrow={arrowPressed})");
                    Speech.Stop();
                    DramaticVoice.Stop("presenter");
                    AdvanceToManifest();
                }
            }
            else if (_phase == Phase.Manifest)
            {
                if (arrowPressed || (_readyForInput && anyOtherKey))
                {
                    Speech.Stop();
                    DramaticVoice.Stop("narrator");
                    // Only a first launch asks about voice. Otherwise Finish runs at once and may
                    // still ask about pace and sound.
                    if (_firstLaunch)
                    {
                        AdvanceToToggle();
                    }
                    else
                    {
                        Finish();
                    }
                }
            }
        }

        private static bool IsModifierOnly()
        {
            // True when only Shift, Alt or Command went down this frame. Ctrl never reaches here,
            // because it is handled first.
            return Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift)
                || Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt)
                || Input.GetKeyDown(KeyCode.LeftCommand) || Input.GetKeyDown(KeyCode.RightCommand);
        }

        private void AdvanceToDedication()
        {
            // Some of the players using this game cannot watch the screen at
            // all, so the dedication is given out in the clear starter voice,
            // one line at a time and at a pace nobody has to rush. Every key
            // press still skips it, so it never holds up someone who wants on
            // to the game.
            _phase = Phase.Dedication;
            _phaseTime = 0f;
            _readyForInput = true;
            _dedNext = 0;
            // The first line waits 0.6 s after the dedication begins.
            _dedNextAt = 0.6f;
            _dedEndAt = -1f;
            for (int i = 0; i < _dedShownAt.Length; i++) _dedShownAt[i] = -1f;
            Debug.Log("[SPLASH] dedication");
        }

        /// <summary>
        /// Reads the dedication in the clear starter voice, one line at a
        /// time, the next coming once the last one has finished. Falls back
        /// to speech in the normal voice if a dedication clip is not in the
        /// game.
        /// </summary>
        private void TickDedication()
        {
            bool busy = DramaticVoice.IsSpeaking("presenter")
                || UtilityVoice.IsSpeaking;
            if (_dedNext < DedicationLines.Length)
            {
                // A line is sent only when neither voice is speaking and at least DEDICATION_GAP
                // seconds have passed since the previous line was sent.
                if (busy || _phaseTime < _dedNextAt) return;
                string line = DedicationLines[_dedNext];
                if (DramaticVoice.HasPresenterLine(line))
                {
                    DramaticVoice.Presenter(line, false);
                }
                else
                {
                    // No clip in the game yet: the line goes to the normal voice.
                    Speech.SayUrgentForced(line);
                }
                // Drawing fades each line in from this moment.
                _dedShownAt[_dedNext] = _phaseTime;
                _dedNext++;
                _dedNextAt = _phaseTime + DEDICATION_GAP;
                return;
            }
            // -1 marks that the final hold has not begun. It starts on the first quiet frame after
            // the last line. If the reading stops at 20 s, the screen moves on at 23 s.
            if (_dedEndAt < 0f)
            {
                // Hold a moment on the last line once the reading has stopped.
                if (!busy) _dedEndAt = _phaseTime;
                return;
            }
            if (_phaseTime - _dedEndAt >= DEDICATION_HOLD) AdvanceToManifest();
        }

        private void AdvanceToManifest()
        {
            // The story is skipped: move straight on.
            _phase = Phase.Manifest;
            _phaseTime = 0f;
            Debug.Log("[SPLASH] story skipped (now on the Start Menu)");
            // First launch goes to the voice question, while other launches go straight to Finish.
            if (_firstLaunch) { AdvanceToToggle(); return; }
            Finish();
        }

        private void AdvanceToManifestOld()
        {
            _phase = Phase.Manifest;
            _phaseTime = 0f;
            _readyForInput = false;
            DramaticVoice.Speak("narrator", "story_intro", ManifestText());
            StartCoroutine(NarrationMusic());
        }

        private void AdvanceToToggle()
        {
            _phase = Phase.Toggle;
            _phaseTime = 0f;
            _readyForInput = true;
            Speech.SayUrgentForced(
                "Voice guidance. This game is accessible to both blind and sighted players. "
                + "Voice guidance narrates the world aloud. "
                + "Sighted players may prefer voice off to avoid interruption. "
                + "Press Y to turn voice guidance on. Press N to turn voice guidance off."
            );
        }

        private void HandleToggleKey(bool enabled)
        {
            Speech.Stop();
            // The choice is stored before the confirmation. Only "on" is confirmed aloud, and
            // Finish then moves on to pace or sound as needed.
            Speech.SetVoiceEnabled(enabled);
            if (enabled)
            {
                Speech.SayUrgentForced("Voice guidance on.");
            }
            Finish();
        }

        private void AskAboutPace()
        {
            _phase = Phase.Pace;
            _phaseTime = 0f;
            StartCoroutine(AskWhenQuiet());
        }

        /// <summary>
        /// The question waits for the utility voice to finish, up to a few
        /// seconds, so it is not cut off itself.
        ///
        /// One thing is spoken aloud here and nothing more. Piping the same
        /// words to the screen reader too was tried and produced the whole
        /// question twice, because the reader announces on its own as well.
        /// </summary>
        private IEnumerator AskWhenQuiet()
        {
            // The deadline is fixed before the first frame's wait. The question therefore goes out
            // within about 4 s, even if the utility voice keeps talking.
            float until = Time.unscaledTime + 4.0f;
            yield return null;
            while (UtilityVoice.IsSpeaking && Time.unscaledTime < until) yield return null;
            // The pace keys already work during the wait. If the player has answered, the question
            // is not spoken.
            if (_phase != Phase.Pace) yield break;
            Speech.SayUrgentForced(PACE_QUESTION);
            // Named only when a pad is connected.
            if (Input.GetJoystickNames().Length > 0) Speech.SayForced(PACE_PAD);
        }

        private void HandlePaceAnswer(Game.GamePace.Level level)
        {
            Game.GamePace.Set(level);
            // Spoken directly rather than through NoteChoice, which would
            // repeat "Choose your pace" over the sentence the player is
            // replying to. The forced form puts it through even though
            // voice guidance has not been chosen yet.
            string name = level == Game.GamePace.Level.Gentle ? "Gentle pace."
                : level == Game.GamePace.Level.Relaxed ? "Relaxed pace."
                : "Fast pace.";
            Speech.SayUrgentForced(name);
            // Moved off Pace before Finish re-checks. The pace question is asked again only if the
            // setting still reads as unconfigured, and the sound question follows if it is needed.
            _phase = Phase.Manifest;
            Finish();
        }

        private void AskAboutSound()
        {
            _phase = Phase.Sound;
            _phaseTime = 0f;
            Speech.SayUrgentForced(SOUND_QUESTION);
        }

        private void HandleSoundAnswer(bool headphones)
        {
            AudioOutput.AnswerHeadphones(headphones);
            Speech.SayUrgentForced(headphones ? "Headphones. Sound is in 3D." : "Speakers. Sound is in stereo.");
            // As with pace, Finish re-checks from a neutral phase. The sound question repeats only
            // while AudioOutput.NeedsQuestion still holds.
            _phase = Phase.Manifest;
            Finish();
        }

        private void Finish()
        {
            // Finish may be reached again while the next scene is loading. This keeps it from
            // loading that scene twice.
            if (_phase == Phase.Done) return;
            // The questions run in the order voice, then pace, then sound. Finish is re-entered
            // after each answer and asks the next one still needed. From the Pace or Sound phase
            // the pace question is not asked, and from Sound the sound question is not asked.
            if (_phase != Phase.Pace && _phase != Phase.Sound
                && !Game.GamePace.HasBeenConfigured) { AskAboutPace(); return; }
            if (_phase != Phase.Sound && AudioOutput.NeedsQuestion) { AskAboutSound(); return; }
            // This may be null, in which case nothing extra is said before the scene changes.
            string sound = AudioOutput.TakeAnnouncement();
            if (sound != null) Speech.SayUrgentForced(sound);
            // Done is set before the scene load. Update then only polls, and the guard at the top
            // of Finish stops a second load.
            _phase = Phase.Done;
            // Returning players who left voice off are told how to turn it
            // back on, so nobody is left unable to tell why nothing is speaking.
            if (!_firstLaunch && !Speech.VoiceEnabled)
            {
                Speech.SayUrgentForced("Voice is disabled. Press Alt and V to enable it.");
            }
            SceneManager.LoadScene(NEXT_SCENE_NAME);
        }

        // ---- text ------------------------------------------------------

        private string CreditSpeech()
        {
            return "Pathway To Miririx. A game written and conceptualized by Zaldadex Valletor Galvazo, founder of VelreNia.";
        }

        // Read aloud by the story narrator while the opening music plays.
        // It must match the generated clip.
        private string ManifestText()
        {
            return "At a time way beyond, when the world was still new and fresh as morning dew, there was a land called Miririx, itself as fresh as fresh could be, at peace within, where neighbours were kin; in friendship with other lands the pleasure of their kings. But good is not universally preferred, for some, evil should reign and conquer.\n\nThis dragon called Una just did not like the good of Miririx, and one unexpected day, when all should be, as usual well, he came to scorch and scar the land of Miririx.\n\nMiririx is now a land of waste, where life barely springs, and hope almost faded, but a child will come, like a saviour shall, retake our land and deliver, the peace, the hope, the joy, the love, that Miririx used to remember.";
        }

        // ---- drawing ---------------------------------------------------

        private static readonly Color BgColor = new Color(0.035f, 0.020f, 0.028f, 1.0f);
        private static readonly Color TitleColor = new Color(0.9f, 0.7f, 0.3f, 1.0f);
        private static readonly Color TextColor = new Color(0.82f, 0.76f, 0.68f, 1.0f);
        private static readonly Color HintColor = new Color(0.55f, 0.48f, 0.4f, 1.0f);
        private static readonly Color SubtitleColor = new Color(0.8f, 0.55f, 0.28f, 1.0f);

        private void OnGUI()
        {
            EnsureBg();
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _bgTex);
            switch (_phase)
            {
                case Phase.Splash: DrawSplashPanel(); break;
                case Phase.Dedication: DrawDedicationPanel(); break;
                case Phase.Manifest: DrawManifestPanel(); break;
                case Phase.Toggle: DrawTogglePanel(); break;
                case Phase.Sound: DrawSoundPanel(); break;
                case Phase.Pace: DrawPacePanel(); break;
            }
        }

        private void EnsureBg()
        {
            if (_bgTex != null) return;
            // A single pixel, stretched over the whole screen each frame. It is made once, on
            // first use.
            _bgTex = new Texture2D(1, 1);
            _bgTex.SetPixel(0, 0, BgColor);
            _bgTex.Apply();
        }

        private void DrawSplashPanel()
        {
            // Sizes are laid out for a height of 1080. At 720 high s is about 0.667, so the
            // 68-point title becomes 45.
            float s = Screen.height / 1080f;   // everything scales off this single knob
            // Tried only once, so a missing portrait is not reloaded on every OnGUI call.
            if (!_portraitTried)
            {
                _portraitTried = true;
                _portrait = Resources.Load<Texture2D>("Visual/Splash_Creator_Portrait");
            }
            DrawCentered("Pathway To Miririx", 36 * s, Mathf.RoundToInt(68 * s), TitleColor);
            float top = 140 * s;
            if (_portrait != null)
            {
                // Keeps its proportions however big the window is.
                float h = 490 * s;
                // The width follows the image's aspect. A 800 × 1000 portrait at 1080 high draws
                // 392 wide by 490 high.
                float w = h * _portrait.width / _portrait.height;
                GUI.DrawTexture(new Rect((Screen.width - w) * 0.5f, top, w, h), _portrait);
                top += h + 18 * s;
            }
            DrawCentered("Zaldadex Valletor Galvazo", top, Mathf.RoundToInt(42 * s), SubtitleColor);
            DrawCentered("Game Creator, Music, Sound Designer", top + 60 * s, Mathf.RoundToInt(26 * s), TextColor);
            DrawCentered("founder of VelreNia", top + 100 * s, Mathf.RoundToInt(22 * s), TextColor);
            DrawCentered("Design creativity and coding assisted by Claude AI", top + 146 * s, Mathf.RoundToInt(20 * s), HintColor);
            if (_readyForInput)
            {
                DrawCentered("(press any key to continue  ·  arrow key skips speech  ·  Ctrl silences)",
                             Screen.height - 50 * s, Mathf.RoundToInt(18 * s), HintColor);
            }
        }

        /// <summary>
        /// Sighted players watch the dedication as it is read out: centred
        /// lines fade in one at a time as the voice reaches them, between
        /// two thin rules. Blind players never see any of this - they hear
        /// it and skip it. Built entirely from the font, like the rule above
        /// it, so nothing needs an artist and it scales with the window.
        /// </summary>
        private void DrawDedicationPanel()
        {
            float s = Screen.height / 1080f;
            // These two arrays are indexed by the same i as DedicationLines, so each must hold
            // exactly one entry per dedication line. A shorter array throws while drawing. Each
            // line takes its size plus 14 plus its gap, times s. At 1080 high (s = 1) that is 248
            // + 6 × 14 + 160 = 492, so the block starts at y = (1080 - 492) / 2 = 294.
            float[] sizes = { 26, 40, 58, 40, 40, 44 };   // names big; closing lines need room for long names
            float[] gap = { 54, 22, 40, 22, 22, 0 };
            float total = 0f;
            for (int i = 0; i < sizes.Length; i++) total += (sizes[i] + 14f + gap[i]) * s;
            float y = (Screen.height - total) * 0.5f;

            if (_ruleTex == null)
            {
                _ruleTex = new Texture2D(1, 1);
                _ruleTex.SetPixel(0, 0, Color.white);
                _ruleTex.Apply();
            }
            // Widened for two lines of the closing dedication. A rule's Y must
            // keep the same position relative to the text above it, or the
            // second one drifts up into the saying.
            float ruleW = Mathf.Min(Screen.width * 0.5f, 640 * s);
            // The top rule fades in with the first line, over the same 1.2 s.
            float line0 = _dedShownAt[0] < 0f ? 0f
                : Mathf.Clamp01((_phaseTime - _dedShownAt[0]) / 1.2f);
            Color ruleC = new Color(TitleColor.r, TitleColor.g, TitleColor.b, 0.55f * line0);
            GUI.color = ruleC;
            // The rule is always at least one pixel thick, however small the window.
            GUI.DrawTexture(new Rect((Screen.width - ruleW) * 0.5f, y - 34 * s, ruleW, Mathf.Max(1f, 2 * s)), _ruleTex);
            GUI.color = Color.white;

            for (int i = 0; i < DedicationLines.Length; i++)
            {
                // A line is faded on its own, 1.2 s long, each beginning as
                // the voice reaches it; the last ones stay up into the hold.
                float alpha = _dedShownAt[i] < 0f ? 0f
                    : Mathf.Clamp01((_phaseTime - _dedShownAt[i]) / 1.2f);
                Color color = i == 0 ? TextColor
                    : i == 2 ? SubtitleColor
                    : TitleColor;
                color.a = alpha;
                DrawCentered(DedicationLines[i], y, Mathf.RoundToInt(sizes[i] * s), color);
                y += (sizes[i] + 14f + gap[i]) * s;
            }

            GUI.color = ruleC;
            GUI.DrawTexture(new Rect((Screen.width - ruleW) * 0.5f, y + 20 * s, ruleW, Mathf.Max(1f, 2 * s)), _ruleTex);
            GUI.color = Color.white;
            DrawCentered("(press any key to continue)", Screen.height - 50 * s, Mathf.RoundToInt(18 * s), HintColor);
        }

        private void DrawManifestPanel()
        {
            float y = Screen.height * 0.15f;
            DrawCentered("A Word From The Creator", y, 36, TitleColor);
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                alignment = TextAnchor.UpperCenter,
                wordWrap = true,
                normal = { textColor = TextColor },
            };
            float width = Mathf.Min(880, Screen.width - 80);
            GUI.Label(new Rect((Screen.width - width) * 0.5f, y + 60, width, Screen.height - y - 140), ManifestText(), style);
            if (_readyForInput)
            {
                DrawCentered("(press any key to continue  ·  arrow key skips speech  ·  Ctrl silences)",
                             Screen.height - 60, 18, HintColor);
            }
        }

        private void DrawTogglePanel()
        {
            float y = Screen.height * 0.25f;
            DrawCentered("Voice Guidance", y, 48, TitleColor);
            DrawCentered("This game is accessible to both blind and sighted players.", y + 80, 22, TextColor);
            DrawCentered("Voice guidance narrates the world aloud —", y + 120, 20, TextColor);
            DrawCentered("sighted players may prefer voice off to avoid interruption.", y + 150, 20, TextColor);
            DrawCentered("Press  Y  to turn voice guidance  ON", y + 220, 26, SubtitleColor);
            DrawCentered("Press  N  to turn voice guidance  OFF", y + 260, 26, SubtitleColor);
        }

        private void DrawPacePanel()
        {
            float y = Screen.height * 0.22f;
            DrawCentered("Choose Your Pace", y, 48, TitleColor);
            DrawCentered("Press  G  (or Enter) for Gentle: half speed, long warnings. The best place to start.", y + 100, 24, SubtitleColor);
            DrawCentered("Press  R  for Relaxed: three-quarters speed.", y + 150, 24, SubtitleColor);
            DrawCentered("Press  F  for Fast: full speed, for experienced players.", y + 200, 24, SubtitleColor);
            DrawCentered("Controller: A gentle, X relaxed, Y fast.   Mouse: left, right or middle button.",
                         y + 250, 20, TextColor);
            DrawCentered("You can change this later in Options.", y + 290, 20, TextColor);
        }

        private void DrawSoundPanel()
        {
            float y = Screen.height * 0.25f;
            DrawCentered("Sound Set-up", y, 48, TitleColor);
            DrawCentered("Your sound device is stereo.", y + 80, 22, TextColor);
            DrawCentered("Headphones give 3D sound; speakers give stereo.", y + 120, 20, TextColor);
            DrawCentered("Press  Y  (or Enter) for headphones", y + 200, 26, SubtitleColor);
            DrawCentered("Press  N  (or Escape) for speakers", y + 240, 26, SubtitleColor);
            DrawCentered("You can change this later in Options.", y + 300, 20, TextColor);
        }

        private static void DrawCentered(string text, float y, int fontSize, Color color)
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = color },
                richText = false,
            };
            // Rich text is off so every string is drawn literally.
            GUI.Label(new Rect(0, y, Screen.width, fontSize + 8), text, style);
        }
    }
}
