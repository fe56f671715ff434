/*
 * The small value types the rules share: the five attributes in their saved order, the shop's
 * purchase kinds and answers, and the yield of one death.
 */
namespace Rebirth.Core
{
    public enum Attr { Vitality, Fortitude, Might, Finesse, Arcana }

    public enum Purchase { FlaskCharge, FlaskPotency, Rebirth, Respec, BuyBack }

    public enum BuyResult { Ok, AtCap, NotEligible, NotEnoughEchoes }

    /// <summary>What one death leaves in its grave.</summary>
    public struct DeathDrop
    {
        public long Echoes;
        public long Xp;
    }
}
