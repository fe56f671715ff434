/*
 * Every tunable number of the economy and the Echo Level. RebirthConfig binds each public double
 * and int field as an entry of rebirth.cfg under its own name; the arrays and biome maps have
 * entries of their own. The defaults here are the values a fresh rebirth.cfg gets.
 */
using System.Collections.Generic;

namespace Rebirth.Core
{
    public class BalanceSettings
    {
        /* ---------- Income ---------- */

        /// <summary>Echoes per hour of play for world tier 0..7.</summary>
        public double[] IncomePerHour = { 100, 150, 220, 320, 450, 620, 850, 1150 };
        public double EchoScale = 1.0;
        public double BaseKill = 10;
        public double StarBonus = 0.5;
        public double AntiGrindFactor = 0.25;
        public double BossRewardH = 150;
        public double LordRewardH = 60;
        public double BiomeDiscoveryReward = 50;
        /// <summary>Reward factor by the game's biome value.</summary>
        public Dictionary<int, double> BiomeFactor = new Dictionary<int, double>
        {
            [1] = 1, [8] = 1.5, [2] = 2, [4] = 2.5, [16] = 3, [512] = 4, [32] = 5, [64] = 6
        };
        /// <summary>Tier by the game's biome value.</summary>
        public Dictionary<int, int> BiomeTier = new Dictionary<int, int>
        {
            [1] = 0, [8] = 1, [2] = 2, [4] = 3, [16] = 4, [512] = 5, [32] = 6, [64] = 7
        };

        /* ---------- Shop ---------- */

        public double FlaskChargeH = 1;
        public double FlaskPotencyH = 1;
        public double FlaskGrowth = 1.5;
        public int FlaskBaseCharges = 3;
        public int FlaskMaxCharges = 6;
        public int MaxPotencySteps = 4;
        public double PotencyBase = 0.3;
        public double PotencyStep = 0.05;
        public double PotencyMax = 0.5;
        public double UpgradeH = 0.5;
        public double UpgradeGrowth = 1.15;
        public double RebirthH = 10;
        public double RebirthGrowth = 1.5;
        public int RebirthMaxStacks = 10;
        public int RebirthMinLevel = 30;
        public double RebirthHp = 0.05;
        public double RebirthIncome = 0.1;
        public double RespecH = 2;
        public double RespecStep = 0.5;
        public double BuyBackH = 1;
        /// <summary>Share of the current level's XP that a death takes into the grave.</summary>
        public double DeathXpShare = 0.2;

        /* ---------- Echo Level ---------- */

        public int AttrStart = 5;
        public int AttrMax = 30;
        public double LevelH = 0.25;
        public double LevelGrowth = 1.05;
        public double AttrRespecH = 2;
        public double Curve1At = 15;
        public double Curve1Value = 0.6;
        public double Curve2At = 22;
        public double Curve2Value = 0.85;
        /// <summary>Full-curve bonuses of Vitality (health) and Fortitude (stamina, carry).</summary>
        public double VitalityHp = 100;
        public double FortitudeStamina = 60;
        public double FortitudeCarry = 150;
        public int ReqBase = 5;
        public int ReqPerTier = 3;
        public double UnderReqDamage = 0.7;
        public double UnderReqStamina = 1.3;
        public double UnderReqBlock = 0.7;
        public double ScaleMax = 1;
        public double TwoHandFactor = 1.5;
        public double TierGuessTolerance = 0.1;
        public double LoadBase = 30;
        public double LoadGrowth = 30;
        public double LightBelow = 0.5;
        public double HeavyFrom = 0.8;
        public double LightRollSpeed = 1.1;
        public double LightRollDistance = 1.1;
        public double LightInvincible = 1.1;
        public double LightRollStamina = 0.85;
        public double HeavyRollSpeed = 0.8;
        public double HeavyRollDistance = 0.8;
        public double HeavyInvincible = 0.8;
        public double HeavyRollStamina = 1.4;
        public double HeavyArmorLoad = 1.0;
        public double MediumArmorLoad = 0.6;
        public double LightArmorLoad = 0.3;
        public double HeavyMovementAt = 1.0;

        /* ---------- Reforge ---------- */

        public double ReforgeStep = 0.05;
        public double ReforgeDurability = 0.1;
        public int ReforgeMaxLevel = 10;
        public double ReforgeMinH = 0.5;
        public double ReforgeFactor = 0.5;
        public double ReforgeGrowth = 1.5;
        /// <summary>Price factor by rarity: Magic, Rare, Epic, Legendary, Mythic.</summary>
        public double[] ReforgeRarityFactor = { 1.25, 1.5, 2, 3, 4 };

        /* ---------- Graves ---------- */

        /// <summary>Hours of tier-0 income one unit of a tier-0 material is worth.</summary>
        public double MaterialH = 0.02;
        public double TollFactor = 0.1;
        public double TollCapH = 1;
        public double ShrineRecoverFactor = 2;
        public double SacrificeFactor = 0.25;
        public double SacrificeCapH = 2;
        public int SacrificeCooldownMin = 30;
    }
}
