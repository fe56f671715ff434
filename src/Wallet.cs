/*
 * Keeps the local player's RebirthState, loads it from the player's custom data on spawn, writes
 * it back on every change and raises Changed for listeners. Earn adds Echoes only once both the
 * state and the local player exist.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Rebirth.Core;
using Rebirth.Income;
using HarmonyLib;

namespace Rebirth
{
    /// <summary>
    /// Holds the local player's state and stores it in the player's custom
    /// data. Echoes the player earns go through Earn().
    /// </summary>
    public static class Wallet
    {
        /// <summary>
        /// Raised at the end of Load and after every Save that writes.
        /// </summary>
        public static event System.Action Changed;

        static RebirthState _state;

        public static bool Ready => _state != null && Player.m_localPlayer != null;
        /// <summary>
        /// State creates an empty state on demand, so Ready, not State, tells whether saved data
        /// has been loaded.
        /// </summary>
        public static RebirthState State => _state ?? (_state = new RebirthState());
        public static int Tier => Balance.WorldTier(ZoneSystem.instance?.GetGlobalKeys());

        public static void Load(Player p)
        {
            _state = RebirthState.FromDictionary(p.m_customData, RebirthConfig.Settings);

            // Migration runs with the current world tier; a positive refund is saved at once and
            // shown to the player.
            var refunded = Leveling.Migrate(_state, Tier, RebirthConfig.Settings);
            if (refunded > 0)
            {
                Save();
                p.Message(MessageHud.MessageType.Center, $"Upgrades refunded: {refunded:N0} Echoes");
                Plugin.Log.LogInfo($"Echo Level: refunded old upgrades as {refunded:N0} Echoes.");
            }
            else if (!p.m_customData.ContainsKey("Rebirth.Migrated"))
            {
                Save();
            }
            Changed?.Invoke();
        }

        /// <summary>Replaces the state with a saved snapshot and stores it.</summary>
        public static void Restore(IDictionary<string, string> snapshot)
        {
            _state = RebirthState.FromDictionary(snapshot, RebirthConfig.Settings);
            Save();
        }

        public static void Save()
        {
            var p = Player.m_localPlayer;
            if (p == null || _state == null) return;
            // Only keys present in the state's dictionary are written; other custom data keys are
            // left untouched.
            foreach (var kv in _state.ToDictionary()) p.m_customData[kv.Key] = kv.Value;
            Changed?.Invoke();
        }

        public static void Earn(double amount)
        {
            // Zero and negative amounts, and calls before loading, are dropped without saving.
            if (!Ready || amount <= 0) return;
            IncomeLog.Add(amount);
            State.AddEchoes(amount);
            Save();
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class LoadOnSpawn
        {
            static void Postfix(Player __instance)
            {
                // OnSpawned may run for other Player objects too; only the local player's state is
                // loaded.
                if (__instance != Player.m_localPlayer) return;
                Load(__instance);
                // The catalog request is sent after the state has loaded.
                CatalogSync.RequestFromServer();
            }
        }
    }
}
