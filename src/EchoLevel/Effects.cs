/*
 * What the Echo Level does to the character in play, one patch on each game method that computes
 * the value: Vitality, Fortitude and rebirths raise the food sums behind max health and stamina,
 * Fortitude the carry weight; an equipped item's scaling changes its damage, attack stamina and
 * block power; the equip load shapes or forbids a roll.
 */
using HarmonyLib;
using Rebirth.Core;

namespace Rebirth.EchoLevel
{
    public static class Effects
    {
        private static bool Local(Player p) => p != null && p == Player.m_localPlayer && Wallet.Ready;

        /// <summary>An item the local player has equipped, judged; null otherwise.</summary>
        private static Evaluation Judge(ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            return item != null && item.m_equipped && Local(p) && p.GetInventory().ContainsItem(item)
                   && WeaponRules.TryEvaluate(item, out var eval) ? eval : null;
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class Food
        {
            private static void Postfix(Player __instance, ref float hp, ref float stamina)
            {
                if (!Local(__instance)) return;
                var s = RebirthConfig.Settings;
                var st = Wallet.State;
                float rebirth = (float)(1 + s.RebirthHp * st.Rebirths);
                hp = (hp + (float)Leveling.BonusHp(st, s)) * rebirth;
                stamina = (stamina + (float)Leveling.BonusStamina(st, s)) * rebirth;
            }
        }

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static class Carry
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Local(__instance)) __result += (float)Leveling.BonusCarry(Wallet.State, RebirthConfig.Settings);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage")]
        private static class Damage
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                var eval = Judge(__instance);
                if (eval != null && !eval.IsShield) __result.Modify((float)eval.Damage);
            }
        }

        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class AttackStamina
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                var eval = __instance.m_character == Player.m_localPlayer ? Judge(__instance.m_weapon) : null;
                if (eval != null) __result *= (float)eval.Stamina;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower")]
        private static class Block
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var eval = Judge(__instance);
                if (eval != null && eval.IsShield) __result *= (float)eval.Block;
            }
        }

        /// <summary>The roll takes the load's factors for its length of the call; an overload forbids it.</summary>
        [HarmonyPatch(typeof(Player), "Dodge")]
        private static class Roll
        {
            private static bool Prefix(Player __instance, out float[] __state)
            {
                __state = null;
                if (!Local(__instance)) return true;
                var s = RebirthConfig.Settings;
                var r = EquipLoad.Roll(EquipLoad.Classify(LoadTracker.Current(__instance), LoadTracker.Max(), s), s);
                if (!r.CanRoll)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Too heavy to roll");
                    return false;
                }
                __state = new[] { __instance.m_dodgeSpeed, __instance.m_dodgeDistance, __instance.m_dodgeInvincibleTime, __instance.m_dodgeStaminaUsage };
                __instance.m_dodgeSpeed *= (float)r.Speed;
                __instance.m_dodgeDistance *= (float)r.Distance;
                __instance.m_dodgeInvincibleTime *= (float)r.Invincible;
                __instance.m_dodgeStaminaUsage *= (float)r.Stamina;
                return true;
            }

            private static void Postfix(Player __instance, float[] __state)
            {
                if (__state == null) return;
                __instance.m_dodgeSpeed = __state[0];
                __instance.m_dodgeDistance = __state[1];
                __instance.m_dodgeInvincibleTime = __state[2];
                __instance.m_dodgeStaminaUsage = __state[3];
            }
        }
    }
}
