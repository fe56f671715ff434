/*
 * Holds the character's whole meta-progression as plain fields and persists it as a flat string
 * dictionary. Every key carries the "Rebirth." prefix and every number uses invariant culture.
 * AddEchoes is the single income path: it carries fractions and pays debt before the wallet grows.
 * FromDictionary rebuilds a state and clamps every field to the BalanceSettings limits, so a
 * hand-edited or stale save cannot exceed the caps. MaxCharges must be ready before FlaskLeft is
 * clamped. Excess attribute points are refunded into FreePoints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rebirth.Core
{
    /// <summary>
    /// The character's independent meta-progression: owned upgrades, attributes, echoes and
    /// persistent counters.
    /// </summary>
    public class RebirthState
    {
        /* ---------- Echo Wallet ---------- */

        public long Echoes;
        /// <summary>Fractional remainder below one full Echo. Kept in the save so rounding never eats income.</summary>
        public double EchoFrac;

        /* ---------- Echo Flask ---------- */

        public int FlaskLeft = 3;
        /// <summary>
        /// Each purchase raises MaxCharges by one; on load it is clamped to FlaskMaxCharges -
        /// FlaskBaseCharges, so MaxCharges never exceeds FlaskMaxCharges.
        /// </summary>
        public int ChargesBought;          // +1 charge each
        /// <summary>
        /// On load this is clamped to 0..MaxPotencySteps, and Potency also caps the result at
        /// PotencyMax.
        /// </summary>
        public int PotencySteps;

        /* ---------- Attributes (absolute AttrStart..AttrMax) ----------
         * Values above AttrMax found in a save are clamped and the excess is returned as FreePoints,
         * capped by the total number of points that can be spent. */

        public int[] Attrs = { 5, 5, 5, 5, 5 };
        /// <summary>
        /// On load this is the saved value plus any attribute excess, capped at the total spendable
        /// points.
        /// </summary>
        public int FreePoints;
        public int AttrRespecs;
        public bool Migrated;

        /* ---------- Legacy step counters (0..LegacyMaxSteps) ---------- */

        public int LegacyVigor;
        public int LegacyEndurance;
        public int LegacyMight;
        public int LegacyInsight;
        /// <summary>
        /// Upper bound applied to the four legacy counters on load.
        /// </summary>
        public const int LegacyMaxSteps = 20;

        /* ---------- Persistent counters ---------- */

        public int Rebirths;
        public int Respecs;
        /// <summary>Cumulative XP lost across all deaths.</summary>
        public long LostXp;
        /// <summary>True while the lost XP can be bought back.</summary>
        public bool LostXpBuyable;

        /// <summary>Biome bits already paid for as discovery.</summary>
        public int DiscoveredBiomes;

        /// <summary>
        /// Saved and restored verbatim; a missing key loads as an empty string.
        /// </summary>
        public string MarkId = "";
        public long MarkEchoes;
        public long MarkXp;

        /* ---------- Tomb debt ---------- */

        /// <summary>Outstanding Echo debt. Income pays it off before anything reaches the wallet.</summary>
        public long Debt;

        /* ---------- Shrine of Sacrifice ---------- */

        public long LastSacrificeUnix;     // unix seconds of the last sacrifice
        /// <summary>Id of the newest known tomb. Empty = none known.</summary>
        public string NewestTomb = "";

        /// <summary>
        /// With FlaskBaseCharges 3 and two charges bought this gives 5.
        /// </summary>
        public int MaxCharges(BalanceSettings s) => s.FlaskBaseCharges + ChargesBought;
        /// <summary>
        /// Linear in steps, capped: with base 0.3, step 0.05 and 2 steps this gives 0.4, unless
        /// PotencyMax is lower.
        /// </summary>
        public double Potency(BalanceSettings s) =>
            Math.Min(s.PotencyMax, s.PotencyBase + s.PotencyStep * PotencySteps);

        /* ---------- Mutators ---------- */

        /// <summary>
        /// Credit income. `amount` may be fractional; the fraction is carried and rolled in whole,
        /// and any outstanding debt is paid off first — only the remainder reaches the wallet.
        /// </summary>
        public void AddEchoes(double amount)
        {
            // NaN or infinity would poison EchoFrac permanently, and a negative amount would let
            // income drain the carry, so all of these are ignored.
            if (amount <= 0 || double.IsNaN(amount) || double.IsInfinity(amount)) return;
            EchoFrac += amount;
            // The epsilon stops float drift from losing a whole Echo: ten credits of 0.1 sum to
            // 0.9999999999, which floors to 1 only because of it.
            long whole = (long)Math.Floor(EchoFrac + 1e-9);
            // The epsilon can leave a tiny negative remainder, which is clamped to zero so the
            // carry stays in [0,1).
            EchoFrac = Math.Max(0.0, EchoFrac - whole);
            // Example: carry 0.6 plus 2.5 is 3.1, so whole is 3 and the carry 0.1; with Debt 2,
            // debt drops to 0 and only 1 Echo reaches the wallet.
            long toDebt = Math.Min(whole, Debt);
            Debt -= toDebt;
            Echoes += whole - toDebt;
        }

        /* ---------- Persistence ---------- */

        public Dictionary<string, string> ToDictionary()
        {
            // EchoFrac uses the "R" round-trip format so the fraction survives a save and reload
            // exactly.
            var d = new Dictionary<string, string>
            {
                [P + "Echoes"] = Echoes.ToString(C),
                [P + "EchoFrac"] = EchoFrac.ToString("R", C),
                [P + "ChargesBought"] = ChargesBought.ToString(C),
                [P + "PotencySteps"] = PotencySteps.ToString(C),
                [P + "FlaskLeft"] = FlaskLeft.ToString(C),
                [P + "Vigor"] = LegacyVigor.ToString(C),
                [P + "Endurance"] = LegacyEndurance.ToString(C),
                [P + "Might"] = LegacyMight.ToString(C),
                [P + "Insight"] = LegacyInsight.ToString(C),
                [P + "Rebirths"] = Rebirths.ToString(C),
                [P + "Respecs"] = Respecs.ToString(C),
                [P + "LostXp"] = LostXp.ToString(C),
                [P + "LostXpBuyable"] = LostXpBuyable ? "1" : "0",
                [P + "DiscoveredBiomes"] = DiscoveredBiomes.ToString(C),
                [P + "MarkId"] = MarkId ?? "",
                [P + "MarkEchoes"] = MarkEchoes.ToString(C),
                [P + "MarkXp"] = MarkXp.ToString(C),
                [P + "Debt"] = Debt.ToString(C),
                [P + "LastSacrificeUnix"] = LastSacrificeUnix.ToString(C),
                [P + "NewestTomb"] = NewestTomb ?? "",
                [P + "Migrated"] = Migrated ? "1" : "0",
                [P + "AttrRespecs"] = AttrRespecs.ToString(C),
                [P + "FreePoints"] = FreePoints.ToString(C)
            };
            // Attribute keys use the Attr enum member names, such as "Rebirth.Attr.Might", so
            // renaming a member orphans saved values.
            for (int i = 0; i < Attrs.Length; i++) d[P + "Attr." + ((Attr)i)] = Attrs[i].ToString(C);
            return d;
        }

        /// <summary>
        /// A missing or unparsable key falls back to its default, and every value is clamped; a
        /// null dictionary gives a fresh state with a full base flask.
        /// </summary>
        public static RebirthState FromDictionary(IDictionary<string, string> d, BalanceSettings s)
        {
            long L(string k, long def) => d.TryGetValue(P + k, out var v) && long.TryParse(v, NumberStyles.Integer, C, out var r) ? r : def;
            int I(string k, int def, int min, int max) => (int)Math.Max(min, Math.Min(max, L(k, def)));
            string S(string k) => d.TryGetValue(P + k, out var v) ? v ?? "" : "";

            // FlaskLeft starts at the configured base rather than the field's literal 3.
            var st = new RebirthState { FlaskLeft = s.FlaskBaseCharges };
            if (d == null) return st;

            st.Echoes = Math.Max(0, L("Echoes", 0));
            // A fraction is accepted only in [0,1); anything else resets the carry to 0 rather
            // than inventing or losing whole Echoes.
            st.EchoFrac = d.TryGetValue(P + "EchoFrac", out var ef) &&
                          double.TryParse(ef, NumberStyles.Float, C, out var efv) && efv >= 0 && efv < 1 ? efv : 0.0;
            st.ChargesBought = I("ChargesBought", 0, 0, s.FlaskMaxCharges - s.FlaskBaseCharges);
            st.PotencySteps = I("PotencySteps", 0, 0, s.MaxPotencySteps);
            // This must come after ChargesBought, because MaxCharges reads it to bound the charges
            // left.
            st.FlaskLeft = I("FlaskLeft", s.FlaskBaseCharges, 0, st.MaxCharges(s));
            st.LegacyVigor = I("Vigor", 0, 0, LegacyMaxSteps);
            st.LegacyEndurance = I("Endurance", 0, 0, LegacyMaxSteps);
            st.LegacyMight = I("Might", 0, 0, LegacyMaxSteps);
            st.LegacyInsight = I("Insight", 0, 0, LegacyMaxSteps);
            st.Rebirths = I("Rebirths", 0, 0, s.RebirthMaxStacks);
            st.Respecs = I("Respecs", 0, 0, int.MaxValue);
            st.LostXp = Math.Max(0, L("LostXp", 0));
            st.LostXpBuyable = L("LostXpBuyable", 0) == 1;
            st.DiscoveredBiomes = (int)L("DiscoveredBiomes", 0);
            st.MarkId = S("MarkId");
            st.MarkEchoes = Math.Max(0, L("MarkEchoes", 0));
            st.MarkXp = Math.Max(0, L("MarkXp", 0));
            st.Debt = Math.Max(0, L("Debt", 0));
            st.LastSacrificeUnix = Math.Max(0, L("LastSacrificeUnix", 0));
            st.NewestTomb = S("NewestTomb");

            // Attribute state: out-of-range values are clamped, the excess above the cap is refunded.
            st.Migrated = L("Migrated", 0) == 1;
            st.AttrRespecs = I("AttrRespecs", 0, 0, int.MaxValue);
            // Total points that can ever be spent across the five attributes; with AttrStart 5 and
            // AttrMax 30 this is 125.
            int cap = Math.Max(0, (s.AttrMax - s.AttrStart) * 5);
            st.Attrs = new int[5];
            long unallocated = 0;
            for (int i = 0; i < st.Attrs.Length; i++)
            {
                // The raw value is read unclamped to measure the excess; a saved 34 with AttrMax
                // 30 adds 4 to unallocated, and the attribute itself then clamps to 30.
                long v = L("Attr." + (Attr)i, s.AttrStart);
                if (v > s.AttrMax) unallocated += v - s.AttrMax;
                st.Attrs[i] = I("Attr." + (Attr)i, s.AttrStart, s.AttrStart, s.AttrMax);
            }
            // Example: saved FreePoints 10 plus 4 excess gives 14, unless that exceeds cap.
            st.FreePoints = (int)Math.Min(cap, Math.Max(0, L("FreePoints", 0)) + unallocated);
            return st;
        }

        /// <summary>
        /// Shared key prefix; changing it makes every existing save load as defaults.
        /// </summary>
        private const string P = "Rebirth.";
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    }
}
