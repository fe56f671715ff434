/*
 * Builds the Reforge tab from the local player's equipped items that ReforgeItems.CanReforge
 * accepts, at most seven, one row each. A row shows the current level, the stat bonus now and
 * after the next level, and the next price. A negative NextCost marks a maxed item, shown as Max
 * with a disabled button. Buy rechecks the item and price at click time, charges, raises the level
 * by one, restores durability, saves and refreshes.
 */
using System.Linq;
using Jotunn.Managers;
using Rebirth.Core;
using Rebirth.Reforging;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    /// <summary>
    /// In-game Reforge of equipped gear, one level at a time for Echoes.
    /// Only equipped gear is offered.
    /// </summary>
    public static class ReforgeTab
    {
        public static void Register()
        {
            EchoShop.AddTab("Reforge", content =>
            {
                Player p = Player.m_localPlayer;
                BalanceSettings s = RebirthConfig.Settings;

                // With no local player the list is empty, and the equip hint is shown instead of
                // rows.
                var reforgeable = p == null ? new System.Collections.Generic.List<ItemDrop.ItemData>()
                    : p.GetInventory().GetEquippedItems()
                       .Where(ReforgeItems.CanReforge)
                       .Take(7).ToList();

                if (reforgeable.Count == 0)
                {
                    var gm = GUIManager.Instance;
                    var info = gm.CreateText("Equip a weapon, shield or armor to Reforge it.",
                                             content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                             Vector2.zero, gm.AveriaSerifBold, 18, Color.white, true,
                                             Color.black, 560f, 40f, false).GetComponent<Text>();
                    info.alignment = TextAnchor.MiddleCenter;
                    return;
                }

                for (int i = 0; i < reforgeable.Count; i++)
                {
                    ItemDrop.ItemData item = reforgeable[i];
                    int level = ReforgeItems.LevelOf(item);
                    long price = ReforgeItems.NextCost(item);
                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    // Names over 22 characters are cut to 21 plus an ellipsis, so the shown name
                    // is at most 22 characters.
                    if (name.Length > 22) name = name.Substring(0, 21) + "…";
                    // StatMultiplier returns a factor; subtracting 1 gives the bonus, so 1.15
                    // shows as +15%.
                    string bonus = $"+{(Reforge.StatMultiplier(level, s) - 1) * 100:0}%";
                    string text = price < 0
                        ? $"<color=#ffd173>+{level}</color> {name}  {bonus}"
                        : $"<color=#ffd173>+{level}</color> {name}  {bonus} → +{(Reforge.StatMultiplier(level + 1, s) - 1) * 100:0}%";
                    bool maxed = price < 0;
                    bool canAfford = !maxed && Wallet.State.Echoes >= price;
                    // The price turns red only when the item is not maxed and the wallet is short.
                    ShopRows.RawRow(content, 95f - i * 32f, text,
                                    maxed ? "Max" : $"{price:N0}", !maxed && !canAfford,
                                    maxed ? "Max" : "Reforge", canAfford,
                                    () => Buy(item));
                }
            });
        }

        static void Buy(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            // The row may be stale, so the item must still be in the inventory when clicked.
            if (p == null || !p.GetInventory().ContainsItem(item))
            {
                EchoShop.Refresh();     // item moved or broke since the list was built
                return;
            }
            // The price is read again rather than taken from the row, because the level may have
            // changed since the tab was built.
            long price = ReforgeItems.NextCost(item);
            if (price < 0) { EchoShop.Refresh(); return; }   // maxed
            if (!Shop.Charge(Wallet.State, price))
            {
                p.Message(MessageHud.MessageType.Center, "Not enough Echoes");
                return;
            }
            int next = ReforgeItems.LevelOf(item) + 1;
            ReforgeItems.SetLevel(item, next);
            // The item is repaired to its new maximum durability.
            item.m_durability = item.GetMaxDurability();
            Wallet.Save();
            p.Message(MessageHud.MessageType.Center, $"{Localization.instance.Localize(item.m_shared.m_name)} +{next}");
            EchoShop.Refresh();
        }
    }
}
