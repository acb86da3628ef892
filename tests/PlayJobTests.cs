using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>What the play tests share: a returning player whose speech goes to the screen
    /// reader, so every line reaches the Tolk stand-in, and the keys from the splash into a new game.</summary>
    static class Play
    {
        public const string ToStartMenu = "until [SPLASH] SplashController.Start fired;wait 4;Down;wait 1;Down;until [SCENE] loaded StartMenu;wait 2";
        public const string NewGame = ToStartMenu + ";S;wait 0.5;Enter;until [SCENE] loaded CastleApproach;wait 4";

        public static GameRun Player() => new GameRun().Settled(screenReader: true);

        public static void Said(GameRun run, string line) =>
            Assert.True(run.Spoken.Contains(line), $"not spoken: \"{line}\"\n{run.Tail}");
    }

    /// <summary>The road to the castle, the first walk and a later one; the
    /// castle's quest notice.</summary>
    public class RoadJobTests
    {
        [Fact]
        public void ANewGameStartsOnTheRoadToTheCastle()
        {
            using var run = Play.Player().Play(Play.NewGame);
            Assert.Contains("[SCENE] loaded CastleApproach", run.Output);
            Assert.Contains("[APPROACH] start: Road; road 290 m, mountain path 490 m; walked before: False", run.Output);
            Play.Said(run, "Entering the world.");
            Play.Said(run, "An old country road. The castle lies ahead, to the north. Walk on.");
        }

        [Fact]
        public void ALaterGameSkipsFromTheForkToTheCastleWhereTheQuestNoticeIsGivenAndSkipped()
        {
            using var run = Play.Player();
            // An earlier game walked the whole road.
            File.WriteAllText(run.File("castle_walk_done.flag"), "2026-01-01 10:00:00Z");
            // Escape opens and closes the save menu on the road; in the castle it must close it
            // again at once, not open it a second time.
            run.Play(Play.NewGame + ";Escape;wait 1;Escape;wait 1;Enter;wait 30;Escape;wait 1;Escape;wait 1;Escape;wait 1;Quoteleft;wait 1");
            Assert.Contains("walked before: True", run.Output);
            Assert.Contains(run.Spoken, l => l.StartsWith("A fork in the road.") && l.EndsWith("Or press Enter to go straight to the castle."));
            Assert.Contains("[APPROACH] skipped to the gate", run.Output);
            Play.Said(run, "You reach the castle gate as the sun goes down.");
            Assert.Contains("[SCENE] loaded Castle", run.Output);
            Assert.Contains("[QUEST] castle notice", run.Output);
            Assert.Contains(run.Spoken, l => l.StartsWith("The castle's quests. One: the main hall's treasures.") && l.EndsWith("Press Escape to skip."));
            Assert.Contains("[QUEST] notice skipped", run.Output);
            // In the castle: the save menu opened once by Escape, closed by the next.
            string castle = run.Output[run.Output.IndexOf("[QUEST] notice skipped")..];
            Assert.Equal(1, castle.Split('\n').Count(l => l.StartsWith("[TOLK] ") && l.Contains("Save and Quit. Save to Slot")));
            Assert.Contains("Returning to your game.", castle);
            // The status bar's pointer, in play in the castle.
            Assert.Contains("[HUD] pointer on", castle);
            Assert.Contains("Pointer on. The buttons take clicks.", castle);
        }

        [Fact]
        public void EnterOnTheRoadNorthSkipsToTheGateWithNoFlashbackButNotFromAMenu()
        {
            using var run = Play.Player();
            File.WriteAllText(run.File("castle_walk_done.flag"), "2026-01-01 10:00:00Z");
            run.Play(Play.NewGame + ";C;wait 1;Enter;wait 1;Up;wait 1;Enter;until [SCENE] loaded Castle;wait 1", "-approachway", "road", "-approachz", "265", "-testkit");
            Start.InOrder(run.Output, "[SUPPLIES] took fruit", "[APPROACH] skipped to the gate", "[SCENE] loaded Castle");
            Assert.DoesNotContain("[APPROACH] the flashback starts", run.Output);
        }
    }

    /// <summary>Moving, turning and asking where one is, against the scene's
    /// own colliders: the hedge blocks, the ray finds it, a bag's trigger is walked into.</summary>
    public class MovingJobTests
    {
        [Fact]
        public void TurningJumpingAndDiving()
        {
            using var run = Play.Player().Play(Play.NewGame + ";E;wait 0.7;Q;wait 0.7;Alt+Left;wait 0.7;Ctrl+Up;wait 1.5;Ctrl+Down;wait 2");
            Assert.Contains("[TURN] yaw after=90.0", run.Output);
            Play.Said(run, "Facing east.");
            Assert.Contains("[TURN] yaw after=315.0", run.Output);
            Play.Said(run, "Facing north-west.");
            Assert.Contains("[JUMP] launching", run.Output);
            Assert.Contains("[DIVE] flat for 1 s", run.Output);
        }

        [Fact]
        public void TheHedgeBlocksAndIsFoundAheadAndABagOfGoldIsTakenByWalkingIntoIt()
        {
            // With this seed a bag lies on the road's left side a few steps north of z 25.
            using var run = Play.Player().Start(Play.NewGame + ";H;wait 1;hold Left 2;wait 0.5;Q;wait 0.7;H;wait 1;E;wait 0.7;hold Up 45;wait 1", "-seed", "5", "-approachz", "25");
            Assert.True(run.WaitFor("[APPROACH] a bag of gold taken on the walk, +250 gold", 120), run.Tail);
            Assert.Contains("[BLOCKED] by HedgeLine in CastleApproach", run.Output);
            Play.Said(run, "Blocked.");
            // Facing north, the open road: nothing ahead within reach.
            Assert.Contains("[SPEECH] SayUrgentParts: \"Facing north.\"", run.Output);
            // Facing the hedge.
            Assert.Contains("[SPEECH] SayUrgentParts: \"Facing west. 1 step ahead until you meet something.\"", run.Output);
            Play.Said(run, "A bag of 250 gold. You now have 1 bag of gold, 250 pieces in all.");
        }
    }

    /// <summary>The map, the status keys and the pause levels, and G with no gang about.</summary>
    public class StatusJobTests
    {
        [Fact]
        public void MapStatusKeysAndPauseLevels()
        {
            using var run = Play.Player().Play(Play.NewGame + ";M;wait 1;Ctrl+Alt+F9;until [SCENE] loaded MiririxCity;wait 2;M;wait 1"
                + ";Tab;wait 0.7;L;wait 0.7;F;wait 0.7;G;wait 0.7;U;wait 0.7;P;wait 1;P;wait 1;P;wait 1;P;wait 0.7;S;wait 1", "-devkeys");
            Start.InOrder(run.Output, "[MAP] Map_Road (36.0 s)", "[MAP] Map_Road stopped (the place changed)", "[MAP] no map for MiririxCity");
            Play.Said(run, "There is no map of this place.");
            Play.Said(run, "Score 0.");
            Play.Said(run, "Energy 100 percent.");
            Play.Said(run, "You are well fed.");
            Play.Said(run, "You have no gold.");
            Play.Said(run, "You carry: no gold, and nothing else.");
            Play.Said(run, "Game paused. Press P again for world sounds, or once more to resume.");
            Play.Said(run, "Listening to the world. Press P to resume.");
            Play.Said(run, "Resumed.");
            // Paused again, S opens the save menu.
            Assert.StartsWith("Save and Quit.", run.Spoken.Last(l => l.StartsWith("Save and Quit") || l.StartsWith("Game paused")));
        }
    }

    /// <summary>Save, quit to the menu, load; the slot file read back.</summary>
    public class SaveLoadJobTests
    {
        [Fact]
        public void ASavedGameLoadsBackIntoTheSameSceneScorePositionWeaponsAndBattle()
        {
            using var run = Play.Player();
            string script = Play.ToStartMenu
                // An empty slot cannot be loaded.
                + ";P;wait 0.5;Enter;wait 1;Enter;wait 1;Escape;wait 1"
                // A new game with the kit, the axe in hand, the battle begun at the east village,
                // then into the forest, a turn east and two steps.
                + ";S;wait 0.5;Enter;wait 4;5;wait 1;Ctrl+Alt+F11;wait 4;Ctrl+Alt+F5;wait 3;E;wait 0.5;hold Up 1.5;wait 0.5"
                + ";Escape;wait 1;Enter;wait 1;Escape;wait 1;Q;wait 0.5;Enter;wait 3"
                + ";Down;wait 1;Down;wait 2;P;wait 0.5;Enter;wait 1;Enter;wait 4"
                // Saved again at once, to slot 2, from where the load put him.
                + ";Escape;wait 1;2;wait 0.5;Enter;wait 1";
            run.Play(script, "-devkeys", "-testkit");
            Play.Said(run, "Slot 1, not available.");
            Play.Said(run, "Returning to the start menu.");
            Assert.Contains("[SavePrompt] Wrote slot 1: score 0, scene NormalForest, pos (", run.Output);
            Play.Said(run, "Saved.");
            Play.Said(run, "Quitting to the start menu.");
            Assert.Contains("[SCENE] loaded Splash", run.Output[run.Output.IndexOf("Wrote slot 1")..]);
            Assert.Contains("[LoadPrompt] Restored slot: score 0, scene NormalForest, weapons 11, pos (", run.Output);
            Assert.Contains("[WAR] restored the battle: zone EastVillage", run.Output);
            Assert.Contains("[LoadPrompt] Player snapped to (", run.Output);
            Assert.Contains("[SavePrompt] Wrote slot 2:", run.Output);

            using var one = JsonDocument.Parse(File.ReadAllText(run.File("save_slot_1.json")));
            using var two = JsonDocument.Parse(File.ReadAllText(run.File("save_slot_2.json")));
            JsonElement a = one.RootElement, b = two.RootElement;
            Assert.Equal("NormalForest", a.GetProperty("scene").GetString());
            Assert.True(a.GetProperty("posX").GetSingle() > 1.5f, "he walked east");
            foreach (var p in new[] { "scene", "score", "gold", "activeWeaponIdx", "hasNet", "wands" })
                Assert.Equal(a.GetProperty(p).ToString(), b.GetProperty(p).ToString());
            Assert.Equal("Axe", a.GetProperty("weaponLabels")[a.GetProperty("activeWeaponIdx").GetInt32()].GetString());
            Assert.Equal(a.GetProperty("weaponLabels").ToString(), b.GetProperty("weaponLabels").ToString());
            // The forest is grown afresh on the load, so a trunk may stand where he stood and push
            // him out by up to his own width.
            foreach (var p in new[] { "posX", "posZ" })
                Assert.InRange(b.GetProperty(p).GetSingle() - a.GetProperty(p).GetSingle(), -0.6f, 0.6f);
            Assert.InRange(b.GetProperty("yaw").GetSingle(), 89f, 91f);
            // The battle goes by numbers: the east village is zone 2, the order Follow is 0.
            using var war1 = JsonDocument.Parse(a.GetProperty("battle").GetString());
            using var war2 = JsonDocument.Parse(b.GetProperty("battle").GetString());
            Assert.Equal(2, war1.RootElement.GetProperty("zone").GetInt32());
            Assert.Equal(2, war2.RootElement.GetProperty("zone").GetInt32());
            Assert.Equal(war1.RootElement.GetProperty("order").GetInt32(), war2.RootElement.GetProperty("order").GetInt32());
        }

        [Fact]
        public void ASaveThatCannotBeWrittenIsNotCalledSaved()
        {
            using var run = Play.Player();
            // A folder where the slot's file would go: the write fails.
            Directory.CreateDirectory(run.File("save_slot_1.json"));
            run.Play(Play.NewGame + ";Escape;wait 1;Enter;wait 2");
            Assert.Contains("[SavePrompt] Save to slot 1 failed", run.Output);
            Play.Said(run, "Could not save. Your progress may be at risk.");
            Assert.DoesNotContain("Saved.", run.Spoken);
        }
    }

    /// <summary>The weapon picker and quick keys, the supplies, swinging,
    /// shooting and throwing; and what each says when there is nothing to use.</summary>
    public class KitJobTests
    {
        [Fact]
        public void WithTheKitThePickerQuickKeysSuppliesAndBlowsAllAnswer()
        {
            using var run = Play.Player().Play(Play.NewGame
                + ";1;wait 0.7;W;wait 0.7;Escape;wait 0.7;W;wait 0.7;B;wait 0.5;Enter;wait 0.7"
                + ";C;wait 0.7;Enter;wait 0.7;C;wait 0.7;Escape;wait 0.7;Shift+2;wait 0.7;Shift+5;wait 0.7"
                + ";1;wait 0.7;X;wait 0.7;7;wait 0.7;Space;wait 0.7;1;wait 0.7;Ctrl+T;wait 2"
                + ";B;wait 0.7;8;wait 0.7;Shift;wait 1;W;wait 0.7;Escape;wait 0.7;C;wait 0.7;P;wait 0.5;Enter;wait 0.7"
                + ";C;wait 0.7;N;wait 0.5;Enter;wait 1", "-testkit");
            Assert.Contains("[DEV] test kit given", run.Output);
            Assert.Contains("[QUICK] Sword in hand", run.Output);
            Play.Said(run, "Sword in hand.");
            Assert.Contains("[PICKER] Bare hands | Sword | Long Sword | Magical Sword | Axe", run.Output);
            Play.Said(run, "Weapon unchanged.");
            Play.Said(run, "Bare hands.");
            Assert.Contains("[SUPPLIES] took fruit; 4 left; energy 100", run.Output);
            Play.Said(run, "You eat the fruit.");
            Play.Said(run, "Supplies closed.");
            Assert.Contains("[SUPPLIES] took water; 4 left; energy 100", run.Output);
            Play.Said(run, "You take everything you have.");
            Assert.Contains("[SUPPLIES] took fungus; 4 left; energy 100", run.Output);
            Assert.Contains("[SWING] free swing (Center)", run.Output);
            Assert.Contains("[QUICK] Bow in hand", run.Output);
            Assert.Contains("[SHOT] free draw (0)", run.Output);
            Play.Said(run, "It flies wide.");
            // A quick key puts the big bottle away: a Shift tap draws the bow, and the picker opens on it.
            Assert.Contains("[SHOT] free draw (-30)", run.Output);
            Assert.Contains(run.Spoken, l => l.StartsWith("Weapons. Better Bow"));
            // P in the supplies menu is the plant, not the pause.
            Assert.Contains("[SUPPLIES] took plant; 4 left", run.Output);
            Assert.DoesNotContain("Game paused", run.Output);
            Assert.Contains("[WAND] taken in hand", run.Output);
            Play.Said(run, "You take the wand in your hand.");
            // The Escape that closed the picker and the supplies did not open the save menu.
            Assert.DoesNotContain(run.Spoken, l => l.StartsWith("Save and Quit"));
        }

        [Fact]
        public void WithNothingCarriedEachKeySaysWhatIsMissing()
        {
            using var run = Play.Player().Play(Play.NewGame
                + ";1;wait 0.7;0;wait 0.7;Shift+1;wait 0.7;C;wait 0.7;Enter;wait 0.7;Escape;wait 0.7"
                + ";X;wait 0.7;Ctrl+T;wait 0.7;B;wait 0.7;I;wait 0.7;W;wait 0.7;Escape;wait 0.7");
            Play.Said(run, "You have no sword.");
            Play.Said(run, "You have no lance.");
            Play.Said(run, "You have no fruit.");
            Play.Said(run, "All together, not available.");
            Play.Said(run, "Supplies closed.");
            Play.Said(run, "Nothing to throw.");
            Play.Said(run, "You have no big bottle yet.");
            Play.Said(run, "You have no music score.");
            Assert.Contains("[PICKER] Bare hands\n", run.Output);
            Assert.DoesNotContain("[QUICK]", run.Output);
            Assert.DoesNotContain("[SUPPLIES] took", run.Output);
            // Bare hands with no foe near: no swing at all.
            Assert.DoesNotContain("[SWING]", run.Output);
        }
    }
}
