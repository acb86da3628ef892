namespace PathwayToMiririx.Game
{
    /// <summary>The walk surface under the player: it picks the footstep, slip and fall sounds.
    /// Dirt must stay 0, the default of an untagged ground.</summary>
    public enum SurfaceType { Dirt = 0, DeadLeaves, DeadBrush, Mud, Rocks, Cobble, Bones }

    /// <summary>The battle zones. Saved as numbers (0..4, in MiririxBattle.AllZones order), so
    /// the order is fixed.</summary>
    public enum BattleZone { Castle, City, EastVillage, WestVillage, Harbour }

    /// <summary>A place's weight in the damage penalty (BattleWar.TierMult).</summary>
    public enum PlaceTier { Castle, Vital, HomesTrade, Land }

    /// <summary>The army's standing order, saved as a number (the menu's row order).</summary>
    public enum CompanyOrder { Follow, Hold, Careful, Storm }

    /// <summary>A soldier's kind, saved as a number.</summary>
    public enum SoldierKind { TrueBred, Mercenary, Spy }

    /// <summary>Who damaged a place; a fire's cause is saved as a number.</summary>
    public enum DamageCause { Enemy, Player, Soldier, Spy, EliteSpy }
}
