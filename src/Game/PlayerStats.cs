using System;
using System.Collections.Generic;
using System.Linq;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Licensing;
using PathwayToMiririx.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Game;

/// <summary>
/// The player's score and vital statistics. Maintains the score, energy, skill and the
/// gold carried in bags. Castle, chamber and forest pickups award fixed points and run
/// their small gameplay side effects (gold, weapons, supplies).
/// </summary>
public static class PlayerStats
{
    public enum EnemyTier { SmallAnimal, LargeAnimal, HumanoidCronie, Monster, HagWitch, Dragon }
    public enum WoundTier { Small, Large }

    /// <summary>Gold in bags you are CARRYING.</summary>
    public static int GoldBags => _bags.Count;
    /// <summary>Gold taken but not yet in a bag.</summary>
    public static int LooseGold => _loose;
    /// <summary>What you are carrying, bag by bag, for the save.</summary>
    public static int[] BagContents => _bags.ToArray();
    /// <summary>Placeholder energy (full bar = 100).</summary>
    public static int Energy => _placeholderEnergy;
    /// <summary>Placeholder skill (climbs with each monster kill).</summary>
    public static int Skill => _placeholderSkill;
    /// <summary>All the gold you are carrying, loose and in bags.</summary>
    public static int Gold => _placeholderGold;

    /// <summary>
    /// Loose plus every bag. 20 loose with bags [250, 300] makes 570.
    /// </summary>
    private static int _placeholderGold => _loose + _bags.Sum();
    private static int _placeholderEnergy = 100;
    private static int _placeholderSkill = 0;

    // How much gold you are CARRYING, kept in bags by amount. Each find starts a new
    // bag; spending empties the oldest bags first and throws away the empty ones.
    private static readonly List<int> _bags = new List<int>();
    private static int _loose;

    public static bool GoreMarked;
    public static bool Stench;

    // Castle-level rewards.
    private static readonly Dictionary<string, int> _chamberPoints = new Dictionary<string, int>
    {
        { "Bow", 400 }, { "Gold", 400 }, { "Horse", 1600 }, { "Sword", 1600 },
    };
    public const int CASTLE_GOLD_PER_BAG = 250;
    public const int MEDICINE_PLANTS = 3;
    private static readonly Dictionary<string, int> _castlePoints = new Dictionary<string, int>
    {
        { "Gold 1", 1000 }, { "Gold 2", 1000 }, { "Bow 1", 1000 }, { "Bow 2", 1000 },
        { "Staircase", 2000 }, { "Horse", 1500 }, { "Sword", 1000 }, { "Net", 1000 },
        { "Medical Bag", 1000 }, { "Elders' Sword", 1500 },
    };

    /// <summary>
    /// Danger multiplier for a scene's terrain (set where the scene is entered): 1.0
    /// on open ground, more in harsher country. It scales the energy a wound costs.
    /// </summary>
    public static float AreaDanger = 1f;

    // Poison: each dose drains energy at its own rate (1 / secondsPerEnergy a second,
    // at most two a second) for POISON_DURATION seconds, with a reminder every
    // POISON_REMINDER seconds. A further dose adds its own draining.
    private const float POISON_REMINDER = 30f;         // real seconds between "still poisoned" reminders
    private const float POISON_DURATION = 45f;         // real seconds a foul brew lasts

    private static float _poisonDebt;                 // fractional ticking owed; paid one whole point at a time
    private static float _nextPoisonReminder;
    public static bool Poisoned => _doses.Count > 0;  // each dose: its own end time and energy a second

    // Grievous wound: bleeds one energy every GRIEVOUS_SECONDS_PER_ENERGY seconds until
    // healed; at zero energy it kills.
    private const float GRIEVOUS_SECONDS_PER_ENERGY = 6f;

    private static bool _grievous;
    private static float _nextGrievousTick, _nextGrievousReminder;

    /// <summary>The protagonist is lying in the death sequence right now: energy is
    /// already zero, and the field must not run on over the dead.</summary>
    public static bool IsDying => _dying;

    // Forest pickup points; labels without an entry keep the score unchanged.
    private static readonly Dictionary<string, int> _forestPickupPoints = new Dictionary<string, int>
    {
        { "Fruit", 50 }, { "Medicinal Plant", 50 }, { "Medicinal Fungus", 50 }, { "Shield", 200 }, { "Better Bow", 200 },
        { "Lance", 200 }, { "Long Sword", 200 }, { "Bag of Gold", 100 }, { "Water Bucket", 100 }, { "Magical Sword", 500 }, { "Magical Bow", 500 },
        { "Magical Spear", 500 }, { "Wand", 500 }, { "Super wand", 1000 }, { "Bundle of Wood", 50 }, { "Net", 200 },
        { "Big Bottle", 400 }, { "Fire Sticks", 50 },
    };

    public static readonly int[] BRIBE_DEMANDS = new int[] { 30, 40, 50, 60 };

    // Kill points by enemy tier.
    private static readonly Dictionary<EnemyTier, int> _killPoints = new Dictionary<EnemyTier, int>
    {
        { EnemyTier.SmallAnimal, 50 }, { EnemyTier.LargeAnimal, 100 }, { EnemyTier.HumanoidCronie, 100 },
        { EnemyTier.Monster, 200 }, { EnemyTier.HagWitch, 300 }, { EnemyTier.Dragon, 1000 },
    };

    // The Dragon's Lair sleep: the drugged lullaby's prize the first time, the
    // smaller prize when the dragon is put to sleep again.
    public const int DRAGON_LULLED_POINTS = 600;
    public const int DRAGON_RELULLED_POINTS = 500;

    // Energy a slip costs.
    public const int SLIP_ENERGY_COST = 2;

    // Wound energy costs.
    private static readonly Dictionary<WoundTier, int> _woundCosts = new Dictionary<WoundTier, int>
    {
        { WoundTier.Small, 5 }, { WoundTier.Large, 10 },
    };

    // --- entry point (Item calls these) -------------------------------------

    /// <summary>Castle pickup: points plus the gear or prize it brings.</summary>
    public static void OnCastleItemCollected(string label)
    {
        // An unknown label returns before the switch, so it brings no gear as well as no points.
        if (!_castlePoints.TryGetValue(label, out int pts))
        {
            Debug.LogWarning("[STATS] no castle points for '" + label + "'");
            return;
        }
        Protagonist.Score += pts;
        Debug.Log($"[STATS] Castle {label}: +{pts} pts → total {Protagonist.Score}.");
        Speech.SaySubtitled("Points awarded.", $"You gained {pts} points. Total {Protagonist.Score}.");

        switch (label)
        {
            case "Gold 1":
            case "Gold 2":
                GainBag(CASTLE_GOLD_PER_BAG); // the castle chest's bag
                break;
            case "Bow 1":
            case "Bow 2":
                Weapons.Add("Bow");
                break;
            case "Sword":
                Weapons.Add("Sword");
                break;
            case "Net":
                Net.Has = true;
                Speech.SayMenu("You now have the net.", true);
                break;
            case "Medical Bag":
                Supplies.Add("plant", MEDICINE_PLANTS);
                Inventory.AnnounceSupply("plant");
                break;
            case "Elders' Sword":
                // The Elders' Sword is drawn at once.
                Weapons.Add("Elders' Sword");
                // Draws whatever sits last in the inventory after the add.
                Weapons.ActiveIdx = Weapons.Inventory.Count - 1;
                break;
        }
    }

    /// <summary>
    /// A one-off conditional bonus (expedition completions, a discovered hidden path):
    /// adds the points and plays the bonus's own announcement.
    /// </summary>
    public static void AwardBonus(string reason, int pts, string clipPath)
    {
        Protagonist.Score += pts;
        Debug.Log($"[STATS] Bonus ({reason}): +{pts} pts → total {Protagonist.Score}.");
        var clip = Resources.Load<AudioClip>(clipPath);
        if (clip != null)
        {
            // A throwaway source that outlives its scene, so the announcement carries
            // across a scene change.
            var carrier = new GameObject("BonusAnnouncement");
            // Kept across a scene load and destroyed half a second after the clip ends. A missing
            // clip skips the sound, but the points and subtitle still come.
            UnityEngine.Object.DontDestroyOnLoad(carrier);
            var source = carrier.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 0f; // announcements play flat
            source.playOnAwake = false;
            var bound = carrier.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            source.Play();
            UnityEngine.Object.Destroy(carrier, clip.length + 0.5f);
        }
        Speech.FireSubtitleOnly($"Bonus: {pts} points. Total {Protagonist.Score}.", true, "", 4f);
    }

    /// <summary>Kills the player outright with the given cause.</summary>
    public static void KillPlayer(string cause, AudioClip deathClip = null, Vector3? from = null)
    {
        Die(cause, deathClip, from);
    }

    /// <summary>Chamber-scoreboard pickup: the mid-game sword and bow score points, join
    /// the inventory, and the sword draws itself.</summary>
    public static void OnStarterItemCollected(string label)
    {
        // As with the castle, an unknown label gets no weapon either.
        if (!_chamberPoints.TryGetValue(label, out int pts))
        {
            Debug.LogWarning("[STATS] No chamber-scoreboard entry for '" + label + "' — awarding 0.");
            return;
        }
        Protagonist.Score += pts;
        Debug.Log($"[STATS] Chamber pickup {label}: +{pts} pts → total {Protagonist.Score}.");
        Speech.SaySubtitled("Points awarded.", $"You gained {pts} points. Total {Protagonist.Score}.");

        if (Weapons.IsWeaponLabel(label)) Weapons.Add(label);
        if (label == "Sword") Weapons.ActiveIdx = Weapons.Inventory.Count - 1; // the mid-game sword draws itself
    }

    /// <summary>
    /// An enemy has fallen: its tier's kill points (or its own override), plus a point
    /// per foot for a killing arrow (at least 10). A monster kill also returns energy
    /// and adds skill.
    /// arrowKillDistanceFeet >= 0 only for a killing arrow.
    /// </summary>
    public static void OnEnemyKilled(ForestEnemyBase enemy, float arrowKillDistanceFeet = -1f)
    {
        int kill = 0;
        // A tier missing from the table scores 0. Any non-negative override replaces the tier's
        // points, including 0.
        _killPoints.TryGetValue(enemy.Tier, out kill);
        if (enemy.KillPointsOverride >= 0)
            kill = enemy.KillPointsOverride;
        bool bonus = arrowKillDistanceFeet >= 0f; // non-arrow kills pass -1
        // Arrow bonus is one point a foot, with a floor of 10. 4.3 ft gives 10 and 23.6 ft gives
        // 24, so a monster shot from 23.6 ft scores 200 + 24 = 224.
        int shotFeet = bonus ? Mathf.RoundToInt(Mathf.Max(arrowKillDistanceFeet, 10f)) : 0;
        int total = kill + shotFeet;
        Protagonist.Score += total;
        string shotWord = bonus ? $" Plus {shotFeet} for the shot." : "";
        if (enemy.Tier == EnemyTier.Monster)
        {
            // A monster kill restores 15 energy (never above 100), adds 5 skill.
            _placeholderEnergy = Mathf.Min(100, _placeholderEnergy + 15);
            _placeholderSkill += 5;
            Debug.Log($"[STATS] Monster kill {enemy.DisplayName}: +{kill} pts (+{shotFeet} shot bonus), +{15} energy, +{5} skill.");
            Speech.SaySubtitled($"The {enemy.DisplayName} falls.", $"The {enemy.DisplayName} falls. {kill} points.{shotWord} You feel stronger. Skill {_placeholderSkill}, energy {_placeholderEnergy}.");
        }
        else
        {
            Debug.Log($"[STATS] {enemy.DisplayName} kill: +{kill} pts (+{shotFeet} shot bonus) → total {Protagonist.Score}.");
            Speech.SaySubtitled($"The {enemy.DisplayName} falls.", $"The {enemy.DisplayName} falls. {kill} points.{shotWord} Total {Protagonist.Score}.");
        }
    }

    private static Transform _playerT;
    private static Transform _playerTransform()
    {
        // Unity's == null also holds for a destroyed object, so after a scene change the Player
        // tag is looked up again.
        if (_playerT == null) { var go = GameObject.FindGameObjectWithTag("Player"); if (go != null) _playerT = go.transform; }
        return _playerT;
    }

    /// <summary>
    /// The player takes a wound: the blow's wound tier sets the energy lost (5 small,
    /// 10 large), scaled by the area's danger and doubled for a heavy wound; the score
    /// loses the same. Both are floored at zero.
    /// </summary>
    public static void OnPlayerHit(ForestEnemyBase enemy, bool forceHeavy = false, bool fended = false)
    {
        ForestEnemyBase.NoteBlowLanded();
        PlayerAvatar.Hit(); // the avatar's reaction to a hit
        int cost;
        if (!_woundCosts.TryGetValue(enemy.Wound, out cost)) cost = 5;
        // Mathf.RoundToInt rounds halves to even. A small wound (5) at danger 1.5 costs 7.5, which
        // rounds to 8; at 1.3 it costs 6.5, which rounds to 6. A large wound at 1.5 costs 15, and
        // 30 when heavy.
        cost = Mathf.RoundToInt(cost * AreaDanger); // the area's danger
        // A heavy wound when forced, when the player is down and not diving, or when
        // the player's back is to a wall.
        bool pinned = !forceHeavy && !PlayerController.PlayerIsDown && _playerTransform() is Transform playerT && TerrainTactics.BackToWall(playerT.position, enemy.transform.position);
        bool heavy = (forceHeavy || (PlayerController.PlayerIsDown && !PlayerController.Diving)) || pinned;
        if (heavy) cost *= 2;
        // A blow landed in the dragon's dance costs a fixed amount.
        if (enemy is Dragon dragon && dragon.InDance) cost = DANCE_BLOW_COST;
        if (pinned) Debug.Log($"[GROUND] pinned against a wall: the {enemy.DisplayName}'s blow lands full");
        _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - cost);
        // The score loses the same amount as energy, scaled and doubled alike.
        Protagonist.Score = Mathf.Max(0, Protagonist.Score - cost); // floored at 0
        Debug.Log($"[STATS] Player hit by {enemy.DisplayName}{(pinned ? " (back to the wall)" : heavy && PlayerController.PlayerIsDown ? " while down" : heavy ? " (heavy)" : "")}: -{cost} energy, -{cost} pts. Energy {_placeholderEnergy}, score {Protagonist.Score}.");
        if (fended)
        {
            Speech.SaySubtitled("Heavy wound.", $"You fend off the killing blow, but the {enemy.DisplayName} wounds you badly. Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        }
        else if (pinned)
        {
            Speech.SaySubtitled("Heavy wound.", $"Your back is to the wall: the blow lands full. Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        }
        else if (heavy && PlayerController.PlayerIsDown)
        {
            Speech.SaySubtitled("Heavy wound.", $"A heavy wound while you are down. Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        }
        else if (heavy)
        {
            Speech.SaySubtitled("Heavy wound.", $"A heavy wound. Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        }
        else
        {
            Speech.SaySubtitled("Wounded.", $"You are wounded. Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        }
        // The hit cry is only for a survivor; at zero energy the death cry plays instead.
        if (_placeholderEnergy > 0) PlayerVoice.Wounded(); // your own voice: the hit cry
        if (_placeholderEnergy == 0) Die("Your wounds overwhelm you.", DeathClipFor(enemy), enemy.transform.position);
    }

    private static AudioClip _esmlerFatalStab;
    private static AudioClip[] _tearTakes;

    private const string ESMLER_FATAL_STAB = "Audio/SFX/Combat/Esmler_Demise";

    // What a blow in the dragon's dance costs, whatever else applies.
    private const int DANCE_BLOW_COST = 34;

    private static AudioClip FatalStabClip()
        => _esmlerFatalStab != null ? _esmlerFatalStab : (_esmlerFatalStab = Resources.Load<AudioClip>(ESMLER_FATAL_STAB));

    /// <summary>A named death-cry clip.</summary>
    public static AudioClip DeathCry(string scenario)
        => Resources.Load<AudioClip>("Audio/SFX/Combat/Death_Cry_" + scenario);

    // The bear, the monster, the dragon and the ape each use one of the numbered
    // death-tear takes at random. Other fatal blows fall back to the Esmler stab.
    private static AudioClip DeathClipFor(ForestEnemyBase enemy)
    {
        if (!(enemy is Bear || enemy is Monster || enemy is Dragon || enemy is ApeDrop))
            return FatalStabClip();
        // Takes load once, counting up from Death_Tear_1 and stopping at the first missing number,
        // so a gap hides every take after it. An empty result is cached too, and the stab is used
        // from then on.
        if (_tearTakes == null)
        {
            var takes = new List<AudioClip>();
            for (int n = 1; ; n++)
            {
                var clip = Resources.Load<AudioClip>($"Audio/SFX/Combat/Death_Tear_{n}");
                if (clip == null) break;
                takes.Add(clip);
            }
            _tearTakes = takes.ToArray();
        }
        // Random.Range with int bounds excludes the upper one, so any take can be picked.
        return _tearTakes.Length > 0 ? _tearTakes[UnityEngine.Random.Range(0, _tearTakes.Length)] : FatalStabClip();
    }

    // A nuisance animal's bite.
    public static void OnPlayerNuisance(ForestEnemyBase enemy, int energy, string? spoken)
    {
        // Rounded the same halves-to-even way as wounds; bites take energy but never score.
        energy = Mathf.RoundToInt(energy * AreaDanger); // bites deeper in dangerous country
        ForestEnemyBase.NoteBlowLanded();
        _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - energy);
        Debug.Log($"[STATS] Nuisance {enemy.DisplayName}: -{energy} energy → {_placeholderEnergy}.");
        // A null line means subtitle only, with no speech.
        if (spoken != null)
            Speech.SaySubtitled(spoken, $"The {enemy.DisplayName} gets you. Energy {_placeholderEnergy}.");
        else
            Speech.FireSubtitleOnly($"The {enemy.DisplayName} gets you. Energy {_placeholderEnergy}.", false, "", 0f);
        if (_placeholderEnergy == 0) Die("Your wounds overwhelm you.", DeathCry("Nuisance"), enemy.transform.position);
    }

    /// <summary>A foul brew: fresh poison ticks an extra energy at its own rate for its
    /// own 45 seconds, however many doses came before it.</summary>
    public static void Poison(float secondsPerEnergy)
    {
        bool was = _doses.Count > 0;
        // The rate is energy a second, with the interval floored at 0.5 s. secondsPerEnergy 4
        // gives 0.25/s; 0.2, zero or a negative value all give 2/s. Each dose ends 45 s after it
        // was taken.
        _doses.Add((Time.time + POISON_DURATION, 1f / Mathf.Max(0.5f, secondsPerEnergy)));
        // Every new dose pushes the next reminder a full 30 s away.
        _nextPoisonReminder = Time.time + POISON_REMINDER;
        if (was) Speech.Say("The poison grows stronger.");
        PoisonTicker.Ensure();
    }

    // One brew's end time and its energy a second.
    private static readonly List<(float until, float rate)> _doses = new List<(float until, float rate)>();


    /// <summary>Takes energy, but never below one (energy already at zero stays there).</summary>
    public static int LoseEnergyNotBelowOne(int amount)
    {
        // Energy can never be pushed below 1 here, yet energy already at 0 stays at 0. 5 minus 10
        // gives 1; 0 minus 10 gives 0.
        _placeholderEnergy = Mathf.Max(Mathf.Min(1, _placeholderEnergy), _placeholderEnergy - amount);
        return _placeholderEnergy;
    }

    /// <summary>Restores energy, never above the full 100.</summary>
    public static void RestoreEnergy(int amount) =>
        _placeholderEnergy = Mathf.Min(100, _placeholderEnergy + amount);

    /// <summary>Ends any poison: the brew stops ticking and the reminders stop. Returns
    /// whether the player was poisoned.</summary>
    public static bool CurePoison()
    {
        if (!Poisoned) return false;
        _doses.Clear();
        _poisonDebt = 0f; // no fractional leftover to keep the ticker alive
        return true;
    }

    /// <summary>A grievous wound: the bleeder scratched the protagonist.</summary>
    public static bool GrievouslyWounded => _grievous;

    public static void Grievous()
    {
        _grievous = true;
        // Calling this again while already bleeding postpones the next tick by a full 6 s.
        _nextGrievousTick = Time.time + GRIEVOUS_SECONDS_PER_ENERGY;
        _nextGrievousReminder = Time.time + POISON_REMINDER;
        PoisonTicker.Ensure(); // the gameplay ticker, not a UI object
    }

    /// <summary>The wound is bound or otherwise closed.</summary>
    public static bool HealGrievous()
    {
        if (!_grievous) return false;
        _grievous = false;
        return true;
    }

    public static void OnPlayerMauled(ForestEnemyBase enemy)
    {
        Debug.Log($"[STATS] Player mauled by {enemy.DisplayName}.");
        // Energy is zeroed before Die whatever it was, and Die then restores it to 100 for the
        // fresh start.
        _placeholderEnergy = 0;
        Die(enemy is Bear ? "The bear mauls you." : enemy is ApeDrop ? "The ape mauls you." : $"The {enemy.DisplayName} savages you.", DeathClipFor(enemy), enemy.transform.position);
    }

    public static void OnPlayerFatal(ForestEnemyBase enemy)
    {
        Debug.Log($"[STATS] Player fatal from {enemy.DisplayName}.");
        _placeholderEnergy = 0;
        Die($"The {enemy.DisplayName}'s spell strikes true. You die.", FatalStabClip(), enemy.transform.position);
    }

    private static bool _dying;

    // The player's death: the cause is spoken, the death clip plays, a short beat, then
    // the game ends with a fresh start on the splash. Input is locked until it completes.
    private static void Die(string cause, AudioClip? deathClip = null, Vector3? killerPos = null)
    {
        // While the sequence runs, any further death is ignored until Finish clears _dying.
        if (_dying) return; // already dying
        PlayerAvatar.Die(); // the avatar's own death animation
        bool demoEnd = DemoEnding.DeathEndsDemo && Edition.IsDemo;
        // The demo flag is consumed by every death, so it only ever affects the next one.
        DemoEnding.DeathEndsDemo = false;
        if (demoEnd)
        {
            // In the demo, this death ends the demo with the upsell.
            string upsell = "This is the end of the demo. To enjoy Pathway To Miririx further, please get the full version.";
            Speech.SayMenuParts(new[] { cause, upsell }, cause + " " + upsell, true);
        }
        else if (MiririxBattle.FinaleActive)
        {
            string ruin = "Miririx still stands, ruined, its people living only to survive. Evil struck from without; its own easy days left its core irreparable from within.";
            Speech.SayMenuParts(new[] { cause, ruin, "The game must begin again." }, cause + " " + ruin + " The game must begin again.", true);
        }
        else
        {
            Speech.SayMenuParts(new[] { cause, "The game must begin again." }, cause + " The game must begin again.", true);
        }
        BattleWar.ResetForNewGame();
        PlayerController.Flying = false; // the broomstick does not carry the loser home
        CaveCheckpoint.Clear();
        // A fresh start: reset the score, vitals, gold and afflictions.
        Protagonist.Score = 0;
        Protagonist.Health = 100;
        _placeholderEnergy = 100;
        _placeholderSkill = 0;
        _bags.Clear();
        _loose = 0;
        GoreMarked = false; // the gore fades with the game
        Stench = false;     // and the stench with it
        _doses.Clear();
        _poisonDebt = 0f;   // the poison fades with the game
        _grievous = false;  // and the bleed
        Weapons.ResetForNewGame();
        Net.ResetForNewGame();
        BigBottle.ResetForNewGame();
        Instruments.ResetForNewGame(); // the harp and the flute
        Supplies.ResetForNewGame();
        // Set after the resets and the spoken lines; the PoisonTicker checks it before draining.
        _dying = true; // the field freezes; input stays locked until the death completes
        // Freezes scaled time, which also stops the poison and bleed timers.
        Time.timeScale = 0f;
        DeathSequence.Run(deathClip, killerPos);
    }

    // Drains energy for poison and a grievous wound, with their reminders, while the
    // game runs.
    private sealed class PoisonTicker : MonoBehaviour
    {
        private static PoisonTicker _instance;

        public static void Ensure()
        {
            if (_instance != null) return;
            // One hidden holder, kept across scene loads, so the drain goes on through scene
            // changes.
            var go = new GameObject("[Poison]") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PoisonTicker>();
        }

        private void Update()
        {
            // The ticker lives for the whole session once created and does nothing while dying or
            // with no bleed or poison. Time.time stands still while timeScale is 0.
            if (_dying) return;
            if (_grievous)
            {
                if (Time.time >= _nextGrievousTick)
                {
                    // Rearmed from now rather than from the old deadline, so a late frame still
                    // takes only one point per tick.
                    _nextGrievousTick = Time.time + GRIEVOUS_SECONDS_PER_ENERGY;
                    _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - 1);
                    Speech.FireSubtitleOnly($"Your wound bleeds. Energy {_placeholderEnergy}.", false, "", 0f);
                    if (_placeholderEnergy == 0)
                    {
                        _grievous = false;
                        Die("Your wounds overwhelm you.", DeathCry("Wounds"));
                        return;
                    }
                }
                if (Time.time >= _nextGrievousReminder)
                {
                    _nextGrievousReminder = Time.time + POISON_REMINDER;
                    Speech.Say("Your wound still bleeds.");
                }
            }
            if (!Poisoned) return;
            // Each dose expires on its own end time. Once the last one goes, Poisoned turns false,
            // and the wear-off line is spoken only on that frame.
            _doses.RemoveAll(d => Time.time >= d.until);
            if (_doses.Count == 0)
            {
                _poisonDebt = 0f;
                Speech.Say("The poison wears off.");
                return;
            }
            float rate = 0f;
            foreach (var dose in _doses) rate += dose.rate;
            // Doses add up. Rates of 0.25 and 0.5 make 0.75/s, so about one point every 1.33 s.
            // The debt carries the fraction from frame to frame.
            _poisonDebt += rate * Time.deltaTime;
            // A loop, not an if, so a long frame can pay several whole points at once. The
            // fraction left over stays for the next frame.
            while (_poisonDebt >= 1f)
            {
                _poisonDebt--;
                _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - 1);
                Speech.FireSubtitleOnly($"Poison. Energy {_placeholderEnergy}.", false, "", 0f);
                if (_placeholderEnergy == 0)
                {
                    _doses.Clear();
                    _poisonDebt = 0f;
                    Die("The poison overwhelms you.", DeathCry("Poison"));
                    return;
                }
            }
            if (Time.time >= _nextPoisonReminder)
            {
                _nextPoisonReminder = Time.time + POISON_REMINDER;
                Speech.Say("The poison lingers.");
            }
        }
    }

    // The death sequence: the cry, then a beat while the voice finishes, then the
    // splash. Its own real-time object, since the game is frozen.
    private sealed class DeathSequence : MonoBehaviour
    {
        // How far from the listener the directional cry stands.
        private const float DIRECTION_RADIUS = 0.9f;
        // A beat after the voice: the sequence waits on the voice rather than a fixed time.
        private const float MESSAGE_MIN = 2.5f;  // at least this long after the cry
        private const float MESSAGE_MAX = 10f;   // never longer than this
        // Within this angle of straight ahead or behind, the cry plays centre.
        private const float CENTRE_HALF_ANGLE = 30f;

        public static void Run(AudioClip clip, Vector3? killerPos)
        {
            var go = new GameObject("[DeathSequence]");
            DontDestroyOnLoad(go);
            // With no clip the sequence still runs: it waits zero seconds, then on the voice for
            // at least MESSAGE_MIN.
            if (clip == null) { go.AddComponent<DeathSequence>().StartCoroutine(Finish(go, 0f)); return; }
            // The directional cry; with no killer position or no directional clip the
            // main cry plays flat on its own.
            if (killerPos == null || !PlayDirectionalLayer(clip, killerPos.Value))
            {
                var source = go.AddComponent<AudioSource>();
                source.clip = clip;
                source.playOnAwake = false;
                source.spatialBlend = 0f; // the cry plays flat
                source.ignoreListenerPause = true; // cries over the Pause freeze
                var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                bound.Bus = "SFX";
                bound.SetBaseline(1f);
                source.Play();
            }
            go.AddComponent<DeathSequence>().StartCoroutine(Finish(go, clip.length));
        }

        // The mono death cry ('<Clip>_Mono') placed ahead, left or right of the listener
        // by the killer's bearing.
        private static bool PlayDirectionalLayer(AudioClip stereoClip, Vector3 killerPos)
        {
            // The mono clip is looked up by the stereo clip's name in the Combat folder, whatever
            // folder the stereo clip came from.
            var cry = Resources.Load<AudioClip>("Audio/SFX/Combat/" + stereoClip.name + "_Mono");
            var listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
            if (cry == null || listener == null) return false;
            Vector3 local = listener.transform.InverseTransformPoint(killerPos);
            local.y = 0f;
            // Atan2(x, z) in listener space gives 0 straight ahead, positive to the right,
            // negative to the left and ±180 behind. A killer standing on the listener counts as 0.
            float bearing = local.sqrMagnitude < 0.0001f ? 0f : Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float mag = Mathf.Abs(bearing);
            // The centre band covers |bearing| ≤ 30 or ≥ 150. So -70 plays left, 45 plays right,
            // and 160 (behind) plays from the forward position.
            bool centre = mag <= CENTRE_HALF_ANGLE || mag >= 180f - CENTRE_HALF_ANGLE;
            Vector3 offset = centre ? Vector3.forward
                           : (bearing < 0f ? Vector3.left : Vector3.right);
            Debug.Log($"[DEATH] you fall {(centre ? "centre" : bearing < 0f ? "left" : "right")} (killer at {bearing:0} degrees)");
            var holder = new GameObject("[DeathDirection]");
            // Parented to the listener so the offset stays fixed as it moves.
            holder.transform.SetParent(listener.transform, false);
            // At 0.9 units the cry sits inside minDistance 1, so logarithmic rolloff leaves it
            // unattenuated.
            holder.transform.localPosition = offset * DIRECTION_RADIUS;
            var a = holder.AddComponent<AudioSource>();
            a.clip = cry;
            a.playOnAwake = false;
            a.spatialBlend = 1f; // fully spatial
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = 1f;
            a.maxDistance = 10f;
            a.dopplerLevel = 0f;
            a.ignoreListenerPause = true;
            a.spatialize = true;
            a.spatializePostEffects = false;
            PathwayToMiririx.Audio.SpatialSource.Ensure(a);
            var bound = holder.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            a.Play();
            return true;
        }

        private static System.Collections.IEnumerator Finish(GameObject go, float seconds)
        {
            // Realtime wait, because Die set timeScale to 0 and a scaled wait would never finish.
            yield return new WaitForSecondsRealtime(seconds);
            // since marks when the cry began, so both bounds include the cry itself. A 3-second
            // cry has already passed the 2.5 s minimum, so the sequence waits only while the voice
            // speaks, at most 7 more seconds. A 12-second cry is already past the 10 s cap and
            // goes straight on.
            float since = Time.unscaledTime - seconds; // the cry's own length the voice plays after
            while ((UtilityVoice.IsSpeaking || Time.unscaledTime - since < MESSAGE_MIN) && Time.unscaledTime - since < MESSAGE_MAX)
                yield return null;
            // Time must run again before the splash loads. Clearing _dying then lets a later death
            // through the guard in Die.
            Time.timeScale = 1f;
            PlayerStats._dying = false;
            SceneManager.LoadScene("Splash"); // a fresh start
            // The holder was kept across the load by DontDestroyOnLoad, so it has to be destroyed
            // explicitly.
            Destroy(go);
        }
    }

    // --- the forest chest's gold -------------------------------------------

    /// <summary>
    /// Gold in a chest's bag: 300 in the evil forest, the castle's amount elsewhere.
    /// </summary>
    public static int GoldPerBag => SceneManager.GetActiveScene().name == "EvilForest" ? 300 : CASTLE_GOLD_PER_BAG;

    /// <summary>
    /// A forest pickup: its points add, the chest's gold becomes a bag, supplies,
    /// wands and gear join the inventory and the loadout.
    /// </summary>
    public static void OnForestItemCollected(string label)
    {
        ForestQuests.Found(label); // the residents' requests that matter here
        // Unlike castle pickups, an unknown forest label still runs every side effect below.
        if (_forestPickupPoints.TryGetValue(label, out int pts))
        {
            Protagonist.Score += pts;
            Debug.Log($"[STATS] Forest pickup {label}: +{pts} pts → total {Protagonist.Score}.");
            Speech.SaySubtitled("Points awarded.", $"You gained {pts} points. Total {Protagonist.Score}.");
        }
        else
        {
            Debug.LogWarning("[STATS] No forest-scoreboard entry for '" + label + "' — awarding 0.");
        }

        // The chest's gold: its bag joins what you carry.
        if (label == "Bag of Gold") GainBag(GoldPerBag);
        if (Supplies.TryAddFromLabel(label)) Inventory.AnnounceSupply(Supplies.IdFromLabel(label));
        // The wand and the super wand are held as supplies.
        if (label == "Wand") { Supplies.Wands++; Speech.Say("Added to your supplies."); }
        if (label == "Super wand") { Supplies.HasSuperWand = true; Speech.Say("The super wand. Added to your supplies."); }
        if (Weapons.IsWeaponLabel(label)) Weapons.Add(label); // gear joins the loadout
    }

    // --- the dragon's lair drug ---------------------------------------------

    public static void OnDragonLulled(ForestEnemyBase dragon, bool firstTime)
    {
        int pts = firstTime ? DRAGON_LULLED_POINTS : DRAGON_RELULLED_POINTS;
        Protagonist.Score += pts;
        Speech.SayUrgentSubtitled("The dragon sleeps.", $"The dragon sinks into a drugged sleep. Plus {pts} points. Score {Protagonist.Score}.");
    }

    /// <summary>A hazard costs energy and points, both floored at zero.</summary>
    public static void OnHazard(string spoken, string detail, int energy, int points)
    {
        _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - energy);
        Protagonist.Score = Mathf.Max(0, Protagonist.Score - points);
        Debug.Log($"[STATS] Hazard ({detail}): -{energy} energy, -{points} pts. Energy {_placeholderEnergy}, score {Protagonist.Score}.");
        Speech.SaySubtitled(spoken, $"{detail} Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        // A hazard that costs no energy, or one that kills, skips the hit cry.
        if (energy > 0 && _placeholderEnergy > 0) PlayerVoice.Wounded();
        if (_placeholderEnergy == 0) Die("Your wounds overwhelm you.", DeathCry("Hazard"));
    }

    // --- gold ----------------------------------------------------------------

    /// <summary>Spends gold if you carry enough; loose gold goes first, then the bags.</summary>
    public static bool TrySpendGold(int amount)
    {
        // Not enough gold leaves everything untouched, with no partial spend.
        if (_placeholderGold < amount) return false;
        TakeGold(amount);
        GoldPouch.Unzip(false);
        Debug.Log($"[STATS] Gold spent: -{amount} → {_placeholderGold}.");
        return true;
    }

    private static void TakeGold(int amount)
    {
        // Loose gold goes first, then the oldest bag. From 20 loose and [250, 300], spending 100
        // leaves 0 loose and [170, 300]. Spending 270 empties and drops the first bag, leaving
        // [300].
        int fromLoose = Mathf.Min(_loose, amount);
        _loose -= fromLoose;
        amount -= fromLoose;
        while (amount > 0 && _bags.Count > 0)
        {
            int fromBag = Mathf.Min(_bags[0], amount);
            _bags[0] -= fromBag;
            amount -= fromBag;
            // Emptied bags are removed, so GoldBags never counts an empty one.
            if (_bags[0] <= 0)
            {
                _bags.RemoveAt(0);
                Debug.Log($"[STATS] a bag of gold emptied and thrown away; {_bags.Count} left");
            }
        }
    }

    public static void GainBag(int amount)
    {
        _bags.Add(amount);
        Debug.Log($"[STATS] Bag of gold: {amount} pieces; {_bags.Count} bags, {_placeholderGold} gold.");
        Inventory.AnnounceGold(amount, true);
    }

    public static void GainBags(int count, int each)
    {
        // Adds the bags without any announcement. A count of zero or less adds nothing.
        for (int i = 0; i < count; i++) _bags.Add(each);
        Debug.Log($"[STATS] {count} bags of gold ({each} each); {_bags.Count} bags, {_placeholderGold} gold.");
    }

    public static void GainGold(int amount)
    {
        _loose += amount;
        Debug.Log($"[STATS] Gold gained: +{amount} → {_placeholderGold}.");
        Inventory.AnnounceGold(amount, false);
    }

    /// <summary>Restores the carried bags and loose gold from a save.</summary>
    public static void RestoreBags(int[] bags, int loose)
    {
        // A null array changes nothing, not even the loose gold. Bags of zero or less are dropped,
        // and loose is floored at 0.
        if (bags == null) return;
        _bags.Clear();
        foreach (int bag in bags)
            if (bag > 0) _bags.Add(bag);
        _loose = Mathf.Max(0, loose);
    }

    public static void RestoreFromSave(int gold, int skill, int energy)
    {
        _bags.Clear();
        // All saved gold comes back loose with no bags. RestoreBags, if called afterwards,
        // replaces both the bags and this loose amount.
        _loose = Mathf.Max(0, gold);
        _placeholderSkill = Mathf.Max(0, skill);
        // Out-of-range saved energy is clamped into 0..100.
        _placeholderEnergy = Mathf.Clamp(energy, 0, 100);
    }

    // --- footing -------------------------------------------------------------

    private static string SlipWhere(SurfaceType surface)
    {
        switch (surface)
        {
            case SurfaceType.Mud: return "in the mud";
            case SurfaceType.Rocks: return "on the rocks";
            case SurfaceType.DeadLeaves: return "on the leaves";
            case SurfaceType.DeadBrush: return "on the brush";
            case SurfaceType.Bones: return "on the bones";
            default: return "on the ground";
        }
    }

    public static void OnPlayerSlip(SurfaceType surface)
    {
        _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - SLIP_ENERGY_COST);
        Debug.Log($"[STATS] Player slips ({surface}): -{SLIP_ENERGY_COST} energy → {_placeholderEnergy}.");
        Speech.SaySubtitled("You slip.", $"You slip {SlipWhere(surface)}. Energy {_placeholderEnergy}.");
        if (_placeholderEnergy == 0) Die("Exhausted, you cannot rise again.", DeathCry("Exhausted"));
    }

    /// <summary>A fall costs a small wound's energy and as many points.</summary>
    public static void OnPlayerFall(SurfaceType surface)
    {
        // Unlike a wound, a fall is not scaled by AreaDanger, so it always costs 5 energy and 5
        // points.
        int cost = _woundCosts[WoundTier.Small];
        _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - cost);
        Protagonist.Score = Mathf.Max(0, Protagonist.Score - cost);
        Debug.Log($"[STATS] Player falls ({surface}): -{cost} energy, -{cost} pts. Energy {_placeholderEnergy}, score {Protagonist.Score}.");
        Speech.SaySubtitled("You fall.", $"You fall {SlipWhere(surface)}. Energy {_placeholderEnergy}. Score {Protagonist.Score}.");
        if (_placeholderEnergy == 0) Die("Exhausted, you cannot rise again.", DeathCry("Exhausted"));
    }

    /// <summary>Each swing costs one energy.</summary>
    public static void OnPlayerSwing()
    {
        int cost = 1;
        _placeholderEnergy = Mathf.Max(0, _placeholderEnergy - cost);
        Debug.Log($"[STATS] Player swings. -{cost} energy → {_placeholderEnergy}.");
    }
}
