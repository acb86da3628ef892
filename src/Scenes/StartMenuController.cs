/*
 * Runs the start screen: builds a spoken, keyboard-driven menu, plays looping menu music, and
 * turns each chosen item id into a scene load, a settings change, a credits roll, a saved-game
 * prompt, a quit or the narrated back story. Start wires the menu's Chosen and Cancelled events
 * and the load prompt's static Cancelled event before EnterState first configures and opens the
 * menu. EnterState rebuilds the item list on every call, so option labels show the settings as
 * they stand at that moment. The back story runs as a coroutine tracked in _story. Update reacts
 * to keys only while that coroutine is set, and EndBackStory tears down its audio sources, fades
 * the menu music back in and reopens the main menu.
 */
using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Audio;
using PathwayToMiririx.UI;
using PathwayToMiririx.Accessibility;
using UnityEngine;
using UnityEngine.SceneManagement;
using PathwayToMiririx.Game;
using PathwayToMiririx.Licensing;
using IxnoDor;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The start menu, driven by the arrow keys and by the letter keys as hotkeys, with
    /// its own music, an options page and a narrated back story.
    /// </summary>
    public sealed class StartMenuController : MonoBehaviour
    {
        /// <summary>
        /// The order matters here: _menu must exist before EnterState, because EnterState calls
        /// Configure and Open on it.
        /// </summary>
        void Start()
        {
            SetupMusic();
            _menu = gameObject.AddComponent<AccessibleMenu>();
            _menu.Chosen += OnChosen;
            _menu.Cancelled += OnCancelled;
            // When the load prompt is cancelled, the main menu comes back.
            LoadPrompt.Cancelled += ReturnFromLoadPrompt;
            // Opens the main menu with speech, with the cursor on the first item.
            EnterState(State.Main);

            // If the previous session ended badly, say so, once, at the menu, plainly.
            if (Boot.LastRunCrashed && !_crashSaid)
            {
                // _crashSaid is static, so it outlives reloads of this scene within one run, and
                // the crash notice is spoken at most once per run.
                _crashSaid = true;
                Speech.Say("The last game closed unexpectedly. A crash report is in the game folder. Room echoes are off for this game.");
            }
        }

        void OnDestroy()
        {
            // LoadPrompt.Cancelled is a static event, so without this removal it would keep
            // calling ReturnFromLoadPrompt on a destroyed controller after the scene changes.
            LoadPrompt.Cancelled -= ReturnFromLoadPrompt;
        }

        void ReturnFromLoadPrompt()
        {
            EnterState(State.Main);
        }

        void SetupMusic()
        {
            var clip = Resources.Load<AudioClip>("Audio/Music/PathwayToMiririx_StartScreen");
            // When the clip cannot be loaded, no music object is made and _musicSrc and
            // _musicBound stay null; every later use of them checks for null first.
            if (clip == null) return;
            var go = new GameObject("Music");
            go.transform.SetParent(transform);
            _musicSrc = go.AddComponent<AudioSource>();
            _musicSrc.clip = clip;
            _musicSrc.loop = true;
            _musicSrc.playOnAwake = true;
            _musicSrc.volume = MENU_MUSIC_BASELINE;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Music";
            // The volume and the bound baseline both start at the same level; later fades change
            // the level only through _musicBound.SetBaseline.
            bound.SetBaseline(MENU_MUSIC_BASELINE);
            _musicBound = bound;
            _musicSrc.Play();
        }

        void Update()
        {
            // Keys are handled here only while the back story runs, that is, while _story is set.
            if (_story == null) return;
            // Ignore the same confirm key that started the back story.
            if (Time.unscaledTime - _storyStartedAt < 0.5f) return;
            // Control stops only the voice. The narration loop in PlayBackStory checks isPlaying,
            // so it ends early and the music still rises as usual.
            bool ctrl = Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl);
            if (ctrl)
            {
                // Control skips the narration. The music carries on.
                if (_storyVoice != null) _storyVoice.Stop();
                return;
            }
            // Escape, Enter or keypad Enter ends the whole story at once: it stops the coroutine,
            // removes the story audio and returns to the main menu.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Debug.Log("[BACKSTORY] ended by a key");
                EndBackStory();
            }
        }

        void OnChosen(string id)
        {
            // The ids come from the Item.Make calls in ItemsForState and ItemsFor; an id with no
            // matching case does nothing.
            switch (id)
            {
                case "back_story":
                    _menu.Close();
                    // The time is recorded before the coroutine starts, so the half-second guard
                    // in Update counts from the moment of choosing.
                    _storyStartedAt = Time.unscaledTime;
                    _story = StartCoroutine(PlayBackStory());
                    break;
                case "show_splash":
                    Speech.SayUrgent("Returning to splash and intro music.");
                    _menu.Close();
                    SceneManager.LoadScene("Splash");
                    break;
                case "start_game":
                    BeginGame();
                    break;
                case "tutorial":
                    _menu.Close();
                    SpiritClassroomController.ReturnTo = null;
                    SceneManager.LoadScene("SpiritClassroom");
                    break;
                case "options":
                    EnterState(State.Options);
                    break;
                case "credits":
                    _menu.Close();
                    // The main menu opens again only when the credits roll invokes this callback.
                    CreditsRoll.Show(() => { EnterState(State.Main); });
                    break;
                case "continue_demo":
                    _menu.Close();
                    DemoEnding.ContinueFromCarryOver();
                    break;
                case "play_saved_game":
                    _menu.Close();
                    // The menu stays closed until the prompt raises Cancelled, which
                    // ReturnFromLoadPrompt handles.
                    LoadPrompt.Open();
                    break;
                case "quit_game":
                    StartCoroutine(QuitWithThanks());
                    break;
                case "back_to_main":
                    EnterState(State.Main);
                    break;
                case "sound_output":
                    // Steps through four choices by their numeric value; from 3, (3 + 1) % 4 gives
                    // 0, so the cycle wraps back to the first choice.
                    AudioOutput.SaveChoice((SoundOutputChoice)(((int)AudioOutput.Choice + 1) % 4));
                    // Rebuilding silently at index 1 keeps the cursor on Sound output and
                    // refreshes its label; the new value is spoken just below.
                    EnterState(State.Options, 1, false);
                    Speech.SayMenuParts(new[]{SoundOutputLabel(), "It takes effect next time you start the game."},
                        SoundOutputLabel() + ". It takes effect next time you start the game.", true);
                    break;
                case "graphics":
                    GraphicsSwitch.Toggle();
                    // Each setting reopens at its own row in the options list of ItemsForState:
                    // pace 0, sound output 1, ear model 2, graphics 3, picture 4, speech mode 5.
                    // Reordering that list means changing these indices too.
                    EnterState(State.Options, 3, false);
                    break;
                case "picture":
                    PictureSwitch.Toggle();
                    EnterState(State.Options, 4, false);
                    break;
                case "speech_mode":
                    ScreenReaderMode.Toggle();
                    EnterState(State.Options, 5, false);
                    break;
                case "ear_model":
                    string ear = Audio.SteamAudio.SteamAudioEngine.NextEar();
                    EnterState(State.Options, 2, false);
                    Speech.SayMenuParts(new[]{
                            "Ear model: " + ear,
                            "Choose the one where sounds feel most solid and outside your head. F4 in the game plays a test."
                        },
                        "Ear model: " + ear + ". Choose the one where sounds feel most solid and outside your head. F4 in the game plays a test.",
                        true);
                    break;
                case "pace":
                {
                    // Toggle returns the level now in effect; any level other than Gentle or
                    // Relaxed is announced as fast.
                    var p = GamePace.Toggle();
                    EnterState(State.Options, 0, false);
                    string pl;
                    switch (p)
                    {
                        case GamePace.Level.Gentle: pl = "Pace set to gentle. Creatures move at half speed, with long warnings."; break;
                        case GamePace.Level.Relaxed: pl = "Pace set to relaxed. Dangers come slower, with more warning."; break;
                        default: pl = "Pace set to fast. Dangers come at full speed."; break;
                    }
                    Speech.SayUrgent(pl);
                    break;
                }
            }
        }

        void OnCancelled()
        {
            // Escape returns to the main menu.
            EnterState(State.Main);
        }

        void BeginGame()
        {
            // Protagonist.Begin runs before the menu closes and the world scene loads.
            Protagonist.Begin();
            Speech.SayUrgent("Entering the world.");
            _menu.Close();
            SceneManager.LoadScene("CastleApproach");
        }

        void EnterState(State s)
        {
            EnterState(s, 0, true);
        }

        /// <summary>
        /// Configure receives the title, subtitle and a freshly built item list, plus 56 for the
        /// main menu and 44 otherwise. speak then chooses between Open and OpenSilently at
        /// startIndex.
        /// </summary>
        void EnterState(State s, int startIndex, bool speak = true)
        {
            _state = s;
            _menu.Configure(TitleFor(s), SubtitleFor(s), ItemsFor(s), s == State.Main ? 56 : 44);
            if (speak) _menu.Open(startIndex);
            else _menu.OpenSilently(startIndex);
        }

        static string TitleFor(State s)
        {
            switch (s)
            {
                case State.Main: return "Pathway To Miririx";
                case State.Options: return "Options";
            }
            // Only the two states have titles; any other value gets an empty string, and
            // SubtitleFor does the same.
            return "";
        }

        static string SubtitleFor(State s)
        {
            switch (s)
            {
                case State.Main: return "Arrow keys or letter to choose. Enter to confirm.";
                case State.Options: return "Enter changes the setting. Escape goes back.";
            }
            return "";
        }

        static string SoundOutputLabel()
        {
            return "Sound output: " + AudioOutput.ChoiceName(AudioOutput.Choice);
        }

        static string GraphicsLabel()
        {
            return "Graphics: " + (GraphicsSwitch.Off ? "off" : "on");
        }

        static string PaceLabel()
        {
            return "Pace: " + GamePace.Name(GamePace.Current);
        }

        static List<AccessibleMenu.Item> ItemsFor(State s)
        {
            // A new list is built on each call, so the insert below never alters a list shared
            // between calls.
            var items = ItemsForState(s);
            // With a carry-over from the demo, the full edition offers the way onward in the main menu.
            if (s == State.Main && Edition.IsFull && DemoEnding.HasCarryOver)
                items.Insert(3, AccessibleMenu.Item.Make("continue_demo",
                    "Continue your journey into Miririx City", KeyCode.J));
            return items;
        }

        static List<AccessibleMenu.Item> ItemsForState(State s)
        {
            switch (s)
            {
                case State.Main:
                    return new List<AccessibleMenu.Item>
                    {
                        AccessibleMenu.Item.Make("back_story", "Listen first to Miririx's back story to set the mood and to introduce the world of Miririx", KeyCode.L),
                        AccessibleMenu.Item.Make("show_splash", "Show splash and listen to intro music", KeyCode.H),
                        AccessibleMenu.Item.Make("start_game", "Start Game", KeyCode.S),
                        AccessibleMenu.Item.Make("tutorial", "Attend tutorial", KeyCode.T),
                        AccessibleMenu.Item.Make("options", "Options", KeyCode.O),
                        AccessibleMenu.Item.Make("play_saved_game", "Play Saved Game", KeyCode.P),
                        AccessibleMenu.Item.Make("credits", "Credits", KeyCode.C),
                        AccessibleMenu.Item.Make("quit_game", "Quit Game", KeyCode.Q),
                    };
                case State.Options:
                    // Labels are read from the current settings at build time, which is why each
                    // toggle in OnChosen calls EnterState again.
                    return new List<AccessibleMenu.Item>
                    {
                        AccessibleMenu.Item.Make("pace", PaceLabel(), KeyCode.P),
                        AccessibleMenu.Item.Make("sound_output", SoundOutputLabel(), KeyCode.S),
                        AccessibleMenu.Item.Make("ear_model", "Ear model: " + Audio.SteamAudio.SteamAudioEngine.EarLabel, KeyCode.E),
                        AccessibleMenu.Item.Make("graphics", GraphicsLabel(), KeyCode.G),
                        AccessibleMenu.Item.Make("picture", PictureSwitch.Label, KeyCode.L),
                        AccessibleMenu.Item.Make("speech_mode", ScreenReaderMode.Label, KeyCode.R),
                        AccessibleMenu.Item.Make("back_to_main", "Back to Start Menu", KeyCode.B),
                    };
            }
            return new List<AccessibleMenu.Item>();
        }

        enum State { Main, Options }

        AccessibleMenu _menu;
        State _state;

        // The menu music's level, and the back story's music under and after the narration.
        const float MENU_MUSIC_BASELINE = 0.501f;
        /// <summary>
        /// Narration begins 30 s after the back story's music starts, counted from the same start
        /// time that PlayBackStory uses for the end of the music.
        /// </summary>
        const float NARRATION_AT = 30f;
        const float STORY_MUSIC_UNDER = 0.355f;
        const float STORY_MUSIC_AFTER = 0.708f;

        // The back story's subtitles, and when the second paragraph is shown.
        const string STORY_P1 = "At a time when folks knew what is good, what is evil, what is wrong, what is right, there was a unique world. The natives called it Syurga. The surrounding lands called it Miririx. However it was pronounced, Syurga, Miririx meant one thing: prosperity, peace, joy, love and happiness. The folks of Syurga, Miririx lived and loved, and the surrounding kingdoms lived and loved Syurga, Miririx too. But good is never universally understood, and Una the dragon never could. On a day when Syurga, Miririx was least prepared, for there had been festivities there, Una, his puppet Boss and his cronies attacked, and laid Syurga, Miririx waste and bare.";
        const string STORY_P2 = "There is hardly any life left in Syurga, Miririx now. But as long as there is breath, there is hope. Breath, life and hope: Syurga, Miririx still clings to those. And out of that desperate hope will rise a child, though it might take a while, to vanquish the foes of Syurga, Miririx, and restore Syurga, Miririx to what it was: peace, love, joy, as in days gone by, before the soiling, before the spoil.";
        /// <summary>
        /// This time is measured from the start of the narration, not of the music: with narration
        /// at 30 s, paragraph two appears 76.4 s after the music begins.
        /// </summary>
        const float STORY_PARAGRAPH_2_AT = 46.4f;

        AudioSource _musicSrc;
        BoundAudioSource _musicBound;

        /// <summary>
        /// Non-null only while the back story runs; it is the flag that Update checks.
        /// </summary>
        Coroutine _story;
        float _storyStartedAt;
        AudioSource _storyMusic;
        AudioSource _storyVoice;
        BoundAudioSource _storyMusicBound;

        /// <summary>
        /// UtilityVoice.LookupClip is given this exact text. When no clip comes back,
        /// QuitWithThanks falls back to a fixed wait.
        /// </summary>
        public const string QUIT_THANKS = "Thank you for playing Pathway To Miririx. The alpha is free. To support the game, and to get a founder's copy of the full version, visit the Support Miririx page at velrenia.net.";

        static bool _crashSaid;

        // Speaks the thanks and shows it as a subtitle, then quits once it has been said
        // or a key is pressed.
        IEnumerator QuitWithThanks()
        {
            var clip = UtilityVoice.LookupClip(QUIT_THANKS);
            // For example, a 7.5 s clip gives said = 8 s and a 9 s subtitle; with no clip, said is
            // 9 s.
            float said = clip != null ? clip.length + 0.5f : 9f;
            Speech.FireSubtitleOnly("Thank you for playing Pathway To Miririx. The alpha is free. To support the game, and to get a founder's copy of the full version, visit the Support Miririx page at velrenia.net.  velrenia.net/support-miririx  or  ko-fi.com/welvivo", true, "", said + 1f);
            Speech.SayUrgentForced(QUIT_THANKS);
            Debug.Log("[MENU] quitting, with thanks");
            float until = Time.unscaledTime + said;
            // until is set before this wait, so the 0.6 s counts inside the window. Keys are not
            // checked during it, so the key that chose Quit does not cut the thanks short.
            yield return new WaitForSecondsRealtime(0.6f);
            while (Time.unscaledTime < until)
            {
                // Any key pressed after the wait ends the thanks early; the game quits either way.
                if (Input.anyKeyDown) break;
                yield return null;
            }
            Application.Quit();
        }

        /// <summary>
        /// Makes a non-looping child source that waits for an explicit Play, with its volume and
        /// bound baseline both set to baseline. The caller keeps the object and later destroys it.
        /// </summary>
        static (AudioSource src, BoundAudioSource bound) MakeSource(Transform parent, string name,
            AudioClip clip, string bus, float baseline)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = false;
            src.playOnAwake = false;
            src.volume = baseline;
            var b = go.AddComponent<BoundAudioSource>();
            b.Bus = bus;
            b.SetBaseline(baseline);
            return (src, b);
        }

        IEnumerator PlayBackStory()
        {
            var music = Resources.Load<AudioClip>("Audio/Music/For_Narration");
            var voice = Resources.Load<AudioClip>("Audio/Voice/Narrator/Back_Story");
            // A missing narration clip is allowed and skips straight to the music rise; only a
            // missing music clip ends the story here.
            if (music == null)
            {
                Debug.LogWarning("[BACKSTORY] For_Narration missing");
                // A frame passes first, so _story is set by then and EndBackStory clears it.
                yield return null;
                EndBackStory();
                yield break;
            }
            Debug.Log($"[BACKSTORY] music {music.length:0.00} s, narration {(voice != null ? voice.length : 0f):0.00} s");
            var (mus, mb) = MakeSource(transform, "BackStoryMusic", music, "Music", STORY_MUSIC_UNDER);
            _storyMusic = mus;
            _storyMusicBound = mb;
            mus.Play();
            Speech.FireSubtitleOnly("Miririx's back story. Escape or Enter returns to the menu.", false, "", 5f);

            // start is the reference for every later time check: the narration at NARRATION_AT and
            // the end at music.length.
            float start = Time.unscaledTime;
            // The start-screen music fades out over a second and a half.
            float t = 0f;
            while (t < 1f)
            {
                // t is updated after the yield, so the first frame keeps full volume. At 0.75 s, t
                // = 0.5 and the baseline is 0.2505.
                if (_musicBound != null) _musicBound.SetBaseline(MENU_MUSIC_BASELINE * (1f - t));
                yield return null;
                t = (Time.unscaledTime - start) / 1.5f;
            }
            // The music is paused, not stopped, so EndBackStory can resume it with UnPause.
            if (_musicSrc != null) _musicSrc.Pause();

            while (Time.unscaledTime - start < NARRATION_AT) yield return null;

            if (voice != null)
            {
                var (vo, _) = MakeSource(transform, "BackStoryVoice", voice, "Voice", 0.891f);
                _storyVoice = vo;
                _storyVoice.Play();
                float vStart = Time.unscaledTime;
                // Paragraph one at once; paragraph two at its set time into the narration.
                Speech.FireSubtitleOnly(STORY_P1, false, "", STORY_PARAGRAPH_2_AT);
                bool p2sent = false;
                // The loop ends when the clip length has passed or when the voice stops playing,
                // as it does after Control in Update.
                while (Time.unscaledTime - vStart < voice.length && _storyVoice != null && _storyVoice.isPlaying)
                {
                    // If the narration is shorter than 46.4 s, this never fires and only paragraph
                    // one is shown.
                    if (!p2sent && Time.unscaledTime - vStart >= STORY_PARAGRAPH_2_AT)
                    {
                        p2sent = true;
                        // Paragraph two stays up for the rest of the clip; a 90 s narration gives
                        // it 43.6 s.
                        Speech.FireSubtitleOnly(STORY_P2, false, "", voice.length - STORY_PARAGRAPH_2_AT);
                    }
                    yield return null;
                }
                Debug.Log($"[BACKSTORY] narration ended at {Time.unscaledTime - start:0.00} s, music rising");
            }

            // After the narration, the back story's music rises and plays out to the end.
            float from = Time.unscaledTime;
            float u = 0f;
            while (u < 1f)
            {
                // Halfway through, at 1 s, u = 0.5 and the baseline lies midway between 0.355 and
                // 0.708, about 0.53.
                _storyMusicBound.SetBaseline(Mathf.Lerp(STORY_MUSIC_UNDER, STORY_MUSIC_AFTER, u));
                yield return null;
                u = (Time.unscaledTime - from) / 2f;
            }
            // The loop exits on a u of 1 or more without applying it, so the exact end level is
            // set here.
            _storyMusicBound.SetBaseline(STORY_MUSIC_AFTER);

            while (Time.unscaledTime - start < music.length) yield return null;
            Debug.Log("[BACKSTORY] finished");
            // Called from inside the coroutine itself, this still clears _story and reopens the
            // menu.
            EndBackStory();
        }

        void EndBackStory()
        {
            // This is the only place _story is cleared; it runs from Update, from the end of
            // PlayBackStory and from its missing-music path.
            if (_story != null) { StopCoroutine(_story); _story = null; }
            if (_storyMusic != null) Destroy(_storyMusic.gameObject);
            if (_storyVoice != null) Destroy(_storyVoice.gameObject);
            _storyMusic = _storyVoice = null;
            // The menu music comes back and fades in again.
            if (_musicSrc != null)
            {
                _musicSrc.UnPause();
                // If UnPause leaves the source silent, Play restarts the clip from its beginning.
                if (!_musicSrc.isPlaying) _musicSrc.Play();
                // If the story ended during the fade-out, that coroutine has already stopped, and
                // this one brings the level up again from 0.
                StartCoroutine(MenuMusicBack());
            }
            // Reopens the main menu with speech, with the cursor on the first item.
            EnterState(State.Main);
        }

        IEnumerator MenuMusicBack()
        {
            // Fades the menu music from 0 to its baseline over 2 s; the loop exits before a t of 1
            // is applied, so the full baseline is set afterwards.
            float from = Time.unscaledTime;
            float t = 0f;
            while (t < 1f)
            {
                if (_musicBound != null) _musicBound.SetBaseline(MENU_MUSIC_BASELINE * t);
                yield return null;
                t = (Time.unscaledTime - from) / 2f;
            }
            if (_musicBound != null) _musicBound.SetBaseline(MENU_MUSIC_BASELINE);
        }
    }
}
