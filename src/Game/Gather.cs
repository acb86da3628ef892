namespace PathwayToMiririx.Game
{
    // The first-act gathering, as data: what you can collect and the fixed counts
    // and bonuses the gathering mini-games use.
    public static class Gather
    {
        public const int RealSecondsPerGameHour = 60;      // 1 game hour = 1 real minute

        public static int BasePoints(Kind kind) => 0;
        public const int MagicalWeaponHitsMax = 5;
        public const int WandWavesMax = 10;

        // Super Wand take bonuses, the penalty for pressing while taking is disabled,
        // how many such presses are allowed, and the energy one wand wave costs.
        public const int SuperWandEarlyTakeBonus = 1500;
        public const int SuperWandLateTakeBonus = 1000;
        public const int SuperWandBypassPenalty = 100;
        public const int SuperWandBypassLimit = 3;
        public const int WandEnergyJoulesPerWave = 100;

        /// <summary>
        /// Only the six Magical* kinds count. Teleporter, Wand and SuperWand do not.
        /// </summary>
        public static bool IsMagicalWeapon(Kind kind) =>
            kind == Kind.MagicalSword || kind == Kind.MagicalSpear || kind == Kind.MagicalShield ||
            kind == Kind.MagicalAxe || kind == Kind.MagicalBow || kind == Kind.MagicalArmour;

        /// <summary>
        /// Values are implicit, so inserting a kind renumbers every kind after it. Anything holding
        /// these as ints would then point at different kinds.
        /// </summary>
        public enum Kind
        {
            Vegetable, Fruit, Meat,                    // tier 1 — basic provisions
            GoldBucket, WarClothing,                   // tier 2 — a good haul, something to wear
            BundleOfWood, WaterBucket, Tent, FireSticks, // progression chain — build the camp
            // Weapons & armour, then their magical counterparts.
            Sword, Spear, Shield, Axe, BowAndArrows, Armour,
            MagicalSword, MagicalSpear, MagicalShield, MagicalAxe, MagicalBow, MagicalArmour,
            Teleporter, Wand,
            SuperWand
        }
    }
}
