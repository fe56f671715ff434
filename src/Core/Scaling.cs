/*
 * Computes weapon multipliers from a specialisation attribute, a letter grade and the requirement
 * implied by the item tier. Effective scales the attribute, Requirement gives the threshold, and
 * the three multiplier methods compare the two. Only damage gains above the requirement, through
 * Leveling.Curve and LetterCoef. GuessTier and Median supply a tier for items without one, from
 * per-tier damage medians. DefaultFamilies builds a new case-insensitive dictionary on every
 * access, so callers may change it freely.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rebirth.Core
{
    /// <summary>
    /// Weapon scaling: every weapon is judged against the character's effective attribute level
    /// relative to the requirement its item tier assumes. Below the requirement fixed penalty
    /// multipliers apply to damage, stamina and blocking; at or above it damage gains a bonus
    /// scaled by the family's letter coefficient. Two-handed gripping multiplies the effective
    /// level of a Might specialisation by TwoHandFactor.
    /// </summary>
    public static class WeaponScaling
    {
        /// <summary>Highest item tier.</summary>
        public const int MaxTier = 7;

        /// <summary>Specialisation attribute and letter per damage family.</summary>
        public static Dictionary<string, ScalingRule> DefaultFamilies => new Dictionary<string, ScalingRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["Clubs"] = R(Attr.Might, "B"), ["Axes"] = R(Attr.Might, "C"), ["Polearms"] = R(Attr.Might, "C"), ["Shield"] = R(Attr.Might, "-"),
            ["Swords"] = R(Attr.Finesse, "C"), ["Knives"] = R(Attr.Finesse, "B"), ["Spears"] = R(Attr.Finesse, "C"),
            ["Bows"] = R(Attr.Finesse, "B"), ["Crossbows"] = R(Attr.Finesse, "D"), ["Unarmed"] = R(Attr.Finesse, "C"),
            ["Magic"] = R(Attr.Arcana, "B")
        };

        /// <summary>True for a single letter out of SABCDE-.</summary>
        public static bool IsLetter(string letter) => letter != null && "SABCDE-".Contains(letter.Trim().ToUpperInvariant()) && letter.Trim().Length == 1;
        /// <summary>
        /// Unknown letters and "-" give 0, so a family such as Shield gets no damage bonus, though
        /// it still takes the under-requirement penalties.
        /// </summary>
        public static double LetterCoef(string letter)
        {
            // Input is trimmed and upper-cased, so " b" reads as B, 0.70.
            switch ((letter ?? "").Trim().ToUpperInvariant()) { case "S": return 1.0; case "A": return .85; case "B": return .70; case "C": return .50; case "D": return .30; case "E": return .15; default: return 0.0; }
        }

        /// <summary>Requirement an item of a tier assumes.</summary>
        public static int Requirement(int tier, BalanceSettings s) => s.ReqBase + s.ReqPerTier * Math.Max(0, tier);

        /// <summary>Effective level: a gripped Might specialisation is multiplied by TwoHandFactor.</summary>
        public static double Effective(Attr a, int value, bool gripped, BalanceSettings s)
            => a == Attr.Might && gripped ? value * s.TwoHandFactor : value;

        /// <summary>Damage multiplier: UnderReqDamage below the requirement; above it a bonus of
        /// ScaleMax × letter coefficient × the curve gain over the requirement.</summary>
        public static double DamageMultiplier(double effective, int requirement, double letterCoef, BalanceSettings s)
        {
            // The penalty is flat and does not depend on the letter or on how far below the
            // requirement the value is.
            if (effective < requirement) return s.UnderReqDamage;
            // At exactly the requirement the result is 1.0; with ScaleMax 1, letter C (0.5) and a
            // curve gap of 0.2 it is 1.1; Max guards against a curve that is not monotonic.
            return 1.0 + s.ScaleMax * letterCoef * Math.Max(0.0, Leveling.Curve(effective, s) - Leveling.Curve(requirement, s));
        }

        /// <summary>Stamina multiplier: UnderReqStamina below the requirement, 1 otherwise.</summary>
        public static double StaminaMultiplier(double effective, int requirement, BalanceSettings s)
            => effective >= requirement ? 1.0 : s.UnderReqStamina;

        /// <summary>Block multiplier: UnderReqBlock below the requirement, 1 otherwise.</summary>
        public static double BlockMultiplier(double effective, int requirement, BalanceSettings s)
            => effective >= requirement ? 1.0 : s.UnderReqBlock;

        /// <summary>
        /// Guessed tier: the highest tier whose damage median is reached within the tolerance —
        /// damage >= median * (1 - TierGuessTolerance).
        /// </summary>
        public static int GuessTier(double damage, IDictionary<int, double> medianByTier, BalanceSettings s)
        {
            // Tier 0 is returned when no median qualifies.
            int tier = 0;
            // Dictionary order does not matter, because the highest qualifying key wins.
            if (medianByTier == null) return tier;
            foreach (var kv in medianByTier)
                if (kv.Value > 0 && damage >= kv.Value * (1.0 - s.TierGuessTolerance) && kv.Key > tier) tier = kv.Key;
            // Example: damage 45, tolerance 0.1, medians {1:30, 2:50, 3:80}: tier 2 qualifies
            // because 45 ≥ 45, tier 3 does not, so the result is 2.
            return tier;
        }

        /// <summary>Even count = mean of the two middle values; odd = the middle value; none = 0.</summary>
        public static double Median(IEnumerable<double> values)
        {
            // Null counts as empty, and the input is copied sorted, not changed.
            var a = (values ?? Enumerable.Empty<double>()).OrderBy(x => x).ToArray();
            if (a.Length == 0) return 0.0;
            // {1,3,5,7} gives 4; {1,3,5} gives 3.
            return a.Length % 2 == 0 ? (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2.0 : a[a.Length / 2];
        }

        /// <summary>
        /// Builds a rule with only the attribute and the letter set; Exempt stays false and Tier
        /// stays null.
        /// </summary>
        private static ScalingRule R(Attr a, string letter) => new ScalingRule { Attribute = a, Letter = letter };
    }

    /// <summary>One family rule: the specialisation attribute and the letter.</summary>
    public class ScalingRule
    {
        public Attr? Attribute { get; set; }
        /// <summary>Letter out of SABCDE-.</summary>
        public string Letter { get; set; }
        public bool Exempt { get; set; }
        public int? Tier { get; set; }
    }

    /// <summary>On-disk shape of the weapon scaling file: a family rule table plus item-name overrides.</summary>
    public class ScalingFile
    {
        public Dictionary<string, ScalingRule> Families { get; set; }
        public Dictionary<string, ScalingRule> Overrides { get; set; }
    }
}
