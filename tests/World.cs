// The one world every test runs in, started through the example's Host as the program starts it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Rebirth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rebirth.Tests
{
    public static class W
    {
        /// <summary>
        /// Each run gets its own config folder under the temp directory, named by a fresh GUID in
        /// "N" form (32 hex digits, no dashes), so separate runs never share files.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "rebirth-tests-" + Guid.NewGuid().ToString("N"), "config");
        /// <summary>
        /// These sinks collect log lines, HUD messages, console output and Host output, so tests
        /// can assert on what the game printed.
        /// </summary>
        public static readonly List<string> Log = new List<string>(), Messages = new List<string>(), Console = new List<string>(), Out = new List<string>();

        /// <summary>
        /// The output hooks are set before Host.Start, so lines written during startup are captured
        /// too.
        /// </summary>
        static W()
        {
            BepInEx.Logging.Logger.Output = Log.Add;
            MessageHud.Shown = (t, m) => Messages.Add(m);
            global::Console.Output = Console.Add;
            Host.Out = Out.Add;
            Host.Start(Dir, epicLoot: true);
            // Fresh clears Log, so this copy keeps the startup lines for tests that check them.
            StartLog = Log.ToList();
        }

        public static readonly List<string> StartLog;

        public static Player Me => Host.Me;

        /// <summary>A fresh character state holding these Echoes, a level 1 XP system and nothing open.</summary>
        public static void Fresh(long echoes = 0)
        {
            // A dead character is given four seconds before the world is reset.
            if (Me.IsDead()) Host.Wait(4f);
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TombStone>()) ZNetScene.instance.Destroy(t.gameObject);
            ZoneSystem.instance.ResetGlobalKeys();
            Heightmap.s_worldBiome = Heightmap.Biome.Meadows;
            Host.SpawnPlayer();
            Wallet.Restore(new Dictionary<string, string> { ["Rebirth.Echoes"] = echoes.ToString(), ["Rebirth.Migrated"] = "1", ["Rebirth.DiscoveredBiomes"] = "-1" });
            EpicMMOSystem.LevelSystem.Instance.terminalSetLevel(1);
            UI.EchoShop.Close();
            InventoryGui.instance.Hide();
            Me.UpdateFood(0f, true);
            // After the reset settles, every sink is emptied so that a test sees only the output
            // of its own steps.
            Host.Wait(6f);
            Log.Clear(); Messages.Clear(); Console.Clear(); Out.Clear();
        }

        public static void Run(params string[] lines) { foreach (var l in lines) Host.Run(l); }

        /// <summary>Opens the inventory, then the shop on the named tab.</summary>
        public static string Tab(string name)
        {
            // Each step runs only when its screen isn't already up, so Tab works whether the
            // inventory or the shop is open or not.
            if (!InventoryGui.IsVisible()) Host.Press(UnityEngine.KeyCode.Tab);
            if (!UI.EchoShop.IsOpen) Assert.True(Host.Click("Echo Shop"));
            Assert.True(Host.Click(name));
            return Host.Screen();
        }

        /// <summary>
        /// An empty list yields "" rather than null, so assertions can compare strings directly.
        /// </summary>
        public static string Last(List<string> lines) => lines.LastOrDefault() ?? "";
    }
}
