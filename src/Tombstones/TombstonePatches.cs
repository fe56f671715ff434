/*
 * Harmony patches that tie the game's graves to the Echo economy. When the local player's grave is
 * set up, the death yield held in Pending is written into the grave's ZDO with the current life
 * number and recorded in MarkLedger. If the death left no grave, one is spawned so the yield has
 * somewhere to live. Hover and Interact let the owner take stored Echoes, pay a one-time toll that
 * is recorded on the ZDO before the grave opens, or sacrifice the grave for a reward behind a
 * cooldown and a confirming second press. An itemless grave that still holds Echoes is kept from
 * despawning.
 */
using System;
using HarmonyLib;
using Rebirth.Core;
using Rebirth.Mark;
using UnityEngine;

namespace Rebirth.Tombstones
{
    public static class TombstonePatches
    {
        // Creation records placement and the exact death yield.
        [HarmonyPatch(typeof(TombStone), "Setup")]
        private static class OnGraveCreated
        {
            private static void Postfix(TombStone __instance, long ownerUID)
            {
                // Acts only on the local player's own valid grave; NewestTomb is updated even when
                // there is no pending yield.
                if (!Wallet.Ready || ownerUID != Game.instance.GetPlayerProfile().GetPlayerID()
                    || !TombstonePatches.Valid(__instance)) return;

                RebirthState state = Wallet.State;
                ZDO zdo = __instance.m_nview.GetZDO();
                // This text form of the ZDO id is the key MarkLedger receives here and again in
                // TakeEchoes.
                string marker = MarkIds.ToText(zdo.m_uid);
                state.NewestTomb = marker;

                if (TombstonePatches.Pending != null)
                {
                    DeathDrop drop = TombstonePatches.Pending.Value;
                    // Pending is consumed on first use, so a second grave never receives the same
                    // yield.
                    TombstonePatches.Pending = null;
                    zdo.Set(TombstonePatches.EchoesKey, drop.Echoes);
                    zdo.Set(TombstonePatches.XpKey, drop.Xp);
                    zdo.Set(TombstonePatches.LifeKey, state.Rebirths);    // this life, for crediting
                    MarkLedger.Placed(state, marker, drop);
                }

                Wallet.Save();
            }
        }

        // When the death left no grave, one is placed to hold the yield.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class GraveForEchoesOnly
        {
            private static void Postfix(Player __instance)
            {
                // A Pending value that is still set at this point means no grave was set up for
                // this death. Calling Setup below goes through OnGraveCreated, which stores the
                // yield.
                if (TombstonePatches.Pending == null || __instance != Player.m_localPlayer
                    || __instance.m_tombstone == null) return;

                GameObject grave = UnityEngine.Object.Instantiate(__instance.m_tombstone,
                    __instance.GetCenterPoint(), __instance.transform.rotation);
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                grave.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
                // Cleared again in case the Setup postfix returned early, so nothing carries over
                // to a later death.
                TombstonePatches.Pending = null;
            }
        }

        /// <summary>
        /// Returning false skips the game's despawn check. That happens only for a valid grave with
        /// no items but with stored Echoes.
        /// </summary>
        [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
        private static class KeepWhileHoldingEchoes
        {
            // An empty grave that still holds Echoes is not despawned.
            private static bool Prefix(TombStone __instance) =>
                !TombstonePatches.Valid(__instance)
                || TombstonePatches.Items(__instance) > 0
                || TombstonePatches.StoredEchoes(__instance) <= 0L;
        }

        // Own grave's hover line: Use takes the Echoes and opens the grave once its
        // toll is paid; Alt+Use sacrifices a grave that still has items.
        [HarmonyPatch(typeof(TombStone), "GetHoverText")]
        private static class Hover
        {
            private static void Postfix(TombStone __instance, ref string __result)
            {
                if (!TombstonePatches.Valid(__instance) || !Wallet.Ready)
                    return;

                long echoes = TombstonePatches.StoredEchoes(__instance);
                int items = TombstonePatches.Items(__instance);
                // A grave with nothing of ours keeps the game's own hover text.
                if (items == 0 && echoes <= 0L) return;

                string original = __instance.m_text + " " + __instance.GetOwnerName();
                if (!__instance.IsOwner())
                {
                    __result = Localization.instance.Localize(original + "\n<color=#a0a0a0>Bound to its owner</color>");
                    return;
                }

                BalanceSettings s = RebirthConfig.Settings;
                string line = original;
                if (echoes > 0L)
                    line += string.Format("\n<color=#c8e6ff>Holds {0:N0} Echoes</color>", echoes);

                string action;
                if (items == 0)
                    action = "Take Echoes";
                else if (TombstonePatches.Paid(__instance))
                    action = "$piece_container_open";
                else
                {
                    // Affordability counts the grave's own Echoes, because Use takes them before
                    // paying. For example, a wallet of 100 plus a grave of 50 covers a toll of
                    // 120.
                    long toll = Tombstone.Toll(TombstonePatches.Value(__instance), Wallet.Tier, s);
                    bool affordable = Wallet.State.Echoes + echoes >= toll;
                    action = "Recover (toll "
                        + (affordable ? toll.ToString("N0") : $"<color=#e05050>{toll:N0}</color>")
                        + " Echoes)";
                }

                line += "\n[<color=yellow><b>$KEY_Use</b></color>] " + action;

                // The figure shown is the stored Echoes plus the reward, matching the total that
                // Sacrifice reports.
                long sacrifice = echoes + (items > 0
                    ? Tombstone.SacrificeReward(TombstonePatches.Value(__instance), Wallet.Tier, s)
                    : 0L);
                if (items > 0)
                    line += string.Format("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Sacrifice (+{0:N0} Echoes)", sacrifice);

                // Localize resolves the $KEY_ and $piece tokens in the line.
                __result = Localization.instance.Localize(line);
            }
        }

        // A tap on your own grave takes its Echoes, then opens it once the toll is paid.
        // NEVER block hold-use - that locks the player out of their own items.
        [HarmonyPatch(typeof(TombStone), "Interact")]
        private static class Use
        {
            /// <summary>
            /// Returning true lets the game's Interact run. Returning false skips it and uses
            /// __result as the result.
            /// </summary>
            private static bool Prefix(TombStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (hold || !Wallet.Ready || !TombstonePatches.Valid(__instance) || !(character is Player player)
                    || player != Player.m_localPlayer) return true;

                int items = TombstonePatches.Items(__instance);
                // An empty grave holding no Echoes is left to the game's handling.
                if (items == 0 && TombstonePatches.StoredEchoes(__instance) <= 0L)
                    return true;

                if (!__instance.IsOwner())
                {
                    player.Message(MessageHud.MessageType.Center, "Bound to " + __instance.GetOwnerName());
                    __result = false;
                    return false;
                }

                // Alt + tap: sacrifice. Bypasses the toll entirely.
                if (alt && items > 0)
                {
                    __result = TombstonePatches.Sacrifice(__instance, player);
                    return false;
                }

                // Echoes are taken on every tap before the toll, so they count toward paying it.
                TombstonePatches.TakeEchoes(__instance, player);
                // A grave holding only Echoes has nothing to open, so the tap ends here.
                if (items == 0) { __result = true; return false; }

                // Paid bodies open plainly, and every later visit is free.
                // Unpaid, you cannot open the body at all.
                if (!TombstonePatches.Paid(__instance) && !TombstonePatches.PayToll(__instance, player))
                { __result = false; return false; }
                // Lets the game open the container.
                return true;
            }
        }

        /// <summary>
        /// GraveRemote reads these same keys on the server side.
        /// </summary>
        internal const string EchoesKey = "rebirth_echoes";
        internal const string XpKey = "rebirth_xp";
        internal const string LifeKey = "rebirth_life";
        /// <summary>
        /// GraveRemote declares the same string separately, so the two values must match.
        /// </summary>
        private const string PaidKey = "rebirth_paid";

        /// <summary>
        /// Only one grave at a time can be armed for a sacrifice; _sacrificeUntil is the Time.time
        /// when the arming runs out.
        /// </summary>
        private static ZDOID _sacrificeArmed = ZDOID.None;
        private static float _sacrificeUntil;

        // For crediting the yield, not for paying the toll. Cleared on creation.
        internal static DeathDrop? Pending;

        /// <summary>
        /// Unix seconds, the same scale as LastSacrificeUnix.
        /// </summary>
        private static long Now => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // nview is gone once the grave finishes despawning; any late patched call
        // must see that rather than dereference it.
        private static bool Valid(TombStone t) => t.m_nview != null && t.m_nview.IsValid();

        private static bool Paid(TombStone t) => t.m_nview.GetZDO().GetBool(PaidKey, false);
        private static long StoredEchoes(TombStone t) => t.m_nview.GetZDO().GetLong(EchoesKey, 0L);
        private static long StoredXp(TombStone t) => t.m_nview.GetZDO().GetLong(XpKey, 0L);
        private static int Items(TombStone t) => t.m_container.GetInventory().NrOfItems();
        /// <summary>
        /// Recomputed from the grave's current contents on every call.
        /// </summary>
        private static double Value(TombStone t) => RecipeBook.ValueOf(t.m_container.GetInventory());

        // Echoes to this character. XP credit is gated on the grave's life stamp,
        // so a grave from an earlier life gives no XP.
        private static long TakeEchoes(TombStone t, Player p)
        {
            long echoes = StoredEchoes(t), xp = StoredXp(t);
            if (echoes <= 0L && xp <= 0L) return 0L;

            ZDO zdo = t.m_nview.GetZDO();
            // Ownership is claimed before the stored values are zeroed. If the ledger then
            // refuses, the values stay zeroed and nothing is credited.
            t.m_nview.ClaimOwnership();
            zdo.Set(EchoesKey, 0L);
            zdo.Set(XpKey, 0L);
            if (!MarkLedger.TryRecover(Wallet.State, MarkIds.ToText(zdo.m_uid), echoes, xp))
            { p.Message(MessageHud.MessageType.Center, "These Echoes have faded"); return 0L; }

            // XP is added only when the grave's life stamp matches the current Rebirths count; a
            // missing stamp reads as 0.
            if (xp > 0L && SameLife(zdo.GetInt(LifeKey, 0))) Plugin.Xp?.AddExp(xp);

            Wallet.Save();
            p.Message(MessageHud.MessageType.Center, string.Format("Echoes recovered: {0:N0}", echoes));
            return echoes;
        }

        internal static bool SameLife(int stampedLife) =>
            stampedLife == Wallet.State.Rebirths;

        private static bool PayToll(TombStone t, Player p)
        {
            RebirthState s = Wallet.State;
            // The toll is worked out from the grave's contents at the moment of payment.
            long toll = Tombstone.Toll(Value(t), Wallet.Tier, RebirthConfig.Settings);

            if (!Tombstone.TryPay(s, toll))
            {
                p.Message(MessageHud.MessageType.Center,
                    string.Format("The grave asks {0:N0} Echoes (you have {1:N0})", toll, s.Echoes));
                return false;
            }

            t.m_nview.ClaimOwnership();
            // The paid flag lives on the ZDO, so later taps and the shrine's Cost both see it.
            t.m_nview.GetZDO().Set(PaidKey, true);
            Wallet.Save();
            p.Message(MessageHud.MessageType.Center, string.Format("Paid {0:N0} Echoes", toll));
            return true;
        }

        private static bool Sacrifice(TombStone t, Player p)
        {
            BalanceSettings s = RebirthConfig.Settings;
            RebirthState w = Wallet.State;
            ZDOID id = t.m_nview.GetZDO().m_uid;

            if (!Tombstone.CanSacrifice(w, Now, s))
            {
                // Seconds left, turned into minutes with one added: 90 s shows 2 min and 120 s
                // shows 3 min.
                long wait = w.LastSacrificeUnix + s.SacrificeCooldownMin * 60L - Now;
                p.Message(MessageHud.MessageType.Center,
                    string.Format("You can sacrifice again in {0} min", wait / 60 + 1));
                return false;
            }

            // Confirm gate against a left-click slipping through the ALT modifier.
            if (_sacrificeArmed != id || Time.time > _sacrificeUntil)
            {
                _sacrificeArmed = id;
                _sacrificeUntil = Time.time + 3f;
                p.Message(MessageHud.MessageType.Center,
                    "Sacrifice destroys everything in this grave. Press again to confirm.");
                return false;
            }

            _sacrificeArmed = ZDOID.None;
            // The reward is priced before TakeEchoes runs, and the message reports the reward plus
            // the Echoes taken.
            long reward = Tombstone.SacrificeReward(Value(t), Wallet.Tier, s);
            long echoes = TakeEchoes(t, p);
            // The cooldown starts only when a sacrifice is confirmed.
            w.LastSacrificeUnix = Now;
            w.AddEchoes(reward);
            if (w.NewestTomb == MarkIds.ToText(id)) w.NewestTomb = "";
            Wallet.Save();

            t.m_nview.ClaimOwnership();
            // Destroying the networked object also destroys the items inside it.
            ZNetScene.instance.Destroy(t.gameObject);
            p.Message(MessageHud.MessageType.Center, string.Format("Sacrificed: +{0:N0} Echoes", reward + echoes));
            return true;
        }
    }
}
