/*
 * Lets the shrine inspect and recover the player's own grave through the server. Ask sends a query
 * that OnQuery answers with the grave's state, packed by Write. The reply is decoded by Read into
 * Info, and the shop is refreshed. Pull charges the cost up front and queues it in _paidForPull.
 * The server's OnPull packs the grave and then destroys it, and OnPulled on the client takes the
 * oldest charge, credits the yield and hands over the items, or refunds that charge if the grave
 * is gone.
 * The handlers are registered on every peer at Game.Start, so the request handlers check IsServer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Rebirth.Core;
using Rebirth.Mark;
using UnityEngine;

namespace Rebirth.Tombstones
{
    // Inspect or recover your own grave through the shrine, by ZDOID.
    // Remote queries ride ZRoutedRpc because the grave's zone is generally not
    // loaded here.
    public static class GraveRemote
    {
        private const string QueryRpc = "Rebirth_GraveQuery";  // ZDOID id -> GraveInfo back
        private const string InfoRpc = "Rebirth_GraveInfo";
        private const string PullRpc = "Rebirth_GravePull";    // ZDOID id -> GraveInfo back
        private const string PulledRpc = "Rebirth_GravePulled";
        /// <summary>
        /// Must match the paid key in TombstonePatches.
        /// </summary>
        private const string PaidKey = "rebirth_paid";
        /// <summary>
        /// Stops a repeated Ask for the same id from sending again until Forget resets it.
        /// </summary>
        private static ZDOID _asked = ZDOID.None;
        /// <summary>
        /// The amounts charged for the pulls still in flight, oldest first, kept so each reply can
        /// refund its own.
        /// </summary>
        private static readonly Queue<long> _paidForPull = new Queue<long>();
        /// <summary>
        /// When Exists is false only Id is filled. Value is computed on the receiving client from
        /// Items.
        /// </summary>
        public class GraveInfo
        {
            public ZDOID Id;
            public bool Exists;
            public bool Paid;
            public long Echoes;
            public long Xp;
            public int Life;
            public Inventory Items;
            public double Value;
        }

        public static GraveInfo Info { get; private set; }

        private static bool IsServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        public static void Ask(ZDOID id)
        {
            if (id.IsNone() || id == _asked) return;

            _asked = id;
            // Info stays null until the reply arrives.
            Info = null;
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc,
                new object[] { id, Game.instance.GetPlayerProfile().GetPlayerID() });
        }

        public static void Forget()
        {
            _asked = ZDOID.None;
            Info = null;
        }

        public static long Cost(GraveInfo g)
        {
            BalanceSettings s = RebirthConfig.Settings;
            long fee = Tombstone.ShrineRecoverCost(g.Value, Wallet.Tier, s);
            // If the toll was already paid at the grave, it is subtracted from the shrine fee,
            // with a floor of zero: a fee of 500 with a paid toll of 200 costs 300, and a fee of
            // 150 costs 0.
            return g.Paid ? Math.Max(0L, fee - Tombstone.Toll(g.Value, Wallet.Tier, s)) : fee;
        }

        // Returns true if the request was sent (the server re-checks everything).
        public static bool Pull(GraveInfo g)
        {
            long cost = Cost(g);
            // If the charge fails, no request is sent.
            if (!Shop.Charge(Wallet.State, cost)) return false;

            _paidForPull.Enqueue(cost);
            Wallet.Save();
            ZRoutedRpc.instance.InvokeRoutedRPC(PullRpc,
                new object[] { g.Id, Game.instance.GetPlayerProfile().GetPlayerID() });
            return true;
        }

        // Only a grave owned by this player and carrying an owner name counts.
        private static ZDO OwnGrave(ZDOID id, long playerId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // A player id of zero is rejected, as is a ZDO with a different owner or an empty
            // owner name.
            if (playerId == 0L || zdo == null
                || zdo.GetLong(ZDOVars.s_owner, 0L) != playerId
                || zdo.GetString(ZDOVars.s_ownerName, "") == "")
                return null;

            return zdo;
        }

        private static void OnQuery(long sender, ZDOID id, long playerId)
        {
            if (!IsServer) return;

            // The grave's owner is checked against the id MarkServer maps the sending peer to.
            long real = MarkServer.PlayerIdOf(sender);
            ZPackage result = Write(id, OwnGrave(id, real));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, new object[] { result });
        }

        // Ownership goes to the server before the delete, so the server's copy is
        // the one destroyed.
        private static void OnPull(long sender, ZDOID id, long playerId)
        {
            if (!IsServer) return;

            ZDO zdo = OwnGrave(id, MarkServer.PlayerIdOf(sender));
            // The grave is packed before it is destroyed, so the reply still carries its contents.
            ZPackage result = Write(id, zdo);
            if (zdo != null)
            {
                // The server's own session id.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, PulledRpc, new object[] { result });
        }

        private static ZPackage Write(ZDOID id, ZDO zdo)
        {
            ZPackage pkg = new ZPackage();
            // The fields are written in the same order Read reads them.
            pkg.Write(id);
            pkg.Write(zdo != null);
            if (zdo == null) return pkg;

            pkg.Write(zdo.GetBool(PaidKey, false));
            pkg.Write(zdo.GetLong(TombstonePatches.EchoesKey, 0L));
            pkg.Write(zdo.GetLong(TombstonePatches.XpKey, 0L));
            pkg.Write(zdo.GetInt(TombstonePatches.LifeKey, 0));
            byte[] raw = zdo.GetByteArray(ZDOVars.s_items, null);
            // A grave with no stored items sends an empty saved 1×1 inventory, so Read always has
            // bytes to load.
            if (raw == null)
            {
                ZPackage empty = new ZPackage();
                new Inventory("RebirthGrave", null, 1, 1).Save(empty);
                raw = empty.GetArray();
            }
            pkg.Write(raw);
            return pkg;
        }

        private static GraveInfo Read(ZPackage pkg)
        {
            GraveInfo g = new GraveInfo { Id = pkg.ReadZDOID(), Exists = pkg.ReadBool() };
            if (!g.Exists) return g;

            g.Paid = pkg.ReadBool();
            g.Echoes = pkg.ReadLong();
            g.Xp = pkg.ReadLong();
            g.Life = pkg.ReadInt();
            // A 16×16 inventory is used to receive whatever the grave held.
            g.Items = new Inventory("RebirthGrave", null, 16, 16);
            g.Items.Load(new ZPackage(pkg.ReadByteArray()));
            g.Value = RecipeBook.ValueOf(g.Items);
            return g;
        }

        // A missing grave refunds the fee; otherwise its yield is credited and its
        // items handed over, with what doesn't fit dropped at the player's feet.
        private static void OnPulled(long sender, ZPackage pkg)
        {
            GraveInfo g = Read(pkg);
            Player player = Player.m_localPlayer;
            RebirthState s = Wallet.State;
            long paid = _paidForPull.Count > 0 ? _paidForPull.Dequeue() : 0L;

            if (!g.Exists || player == null)
            {
                // A missing grave or an absent player refunds this pull's whole charge.
                s.Echoes += paid;      // Refund before anything else can throw.
                Wallet.Save();
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, "Your grave is gone");
                Forget();
                UI.EchoShop.Refresh();
                return;
            }

            // XP is added only when the ledger accepts the recovery and the grave belongs to the
            // current life.
            if (MarkLedger.TryRecover(s, MarkIds.ToText(g.Id), g.Echoes, g.Xp)
                && g.Xp > 0L && TombstonePatches.SameLife(g.Life))
                Plugin.Xp?.AddExp(g.Xp);

            if (s.NewestTomb == MarkIds.ToText(g.Id)) s.NewestTomb = "";
            Wallet.Save();

            Inventory inv = player.GetInventory();
            int dropped = 0;
            foreach (ItemDrop.ItemData item in g.Items.GetAllItems())
            {
                // Items that do not fit are dropped one unit ahead of the player and one unit up,
                // and counted.
                if (inv.AddItem(item)) continue;

                ItemDrop.DropItem(item, item.m_stack,
                    player.transform.position + player.transform.forward + Vector3.up,
                    Quaternion.identity);
                dropped++;
            }

            player.Message(MessageHud.MessageType.Center,
                dropped > 0 ? string.Format("Grave recovered ({0} stacks at your feet)", dropped) : "Grave recovered");
            Forget();
            UI.EchoShop.Refresh();
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Register
        {
            /// <summary>
            /// Runs at every game start on each peer, so both the request handlers and the reply
            /// handlers exist everywhere.
            /// </summary>
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZDOID, long>(QueryRpc, OnQuery);
                ZRoutedRpc.instance.Register<ZDOID, long>(PullRpc, OnPull);
                ZRoutedRpc.instance.Register<ZPackage>(InfoRpc,
                    (_, pkg) => { Info = Read(pkg); UI.EchoShop.Refresh(); });
                ZRoutedRpc.instance.Register<ZPackage>(PulledRpc, OnPulled);
            }
        }
    }
}
