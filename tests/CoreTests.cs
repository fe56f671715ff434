// The pure rules the jobs rest on: prices and caps, the Echo Level, load, item value and catalogs.
using System.Collections.Generic;
using System.Linq;
using Rebirth.Core;
using Xunit;

namespace Rebirth.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Default settings shared by every test here; the cases that need bad settings build their
        /// own instances rather than change this one.
        /// </summary>
        private static readonly BalanceSettings S = new BalanceSettings();

        [Fact]
        public void CurveRunsFromZeroAtStartThroughItsBendsToOneAtMax()
        {
            // The curve is 0 at the starting attribute, passes through both configured bends and
            // is clamped to 1 past the maximum.
            Assert.Equal(0, Leveling.Curve(S.AttrStart, S));
            Assert.Equal(S.Curve1Value, Leveling.Curve(S.Curve1At, S), 6);
            Assert.Equal(S.Curve2Value, Leveling.Curve(S.Curve2At, S), 6);
            Assert.Equal(1, Leveling.Curve(S.AttrMax + 5, S));
            // The midpoint between the start and the first bend must give half of Curve1Value, as
            // a straight line from 0 would.
            Assert.Equal(S.Curve1Value / 2, Leveling.Curve((S.AttrStart + S.Curve1At) / 2, S), 6);
        }

        [Fact]
        public void LevelUpAndRedistributeRefuseWhatTheRulesForbid()
        {
            // Might is already 8, so staging 23 more would reach 31, past the cap of 30; staging a
            // single point fails only because the state holds no Echoes.
            var st = new RebirthState { Attrs = new[] { 8, 5, 5, 5, 5 } };
            Assert.Equal(BuyResult.AtCap, Leveling.TryLevelUp(st, new[] { 23, 0, 0, 0, 0 }, 0, S));
            Assert.Equal(BuyResult.NotEnoughEchoes, Leveling.TryLevelUp(st, new[] { 1, 0, 0, 0, 0 }, 0, S));
            Assert.Equal(BuyResult.NotEnoughEchoes, Leveling.TryRespecAttributes(st, 0, S));
            // A state with 1000 Echoes and no attributes raised has nothing to redistribute, so it
            // is refused as not eligible rather than for price.
            Assert.Equal(BuyResult.NotEligible, Leveling.TryRespecAttributes(new RebirthState { Echoes = 1000 }, 0, S));
            // The price of a redistribution rises with the number already bought.
            Assert.True(Leveling.AttrRespecCost(new RebirthState { AttrRespecs = 1 }, 0, S) > Leveling.AttrRespecCost(st, 0, S));
        }

        [Fact]
        public void SettingsCheckNamesTheValueThatFails()
        {
            Assert.True(Leveling.SettingsValid(S, out _));
            // Each invalid value must be reported by its field name in the problem text.
            Assert.False(Leveling.SettingsValid(new BalanceSettings { Curve1At = 40 }, out var problem));
            Assert.Contains("Curve1At", problem);
            Assert.False(Leveling.SettingsValid(new BalanceSettings { LoadGrowth = -1 }, out problem));
            Assert.Contains("LoadGrowth", problem);
            Assert.False(Leveling.SettingsValid(new BalanceSettings { LightBelow = 0.9 }, out _));
        }

        [Fact]
        public void ItemValueSumsIngredientsUpToItsQuality()
        {
            var recipes = new Dictionary<string, List<Ingredient>>
            {
                ["Sword"] = new List<Ingredient> { new Ingredient("Iron", 10, 1), new Ingredient("Iron", 5, 2) },
                ["Loop"] = new List<Ingredient> { new Ingredient("Loop", 1, 1) }
            };
            // The recipe lookup returns null for unknown prefabs, and the tier lookup knows only
            // Iron, at tier 2.
            var v = new ItemValuation(p => recipes.TryGetValue(p, out var r) ? r : null, p => p == "Iron" ? 2 : (int?)null, S);
            // One Iron is worth MaterialH hours of the income for tier 2.
            double iron = S.MaterialH * S.IncomePerHour[2];
            // At quality 1 only the first ingredient entry counts, 10 Iron; the second case
            // expects both entries, 10 + 5 = 15 Iron, times 2.
            Assert.Equal(iron * 10, v.Value("Sword", 1, 1), 6);
            Assert.Equal(iron * 15 * 2, v.Value("Sword", 2, 2), 6);
            // An unknown prefab and a recipe whose only ingredient is itself, with no tier, must
            // both value at 0 instead of failing.
            Assert.Equal(0, v.Value("Unknown", 1, 5));
            Assert.Equal(0, v.Value("Loop", 1, 1));
        }

        [Fact]
        public void CatalogParsersSkipBadEntriesAndTakeTheLaterOfKeysThatDifferInCase()
        {
            // Keys are compared without case and stored upper-cased, and the later of two clashing
            // entries wins: "wood: 1" replaces "Wood: 0".
            Assert.Equal(1, Catalog.ParseItemTiers("Wood: 0\nwood: 1\n", out _)["WOOD"]);
            // The unknown letter Q on Axes is a warning rather than an error, so parsing still
            // succeeds and "swords" with B replaces "Swords".
            var scaling = Catalog.ParseScaling("Families:\n  Swords: { Attribute: Might, Letter: A }\n  swords: { Attribute: Might, Letter: B }\n  Axes: { Attribute: Might, Letter: Q }\n", out var e2, out var warnings);
            Assert.Null(e2);
            Assert.Equal("B", scaling.Families["SWORDS"].Letter);
            Assert.Single(warnings);
            // The negative load for B is the one warning, and "a: 4" replaces "A: 3".
            var load = Catalog.ParseEquipLoad("A: 3\na: 4\nB: -1\n", out _, out var loadWarnings);
            Assert.Equal(4, load.Items["A"]);
            Assert.Single(loadWarnings);
        }
    }
}
