/*
 * Server-side lookups for the grave RPCs: which player a peer is.
 */
namespace Rebirth.Mark
{
    public static class MarkServer
    {
        /// <summary>The player id of the character that peer controls; the server's own peer is the local player.</summary>
        public static long PlayerIdOf(long peer)
        {
            if (peer == ZDOMan.GetSessionID()) return Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L;
            var p = ZNet.instance?.GetPeer(peer);
            return p == null ? 0L : ZDOMan.instance.GetZDO(p.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
        }
    }
}
