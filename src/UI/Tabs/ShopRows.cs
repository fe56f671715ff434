/*
 * Draws the shared shop row of title text, price and button, and runs the costed purchases behind
 * Row. Row asks Shop.Can for the row's state and Shop.Cost for its price. Buy charges through
 * Shop.TryBuy before running the caller's apply callback, and restores a wallet snapshot if that
 * callback fails. RawRow is only the drawing part, called directly by tabs that do their own
 * pricing.
 */
using System;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using Rebirth.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    /// <summary>The one row used by every shop tab: title, detail, price, Buy.</summary>
    public static class ShopRows
    {
        static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.45f);
        static readonly Color Dim = new Color(0.6f, 0.56f, 0.5f);

        public static void Row(RectTransform content, int index, string title,
                               string detail, Purchase p, Func<bool> apply = null,
                               string notEligible = "-")
        {
            BalanceSettings s = RebirthConfig.Settings;
            RebirthState w = Wallet.State;
            int tier = Wallet.Tier;
            // Rows are 48 units apart from y 85, so indexes 0, 1 and 2 sit at 85, 37 and -11.
            float y = 85f - index * 48f;

            // Without an XP system, the level passed to Shop.Can is 0.
            BuyResult why = Shop.Can(p, w, tier, s, Plugin.Xp?.Level ?? 0);
            // At the cap both price and button read Max; NotEligible shows the caller's
            // notEligible label, which defaults to '-'.
            string price = why == BuyResult.AtCap ? "Max" : $"{Shop.Cost(p, w, tier, s):N0}";
            string label = why == BuyResult.NotEligible ? notEligible
                         : why == BuyResult.AtCap ? "Max" : "Buy";
            RawRow(content, y, $"<color=#ffd173>{title}</color>  {detail}", price,
                   why == BuyResult.NotEnoughEchoes, label, why == BuyResult.Ok,
                   () => Buy(p, apply));
        }

        public static void RawRow(RectTransform content, float y, string text, string price,
                                  bool priceRed, string label, bool enabled, Action onClick)
        {
            var mgr = GUIManager.Instance;
            // A disabled row loses its opening and closing colour tags, so the whole text takes
            // the dim colour.
            if (!enabled) text = Regex.Replace(text, @"</?color[^>]*>", "");
            // Right column mirrors the left text limit (-105 + 360) so rich text
            // and the button never sit under each other.
            var txt = mgr.CreateText(text, content, Mid, Mid, new Vector2(-105f, y), mgr.AveriaSerifBold,
                                     17, enabled ? Color.white : Dim, true, Color.black, 360f, 40f, false).GetComponent<Text>();
            txt.alignment = TextAnchor.MiddleLeft;
            txt.supportRichText = true;
            // The price is red when the caller says so, otherwise gold when enabled and dim when
            // not.
            mgr.CreateText(price, content, Mid, Mid, new Vector2(140f, y), mgr.AveriaSerifBold,
                           17, priceRed ? new Color(1f, 0.35f, 0.3f) : (enabled ? Gold : Dim), true,
                           Color.black, 110f, 40f, false).GetComponent<Text>().alignment = TextAnchor.MiddleRight;
            var button = mgr.CreateButton(label, content, Mid, Mid, new Vector2(245f, y), 80f, 32f).GetComponent<Button>();
            button.interactable = enabled;
            if (!enabled)
            {
                foreach (var t in button.GetComponentsInChildren<Text>(true))
                {
                    t.color = Dim;
                }
            }
            // Unlike LevelUpTab's Btn, this does not refresh; each onClick passed here refreshes
            // on its own when needed.
            button.onClick.AddListener(() => onClick());
        }

        static void Buy(Purchase p, Func<bool> apply)
        {
            Player pl = Player.m_localPlayer;
            // A costed purchase first, the effect second. If the effect fails
            // the spend is put back - no Echoes may go missing for nothing.
            var snapshot = Wallet.State.ToDictionary();

            BuyResult r = Shop.TryBuy(p, Wallet.State, Wallet.Tier, RebirthConfig.Settings,
                                      Plugin.Xp?.Level ?? 0);
            // apply runs only after a successful charge; a null apply means the charge alone is
            // the whole purchase.
            if (r == BuyResult.Ok && apply != null && !SafeApply(apply))
            {
                Wallet.Restore(snapshot);
                if (pl != null) pl.Message(MessageHud.MessageType.Center, "Unavailable right now");
                EchoShop.Refresh();
                return;
            }

            if (r == BuyResult.Ok)
            {
                // Saved only on Ok, so a refused or undone purchase writes nothing.
                Wallet.Save();
                if (pl != null) pl.UpdateFood(0f, true);  // food max follows Fortitude
            }
            else if (pl != null)
            {
                pl.Message(MessageHud.MessageType.Center, r == BuyResult.NotEnoughEchoes ? "Not enough Echoes" : "Not available");
            }
            EchoShop.Refresh();
        }

        static bool SafeApply(Func<bool> apply)
        {
            // An exception is logged and counted as failure, so Buy restores the wallet instead of
            // keeping the charge.
            try { return apply(); }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("Echo Shop purchase undone: " + ex.Message);
                return false;
            }
        }
    }
}
