/*
 * Which equipped items can be reforged, the level kept in an item's custom data and the price of
 * its next level. The price weighs the item's EpicLoot rarity where that mod is loaded; it is
 * found at run time, as EpicMMO is.
 */
using System;
using System.Linq;
using System.Reflection;
using Rebirth.Core;
using Rebirth.EchoLevel;
using Rebirth.Tombstones;

namespace Rebirth.Reforging
{
    public static class ReforgeItems
    {
        private static readonly ItemDrop.ItemData.ItemType[] Gear =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
        };

        private static MethodInfo _hasRarity, _rarity;
        private static bool _looked;

        public static bool CanReforge(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_useDurability && Gear.Contains(item.m_shared.m_itemType)
            && !RebirthConfig.ReforgeBlocked.Contains(WeaponRules.PrefabOf(item));

        public static int LevelOf(ItemDrop.ItemData item) =>
            Reforge.Level(item.m_customData.TryGetValue(Reforge.Key, out var stored) ? stored : null);

        public static void SetLevel(ItemDrop.ItemData item, int level) => item.m_customData[Reforge.Key] = Reforge.Store(level);

        /// <summary>EpicLoot's rarity index (0 Magic .. 4 Mythic), or -1 without the mod or for a plain item.</summary>
        public static int Rarity(ItemDrop.ItemData item)
        {
            if (!_looked)
            {
                _looked = true;
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("EpicLoot.ItemDataExtensions", false))
                    .FirstOrDefault(t => t != null);
                _hasRarity = type?.GetMethod("HasRarity", new[] { typeof(ItemDrop.ItemData) });
                _rarity = type?.GetMethod("GetRarity", new[] { typeof(ItemDrop.ItemData) });
            }
            var args = new object[] { item };
            return _hasRarity != null && _rarity != null && (bool)_hasRarity.Invoke(null, args) ? Convert.ToInt32(_rarity.Invoke(null, args)) : -1;
        }

        /// <summary>Echoes for the next level, or -1 at the cap.</summary>
        public static long NextCost(ItemDrop.ItemData item)
        {
            string prefab = WeaponRules.PrefabOf(item);
            int? tier = CatalogSync.ItemTiers != null && CatalogSync.ItemTiers.TryGetValue(prefab, out var t) ? t : (int?)null;
            return Reforge.Cost(RecipeBook.Valuation.Value(prefab, 1, 1), Reforge.ItemTier(tier, Wallet.Tier), LevelOf(item),
                Rarity(item), RebirthConfig.Settings);
        }

        private static float Stat(ItemDrop.ItemData item) => (float)Reforge.StatMultiplier(LevelOf(item), RebirthConfig.Settings);

        /// <summary>A reforge level raises damage, armor, block power and max durability, each on its long form.</summary>
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
        private static class Damage
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) => __result.Modify(Stat(__instance));
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", typeof(int), typeof(float))]
        private static class Armor
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result) => __result *= Stat(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", typeof(int), typeof(float))]
        private static class Block
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result) => __result *= Stat(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", typeof(int))]
        private static class Durability
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result) =>
                __result *= (float)Reforge.DurabilityMultiplier(LevelOf(__instance), RebirthConfig.Settings);
        }
    }
}
