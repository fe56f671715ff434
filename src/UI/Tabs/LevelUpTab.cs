/*
 * Builds the Level Up tab of the Echo Shop: five attribute rows whose + and - buttons stage points
 * in a static array, a spend row that prices the whole stage, and a Redistribute row. Each button
 * handler changes Staged or the wallet, and then the shop is refreshed. The refresh runs Build
 * again, so every label, price and enabled state is recomputed from Staged and Wallet.State.
 * Confirm hands a copy of the staged counts to Leveling.TryLevelUp and clears the stage only when
 * that succeeds. Closing the shop also clears the stage, so staged points never outlive one visit.
 */
using System;
using Jotunn.Managers;
using Rebirth.Core;
using Rebirth.EchoLevel;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    /// <summary>
    /// The stat entry inside the Echo Shop. Points are staged with per-row
    /// arrows and paid for with one Confirm, so moving them around costs no
    /// Echoes. Both currencies shown before they move; respec moved in here.
    /// </summary>
    public static class LevelUpTab
    {
        /// <summary>
        /// Points staged per attribute, indexed like Wallet.State.Attrs; entries move by one
        /// through the row buttons and return to zero on Cancel, Confirm, Respec or shop close.
        /// </summary>
        static readonly int[] Staged = new int[5];
        static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.45f);
        static readonly Color Red = new Color(1f, 0.35f, 0.3f);
        /// <summary>
        /// Fixed effect text that Effect returns for attributes its switch does not handle, indexed
        /// by the attribute's integer value.
        /// </summary>
        static readonly string[] Gives = { null, null, "axes, maces, sledges, atgeirs, shields",
                                               "swords, knives, spears, bows, crossbows", "staffs and magic" };

        // Right column sits clear of the scroll bar. Attribute columns far
        // enough apart that neither the effects nor the numbers crowd.
        const float TextX = -105f, TextW = 360f;
        const float ValueX = 140f, ValueW = 110f;
        const float BtnRight = 285f;
        const float BtnH = 28f;
        const float Step = 30f;

        public static void Register()
        {
            // Clearing on close keeps a half-planned spend from carrying into the next opening of
            // the shop.
            EchoShop.Closed += () => Array.Clear(Staged, 0, Staged.Length);
            EchoShop.AddTab("Level Up", Build);
        }

        /// <summary>
        /// Sum of all staged points, used as the number of levels being priced; staging 2 Vitality
        /// and 1 Fortitude gives 3.
        /// </summary>
        static int StagedTotal()
        {
            int t = 0;
            foreach (int v in Staged) t += v;
            return t;
        }

        static Text Label(RectTransform content, string text, Vector2 pos, float width,
                          int size, Color color, TextAnchor align)
        {
            var mgr = GUIManager.Instance;
            var txt = mgr.CreateText(text, content, Mid, Mid, pos, mgr.AveriaSerifBold,
                                     size, color, true, Color.black, width, 34f, false).GetComponent<Text>();
            txt.alignment = align;
            txt.supportRichText = true;
            return txt;
        }

        static void Btn(RectTransform content, string label, float x, float y, float w,
                        bool enabled, Action onClick)
        {
            var button = GUIManager.Instance.CreateButton(label, content, Mid, Mid,
                                                          new Vector2(x, y), w, BtnH).GetComponent<Button>();
            button.interactable = enabled;
            if (!enabled)
            {
                foreach (var t in button.GetComponentsInChildren<Text>(true))
                {
                    t.color = new Color(0.6f, 0.56f, 0.5f);
                }
            }
            button.onClick.AddListener(() =>
            {
                onClick();
                EchoShop.Refresh();    // the shop clears the staging when it closes
            });
        }

        // What one more point in this attribute does, read off the same curve
        // Rebirth runs so the formulas cannot drift apart.
        static string Effect(Attr a, int value, BalanceSettings s)
        {
            // A fresh state holding only this one attribute value, so the Leveling formulas report
            // this attribute's bonus at its staged total rather than the player's combined
            // bonuses.
            RebirthState scratch = new RebirthState();
            scratch.Attrs[(int)a] = value;
            switch (a)
            {
                case Attr.Vitality: return $"+{Leveling.BonusHp(scratch, s):0} HP";
                case Attr.Fortitude:
                    // Load is computed inline as LoadGrowth times Curve at this value, beside the
                    // two Leveling helpers.
                    return $"+{Leveling.BonusStamina(scratch, s):0} stamina, " +
                           $"+{Leveling.BonusCarry(scratch, s):0} carry, " +
                           $"+{s.LoadGrowth * Leveling.Curve(value, s):0} load";
                default: return Gives[(int)a];
            }
        }

        static void Build(RectTransform content)
        {
            BalanceSettings s = RebirthConfig.Settings;
            RebirthState w = Wallet.State;
            int tier = Wallet.Tier;
            int level = Leveling.EchoLevel(w, s);
            int staged = StagedTotal();

            // Staged levels are paid for one at a time; the price climbs.
            long baseCost = Leveling.StagedPrice(w, staged, tier, s);
            // The price of one more point is the difference of two cumulative prices; if 3 staged
            // points cost 900 and 4 cost 1,300, the next point shows 400.
            long nextCost = Leveling.StagedPrice(w, staged + 1, tier, s) - baseCost;
            int freePool = Math.Max(0, w.FreePoints - staged);    // free points go in first
            // With 2 free points and 3 staged, freePool is 0 and paid is 1, so the header shows
            // one paid level and the spend row prices one level.
            int paid = Math.Max(0, staged - w.FreePoints);

            string levelText = paid > 0 ? $"{level} → <color=#9fdcff>{level + paid}</color>" : $"{level}";
            Label(content, $"<color=#ffd173>Echo Level {levelText}</color>",
                  new Vector2(TextX, 96f), TextW, 19, Color.white, TextAnchor.MiddleLeft);
            Label(content, freePool > 0
                      ? $"<color=#9fdcff>{freePool} free point{(freePool == 1 ? "" : "s")}</color>"
                      : $"next level <color=#ffd173>{nextCost:N0}</color>",
                  new Vector2(ValueX + 20f, 96f), ValueW + 140f, 15, Color.white, TextAnchor.MiddleRight);

            for (int i = 0; i < Staged.Length; i++)
            {
                Attr a = (Attr)i;
                int idx = i;
                int owned = w.Attrs[i];
                int shown = owned + Staged[i];
                // Rows step down by Step from y 64, giving 64, 34, 4, -26 and -56 for the five
                // attributes.
                float y = 64f - i * Step;

                Label(content, $"<color=#ffd173>{a}</color>  <size=14>{Effect(a, shown, s)}</size>",
                      new Vector2(TextX, y), TextW, 17, Color.white, TextAnchor.MiddleLeft);
                string value = Staged[i] > 0 ? $"{owned} → <color=#9fdcff>{shown}</color>" : $"{owned}";
                Label(content, value, new Vector2(ValueX, y), ValueW, 17, Color.white, TextAnchor.MiddleRight);

                // Adding is allowed while the staged total stays below AttrMax and the wallet
                // covers the cumulative price of one more staged point, baseCost plus nextCost.
                bool canAdd = shown < s.AttrMax && w.Echoes >= baseCost + nextCost;     // free pool or Echoes
                // idx copies i so each lambda changes its own row; the minus button is enabled
                // only above zero, so Staged never goes negative.
                Btn(content, "-", 223f, y, 36f, Staged[i] > 0, () => Staged[idx]--);
                Btn(content, "+", 267f, y, 36f, canAdd, () => Staged[idx]++);
            }

            // Spend row, then respec its own row beneath.
            float spendY = -90f;
            // unaffordable is true when points are staged and their price exceeds the wallet; it
            // turns the price red and disables Confirm.
            bool unaffordable = staged > 0 && baseCost > w.Echoes;
            // With nothing staged, the spend row shows the load line from LoadTracker instead of a
            // price.
            Label(content,
                  staged > 0
                      ? paid == 0 ? $"{staged} free point{(staged == 1 ? "" : "s")}"
                                  : $"{paid} level{(paid == 1 ? "" : "s")} for <color={(unaffordable ? "#ff5a4d" : "#ffd173")}>{baseCost:N0}</color> Echoes"
                      : LoadTracker.Line(LoadTracker.Current(Player.m_localPlayer), LoadTracker.Max()),
                  new Vector2(TextX, spendY), TextW, 17, Color.white, TextAnchor.MiddleLeft);
            Btn(content, "Cancel", 155f, spendY, 80f, staged > 0, () => Array.Clear(Staged, 0, Staged.Length));
            Btn(content, "Confirm", 245f, spendY, 80f, staged > 0 && !unaffordable, Confirm);

            // Redistribute lives here now, on its own row clear of Level Up.
            long respec = Leveling.AttrRespecCost(w, tier, s);
            // Redistribute is offered only when Leveling.Placed reports placed points; otherwise
            // its button reads '-' and is disabled, and its price is red when points exist but the
            // wallet is short.
            bool canRespec = Leveling.Placed(w, s) > 0;
            bool buyable = canRespec && w.Echoes >= respec;
            ShopRows.RawRow(content, spendY - 34f, "<color=#ffd173>Redistribute</color>  re-assign all points",
                            $"{respec:N0}", canRespec && w.Echoes < respec,
                            canRespec ? "Buy" : "-", buyable, Respec);
        }

        static void Confirm()
        {
            // A clone is passed so TryLevelUp gets its own copy of the staged counts; Staged is
            // cleared only on success, so a refused confirm leaves the plan in place.
            BuyResult r = Leveling.TryLevelUp(Wallet.State, (int[])Staged.Clone(), Wallet.Tier, RebirthConfig.Settings);
            Player p = Player.m_localPlayer;
            if (r != BuyResult.Ok)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center,
                    r == BuyResult.NotEnoughEchoes ? "Not enough Echoes" : "Not available");
                return;
            }
            Array.Clear(Staged, 0, Staged.Length);
            // Saved only after the level-up succeeded, so a refused purchase writes nothing.
            Wallet.Save();
            // Vitality and Fortitude both live under EpicMMO food, which is what
            // gets raised - so the food bar has to follow it.
            if (p != null)
            {
                p.UpdateFood(0f, true);
                p.Message(MessageHud.MessageType.Center,
                          $"Echo Level {Leveling.EchoLevel(Wallet.State, RebirthConfig.Settings)}");
            }
        }

        static void Respec()
        {
            BuyResult r = Leveling.TryRespecAttributes(Wallet.State, Wallet.Tier, RebirthConfig.Settings);
            Player p = Player.m_localPlayer;
            if (r != BuyResult.Ok)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center,
                    r == BuyResult.NotEnoughEchoes ? "Not enough Echoes" : "Not available");
                // Respec is wired through ShopRows.RawRow, whose click handler does not refresh,
                // so this method refreshes on both paths itself.
                EchoShop.Refresh();
                return;
            }
            // Staging is dropped because it was planned against the attribute values before the
            // redistribution.
            Array.Clear(Staged, 0, Staged.Length);
            Wallet.Save();
            if (p != null)
            {
                p.UpdateFood(0f, true);
                p.Message(MessageHud.MessageType.Center, "Points returned");
            }
            EchoShop.Refresh();
        }
    }
}
