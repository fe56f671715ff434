/*
 * Builds the Merchant tab from the synced merchant list. Entries whose unlock keys are set in the
 * world are matched to game prefabs, capped at seven, and drawn as ShopRows rows priced by
 * Balance.Price from each item's Hours and the wallet tier. Buying checks inventory room, charges
 * the wallet, adds the items, saves and refreshes the shop.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Rebirth.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    /// <summary>
    /// Boss trophies traded for items at fixed prices. Sales order syncs from
    /// the server; the same list opens on every client.
    /// </summary>
    public static class MerchantTab
    {
        /// <summary>
        /// Prefab names already reported missing. Without this a missing item
        /// is reported on every shop open for the rest of the session.
        /// </summary>
        static readonly HashSet<string> Reported = new HashSet<string>();

        public static void Register()
        {
            EchoShop.AddTab("Merchant", content =>
            {
                BalanceSettings s = RebirthConfig.Settings;
                RebirthState w = Wallet.State;
                int tier = Wallet.Tier;

                // Eligibility is the boss kill and nothing else - no extra gate.
                // Misnamed or missing prefabs are skipped, not fatal.
                var buyable = Catalog.Available(CatalogSync.Merchant, k => ZoneSystem.instance.GetGlobalKey(k))
                                     .Select(n => new { m = n, go = Prefab(n.Prefab) })
                                     .Where(x => x.go != null)
                                     .Take(7)
                                     .ToList();

                // Shown when nothing is unlocked or every unlocked prefab is missing; the note
                // then replaces all rows.
                if (buyable.Count == 0)
                {
                    var gm = GUIManager.Instance;
                    var info = gm.CreateText("Nothing for sale yet. Defeat bosses to unlock more.",
                                             content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                             Vector2.zero, gm.AveriaSerifBold, 18, Color.white, true,
                                             Color.black, 560f, 40f, false).GetComponent<Text>();
                    info.alignment = TextAnchor.MiddleCenter;
                    return;
                }

                // Rows step down 32 units from y 95, so the seven-row cap puts the last row at
                // -97.
                for (int i = 0; i < buyable.Count; i++)
                {
                    MerchantItem item = buyable[i].m;
                    GameObject go = buyable[i].go;
                    long price = Balance.Price(item.Hours, tier, s);
                    // The display name is the prefab's ItemDrop shared name, localized.
                    string name = Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    // The click lambda captures this build's item, prefab and price, so a purchase
                    // pays the price that row shows.
                    ShopRows.RawRow(content, 95f - i * 32f, $"<color=#ffd173>{item.Amount}x</color> {name}",
                                    $"{price:N0}", w.Echoes < price, "Buy", w.Echoes >= price,
                                    () => Buy(item, go, price));
                }
            });
        }

        /// <summary>A prefab by name, or null when the game does not have it.</summary>
        static GameObject Prefab(string name)
        {
            // Without an ObjectDB there is no lookup, and the name is treated as missing.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // HashSet.Add returns false for a name already present, so each missing name is logged
            // once per session.
            if (go == null && Reported.Add(name))
            {
                Plugin.Log.LogInfo($"Merchant item '{name}' is not in this game; it is hidden.");
            }
            return go;
        }

        static void Buy(MerchantItem item, GameObject go, long price)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            // Room is checked before charging, so a full inventory never costs Echoes.
            if (!inv.CanAddItem(go, item.Amount))
            {
                p.Message(MessageHud.MessageType.Center, "Your inventory is full");
                return;
            }
            // When Charge refuses, nothing is added and nothing is saved.
            if (!Shop.Charge(Wallet.State, price))
            {
                p.Message(MessageHud.MessageType.Center, "Not enough Echoes");
                return;
            }
            inv.AddItem(go, item.Amount);
            Wallet.Save();
            EchoShop.Refresh();
        }
    }
}
