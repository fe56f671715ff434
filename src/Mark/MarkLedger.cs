/*
 * The state's mark is the newest death's yield: the grave that holds it, its Echoes and its XP.
 * A new death replaces it; when the earlier mark was never recovered its Echoes fade and its XP
 * joins LostXp, buyable again. Only the current mark can be recovered.
 */
using Rebirth.Core;

namespace Rebirth.Mark
{
    public static class MarkLedger
    {
        public static void Placed(RebirthState state, string marker, DeathDrop drop)
        {
            if (!string.IsNullOrEmpty(state.MarkId) && state.MarkId != marker && state.MarkXp > 0)
            {
                state.LostXp += state.MarkXp;
                state.LostXpBuyable = true;
            }
            state.MarkId = marker;
            state.MarkEchoes = drop.Echoes;
            state.MarkXp = drop.Xp;
        }

        /// <summary>Credits the Echoes and clears the mark when marker is the current one; refuses any other.</summary>
        public static bool TryRecover(RebirthState state, string marker, long echoes, long xp)
        {
            if (string.IsNullOrEmpty(marker) || marker != state.MarkId) return false;
            state.AddEchoes(echoes);
            state.MarkId = "";
            state.MarkEchoes = 0;
            state.MarkXp = 0;
            return true;
        }
    }
}
