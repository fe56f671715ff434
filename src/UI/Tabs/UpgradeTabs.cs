/*
 * Registers the Flask tab of the Echo shop, with one purchase row each for extra charges and for
 * potency, showing the current value and the next value capped at its configured maximum.
 */
using Rebirth.Core;
using Rebirth.EchoLevel;
using UnityEngine;

namespace Rebirth.UI.Tabs
{
    public static class UpgradeTabs
    {
        public static void Register()
        {
            // Flask tab.
            EchoShop.AddTab("Flask", content =>
            {
                BalanceSettings s = RebirthConfig.Settings;
                RebirthState r = Wallet.State;
                int charges = r.MaxCharges(s);
                double potency = r.Potency(s);

                ShopRows.Row(content, 0, "Charge",
                    $"{charges} charges, next {System.Math.Min(charges + 1, s.FlaskMaxCharges)} (max {s.FlaskMaxCharges})",
                    Purchase.FlaskCharge);
                // Potency is a fraction shown as a percentage: 0.30 with a step of 0.05 and a max
                // of 0.5 reads "heals 30%, next 35%"; at the cap, next equals current.
                ShopRows.Row(content, 1, "Potency",
                    $"heals {potency * 100:0}% of max HP, next {System.Math.Min(potency + s.PotencyStep, s.PotencyMax) * 100:0}%",
                    Purchase.FlaskPotency);
            });
        }
    }
}
