// Jobs 5, 6, 7, 17 and 18: earning Echoes, death and the grave, the flask, the Echo Level in play.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Rebirth.Core;
using Rebirth.Tombstones;
using Xunit;

namespace Rebirth.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// Read anew from the config on every access, so each test sees the settings that are live
        /// at that moment.
        /// </summary>
        private static BalanceSettings S => RebirthConfig.Settings;

        [Fact]
        public void KillsPayByBiomeAndStarsAndBossesPayTheirReward()
        {
            W.Fresh();
            // The expected amounts come from the same Balance formulas the game uses, with 2 where
            // the command's star count goes.
            W.Run("kill Boar 2");
            Assert.Equal((long)Balance.KillReward(1, 2, 0, 0, S), Wallet.State.Echoes);
            W.Run("kill Eikthyr");
            Assert.Equal((long)(Balance.KillReward(1, 2, 0, 0, S) + Balance.BossReward(1, 0, 0, S)), Wallet.State.Echoes);
            // The first boss kill raises the world tier to 1.
            Assert.Equal(1, Wallet.Tier);
            W.Run("kill Skeleton_Hildir");
            Assert.Equal((long)(Balance.KillReward(1, 2, 0, 0, S) + Balance.BossReward(1, 0, 0, S) + Balance.LordReward(1, 1, 0, S)), Wallet.State.Echoes);
            // The HUD shows the wallet with thousands separators.
            Assert.Contains(Wallet.State.Echoes.ToString("N0"), Host.Screen());
            W.Fresh();
            // A serpent killed in the Ocean must pay nothing.
            W.Run("biome Ocean", "kill Serpent 1");
            Assert.Equal(0, Wallet.State.Echoes);
        }

        [Fact]
        public void ANewBiomePaysOnceAndIncomePaysDebtFirst()
        {
            W.Fresh();
            // Starting with no biomes discovered and a debt of 30 lets both the discovery reward
            // and the debt repayment be observed.
            Wallet.State.DiscoveredBiomes = 0;
            Wallet.State.Debt = 30;
            // BlackForest is entered twice, but only two "Discovered" messages may appear, so the
            // repeat pays nothing.
            W.Run("biome BlackForest", "biome Meadows", "biome BlackForest");
            long paid = (long)(Balance.DiscoveryReward(8, 0, S) + Balance.DiscoveryReward(1, 0, S));
            // The two rewards minus the 30 of debt must be all that reaches the wallet, and the
            // debt must end at 0.
            Assert.Equal(paid - 30, Wallet.State.Echoes);
            Assert.Equal(0, Wallet.State.Debt);
            Assert.Equal(2, W.Messages.Count(m => m.StartsWith("Discovered")));
        }

        [Fact]
        public void IncomeLogReportsEchoesPerHourEveryTenMinutes()
        {
            W.Fresh();
            RebirthConfig.DebugIncomeLog.Value = true;
            // After 1 + 590 = 591 seconds the ten-minute mark has not been reached, so no income
            // line may be logged yet.
            W.Run("wait 1", "kill Boar", "wait 590");
            Assert.DoesNotContain(W.Log, l => l.Contains("Echoes per real hour"));
            // The further 15 seconds carry the clock to 606, past ten minutes, which triggers the
            // first report.
            W.Run("wait 15");
            Assert.Contains(W.Log, l => l.Contains("Income: 60 Echoes per real hour"));
            // The flag is switched back off so the log stays quiet for the tests that follow.
            RebirthConfig.DebugIncomeLog.Value = false;
        }

        [Fact]
        public void DeathCarriesEchoesAndXpIntoTheGraveAndAnOlderGraveFades()
        {
            // Starting with 1000 Echoes, the death must move all of them and 30 XP onto the
            // grave's ZDO and leave the wallet at 0.
            W.Fresh(1000);
            W.Run("givexp 250", "die");
            var grave = Host.GraveInFront();
            var zdo = grave.m_nview.GetZDO();
            Assert.Equal(1000, zdo.GetLong("rebirth_echoes"));
            Assert.Equal(30, zdo.GetLong("rebirth_xp"));
            Assert.Equal(0, Wallet.State.Echoes);
            // The grave carries a child object named EchoFlame.
            Assert.NotNull(grave.transform.GetComponentsInChildren<UnityEngine.Transform>().FirstOrDefault(t => t.gameObject.name == "EchoFlame"));
            // A second death leaves two tombstones; the mark then holds the 200 Echoes just given,
            // and 30 XP is recorded as lost and buyable.
            W.Run("give 200", "die");
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<TombStone>().Length);
            Assert.Equal(200, Wallet.State.MarkEchoes);
            Assert.Equal(30, Wallet.State.LostXp);
            Assert.True(Wallet.State.LostXpBuyable);
            W.Run("use");
            Assert.Contains("These Echoes have faded", W.Messages);
        }

        [Fact]
        public void TheGraveTakesItsTollOpensAndSacrificesBehindTheCooldown()
        {
            W.Fresh(500);
            // The toll is worked out from the value of the grave's inventory, and looking at the
            // grave must show that toll and the 500 Echoes it holds.
            W.Run("givexp 250", "die", "look");
            var grave = Host.GraveInFront();
            long toll = Tombstone.Toll(RecipeBook.ValueOf(grave.m_container.GetInventory()), 0, S);
            Assert.Contains($"Recover (toll {toll} Echoes)", W.Last(W.Out));
            Assert.Contains("Holds 500 Echoes", W.Last(W.Out));
            // Recovering pays the toll from the 500 that come back, restores the XP to 150 and
            // opens the grave's container.
            W.Run("use");
            Assert.Equal(500 - toll, Wallet.State.Echoes);
            Assert.Equal(150, EpicMMOSystem.LevelSystem.Instance.getCurrentExp());
            Assert.NotNull(InventoryGui.instance.m_currentContainer);
            // The reward is worked out before the sacrifice, while the grave's inventory still
            // exists to be valued.
            long reward = Tombstone.SacrificeReward(RecipeBook.ValueOf(grave.m_container.GetInventory()), 0, S);
            // The first press only asks for confirmation; the second pays the reward and removes
            // the grave.
            W.Run("altuse");
            Assert.Contains("Press again", W.Last(W.Messages));
            W.Run("altuse");
            Assert.Equal(500 - toll + reward, Wallet.State.Echoes);
            Assert.Null(Host.GraveInFront());
            // A fresh grave cannot be sacrificed at once, because the cooldown from the sacrifice
            // above is still running.
            Host.SpawnPlayer();
            W.Run("die", "altuse");
            Assert.StartsWith("You can sacrifice again in", W.Last(W.Messages));
            // Setting the ZDO owner to another id makes the grave belong to someone else.
            Host.GraveInFront().m_nview.GetZDO().Set(ZDOVars.s_owner, 99L);
            W.Run("look", "use");
            // "use" prints after "look", so the look text is the second-to-last output line.
            Assert.Contains("Bound to its owner", W.Out[W.Out.Count - 2]);
            Assert.Equal("Bound to Player", W.Last(W.Messages));
            // Set back to 0 to lift the cooldown this test started.
            Wallet.State.LastSacrificeUnix = 0;
        }

        [Fact]
        public void TheFlaskHealsEachChargeUntilEmptyAndADeathRefillsIt()
        {
            W.Fresh();
            // With health at 1, one press spends a charge, 3 down to 2.
            W.Me.m_health = 1;
            W.Run("press H");
            Assert.Equal(2, Wallet.State.FlaskLeft);
            W.Run("wait 1.5");
            // After 1.5 seconds the charge has healed 30% of maximum health on top of the 1 left.
            Assert.Equal(1 + W.Me.GetMaxHealth() * 0.3f, W.Me.GetHealth(), 3);
            // Five more presses, some back to back and some a second apart, must use up the
            // remaining two charges, and the last one reports the flask empty.
            W.Run("press H", "press H", "wait 1", "press H", "wait 1", "press H");
            Assert.Equal(0, Wallet.State.FlaskLeft);
            Assert.Equal("The Echo Flask is empty", W.Last(W.Messages));
            // An empty flask stays empty after Tab is pressed; only a death refills it to 3.
            W.Run("press Tab", "wait 1", "press H");
            Assert.Equal("The Echo Flask is empty", W.Last(W.Messages));
            W.Run("die");
            Assert.Equal(3, Wallet.State.FlaskLeft);
        }

        [Fact]
        public void EchoLevelRaisesHealthStaminaCarryAndWeaponDamage()
        {
            W.Fresh();
            W.Run("kill Boar");
            // The sword's Finesse requirement of 11 is not met at first, so a hit of 55 damage and
            // 8 stamina becomes 55 × 0.70 = 38.5 and 8 × 1.30 = 10.4.
            Assert.Contains("hits of 38.5 damage, 10.4 stamina", W.Last(W.Out));
            W.Run("setattr Vitality 30", "setattr Fortitude 30", "setattr Finesse 11", "kill Boar");
            Assert.Contains("hits of 55 damage, 8 stamina", W.Last(W.Out));
            // At 30, the cap, the curve gives 1, so the full VitalityHp, FortitudeStamina and
            // FortitudeCarry are added to the base values.
            Assert.Equal(25 + S.VitalityHp, W.Me.GetMaxHealth(), 3);
            Assert.Equal(50 + S.FortitudeStamina, W.Me.GetMaxStamina(), 3);
            Assert.Equal(300 + S.FortitudeCarry, W.Me.GetMaxCarryWeight(), 3);
            Wallet.State.Rebirths = 2;
            // The wait gives the game a tick to apply the two rebirths, each adding RebirthHp as a
            // share of health.
            W.Run("wait 1");
            Assert.Equal((25 + S.VitalityHp) * (1 + 2 * S.RebirthHp), W.Me.GetMaxHealth(), 3);
            // A tier-2 shield blocks at 0.7 of its base power of 10; Reset drops the cached weapon
            // rules so the tier change is read, and runs again after it is undone.
            CatalogSync.ItemTiers["ShieldWood"] = 2;
            EchoLevel.WeaponRules.Reset();
            Assert.Equal(10 * 0.7f, W.Me.GetLeftItem().GetBlockPower(0), 3);
            CatalogSync.ItemTiers.Remove("ShieldWood");
            EchoLevel.WeaponRules.Reset();
        }

        [Fact]
        public void TheEquipLoadShapesTheRollOrRefusesIt()
        {
            W.Fresh();
            // Each roll sets the chest's load, waits before rolling, and returns every decimal
            // number in the roll message.
            double[] Roll(double chest)
            {
                CatalogSync.EquipLoad.Items["ArmorLeatherChest"] = chest;
                W.Run("wait 3", "press Space", "wait 1");
                // The pattern takes only numbers with a decimal point, so the message must print 3
                // and 10 with a fractional part.
                return Regex.Matches(W.Last(W.Messages), @"\d+\.\d+").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            }
            var medium = Roll(12);
            // A chest weight of 12 gives the medium load, and its roll values are the base that
            // light and heavy are compared with.
            Assert.Equal(new[] { 0.7, 3, 0.4, 10 }, medium);
            var light = Roll(3);
            var heavy = Roll(20);
            // Light and heavy scale the second and fourth values by their distance and stamina
            // factors.
            Assert.Equal(3 * S.LightRollDistance, light[1], 2);
            Assert.Equal(10 * S.LightRollStamina, light[3], 2);
            Assert.Equal(3 * S.HeavyRollDistance, heavy[1], 2);
            Assert.Equal(10 * S.HeavyRollStamina, heavy[3], 2);
            Assert.True(light[0] < medium[0] && light[2] > medium[2] && heavy[0] > medium[0] && heavy[2] < medium[2]);
            // A chest load of 40 is past what allows a roll at all.
            Roll(40);
            Assert.Equal("Too heavy to roll", W.Last(W.Messages));
            // The override is removed so other tests use the catalog's own load.
            CatalogSync.EquipLoad.Items.Remove("ArmorLeatherChest");
        }
    }
}
