/*
 * Stand-in for the EpicLoot mod, which can't be had here; holds only the lookup the plugin makes:
 * an item's rarity, kept in the item's custom data by the mod.
 */
using System.Globalization;

namespace EpicLoot
{
    public static class MagicItems
    {
        public const string RarityKey = "EpicLoot.Rarity";

        /// <summary>0 Magic, 1 Rare, 2 Epic, 3 Legendary, 4 Mythic; -1 for an item that is not magic.</summary>
        public static int GetRarity(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(RarityKey, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : -1;
    }
}
