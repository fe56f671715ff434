/*
 * Entry point of the plugin: Awake publishes Instance and Log, binds the config, applies the
 * Harmony patches, starts catalog sync and the mark prefab, registers console commands, attaches
 * the HUD and the per-frame components and registers the shop tabs. Log is set first because every
 * later step may log through it.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using Rebirth.Commands;
using Rebirth.Income;
using Rebirth.Integration;
using Rebirth.UI;
using Rebirth.Uses;
using HarmonyLib;
using Rebirth.Mark;

namespace Rebirth
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "rebirth";
        public const string Name = "Einherjar";
        public const string Version = "0.4.0";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        public static IXpSystem Xp { get; private set; }

        /// <summary>
        /// Patches one class at a time so a class whose patch fails is logged and skipped while the
        /// rest still apply.
        /// </summary>
        static void PatchEach(Harmony harmony)
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Log.LogInfo($"Patch {type.FullName} skipped: {ex.GetBaseException().Message}"); }
            }
        }

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config is bound before anything else so that Settings can read the entries when
            // first used.
            RebirthConfig.Init(Config);
            PatchEach(new Harmony(Guid));

            CatalogSync.Init();
            MarkPrefab.Init();

            CommandManager.Instance.AddConsoleCommand(new XpInfoCommand());
            CommandManager.Instance.AddConsoleCommand(new DebugCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveXpCommand());
            CommandManager.Instance.AddConsoleCommand(new ClearMarksCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpCommand());
            CommandManager.Instance.AddConsoleCommand(new TollCommand());
            CommandManager.Instance.AddConsoleCommand(new ScalingCommand());
            CommandManager.Instance.AddConsoleCommand(new SetAttrCommand());
            CommandManager.Instance.AddConsoleCommand(new EquipLoadCommand());

            EchoHud.Attach();
            gameObject.AddComponent<BiomeDiscovery>();
            gameObject.AddComponent<IncomeLog>();
            gameObject.AddComponent<Flask>();

            UI.Tabs.StatsTab.Register();
            UI.Tabs.LevelUpTab.Register();
            UI.Tabs.UpgradeTabs.Register();
            UI.Tabs.RebirthTab.Register();
            UI.Tabs.ReforgeTab.Register();
            UI.Tabs.MerchantTab.Register();
            UI.Tabs.RecoverTab.Register();

            Log.LogInfo($"{Name} {Version} loaded");
        }

        /// <summary>
        /// Xp is created in Start, which runs after Awake, so code running during Awake sees it as
        /// null.
        /// </summary>
        void Start() => Xp = EpicMmoBridge.Create();
    }
}
