#nullable enable

using System.Text.Json;
using UnityEngine;

using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game;

/// <summary>
/// The hero's state and costs. Six attributes: Name, Gender, Lives, Moral Points, Health, Constant Screaming.
///
/// <para>
/// Singleton authority like <see cref="Session"/>, so every component (hostility, riddle gate, capes,
/// HUD) reads one copy instead of recomputing. Costs: a wrong answer or
/// failed answer is <see cref="SUCCUMB_POINTS_LOSS"/> Moral Points and
/// <see cref="SUCCUMB_WOUND_DAMAGE"/> Health points; knocked out twice, a life is lost.
/// Constant Screaming tallies how often the hero defers to Toughie's warnings and Satinacus's
/// temptations.
/// </para>
/// </summary>
public static class Protagonist
{

    /// <summary>Starting and capped Lives.</summary>
    public const int MAX_LIVES = 5;

    /// <summary>Starting and capped Health.</summary>
    public const int MAX_HEALTH = 100;

    /// <summary>Moral Points lost per wrong answer or failed answer.</summary>
    public const int SUCCUMB_POINTS_LOSS = 5;

    /// <summary>Health lost per wrong answer or failed answer.</summary>
    public const int SUCCUMB_WOUND_DAMAGE = 25;

    /// <summary>Medicine tiers, ordered. Index = tier. Names for Toughie's mirror descriptions.</summary>
    public static readonly string[] MEDICINE_NAMES = { "normal", "strong", "super strong" };

    /// <summary>Health restored by each Medicine tier.</summary>
    public static readonly int[] MEDICINE_HEAL = { 25, 50, 100 };

    /// <summary>Number of Medicine tiers the hero starts with.</summary>
    public const int MEDICINE_TIER_COUNT = 3;

    // Horse grading. Each grade carries a purchase price, a reward, and a healing window.
    // The healing window is hidden from the hero — the right number of doses heals,
    // one more kills.
    public static readonly Dictionary<HorseGrade, int> HORSE_PRICES = new Dictionary<HorseGrade, int>
    {
        { HorseGrade.YoungSturdy, 400 },
        { HorseGrade.OldServiceable, 250 },
        { HorseGrade.Limping, 150 },
    };

    /// <summary>
    /// The cheaper the grade, the larger the reward. Young Sturdy is paid in BuyHorse; the others
    /// are paid in HealHorse.
    /// </summary>
    public static readonly Dictionary<HorseGrade, int> HORSE_REWARDS = new Dictionary<HorseGrade, int>
    {
        { HorseGrade.YoungSturdy, 500 },
        { HorseGrade.OldServiceable, 800 },
        { HorseGrade.Limping, 1200 },
    };

    /// <summary>
    /// There is no entry for HorseGrade.None.
    /// </summary>
    public static readonly Dictionary<HorseGrade, string> HORSE_NAMES = new Dictionary<HorseGrade, string>
    {
        { HorseGrade.YoungSturdy, "young sturdy horse" },
        { HorseGrade.OldServiceable, "old serviceable horse" },
        { HorseGrade.Limping, "limping horse" },
    };

    /// <summary>Real seconds a Charm protects once started.</summary>
    public const float CHARM_DURATION = 60f;

    /// <summary>Damage taken multiplier while a Charm is active (0.5 = half).</summary>
    public const float CHARM_DAMAGE_REDUCTION = 0.5f;

    /// <summary>In-world hours before thirst penalty applies.</summary>
    public const int THIRST_ONSET_GAME_HOURS = 3;

    /// <summary>In-world hours before hunger penalty applies.</summary>
    public const int HUNGER_ONSET_GAME_HOURS = 5;

    /// <summary>Real-clock seconds into the scene before thirst sets in.</summary>
    public const int THIRST_ONSET_REAL_SECONDS = 180;

    /// <summary>Real-clock seconds into the scene before hunger sets in.</summary>
    public const int HUNGER_ONSET_REAL_SECONDS = 300;

    // Health loss from prolonged thirst and hunger: a percentage of Health per interval
    // of real seconds.
    public const int THIRST_HEALTH_PENALTY_PERCENT = 5;
    /// <summary>
    /// At 100 Health: 5 points every 3 s from thirst, and 5 every 5 s from hunger.
    /// </summary>
    public const float THIRST_PENALTY_INTERVAL_REAL_SECONDS = 3f;
    public const int HUNGER_HEALTH_PENALTY_PERCENT = 5;
    public const float HUNGER_PENALTY_INTERVAL_REAL_SECONDS = 5f;

    /// <summary>Score needed to open the Scene-2 gate.</summary>
    public const int SCENE_2_SCORE_GATE = 50000;

    /// <summary>Most soldiers the hero can hire.</summary>
    public const int ARMY_MAX = 20;

    /// <summary>Medica Supreme carry cap.</summary>
    public const int MEDICA_SUPREME_MAX = 3;

    /// <summary>Most endgame mark hits.</summary>
    public const int ENDGAME_MARK_HIT_MAX = 3;

    public static string? ProtagonistName;
    public static string? Gender;
    public static bool IsSelected;
    public static int MoralPoints;
    public static int RiddlesSolved;
    public static int CharmsCollected;
    public static int HerbsGathered;
    public static int Score;
    public static bool BossDefeated;
    public static bool UnaDefeated;

    public static int Lives = MAX_LIVES;

    /// <summary>Hero's Health, 0 to <see cref="MAX_HEALTH"/>.</summary>
    public static int Health = MAX_HEALTH;

    public enum SuccumbCost
    {
        Points,
        Shame,
        Wound,
        Death
    }

    public static event Action<string, string>? IdentityChosen;
    public static event Action<int>? LivesChanged;
    public static event Action<int>? MoralPointsChanged;
    public static event Action<int>? HealthChanged;
    public static event Action<int, int>? MedicineStockChanged; // (tier index, new count)
    public static event Action<bool, float>? CharmStateChanged; // (charmActive, timeRemaining)
    public static event Action<int>? ScoreChanged;
    public static event Action<Enemy.Kind, int>? EnemyDefeatedEvent;
    public static event Action? BossFallen;
    public static event Action? UnaFallen;

    /// <summary>
    /// Runs before the first scene loads, so the ticker exists before any scene code can start a
    /// Charm. HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
    /// DontDestroyOnLoad keeps the Charm timer counting across scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        var go = new GameObject("[ProtagonistTicker]") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<ProtagonistTicker>();
    }

    /// <summary>
    /// Called once per frame by ProtagonistTicker. The Charm ends on the first frame its time
    /// reaches zero or below, and any overshoot is dropped. For example, 0.01 s left and a 0.016 s
    /// frame ends it at -0.006.
    /// </summary>
    internal static void Tick(float delta)
    {
        if (!CharmActive)
        {
            return;
        }
        _charmTimeRemaining -= delta;
        if (_charmTimeRemaining <= 0f)
        {
            DeactivateCharm("faded");
        }
    }

    public static void Begin()
    {
        // IsSelected is public, so only the first call with it false sets the defaults and raises
        // IdentityChosen.
        if (IsSelected)
        {
            // Identity is chosen once; begins are idempotent.
            return;
        }

        // There is no identity step; defaults are left in place for dialogue references.
        ProtagonistName = "";
        Gender = "male";
        IsSelected = true;
        IdentityChosen?.Invoke(ProtagonistName, Gender);
    }

    /// <summary>Awards Moral Points, positive reinforcement for a right answer.</summary>
    public static void AwardMoralPoints(int points)
    {
        // Neither the sign nor the total is checked, so negative points lower MoralPoints.
        MoralPoints += points;
        MoralPointsChanged?.Invoke(MoralPoints);
    }

    /// <summary>Restores Health up to <see cref="MAX_HEALTH"/>.</summary>
    public static void Heal(int amount)
    {
        // Zero or negative amounts are ignored, so Heal never lowers Health.
        if (amount <= 0)
        {
            return;
        }

        // For example, 90 + 25 gives 100. HealthChanged fires even when Health was already full.
        Health = Mathf.Min(MAX_HEALTH, Health + amount);
        HealthChanged?.Invoke(Health);
    }

    /// <summary>
    /// Uses one charge of the given medicine tier to heal. Returns false if the tier has no stock.
    /// Tiers: 0 normal (25), 1 strong (50), 2 super strong (100).
    /// </summary>
    public static bool UseMedicine(int tier)
    {
        // This must hold before MedicineStock is indexed. MEDICINE_TIER_COUNT must match the
        // lengths of MEDICINE_NAMES, MEDICINE_HEAL and MedicineStock.
        if (tier < 0 || tier >= MEDICINE_TIER_COUNT)
        {
            return false;
        }

        if (MedicineStock[tier] <= 0)
        {
            return false;
        }

        // Stock is spent even at full Health. Tier 2 at 90 Health heals only 10, and the remaining
        // 90 is lost.
        MedicineStock[tier]--;
        MedicineStockChanged?.Invoke(tier, MedicineStock[tier]);
        Heal(MEDICINE_HEAL[tier]);
        return true;
    }

    /// <summary>
    /// Activates a stocked Charm, granting <see cref="CHARM_DAMAGE_REDUCTION"/> damage
    /// resistance for <see cref="CHARM_DURATION"/> real seconds. Returns false if the
    /// stock is empty or a Charm is already active.
    /// </summary>
    public static bool ActivateCharm()
    {
        if (CharmStock <= 0)
        {
            return false;
        }
        // A second activation neither spends stock nor restarts the running timer.
        if (CharmActive)
        {
            return false;
        }

        CharmStock--;
        CharmActive = true;
        _charmTimeRemaining = CHARM_DURATION;
        CharmStateChanged?.Invoke(true, CHARM_DURATION);
        return true;
    }

    private static void DeactivateCharm(string reason)
    {
        CharmActive = false;
        _charmTimeRemaining = 0f;
        CharmStateChanged?.Invoke(false, 0f);
        // The reason is spoken in the second text, for example "Health charm faded.".
        Speech.SaySubtitled("Health charm changed.", $"Health charm {reason}.");
    }

    /// <summary>Records a Toughie Warning heeded. Counts toward Constant Screaming's numerator.</summary>
    public static void HeedToughie()
    {
        ToughieWarningsHeeded++;
    }

    /// <summary>Records a Toughie Warning ignored. Counts toward Constant Screaming's denominator.</summary>
    public static void IgnoreToughie()
    {
        ToughieWarningsIgnored++;
    }

    /// <summary>
    /// Constant Screaming ratio — fraction of Toughie Warnings heeded rather than ignored.
    /// 1.0 = total obedience, 0.0 = total defiance. Returns 1.0 when there are no warnings
    /// yet (the hero hasn't been tested) so it doesn't read as defiance prematurely.
    /// </summary>
    public static float ToughieObedienceRatio()
    {
        // For example, 3 heeded and 1 ignored gives 0.75.
        int total = ToughieWarningsHeeded + ToughieWarningsIgnored;
        if (total == 0)
        {
            return 1f;
        }
        return (float)ToughieWarningsHeeded / total;
    }

    /// <summary>
    /// A Satinacus temptation has been presented. Tracked so Constant Screaming knows when the
    /// hero must weigh him against Toughie.
    /// </summary>
    public static void ActivateSatinacus()
    {
        // Nothing here sets this back to false, so it stays true once opened.
        if (SatinacusActive)
        {
            return;
        }
        SatinacusActive = true;
    }

    /// <summary>Records Satinacus's temptation yielded to. Counts against Constant Screaming.</summary>
    public static void YieldToSatinacus()
    {
        SatinacusTemptationsYielded++;
    }

    /// <summary>Records Satinacus's temptation resisted. Counts toward Constant Screaming.</summary>
    public static void ResistSatinacus()
    {
        SatinacusTemptationsResisted++;
    }

    /// <summary>
    /// Awards points and updates the defeat tally for an enemy kill. Boss and Una flip their
    /// own discrete flags AND fire dedicated fallen events so widgets can respond to the unique
    /// moment. Returns the points awarded for chain assertions and HUD pulses.
    /// </summary>
    public static int AwardKill(Enemy.Kind kind)
    {
        int pts = Enemy.RewardFor(kind);
        Score += pts;
        // A kind with no entry yet counts from 0.
        EnemiesDefeated[kind] = (EnemiesDefeated.TryGetValue(kind, out var n) ? n : 0) + 1;
        // Score is raised before EnemyDefeatedEvent fires, so kill listeners see the new total.
        // BossDefeated and UnaDefeated are set only after that event.
        ScoreChanged?.Invoke(Score);
        EnemyDefeatedEvent?.Invoke(kind, pts);

        if (kind == Enemy.Kind.Boss)
        {
            BossDefeated = true;
            BossFallen?.Invoke();
        }
        else if (kind == Enemy.Kind.Una)
        {
            UnaDefeated = true;
            UnaFallen?.Invoke();
            HandleUnaDefeated();
        }

        return pts;
    }

    /// <summary>
    /// Awards points for heeding a Toughie Warning. The 5-point base listed in the brief is
    /// the standard rate; pass <paramref name="crucial"/> for a Toughie Truth (which the
    /// brief promised would be worth more) and the award doubles.
    /// </summary>
    public static int AwardToughieHeed(bool crucial = false)
    {
        // The award is 5 points, or 10 when crucial. HeedToughie also counts the heed, so a caller
        // must not call HeedToughie again.
        int pts = crucial ? 10 : 5;
        Score += pts;
        HeedToughie();
        ScoreChanged?.Invoke(Score);
        return pts;
    }

    /// <summary>
    /// Awards points for resisting a Satinacus temptation. The 5-point base listed in the
    /// brief is the standard rate; pass <paramref name="crucial"/> for a crucial resistance
    /// (the post-bottle temptation, the second bottle, an invisible-ring choice) and the
    /// award doubles.
    /// </summary>
    public static int AwardSatinacusResist(bool crucial = false)
    {
        // Same as the heed award: 5 or 10 points, and ResistSatinacus is counted here.
        int pts = crucial ? 10 : 5;
        Score += pts;
        ResistSatinacus();
        ScoreChanged?.Invoke(Score);
        return pts;
    }

    /// <summary>True once the AND-gate over Una, Boss, and all three regions is satisfied.</summary>
    public static bool EndgameAndGateSatisfied()
    {
        // && short-circuits, so WorldState.AllRegionsRestored runs only once both bosses are down.
        return UnaDefeated && BossDefeated && WorldState.AllRegionsRestored();
    }

    private static void HandleUnaDefeated()
    {
    }

    // Events for new-system state changes (Gather, Inventory, Wand, Hunting Trip, Soldiers,
    // Gold Pouch, Horses, Medica Supreme, Endgame). Widgets subscribe to these rather than
    // polling; HUD panes (Soldiers / inventory list) re-render on the relevant event.
    public static event Action<Gather.Kind, int>? InventoryChanged;
    public static event Action<int>? WandWaveUsed;
    public static event Action<int>? SuperWandEncountered;  // times encountered so far
    public static event Action<int>? ArmySizeChanged;
    public static event Action<int>? GoldChanged;
    public static event Action<HorseGrade>? HorseBought;
    public static event Action<HorseGrade>? HorseHealed;
    public static event Action? HorseLost;
    public static event Action<int>? MedicaSupremeChanged;
    public static event Action? EndgameStarted;
    public static event Action<int>? EndgameMarkHit;
    public static event Action? EndgameWon;
    public static event Action? EndgameLost;

    /// <summary>
    /// Picks up any gather (battery, wand, bag, magical weapon, watch, gold bucket, super wand)
    /// and updates the inventory + score windows. Returns the +Points awarded for chain
    /// assertions. Super Wand route is unique: this method is the early-take path only; late
    /// bypass loss is handled by <see cref="BypassSuperWand"/>.
    /// </summary>
    public static int PickupGather(Gather.Kind kind)
    {
        // Hunt-locked: nothing can be picked up until UnlockHunt fires.
        if (HuntLocked)
        {
            // While locked, even the Super Wand cannot be taken, and nothing changes.
            return 0;
        }
        // The Super Wand never earns base points. TakeSuperWand scores it, and returns 0 once it
        // is taken or lost.
        if (kind == Gather.Kind.SuperWand)
        {
            return TakeSuperWand();
        }

        int pts = Gather.BasePoints(kind);
        Score += pts;
        ScoreChanged?.Invoke(Score);

        Inventory[kind] = (Inventory.TryGetValue(kind, out var n) ? n : 0) + 1;
        InventoryChanged?.Invoke(kind, Inventory[kind]);

        if (kind == Gather.Kind.GoldBucket)
        {
            // GoldBucketCount mirrors the inventory count, so each bucket picked up adds one gold.
            RefreshGoldCount();
        }

        if (Gather.IsMagicalWeapon(kind))
        {
            // Each Magical Weapon pickup appends a stack of 5 hit-charges to its kind's FIFO
            // queue; the oldest stack's charges are consumed first.
            if (!MagicalWeaponHitsRemaining.TryGetValue(kind, out var charges))
            {
                charges = new List<int>();
                MagicalWeaponHitsRemaining[kind] = charges;
            }
            // Three pickups of one kind leave [5, 5, 5].
            charges.Add(5);
        }
        else if (kind == Gather.Kind.Wand && WandWavesRemaining <= 0)
        {
            // First wand-acquisition arms the supply: 1000 joules / 10 waves.
            WandWavesRemaining = 10;
            // The wand only refills once its waves reach 0. Picking up a wand with waves left only
            // adds to the inventory. 1000 joules over 10 waves is 100 per wave.
            WandEnergyJoules = 1000;
        }

        return pts;
    }

    /// <summary>
    /// Body-contact with the Super Wand. No score change — increments the encounter
    /// counter and returns it. Returns 0 once the wand is taken or lost.
    /// </summary>
    public static int EncounterSuperWand()
    {
        // The count feeds TakeSuperWand: 0 or 1 encounters pay 1500, and 2 or more pay 1000.
        if (SuperWandTaken || SuperWandLost)
        {
            return 0;
        }
        SuperWandTimesEncountered++;
        SuperWandEncountered?.Invoke(SuperWandTimesEncountered);
        return SuperWandTimesEncountered;
    }

    /// <summary>
    /// Records a single Super Wand bypass. Subtracts 100 points from
    /// the Score for each bypass, and after 3 bypasses the wand is permanently
    /// lost (<see cref="SuperWandLost"/>).
    /// </summary>
    public static void BypassSuperWand()
    {
        if (SuperWandTaken || SuperWandLost)
        {
            return;
        }
        SuperWandTimesBypassed++;
        // Each bypass takes 100 points, and Score can go below zero.
        // Three bypasses cost 300 and lose the wand.
        Score -= 100;
        ScoreChanged?.Invoke(Score);
        if (SuperWandTimesBypassed >= 3)
        {
            SuperWandLost = true;
        }
    }

    /// <summary>
    /// Acquires the Super Wand. Score impact: +1500 if the hero has encountered it at most
    /// once (the early route), or +1000 after repeated encounters. Apart from the explicit
    /// <see cref="BypassSuperWand"/> penalty, this is the only path where the Super Wand
    /// changes the Score.
    /// </summary>
    public static int TakeSuperWand()
    {
        if (SuperWandTaken || SuperWandLost)
        {
            return 0;
        }
        SuperWandTaken = true;
        int pts = (SuperWandTimesEncountered <= 1) ? 1500 : 1000;
        Score += pts;
        ScoreChanged?.Invoke(Score);
        // The count is set to 1, not incremented, since there is only one Super Wand.
        Inventory[Gather.Kind.SuperWand] = 1;
        InventoryChanged?.Invoke(Gather.Kind.SuperWand, 1);
        return pts;
    }

    /// <summary>Engage Hunting Trip Locked.</summary>
    public static void LockHunt()
    {
        HuntLocked = true;
    }

    /// <summary>Release Hunting Trip Locked.</summary>
    public static void UnlockHunt()
    {
        HuntLocked = false;
    }

    /// <summary>
    /// Scene-2 gate condition: open once <see cref="Score"/> is at or above
    /// <see cref="SCENE_2_SCORE_GATE"/>.
    /// </summary>
    public static bool GateScene2Open()
    {
        return Score >= SCENE_2_SCORE_GATE;
    }

    /// <summary>
    /// Score points still needed to satisfy <see cref="GateScene2Open"/> (0 once open).
    /// Foreground orientation surfaces this so the hero knows what target to chase.
    /// </summary>
    public static int GateScene2Shortfall()
    {
        // At a Score of 48000 this is 2000. A negative Score gives more than the gate itself.
        return Mathf.Max(0, SCENE_2_SCORE_GATE - Score);
    }

    /// <summary>Deducts N gold from the pouch (rule: 1 N = 1 gold point). Returns false if insufficient.</summary>
    public static bool SpendGold(int amount)
    {
        // A zero or negative cost succeeds without touching gold. A shortfall changes nothing.
        if (amount <= 0)
        {
            return true;
        }
        if (GoldBucketCount < amount)
        {
            return false;
        }
        GoldBucketCount -= amount;
        GoldPouch.Unzip(true);
        // The inventory is written to the same value, so a later RefreshGoldCount sees no
        // difference and raises no second GoldChanged.
        Inventory[Gather.Kind.GoldBucket] = GoldBucketCount;  // keep Inventory in sync
        GoldChanged?.Invoke(GoldBucketCount);
        InventoryChanged?.Invoke(Gather.Kind.GoldBucket, GoldBucketCount);
        return true;
    }

    /// <summary>Deducts plain Score points (1 plain point = 1 score). Returns false if insufficient.</summary>
    public static bool SpendPowerSkills(int amount)
    {
        if (amount <= 0)
        {
            return true;
        }
        // A shortfall leaves Score untouched, and Score never goes negative through this path.
        if (Score < amount)
        {
            return false;
        }
        Score -= amount;
        ScoreChanged?.Invoke(Score);
        return true;
    }

    /// <summary>
    /// Inventory barter: trade <paramref name="giveCount"/> of <paramref name="giveKind"/> for
    /// one <paramref name="receiveKind"/>.
    /// Returns false if the player doesn't hold enough of the giveKind.
    /// </summary>
    public static bool Barter(Gather.Kind giveKind, int giveCount, Gather.Kind receiveKind)
    {
        // A zero or negative giveCount is refused here, unlike SpendGold. The hero always receives
        // exactly one item.
        if (giveCount <= 0)
        {
            return false;
        }
        int have = Inventory.TryGetValue(giveKind, out var n) ? n : 0;
        if (have < giveCount)
        {
            return false;
        }
        // When giveKind equals receiveKind, the net change is 1 - giveCount. For example, giving 3
        // nets -2.
        Inventory[giveKind] = have - giveCount;
        InventoryChanged?.Invoke(giveKind, Inventory[giveKind]);
        int recv = Inventory.TryGetValue(receiveKind, out var rn) ? rn : 0;
        Inventory[receiveKind] = recv + 1;
        InventoryChanged?.Invoke(receiveKind, Inventory[receiveKind]);

        // Keep GoldBucketCount in sync if the barter involved gold bars.
        if (giveKind == Gather.Kind.GoldBucket || receiveKind == Gather.Kind.GoldBucket)
        {
            RefreshGoldCount();
        }
        return true;
    }

    private static void RefreshGoldCount()
    {
        // A missing GoldBucket entry counts as 0. GoldChanged fires only on a real change.
        int next = Inventory.TryGetValue(Gather.Kind.GoldBucket, out var n) ? n : 0;
        if (GoldBucketCount != next)
        {
            GoldBucketCount = next;
            GoldChanged?.Invoke(GoldBucketCount);
        }
    }

    /// <summary>
    /// Hires a soldier, paying with gold or with Score points. Returns false if the army
    /// is full or the payment fails.
    /// </summary>
    public static bool HireSoldier(int costGold, int costPowerSkills, bool payWithGold)
    {
        // The cap is checked before paying, so a full army costs nothing. Only the chosen currency
        // is charged.
        if (Army.Count >= ARMY_MAX)
        {
            return false;
        }
        if (payWithGold)
        {
            if (!SpendGold(costGold))
            {
                return false;
            }
        }
        else if (!SpendPowerSkills(costPowerSkills))
        {
            return false;
        }

        // ID is just an append-order: 0..N, paired with the hire time in ms.
        long now = (long)(Time.realtimeSinceStartupAsDouble * 1000.0);
        Army.Add((Army.Count, now));
        ArmySizeChanged?.Invoke(Army.Count);
        return true;
    }

    /// <summary>
    /// Buys a horse at the given grade. Costs vary by grade (see <see cref="HORSE_PRICES"/>);
    /// pays with gold only. Only one horse at a time: returns false if one is already owned.
    /// A Young Sturdy horse pays its reward at once.
    /// </summary>
    public static bool BuyHorse(HorseGrade grade)
    {
        // This is a single slot. LoseHorse and an overdose leave HorseGradeCurrent set, so a buy
        // is refused only while the owned horse is still alive.
        if (HorseGradeCurrent != HorseGrade.None && HorseAlive)
        {
            return false;
        }
        // None has no price entry, so BuyHorse(None) fails here before any gold is spent.
        if (!HORSE_PRICES.TryGetValue(grade, out var price))
        {
            return false;
        }
        // Paying with gold converts 1 gold = 1 purchasing point.
        if (!SpendGold(price))
        {
            return false;
        }

        HorseGradeCurrent = grade;
        HorseAlive = true;
        HorseIsHealed = false;
        // Random.Range on ints excludes the maximum, so the hidden dose count is 1, 2 or 3. It is
        // re-rolled on every purchase.
        _horseCorrectDoses = UnityEngine.Random.Range(1, 4);
        _horseDosesUsed = 0;

        HorseBought?.Invoke(grade);
        // Young Sturdy pays +500 at purchase. The other grades pay only when HealHorse reaches
        // their hidden dose count.
        if (grade == HorseGrade.YoungSturdy)
        {
            Score += HORSE_REWARDS[grade];
            ScoreChanged?.Invoke(Score);
        }
        // Runs after the new state is set, so buying an inferior horse while already holding
        // ampoules can trigger the advice.
        MaybeAdviseHorseHealing();
        return true;
    }

    /// <summary>True if the owned horse needs healing (any non-Young Sturdy grade).</summary>
    public static bool HasInferiorHorse()
    {
        return HorseGradeCurrent == HorseGrade.OldServiceable || HorseGradeCurrent == HorseGrade.Limping;
    }

    /// <summary>
    /// Administers one Medica Supreme dose. The horse needs a hidden number of doses (1 to 3);
    /// reaching it heals the horse, and any dose after that kills it. Returns a
    /// <see cref="HealResult"/> describing the outcome.
    ///
    /// <para>
    /// Intermediate dose: <see cref="HealResult.Partial"/>, no progress signal.
    /// Final correct dose: awards the grade's reward and fires <see cref="HorseHealed"/>.
    /// Extra dose: <see cref="HorseAlive"/> = false, fires <see cref="HorseLost"/>.
    /// </para>
    /// </summary>
    public static HealResult HealHorse()
    {
        // All three refusals happen before an ampoule is spent, so they cost nothing.
        if (HorseGradeCurrent == HorseGrade.None || !HorseAlive)
        {
            return HealResult.NoHorse;
        }
        if (HorseGradeCurrent == HorseGrade.YoungSturdy)
        {
            return HealResult.YoungSturdyNoNeed;
        }
        if (MedicaSupremeCount <= 0)
        {
            return HealResult.NoSupreme;
        }

        // The ampoule is spent before the outcome is known, including on the overdose that kills
        // the horse.
        MedicaSupremeCount--;
        MedicaSupremeChanged?.Invoke(MedicaSupremeCount);

        if (HorseIsHealed)
        {
            // A dose after healing is an overdose = death.
            HorseAlive = false;
            HorseLost?.Invoke();
            return HealResult.OverdoseDied;
        }

        _horseDosesUsed++;
        // With a hidden count of 3: doses 1 and 2 return Partial, dose 3 returns Healed, and dose
        // 4 takes the HorseIsHealed branch and kills the horse.
        if (_horseDosesUsed < _horseCorrectDoses)
        {
            // Mid-window dose; no progress signal for the hero.
            return HealResult.Partial;
        }
        if (_horseDosesUsed == _horseCorrectDoses)
        {
            HorseIsHealed = true;
            // The healed horse earns its grade's reward. Young Sturdy's reward is paid in BuyHorse.
            if (HORSE_REWARDS.TryGetValue(HorseGradeCurrent, out var heal))
            {
                // Old Serviceable healed adds 800. Limping healed adds 1200, far above its 150
                // price.
                Score += heal;
                ScoreChanged?.Invoke(Score);
            }
            HorseHealed?.Invoke(HorseGradeCurrent);
            return HealResult.Healed;
        }

        // Extra dose: a fatal overdose.
        HorseAlive = false;
        HorseLost?.Invoke();
        return HealResult.OverdoseDied;
    }

    public enum HorseGrade { None, YoungSturdy, OldServiceable, Limping }

    public enum HealResult { NoHorse, YoungSturdyNoNeed, NoSupreme, Partial, Healed, OverdoseDied }

    /// <summary>
    /// Adds up to <paramref name="count"/> Medica Supreme ampoules, capped at three total.
    /// Returns how many were added.
    /// </summary>
    public static int AddMedicaSupreme(int count = 1)
    {
        if (count <= 0)
        {
            return 0;
        }
        // For example, holding 2 and asking for 2 grants 1.
        int headroom = MEDICA_SUPREME_MAX - MedicaSupremeCount;
        if (headroom <= 0)
        {
            return 0;
        }
        int granted = Mathf.Min(count, headroom);
        MedicaSupremeCount += granted;
        MedicaSupremeChanged?.Invoke(MedicaSupremeCount);
        // Getting ampoules while owning an unhealed inferior horse can also trigger the one-time
        // advice.
        MaybeAdviseHorseHealing();
        return granted;
    }

    /// <summary>True if the player is at the Medica Supreme carry cap (three ampoules).</summary>
    public static bool MedicaSupremeAtCap()
    {
        return MedicaSupremeCount >= MEDICA_SUPREME_MAX;
    }

    /// <summary>
    /// Marks the owned horse as lost and fires <see cref="HorseLost"/>.
    /// </summary>
    public static void LoseHorse()
    {
        // Only HorseAlive changes. The grade and HorseIsHealed stay as they were.
        if (HorseGradeCurrent == HorseGrade.None)
        {
            return;
        }
        HorseAlive = false;
        HorseLost?.Invoke();
    }

    /// <summary>
    /// Toughie advises the hero to heal a sick horse the first time the conditions are met
    /// (owns an inferior horse, has at least one Medica Supreme, horse not yet healed). Calls
    /// <see cref="Speech.Toughie"/>; if Satinacus is active, follows with a contrasting
    /// Satinacus line (one silences the other; under his
    /// influence, his option sounds right).
    /// </summary>
    private static void MaybeAdviseHorseHealing()
    {
        // The flag is static and nothing here clears it, so the advice is spoken at most once per
        // run, even across horses.
        if (_toughieHorseAdvised)
        {
            return;
        }
        if (!HasInferiorHorse())
        {
            return;
        }
        if (MedicaSupremeCount <= 0)
        {
            return;
        }
        if (HorseIsHealed)
        {
            return;
        }

        // The flag is set before speaking, so a re-entrant call during Speech cannot repeat the
        // advice.
        _toughieHorseAdvised = true;
        Speech.Toughie("Quick! That horse can be saved. Use the Medica Supreme — all of it if you have to. Better to spend the medicine than lose the horse. Press Control plus H to heal.");

        // The Satinacus line follows only if ActivateSatinacus ran before this moment.
        if (SatinacusActive)
        {
            Speech.Satinacus("I am guessing. One bottle. Only one. Any more and the beast dies. Or so I suspect. Believe me or don't — the choice is yours.");
        }
    }

    /// <summary>Per-enemy-kind defeat tally.</summary>
    public static readonly Dictionary<Enemy.Kind, int> EnemiesDefeated = new Dictionary<Enemy.Kind, int>();

    /// <summary>Remaining count per Medicine tier. Index = tier. Starts at 3/1/0.</summary>
    public static int[] MedicineStock = { 3, 1, 0 };

    /// <summary>Remaining Charms. Each one halves damage while active.</summary>
    public static int CharmStock;

    /// <summary>True while a Charm's damage-reduction window is open.</summary>
    public static bool CharmActive = false;
    /// <summary>
    /// This only means anything while CharmActive is true. DeactivateCharm zeroes it.
    /// </summary>
    private static float _charmTimeRemaining = 0f;

    /// <summary>Count of Toughie Warnings the hero heeded (Constant Screaming numerator).</summary>
    public static int ToughieWarningsHeeded = 0;

    /// <summary>Count of Toughie Warnings the hero ignored (Constant Screaming denominator-tail).</summary>
    public static int ToughieWarningsIgnored = 0;

    /// <summary>True once a Satinacus temptation has been opened.</summary>
    public static bool SatinacusActive = false;

    /// <summary>How many times the hero yielded to Satinacus.</summary>
    public static int SatinacusTemptationsYielded = 0;

    /// <summary>How many times the hero resisted Satinacus.</summary>
    public static int SatinacusTemptationsResisted = 0;

    /// <summary>Waves remaining on the owned Wand. 0 = energy depleted (1000 joules / 10 waves).</summary>
    public static int WandWavesRemaining = 0;

    /// <summary>Energy units left in the owned Wand's supply.</summary>
    public static int WandEnergyJoules = 0;

    /// <summary>Count of times the hero has come into contact with the Super Wand. 0 before first encounter.</summary>
    public static int SuperWandTimesEncountered = 0;

    /// <summary>Count of times the hero has walked past the Super Wand. Lost at three bypasses.</summary>
    public static int SuperWandTimesBypassed = 0;

    /// <summary>True once the Super Wand has been taken.</summary>
    public static bool SuperWandTaken;

    /// <summary>True if the Super Wand has been permanently lost (3 bypasses).</summary>
    public static bool SuperWandLost = false;

    /// <summary>True while the Hunting Trip is locked.</summary>
    public static bool HuntLocked = false;

    /// <summary>True if the hero currently owns a living horse.</summary>
    public static bool HorseAlive = false;

    /// <summary>True once the owned horse has received its full Medica Supreme healing window.</summary>
    public static bool HorseIsHealed = false;

    /// <summary>Medica Supreme ampoules in the hero's pouch (cap 3).</summary>
    public static int MedicaSupremeCount = 0;

    /// <summary>
    /// These are hidden from the hero. The correct count is 1 to 3, set in BuyHorse, and the used
    /// count is reset there.
    /// </summary>
    private static int _horseCorrectDoses;
    private static int _horseDosesUsed;

    /// <summary>Gold in the hero's pouch, kept in sync with the GoldBucket inventory entry.</summary>
    public static int GoldBucketCount;

    public static bool EndgameActive;
    public static int EndgameMarkHits;

    /// <summary>Per-kind inventory of gathered/spawned items. Includes the spec'd gathers plus the SuperWand bookkeeping.</summary>
    public static readonly Dictionary<Gather.Kind, int> Inventory = new Dictionary<Gather.Kind, int>();

    /// <summary>
    /// FIFO queue of pending hit-charges per owned Magical Weapon kind. Each pickup appends
    /// a 5-charge entry; the front entry is the live current damage of magical weapons.
    /// </summary>
    public static readonly Dictionary<Gather.Kind, List<int>> MagicalWeaponHitsRemaining =
        new Dictionary<Gather.Kind, List<int>>();

    /// <summary>Horse the player currently owns. None until one is bought; a single owned-horse slot.</summary>
    public static HorseGrade HorseGradeCurrent = HorseGrade.None;

    /// <summary>
    /// Army roster: a list of (id, hire time in ms) entries. At most <see cref="ARMY_MAX"/> entries.
    /// </summary>
    public static readonly List<(int id, long hiredAtMs)> Army = new List<(int, long)>();

    /// <summary>True once Toughie has advised healing the horse. Fires once per play-session.</summary>
    private static bool _toughieHorseAdvised = false;
}

/// <summary>
/// Created only by Bootstrap. Time.deltaTime follows Time.timeScale, so the Charm clock stops while
/// timeScale is 0.
/// </summary>
internal sealed class ProtagonistTicker : MonoBehaviour
{
    private void Update()
    {
        Protagonist.Tick(Time.deltaTime);
    }
}
