/*
 * Pays the local player for a creature it kills: a boss or lord from the bosses file pays its
 * reward, any other creature the kill reward of the biome it died in, by its stars.
 */
using HarmonyLib;
using Rebirth.Core;

namespace Rebirth.Income
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class Kills
    {
        private static void Prefix(Character __instance)
        {
            var me = Player.m_localPlayer;
            if (__instance is Player || me == null || __instance.m_lastHit?.GetAttacker() != me || !Wallet.Ready) return;
            var s = RebirthConfig.Settings;
            string name = Utils.GetPrefabName(__instance.gameObject);
            int biome = (int)Heightmap.FindBiome(__instance.transform.position);
            int tier = Wallet.Tier, rebirths = Wallet.State.Rebirths;
            var bosses = CatalogSync.Bosses;
            Wallet.Earn(bosses != null && bosses.IsBoss(name) ? Balance.BossReward(biome, tier, rebirths, s)
                : bosses != null && bosses.IsLord(name) ? Balance.LordReward(biome, tier, rebirths, s)
                : Balance.KillReward(biome, __instance.GetLevel() - 1, tier, rebirths, s));
        }
    }
}
