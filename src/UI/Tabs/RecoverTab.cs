/*
 * Builds the Grave tab in steps. It parses the newest grave id from the wallet and asks
 * GraveRemote for details when no matching answer is cached. If the grave no longer exists it
 * drops the stored id; otherwise it shows the contents with a Recover row priced by
 * GraveRemote.Cost. Until a matching answer is cached, only a note is drawn.
 */
using Jotunn.Managers;
using Rebirth.Core;
using Rebirth.Mark;
using Rebirth.Tombstones;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI.Tabs
{
    /// <summary>
    /// Your newest grave, recovered to where you are at twice the walking toll.
    /// </summary>
    public static class RecoverTab
    {
        public static void Register()
        {
            EchoShop.AddTab("Grave", content =>
            {
                RebirthState w = Wallet.State;
                ZDOID id = MarkIds.Parse(w.NewestTomb);
                if (id.IsNone())
                {
                    Note(content, "You have no grave to recover.");
                    return;
                }

                // First visit asks the server; the grave shows once it answers.
                GraveRemote.GraveInfo info = GraveRemote.Info;
                // A cached answer for a different grave counts as none, so a newer grave is asked
                // about again.
                if (info == null || info.Id != id)
                {
                    GraveRemote.Ask(id);
                    Note(content, "Looking for your grave...");
                    return;
                }
                if (!info.Exists)
                {
                    // Clearing the id and saving makes later visits stop at the first check
                    // instead of asking again.
                    w.NewestTomb = "";
                    Wallet.Save();
                    Note(content, "Your newest grave is gone.");
                    return;
                }

                long cost = GraveRemote.Cost(info);
                // Counts item entries, so a full stack of one material counts as one.
                int stacks = info.Items.GetAllItems().Count;
                string what = $"{stacks} item stacks" + (info.Echoes > 0 ? $" and {info.Echoes:N0} Echoes" : "");
                ShopRows.RawRow(content, 85f, "<color=#ffd173>Newest grave</color>  " + what,
                                $"{cost:N0}", w.Echoes < cost, "Recover", w.Echoes >= cost, () =>
                                {
                                    // A false Pull is reported as a shortage of Echoes, and the
                                    // shop is rebuilt either way.
                                    if (!GraveRemote.Pull(info))
                                    {
                                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Not enough Echoes");
                                    }
                                    EchoShop.Refresh();
                                });
                Note(content, "Brings everything to you, no walk back.\nCosts twice the toll at the grave; " +
                              "items that do not fit drop at your feet.", -20f);
            });
        }

        /// <summary>
        /// Centred text at a given height; y defaults to the middle of the content.
        /// </summary>
        static void Note(RectTransform content, string text, float y = 0f)
        {
            var gm = GUIManager.Instance;
            var t = gm.CreateText(text, content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                  new Vector2(0f, y), gm.AveriaSerifBold, 16, Color.white, true,
                                  Color.black, 560f, 60f, false).GetComponent<Text>();
            t.alignment = TextAnchor.MiddleCenter;
        }
    }
}
