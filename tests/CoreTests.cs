// The pure rules the jobs rest on: prices and caps, the Echo Level, load, item value and catalogs.
using System.Collections.Generic;
using System.Linq;
using Rebirth.Core;
using Xunit;

namespace Rebirth.Tests
{
    public class CoreTests
    {
        private static readonly BalanceSettings S = new BalanceSettings();

        [Fact]
        public void FlaskChargesClimbInPriceAndStopAtTheCap()
        {
            var st = new RebirthState { Echoes = 10_000 };
            var costs = new List<long>();
            while (Shop.Can(Purchase.FlaskCharge, st, 0, S) == BuyResult.Ok)
            {
                costs.Add(Shop.Cost(Purchase.FlaskCharge, st, 0, S));
                Assert.Equal(BuyResult.Ok, Shop.TryBuy(Purchase.FlaskCharge, st, 0, S));
            }
            Assert.Equal(new long[] { 100, 150, 225 }, costs);
            Assert.Equal(S.FlaskMaxCharges, st.MaxCharges(S));
            Assert.Equal(BuyResult.AtCap, Shop.TryBuy(Purchase.FlaskCharge, st, 0, S));
            Assert.Equal(BuyResult.NotEnoughEchoes, Shop.TryBuy(Purchase.Respec, new RebirthState(), 0, S));
            Assert.Equal(BuyResult.NotEligible, Shop.Can(Purchase.Rebirth, new RebirthState { Echoes = 1_000_000 }, 0, S, S.RebirthMinLevel - 1));
        }

        [Fact]
        public void CurveRunsFromZeroAtStartThroughItsBendsToOneAtMax()
        {
            Assert.Equal(0, Leveling.Curve(S.AttrStart, S));
            Assert.Equal(S.Curve1Value, Leveling.Curve(S.Curve1At, S), 6);
            Assert.Equal(S.Curve2Value, Leveling.Curve(S.Curve2At, S), 6);
            Assert.Equal(1, Leveling.Curve(S.AttrMax + 5, S));
            Assert.Equal(S.Curve1Value / 2, Leveling.Curve((S.AttrStart + S.Curve1At) / 2, S), 6);
        }

        [Fact]
        public void LevelUpSpendsFreePointsFirstThenEchoesPricedPerLevel()
        {
            var st = new RebirthState { FreePoints = 1, Echoes = 1000 };
            Assert.Equal(0, Leveling.StagedPrice(st, 1, 0, S));
            long two = Leveling.StagedPrice(st, 3, 0, S);
            Assert.Equal(Balance.Price(S.LevelH * System.Math.Pow(S.LevelGrowth, 1), 0, S) + Balance.Price(S.LevelH * System.Math.Pow(S.LevelGrowth, 2), 0, S), two);
            Assert.Equal(BuyResult.Ok, Leveling.TryLevelUp(st, new[] { 2, 1, 0, 0, 0 }, 0, S));
            Assert.Equal(new[] { 7, 6, 5, 5, 5 }, st.Attrs);
            Assert.Equal(0, st.FreePoints);
            Assert.Equal(1000 - two, st.Echoes);
            Assert.Equal(3, Leveling.EchoLevel(st, S));
            Assert.Equal(BuyResult.AtCap, Leveling.TryLevelUp(st, new[] { 30, 0, 0, 0, 0 }, 0, S));
            Assert.Equal(BuyResult.NotEnoughEchoes, Leveling.TryLevelUp(new RebirthState(), new[] { 1, 0, 0, 0, 0 }, 0, S));
        }

        [Fact]
        public void RedistributeTurnsPlacedPointsIntoFreeOnesForItsPrice()
        {
            var st = new RebirthState { Attrs = new[] { 8, 5, 6, 5, 5 }, Echoes = 1000 };
            long cost = Leveling.AttrRespecCost(st, 0, S);
            Assert.Equal(BuyResult.Ok, Leveling.TryRespecAttributes(st, 0, S));
            Assert.Equal(4, st.FreePoints);
            Assert.All(st.Attrs, a => Assert.Equal(S.AttrStart, a));
            Assert.Equal(1000 - cost, st.Echoes);
            Assert.True(Leveling.AttrRespecCost(st, 0, S) > cost);
            Assert.Equal(BuyResult.NotEligible, Leveling.TryRespecAttributes(st, 0, S));
        }

        [Fact]
        public void MigrationRefundsLegacyStepsOnceAndPaysDebtFirst()
        {
            var st = new RebirthState { LegacyVigor = 2, LegacyMight = 1, Debt = 10 };
            long expected = Enumerable.Range(0, 3).Sum(k => Balance.Price(Balance.UpgradeHours(k, S), 0, S));
            Assert.Equal(expected, Leveling.Migrate(st, 0, S));
            Assert.Equal(expected - 10, st.Echoes);
            Assert.True(st.Migrated);
            Assert.Equal(0, st.LegacyVigor + st.LegacyMight);
            Assert.Equal(0, Leveling.Migrate(st, 0, S));
        }

        [Fact]
        public void SettingsCheckRejectsCurveOutsideTheAttributeRange()
        {
            Assert.True(Leveling.SettingsValid(S, out _));
            Assert.False(Leveling.SettingsValid(new BalanceSettings { Curve1At = 40 }, out var problem));
            Assert.Contains("Curve1At", problem);
            Assert.False(Leveling.SettingsValid(new BalanceSettings { LightBelow = 0.9 }, out _));
        }

        [Fact]
        public void LoadClassesShapeTheRollAndOverloadForbidsIt()
        {
            Assert.Equal(LoadClass.Light, EquipLoad.Classify(10, 30, S));
            Assert.Equal(LoadClass.Medium, EquipLoad.Classify(15, 30, S));
            Assert.Equal(LoadClass.Heavy, EquipLoad.Classify(24, 30, S));
            Assert.Equal(LoadClass.Overloaded, EquipLoad.Classify(31, 30, S));
            Assert.Equal(S.HeavyRollSpeed, EquipLoad.Roll(LoadClass.Heavy, S).Speed);
            Assert.Equal(S.LightRollStamina, EquipLoad.Roll(LoadClass.Light, S).Stamina);
            Assert.False(EquipLoad.Roll(LoadClass.Overloaded, S).CanRoll);
        }

        [Fact]
        public void ItemValueSumsIngredientsUpToItsQuality()
        {
            var recipes = new Dictionary<string, List<Ingredient>>
            {
                ["Sword"] = new List<Ingredient> { new Ingredient("Iron", 10, 1), new Ingredient("Iron", 5, 2) },
                ["Loop"] = new List<Ingredient> { new Ingredient("Loop", 1, 1) }
            };
            var v = new ItemValuation(p => recipes.TryGetValue(p, out var r) ? r : null, p => p == "Iron" ? 2 : (int?)null, S);
            double iron = S.MaterialH * S.IncomePerHour[2];
            Assert.Equal(iron * 10, v.Value("Sword", 1, 1), 6);
            Assert.Equal(iron * 15 * 2, v.Value("Sword", 2, 2), 6);
            Assert.Equal(0, v.Value("Unknown", 1, 5));
            Assert.Equal(0, v.Value("Loop", 1, 1));
        }

        [Fact]
        public void CatalogParsersReportBadFilesAndSkipBadEntries()
        {
            Assert.Equal(5, Catalog.ParseMerchant(Catalog.DefaultText(Catalog.FileMerchant), out var e1).Count);
            Assert.Null(e1);
            Assert.True(Catalog.ParseBosses(Catalog.DefaultText(Catalog.FileBosses), out _).IsBoss("eikthyr"));
            Assert.Empty(Catalog.ParseMerchant("Prefab: [broken", out var bad));
            Assert.NotNull(bad);
            var scaling = Catalog.ParseScaling("Families:\n  Swords: { Attribute: Might, Letter: A }\n  Axes: { Attribute: Might, Letter: Q }\n", out var e2, out var warnings);
            Assert.Null(e2);
            Assert.Equal(new[] { "Swords" }, scaling.Families.Keys);
            Assert.Single(warnings);
            var load = Catalog.ParseEquipLoad("A: 4\nB: -1\n", out _, out var loadWarnings);
            Assert.Equal(4, load.Items["a"]);
            Assert.Single(loadWarnings);
            var items = new List<MerchantItem> { new MerchantItem { Prefab = "X", Key = "k" }, new MerchantItem { Prefab = "Y", Key = "j" } };
            Assert.Equal(new[] { "X" }, Catalog.Available(items, k => k == "k").Select(m => m.Prefab));
        }
    }
}
