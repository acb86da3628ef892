using System.IO;
using System.Linq;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>What the story tests share: the play tests' returning player (Play.Player), the
    /// developer keys, and the keys into a new game, from where Ctrl+Alt+F1..F12 jump to a place.</summary>
    static class Story
    {
        public const string NewGame = Play.NewGame + ";wait 2";

        /// <summary>Starts a new game, jumps with the key, and feeds the rest of the script.</summary>
        public static GameRun Jump(string key, string script, params string[] flags) =>
            Play.Player().Start(NewGame + ";" + key + (key.StartsWith("Ctrl+Alt+F") ? ";until [SCENE] loaded;wait 1;" : ";") + script, new[] { "-devkeys" }.Concat(flags).ToArray());

        public static void Waits(GameRun run, string text, double seconds = 60) =>
            Assert.True(run.WaitFor(text, seconds), $"never came: \"{text}\"\n{run.Tail}");

        /// <summary>Waits for the text to come after the marker (a line an earlier scene may also have given).</summary>
        public static void WaitsAfter(GameRun run, string marker, string text, double seconds = 60)
        {
            var until = System.DateTime.UtcNow.AddSeconds(seconds);
            while (System.DateTime.UtcNow < until)
            {
                string o = run.Output;
                int at = o.IndexOf(marker);
                if (at >= 0 && o.IndexOf(text, at) >= 0) return;
                System.Threading.Thread.Sleep(50);
            }
            Assert.Fail($"never came after \"{marker}\": \"{text}\"\n{run.Tail}");
        }

        public static string Repeat(string keys, int times) => string.Join(";", Enumerable.Repeat(keys, times));
    }

    /// <summary>The castle, its treasures calling in their dungeons, the staircase.</summary>
    public class CastleJobTests
    {
        [Fact]
        public void TheCastleGreetsTheTreasuresCallInTheirDungeonsAndTheStairsLeadToTheUpperHall()
        {
            using var run = Story.Jump("Ctrl+Alt+F2", "wait 4;Escape;wait 1;Ctrl+F1;wait 2;Shift+F1;wait 2;hold Up 2;wait 3;"
                + Story.Repeat("Up;wait 0.4", 20) + ";wait 5", "-stairtrap", "0");
            Story.Waits(run, "You reach the top of the stairs. The upper hall.", 90);
            Assert.Contains("[CHAPTER] The Castle", run.Output);
            Assert.Contains("You are the bearer of Una's scorch. You stand in the castle's main hall.", run.Spoken);
            // The first dungeon's treasure calls there: it is one the player can take.
            Assert.Matches(@"\[CASTLE\] (Gold|Bow) \d sounds: you are in its dungeon", run.Output);
            Assert.Contains("[CASTLE] stair test: main hall gathered, seven steps from the staircase", run.Output);
            Assert.Contains("The staircase. Twenty stairs lead up.", run.Spoken);
            Assert.Contains("[STATS] Castle Staircase: +2000 pts", run.Output);
        }
    }

    /// <summary>The forest hunt on a short clock, then Satinacus takes the player to the cave.</summary>
    public class ForestJobTests
    {
        [Fact]
        public void TheHuntEndsOnItsClockAndTheForestGivesWayToTheCave()
        {
            using var run = Story.Jump("Ctrl+Alt+F5", "wait 2;1;wait 0.7;Shift+F4;wait 70", "-huntminutes", "0.3", "-testkit");
            Story.Waits(run, "[SCENE] loaded Cave", 110);
            Assert.Contains("[CHAPTER] The Forest", run.Output);
            Assert.Contains("[HUNTCLOCK] forest time 0.3 min", run.Output);
            Assert.Contains(run.Spoken, l => l.StartsWith("The forest closes around you. It is quiet. Something is dying here"));
            Assert.Contains("Exploration mode. The creatures are gone.", run.Spoken);
            // Shift+F4 with the sword in hand swings nothing.
            Assert.DoesNotContain("[SWING]", run.Output);
            Assert.Contains("[HUNTCLOCK] two-minute warning", run.Output);
            Assert.Contains("[QUEST] complete: surviving the hunt (+2000)", run.Output);
            Assert.Contains("[HUNTCLOCK] Satinacus: 'God allows everything for a purpose'", run.Output);
        }
    }

    /// <summary>The cave under its cliff; its eight guards fall and the way in opens.</summary>
    public class CaveJobTests
    {
        [Fact]
        public void TheCaveGuardsFallAndTheWayInOpens()
        {
            using var run = Story.Jump("Ctrl+Alt+F6", "wait 25", "-killmouthguards", "2");
            Story.Waits(run, "The last of the cave's guardians falls. The way in is open.", 70);
            Assert.Contains("You stand below a cliff. Somewhere in its face is the mouth of a cave, and something guards it.", run.Spoken);
            Assert.Matches(@"\[FORK\] the way out is the (left|centre|right) branch \(3 tries\)", run.Output);
            Assert.Equal(8, run.Output.Split('\n').Count(l => l.Contains("[STATS] Monster kill monster")));
            Assert.Contains("[CAVE] all eight guards are dead: the mouth is open", run.Output);
        }
    }

    /// <summary>In the demo, the Evil Forest holds the player, the ghost ends the demo, and
    /// the game goes back to the splash.</summary>
    public class EvilForestJobTests
    {
        [Fact]
        public void TheEvilForestEndsTheDemoAndReturnsToTheSplash()
        {
            using var run = Story.Jump("Ctrl+Alt+F7", "wait 55");
            Story.WaitsAfter(run, "[SCENE] loaded EvilForest", "[SCENE] loaded Splash", 110);
            string forest = run.Output[run.Output.IndexOf("[SCENE] loaded EvilForest")..];
            Assert.Contains("[EDITION] demo", run.Output);
            Assert.Matches(@"\[EVIL\] forest built \(demo end\): \d+ dead trees", forest);
            Assert.Contains("Something holds you where you stand.", run.Spoken);
            Assert.Contains(run.Spoken, l => l.StartsWith("So... you have found your way into the Evil Forest. Here, the demo of Pathway To Miririx ends."));
            Assert.DoesNotContain("[EVILCLOCK]", forest);
        }
    }

    /// <summary>In the demo, the path out of the Evil Forest with its two gangs; dying there
    /// ends the demo with the upsell, and death goes back to the splash.</summary>
    public class PathJobTests
    {
        [Fact]
        public void ThePathsGangsLurkAndDyingThereEndsTheDemoBackAtTheSplash()
        {
            // Step up to the first gang with no gold: G cannot pay, and the gang fights a player who
            // has no weapon.
            using var run = Story.Jump("Ctrl+Alt+F8", "wait 3;hold Up 5;wait 0.5;" + Story.Repeat("Up;wait 0.5;G;wait 1", 20) + ";wait 45");
            Story.WaitsAfter(run, "[SCENE] loaded EvilForestPath", "[SCENE] loaded Splash", 120);
            Assert.Contains("You stand on a narrow path out of the Evil Forest. Its end lies ahead.", run.Spoken);
            Assert.Contains("[PATH] two gangs lurk on the path", run.Output);
            // Refused to the leader's face or left to run out, the demand ends in a fight.
            Assert.Contains("The gang lunges at you.", run.Spoken);
            Assert.Matches(@"\[STATS\] Player hit by (elf|dwarf)", run.Output);
            Assert.Contains("Your wounds overwhelm you. This is the end of the demo. To enjoy Pathway To Miririx further, please get the full version.", run.Spoken);
            Assert.False(File.Exists(run.File("demo_carryover.json")));
        }
    }

    /// <summary>Continuing as far as the demo lets it: a carry-over from the demo is kept, and the start
    /// menu offers no "continue your journey" row, for the licence check says demo.</summary>
    public class ContinueJobTests
    {
        [Fact]
        public void TheDemoKeepsTheCarryOverButOffersNoWayToContinue()
        {
            using var run = Play.Player();
            File.WriteAllText(run.File("demo_carryover.json"), "{\"scene\":\"MiririxCity\",\"score\":1200}");
            run.Play(Play.ToStartMenu + ";J;wait 1;" + Story.Repeat("Down;wait 0.5", 9));
            Assert.Contains("[EDITION] demo", run.Output);
            Assert.Contains("Start Game", run.Spoken);
            Assert.DoesNotContain(run.Spoken, l => l.Contains("Continue your journey"));
            Assert.DoesNotContain("[DEMO] continuing", run.Output);
            Assert.True(File.Exists(run.File("demo_carryover.json")));
        }
    }

    /// <summary>Miririx City, its parts, the bird and the gold, the clock that pulls the player
    /// to the battle; in the battle the places, the orders, the map and the march to the city.</summary>
    public class CityJobTests
    {
        [Fact]
        public void TheBirdGuidesToTheGateAndTheClockPullsThePlayerToTheBattleWherePlacesOrdersMapAndMarchingWork()
        {
            // J, Down, Enter: a guide; J, Up x5, Enter: stop it; O, Enter: follow me; K twice; J, Up x4, Enter: the city.
            // Up the main street to the tunnel gate (240 m) while the clock runs, then the battle.
            using var run = Story.Jump("Ctrl+Alt+F9", "wait 4;hold Up 66;wait 32;J;wait 1.5;Down;wait 1;Enter;wait 2;J;wait 1.5;"
                + Story.Repeat("Up;wait 0.6", 5) + ";Enter;wait 2;O;wait 1.5;Enter;wait 2;K;wait 1;K;wait 1;J;wait 1.5;"
                + Story.Repeat("Up;wait 0.6", 4) + ";Enter;wait 15;J;wait 2;Escape;wait 2", "-cityminutes", "1.4");
            foreach (string part in new[] { "[CITY] the city clock: 3 city hours in 1.4 real minutes", "[CITY] gold: 3 bags of 250 in the alleys, 15 finds of coins",
                         "[CITY] the weather: ", "[CITY] carriages: " })
                Story.WaitsAfter(run, "[SCENE] loaded MiririxCity", part, 60);
            Story.Waits(run, "[CITY] the tunnel gate opens", 120);
            Assert.Contains("[BIRD] guiding you to the gate", run.Output);
            Assert.Contains("The tunnel gate opens.", run.Spoken);
            Story.Waits(run, "[CITY] three hours: the pull to the castle, the battle for Miririx begins", 60);
            Story.Waits(run, "[SCENE] loaded BattleCastle", 30);
            Story.Waits(run, "[BATTLE] marching from Castle to City", 60);
            Story.Waits(run, "Places closed.", 40);
            Assert.Contains("Miririx City. You stand in its market square.", run.Spoken);
            Assert.Contains("An invisible force pulls you, your possessions and your army towards the castle.", run.Spoken);
            Assert.Contains(run.Spoken, l => l.StartsWith("The castle courtyard, your headquarters for the battle for Miririx."));
            Assert.Contains(run.Spoken, l => l.StartsWith("Places.. The castle courtyard"));
            Assert.Contains("[GUIDE] to The castle well.", run.Output);
            Assert.Contains("Guide stopped.", run.Spoken);
            Assert.Contains("[ARMY] order: Follow", run.Output);
            Assert.Contains("Map shown.", run.Spoken);
            Assert.Contains("Map hidden.", run.Spoken);
            Assert.Contains("You march to the city with your army.", run.Spoken);
            // The city as a battle zone: its places come from the city controller.
            string city = run.Output[run.Output.LastIndexOf("[SCENE] loaded MiririxCity")..];
            Assert.Contains("[WAR] City: ", city);
            Assert.Contains(run.Spoken, l => l.StartsWith("Places.. The ") && !l.StartsWith("Places.. The castle"));
        }
    }

    /// <summary>The tower summit: the Boss, then Una, victory, the credits, and the start menu.</summary>
    public class SummitJobTests
    {
        [Fact]
        public void TheBossAndUnaFallMiririxIsSavedAndTheCreditsRollBackToTheStartMenu()
        {
            // Ctrl+Shift+F2: the summit with the battle won; Ctrl+Shift+F1 strikes the Boss, then Una.
            using var run = Story.Jump("Ctrl+Shift+F2", "wait 6;" + Story.Repeat("Ctrl+Shift+F1;wait 2", 16) + ";wait 40");
            Story.WaitsAfter(run, "[SCENE] loaded CastleSummit", "[FINALE] victory: Miririx is saved", 110);
            Story.WaitsAfter(run, "[FINALE] victory", "[CREDITS] line: ", 30);
            Story.WaitsAfter(run, "[CREDITS] line: ", "[SCENE] loaded StartMenu", 40);
            Assert.Contains("The top of the tower. The Boss waits for you.", run.Spoken);
            Assert.Contains("[FINALE] the Boss has fallen", run.Output);
            Assert.Contains("A roar shakes the tower. Una comes for you.", run.Spoken);
            Assert.Contains("[UNA] Una is dead", run.Output);
            Assert.Contains("The Boss and Una are dead. Miririx is saved.", run.Spoken);
        }
    }

    /// <summary>The Spirits' Class from the start menu, a chapter stopped, and back to the menu.</summary>
    public class ClassroomJobTests
    {
        [Fact]
        public void TheClassTakesItsFeeTeachesAChapterAndDismissesThePlayer()
        {
            using var run = Play.Player().Start(Play.ToStartMenu + ";T;wait 0.5;Enter;wait 60;Enter;wait 42;Enter;wait 4;Escape;wait 1.5;X;wait 0.5;Enter;wait 15", "-autobag");
            Story.WaitsAfter(run, "[CLASSROOM] The Jin: Class dismissed! Go. My forest is waiting for you.", "[SCENE] loaded StartMenu", 150);
            Assert.Matches(@"\[CLASSROOM\] tuition bag on the (left|right)", run.Output);
            Assert.Contains("[CLASSROOM] tuition bag taken", run.Output);
            Assert.Contains("[CLASSROOM] controls taught: Keyboard", run.Output);
            Assert.Contains("[CLASSROOM] chapter 1 begins (Chapter1_Keyboard)", run.Output);
            Assert.Contains("You stop the lesson.", run.Spoken);
        }
    }
}
