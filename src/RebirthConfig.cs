/*
 * Binds rebirth.cfg: admin-only economy entries (income list, biome maps, reforge factors and
 * blocklist, plus one entry per public double or int field of BalanceSettings found by reflection)
 * and client-only display and key settings. The synced entries are turned into one BalanceSettings
 * object and one blocklist set, both built lazily and cached. Any local setting change or finished
 * server sync drops both caches and resets WeaponRules, so the next read rebuilds from current
 * values. Build checks list lengths and the Echo Level values and falls back to defaults where
 * they fail. Init must run before Settings is read, because Build reads the bound entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Rebirth.Core;
using Rebirth.EchoLevel;
using UnityEngine;

namespace Rebirth
{
    /// <summary>
    /// Only the economy table is synced, because every client must compute the
    /// same world tier and prices as the server. The synced sections are marked
    /// in rebirth.cfg.
    /// </summary>
    public static class RebirthConfig
    {
        /// <summary>
        /// Numbers are written and parsed with the invariant culture so the same text reads the
        /// same on every machine whatever its locale.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private const string BalanceSection = "2 - Balance (synced from server)";

        /// <summary>
        /// Maps each reflected BalanceSettings field to its config entry; Build copies each entry's
        /// value into a fresh object.
        /// </summary>
        private static readonly Dictionary<FieldInfo, ConfigEntryBase> _numbers =
            new Dictionary<FieldInfo, ConfigEntryBase>();

        private static ConfigEntry<string> _income;
        private static ConfigEntry<string> _biomeFactor;
        private static ConfigEntry<string> _biomeTier;
        private static ConfigEntry<string> _reforgeRarity;
        private static ConfigEntry<string> _reforgeBlocklist;

        /// <summary>
        /// Null means the set is rebuilt on the next read of ReforgeBlocked.
        /// </summary>
        private static HashSet<string> _blocked;

        private static BalanceSettings _settings;

        /// <summary>
        /// The first read builds; later reads reuse the object until a change handler sets it back
        /// to null.
        /// </summary>
        public static BalanceSettings Settings => _settings ?? (_settings = Build());

        public static ConfigEntry<KeyboardShortcut> FlaskKey;
        public static ConfigEntry<Vector2> HudPosition;
        public static ConfigEntry<Vector2> XpBarPosition;
        public static ConfigEntry<bool> DebugIncomeLog;
        public static ConfigEntry<bool> CompactXpBar;
        public static ConfigEntry<bool> HudAlwaysVisible;
        public static ConfigEntry<float> XpBarScale;
        public static ConfigEntry<float> XpBarBackgroundAlpha;
        public static ConfigEntry<float> ShopScale;

        public static void Init(ConfigFile cfg)
        {
            var d = new BalanceSettings();
            // Jotunn syncs entries flagged admin-only from the server, which keeps tiers and
            // prices equal on all machines.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Server-authoritative sync (Jotunn builtin sync, built for exactly
            // this "mods do not match on both sides" case).
            _income = cfg.Bind("1 - Income (synced from server)", "IncomePerHour",
                string.Join(", ", d.IncomePerHour.Select(v => v.ToString(C))),
                new ConfigDescription("Echoes a normal player earns per hour of fighting, for world tier 0..7 (bosses defeated). Every price is hours x this.",
                    null, admin));
            _biomeFactor = cfg.Bind(BalanceSection, "BiomeFactor", Join(d.BiomeFactor), new ConfigDescription("Kill/discovery reward multiplier per biome (Biome=value, comma separated).", null, admin));
            _biomeTier = cfg.Bind(BalanceSection, "BiomeTier", Join(d.BiomeTier), new ConfigDescription("Biome tier for the anti-grind rule (Biome=tier).", null, admin));
            _reforgeRarity = cfg.Bind(BalanceSection, "ReforgeRarityFactor", string.Join(", ", d.ReforgeRarityFactor.Select(v => v.ToString(C))), new ConfigDescription("Reforge price multiplier for EpicLoot items: Magic, Rare, Epic, Legendary, Mythic.", null, admin));
            _reforgeBlocklist = cfg.Bind(BalanceSection, "ReforgeBlocklist", "", new ConfigDescription("Item prefab names that cannot be Reforged (comma separated), e.g. a modded item that misbehaves.", null, admin));
            // Only double and int fields get an entry here; the field name is the key, so a
            // renamed field gets a new key starting at its default.
            foreach (var f in typeof(BalanceSettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var fieldAdmin = new ConfigurationManagerAttributes { IsAdminOnly = true };
                if (f.FieldType == typeof(double))
                    _numbers[f] = cfg.Bind(BalanceSection, f.Name, (double)f.GetValue(d),
                        new ConfigDescription("See docs/design.md.", null, fieldAdmin));
                else if (f.FieldType == typeof(int))
                    _numbers[f] = cfg.Bind(BalanceSection, f.Name, (int)f.GetValue(d),
                        new ConfigDescription("See docs/design.md.", null, fieldAdmin));
            }

            FlaskKey = cfg.Bind("3 - Client", "FlaskKey", new KeyboardShortcut(KeyCode.H), "Drink from the Echo Flask.");
            HudPosition = cfg.Bind("3 - Client", "HudPosition", new Vector2(-24f, 64f), "Echoes panel position, pixels from the bottom-right corner (negative x = left).");
            HudAlwaysVisible = cfg.Bind("3 - Client", "HudAlwaysVisible", false, "Always show the Echoes panel. Off: it shows while the inventory or Echo Shop is open and for a few seconds after your Echoes or flask change.");
            CompactXpBar = cfg.Bind("3 - Client", "CompactXpBar", true, "Replace EpicMMO's XP bar (OldXPBar = true) with a thin minimal bar. Needs a game restart to undo.");
            XpBarPosition = cfg.Bind("3 - Client", "XpBarPosition", new Vector2(0f, -14f), "Minimal XP bar position, pixels from the top centre of the screen (negative y = down).");
            XpBarScale = cfg.Bind("3 - Client", "XpBarScale", 1f, "Minimal XP bar size (1 = 360 px wide).");
            XpBarBackgroundAlpha = cfg.Bind("3 - Client", "XpBarBackgroundAlpha", 0.45f, "Opacity of the minimal XP bar's dark track (0 = invisible).");
            ShopScale = cfg.Bind("3 - Client", "ShopScale", 1.35f, "Echo Shop window size (1 = 760 x 440 px at 1080p).");
            DebugIncomeLog = cfg.Bind("3 - Client", "DebugIncomeLog", false, "Log Echoes earned per real hour every 10 minutes (for balancing).");

            // Both handlers clear the same caches, so a local edit and a value arriving from the
            // server take effect the same way.
            cfg.SettingChanged += (_, __) => { _settings = null; _blocked = null; WeaponRules.Reset(); };
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => { _settings = null; _blocked = null; WeaponRules.Reset(); };
        }

        /// <summary>
        /// Names are trimmed, empty parts skipped and matching ignores case, so " A, ,b" gives the
        /// set {A, b}.
        /// </summary>
        public static HashSet<string> ReforgeBlocked =>
            _blocked ?? (_blocked = new HashSet<string>(
                (_reforgeBlocklist?.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase));

        private static BalanceSettings Build()
        {
            var s = new BalanceSettings();
            // Each entry was bound with its field's own type, so the boxed value fits the field.
            foreach (var kv in _numbers) kv.Key.SetValue(s, kv.Value.BoxedValue);

            var income = ParseNumbers(_income.Value);
            // The list must have as many values as the default array and all must be positive; one
            // bad value rejects the whole list and the defaults stay.
            if (income != null && income.Length == s.IncomePerHour.Length && income.All(v => v > 0))
                s.IncomePerHour = income;
            else Plugin.Log.LogInfo("IncomePerHour needs 8 positive numbers; using defaults.");

            var rarity = ParseNumbers(_reforgeRarity.Value);
            if (rarity != null && rarity.Length == s.ReforgeRarityFactor.Length && rarity.All(v => v > 0))
                s.ReforgeRarityFactor = rarity;
            else Plugin.Log.LogInfo("ReforgeRarityFactor needs 5 positive numbers; using defaults.");

            // Only the fields named below are reset on a failed check; every other field keeps its
            // config value.
            if (!Leveling.SettingsValid(s, out var problem))
            {
                // One out-of-range value would skew every build; a broken group
                // is reset to its defaults rather than trusted.
                Plugin.Log.LogInfo($"Echo Level settings in rebirth.cfg are invalid ({problem}); using the Echo Level defaults.");
                var defaults = new BalanceSettings();
                var groups = new[] { "AttrStart", "AttrMax", "LevelH", "LevelGrowth", "Curve1At", "Curve1Value", "Curve2At",
                    "Curve2Value", "ReqBase", "ReqPerTier", "UnderReqDamage", "UnderReqStamina", "UnderReqBlock", "ScaleMax",
                    "TwoHandFactor", "TierGuessTolerance", "LoadBase", "LoadGrowth", "LightBelow", "HeavyFrom", "LightRollSpeed",
                    "LightRollDistance", "LightInvincible", "LightRollStamina", "HeavyRollSpeed", "HeavyRollDistance",
                    "HeavyInvincible", "HeavyRollStamina", "HeavyArmorLoad", "MediumArmorLoad", "LightArmorLoad",
                    "HeavyMovementAt" };
                foreach (var name in groups)
                {
                    var f = typeof(BalanceSettings).GetField(name);
                    f.SetValue(s, f.GetValue(defaults));
                }
            }

            // Biome factors keep their double value, while biome tiers are cast to int, so a tier
            // written as 2.9 becomes 2.
            s.BiomeFactor = ParseBiomes(_biomeFactor.Value, s.BiomeFactor, v => v);
            s.BiomeTier = ParseBiomes(_biomeTier.Value, s.BiomeTier, v => (int)v);
            return s;
        }

        /// <summary>
        /// Returns null as soon as one part fails to parse, so an empty text or a stray comma
        /// rejects the whole list.
        /// </summary>
        private static double[] ParseNumbers(string text)
        {
            var parts = (text ?? "").Split(',');
            var r = new double[parts.Length];
            for (var i = 0; i < r.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, C, out r[i])) return null;
            return r;
        }

        /// <summary>
        /// Keys are written as biome enum names, e.g. "Meadows=1", which ParseBiomes reads back.
        /// </summary>
        private static string Join<T>(Dictionary<int, T> d) =>
            string.Join(", ", d.Select(kv => $"{(Heightmap.Biome)kv.Key}={Convert.ToString(kv.Value, C)}"));

        /// <summary>
        /// Bad pairs are skipped one by one; the fallback is used only when no pair is usable, and
        /// a biome left out of the text is absent from the result.
        /// </summary>
        private static Dictionary<int, T> ParseBiomes<T>(string text, Dictionary<int, T> fallback, Func<double, T> conv)
        {
            var r = new Dictionary<int, T>();
            foreach (var pair in (text ?? "").Split(','))
            {
                var kv = pair.Split('=');
                if (kv.Length != 2 || !double.TryParse(kv[1].Trim(), NumberStyles.Float, C, out var dv)) continue;
                // Names are matched ignoring case; a name that is not a biome throws
                // ArgumentException and that pair is skipped.
                try { r[(int)(Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), kv[0].Trim(), true)] = conv(dv); }
                catch (ArgumentException) { /* unknown biome name */ }
            }
            if (r.Count == 0) { Plugin.Log.LogInfo("Biome list in rebirth.cfg could not be read; using defaults."); return fallback; }
            return r;
        }
    }
}
