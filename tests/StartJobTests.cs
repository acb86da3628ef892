/*
 * End-to-end tests drive the game with scripted key sequences passed to GameRun.Play. They then
 * check three things: the log in Output, the lines sent to the screen reader in Spoken, and the
 * settings files the game wrote into the run's home. The static Start class holds what the tests
 * share: script prefixes that reach the start menu or Options, a reader that keeps only speech
 * after the menu's last introduction, an ordered substring check, and a WAV reader with a peak
 * measure for recordings. Tests of saved choices run the game twice, giving the second GameRun the
 * first one's Home so it starts from the files left behind.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>What the start-up jobs' tests share: the way to the start menu, and readers of what the game left.</summary>
    static class Start
    {
        /// <summary>A returning player: Down leaves the splash, Down skips the dedication, and the start menu opens.</summary>
        public const string ToMenu = "until [SPLASH] SplashController.Start fired;wait 3;Down;wait 1;Down;until [SCENE] loaded StartMenu;wait 2.5;";
        /// <summary>
        /// From the start menu, O moves to the Options row and Enter opens it. The waits give each
        /// key time to be handled and spoken before the next one.
        /// </summary>
        public const string ToOptions = ToMenu + "O;wait 0.5;Enter;wait 1;";
        /// <summary>
        /// Compared whole against the second spoken line of the splash, so any change in its
        /// wording fails that test.
        /// </summary>
        public const string Credit = "Pathway To Miririx. A game written and conceptualized by Zaldadex Valletor Galvazo, founder of VelreNia.";

        /// <summary>
        /// Looks the file up by name in the run's home. Trim drops surrounding whitespace, such as
        /// a trailing newline, so tests can compare the JSON text exactly.
        /// </summary>
        public static string Read(GameRun run, string name) => File.ReadAllText(run.File(name)).Trim();

        /// <summary>What the screen reader was given after the start menu last introduced itself.</summary>
        public static string[] AfterIntro(GameRun run)
        {
            var s = run.Spoken;
            // Searching from the end means a menu that introduced itself again, after the back
            // story or the credits, starts the slice afresh. The credit line does not match this
            // prefix, because its text after the title differs.
            int i = Array.FindLastIndex(s, l => l.StartsWith("Pathway To Miririx. Listen first"));
            Assert.True(i >= 0, "the start menu never spoke:\n" + run.Tail);
            // Takes everything after the introduction as a new array. It is empty if the
            // introduction was the last thing spoken.
            return s[(i + 1)..];
        }

        /// <summary>
        /// Checks that each expected line occurs in the text, using ordinal comparison, after the
        /// end of the previous match. For example, "a" then "b" in "b a b" passes: "a" is found at
        /// 2, and the search from 3 finds "b" at 4. With no lines given, the check passes.
        /// </summary>
        public static void InOrder(string text, params string[] lines)
        {
            int at = 0;
            foreach (var l in lines)
            {
                int i = text.IndexOf(l, at, StringComparison.Ordinal);
                Assert.True(i >= 0, $"missing, or out of order: {l}\n{text}");
                // Moving past the whole match stops one occurrence from counting for two expected
                // lines, so a line expected twice must really appear twice.
                at = i + l.Length;
            }
        }

        /// <summary>The -selftest data folder, relative to the working folder (the run's home); the first-launch answers given.</summary>
        public static GameRun SettledSelfTest(this GameRun run)
        {
            string data = Path.Combine(run.Home, "C:", "GameDev", "MiririxTestData");
            // CreateDirectory does nothing if the folder already exists, so preparing the same
            // home twice is harmless.
            Directory.CreateDirectory(data);
            // Writes the voice and pace answers ahead of time, in the same JSON the first-launch
            // test sees the game save. The start then reaches the menu without stopping at the
            // questions.
            File.WriteAllText(Path.Combine(data, "voice_settings.json"), "{\"voiceEnabled\":true}");
            File.WriteAllText(Path.Combine(data, "pace_settings.json"), "{\"pace\":\"gentle\"}");
            // Returns the same run so the call chains straight into Play.
            return run;
        }

        /// <summary>With -selftest a log line starts with the seconds since start: those of the first line holding the text.</summary>
        public static double At(GameRun run, string text)
        {
            // First throws when no line holds the text, which fails the test. Only the earliest
            // matching line counts.
            string line = run.Output.Split('\n').First(l => l.Contains(text));
            // The leading number up to the first space is parsed with the invariant culture, so a
            // decimal point reads the same on any machine. For example, "  12.5 [SCENE] loaded"
            // gives 12.5.
            return double.Parse(line.TrimStart().Split(' ')[0], CultureInfo.InvariantCulture);
        }

        /// <summary>A WAV file of 32-bit float stereo at 48 kHz, as the game records the mix: the left and right samples.</summary>
        public static (float[] left, float[] right) Wav(string path)
        {
            var d = File.ReadAllBytes(path);
            // A RIFF file starts with "RIFF", then a 4-byte size, then the form name "WAVE" at
            // byte 8.
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(d, 0, 4));
            Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(d, 8, 4));
            // Chunks begin at byte 12, after the 4-byte id, the 4-byte size and the 4-byte form
            // name.
            int i = 12;
            // Walks chunk by chunk until the data chunk. A file with no data chunk runs past the
            // end of the array and throws, failing the test.
            while (System.Text.Encoding.ASCII.GetString(d, i, 4) != "data")
            {
                if (System.Text.Encoding.ASCII.GetString(d, i, 4) == "fmt ")
                {
                    // Within the fmt chunk, the body starts 8 bytes after the id, so the format
                    // tag is at 8, the channel count at 10 and the sample rate at 12.
                    Assert.Equal(3, BitConverter.ToInt16(d, i + 8));      // float
                    Assert.Equal(2, BitConverter.ToInt16(d, i + 10));     // stereo
                    Assert.Equal(48000, BitConverter.ToInt32(d, i + 12));
                }
                // Each chunk takes 8 header bytes plus the size stored in its header.
                i += 8 + BitConverter.ToInt32(d, i + 4);
            }
            // One stereo frame is two 4-byte floats, 8 bytes. A 384000-byte data chunk therefore
            // gives 48000 frames, one second.
            int n = BitConverter.ToInt32(d, i + 4) / 8;
            var l = new float[n];
            var r = new float[n];
            for (int k = 0; k < n; k++)
            {
                // Within each 8-byte frame, the left sample sits at offset 0 and the right at
                // offset 4, after the 8-byte data header.
                l[k] = BitConverter.ToSingle(d, i + 8 + k * 8);
                r[k] = BitConverter.ToSingle(d, i + 12 + k * 8);
            }
            return (l, r);
        }

        /// <summary>The loudest sample between the two times, in seconds.</summary>
        public static float Peak(float[] s, double from, double to)
        {
            // Starts from 0 because absolute values are never negative, so a silent span returns
            // exactly 0.
            float p = 0;
            // Seconds become sample indices at 48000 per second, clamped to the array. For
            // example, from 1 to 2 scans indices 48000 to 95999. An empty or out-of-range span
            // skips the loop and returns 0.
            for (int k = Math.Max(0, (int)(from * 48000)); k < Math.Min(s.Length, (int)(to * 48000)); k++) p = Math.Max(p, Math.Abs(s[k]));
            return p;
        }
    }

    /// <summary>The splash and the first-launch questions.</summary>
    public class SplashJobTests
    {
        [Fact]
        public void TheSplashGivesTheNoticeThenTheCreditThenTheDedicationUntilAnArrowSkipsIt()
        {
            // The first Down comes 9.5 s after the splash starts, once the dedication is under
            // way, and the log must name it as the arrow key that skipped it. The second Down then
            // skips the story and reaches the menu.
            using var run = new GameRun().Play("until [SPLASH] SplashController.Start fired;wait 9.5;Down;wait 4;Down;wait 1");
            Assert.Contains("[SPLASH] firstLaunch=True", run.Output);
            Assert.Contains("[SPLASH] screen reader notice", run.Output);
            var s = run.Spoken;
            // Spoken lines are checked by position: the notice at 0, the credit at 1, the
            // dedication's opening at 2 and its closing line at 7.
            Assert.Equal("For optimum voice access, NVDA or any other screen reader is best turned off during game play.", s[0]);
            // On a first launch the credit is forced through, as voice guidance is not chosen yet.
            Assert.Equal(Start.Credit, s[1]);
            Assert.Equal("A dedication from Zaldadex, to his children.", s[2]);
            Assert.Equal("Love you both very much.", s[7]);
            Start.InOrder(run.Output, "[SPLASH] dedication", "[SPLASH] dedication skipped by a key (t=", "arrow=True)",
                "[SPLASH] story skipped (now on the Start Menu)");
        }

        [Fact]
        public void AFirstLaunchAsksAboutVoiceThenPaceAndSavesBothAnswers()
        {
            // Y answers the voice question and R the pace question. The waits after each answer
            // let the next question be reached before the next key.
            using var run = new GameRun().Play("until [SPLASH] SplashController.Start fired;wait 3;Down;wait 1;Down;wait 2;Y;wait 5;R;wait 3");
            var s = run.Spoken;
            Assert.Contains(s, l => l.StartsWith("Voice guidance. This game is accessible to both blind and sighted players.") && l.EndsWith("Press N to turn voice guidance off."));
            Assert.Contains("Voice guidance on.", s);
            Assert.Contains(s, l => l.StartsWith("Choose your pace. G for gentle: half speed, long warnings, the best start."));
            Assert.Contains("Relaxed pace.", s);
            Assert.Contains("[PACE] pace set to relaxed", run.Output);
            Assert.Contains("[SCENE] loaded StartMenu", run.Output);
            // Both answers are checked on disk as exact JSON, the form that later runs in these
            // tests read back.
            Assert.Equal("{\"voiceEnabled\":true}", Start.Read(run, "voice_settings.json"));
            Assert.Equal("{\"pace\":\"relaxed\"}", Start.Read(run, "pace_settings.json"));
        }

        [Fact]
        public void KeysThatAreNoAnswerLeaveThePaceQuestionWaiting()
        {
            // N turns the voice off, silently. Escape and X mean nothing to the pace question, and Ctrl
            // only silences; Enter then chooses gentle.
            using var run = new GameRun().Play("until [SPLASH] SplashController.Start fired;wait 3;Down;wait 1;Down;wait 2;N;wait 5;Escape;wait 0.6;X;wait 0.6;Ctrl;wait 0.6;Enter;wait 3");
            // N turns voice off without confirming it aloud, unlike Y's "Voice guidance on."
            Assert.DoesNotContain("Voice guidance on.", run.Spoken);
            Assert.Equal("{\"voiceEnabled\":false}", Start.Read(run, "voice_settings.json"));
            // Exactly one pace line in the log shows that Escape, X and Ctrl set nothing; only
            // Enter's gentle was chosen.
            Assert.Single(run.Output.Split('\n'), l => l.Contains("[PACE] pace set to"));
            Assert.Contains("[PACE] pace set to gentle", run.Output);
            Assert.Contains("Gentle pace.", run.Spoken);
            Assert.Contains("[SCENE] loaded StartMenu", run.Output);
        }

        [Fact]
        public void ANewOutputIsAnnouncedOnceAndAReturningPlayerWithTheVoiceOffIsToldHowToTurnItOn()
        {
            using var first = new GameRun().Settled();
            // Voice off is saved before the first launch, so the voice-off hint is spoken on the
            // way to the menu.
            File.WriteAllText(first.File("voice_settings.json"), "{\"voiceEnabled\":false}");
            first.Play(Start.ToMenu);
            // No sound device here: the headphones question is not asked, and the detection ("unknown") is new.
            Assert.DoesNotContain("Your sound device is stereo", first.Output);
            Start.InOrder(first.Output, "[TOLK] Headphones found. Sound is in 3D.", "[TOLK] Voice is disabled. Press Alt and V to enable it.", "[SCENE] loaded StartMenu");
            Assert.Contains("\"lastDetected\":\"unknown\"", Start.Read(first, "audio_output.json"));

            // The second run shares the first one's home and its saved audio_output.json, so the
            // headphones line is not repeated, but the voice-off hint is given again.
            using var second = new GameRun(first.Home).Play(Start.ToMenu);
            Assert.DoesNotContain("Headphones found", second.Output);
            Start.InOrder(second.Output, "[TOLK] Voice is disabled. Press Alt and V to enable it.", "[SCENE] loaded StartMenu");
        }

        [Fact]
        public void APlainStereoDeviceAsksHeadphonesOrSpeakersOnceAndOtherKeysLeaveItWaiting()
        {
            // Waits for the question's own text rather than a fixed time, then sends the answer
            // keys.
            const string ToQuestion = "until [SPLASH] SplashController.Start fired;wait 3;Down;wait 1;Down;until Your sound device is stereo.;";
            using var first = new GameRun().Settled();
            // This environment setting selects OpenAL Soft's null backend. The log then names a
            // "No Output" device reported as speakers, which brings up the headphones question.
            first.Environment["ALSOFT_DRIVERS"] = "null";
            // G is no answer and leaves the question waiting; N then answers speakers.
            first.Play(ToQuestion + "G;wait 1;N;until [SCENE] loaded StartMenu;wait 1");
            Assert.Contains("[OUTPUT] device \"No Output\": Windows reports speakers (OpenAL mode 0x0)", first.Output);
            Start.InOrder(string.Join("\n", first.Spoken), "Your sound device is stereo. Are you listening on headphones?", "Speakers. Sound is in stereo.");
            Assert.Contains("\"device\":\"No Output\",\"answer\":\"speakers\"", Start.Read(first, "audio_output.json"));

            using var second = new GameRun(first.Home);
            second.Environment["ALSOFT_DRIVERS"] = "null";
            second.Play(Start.ToMenu);
            Assert.DoesNotContain("Your sound device is stereo", second.Output);
            // With the answer saved for this device, the next start plays as stereo speakers
            // without asking.
            Start.InOrder(second.Output, "[OUTPUT] playing as stereo speakers", "[SCENE] loaded StartMenu");

            // A fresh home asks again, and there Enter answers headphones.
            using var other = new GameRun().Settled();
            other.Environment["ALSOFT_DRIVERS"] = "null";
            other.Play(ToQuestion + "Enter;until [SCENE] loaded StartMenu;wait 1");
            Assert.Contains("Headphones. Sound is in 3D.", other.Spoken);
        }
    }

    /// <summary>The start menu.</summary>
    public class MenuJobTests
    {
        [Fact]
        public void TheMainMenuMovesByArrowsAndLettersAndALetterWithNoRowDoesNothing()
        {
            using var run = new GameRun().Settled().Play(Start.ToMenu + "X;wait 0.5;Down;wait 0.5;Up;wait 0.5;Up;wait 0.5;S;wait 0.5");
            Assert.Contains("[EDITION] demo", run.Output);
            Assert.Contains(run.Spoken, l => l == "Pathway To Miririx. Listen first to Miririx's back story to set the mood and to introduce the world of Miririx  Arrow keys or letter to choose. Enter to confirm. Escape closes.");
            // X names no row: nothing is said and the highlight stays on the first row. Up wraps round.
            Assert.Equal(new[]
            {
                "Show splash and listen to intro music",
                "Listen first to Miririx's back story to set the mood and to introduce the world of Miririx",
                "Quit Game",
                "Start Game",
            }, Start.AfterIntro(run));
            // Tracing the script against the expected list: X is silent, Down reaches the second
            // row, the first Up returns to the first row, the second Up wraps to the last row,
            // Quit Game, and S jumps to Start Game, which SayMenu logs.
            Assert.Contains("[SPEECH] SayMenu: \"Start Game\"", run.Output);
        }

        [Fact]
        public void TheBackStoryPlaysItsNarrationToTheEndOrUntilEscapeAndReturnsToAMenuThatWorks()
        {
            // The first L and Enter start the story, and Escape ends it 4 s in. The second pass
            // runs until the finished line, and then O and Enter test the menu. "narration ended
            // at 11" is a prefix match, so only the start of the logged time is pinned.
            using var run = new GameRun().Settled().Play(Start.ToMenu + "L;wait 0.5;Enter;wait 4;Escape;wait 1;L;wait 0.5;Enter;until [BACKSTORY] finished;wait 1;O;wait 0.5;Enter;wait 1");
            Start.InOrder(run.Output, "[BACKSTORY] music 112.00 s, narration 80.00 s", "[BACKSTORY] ended by a key",
                "[BACKSTORY] music 112.00 s", "[BACKSTORY] narration ended at 11", "[BACKSTORY] finished");
            // The Enter after the story belongs to the menu again: it opens Options.
            Assert.StartsWith("Options. Pace: gentle", run.Spoken.Last());
        }

        [Fact]
        public void ShowSplashGoesBackToTheSplash()
        {
            // H selects the Show splash row, and Enter leaves the menu for the splash scene, which
            // starts over.
            using var run = new GameRun().Settled().Play(Start.ToMenu + "H;wait 0.5;Enter;wait 2");
            Start.InOrder(run.Output, "[SCENE] loaded StartMenu", "[SPEECH] SayUrgent: \"Returning to splash and intro music.\"",
                "[SCENE] loaded Splash", "[SPLASH] SplashController.Start fired");
        }

        [Fact]
        public void TheCreditsRollReadsItsCardsAndEscapeReturnsToTheMenu()
        {
            // C selects Credits, and Escape comes 5 s into the roll. The final Down proves the
            // menu answers keys again, and it is the only thing spoken after the menu reintroduced
            // itself.
            using var run = new GameRun().Settled().Play(Start.ToMenu + "C;wait 0.5;Enter;wait 5;Escape;wait 1;Down;wait 0.5");
            // The newline after the title makes the match end there, so it cannot be satisfied by
            // the longer line beginning with the same words.
            Start.InOrder(run.Output, "[CREDITS] 1 cards", "[TOLK] Pathway To Miririx\n", "[CREDITS] line: Pathway To Miririx\n",
                "[TOLK] A game written and conceptualized by Zaldadex Valletor Galvazo, founder of VelreNia.",
                "[CREDITS] line: A game written and conceptualized by Zaldadex Valletor Galvazo, founder of VelreNia.");
            // The card holds until its lines are read; Escape skipped the rest, and the menu takes keys again.
            Assert.Equal(new[] { "Show splash and listen to intro music" }, Start.AfterIntro(run));
        }

        [Fact]
        public void QuitThanksThePlayerAndAKeyEndsTheGameCleanly()
        {
            // The stopwatch covers the whole Play, start-up included. The script ends with a 30 s
            // wait, so finishing under 25 s shows that the Down key closed the game.
            var clock = Stopwatch.StartNew();
            using var run = new GameRun().Settled().Play(Start.ToMenu + "Q;wait 0.5;Enter;wait 1.5;Down;wait 30");
            // The key ended it, long before the script's end would have closed the window.
            Assert.True(clock.Elapsed.TotalSeconds < 25, clock.Elapsed.ToString());
            Assert.Contains(run.Spoken, l => l.StartsWith("Thank you for playing Pathway To Miririx. The alpha is free. To support the game"));
            Start.InOrder(run.Output, "[MENU] quitting, with thanks", "[BOOT] quitting", "[BOOT] audio stopped; handing over to Godot to exit");
            // A zero exit code and a removed running.flag show the quit went through the game's
            // own shutdown path logged above.
            Assert.Equal(0, run.ExitCode);
            Assert.False(File.Exists(run.File("running.flag")));
        }
    }

    /// <summary>The Options page.</summary>
    public class OptionsJobTests
    {
        [Fact]
        public void PaceStepsRoundAndIsSaved()
        {
            // Opening Options lands on the pace row. Two Enters step gentle to relaxed, then
            // relaxed to fast, each logged and saved.
            using var run = new GameRun().Settled().Play(Start.ToOptions + "Enter;wait 0.6;Enter;wait 0.6");
            // The last spoken line is still the Options page's opening, which reads the pace as
            // gentle, its value when the page opened.
            Assert.StartsWith("Options. Pace: gentle", Start.AfterIntro(run)[^1]);
            Start.InOrder(run.Output, "[PACE] pace set to relaxed", "[SPEECH] SayUrgent: \"Pace set to relaxed. Dangers come slower, with more warning.\"",
                "[PACE] pace set to fast", "[SPEECH] SayUrgent: \"Pace set to fast. Dangers come at full speed.\"");
            Assert.Equal("{\"pace\":\"fast\"}", Start.Read(run, "pace_settings.json"));
        }

        [Fact]
        public void TheSoundOutputChoiceIsSavedForTheNextStart()
        {
            // S moves to the sound output row. Two Enters step it to headphones and then speakers,
            // and each says the change waits for the next start.
            using var first = new GameRun().Settled().Play(Start.ToOptions + "S;wait 0.5;Enter;wait 0.6;Enter;wait 0.6");
            Start.InOrder(string.Join("\n", first.Spoken), "Sound output: headphones. It takes effect next time you start the game.",
                "Sound output: speakers. It takes effect next time you start the game.");
            Assert.Contains("\"output\":\"speakers\"", Start.Read(first, "audio_output.json"));
            // The second run only moves to the row, without Enter, so the spoken value is the one
            // saved by the first run.
            using var second = new GameRun(first.Home).Play(Start.ToOptions + "S;wait 0.5");
            Assert.Equal("Sound output: speakers", second.Spoken.Last());
        }

        [Fact]
        public void TheEarModelStepsToTheOneThatBuildsInOptionsAndByShiftF12()
        {
            // No measured ear models ship: only Steam Audio's own builds.
            using var run = new GameRun().Settled().Play(Start.ToOptions + "E;wait 0.5;Enter;wait 0.6;Shift+F12;wait 0.6");
            Assert.Equal(new[]
            {
                "Ear model: Steam Audio standard",
                "Ear model: Steam Audio standard. Choose the one where sounds feel most solid and outside your head. F4 in the game plays a test.",
                "Ear model: Steam Audio standard",
            }, Start.AfterIntro(run)[^3..]);
            // Two build lines, one for Enter and one for Shift+F12. EndsWith ignores whatever
            // prefix the log puts before the tag.
            Assert.Equal(2, run.Output.Split('\n').Count(l => l.EndsWith("[STEAMAUDIO] ear model 7 ()")));
            // The ear model is saved as a bare word, not as JSON.
            Assert.Equal("standard", Start.Read(run, "ear_model.json"));
        }

        [Fact]
        public void GraphicsGoOffInOptionsAndBackOnByAltG()
        {
            // G and Enter turn graphics off, and Escape leaves Options. The choice is stored in
            // playerprefs.json.
            using var run = new GameRun().Settled().Play(Start.ToOptions + "G;wait 0.5;Enter;wait 0.6;Escape;wait 0.6");
            Start.InOrder(run.Output, "[GRAPHICS] off: nothing is drawn", "[TOLK] Graphics off.");
            Assert.Contains("\"graphics_off\":\"1\"", Start.Read(run, "playerprefs.json"));
            // On the next start, graphics are off before the menu scene loads. Alt+G then turns
            // them on and stores the change.
            using var again = new GameRun(run.Home).Play(Start.ToMenu + "Alt+G;wait 0.6");
            Start.InOrder(again.Output, "[GRAPHICS] off: nothing is drawn", "[SCENE] loaded StartMenu", "[GRAPHICS] on", "[TOLK] Graphics on.");
            Assert.Contains("\"graphics_off\":\"0\"", Start.Read(again, "playerprefs.json"));
        }

        [Fact]
        public void ThePictureModeStepsInOptionsAndByAltL()
        {
            // L and Enter step to low graphics, and Alt+L steps once more to 2D. The saved value
            // is the one after both steps.
            using var run = new GameRun().Settled().Play(Start.ToOptions + "L;wait 0.5;Enter;wait 0.6;Alt+L;wait 0.6");
            Start.InOrder(run.Output, "[TOLK] Low graphics.", "[PICTURE] Low graphics", "[TOLK] 2D graphics.", "[PICTURE] 2D graphics");
            Assert.Contains("\"picture_mode\":\"2\"", Start.Read(run, "playerprefs.json"));
        }

        [Fact]
        public void ScreenReaderSpeechCarriesEveryLineAndEscapeGoesBackToAWorkingMenu()
        {
            // R and Enter move speech to the screen reader. P and Enter then change the pace, to
            // show its line reaching the screen reader. Escape and Down prove the menu still takes
            // keys.
            using var run = new GameRun().Settled().Play(Start.ToOptions + "R;wait 0.5;Enter;wait 0.6;P;wait 0.5;Enter;wait 0.6;Escape;wait 0.6;Down;wait 0.5");
            Start.InOrder(run.Output, "[SPEECH] speech by the screen reader",
                "[TOLK] Speech: your screen reader. The game's messages now come through your screen reader.",
                // Lines with no recording now reach the screen reader too.
                "[TOLK] Pace set to relaxed. Dangers come slower, with more warning.");
            // The speech mode is saved as plain text in its own file.
            Assert.Equal("screenreader", Start.Read(run, "speech_mode.txt"));
            Assert.Equal(new[] { "Show splash and listen to intro music" }, Start.AfterIntro(run));
        }
    }

    /// <summary>Keys that work everywhere, the ear model's F4 test, and -record.</summary>
    public class HotkeyJobTests
    {
        [Fact]
        public void AltVTurnsTheVoiceOffAndSavesIt()
        {
            // After Alt+V, the menu row reached by Down is logged as not spoken.
            using var run = new GameRun().Settled().Play(Start.ToMenu + "Alt+V;wait 0.6;Down;wait 0.6");
            Start.InOrder(run.Output, "[TOLK] Voice disabled.", "[SPEECH] SayMenu: voice DISABLED, not speaking");
            Assert.Equal("{\"voiceEnabled\":false}", Start.Read(run, "voice_settings.json"));
        }

        [Fact]
        public void AltThreeAndAltSChooseTheSoundMode()
        {
            // Alt+3 and then Alt+S leave stereo as the last choice, stored as "1".
            using var run = new GameRun().Settled().Play(Start.ToMenu + "Alt+3;wait 0.6;Alt+S;wait 0.6");
            Start.InOrder(run.Output, "[TOLK] 3D sound.", "[SOUND] 3D", "[TOLK] Stereo sound.", "[SOUND] stereo");
            Assert.Contains("\"sound_stereo\":\"1\"", Start.Read(run, "playerprefs.json"));
        }

        [Fact]
        public void FunctionKeysStepTheBusVolumesUpToTheMaximum()
        {
            // Six F10 presses from 50 give 60, 70, 80, 90 and 100. The sixth stays at 100 and says
            // maximum. F5 lowers sound effects from 50 to 40.
            using var run = new GameRun().Settled().Play(Start.ToMenu + string.Concat(Enumerable.Repeat("F10;wait 0.5;", 6)) + "F5;wait 0.5");
            Assert.Equal(new[]
            {
                "Music volume, 60 percent, up.", "Music volume, 70 percent, up.", "Music volume, 80 percent, up.",
                "Music volume, 90 percent, up.", "Music volume, 100 percent, up.", "Music volume, 100 percent, maximum.",
                "Sound effects volume, 40 percent, down.",
            }, Start.AfterIntro(run));
            // Only music and sound effects moved; env and voice keep their 50.
            Assert.Equal("{\"music\":100,\"sfx\":40,\"env\":50,\"voice\":50}", Start.Read(run, "audio_settings.json"));
        }

        [Fact]
        public void ACtrlTapInAMenuOnlySilences()
        {
            using var run = new GameRun().Settled().Play(Start.ToMenu + "Ctrl;wait 0.6;Down;wait 0.6");
            Assert.Equal(new[] { "Show splash and listen to intro music" }, Start.AfterIntro(run));
            // Between the intro and the row the screen reader is cut off twice: when Ctrl comes up,
            // and as the row's urgent line begins.
            string o = run.Output;
            int intro = o.IndexOf("[TOLK] Pathway To Miririx."), row = o.IndexOf("[TOLK] Show splash and listen to intro music");
            // Splitting on the silence marker and taking one from the piece count counts the
            // markers between the two lines. If either line is missing, IndexOf gives -1 and the
            // test fails.
            Assert.Equal(2, o[intro..row].Split("[TOLK SILENCE]").Length - 1);
        }

        [Fact]
        public void APadIsAnnouncedAndAnOldPadMapIsUpgradedKeepingThePlayersOwnButtons()
        {
            using var run = new GameRun().Settled();
            // An older map, version 3, with the player's own X and B, is written before the start
            // so the game reads it at launch.
            File.WriteAllText(run.File("controller_map.json"), "{\"version\":3,\"buttons\":{\"X\":\"LeftControl\",\"B\":\"C\"}}");
            // After connecting, the pad's D-pad Down reaches the first row. B is mapped to the C
            // key, which jumps to the Credits row.
            run.Play(Start.ToMenu + "pad connect;wait 0.6;pad DpadDown;wait 0.6;pad B;wait 0.6;pad disconnect;wait 0.6");
            Start.InOrder(run.Output, "[TOLK] Controller connected.", "[INPUT] controller map upgraded from version 3 to 5",
                "[TOLK] Show splash and listen to intro music", "[TOLK] Credits", "[TOLK] Controller disconnected.");
            var buttons = JsonDocument.Parse(File.ReadAllText(run.File("controller_map.json"))).RootElement;
            Assert.Equal(5, buttons.GetProperty("version").GetInt32());
            buttons = buttons.GetProperty("buttons");
            // X's old default is replaced by the new one; B stays as the player set it.
            Assert.Equal("LeftControl+Clear", buttons.GetProperty("X").GetString());
            Assert.Equal("C", buttons.GetProperty("B").GetString());
            // A, absent from the old map, gains its default when the map is upgraded.
            Assert.Equal("Return", buttons.GetProperty("A").GetString());
        }

        [Fact]
        public void RecordWritesTheWholeMixWithTheSoundOfTheSceneChange()
        {
            // -selftest and -record with a file name are passed to the game. Its log lines then
            // start with seconds since start, which At reads.
            using var run = new GameRun().SettledSelfTest().Play(Start.ToMenu, "-selftest", "-record", "mix.wav");
            double from = Start.At(run, "[AUDIO] recording the mix to mix.wav");
            // Times are taken relative to the start of recording, so they match offsets in the
            // WAV.
            double menu = Start.At(run, "[SCENE] loaded StartMenu") - from;
            double end = Start.At(run, "[BOOT] audio stopped") - from;
            var (left, right) = Start.Wav(Path.Combine(run.Home, "mix.wav"));
            // The recording must last until the audio stopped, allowing up to 1 s short and 0.2 s
            // over.
            Assert.InRange(left.Length / 48000.0, end - 1, end + 0.2);
            // The loading hum while the start menu is built; the splash before it is silent.
            Assert.True(Start.Peak(left, menu - 1, menu + 0.3) > 0.005, "no sound at the scene change");
            // From 1 s in to 2 s before the scene change, the right channel must be exactly zero.
            Assert.Equal(0f, Start.Peak(right, 1, menu - 2));
        }

        [Fact]
        public void FFourTicksRoundTheListenerFromTheFrontToTheRightAndLeft()
        {
            // S and Enter choose Start Game, which loads CastleApproach. F4, 5 s later, starts the
            // test, and the 13 s wait covers the ticking.
            using var run = new GameRun().SettledSelfTest().Play(Start.ToMenu + "S;wait 0.5;Enter;wait 5;F4;wait 13", "-selftest", "-record", "mix.wav");
            Assert.Contains("[SCENE] loaded CastleApproach", run.Output);
            double from = Start.At(run, "[AUDIO] recording the mix to mix.wav");
            double said = Start.At(run, "[SPEECH] SayUrgent: \"Three D test. A ticking sound will circle you: in front, to \"") - from;
            var (left, right) = Start.Wav(Path.Combine(run.Home, "mix.wav"));
            // The ticks begin 5.5 s after the announcement, in front.
            int k = (int)(said * 48000);
            while (k < left.Length && Math.Abs(left[k]) < 0.05f) k++;
            // Scans forward from the announcement to the first left sample louder than 0.05, taken
            // as the first tick. If none is found, onset is the end of the file and the range
            // check fails.
            double onset = k / 48000.0;
            Assert.InRange(onset - said, 5, 6.5);
            // Two seconds on the source is on the right, six seconds on on the left.
            Assert.True(Start.Peak(right, onset + 1.8, onset + 2.2) > 3 * Start.Peak(left, onset + 1.8, onset + 2.2), "not on the right");
            Assert.True(Start.Peak(left, onset + 5.8, onset + 6.2) > 3 * Start.Peak(right, onset + 5.8, onset + 6.2), "not on the left");
        }
    }
}
