/*
 * Rolls how many of a drop row's item fall. The row's chance is multiplied by the drop scale and
 * capped at ChanceCap, so no extra drop is ever certain; a failed roll gives 0. A passed roll
 * takes a count from Min to Max, and the row's Rule says how the creature's level raises it:
 * "plus" adds one per level above the first, "mult" multiplies the count by the level, "chance"
 * multiplies the chance by the level (before the cap), and an empty or unknown rule ignores it.
 * The level given is zero-based: 0 for a one-star creature.
 */
using UnityEngine;

namespace TorneLia
{
    internal static class MenuRoll
    {
        public const float ChanceCap = 0.95f;

        /// <summary>The row's chance to drop at all, scaled, raised by a "chance" rule and capped.</summary>
        internal static float Chance(DropRow d, int level, float chanceScale) =>
            Mathf.Min(ChanceCap, d.Chance * chanceScale * (d.Rule == "chance" ? level + 1 : 1));

        public static int Roll(DropRow d, int level, float chanceScale)
        {
            if (Random.value >= Chance(d, level, chanceScale)) return 0;
            int n = Random.Range(d.Min, Mathf.Max(d.Min, d.Max) + 1);
            if (d.Rule == "plus") n += level;
            else if (d.Rule == "mult") n *= level + 1;
            return n;
        }
    }
}
