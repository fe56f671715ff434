/*
 * The five catalog files an operator edits under the config folder's Rebirth/: the merchant's
 * stock, the bosses and lords, the item tiers, the weapon scaling and the equip load. Each is
 * YAML; DefaultText is what a missing file is created with. A parser returns an empty list and an
 * error when the text cannot be read, and never throws; the scaling and equip load parsers skip a
 * bad entry with a warning and keep the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Rebirth.Core
{
    /// <summary>One merchant offer: Amount of Prefab for Hours of income, once the world has Key.</summary>
    public class MerchantItem
    {
        public string Prefab { get; set; }
        public int Amount { get; set; } = 1;
        public double Hours { get; set; }
        public string Key { get; set; }
    }

    /// <summary>Creatures that pay BossRewardH (Bosses) or LordRewardH (Lords), by prefab name.</summary>
    public class BossList
    {
        public List<string> Bosses { get; set; } = new List<string>();
        public List<string> Lords { get; set; } = new List<string>();

        public bool IsBoss(string prefab) => Bosses.Contains(prefab, StringComparer.OrdinalIgnoreCase);
        public bool IsLord(string prefab) => Lords.Contains(prefab, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Per-item equip loads by prefab name; items not listed use their own weight.</summary>
    public class EquipLoadFile
    {
        public Dictionary<string, double> Items { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    public static class Catalog
    {
        public const string FileMerchant = "merchant.yaml";
        public const string FileBosses = "bosses.yaml";
        public const string FileItemTiers = "item_tiers.yaml";
        public const string FileScaling = "weapon_scaling.yaml";
        public const string FileEquipLoad = "equip_load.yaml";

        public static string DefaultText(string file)
        {
            switch (file)
            {
                case FileMerchant: return @"# What the merchant sells once the world has Key (a boss kill). Hours x IncomePerHour is the price.
- { Prefab: ArrowFlint, Amount: 20, Hours: 0.3, Key: defeated_eikthyr }
- { Prefab: Bronze, Amount: 5, Hours: 0.6, Key: defeated_gdking }
- { Prefab: Iron, Amount: 5, Hours: 0.8, Key: defeated_bonemass }
- { Prefab: Silver, Amount: 5, Hours: 1, Key: defeated_dragon }
- { Prefab: BlackMetal, Amount: 5, Hours: 1.2, Key: defeated_goblinking }
";
                case FileBosses: return @"# Creatures (prefab names) that pay BossRewardH or LordRewardH instead of a kill reward.
Bosses: [Eikthyr, gd_king, Bonemass, Dragon, GoblinKing, SeekerQueen, Fader]
Lords: [Skeleton_Hildir, Fenring_Cultist_Hildir, GoblinBruteBros, GoblinShaman_Hildir]
";
                case FileItemTiers: return @"# Item tier (0..7) by prefab name: material values, and weapon requirements (other weapons' tiers are guessed from these).
Wood: 0
Stone: 0
Flint: 0
Resin: 0
LeatherScraps: 0
DeerHide: 0
Copper: 1
Tin: 1
Bronze: 1
TrollHide: 1
Iron: 2
Chain: 2
KnifeFlint: 0
AxeBronze: 1
SwordBronze: 1
MaceBronze: 1
SwordIron: 2
MaceIron: 2
SwordSilver: 3
SwordBlackmetal: 4
Silver: 3
WolfPelt: 3
BlackMetal: 4
LinenThread: 4
Eitr: 5
BlackMarble: 5
";
                case FileScaling: return @"# Weapon scaling. Families (by skill: Clubs, Axes, Swords ...) override the built-in rules;
# Overrides set one item (prefab name). A rule has Attribute, Letter (S A B C D E -), Tier, Exempt.
# Families:
#   Swords: { Attribute: Might, Letter: B }
# Overrides:
#   SwordIron: { Tier: 2 }
";
                case FileEquipLoad: return @"# Equip load by prefab name; an item not listed loads its own weight.
# ArmorIronChest: 20
";
                default: return null;
            }
        }

        private static readonly IDeserializer Yaml = new DeserializerBuilder().Build();

        /// <summary>Reads text as T; empty text is the empty default.</summary>
        private static T Read<T>(string text, Func<T> empty, out string error) where T : class
        {
            error = null;
            try { return Yaml.Deserialize<T>(text ?? "") ?? empty(); }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return empty();
            }
        }

        public static List<MerchantItem> ParseMerchant(string text, out string error) =>
            Read(text, () => new List<MerchantItem>(), out error).Where(m => m != null).ToList();

        public static BossList ParseBosses(string text, out string error) =>
            Read(text, () => new BossList(), out error);

        /// <summary>A copy that ignores case; of two keys that differ only in case the later wins.</summary>
        private static Dictionary<string, T> IgnoreCase<T>(IEnumerable<KeyValuePair<string, T>> pairs)
        {
            var r = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in pairs) r[kv.Key] = kv.Value;
            return r;
        }

        public static Dictionary<string, int> ParseItemTiers(string text, out string error) =>
            IgnoreCase(Read(text, () => new Dictionary<string, int>(), out error));

        public static ScalingFile ParseScaling(string text, out string error, out List<string> warnings)
        {
            var w = warnings = new List<string>();
            var file = Read(text, () => new ScalingFile(), out error);
            Dictionary<string, ScalingRule> Keep(Dictionary<string, ScalingRule> rules, bool family) =>
                IgnoreCase((rules ?? new Dictionary<string, ScalingRule>()).Where(kv =>
                {
                    bool ok = kv.Value != null && (kv.Value.Letter == null ? !family : WeaponScaling.IsLetter(kv.Value.Letter))
                              && (kv.Value.Attribute != null || !family) && (kv.Value.Tier ?? 0) >= 0;
                    if (!ok) w.Add($"{kv.Key} skipped: a rule needs a letter out of SABCDE-{(family ? " and an attribute" : "")} and no negative tier.");
                    return ok;
                }));
            return new ScalingFile { Families = Keep(file.Families, true), Overrides = Keep(file.Overrides, false) };
        }

        public static EquipLoadFile ParseEquipLoad(string text, out string error, out List<string> warnings)
        {
            warnings = new List<string>();
            var r = new EquipLoadFile();
            foreach (var kv in Read(text, () => new Dictionary<string, double>(), out error))
            {
                if (kv.Value >= 0) r.Items[kv.Key] = kv.Value;
                else warnings.Add($"{kv.Key} skipped: a load cannot be negative.");
            }
            return r;
        }

        /// <summary>The offers whose key the world has, in file order.</summary>
        public static IEnumerable<MerchantItem> Available(List<MerchantItem> items, Func<string, bool> hasKey) =>
            (items ?? new List<MerchantItem>()).Where(m => !string.IsNullOrEmpty(m.Prefab) && (string.IsNullOrEmpty(m.Key) || hasKey(m.Key)));
    }
}
