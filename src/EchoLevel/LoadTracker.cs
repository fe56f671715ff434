/*
 * The equip load: what the equipped items weigh by the equip load file (else their own weight),
 * the cap that Fortitude raises, and the line of text the tabs show.
 */
using System.Linq;
using Rebirth.Core;

namespace Rebirth.EchoLevel
{
    public static class LoadTracker
    {
        public static double Load(ItemDrop.ItemData item)
        {
            return CatalogSync.EquipLoad != null && CatalogSync.EquipLoad.Items.TryGetValue(WeaponRules.PrefabOf(item), out var load) ? load : item.m_shared.m_weight;
        }

        public static double Current(Player player) =>
            player == null ? 0 : player.GetInventory().GetEquippedItems().Sum(Load);

        /// <summary>LoadBase plus LoadGrowth times the curve at Fortitude.</summary>
        public static double Max()
        {
            var s = RebirthConfig.Settings;
            return s.LoadBase + s.LoadGrowth * Leveling.Curve(Wallet.State.Attrs[(int)Attr.Fortitude], s);
        }

        public static string Line(double carry, double cap) =>
            $"<color=#ffd173>Load</color>  {carry:0.#} / {cap:0.#}  ({EquipLoad.Classify(carry, cap, RebirthConfig.Settings)})";
    }
}
