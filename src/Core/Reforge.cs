/*
 * Turns a reforge level to and from the decimal string kept in an item's custom data, and derives
 * the stat and durability multipliers and the Echo price of the next level from BalanceSettings.
 * Both curves are linear in the level clamped to ReforgeMaxLevel. The cost grows geometrically,
 * has a floor tied to hourly income at the item's tier and is weighted by rarity.
 */
using System;
using System.Globalization;

namespace Rebirth.Core
{
    /// <summary>
    /// Reforging rules: the stored level codec, the bonus curves and the cost of the next level.
    /// </summary>
    public static class Reforge
    {
        /// <summary>Item custom-data key holding a decimal level string.
        /// Absent / empty / unparsable / non-positive reads as level 0.</summary>
        public const string Key = "Rebirth.Reforge";

        /* ---------- baked codec ---------- */

        public static int Level(string stored)
        {
            // Invariant parsing makes "07" read as 7; negative values and non-numbers read as 0.
            if (!int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return 0;
            return v > 0 ? v : 0;
        }

        /// <summary>
        /// Inverse of Level for any non-negative level.
        /// </summary>
        public static string Store(int level) => level.ToString(CultureInfo.InvariantCulture);

        /* ---------- bonus curves ---------- */

        /// <summary>ReforgeStep per level, up to the level cap.</summary>
        public static double StatMultiplier(int level, BalanceSettings s)
            => 1.0 + s.ReforgeStep * Clamp(level, s);

        /// <summary>ReforgeDurability per level, up to the level cap.</summary>
        public static double DurabilityMultiplier(int level, BalanceSettings s)
            => 1.0 + s.ReforgeDurability * Clamp(level, s);

        /// <summary>
        /// Negative levels count as 0 and levels above the cap count as the cap, so the multipliers
        /// stop growing there.
        /// </summary>
        private static int Clamp(int level, BalanceSettings s)
            => Math.Max(0, Math.Min(level, s.ReforgeMaxLevel));

        /* ---------- cost ---------- */

        /// <summary>
        /// Effective item tier: the item's own material tier when known, otherwise the world tier.
        /// </summary>
        public static int ItemTier(int? materialTier, int worldTier)
            => materialTier ?? worldTier;

        /// <summary>
        /// Echo cost of the NEXT level: max(q1 price, ReforgeMinH × IncomePerHour[tier] × EchoScale)
        /// × ReforgeFactor × ReforgeGrowth^level × rarity factor, rounded.
        ///
        /// Returns -1 at the level cap.
        /// </summary>
        public static long Cost(double valueQ1, int itemTier, int level, int rarity, BalanceSettings s)
        {
            if (level >= s.ReforgeMaxLevel) return -1;
            // The floor keeps cheap items from being trivially reforged: a q1 value of 10 is
            // replaced by ReforgeMinH × the tier's hourly income × EchoScale when that is larger.
            double baseValue = Math.Max(valueQ1, s.ReforgeMinH * s.IncomePerHour[Balance.ClampTier(itemTier, s)] * s.EchoScale);
            // A negative rarity, a missing table or an index past its end counts as 1.0.
            double rarityF = rarity >= 0 && s.ReforgeRarityFactor != null && rarity < s.ReforgeRarityFactor.Length ? s.ReforgeRarityFactor[rarity] : 1.0;
            // With ReforgeGrowth 1.5, level 2 multiplies the base by 2.25.
            double cost = baseValue * s.ReforgeFactor * Math.Pow(s.ReforgeGrowth, Math.Max(0, level)) * rarityF;
            return (long)Math.Round(cost, MidpointRounding.AwayFromZero);
        }
    }
}
