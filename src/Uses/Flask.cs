/*
 * Drinks the Echo Flask for the local player when the configured key is pressed. A one-second
 * cooldown and a busy check gate each press. A charge is removed from Wallet.State and saved
 * before healing starts. The heal, max health times Potency, is spread over a coroutine in equal
 * ticks.
 */
using System.Collections;
using UnityEngine;

namespace Rebirth.Uses
{
    /// <summary>
    /// Echo Flask: on the flask key, spends a charge and heals a share of max health over about a
    /// second. No drinking while dead, in a cutscene, teleporting, or while a UI owns the keyboard.
    /// </summary>
    public class Flask : MonoBehaviour
    {
        private void Update()
        {
            Player me = Player.m_localPlayer;
            // Nothing happens until the wallet state is loaded.
            if (me == null || !Wallet.Ready || Time.time < _readyAt) return;
            if (!RebirthConfig.FlaskKey.Value.IsDown() || Busy(me)) return;
            // The cooldown starts before the empty check, so the empty message also appears at
            // most once a second.
            _readyAt = Time.time + Cooldown;

            var st = Wallet.State;
            if (st.FlaskLeft <= 0)
            {
                me.Message(MessageHud.MessageType.Center, "The Echo Flask is empty");
                return;
            }
            // Saved immediately, so the spent charge persists even if the heal is cut short.
            st.FlaskLeft--;
            Wallet.Save();
            // Example: max health 200 and potency 0.4 give 80, healed as 20 per tick.
            float total = me.GetMaxHealth() * (float)st.Potency(RebirthConfig.Settings);
            StartCoroutine(Heal(me, total));
            me.Message(MessageHud.MessageType.TopLeft, "Echo Flask (" + st.FlaskLeft + " left)");
        }

        /// <summary>
        /// True while any menu, text field, chat or shop holds input, or the player cannot act, so
        /// the key press is ignored.
        /// </summary>
        private static bool Busy(Player p)
            => p.IsDead() || p.InCutscene() || p.IsTeleporting()
               || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
               || (Chat.instance != null && Chat.instance.HasFocus()) || InventoryGui.IsVisible()
               || StoreGui.IsVisible() || Rebirth.UI.EchoShop.IsOpen || Minimap.IsOpen();

        private const int Ticks = 4;                      // four beats over the ~1 s quaff
        private const float Duration = 1.0f;
        private const float Cooldown = 1.0f;
        private float _readyAt;

        /// <summary>A death refills the flask, so the character respawns with every charge.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
        private static class RefillOnDeath
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Wallet.Ready) return;
                Wallet.State.FlaskLeft = Wallet.State.MaxCharges(RebirthConfig.Settings);
                Wallet.Save();
            }
        }

        private static IEnumerator Heal(Player p, float total)
        {
            for (int i = 0; i < Ticks; i++)
            {
                if (p == null || p.IsDead()) yield break; // charge is not refunded
                // The second argument is true only on the first tick, which shows the heal text
                // once rather than four times.
                p.Heal(total / Ticks, i == 0);            // only the first beat shows the heal text
                yield return new WaitForSeconds(Duration / Ticks);
            }
        }
    }
}
