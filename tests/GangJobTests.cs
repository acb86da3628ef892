using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>A gang on the path out of the Evil Forest challenges the player, who pays it
    /// with G, or, having no gold, must fight it.</summary>
    public class GangJobTests
    {
        /// <summary>A returning player in screen reader mode starts a new game, jumps to the path with
        /// the developer keys, walks up it until the first gang's leader makes his demand, and answers
        /// it with G, turning to face him when told to, until the text comes.</summary>
        static GameRun MeetTheGang(string until, params string[] flags)
        {
            var run = OnThePath.Start(Play.Player(), flags);
            OnThePath.WalkUntil(run, "pieces of gold, and we let you pass", 0.4);
            OnThePath.Answer(run, until);
            return run;
        }

        static readonly Regex Demand = new Regex(@"^(Dwarf|Elf): (Thirty|Forty|Fifty|Sixty) pieces of gold, and we let you pass\. Refuse, and you'll fight all three of us\.$");

        [Fact]
        public void TheGangTakesTheGoldItAskedAndLetsThePlayerGo()
        {
            // The test kit gives 500 gold.
            using var run = MeetTheGang("lets you go, for now", "-testkit");
            Story.Waits(run, "The gang pockets it and lets you go, for now.", 100);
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
            using var run = MeetTheGang("The gang lunges at you.");
            Story.Waits(run, "[STATS] Player hit by ", 100);
            Assert.Contains(run.Spoken, l => Demand.IsMatch(l));
            // Refused to the leader's face, or the demand left to run out: either way the gang fights.
            var spoken = run.Spoken.ToList();
            int refused = spoken.IndexOf("You have not got enough gold. You must fight.");
            Assert.True(spoken.IndexOf("The gang lunges at you.", Math.Max(refused, 0)) > refused, run.Tail);
            Assert.DoesNotContain("[STATS] Gold spent", run.Output);
        }
    }
}
