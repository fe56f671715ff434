/*
 * At the local player's death, before the game places the grave, the wallet's Echoes and the XP
 * the death takes (DeathXpShare of the XP toward the next level) become the grave's pending yield.
 */
using HarmonyLib;
using Rebirth.Core;
using Rebirth.Tombstones;

namespace Rebirth.Mark
{
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class DeathYield
    {
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Wallet.Ready) return;
            var st = Wallet.State;
            long xp = Plugin.Xp != null && Plugin.Xp.Available ? Plugin.Xp.LoseExp(RebirthConfig.Settings.DeathXpShare) : 0L;
            if (st.Echoes <= 0 && xp <= 0) return;
            TombstonePatches.Pending = new DeathDrop { Echoes = st.Echoes, Xp = xp };
            st.Echoes = 0;
            Wallet.Save();
        }
    }
}
