/*
 * Values an item in Echoes. A material with a known tier is worth MaterialH hours of that tier's
 * income a unit; a crafted item is worth its recipe's ingredients up to the quality it has. An
 * item that is neither is worth nothing.
 */
using System;
using System.Collections.Generic;

namespace Rebirth.Core
{
    /// <summary>One line of a recipe: Amount of Prefab, needed for the given Quality.</summary>
    public class Ingredient
    {
        public string Prefab { get; }
        public double Amount { get; }
        public int Quality { get; }

        public Ingredient(string prefab, double amount, int quality)
        {
            Prefab = prefab;
            Amount = amount;
            Quality = quality;
        }
    }

    public class ItemValuation
    {
        /// <summary>Recipes nest only a few levels; this stops a recipe loop.</summary>
        private const int MaxDepth = 8;
        private readonly Func<string, List<Ingredient>> _recipe;
        private readonly Func<string, int?> _tier;
        private readonly BalanceSettings _s;

        public ItemValuation(Func<string, List<Ingredient>> recipe, Func<string, int?> tier, BalanceSettings s)
        {
            _recipe = recipe;
            _tier = tier;
            _s = s;
        }

        /// <summary>Value of a stack of this prefab at this quality.</summary>
        public double Value(string prefab, int quality, int stack) => Unit(prefab, quality, 0) * Math.Max(0, stack);

        private double Unit(string prefab, int quality, int depth)
        {
            if (prefab == null || depth > MaxDepth) return 0;
            var recipe = _recipe(prefab);
            if (recipe == null)
            {
                int? tier = _tier(prefab);
                return tier.HasValue
                    ? _s.MaterialH * _s.IncomePerHour[Balance.ClampTier(tier.Value, _s)] * _s.EchoScale
                    : 0;
            }
            double total = 0;
            foreach (var ing in recipe)
                if (ing.Quality <= Math.Max(1, quality)) total += ing.Amount * Unit(ing.Prefab, 1, depth + 1);
            return total;
        }
    }
}
