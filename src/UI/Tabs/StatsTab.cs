/*
 * Builds the Stats page of the Echo shop as a column of rich-text labels. Register hands Build to
 * EchoShop as the tab builder. Build reads the local player and the wallet state and moves a y
 * cursor down from Top, so each label sits below the one before it. Echo Level bonuses from
 * Leveling appear beside the totals only when they are large enough to show. The roll line comes
 * from the current carried load through EquipLoad and is worded by Describe. Weapon checks each
 * hand's item against its Echo Level requirement.
 */
using Jotunn.Managers;
using Rebirth.Core;
using Rebirth.EchoLevel;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    public static class StatsTab
    {
        public static void Register()
        {
            EchoShop.AddTab("Stats", Build);
        }

        /// <summary>
        /// Mid serves as both the min and the max anchor, so every label is placed relative to the
        /// centre of the content and y is an offset from that centre.
        /// </summary>
        private static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Step is both the label height and the normal gap between rows; section breaks use a
        /// larger 34 gap instead.
        /// </summary>
        private const float X = 0, W = 560, Step = 30f, Top = 96f;

        /// <summary>
        /// The label is left-aligned inside a box W wide, and rich text is turned on so the colour
        /// tags from Gold and Plus render.
        /// </summary>
        private static void Label(RectTransform content, string text, float y, int size = 16)
        {
            GUIManager gui = GUIManager.Instance;
            Text t = gui.CreateText(text, content, Mid, Mid, new Vector2(X, y),
                    gui.AveriaSerifBold, size, Color.white, true, Color.black, W, Step, false)
                .GetComponent<Text>();
            t.alignment = TextAnchor.MiddleLeft;
            t.supportRichText = true;
        }

        private static string Gold(string s)
        {
            return "<color=#ffd173>" + s + "</color>";
        }

        // Running bonus from Echo Level, shown only when it rounds to at least one.
        private static string Plus(double v)
        {
            // The {0:0} format rounds, so 0.49 shows nothing and 2.6 shows "(+3)".
            return v >= 0.5 ? string.Format(" <color=#9fdcff>(+{0:0})</color>", v) : "";
        }

        // One sentence for the notice: ROLL has no percentage to show, so describe it.
        public static string Describe(RollFactors r)
        {
            // A character that cannot roll gets this warning only; the other factors are not
            // described.
            if (!r.CanRoll) return "<color=#ff6060>cannot roll</color>";

            System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
            // Each factor is compared with exactly 1, so only factors that differ from a normal
            // roll are mentioned; for example, a Speed of 1.2 adds "faster".
            if (r.Speed != 1d) notes.Add(r.Speed > 1d ? "faster" : "slower");
            if (r.Distance != 1d) notes.Add(r.Distance > 1d ? "longer" : "shorter");
            if (r.Invincible != 1d) notes.Add(r.Invincible > 1d ? "longer invincibility" : "shorter invincibility");
            // A Stamina of 1.25 gives "+25% stamina" and 0.8 gives "-20% stamina"; the format
            // writes the sign both ways.
            if (r.Stamina != 1d) notes.Add(string.Format("{0:+0;-0}% stamina", (r.Stamina - 1d) * 100d));
            return notes.Count > 0 ? string.Join(", ", notes) : "normal roll";
        }

        // An equipped weapon with its Echo Level requirement. Bare-handed shows a dash.
        private static string Weapon(string hand, ItemDrop.ItemData item)
        {
            if (item == null) return Gold(hand) + "  -";

            string name = Localization.instance.Localize(item.m_shared.m_name);
            if (!WeaponRules.TryEvaluate(item, out Evaluation eval))
                return Gold(hand) + "  " + name + "  <size=14>no requirement</size>";

            // The attribute enum is cast to an index into Attrs.
            int have = Wallet.State.Attrs[(int)eval.Attribute];
            // When the requirement counts as met while the attribute is still below it, the text
            // adds a "(two-handed)" note.
            string status = eval.Met
                ? string.Format("<color=#9fdcff>needs {0}</color>", eval.Requirement)
                    + (have < eval.Requirement ? " (two-handed)" : "")
                : string.Format("<color=#ff6060>needs {0}</color>", eval.Requirement);
            string power = eval.IsShield
                ? string.Format("Block x{0:0.00}", eval.Block)
                : string.Format("Damage x{0:0.00}  Stamina x{1:0.00}", eval.Damage, eval.Stamina);

            // A letter of "-" is dropped rather than printed.
            string letter = eval.Letter == "-" ? "" : " " + eval.Letter;
            return string.Format("{0}  {1}  <size=14>{2}{3}  {4}  {5}</size>",
                Gold(hand), name, eval.Attribute, letter, status, power);
        }

        private static void Build(RectTransform content)
        {
            Player player = Player.m_localPlayer;
            // With no character or wallet loaded, the page shows only this one line.
            if (player == null || !Wallet.Ready)
            {
                Label(content, "No character loaded.", Top);
                return;
            }

            BalanceSettings s = RebirthConfig.Settings;
            RebirthState r = Wallet.State;
            float y = Top;

            Label(content, Gold($"Echo Level {Leveling.EchoLevel(r, s)}"), y, 19);
            y -= 34f;
            Label(content,
                $"{Gold("Health")} {player.GetMaxHealth():0}{Plus(Leveling.BonusHp(r, s))}      " +
                $"{Gold("Stamina")} {player.GetMaxStamina():0}{Plus(Leveling.BonusStamina(r, s))}      " +
                $"{Gold("Eitr")} {player.GetMaxEitr():0}", y);
            y -= Step;
            Label(content,
                $"{Gold("Armor")} {player.GetBodyArmor():0}      " +
                $"{Gold("Carry")} {player.GetMaxCarryWeight():0}{Plus(Leveling.BonusCarry(r, s))}", y);

            y -= 34f;
            // The same carry and cap values feed both the load line and the roll classification,
            // so the two lines always agree.
            double carry = LoadTracker.Current(player);
            double cap = LoadTracker.Max();
            Label(content, LoadTracker.Line(carry, cap), y);
            y -= Step;
            Label(content, Gold("Roll") + "  " + Describe(EquipLoad.Roll(EquipLoad.Classify(carry, cap, s), s)), y, 15);

            y -= 34f;
            // Falls back to the hidden item, so a sheathed weapon is still listed.
            Label(content, Weapon("Right hand",
                player.GetRightItem() ?? player.m_hiddenRightItem), y, 15);
            y -= Step;
            Label(content, Weapon("Left hand",
                player.GetLeftItem() ?? player.m_hiddenLeftItem), y, 15);
        }
    }
}
