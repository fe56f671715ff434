/*
 * The plugin's console commands. Each word is its class name less "Command", lower-case; each
 * prints to the game console, and a missing or bad argument prints its usage.
 */
using System;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Rebirth.Core;
using Rebirth.EchoLevel;
using Rebirth.Mark;
using Rebirth.Tombstones;

namespace Rebirth.Commands
{
    /// <summary>Shared parts: printing, the usage line and whole-number arguments.</summary>
    public abstract class RebirthCommand : ConsoleCommand
    {
        /// <summary>
        /// The class name with every "Command" removed, lower-cased: XpInfoCommand gives "xpinfo"
        /// and GiveXpCommand gives "givexp".
        /// </summary>
        public override string Name => GetType().Name.Replace("Command", "").ToLowerInvariant();
        protected virtual string Usage => Name;
        /// <summary>
        /// Prints nothing when no game console exists.
        /// </summary>
        protected static void Print(string text) => Console.instance?.Print(text);
        protected void PrintUsage() => Print("Usage: " + Usage);

        /// <summary>
        /// False when the argument is missing, is not a plain integer (so "1,000" fails, since
        /// thousands separators are not allowed), or is negative. It parses with the invariant
        /// culture, so results do not depend on the machine's locale.
        /// </summary>
        protected static bool TryNumber(string[] args, int index, out long value)
        {
            value = 0;
            return args.Length > index && long.TryParse(args[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0;
        }

        /// <summary>True when the local player's state is loaded; says so otherwise.</summary>
        protected static bool Ready()
        {
            // Said once here, so callers only need to return when this is false.
            if (!Wallet.Ready) Print("No character loaded.");
            return Wallet.Ready;
        }
    }

    public class XpInfoCommand : RebirthCommand
    {
        public override string Help => "The XP system's level and XP, and the Echo Level.";
        public override void Run(string[] args)
        {
            var xp = Plugin.Xp;
            // The XP line falls back to "not loaded" when the XP system is absent or unavailable.
            Print(xp != null && xp.Available ? $"XP system: level {xp.Level}, {xp.Exp:N0} / {xp.NeedExp:N0} XP" : "XP system: not loaded");
            Print($"Echo Level {Leveling.EchoLevel(Wallet.State, RebirthConfig.Settings)}");
        }
    }

    public class DebugCommand : RebirthCommand
    {
        public override string Help => "The plugin's state for a bug report.";
        public override void Run(string[] args)
        {
            Print($"{Plugin.Name} {Plugin.Version}: world tier {Wallet.Tier}, catalogs {(CatalogSync.IsFinal ? "final" : "waiting for the server")}");
            // A catalog that is not loaded counts as 0.
            Print($"merchant {CatalogSync.Merchant?.Count ?? 0}, bosses {CatalogSync.Bosses?.Bosses.Count ?? 0}, lords {CatalogSync.Bosses?.Lords.Count ?? 0}, " +
                  $"item tiers {CatalogSync.ItemTiers?.Count ?? 0}, scaling families {CatalogSync.Scaling?.Families?.Count ?? 0}, " +
                  $"scaling overrides {CatalogSync.Scaling?.Overrides?.Count ?? 0}, equip loads {CatalogSync.EquipLoad?.Items.Count ?? 0}");
        }
    }

    public class GiveCommand : RebirthCommand
    {
        public override string Help => "Gives Echoes to the local player.";
        protected override string Usage => "give <echoes>";
        public override void Run(string[] args)
        {
            // Arguments are checked before the character, so a bad or zero amount prints the usage
            // even with no character loaded.
            if (!TryNumber(args, 0, out var n) || n == 0) { PrintUsage(); return; }
            if (!Ready()) return;
            Wallet.Earn(n);
            Print($"Gave {n:N0} Echoes; the wallet holds {Wallet.State.Echoes:N0}.");
        }
    }

    public class GiveXpCommand : RebirthCommand
    {
        public override string Help => "Gives XP through the XP system.";
        protected override string Usage => "givexp <xp>";
        public override void Run(string[] args)
        {
            if (!TryNumber(args, 0, out var n) || n == 0) { PrintUsage(); return; }
            // No XP is given unless the XP system is present and available.
            if (Plugin.Xp == null || !Plugin.Xp.Available) { Print("XP system: not loaded"); return; }
            Plugin.Xp.AddExp(n);
            Print($"Gave {n:N0} XP; level {Plugin.Xp.Level}, {Plugin.Xp.Exp:N0} / {Plugin.Xp.NeedExp:N0} XP.");
        }
    }

    public class ClearMarksCommand : RebirthCommand
    {
        public override string Help => "Clears the state's mark and newest grave.";
        public override void Run(string[] args)
        {
            if (!Ready()) return;
            var st = Wallet.State;
            // The mark's id and Echoes/XP are reset along with the newest grave, then saved so the
            // change persists.
            st.MarkId = st.NewestTomb = "";
            st.MarkEchoes = st.MarkXp = 0;
            Wallet.Save();
            Print("Mark and newest grave cleared.");
        }
    }

    public class DumpCommand : RebirthCommand
    {
        public override string Help => "Prints the character's state.";
        public override void Run(string[] args)
        {
            if (!Ready()) return;
            // Keys are sorted ordinally, so the listing order is the same on every run.
            foreach (var kv in Wallet.State.ToDictionary().OrderBy(kv => kv.Key, StringComparer.Ordinal)) Print($"{kv.Key} = {kv.Value}");
        }
    }

    public class TollCommand : RebirthCommand
    {
        public override string Help => "The toll, shrine price and sacrifice reward of the grave in front, else the newest.";
        public override void Run(string[] args)
        {
            if (!Ready()) return;
            var me = Player.m_localPlayer;
            // The nearest grave with a valid network view within 5 units counts as "in front".
            var front = UnityEngine.Object.FindObjectsOfType<TombStone>()
                .Where(t => t.m_nview != null && t.m_nview.IsValid() && UnityEngine.Vector3.Distance(t.transform.position, me.transform.position) < 5f)
                .OrderBy(t => UnityEngine.Vector3.Distance(t.transform.position, me.transform.position)).FirstOrDefault();
            Inventory items;
            if (front != null) items = front.m_container.GetInventory();
            else
            {
                // Otherwise the newest grave's stored item bytes are read from its object data;
                // with no such object there is nothing to price.
                var raw = ZDOMan.instance?.GetZDO(MarkIds.Parse(Wallet.State.NewestTomb))?.GetByteArray(ZDOVars.s_items);
                if (raw == null) { Print("No grave in front and no newest grave known."); return; }
                // A temporary 16 by 16 inventory only holds the loaded items for valuing.
                items = new Inventory("RebirthGrave", null, 16, 16);
                items.Load(new ZPackage(raw));
            }
            var s = RebirthConfig.Settings;
            // One value feeds all three prices, each of which also depends on the world tier and
            // settings.
            double value = RecipeBook.ValueOf(items);
            Print($"{(front != null ? "Grave in front" : "Newest grave")}: value {value:N0}, toll {Tombstone.Toll(value, Wallet.Tier, s):N0}, " +
                  $"shrine {Tombstone.ShrineRecoverCost(value, Wallet.Tier, s):N0}, sacrifice reward {Tombstone.SacrificeReward(value, Wallet.Tier, s):N0} Echoes");
        }
    }

    public class ScalingCommand : RebirthCommand
    {
        public override string Help => "Weapon scaling of the items in both hands.";
        public override void Run(string[] args)
        {
            var me = Player.m_localPlayer;
            if (!Ready()) return;
            foreach (var (hand, item) in new[] { ("Right", me.GetRightItem()), ("Left", me.GetLeftItem()) })
            {
                if (item == null) { Print($"{hand}: -"); continue; }
                string name = Localization.instance.Localize(item.m_shared.m_name);
                // Items without a scaling requirement are still listed, by name only.
                Print(WeaponRules.TryEvaluate(item, out var e)
                    ? $"{hand}: {name} {e.Attribute} {e.Letter}, needs {e.Requirement} ({(e.Met ? "met" : "not met")}), damage x{e.Damage:0.00}, stamina x{e.Stamina:0.00}, block x{e.Block:0.00}"
                    : $"{hand}: {name}, no requirement");
            }
        }
    }

    public class SetAttrCommand : RebirthCommand
    {
        public override string Help => "Sets one attribute.";
        protected override string Usage
        {
            get
            {
                var s = RebirthConfig.Settings;
                // The attribute names come from the enum, and the range from settings: with the
                // defaults it ends "<5..30>".
                return $"setattr <{string.Join("|", Enum.GetNames(typeof(Attr)))}> <{s.AttrStart}..{s.AttrMax}>";
            }
        }
        public override void Run(string[] args)
        {
            var s = RebirthConfig.Settings;
            // Enum.TryParse also accepts numbers, so IsDefined rejects an undefined one such as
            // "99". The value must lie within AttrStart..AttrMax, both ends included.
            if (args.Length < 2 || !Enum.TryParse(args[0], true, out Attr a) || !Enum.IsDefined(typeof(Attr), a)
                || !TryNumber(args, 1, out var v) || v < s.AttrStart || v > s.AttrMax) { PrintUsage(); return; }
            if (!Ready()) return;
            // The attribute's enum value is its index in the stored array; the change is saved at
            // once.
            Wallet.State.Attrs[(int)a] = (int)v;
            Wallet.Save();
            Player.m_localPlayer.UpdateFood(0f, true);
            Print($"{a} = {v}");
        }
    }

    public class EquipLoadCommand : RebirthCommand
    {
        public override string Help => "Each equipped item's load, the total, the cap, the load class and the roll.";
        public override void Run(string[] args)
        {
            var me = Player.m_localPlayer;
            if (!Ready()) return;
            foreach (var item in me.GetInventory().GetEquippedItems())
                Print($"{Localization.instance.Localize(item.m_shared.m_name)}: {LoadTracker.Load(item):0.#}");
            var s = RebirthConfig.Settings;
            // Carried load is compared against the cap, then classified and turned into the roll
            // effects that are printed.
            double carry = LoadTracker.Current(me), cap = LoadTracker.Max();
            var load = EquipLoad.Classify(carry, cap, s);
            Print($"Total {carry:0.#} of {cap:0.#}: {load}, {UI.Tabs.StatsTab.Describe(EquipLoad.Roll(load, s))}");
        }
    }
}
