using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>The cave as far as a script reaches it: the fork's way out is the one -forkway names.
    /// The fork itself lies 300 m into a cave laid out at random (mouth, pits, thorns), past two lair
    /// guardians and two dragons that must be lulled with the found score; no developer key moves
    /// the player inside the cave, and a saved pose there is undone by the cave's own start.</summary>
    public class ForkJobTests
    {
        [Fact]
        public void TheForkWayFlagChoosesTheWayOut()
        {
            using var run = Story.Jump("Ctrl+Alt+F6", "wait 8", "-forkway", "1");
            Story.WaitsAfter(run, "[SCENE] loaded Cave", "[FORK] the way out is the centre branch (3 tries)", 60);
            Assert.Matches(@"\[CAVE\] mouth at x -?\d+", run.Output);
        }
    }

    /// <summary>The path out of the Evil Forest played by listening: a new game, Ctrl+Alt+F8, then keys
    /// sent by what comes back. The player walks north in short steps, turns back to due north now and
    /// then, and answers a gang's demand as it hears it.</summary>
    static class OnThePath
    {
        public const string End = "[PATH] the end of the path";

        public static GameRun Start(GameRun run, params string[] flags) =>
            run.Listening().Start(Story.NewGame + ";Ctrl+Alt+F8;until [SCENE] loaded EvilForestPath;wait 3", new[] { "-devkeys" }.Concat(flags).ToArray());

        /// <summary>Turns back to due north: a turn there and back tells the heading (the game logs
        /// the yaw a turn starts from), and A or D (180 degrees a second) takes it off.</summary>
        static void FaceNorth(GameRun run)
        {
            int mark = run.Output.Length;
            run.Send("Alt+Right;wait 0.3;Alt+Left;wait 0.3");
            string before = run.Next(@"yaw before=(-?[\d.]+)", mark, 5);
            if (before == null) return;
            double yaw = double.Parse(before, CultureInfo.InvariantCulture);
            if (yaw > 180) yaw -= 360;
            if (Math.Abs(yaw) > 1) run.Send(string.Format(CultureInfo.InvariantCulture, "hold {0} {1:0.000}", yaw > 0 ? "A" : "D", Math.Abs(yaw) / 180));
            Thread.Sleep(1000);
        }

        /// <summary>Walks north in short steps until the game says the text (or the path ends).</summary>
        public static void WalkUntil(GameRun run, string text, double holdSeconds, int steps = 80)
        {
            for (int i = 0; i < steps && !run.Output.Contains(text) && !run.Output.Contains(End); i++)
            {
                if (i % 4 == 0) FaceNorth(run);
                run.Send($"hold Up {holdSeconds}");
                Thread.Sleep(TimeSpan.FromSeconds(holdSeconds + 0.6));
            }
        }

        /// <summary>Answers the demand with G until the text comes; the leader takes an answer only
        /// from a player facing him, so "You must face them" turns the player 45 degrees.</summary>
        public static void Answer(GameRun run, string text)
        {
            for (int i = 0; i < 10 && !run.Output.Contains(text); i++)
            {
                int mark = run.Output.Length;
                run.Send("G");
                Thread.Sleep(700);
                if (run.Output[mark..].Contains("You must face them")) { run.Send("Alt+Right"); Thread.Sleep(400); }
            }
        }
    }

    /// <summary>The end of the path out of the Evil Forest in the demo, played by listening.</summary>
    public class PathEndJobTests
    {
        [Fact]
        public void APaidGangStillCountsAtThePathsEndAndWithTheOtherBeatenTheJourneyIsSaved()
        {
            // The test kit's gold pays the first gang, whose crew then walks off and is gone long
            // before the end; the second never takes gold, and its leader falls to the kit's sword.
            using var run = OnThePath.Start(Play.Player(), "-testkit");
            OnThePath.WalkUntil(run, "pieces of gold, and we let you pass", 0.4);
            OnThePath.Answer(run, "lets you go, for now");
            Assert.Contains("lets you go, for now", run.Output);
            OnThePath.WalkUntil(run, "The gang lunges at you.", 0.4);
            // Turning about and striking until the leader falls.
            for (int i = 0; i < 100 && !run.Output.Contains("The leader falls."); i++)
            {
                run.Send("Alt+Right;wait 0.1;X");
                Thread.Sleep(450);
            }
            OnThePath.WalkUntil(run, OnThePath.End, 2);
            Story.Waits(run, "[PATH] gangs: ", 30);
            Assert.Contains("[PATH] gangs: paid, beaten", run.Output);
            Assert.Matches(@"\[DEMO\] the path is won: journey saved for the full version \(score \d+\)", run.Output);
            Assert.Contains(run.Spoken, l => l.StartsWith("You have fought your way along the path. Miririx City lies ahead"));
            Assert.Contains("\"scene\": \"MiririxCity\"", File.ReadAllText(run.File("demo_carryover.json")));
            Story.WaitsAfter(run, OnThePath.End, "[SCENE] loaded Splash", 40);
        }
    }
}
