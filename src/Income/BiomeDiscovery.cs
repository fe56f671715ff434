/*
 * Pays DiscoveryReward the first time the local player stands in a biome; the state's
 * DiscoveredBiomes keeps one bit per biome so each pays once.
 */
using Rebirth.Core;
using UnityEngine;

namespace Rebirth.Income
{
    public class BiomeDiscovery : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null || !Wallet.Ready || p.IsDead() || Time.time < _next) return;
            _next = Time.time + 1f;
            int bit = (int)p.GetCurrentBiome();
            var st = Wallet.State;
            if (bit == 0 || (st.DiscoveredBiomes & bit) != 0) return;
            st.DiscoveredBiomes |= bit;
            double reward = Balance.DiscoveryReward(bit, st.Rebirths, RebirthConfig.Settings);
            // Earn saves the new bit with the reward; a biome that pays nothing is saved here.
            if (reward > 0) Wallet.Earn(reward);
            else Wallet.Save();
            p.Message(MessageHud.MessageType.Center, $"Discovered {(Heightmap.Biome)bit}: +{reward:N0} Echoes");
        }
    }
}
