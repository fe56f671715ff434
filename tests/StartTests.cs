// Jobs 1 to 4: the plugin loads, its settings, its catalog files and the character's state.
using System.IO;
using System.Linq;
using Example;
using Rebirth.Core;
using Xunit;

namespace Rebirth.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The plugin's settings file inside the test folder.
        /// </summary>
        private static string Cfg => Path.Combine(W.Dir, "rebirth.cfg");

        [Fact]
        public void PluginLoadsWithEveryPatchAndSetsXpOnStart()
        {
            Assert.Contains(W.StartLog, l => l.EndsWith($"{Plugin.Name} {Plugin.Version} loaded"));
            // No patch may report being skipped.
            Assert.DoesNotContain(W.StartLog, l => l.Contains("skipped"));
            Assert.NotNull(Plugin.Xp);
            Assert.True(Plugin.Xp.Available);
            // Exactly 10 console commands and 21 patched methods are owned by this plugin.
            Assert.Equal(10, Jotunn.Managers.CommandManager.Instance.CustomCommands.Count);
            Assert.Equal(21, HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
            Assert.NotNull(Plugin.Instance.GetComponent<Income.BiomeDiscovery>());
            Assert.NotNull(Plugin.Instance.GetComponent<UI.EchoHud>());
        }

        [Fact]
        public void EditedSettingsChangePricesAndBadListsFallBack()
        {
            W.Fresh(0);
            var text = File.ReadAllText(Cfg);
            // Every numeric field of BalanceSettings must appear in the file as its own "name = "
            // line.
            foreach (var f in typeof(BalanceSettings).GetFields().Where(f => f.FieldType == typeof(double) || f.FieldType == typeof(int)))
                Assert.Contains("\n" + f.Name + " = ", text);
            long before = Shop.Cost(Purchase.Respec, Wallet.State, 0, RebirthConfig.Settings);
            // Rewrites the matching "key = " line in the file and reloads the config so the new
            // value takes effect.
            void Edit(string key, string value)
            {
                var lines = File.ReadAllLines(Cfg).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l);
                File.WriteAllLines(Cfg, lines);
                Plugin.Instance.Config.Reload();
            }
            // Doubling the first income value from 100 to 200 doubles the respec price, which is
            // shown in the Rebirth tab.
            Edit("IncomePerHour", "200, 150, 220, 320, 450, 620, 850, 1150");
            Assert.Equal(before * 2, Shop.Cost(Purchase.Respec, Wallet.State, 0, RebirthConfig.Settings));
            Assert.Contains("Respec", W.Tab("Rebirth"));
            Assert.Contains((before * 2).ToString("N0"), Example.Host.Screen());
            // A list of two values is rejected; the price returns to the old value, and the log
            // says eight positive numbers are needed.
            Edit("IncomePerHour", "200, 150");
            Assert.Equal(before, Shop.Cost(Purchase.Respec, Wallet.State, 0, RebirthConfig.Settings));
            Assert.Contains(W.Log, l => l.Contains("IncomePerHour needs 8 positive numbers"));
            // An AttrMax of 3 fails the Echo Level check, so 30 stays in force.
            Edit("AttrMax", "3");
            Assert.Equal(30, RebirthConfig.Settings.AttrMax);
            Assert.Contains(W.Log, l => l.Contains("Echo Level settings in rebirth.cfg are invalid"));
            // An unknown biome name makes the whole list fall back to the default.
            Edit("BiomeFactor", "Nowhere=3");
            Assert.Equal(new BalanceSettings().BiomeFactor, RebirthConfig.Settings.BiomeFactor);
            // The three keys are written back with these values so the later tests price against
            // them.
            Edit("IncomePerHour", "100, 150, 220, 320, 450, 620, 850, 1150");
            Edit("AttrMax", "30");
            Edit("BiomeFactor", "Meadows=1, BlackForest=1.5, Swamp=2, Mountain=2.5, Plains=3, Mistlands=4, AshLands=5, DeepNorth=6");
        }

        [Fact]
        public void CatalogFilesAreWrittenOnceAndABrokenOneStaysEmpty()
        {
            var folder = Path.Combine(W.Dir, "Rebirth");
            // Five catalog files exist in the Rebirth folder.
            Assert.Equal(5, Directory.GetFiles(folder, "*.yaml").Length);
            var merchant = Path.Combine(folder, Catalog.FileMerchant);
            // A broken merchant file is left as written, not replaced, and yields an empty
            // merchant while the other catalogs still load.
            File.WriteAllText(merchant, "- { Prefab: [broken");
            CatalogSync.Init();
            Assert.Equal("- { Prefab: [broken", File.ReadAllText(merchant));
            Assert.Empty(CatalogSync.Merchant);
            Assert.True(CatalogSync.Bosses.IsBoss("Eikthyr"));
            Assert.Contains(W.Log, l => l.Contains("merchant.yaml could not be read"));
            // Once the file is deleted, Init fills the merchant with its five entries again.
            File.Delete(merchant);
            CatalogSync.Init();
            Assert.Equal(5, CatalogSync.Merchant.Count);
        }

        [Fact]
        public void AClientAsksTheServerAndAppliesItsCatalogs()
        {
            W.Fresh();
            try
            {
                var settings = RebirthConfig.Settings;
                // Joining as a client must swap in the settings from the server, so the object
                // differs from the host's.
                Host.Join();
                Assert.NotSame(settings, RebirthConfig.Settings);
                Assert.False(ZNet.instance.IsServer());
                Host.SpawnPlayer();
                Assert.True(CatalogSync.IsFinal);
                Assert.Equal(5, CatalogSync.Merchant.Count);
            }
            finally
            {
                // Back as host with a new player, so the tests that follow see the usual setup.
                Host.Join(false);
                Host.SpawnPlayer();
            }
        }

        [Fact]
        public void TheCharacterFileLoadsClampedAndOldUpgradesAreRefundedOnce()
        {
            W.Fresh();
            var file = Host.CharacterFile(W.Dir);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Might 40 is above the cap, FlaskLeft 99 is above the charges, and Vigor is an older
            // upgrade key.
            File.WriteAllLines(file, new[] { "Rebirth.Attr.Might=40", "Rebirth.FlaskLeft=99", "Rebirth.Vigor=2" });
            Game.instance.GetPlayerProfile().Load();
            Host.SpawnPlayer();
            var st = Wallet.State;
            // Loading clamps Might to 30 and the flask to its maximum, gives 10 free points and
            // reports a refund.
            Assert.Equal(30, st.Attrs[(int)Attr.Might]);
            Assert.Equal(10, st.FreePoints);
            Assert.Equal(st.MaxCharges(RebirthConfig.Settings), st.FlaskLeft);
            Assert.Contains(W.Messages, m => m.StartsWith("Upgrades refunded:"));
            // Saving records the migration, so the next load must not refund the upgrades again.
            Game.instance.SavePlayerProfile(true);
            Assert.Contains("Rebirth.Migrated=1", File.ReadAllLines(file));
            W.Messages.Clear();
            Game.instance.GetPlayerProfile().Load();
            Host.SpawnPlayer();
            Assert.DoesNotContain(W.Messages, m => m.StartsWith("Upgrades refunded:"));
            Assert.Equal(30, Wallet.State.Attrs[(int)Attr.Might]);
        }
    }
}
