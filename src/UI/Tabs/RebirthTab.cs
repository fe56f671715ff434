/*
 * Builds the Rebirth tab from three ShopRows.Row entries, each pairing a Purchase kind with an
 * apply callback that runs after the charge. When Plugin.Xp is missing, unavailable or cannot
 * reset, only a note and the Buy back row are drawn, with that row moved to index 0. A callback
 * that returns false or throws has its charge undone by ShopRows.
 */
using Jotunn.Managers;
using Rebirth.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    /// <summary>
    /// The Rebirth, Respec and Buy back flow that lived on the old shop tabs,
    /// in the Echo Shop. Rebirth and Respec need EpicMMO.
    /// Buy back holds the XP of the last death; buying it restores the XP.
    /// </summary>
    public static class RebirthTab
    {
        public static void Register()
        {
            EchoShop.AddTab("Rebirth", content =>
            {
                Integration.IXpSystem xp = Plugin.Xp;
                // Rebirth and Respec need all three conditions; Buy back needs only Available,
                // which its own callback checks.
                if (xp == null || !xp.Available || !xp.CanReset)
                {
                    var gm = GUIManager.Instance;
                    var info = gm.CreateText("Rebirth and respec need EpicMMO.",
                                             content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                             Vector2.zero, gm.AveriaSerifBold, 18, Color.white, true,
                                             Color.black, 560f, 40f, false).GetComponent<Text>();
                    info.alignment = TextAnchor.MiddleCenter;
                    BuyBackRow(content, 0);
                    return;
                }

                BalanceSettings s = RebirthConfig.Settings;
                RebirthState w = Wallet.State;

                // The final argument is the button label shown when Shop.Can reports NotEligible,
                // here the minimum level.
                ShopRows.Row(content, 0, "Rebirth",
                    $"{w.Rebirths}/{s.RebirthMaxStacks}  +{s.RebirthHp * 100:0}% HP/stam, +{s.RebirthIncome * 100:0}% Echoes",
                    Purchase.Rebirth, () =>
                    {
                        xp.ResetToLevelOne();
                        // The returned XP was bought back; it cannot be bought
                        // again when the player dies in the level 1 they asked for.
                        Wallet.State.LostXp = 0;
                        Wallet.State.LostXpBuyable = false;
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Reborn");
                        return true;
                    }, $"Lv {s.RebirthMinLevel}");

                ShopRows.Row(content, 1, "Respec", "refund all EpicMMO points", Purchase.Respec, () =>
                {
                    xp.ResetPoints();
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Points refunded");
                    return true;
                });

                BuyBackRow(content, 2);
            });
        }

        static void BuyBackRow(RectTransform content, int index)
        {
            RebirthState w = Wallet.State;
            // Only the detail text depends on LostXpBuyable; eligibility and price come from
            // Shop.Can and Shop.Cost for Purchase.BuyBack.
            string detail = w.LostXpBuyable ? $"the {w.LostXp:N0} XP your lost Echoes held" : "no lost XP to buy back";
            ShopRows.Row(content, index, "Buy back", detail, Purchase.BuyBack, () =>
            {
                Integration.IXpSystem xp = Plugin.Xp;
                // Returning false makes ShopRows restore the wallet snapshot, so the Echoes come
                // back when no XP can be added.
                if (xp == null || !xp.Available) return false;
                xp.AddExp(Wallet.State.LostXp);
                // LostXp is zeroed after adding, so the same XP is not granted twice.
                Wallet.State.LostXp = 0;
                return true;
            }, "None");
        }
    }
}
