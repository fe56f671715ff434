/*
 * Stand-in for the EpicLoot mod, which can't be had here; holds only what the plugin asks of it:
 * an item's rarity, which the mod keeps in the item's custom data.
 */
using System;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public static class ItemDataExtensions
    {
        private const string Key = "EpicLoot.Rarity";

        public static bool HasRarity(this ItemDrop.ItemData itemData) =>
            itemData.m_customData.TryGetValue(Key, out var v) && Enum.IsDefined(typeof(ItemRarity), v);

        public static ItemRarity GetRarity(this ItemDrop.ItemData itemData) =>
            itemData.HasRarity() ? (ItemRarity)Enum.Parse(typeof(ItemRarity), itemData.m_customData[Key])
                : throw new InvalidOperationException("The item has no rarity.");
    }
}
