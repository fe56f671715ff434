/*
 * The host's part, on the stand-ins: what BepInEx does (config folder, the plugin's GameObject,
 * Awake, then Start) and what the game does (a world with this process as the server or as a
 * client of a server in this process, an ObjectDB with a few items and recipes, a local player
 * with some of them equipped, then frames). Run takes one typed line: a host verb for what a player
 * does with keyboard and mouse, else a console command.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using Rebirth;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Shared, static driver for one world: Start must run first, since every other method reads
    /// Game, ObjectDB, the HUD or the local player it sets up, and each action ends by advancing
    /// the engine one or more frames so the game and the plugin react before the next line is read.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Length of one engine step in seconds; every action ticks by it, so Wait(1.5f) runs about
        /// 75 frames.
        /// </summary>
        public const float Frame = 0.02f;
        /// <summary>
        /// Peer ids: Start makes this process peer 1 with the server at 1, and Join as a client
        /// switches its own id to 2 while the server stays 1.
        /// </summary>
        private const long ServerPeer = 1, ClientPeer = 2;
        /// <summary>
        /// Inactive root that every built prefab hangs under, so those objects stay inactive in the
        /// hierarchy and serve only as templates.
        /// </summary>
        private static GameObject _prefabs;
        /// <summary>
        /// Kept from Start so that SpawnPlayer, which also runs again after a death, knows whether
        /// to mark the shield as an Epic item.
        /// </summary>
        private static bool _epicLoot;

        public static Player Me => Player.m_localPlayer;

        /// <summary>Starts the world and the plugin; mods are loaded as BepInEx would find them.</summary>
        public static void Start(string configPath, bool client = false, bool epicMmo = true, bool epicLoot = false)
        {
            // Set before any plugin component is added, so the plugins read their config from the
            // given folder.
            Paths.ConfigPath = configPath;
            // The object and RPC managers exist before any game component is added.
            ZDOMan.instance = new ZDOMan();
            ZRoutedRpc.instance = new ZRoutedRpc(ServerPeer, ServerPeer);
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);
            var main = new GameObject("_GameMain");
            // The game's singletons share one object; ObjectDB must be among them before
            // BuildObjectDB, which writes into ObjectDB.instance.
            foreach (var t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(MessageHud), typeof(global::Console), typeof(Chat), typeof(InventoryGui) })
                main.AddComponent(t);
            BuildObjectDB();
            var game = main.AddComponent<Game>();
            game.m_playerPrefab = PlayerPrefab();
            // The profile file is "characters/Player.txt" beside the config folder; for
            // "BepInEx/config" that is ".../BepInEx/characters/Player.txt".
            game.m_profile = new PlayerProfile(CharacterFile(configPath), "Player", 1);
            game.m_profile.Load();
            // The torch is registered with the scene's prefabs after the ObjectDB is built.
            ZNetScene.instance.m_prefabs.Add(Torch());

            var manager = new GameObject("BepInEx_Manager");
            _epicLoot = epicLoot;
            // Mods are loaded by assembly name, skipping the ones switched off, and every
            // BaseUnityPlugin subclass in them is added before Plugin itself.
            foreach (var mod in new[] { epicMmo ? "EpicMMO" : null, epicLoot ? "EpicLoot" : null }.Where(m => m != null))
                foreach (var t in Assembly.Load(mod).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)))) manager.AddComponent(t);
            manager.AddComponent<Plugin>();
            // The HUD is built only after all plugins are added, so their parts can attach to it.
            LoadScene();
            Engine.Tick(Frame);                       // Start: Plugin.Start, Game.Start
            // Joining happens after the first tick, so Game.Start has already run once as the
            // server.
            if (client) Join();
            SpawnPlayer();
        }

        /// <summary>The character's file, in "characters" beside the config folder.</summary>
        public static string CharacterFile(string configPath) =>
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(configPath)), "characters", "Player.txt");

        /// <summary>The world's scene loads: the game's HUD wakes (mods add their parts to it), then Jotunn makes its GUI root.</summary>
        public static void LoadScene()
        {
            if (Hud.instance != null) UnityEngine.Object.Destroy(Hud.instance.gameObject);
            new GameObject("Hud").AddComponent<Hud>();
            GUIManager.SceneLoaded();
        }

        /// <summary>Joins the server in this process as a client (this process becomes another peer), or becomes the server again.</summary>
        public static void Join(bool client = true)
        {
            // Join(false) puts this process back as the server peer.
            ZRoutedRpc.instance = new ZRoutedRpc(client ? ClientPeer : ServerPeer, ServerPeer);
            if (client) ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = ClientPeer });
            // Game.Start is not public, so it is called by reflection to run the game's start
            // again under the new peer id.
            typeof(Game).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game.instance, null);
            // Jotunn's synchronization is completed only for a client.
            if (client) SynchronizationManager.Synchronized();
        }

        /// <summary>The local player enters the world with a sword, a shield and a tunic equipped and some wood.</summary>
        public static Player SpawnPlayer()
        {
            var p = Game.instance.SpawnPlayer(Vector3.zero);
            var inv = p.GetInventory();
            // Each added item is equipped at once; AddItem's result is the item data EquipItem
            // needs.
            foreach (var name in new[] { "SwordIron", "ShieldWood", "ArmorLeatherChest" }) p.EquipItem(inv.AddItem(ObjectDB.instance.GetItemPrefab(name), 1));
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            // With EpicLoot the shield is an Epic item: the mod keeps a magic item's rarity in its custom data.
            if (_epicLoot) p.GetLeftItem().m_customData["EpicLoot.Rarity"] = "Epic";
            // One frame lets the game and the plugin react to the new player before it is
            // returned.
            Engine.Tick(Frame);
            return p;
        }

        /// <summary>
        /// Builds a named object under the inactive prefab root with the given components.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Registers one item: for "SwordIron" the shared name is "$item_swordiron" and the
        /// localization key drops the "$", giving "item_swordiron". Unstackable items (stack 1) get
        /// 4 quality levels, and stackables get 1.
        /// </summary>
        private static ItemDrop Item(string name, string word, ItemDrop.ItemData.ItemType type, float weight, int stack = 1)
        {
            var drop = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            var sh = drop.m_itemData.m_shared;
            sh.m_name = "$item_" + name.ToLowerInvariant();
            sh.m_itemType = type;
            sh.m_weight = weight;
            sh.m_maxStackSize = stack;
            sh.m_maxQuality = stack == 1 ? 4 : 1;
            // The drop prefab points back at the item's own object.
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            Localization.instance.AddWord(sh.m_name.Substring(1), word);
            ObjectDB.instance.m_items.Add(drop.gameObject);
            return drop;
        }

        /// <summary>
        /// Gives an item a skill and durability, and starts it at full durability.
        /// </summary>
        private static ItemDrop Gear(ItemDrop drop, Skills.SkillType skill, float durability)
        {
            drop.m_itemData.m_shared.m_skillType = skill;
            drop.m_itemData.m_shared.m_useDurability = true;
            drop.m_itemData.m_shared.m_maxDurability = durability;
            drop.m_itemData.m_durability = durability;
            return drop;
        }

        /// <summary>
        /// Adds one recipe; each part is a resource, its base amount and the extra amount per
        /// quality level.
        /// </summary>
        private static void Recipe(ItemDrop item, params (ItemDrop res, int amount, int perLevel)[] parts) =>
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = item,
                m_resources = parts.Select(p => new Piece.Requirement { m_resItem = p.res, m_amount = p.amount, m_amountPerLevel = p.perLevel }).ToArray()
            });

        /// <summary>
        /// Builds the item catalog used here. Bronze and ArrowFlint are only items, with no recipe.
        /// For example, the iron sword costs 2 wood and 20 iron, plus 10 more iron per level.
        /// </summary>
        private static void BuildObjectDB()
        {
            var wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 2, 50);
            var iron = Item("Iron", "Iron", ItemDrop.ItemData.ItemType.Material, 1, 30);
            var leather = Item("LeatherScraps", "Leather scraps", ItemDrop.ItemData.ItemType.Material, 0.5f, 50);
            Item("Bronze", "Bronze", ItemDrop.ItemData.ItemType.Material, 1, 30);
            Item("ArrowFlint", "Flint arrow", ItemDrop.ItemData.ItemType.Ammo, 0.1f, 100);

            var sword = Gear(Item("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1.5f), Skills.SkillType.Swords, 200);
            sword.m_itemData.m_shared.m_damages.m_slash = 55;
            sword.m_itemData.m_shared.m_damagesPerLevel.m_slash = 6;
            sword.m_itemData.m_shared.m_attack.m_attackStamina = 8;
            var club = Gear(Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2), Skills.SkillType.Clubs, 100);
            club.m_itemData.m_shared.m_damages.m_blunt = 12;
            var shield = Gear(Item("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 4), Skills.SkillType.Blocking, 100);
            shield.m_itemData.m_shared.m_blockPower = 10;
            shield.m_itemData.m_shared.m_blockPowerPerLevel = 5;
            var tunic = Gear(Item("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 5), Skills.SkillType.None, 400);
            tunic.m_itemData.m_shared.m_armor = 2;
            tunic.m_itemData.m_shared.m_armorPerLevel = 2;

            Recipe(sword, (wood, 2, 0), (iron, 20, 10));
            Recipe(club, (wood, 6, 3));
            Recipe(shield, (wood, 10, 5));
            Recipe(tunic, (leather, 6, 6));
        }

        /// <summary>The grave the player leaves, and the player.</summary>
        private static GameObject PlayerPrefab()
        {
            var grave = Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            var player = Prefab("Player", typeof(ZNetView), typeof(Animator), typeof(ZSyncAnimation), typeof(Player));
            // The player prefab carries the grave it leaves on death.
            player.GetComponent<Player>().m_tombstone = grave;
            return player;
        }

        /// <summary>The blue ground torch; its flame is a blank placeholder.</summary>
        private static GameObject Torch()
        {
            var torch = Prefab("piece_groundtorch_blue", typeof(Fireplace));
            // The flame is an inactive child, and the Fireplace holds it as its enabled object.
            var flame = new GameObject("_enabled");
            flame.transform.SetParent(torch.transform);
            flame.SetActive(false);
            torch.GetComponent<Fireplace>().m_enabledObject = flame;
            return torch;
        }

        /// <summary>
        /// Ticks in whole frames until the elapsed time reaches the given seconds; zero or a
        /// negative value ticks nothing.
        /// </summary>
        public static void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += Frame) Engine.Tick(Frame);
        }

        /// <summary>What is on screen: every visible text of the game's HUD and Jotunn's GUI, and the XP bar.</summary>
        public static string Screen()
        {
            // Walks the active components under both roots. A button becomes "[label]", with "
            // (disabled)" appended when it cannot be clicked. A text becomes plain text unless its
            // direct parent is a button, since the label already shows that text. The XpBarFill
            // image becomes its width against its parent's, e.g. "XP bar 150 of 300 px". Every
            // other component is dropped, as are blank lines.
            var lines = new[] { Hud.instance.m_rootObject, GUIManager.CustomGUIFront }.SelectMany(g => g.GetComponentsInChildren<Component>())
                .Select(c => c is Button b ? $"[{Label(b)}]{(b.interactable ? "" : " (disabled)")}"
                    : c is Text t && !(t.transform.parent?.GetComponent<Button>() != null) ? Plain(t.text)
                    : c is Image && c.gameObject.name == "XpBarFill" ? $"XP bar {((RectTransform)c.transform).sizeDelta.x:0} of {((RectTransform)c.transform.parent).sizeDelta.x:0} px"
                    : null)
                .Where(l => !string.IsNullOrWhiteSpace(l));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Includes inactive texts and takes the first; a button with no text has the label "".
        /// </summary>
        private static string Label(Button b) => b.GetComponentsInChildren<Text>(true).FirstOrDefault()?.text ?? "";
        /// <summary>
        /// Strips any tags, e.g. "&lt;b&gt;Lv 3&lt;/b&gt;" gives "Lv 3"; null gives "".
        /// </summary>
        public static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]+>", "");

        /// <summary>
        /// Searches only Jotunn's front GUI root, matching labels without regard to case. nth
        /// counts from 1 among equal labels. It returns false when no such button exists or it is
        /// disabled; otherwise it clicks and lets one frame pass.
        /// </summary>
        public static bool Click(string label, int nth = 1)
        {
            var button = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .Where(b => string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault();
            if (button == null || !button.interactable) return false;
            button.onClick.Invoke();
            Engine.Tick(Frame);
            return true;
        }

        /// <summary>
        /// All keys are pressed within the same single frame.
        /// </summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (var k in keys) Input.Press(k);
            Engine.Tick(Frame);
        }

        /// <summary>The nearest grave within reach, as the crosshair would find it.</summary>
        public static TombStone GraveInFront() =>
            UnityEngine.Object.FindObjectsOfType<TombStone>().Where(t => Vector3.Distance(t.transform.position, Me.transform.position) < 5f)
                .OrderBy(t => Vector3.Distance(t.transform.position, Me.transform.position)).FirstOrDefault();

        /// <summary>The world key each boss sets when it dies, as the game's creatures carry it.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> BossKey = new System.Collections.Generic.Dictionary<string, string>
        {
            ["Eikthyr"] = "defeated_eikthyr", ["gd_king"] = "defeated_gdking", ["Bonemass"] = "defeated_bonemass", ["Dragon"] = "defeated_dragon",
            ["GoblinKing"] = "defeated_goblinking", ["SeekerQueen"] = "defeated_queen", ["Fader"] = "defeated_fader"
        };

        /// <summary>Spawns a creature in front of the player and fights it to death with the right-hand weapon.</summary>
        public static string Kill(string prefab, int stars)
        {
            // The name follows Unity's "(Clone)" naming of spawned instances; stars 0 gives level
            // 1.
            var creature = new GameObject(prefab + "(Clone)").AddComponent<Character>();
            creature.m_level = stars + 1;
            // A creature not in BossKey sets no world key.
            creature.m_defeatSetGlobalKey = BossKey.TryGetValue(prefab, out var key) ? key : "";
            // Health is 100 per level, e.g. 2 stars gives 300.
            creature.m_health = 100f * (stars + 1);
            creature.transform.position = Me.transform.position + Vector3.forward;
            var weapon = Me.GetRightItem();
            int hits = 0;
            float damage = 0, stamina = 0;
            // The 1000-hit cap ends the loop for a weapon that does no damage.
            while (!creature.IsDead() && hits < 1000)
            {
                var hit = new HitData { m_attacker = Me };
                if (weapon != null)
                {
                    var attack = weapon.m_shared.m_attack;
                    attack.m_character = Me;
                    attack.m_weapon = weapon;
                    // Damage and stamina are taken per swing, so the report shows the last swing's
                    // values; unarmed swings do 10 blunt.
                    stamina = attack.GetAttackStamina();
                    hit.m_damage = weapon.GetDamage();
                }
                else hit.m_damage.m_blunt = 10;
                damage = hit.m_damage.GetTotalDamage();
                hits++;
                creature.Damage(hit);
            }
            Engine.Tick(Frame);
            // Example result: "Killed Eikthyr (0 stars) in Meadows: 2 hits of 55 damage, 8 stamina
            // each", with the biome read at the creature's position.
            return $"Killed {prefab} ({stars} stars) in {Heightmap.FindBiome(creature.transform.position)}: {hits} hits of {damage:0.#} damage, {stamina:0.#} stamina each";
        }

        /// <summary>Dies, then waits for the respawn.</summary>
        public static void Die()
        {
            // The old body is kept, so the loop below ends as soon as Me becomes a new player, or
            // after 10 seconds (about 500 frames).
            var body = Me;
            // 1e6 blunt is far above any health set here, so one hit kills.
            body.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1e6f } });
            for (float t = 0; t < 10f && Me == body; t += Frame) Engine.Tick(Frame);
        }

        /// <summary>One typed line. Returns false for quit.</summary>
        public static bool Run(string line)
        {
            // A null line is treated as empty, and repeated spaces yield no empty words.
            var w = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank line still lets one frame pass.
            if (w.Length == 0) { Engine.Tick(Frame); return true; }
            var rest = string.Join(" ", w.Skip(1));
            switch (w[0].ToLowerInvariant())
            {
                case "quit": Game.instance.SavePlayerProfile(true); return false;
                case "press":
                    // An unknown key name maps to None, which makes the whole command print its
                    // usage.
                    var keys = w.Skip(1).Select(k => Enum.TryParse(k, true, out KeyCode c) ? c : KeyCode.None).ToArray();
                    if (keys.Length == 0 || keys.Contains(KeyCode.None)) Out("press <key> [<key> ...]: keys are Unity key names, e.g. press H, press Tab");
                    else Press(keys.Reverse().ToArray());
                    break;
                case "click":
                    // "Buy #2" gives label "Buy" and the 2nd match; without "#n" the lazy label
                    // takes the whole text and the first match is used.
                    var m = Regex.Match(rest, @"^(.*?)(?:\s+#(\d+))?$");
                    if (!Click(m.Groups[1].Value, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1)) Out($"No enabled button '{m.Groups[1].Value}' on screen.");
                    break;
                // A frame passes first, so the listing reflects the latest state.
                case "screen": Engine.Tick(Frame); Out(Screen()); break;
                case "look": Out(GraveInFront() is TombStone g ? Plain(g.GetHoverText()) : "No grave in front."); break;
                case "use":
                case "altuse":
                    // "altuse" passes true as Interact's third argument; "use" passes false.
                    if (GraveInFront() is TombStone grave) Out($"{(grave.Interact(Me, false, w[0] == "altuse") ? "Opened" : "Nothing opens")}.");
                    else Out("No grave in front.");
                    Engine.Tick(Frame);
                    break;
                case "kill":
                    if (w.Length < 2) Out("kill <prefab> [stars]");
                    else Out(Kill(w[1], w.Length > 2 && int.TryParse(w[2], out var s) ? s : 0));
                    break;
                case "die": Die(); break;
                case "biome":
                    // None is rejected; a valid biome is set world-wide, then 1.5 seconds pass so
                    // the plugin can notice it.
                    if (Enum.TryParse(rest, true, out Heightmap.Biome b) && b != Heightmap.Biome.None) { Heightmap.s_worldBiome = b; Wait(1.5f); }
                    else Out("biome <" + string.Join("|", Enum.GetNames(typeof(Heightmap.Biome)).Skip(1)) + ">");
                    break;
                // A missing or unparsable duration waits 1 second.
                case "wait": Wait(float.TryParse(rest, out var sec) ? sec : 1f); break;
                default:
                    // The untrimmed original line goes to the game console.
                    global::Console.instance.TryRunCommand(line);
                    Engine.Tick(Frame);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Where all host output goes; it can be replaced to capture it.
        /// </summary>
        public static Action<string> Out = System.Console.WriteLine;
    }
}
