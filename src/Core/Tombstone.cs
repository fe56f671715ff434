/*
 * Prices death-related obligations and rewards from a grave's value: the toll, the shrine's
 * recover offer (a scaled toll) and the sacrifice reward. The toll and the reward are each capped
 * at a number of hours of income for the world tier. Payment and the sacrifice cooldown check read
 * and write RebirthState directly.
 */
using System;

namespace Rebirth.Core
{
    /// <summary>
    /// Death costs: the toll paid to claim a tomb, the Shrine of Sacrifice's recover offer and
    /// reward, and the sacrifice cooldown.
    /// </summary>
    public static class Tombstone
    {
        /// <summary>
        /// Negative inputs round to 0, and halves round up: 2.5 becomes 3.
        /// </summary>
        private static long Round(double v) => (long)Math.Round(Math.Max(0.0, v), MidpointRounding.AwayFromZero);

        /// <summary>
        /// Echoes owed to this grave: TollFactor of its value, capped at TollCapH hours of the
        /// current world tier.
        /// </summary>
        public static long Toll(double value, int worldTier, BalanceSettings s)
            => Math.Min(Round(value * s.TollFactor), Balance.Price(s.TollCapH, worldTier, s));

        /// <summary>
        /// Shrine of Sacrifice, recover offer: the toll scaled by ShrineRecoverFactor.
        /// </summary>
        public static long ShrineRecoverCost(double value, int worldTier, BalanceSettings s)
            => Round(Toll(value, worldTier, s) * s.ShrineRecoverFactor);

        /// <summary>Debit an exact quoted obligation without ever overdrawing.</summary>
        public static bool TryPay(RebirthState st, long cost)
        {
            // A zero or negative quote counts as already paid, so the caller can pass a quote
            // without checking it first.
            if (cost <= 0) return true;
            if (st.Echoes < cost) return false;
            st.Echoes -= cost;
            return true;
        }

        /// <summary>
        /// Shrine of Sacrifice reward: SacrificeFactor of the value, capped at SacrificeCapH hours of
        /// the current world tier.
        /// </summary>
        public static long SacrificeReward(double value, int worldTier, BalanceSettings s)
            => Math.Min(Round(value * s.SacrificeFactor), Balance.Price(s.SacrificeCapH, worldTier, s));

        /// <summary>
        /// A LastSacrificeUnix of 0 means no sacrifice yet and always allows one; the cooldown is
        /// in minutes, so 30 means 1800 seconds must pass.
        /// </summary>
        public static bool CanSacrifice(RebirthState st, long nowUnix, BalanceSettings s)
            => st.LastSacrificeUnix <= 0 || (nowUnix - st.LastSacrificeUnix) >= s.SacrificeCooldownMin * 60;
    }
}
