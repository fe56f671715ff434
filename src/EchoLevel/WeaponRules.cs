/*
 * Judges an item against the character's Echo Level: its damage family from its skill, its rule
 * from the scaling file over the built-in families with item overrides on top, its tier from the
 * rule, the item tier list or a guess from the game's weapons, and from those the requirement and
 * the three multipliers of WeaponScaling. Rules and tiers are cached per item; Reset drops them.
 */
using System.Collections.Generic;
using System.Linq;
using Rebirth.Core;

namespace Rebirth.EchoLevel
{
    /// <summary>One item judged against the current attributes.</summary>
    public class Evaluation
    {
        public Attr Attribute;
        public string Letter;
        public int Requirement;
        public bool Met, IsShield;
        public double Damage, Stamina, Block;
    }

    public static class WeaponRules
    {
        /// <summary>Rule and tier by prefab name; a null rule means the item has no requirement.</summary>
        private static readonly Dictionary<string, (ScalingRule Rule, int Tier)> _cache = new Dictionary<string, (ScalingRule, int)>();
        private static Dictionary<int, double> _medians;

        public static void Reset()
        {
            _cache.Clear();
            _medians = null;
        }

        internal static string PrefabOf(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

        /// <summary>The damage family: the skill's name, Shield for blocking and Magic for either magic.</summary>
        public static string Family(ItemDrop.ItemData item)
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return "Shield";
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Blocking: return "Shield";
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return "Magic";
                default: return item.m_shared.m_skillType.ToString();
            }
        }

        /// <summary>Per-tier median damage of the game's weapons whose tier the item tier list knows.</summary>
        private static Dictionary<int, double> Medians()
        {
            if (_medians != null) return _medians;
            var tiers = CatalogSync.ItemTiers ?? new Dictionary<string, int>();
            var weapons = (ObjectDB.instance?.m_items ?? new List<UnityEngine.GameObject>())
                .Select(go => (go.name, drop: go.GetComponent<ItemDrop>()))
                .Where(x => x.drop != null && x.drop.m_itemData.IsWeapon() && tiers.ContainsKey(x.name));
            return _medians = weapons.GroupBy(x => tiers[x.name])
                .ToDictionary(g => g.Key, g => WeaponScaling.Median(g.Select(x => (double)x.drop.m_itemData.m_shared.m_damages.GetTotalDamage())));
        }

        private static (ScalingRule Rule, int Tier) RuleOf(ItemDrop.ItemData item, BalanceSettings s)
        {
            string prefab = PrefabOf(item);
            if (_cache.TryGetValue(prefab, out var hit)) return hit;
            var families = WeaponScaling.DefaultFamilies;
            foreach (var kv in CatalogSync.Scaling?.Families ?? new Dictionary<string, ScalingRule>()) families[kv.Key] = kv.Value;
            families.TryGetValue(Family(item), out var fam);
            ScalingRule over = null;
            CatalogSync.Scaling?.Overrides?.TryGetValue(prefab, out over);
            var rule = new ScalingRule
            {
                Attribute = over?.Attribute ?? fam?.Attribute,
                Letter = over?.Letter ?? fam?.Letter ?? "-",
                Exempt = over?.Exempt == true || fam?.Exempt == true,
                Tier = over?.Tier ?? fam?.Tier
            };
            if (rule.Attribute == null || rule.Exempt) return _cache[prefab] = (null, 0);
            int tier = rule.Tier
                ?? (CatalogSync.ItemTiers != null && CatalogSync.ItemTiers.TryGetValue(prefab, out var t) ? t
                : WeaponScaling.GuessTier(item.m_shared.m_damages.GetTotalDamage(), Medians(), s));
            return _cache[prefab] = (rule, tier);
        }

        public static bool TryEvaluate(ItemDrop.ItemData item, out Evaluation eval)
        {
            eval = null;
            if (item == null) return false;
            var s = RebirthConfig.Settings;
            var (rule, tier) = RuleOf(item, s);
            if (rule == null) return false;
            var attr = rule.Attribute.Value;
            int req = WeaponScaling.Requirement(tier, s);
            bool gripped = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            double eff = WeaponScaling.Effective(attr, Wallet.State.Attrs[(int)attr], gripped, s);
            eval = new Evaluation
            {
                Attribute = attr,
                Letter = rule.Letter,
                Requirement = req,
                Met = eff >= req,
                IsShield = Family(item) == "Shield",
                Damage = WeaponScaling.DamageMultiplier(eff, req, WeaponScaling.LetterCoef(rule.Letter), s),
                Stamina = WeaponScaling.StaminaMultiplier(eff, req, s),
                Block = WeaponScaling.BlockMultiplier(eff, req, s)
            };
            return true;
        }
    }
}
