/*
 * Prices and applies the Echo shop's purchases against a RebirthState. Cost turns a purchase count
 * into hours through Balance and prices the hours at the given tier. Check applies caps and
 * eligibility. Can is the read-only preview and TryBuy the mutating path; both run Check first and
 * only then compare Echoes to the cost. TryBuy prices the purchase before bumping its counter, so
 * each buy pays for the current step.
 */
namespace Rebirth.Core
{
    /// <summary>
    /// Shop purchase logic. Caps, one-time purchases and cost curves live in the domain layer so they
    /// are unit-testable without the game engine.
    /// </summary>
    public static class Shop
    {
        /// <summary>Cost in whole Echoes of the next purchase of this kind, or -1 if not purchasable.</summary>
        public static long Cost(Purchase p, RebirthState st, int tier, BalanceSettings s)
        {
            // Each priced kind except BuyBack scales with how many were already bought, read from
            // its counter on the state.
            switch (p)
            {
                case Purchase.FlaskCharge: return Balance.Price(Balance.FlaskChargeHours(st.ChargesBought, s), tier, s);
                case Purchase.FlaskPotency: return Balance.Price(Balance.FlaskPotencyHours(st.PotencySteps, s), tier, s);
                case Purchase.Rebirth: return Balance.Price(Balance.RebirthHours(st.Rebirths, s), tier, s);
                case Purchase.Respec: return Balance.Price(Balance.RespecHours(st.Respecs, s), tier, s);
                // BuyBack is a flat BuyBackH hours at the tier, however often it is bought.
                case Purchase.BuyBack: return Balance.Price(s.BuyBackH, tier, s);
                default: return -1;
            }
        }

        /// <summary>Refusal reason, or Ok. Eligibility and caps are checked before affordability so a
        /// locked button says why instead of silently reading “not enough Echoes”.</summary>
        private static BuyResult Check(Purchase p, RebirthState st, BalanceSettings s, int playerLevel)
        {
            switch (p)
            {
                case Purchase.FlaskCharge:
                    // The cap counts base charges too, so with base 3 and max 6 only three charges
                    // can ever be bought.
                    return st.MaxCharges(s) >= s.FlaskMaxCharges ? BuyResult.AtCap : BuyResult.Ok;
                case Purchase.FlaskPotency:
                    return st.PotencySteps >= s.MaxPotencySteps ? BuyResult.AtCap : BuyResult.Ok;
                case Purchase.Rebirth:
                    if (st.Rebirths >= s.RebirthMaxStacks) return BuyResult.AtCap;
                    // The stack cap is checked before the level, so a capped player sees AtCap
                    // even when under-levelled.
                    return playerLevel >= s.RebirthMinLevel ? BuyResult.Ok : BuyResult.NotEligible;
                case Purchase.BuyBack:
                    return st.LostXpBuyable ? BuyResult.Ok : BuyResult.NotEligible;
                default:
                    // Respec has no gate; only its cost limits it.
                    return BuyResult.Ok;
            }
        }

        /// <summary>Read-only helper used by the UI to grey out the button.</summary>
        public static BuyResult Can(Purchase p, RebirthState st, int tier, BalanceSettings s, int playerLevel = 0)
        {
            // Same order as TryBuy, but nothing on the state is changed.
            var gate = Check(p, st, s, playerLevel);
            if (gate != BuyResult.Ok) return gate;
            long cost = Cost(p, st, tier, s);
            return st.Echoes >= cost ? BuyResult.Ok : BuyResult.NotEnoughEchoes;
        }

        /// <summary>Returns Ok on purchase; otherwise a refusal the UI can print.</summary>
        public static BuyResult TryBuy(Purchase p, RebirthState st, int tier, BalanceSettings s, int playerLevel = 0)
        {
            var gate = Check(p, st, s, playerLevel);
            if (gate != BuyResult.Ok) return gate;
            // Cost is read before the counters below are incremented, so the price matches the
            // current count.
            if (!Charge(st, Cost(p, st, tier, s))) return BuyResult.NotEnoughEchoes;

            switch (p)
            {
                // The new charge is also granted as a usable charge right away.
                case Purchase.FlaskCharge:  st.ChargesBought++; st.FlaskLeft++; break;
                case Purchase.FlaskPotency: st.PotencySteps++; break;
                case Purchase.Rebirth:      st.Rebirths++; break;
                case Purchase.Respec:       st.Respecs++; break;
                // Only the eligibility flag is cleared here, so the buy-back cannot be bought
                // twice.
                case Purchase.BuyBack:      st.LostXpBuyable = false; break;
            }
            return BuyResult.Ok;
        }

        /// <summary>Pure debit; refuses a negative cost or an overdraft.</summary>
        public static bool Charge(RebirthState st, long cost)
        {
            // A zero cost succeeds without changing the wallet.
            if (cost < 0 || st.Echoes < cost) return false;
            st.Echoes -= cost;
            return true;
        }
    }
}
