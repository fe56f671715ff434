/*
 * Pure formulas for prices and rewards, all driven by BalanceSettings: a price is hours times the
 * income per hour for the world tier times EchoScale, and the world tier is the number of defeated
 * bosses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rebirth.Core
{
    public static class Balance
    {
        /// <summary>
        /// WorldTier only counts matches, so the order here does not change the tier.
        /// </summary>
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>
        /// A tier past the end of IncomePerHour uses the last entry; a negative tier uses the
        /// first.
        /// </summary>
        public static int ClampTier(int tier, BalanceSettings s) =>
            Math.Max(0, Math.Min(s.IncomePerHour.Length - 1, tier));

        /// <summary>
        /// With 2.5 hours, income 100 and EchoScale 1 the price is 250; a half such as 2.5 Echoes
        /// rounds to 3.
        /// </summary>
        public static long Price(double hours, int tier, BalanceSettings s) =>
            (long)Math.Round(hours * s.IncomePerHour[ClampTier(tier, s)] * s.EchoScale,
                MidpointRounding.AwayFromZero);

        public static int WorldTier(IEnumerable<string> globalKeys)
        {
            if (globalKeys == null) return 0;
            // Each boss key counts once, so a key repeated in globalKeys does not raise the tier.
            return BossKeys.Count(k => globalKeys.Any(g => string.Equals(g, k, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Income multiplier for a player with R rebirths: every rebirth
        /// permanently earns RebirthIncome more Echoes, from kills, bosses and
        /// discoveries alike.
        /// </summary>
        private static double IncomeMult(int rebirths, BalanceSettings s) =>
            (1d + s.RebirthIncome * rebirths) * s.EchoScale;

        public static double KillReward(int biome, int stars, int worldTier, int rebirths, BalanceSettings s)
        {
            if (!s.BiomeFactor.TryGetValue(biome, out var f)) return 0;       // unknown biome: no bounty, ever
            // With BaseKill 10, factor 1, StarBonus 0.5 and 2 stars the reward is 10 × 1 × 2 = 20
            // before other multipliers; negative stars count as 0.
            var r = s.BaseKill * f * (1 + s.StarBonus * Math.Max(0, stars));
            // The cut applies when the world is two or more tiers past the biome, e.g. biome tier
            // 0 at world tier 2 but not at 1; a biome missing from BiomeTier is never cut.
            if (s.BiomeTier.TryGetValue(biome, out var t) && worldTier - t > 1)
                r *= s.AntiGrindFactor;
            return r * IncomeMult(rebirths, s);
        }

        /// <summary>
        /// worldTier + 1 keeps the boss reward above zero at world tier 0.
        /// </summary>
        public static double BossReward(int biome, int worldTier, int rebirths, BalanceSettings s) =>
            s.BossRewardH * (worldTier + 1) * Grind(biome, worldTier, s) * IncomeMult(rebirths, s);

        public static double LordReward(int biome, int worldTier, int rebirths, BalanceSettings s) =>
            s.LordRewardH * (worldTier + 1) * Grind(biome, worldTier, s) * IncomeMult(rebirths, s);

        private static double Grind(int biome, int worldTier, BalanceSettings s) =>
            s.BiomeTier.TryGetValue(biome, out var t) && worldTier - t > 1 ? s.AntiGrindFactor : 1d;

        public static double DiscoveryReward(int biome, int rebirths, BalanceSettings s)
        {
            if (!s.BiomeFactor.TryGetValue(biome, out var f)) return 0;       // unknown biome: no bounty, ever
            return s.BiomeDiscoveryReward * f * IncomeMult(rebirths, s);
        }

        /// <summary>
        /// With FlaskChargeH 1, FlaskGrowth 1.5 and 2 bought, a charge costs 2.25 hours.
        /// </summary>
        public static double FlaskChargeHours(int bought, BalanceSettings s) =>
            s.FlaskChargeH * Math.Pow(s.FlaskGrowth, bought);

        public static double FlaskPotencyHours(int steps, BalanceSettings s) =>
            s.FlaskPotencyH * Math.Pow(s.FlaskGrowth, steps);

        public static double UpgradeHours(int totalSteps, BalanceSettings s) =>
            s.UpgradeH * Math.Pow(s.UpgradeGrowth, totalSteps);

        public static double RebirthHours(int rebirths, BalanceSettings s) =>
            s.RebirthH * Math.Pow(s.RebirthGrowth, rebirths);

        /// <summary>
        /// Respec cost grows linearly, while the costs above grow by a power.
        /// </summary>
        public static double RespecHours(int respecs, BalanceSettings s) =>
            s.RespecH * (1 + s.RespecStep * respecs);
    }
}
