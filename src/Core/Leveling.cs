/*
 * The Echo Level rules: the curve that turns an attribute value into a share of its full effect,
 * the level and bonuses a state gives, the price of staged levels, level-up and redistribution,
 * the settings check and the one-time refund of the old upgrade counters.
 */
using System;
using System.Linq;

namespace Rebirth.Core
{
    public static class Leveling
    {
        /// <summary>Checks the Echo Level group; problem names the first value that fails.</summary>
        public static bool SettingsValid(BalanceSettings s, out string problem)
        {
            problem = s.AttrStart < 0 || s.AttrMax <= s.AttrStart ? "AttrStart must be below AttrMax"
                : !(s.AttrStart < s.Curve1At && s.Curve1At < s.Curve2At && s.Curve2At < s.AttrMax) ? "Curve1At and Curve2At must lie between AttrStart and AttrMax in order"
                : !(0 <= s.Curve1Value && s.Curve1Value <= s.Curve2Value && s.Curve2Value <= 1) ? "Curve1Value and Curve2Value must rise within 0..1"
                : s.LevelH <= 0 || s.LevelGrowth < 1 ? "LevelH must be positive and LevelGrowth at least 1"
                : s.ReqBase < 0 || s.ReqPerTier < 0 || s.TwoHandFactor <= 0 || s.ScaleMax < 0 ? "ReqBase, ReqPerTier, TwoHandFactor and ScaleMax must not be negative"
                : s.UnderReqDamage <= 0 || s.UnderReqStamina <= 0 || s.UnderReqBlock <= 0 ? "the UnderReq factors must be positive"
                : s.LoadBase <= 0 || s.LoadGrowth < 0 ? "LoadBase must be positive and LoadGrowth not negative"
                : !(0 < s.LightBelow && s.LightBelow < s.HeavyFrom) ? "LightBelow must be positive and below HeavyFrom"
                : null;
            return problem == null;
        }

        /// <summary>
        /// Share 0..1 of an attribute's full effect: 0 at AttrStart, Curve1Value at Curve1At,
        /// Curve2Value at Curve2At and 1 at AttrMax, straight between those points.
        /// </summary>
        public static double Curve(double value, BalanceSettings s)
        {
            double[] x = { s.AttrStart, s.Curve1At, s.Curve2At, s.AttrMax };
            double[] y = { 0, s.Curve1Value, s.Curve2Value, 1 };
            if (value <= x[0]) return 0;
            for (int i = 1; i < x.Length; i++)
                if (value <= x[i]) return y[i - 1] + (y[i] - y[i - 1]) * (value - x[i - 1]) / (x[i] - x[i - 1]);
            return 1;
        }

        /// <summary>Points placed into attributes above AttrStart.</summary>
        public static int Placed(RebirthState st, BalanceSettings s) => st.Attrs.Sum(a => Math.Max(0, a - s.AttrStart));

        /// <summary>Placed and free points together: placing a free point leaves the level as it is.</summary>
        public static int EchoLevel(RebirthState st, BalanceSettings s) => Placed(st, s) + st.FreePoints;

        public static double BonusHp(RebirthState st, BalanceSettings s) => s.VitalityHp * Curve(st.Attrs[(int)Attr.Vitality], s);

        public static double BonusStamina(RebirthState st, BalanceSettings s) => s.FortitudeStamina * Curve(st.Attrs[(int)Attr.Fortitude], s);

        public static double BonusCarry(RebirthState st, BalanceSettings s) => s.FortitudeCarry * Curve(st.Attrs[(int)Attr.Fortitude], s);

        /// <summary>
        /// Echoes for `staged` points: free points cost nothing, then each paid level is priced on
        /// its own at LevelH x LevelGrowth^level hours.
        /// </summary>
        public static long StagedPrice(RebirthState st, int staged, int tier, BalanceSettings s)
        {
            int level = EchoLevel(st, s);
            long total = 0;
            for (int k = 0; k < staged - st.FreePoints; k++)
                total += Balance.Price(s.LevelH * Math.Pow(s.LevelGrowth, level + k), tier, s);
            return total;
        }

        /// <summary>Places the staged points, spending free points first and Echoes for the rest.</summary>
        public static BuyResult TryLevelUp(RebirthState st, int[] staged, int tier, BalanceSettings s)
        {
            int total = staged.Sum();
            if (total <= 0 || staged.Any(v => v < 0)) return BuyResult.NotEligible;
            for (int i = 0; i < st.Attrs.Length; i++)
                if (st.Attrs[i] + staged[i] > s.AttrMax) return BuyResult.AtCap;
            if (!Shop.Charge(st, StagedPrice(st, total, tier, s))) return BuyResult.NotEnoughEchoes;
            st.FreePoints -= Math.Min(st.FreePoints, total);
            for (int i = 0; i < st.Attrs.Length; i++) st.Attrs[i] += staged[i];
            return BuyResult.Ok;
        }

        /// <summary>Price of turning every placed point back into a free one; grows with each use.</summary>
        public static long AttrRespecCost(RebirthState st, int tier, BalanceSettings s) =>
            Balance.Price(s.AttrRespecH * (1 + s.RespecStep * st.AttrRespecs), tier, s);

        public static BuyResult TryRespecAttributes(RebirthState st, int tier, BalanceSettings s)
        {
            int placed = Placed(st, s);
            if (placed <= 0) return BuyResult.NotEligible;
            if (!Shop.Charge(st, AttrRespecCost(st, tier, s))) return BuyResult.NotEnoughEchoes;
            st.FreePoints += placed;
            for (int i = 0; i < st.Attrs.Length; i++) st.Attrs[i] = s.AttrStart;
            st.AttrRespecs++;
            return BuyResult.Ok;
        }

        /// <summary>
        /// Refunds the four legacy upgrade counters once, each step at the price UpgradeHours
        /// gives its place in the sequence, and marks the state migrated. Returns the refund.
        /// </summary>
        public static long Migrate(RebirthState st, int tier, BalanceSettings s)
        {
            if (st.Migrated) return 0;
            int steps = st.LegacyVigor + st.LegacyEndurance + st.LegacyMight + st.LegacyInsight;
            long refund = 0;
            for (int k = 0; k < steps; k++) refund += Balance.Price(Balance.UpgradeHours(k, s), tier, s);
            st.LegacyVigor = st.LegacyEndurance = st.LegacyMight = st.LegacyInsight = 0;
            st.Migrated = true;
            st.AddEchoes(refund);
            return refund;
        }
    }
}
