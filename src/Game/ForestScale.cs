using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The forest's inhabitants at the size it was tuned to. A larger floor holds more of them,
    /// in proportion to its area.
    /// </summary>
    public static class ForestScale
    {
        /// <summary>
        /// The half-extent every per-creature count above was tuned to.
        /// </summary>
        public const float TunedHalfExtent = 60f;        // the floor all the per-creature counts were tuned to.

        /// <summary>
        /// How many times the tuned width.
        /// </summary>
        public static float Linear(float halfExtent) => halfExtent / TunedHalfExtent;

        /// <summary>
        /// The tuned width squared.
        /// </summary>
        public static float Area(float halfExtent) => Linear(halfExtent) * Linear(halfExtent);

        /// <summary>
        /// Count times the bigger floor's area.
        /// </summary>
        public static int Count(int tuned, float halfExtent)
            => tuned <= 0 ? tuned : Mathf.Max(1, Mathf.RoundToInt(tuned * Area(halfExtent)));
    }
}
