/*
 * Prices an inventory by caching an ItemValuation that looks up ingredient lists built from the
 * game's recipe database and item tiers from CatalogSync. Callers only use ValueOf. The Valuation
 * getter rebuilds the recipe table and the valuation whenever the ObjectDB instance, the tier
 * table or the settings object has been swapped for another reference.
 */
using System.Collections.Generic;
using Rebirth.Core;
using UnityEngine;

namespace Rebirth.Tombstones
{
    // A grave's value comes from the recipes that craft its items (per quality)
    // together with the item tiers.
    public static class RecipeBook
    {
        /// <summary>
        /// Reused across rebuilds and cleared at the start of each one.
        /// </summary>
        private static readonly Dictionary<string, List<Ingredient>> _recipes = new Dictionary<string, List<Ingredient>>();
        private static ObjectDB _db;
        private static Dictionary<string, int> _tiers;
        private static BalanceSettings _settings;
        private static ItemValuation _valuation;

        public static ItemValuation Valuation
        {
            get
            {
                // These are reference comparisons: replacing a table or a settings object triggers
                // a rebuild, but changing one in place does not.
                if (_valuation != null && _db == ObjectDB.instance
                    && _tiers == CatalogSync.ItemTiers && _settings == RebirthConfig.Settings)
                    return _valuation;

                _db = ObjectDB.instance;
                _tiers = CatalogSync.ItemTiers;
                _settings = RebirthConfig.Settings;
                Build();
                // The lambda captures this local copy, so a later change to _tiers does not affect
                // a valuation that was already built.
                var tiers = _tiers;
                _valuation = new ItemValuation(
                    p => _recipes.TryGetValue(p, out List<Ingredient> r) ? r : null,
                    p => tiers.TryGetValue(p, out int t) ? t : (int?)null,
                    _settings);
                return _valuation;
            }
        }

        // Keyed by the crafted item's prefab name. Quality 1 uses the base amounts
        // per crafted unit; each higher quality adds its per-level amounts.
        private static void Build()
        {
            _recipes.Clear();
            // With no ObjectDB the table stays empty and every lookup returns null.
            if (_db == null) return;

            foreach (Recipe recipe in _db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_resources == null)
                    continue;

                string key = recipe.m_item.gameObject.name;
                if (_recipes.ContainsKey(key)) continue; // first recipe for an item wins

                // Example: a recipe yields 2 units from 6 wood, plus 3 wood per level, with max
                // quality 3. This gives wood 3.0 at quality 1, 3 at quality 2 and 6 at quality 3.
                // Only the base amount is divided by the yield.
                int maxLevel = recipe.m_item.m_itemData.m_shared.m_maxQuality;
                List<Ingredient> list = new List<Ingredient>();
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req?.m_resItem == null) continue;

                    string name = req.m_resItem.gameObject.name;
                    if (req.m_amount > 0)
                        list.Add(new Ingredient(name,
                            req.m_amount / (double)System.Math.Max(1, recipe.m_amount), 1));

                    for (int q = 2; q <= maxLevel; q++)
                        if (req.m_amountPerLevel > 0)
                            list.Add(new Ingredient(name, req.m_amountPerLevel * (q - 1), q));
                }

                _recipes[key] = list;
            }
        }

        public static double ValueOf(Inventory inv)
        {
            if (inv == null) return 0d;

            var v = Valuation;
            double total = 0d;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                total += v.Value(item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                    item.m_quality, item.m_stack);

            return total;
        }
    }
}
