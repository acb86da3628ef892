using System.IO;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>Saved games to start the story's ends from, loaded through the start menu's "Play Saved Game".</summary>
    static class Saved
    {
        public const string Load = Play.ToStartMenu + ";P;wait 0.5;Enter;wait 1.5;Enter;until [SCENE] loaded;wait 6";

        public static GameRun Player(string slotJson)
        {
            var run = Play.Player();
            File.WriteAllText(run.File("save_slot_1.json"), slotJson);
            return run;
        }

        /// <summary>A castle save made upstairs, with the elders' sword drifting in the upper tower.</summary>
        public static string Castle(string taken) =>
            "{\"scene\":\"Castle\",\"health\":100,\"energy\":100,\"castleUpstairs\":true,\"castleTaken\":[" + taken + "],"
            + "\"castleRooms\":[\"Gold 1=north\",\"Gold 2=south\",\"Bow 1=east\",\"Bow 2=west\",\"Horse=north\",\"Sword=south\","
            + "\"Net=east\",\"Medical Bag=west\",\"Elders' Sword=central\"]}";

        public const string LowerHall = "\"Gold 1\",\"Gold 2\",\"Bow 1\",\"Bow 2\"";

        /// <summary>Shift+F1 upstairs: into the tower, 3 m south of its centre, facing north; two steps
        /// in, then a step back and forth so the player keeps moving while the sword drifts by.</summary>
        public static readonly string IntoTheTower = "Shift+F1;wait 1;Up;wait 0.5;Up;wait 0.5;" + Story.Repeat("Down;wait 0.6;Up;wait 0.6", 25);
    }

    /// <summary>The castle's end: the elders' sword in the upper hall, refused while a treasure is left,
    /// then taken, and its magic carries the player to the forest.</summary>
    public class CastleHuntJobTests
    {
        [Fact]
        public void TheSwordRebuffsAPlayerWhoHasNotGatheredEverythingElse()
        {
            using var run = Saved.Player(Saved.Castle(Saved.LowerHall + ",\"Horse\",\"Sword\",\"Net\"")).Start(Saved.Load + ";" + Saved.IntoTheTower, "-devkeys");
            Story.Waits(run, "The sword rebuffs you. It will let itself be taken only when you have gathered everything else.", 90);
            Assert.Contains("[CASTLE] save restored: 7 treasure(s) already taken, in the upper hall", run.Output);
            Assert.Contains("[TEST] dev jump: the central dungeon", run.Output);
            Assert.DoesNotContain(run.Spoken, l => l.StartsWith("You take up the elders' sword."));
            Assert.DoesNotContain("[CASTLE] the elders' sword wakes", run.Output);
        }

        [Fact]
        public void TheEldersSwordIsTakenOnceAllIsGatheredAndCarriesThePlayerToTheForest()
        {
            using var run = Saved.Player(Saved.Castle(Saved.LowerHall + ",\"Horse\",\"Sword\",\"Net\",\"Medical Bag\"")).Start(Saved.Load + ";" + Saved.IntoTheTower + ";wait 10", "-devkeys");
            Story.WaitsAfter(run, "[SCENE] loaded Castle", "[SCENE] loaded NormalForest", 90);
            Assert.Contains("[CASTLE] save restored: 8 treasure(s) already taken, in the upper hall", run.Output);
            Assert.Contains("[CASTLE] the elders' sword wakes", run.Output);
            Assert.Contains("You take up the elders' sword. It fits your hand. Its magic carries you to the forest, and will answer you in three skirmishes, no more. The hunt begins.", run.Spoken);
            Assert.DoesNotContain(run.Spoken, l => l.StartsWith("The sword rebuffs you."));
            Assert.Contains("[CHAPTER] The Forest", run.Output[run.Output.IndexOf("[SCENE] loaded NormalForest")..]);
        }
    }

    /// <summary>The city's end: the tower door stays barred while the enemy holds a place; once no place
    /// is held, the ground battle is won and the door takes the player up the tower.</summary>
    public class BattleWinJobTests
    {
        [Fact]
        public void TheTowerDoorIsBarredWhileTheEnemyHoldsAnyPlace()
        {
            // From the courtyard, straight north to the tower door.
            using var run = Story.Jump("Ctrl+Alt+F10", "wait 4;hold Up 11;wait 3", "-battlefast");
            Story.Waits(run, "The tower door is barred while the enemy holds any part of Miririx.", 70);
            Assert.Matches(@"\[WAR\] the enemy holds .* \(City\)", run.Output);
            Assert.DoesNotContain("You climb the tower.", run.Spoken);
            Assert.DoesNotContain("[WAR] every place is free", run.Output);
        }

        [Fact]
        public void WhenTheLastHeldPlaceIsFreedOrLostMiririxIsWonAndTheTowerDoorOpens()
        {
            // A battle saved with one place still held: the castle's west granary.
            string battle = "{\\\"inBattle\\\":true,\\\"zone\\\":0,\\\"from\\\":-1,\\\"places\\\":[{\\\"Zone\\\":0,\\\"Name\\\":\\\"The castle's west granary.\\\",\\\"Holders\\\":3,\\\"Health\\\":100}]}";
            using var run = Saved.Player("{\"scene\":\"BattleCastle\",\"health\":100,\"energy\":100,\"battle\":\"" + battle + "\"}")
                .Start(Saved.Load + ";until [WAR] every place is free;wait 2;hold Up 11;wait 4", "-devkeys", "-battlefast");
            // The guards posted there fell its leader by chance, a clash every 8 s or so at best;
            // or the raiders and the spies' fires bring the granary down first.
            Story.Waits(run, "[WAR] every place is free: the ground battle is won", 300);
            Story.WaitsAfter(run, "[WAR] every place is free", "[SCENE] loaded CastleSummit", 40);
            Assert.Contains("[WAR] restored the battle: zone Castle, 1 places held", run.Output);
            Assert.Matches(@"\[WAR\] The castle's west granary\. \(Castle\) is (free|destroyed)", run.Output);
            Assert.Contains("Miririx is free of the enemy. The Boss has fled to the top of the tower. The tower door at the castle will take you to him.", run.Spoken);
            Assert.Contains("You climb the tower.", run.Spoken);
        }
    }
}
