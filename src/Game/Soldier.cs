using System;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// One Borlinite: a born guard of the Village and Moon Island, with a
    /// place at the year's first morning muster.
    /// </summary>
    [Serializable]
    public sealed class Soldier
    {
        public int Id;
        public SoldierKind Kind;
        /// <summary>0–8 the ranks; 10–18 the Elite Guard, by rank.</summary>
        public int Group;
        /// <summary>
        /// Only Group &gt;= 10 counts as Elite. Group 9 falls in neither listed range.
        /// </summary>
        public bool Elite => Group >= 10;
        public bool Alive = true;
        public bool Struck;
        /// <summary>
        /// -1 marks no strike time yet, alongside Struck.
        /// </summary>
        public float StrikeAt = -1f; // -1 = not yet
    }

    /// <summary>Where each rank stands at the muster. Group 10–18 = the ELITE
    /// guard by rank. <c>Zone</c> is the Village region each rank is posted in
    /// (-1 = Moon Island / unplaced).</summary>
    [Serializable]
    public sealed class GroupPost
    {
        public int Group;
        public string Place;
        /// <summary>
        /// -1 covers both Moon Island and a rank not yet placed.
        /// </summary>
        public int Zone = -1;
    }
}
