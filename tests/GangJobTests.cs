using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>Job 33: a gang on the path out of the Evil Forest challenges the player, who pays it
    /// with G, or, having no gold, must fight it.</summary>
    public class GangJobTests
    {
        /// <summary>A returning player in screen reader mode starts a new game, jumps to the path with
        /// the developer keys and walks up it into the first gang. The leader waits somewhere within
        /// 2.5 m of the middle of the road and only takes gold from a player who faces him, so the
        /// player turns round in 45 degree steps pressing G at each, and edges about between turns.</summary>
        static GameRun MeetTheGang(params string[] flags)
        {
            var run = new GameRun().Settled(screenReader: true);
            string round = string.Concat(Enumerable.Repeat(";Alt+Right;wait 0.3;G;wait 0.3", 8));
            string script = "until [SPLASH] SplashController.Start fired;wait 4;Down;wait 1;Down;until [SCENE] loaded StartMenu;wait 2;S;wait 0.5;Enter;until [SCENE] loaded CastleApproach;wait 6;Ctrl+Alt+F8;until [SCENE] loaded EvilForestPath;wait 4;hold Up 9" + round
                + ";hold Left 0.6;hold Up 1.2" + round + ";hold Right 1.2;hold Up 1.2" + round
                + ";hold Left 1.2;hold Up 1.2" + round + ";hold Right 1.2;hold Up 1.2" + round + ";wait 2";
            return run.Start(script, new[] { "-devkeys" }.Concat(flags).ToArray());
        }

        static void Waits(GameRun run, string text, double seconds = 100) =>
            Assert.True(run.WaitFor(text, seconds), $"never came: \"{text}\"\n{run.Tail}");

        static readonly Regex Demand = new Regex(@"^(Dwarf|Elf): (Thirty|Forty|Fifty|Sixty) pieces of gold, and we let you pass\. Refuse, and you'll fight all three of us\.$");

        [Fact]
        public void TheGangTakesTheGoldItAskedAndLetsThePlayerGo()
        {
            // The test kit gives 500 gold.
            using var run = MeetTheGang("-testkit");
            Waits(run, "The gang pockets it and lets you go, for now.");
            Assert.Contains("[PATH] two gangs lurk on the path", run.Output);
            var demand = run.Spoken.Select(l => Demand.Match(l)).Single(m => m.Success);
            int asked = Array.IndexOf(new[] { "Thirty", "Forty", "Fifty", "Sixty" }, demand.Groups[2].Value) * 10 + 30;
            Assert.Contains($"[STATS] Gold spent: -{asked} → {500 - asked}.", run.Output);
            Assert.Contains($"You unzip your gold pouch. You just paid up {asked} pieces of gold. You have 2 bags of gold, {500 - asked} pieces in all left. The gang pockets it and lets you go, for now.", run.Spoken);
            Assert.DoesNotContain("The gang lunges at you.", run.Spoken);
        }

        [Fact]
        public void WithoutGoldThePlayerMustFightAndTheGangStrikes()
        {
            using var run = MeetTheGang();
            Waits(run, "[STATS] Player hit by ");
            Assert.Contains(run.Spoken, l => Demand.IsMatch(l));
            // Refused to the leader's face, or the demand left to run out: either way the gang fights.
            var spoken = run.Spoken.ToList();
            int refused = spoken.IndexOf("You have not got enough gold. You must fight.");
            Assert.True(spoken.IndexOf("The gang lunges at you.", Math.Max(refused, 0)) > refused, run.Tail);
            Assert.DoesNotContain("[STATS] Gold spent", run.Output);
        }
    }
}
