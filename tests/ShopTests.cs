// Jobs 8 to 16: the Echo Shop window, its seven tabs and the HUD.
using System.Linq;
using Example;
using Rebirth.Core;
using Rebirth.Reforging;
using Rebirth.UI;
using Xunit;

namespace Rebirth.Tests
{
    public class ShopTests
    {
        private static BalanceSettings S => RebirthConfig.Settings;
        /// <summary>
        /// The XP mod's single instance, shared by every test in this class.
        /// </summary>
        private static EpicMMOSystem.LevelSystem Mmo => EpicMMOSystem.LevelSystem.Instance;

        /// <summary>The XP mod's points, which only its own window reads and spends.</summary>
        private static int Points(string field, int? set = null)
        {
            // The field is private to the mod, so it is reached by reflection; a value passed in
            // is written first and then read back.
            var f = typeof(EpicMMOSystem.LevelSystem).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (set != null) f.SetValue(Mmo, set.Value);
            return (int)f.GetValue(Mmo);
        }

        [Fact]
        public void TheShopOpensFromTheInventoryWithItsTabsAndClosingClearsStaging()
        {
            W.Fresh(1000);
            // The shop is not shown before the inventory is opened.
            Assert.DoesNotContain("[Echo Shop]", Host.Screen());
            var screen = W.Tab("Level Up");
            // All seven tabs are listed, in this order.
            Assert.Contains("[Stats]\n[Level Up]\n[Flask]\n[Rebirth]\n[Reforge]\n[Merchant]\n[Grave]", screen);
            var window = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.RectTransform>().First(r => r.gameObject.name == "EchoShop");
            // The window's width is 760 scaled by the ShopScale setting.
            Assert.Equal(760f * RebirthConfig.ShopScale.Value, window.sizeDelta.x, 3);
            Assert.True(Host.Click("+"));
            // Pressing a plus only stages the raise, shown as 5 → 6.
            Assert.Contains("5 → 6", Host.Screen());
            W.Run("press Escape");
            Assert.False(EchoShop.IsOpen);
            // Closing with Escape drops the staging, so the reopened tab no longer shows 5 → 6.
            Assert.DoesNotContain("5 → 6", W.Tab("Level Up"));
        }

        [Fact]
        public void StatsShowsLevelBonusesLoadRollAndEachHandsRequirement()
        {
            W.Fresh();
            W.Run("setattr Vitality 15");
            var screen = W.Tab("Stats");
            Assert.Contains("Echo Level 10", screen);
            // The expected health assumes the curve at 15 gives Curve1Value, added to a base of
            // 25.
            Assert.Contains($"Health {25 + S.VitalityHp * S.Curve1Value:0} (+{S.VitalityHp * S.Curve1Value:0})", screen);
            Assert.Contains("Load  10.5 / 30  (Light)", screen);
            Assert.Contains("Roll  faster, longer", screen);
            // Each hand shows its scaling letter, its requirement and the multipliers that apply
            // while that requirement is unmet or met.
            Assert.Contains("Right hand  Iron sword  Finesse C  needs 11  Damage x0.70  Stamina x1.30", screen);
            Assert.Contains("Left hand  Wood shield  Might  needs 5  Block x1.00", screen);
        }

        [Fact]
        public void LevelUpStagesConfirmsFreePointsFirstCancelsAndRedistributes()
        {
            W.Fresh(1000);
            // One free point is given so that it can be seen to be spent before any Echoes.
            Wallet.State.FreePoints = 1;
            W.Tab("Level Up");
            // Two pluses on one row and a plus then a minus on another leave two points staged,
            // one of them covered by the free point, so only one level is priced.
            Host.Click("+", 1);
            Host.Click("+", 1);
            Host.Click("+", 2);
            Host.Click("-", 2);
            Assert.Contains("1 level for", Host.Screen());
            // The price is taken before confirming, since confirming changes the state it is
            // worked out from.
            long price = Leveling.StagedPrice(Wallet.State, 2, 0, S);
            Assert.True(Host.Click("Confirm"));
            // The first attribute is raised from 5 to 7 and the price is charged.
            Assert.Equal(new[] { 7, 5, 5, 5, 5 }, Wallet.State.Attrs);
            Assert.Equal(1000 - price, Wallet.State.Echoes);
            // A point staged and then cancelled leaves the attribute at 5.
            Host.Click("+", 3);
            Host.Click("Cancel");
            Assert.Equal(5, Wallet.State.Attrs[2]);
            // The redistribution returns the two points raised above as free points, at the price
            // shown before the purchase.
            long respec = Leveling.AttrRespecCost(Wallet.State, 0, S);
            Assert.True(Host.Click("Buy"));
            Assert.Equal(2, Wallet.State.FreePoints);
            Assert.Equal(1000 - price - respec, Wallet.State.Echoes);
            Assert.Equal("Points returned", W.Last(W.Messages));
        }

        [Fact]
        public void FlaskTabFollowsTheWalletAndBuysChargesAndPotencyUpToTheirCaps()
        {
            W.Fresh();
            // With an empty wallet the Buy button is shown disabled.
            Assert.Contains("[Buy] (disabled)", W.Tab("Flask"));
            W.Run("give 100000");
            Assert.Contains("Echo Shop   100,000 Echoes", Host.Screen());
            var spent = new System.Collections.Generic.List<long>();
            // Buy is pressed for as long as the click succeeds, and the amount each press takes is
            // recorded.
            for (long before = Wallet.State.Echoes; Host.Click("Buy", 1); before = Wallet.State.Echoes) spent.Add(before - Wallet.State.Echoes);
            // Each price is 1.5 times the one before: 100, 150, 225.
            Assert.Equal(new long[] { 100, 150, 225 }, spent.Take(3));
            Assert.Equal(S.FlaskMaxCharges, Wallet.State.MaxCharges(S));
            Assert.Equal(S.MaxPotencySteps, Wallet.State.PotencySteps);
            // Once the charges and the potency are both at their caps, both rows show a disabled
            // Max.
            Assert.Equal(2, Host.Screen().Split('\n').Count(l => l == "[Max] (disabled)"));
        }

        [Fact]
        public void RebirthRespecAndBuyBackDoTheirJobsAndAFailedEffectRefunds()
        {
            W.Fresh(100_000);
            // Rebirth stays disabled, showing the minimum level, until the XP system reaches that
            // level.
            Assert.Contains($"[Lv {S.RebirthMinLevel}] (disabled)", W.Tab("Rebirth"));
            // The large grant of XP lifts the level past the minimum so that a rebirth can be
            // bought, which sets the level back to 1.
            Mmo.AddExp(10_000_000);
            Host.Click("Rebirth");
            Assert.True(Host.Click("Buy", 1));
            Assert.Equal(1, Mmo.getLevel());
            Assert.Equal(1, Wallet.State.Rebirths);
            Assert.Contains("Rebirth  1/10", Host.Screen());
            Mmo.AddExp(5000);
            Points("_freePoints", 15);                  // 5 of the 20 points spent in the mod's window
            Points("_spentPoints", 5);
            // The respec returns all 20 points to the free pool, so the spent count drops to 0.
            Assert.True(Host.Click("Buy", 1));
            Assert.Equal(0, Points("_spentPoints"));
            Assert.Equal(20, Points("_freePoints"));
            Wallet.State.LostXp = 50;
            Wallet.State.LostXpBuyable = true;
            Host.Click("Rebirth");
            // Buying back adds the 50 lost XP and charges the buy-back price.
            long echoes = Wallet.State.Echoes, exp = Mmo.getCurrentExp();
            Assert.True(Host.Click("Buy", 2));
            Assert.Equal(exp + 50, Mmo.getCurrentExp());
            Assert.Equal(echoes - Shop.Cost(Purchase.BuyBack, Wallet.State, 0, S), Wallet.State.Echoes);

            var xp = typeof(Plugin).GetProperty("Xp");
            var saved = Plugin.Xp;
            try
            {
                // Plugin.Xp is nulled through reflection so the tab behaves as if the XP system
                // were absent; the finally block puts it back for the other tests.
                xp.SetValue(null, null);
                Wallet.State.LostXpBuyable = true;
                var screen = W.Tab("Rebirth");
                Assert.Contains("Rebirth and respec need EpicMMO.", screen);
                Assert.DoesNotContain("Respec  refund", screen);
                echoes = Wallet.State.Echoes;
                // The purchase goes through the click but its effect fails, so the wallet is
                // unchanged and the lost XP stays buyable.
                Assert.True(Host.Click("Buy"));
                Assert.Equal(echoes, Wallet.State.Echoes);
                Assert.True(Wallet.State.LostXpBuyable);
                Assert.Equal("Unavailable right now", W.Last(W.Messages));
            }
            finally { xp.SetValue(null, saved); }
        }

        [Fact]
        public void ReforgeRaisesDamageAndDurabilityForEchoesUpToMax()
        {
            W.Fresh(100_000);
            var sword = W.Me.GetRightItem();
            float damage = sword.GetDamage().GetTotalDamage(), durability = sword.GetMaxDurability();
            // The price is read before reforging, since reforging raises it for the next level.
            long price = ReforgeItems.NextCost(sword);
            Assert.Contains($"+0 Iron sword  +0% → +5%\n{price:N0}\n[Reforge]", W.Tab("Reforge"));
            Assert.True(Host.Click("Reforge", 2));
            Assert.Equal(100_000 - price, Wallet.State.Echoes);
            // One reforge level adds 5% damage and 10% maximum durability, and refills the
            // durability to the new maximum.
            Assert.Equal(damage * 1.05f, sword.GetDamage().GetTotalDamage(), 3);
            Assert.Equal(durability * 1.1f, sword.GetMaxDurability(sword.m_quality), 3);
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            ReforgeItems.SetLevel(sword, S.ReforgeMaxLevel);
            W.Tab("Reforge");
            Assert.Contains("[Max] (disabled)", Host.Screen());
            var plainShield = ObjectDB.instance.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData;
            // The equipped shield's price is the plain prefab's price scaled by
            // ReforgeRarityFactor[2] and rounded.
            Assert.Equal((long)System.Math.Round(ReforgeItems.NextCost(plainShield) * S.ReforgeRarityFactor[2]), ReforgeItems.NextCost(W.Me.GetLeftItem()));
            // The synced config entry is set by section and key; listing ShieldWood hides it from
            // the tab, and it is cleared afterwards.
            var blocklist = Plugin.Instance.Config["2 - Balance (synced from server)", "ReforgeBlocklist"];
            blocklist.BoxedValue = "ShieldWood";
            Assert.DoesNotContain("+0 Wood shield", W.Tab("Reforge"));
            blocklist.BoxedValue = "";
        }
    

        [Fact]
        public void MerchantSellsWhatBossKillsUnlockAndAFullInventoryCostsNothing()
        {
            W.Fresh(1000);
            // Nothing is for sale until a boss kill unlocks it.
            Assert.Contains("Nothing for sale yet.", W.Tab("Merchant"));
            W.Run("kill Eikthyr");
            // The arrows' price comes from Balance.Price with the same arguments the merchant
            // uses.
            long price = Balance.Price(0.3, 1, S), echoes = Wallet.State.Echoes;
            Assert.Contains($"20x Flint arrow\n{price:N0}\n[Buy]", W.Tab("Merchant"));
            Assert.True(Host.Click("Buy"));
            Assert.Equal(echoes - price, Wallet.State.Echoes);
            // The purchase adds one stack of 20 flint arrows.
            Assert.Equal(20, W.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "ArrowFlint").m_stack);
            // Every empty slot is filled with wood, and 80 more arrows go onto the existing stack,
            // so the next 20 have nowhere to go.
            W.Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            while (W.Me.GetInventory().GetEmptySlots() > 0) W.Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
            W.Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArrowFlint"), 80);
            // The click succeeds, but the failed delivery leaves the wallet at its price-paid
            // value.
            Assert.True(Host.Click("Buy"));
            Assert.Equal(echoes - price, Wallet.State.Echoes);
            Assert.Equal("Your inventory is full", W.Last(W.Messages));
        }

        [Fact]
        public void GraveTabRecoversTheNewestGraveThroughTheServerAndAGoneOneRefunds()
        {
            W.Fresh(300);
            // Dying with 300 Echoes puts them and four item stacks into the grave; 100 more are
            // given afterwards.
            W.Run("die", "give 100");
            var screen = W.Tab("Grave");
            Assert.Contains("Newest grave  4 item stacks and 300 Echoes", screen);
            // The lookup must have finished by the time the tab is drawn.
            Assert.DoesNotContain("Looking for your grave", screen);
            Assert.True(Host.Click("Recover"));
            Assert.Equal("Grave recovered", W.Last(W.Messages));
            // Recovering brings the four stacks back and removes the grave.
            Assert.Equal(4, W.Me.GetInventory().NrOfItems());
            Assert.Null(Host.GraveInFront());
            Assert.Contains("You have no grave to recover.", W.Tab("Grave"));
            W.Run("die", "give 100");
            W.Tab("Grave");
            // The grave's ZDO is destroyed after the tab has found it, so the recovery finds
            // nothing.
            ZDOMan.instance.DestroyZDO(Host.GraveInFront().m_nview.GetZDO());
            Assert.True(Host.Click("Recover"));
            Assert.Equal("Your grave is gone", W.Last(W.Messages));
            // The wallet ends at the 100 it held before, so any price taken is returned.
            Assert.Equal(100, Wallet.State.Echoes);
        }

        [Fact]
        public void HudShowsEchoesDebtAndFlaskAsSetAndTheXpBarFollowsTheXpSystem()
        {
            W.Fresh(1234);
            // The HUD is hidden until something changes.
            Assert.DoesNotContain("Echoes", Host.Screen());
            Wallet.State.Debt = 5;
            // Saving and then running an empty line lets the HUD notice the change and show the
            // Echoes, the debt and the flask.
            Wallet.Save();
            W.Run("");
            Assert.Contains("1,234 Echoes\nDebt 5\nFlask 3/3", Host.Screen());
            // After six seconds without change it hides again; Tab shows it, and the second Tab
            // closes the inventory again.
            W.Run("wait 6");
            Assert.DoesNotContain("Echoes", Host.Screen());
            W.Run("press Tab");
            Assert.Contains("1,234 Echoes", Host.Screen());
            W.Run("press Tab");
            // With HudAlwaysVisible on, it stays shown without a change.
            RebirthConfig.HudAlwaysVisible.Value = true;
            W.Run("wait 0.1");
            Assert.Contains("1,234 Echoes", Host.Screen());
            RebirthConfig.HudAlwaysVisible.Value = false;
            W.Run("givexp 50");
            // 50 of the 100 XP needed fills half of the 360-pixel bar: 0.5 × 360 = 180.
            Assert.Contains("XP bar 180 of 360 px", Host.Screen());
            Assert.DoesNotContain("Lvl 1", Host.Screen());
            // The bar style is read when the scene loads, so the scene is reloaded after each
            // switch; the compact style is restored at the end.
            RebirthConfig.CompactXpBar.Value = false;
            Host.LoadScene();
            W.Run("wait 0.1");
            Assert.Contains("Lvl 1\n50 / 100", Host.Screen());
            Assert.DoesNotContain("XP bar", Host.Screen());
            RebirthConfig.CompactXpBar.Value = true;
            Host.LoadScene();
        }
    }
}
