/*
 * Loads five catalog files from the BepInEx config folder, writing defaults for any that are
 * missing, parses them into the public lists, and on a client replaces them with the server's text
 * through one RPC. Init registers the RPC and reads the local files; RequestFromServer sends an
 * empty request; the server answers with all its texts in file order; the client stores them,
 * marks itself final and parses again. The index order of Files is shared by LoadLocal, Apply and
 * both RPC handlers, so each parser's input depends on it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Rebirth.Core;

namespace Rebirth
{
    /// <summary>
    /// The catalogs (merchant, bosses, item tiers) live here as real files that
    /// a server operator can edit. Jotunn builtin sync does not know these file
    /// types, so a small RPC does: when a client enters a world it asks the
    /// server and gets the files back as text. Every machine reads and writes
    /// its own copy of these folders, so installing Rebirth still changes
    /// nothing in the world.
    /// </summary>
    public static class CatalogSync
    {
        public static List<MerchantItem> Merchant { get; private set; }
        public static BossList Bosses { get; private set; }
        public static Dictionary<string, int> ItemTiers { get; private set; }
        public static ScalingFile Scaling { get; private set; }

        public static EquipLoadFile EquipLoad { get; private set; }

        /// <summary>
        /// True once these lists are final on this machine: the server's are
        /// final at once, a client's once it has asked the server.
        /// </summary>
        public static bool IsFinal => _received || ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// A name's index here is its index in _texts and in Apply, so reordering this array
        /// changes which parser reads which text.
        /// </summary>
        private static readonly string[] Files = {
            Catalog.FileMerchant, Catalog.FileBosses, Catalog.FileItemTiers, Catalog.FileScaling, Catalog.FileEquipLoad
        };
        private static CustomRPC _rpc;
        /// <summary>
        /// Raw text of each file; the server sends exactly these strings, and after ClientReceive a
        /// client holds the server's texts instead of its own.
        /// </summary>
        private static string[] _texts = new string[Files.Length];
        /// <summary>
        /// Set only in ClientReceive and cleared on every new request, so IsFinal is false on a
        /// client between request and reply.
        /// </summary>
        private static bool _received;

        public static void Init()
        {
            // The same RPC name carries both directions: ServerReceive handles a request on the
            // server, ClientReceive handles the reply on the client.
            _rpc = NetworkManager.Instance.AddRPC("Rebirth_Catalog", ServerReceive, ClientReceive);
            LoadLocal();
        }

        /// <summary>Creates missing catalog files and reads them from disk.</summary>
        private static void LoadLocal()
        {
            var folder = Path.Combine(Paths.ConfigPath, "Rebirth");
            Directory.CreateDirectory(folder);
            for (var i = 0; i < Files.Length; i++)
            {
                var path = Path.Combine(folder, Files[i]);
                // A missing file is created once from its default, or empty when DefaultText
                // returns null; an existing file is never overwritten, so operator edits survive.
                if (!File.Exists(path)) File.WriteAllText(path, Catalog.DefaultText(Files[i]) ?? "");
                _texts[i] = File.ReadAllText(path);
            }
            Apply(_texts);
        }

        /// <summary>Parses the catalog texts and publishes the lists.</summary>
        private static void Apply(string[] texts)
        {
            string merchantError, bossError, tierError;
            Merchant = Catalog.ParseMerchant(texts[0], out merchantError);
            Bosses = Catalog.ParseBosses(texts[1], out bossError);
            ItemTiers = Catalog.ParseItemTiers(texts[2], out tierError);
            Scaling = Catalog.ParseScaling(texts.Length > 3 ? texts[3] : null, out string scalingError, out var scalingWarnings);
            foreach (var w in scalingWarnings) Plugin.Log.LogInfo($"Rebirth/{Files[3]}: {w}");
            Report(Files[0], merchantError);
            Report(Files[1], bossError);
            Report(Files[2], tierError);
            if (scalingError != null)
                Plugin.Log.LogInfo($"Rebirth/{Files[3]} could not be read ({scalingError}); default weapon scaling is used.");
            EquipLoad = Catalog.ParseEquipLoad(texts.Length > 4 ? texts[4] : null, out string equipError, out var equipWarnings);
            foreach (var w in equipWarnings) Plugin.Log.LogInfo($"Rebirth/{Files[4]}: {w}");
            if (equipError != null)
                Plugin.Log.LogInfo($"Rebirth/{Files[4]} could not be read ({equipError}); items use their own weight.");
            // Runs after every parse, whether the texts came from disk or from the server.
            Rebirth.EchoLevel.WeaponRules.Reset();
        }

        /// <summary>
        /// Errors only go to the log; the other files still load.
        /// </summary>
        private static void Report(string file, string error)
        {
            if (error != null)
                Plugin.Log.LogInfo($"Rebirth/{file} could not be read ({error}); that list is empty until it is fixed.");
        }

        /// <summary>Client asks the server for its catalogs once it has joined.</summary>
        public static void RequestFromServer()
        {
            // The server and a game without a network are already final, so they send nothing.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            _received = false;
            // The package is empty because ServerReceive never reads it; its arrival alone is the
            // request.
            _rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), new ZPackage());
        }

        private static System.Collections.IEnumerator ServerReceive(long sender, ZPackage request)
        {
            var pkg = new ZPackage();
            // The count goes first so the client knows how many strings follow; a null text is
            // sent as an empty string.
            pkg.Write(_texts.Length);
            foreach (var t in _texts) pkg.Write(t ?? "");
            _rpc.SendPackage(sender, pkg);
            yield break;
        }

        private static System.Collections.IEnumerator ClientReceive(long sender, ZPackage pkg)
        {
            var count = pkg.ReadInt();
            var texts = new string[Files.Length];
            // Every sent string is read to keep the package in step; extra ones are dropped, and
            // if fewer arrive the missing entries stay null.
            for (var i = 0; i < count; i++)
            {
                var text = pkg.ReadString();
                if (i < texts.Length) texts[i] = text;
            }
            _texts = texts;
            _received = true;
            Apply(texts);
            yield break;
        }
    }
}
