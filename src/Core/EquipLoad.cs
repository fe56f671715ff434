/*
 * The equip load rules: a load class from the carried load against its cap, and what each class
 * does to a roll.
 */
namespace Rebirth.Core
{
    public enum LoadClass { Light, Medium, Heavy, Overloaded }

    /// <summary>Factors a roll takes from the load; 1 is a normal roll.</summary>
    public struct RollFactors
    {
        public bool CanRoll;
        public double Speed, Distance, Invincible, Stamina;
    }

    public static class EquipLoad
    {
        /// <summary>Light below LightBelow of the cap, Heavy from HeavyFrom, Overloaded past the cap.</summary>
        public static LoadClass Classify(double carry, double cap, BalanceSettings s)
        {
            double share = cap > 0 ? carry / cap : double.PositiveInfinity;
            return share > 1 ? LoadClass.Overloaded
                : share >= s.HeavyFrom ? LoadClass.Heavy
                : share < s.LightBelow ? LoadClass.Light
                : LoadClass.Medium;
        }

        public static RollFactors Roll(LoadClass c, BalanceSettings s)
        {
            switch (c)
            {
                case LoadClass.Light:
                    return new RollFactors { CanRoll = true, Speed = s.LightRollSpeed, Distance = s.LightRollDistance, Invincible = s.LightInvincible, Stamina = s.LightRollStamina };
                case LoadClass.Heavy:
                    return new RollFactors { CanRoll = true, Speed = s.HeavyRollSpeed, Distance = s.HeavyRollDistance, Invincible = s.HeavyInvincible, Stamina = s.HeavyRollStamina };
                case LoadClass.Overloaded:
                    return new RollFactors { CanRoll = false, Speed = 1, Distance = 1, Invincible = 1, Stamina = 1 };
                default:
                    return new RollFactors { CanRoll = true, Speed = 1, Distance = 1, Invincible = 1, Stamina = 1 };
            }
        }
    }
}
