/*
 * What the Echo Level does to the character in play, one patch on each game method that computes
 * the value: Vitality, Fortitude and rebirths raise the food sums behind max health and stamina,
 * Fortitude the carry weight; an equipped item's scaling changes its damage, attack stamina and
 * block power (each patch on the long form, which the short one calls); the equip load shapes
 * or forbids a roll.
 */
using System.Linq;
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

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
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

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", typeof(int), typeof(float))]
        private static class Block
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var eval = Judge(__instance);
                if (eval != null && eval.IsShield) __result *= (float)eval.Block;
            }
        }

        /// <summary>
        /// The roll takes the load's factors: an overload refuses it at Dodge; Stamina scales what
        /// it costs; once it starts, Speed sets how fast its animation plays, Distance scales its
        /// root motion, and the player stays invincible for the time at which the roll's clip
        /// calls OnDodgeMortal times Invincible.
        /// </summary>
        [HarmonyPatch]
        private static class Roll
        {
            private static RollFactors? _roll;
            private static float _start, _invincible;
            private static bool _playing;

            private static RollFactors Factors(Player p)
            {
                var s = RebirthConfig.Settings;
                return EquipLoad.Roll(EquipLoad.Classify(LoadTracker.Current(p), LoadTracker.Max(), s), s);
            }

            [HarmonyPrefix, HarmonyPatch(typeof(Player), "Dodge")]
            private static bool Queue(Player __instance)
            {
                if (!Local(__instance) || Factors(__instance).CanRoll) return true;
                __instance.Message(MessageHud.MessageType.Center, "Too heavy to roll");
                return false;
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
            private static void Stamina(Player __instance, ref float __result)
            {
                if (Local(__instance)) __result *= (float)Factors(__instance).Stamina;
            }

            [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdateDodge")]
            private static void Before(Player __instance, out bool __state) => __state = __instance.m_dodgeInvincible;

            /// <summary>Where the roll's clip calls OnDodgeMortal, in seconds at speed 1; -1 before its clip plays.</summary>
            private static float MortalAt(Player p) =>
                p.m_animator.GetCurrentAnimatorClipInfo(0).SelectMany(c => c.clip.events)
                    .FirstOrDefault(e => e.functionName == "OnDodgeMortal")?.time ?? -1f;

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdateDodge")]
            private static void After(Player __instance, bool __state)
            {
                if (!Local(__instance)) return;
                if (!__state && __instance.m_dodgeInvincible)
                {
                    _roll = Factors(__instance);
                    _start = UnityEngine.Time.time;
                    _invincible = -1f;
                    _playing = false;
                    __instance.m_zanim.SetSpeed((float)_roll.Value.Speed);
                }
                if (_roll == null) return;
                if (__instance.InDodge()) _playing = true;
                else if (_playing)
                {
                    _roll = null;
                    __instance.m_dodgeInvincible = false;
                    __instance.m_zanim.SetSpeed(1f);
                    return;
                }
                float mortal = _invincible < 0 ? MortalAt(__instance) : -1f;
                if (mortal >= 0) _invincible = mortal * (float)_roll.Value.Invincible;
                if (_invincible >= 0 && UnityEngine.Time.time - _start >= _invincible) __instance.m_dodgeInvincible = false;
            }

            /// <summary>The event comes at the mortal time over Speed; it waits when Invincible asks for longer.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDodgeMortal")]
            private static bool Mortal(Player __instance) =>
                _roll == null || _invincible < 0 || __instance != Player.m_localPlayer || _roll.Value.Invincible * _roll.Value.Speed <= 1;

            [HarmonyPrefix, HarmonyPatch(typeof(Character), "AddRootMotion")]
            private static void Move(Character __instance, ref UnityEngine.Vector3 vel)
            {
                if (_roll != null && __instance == Player.m_localPlayer) vel *= (float)_roll.Value.Distance;
            }
        }
    }
}
