/*
 * Stand-in for the rest of the game, which can't be had here: the item and recipe database, the
 * character's file, the world (global keys, biomes, the player's spawn and respawn), graves and
 * containers, the HUD's root, and the screens the plugin asks about (console, menus, chat,
 * inventory, store, map, messages).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}

/// <summary>The character, kept in a text file: its custom data, one key=value a line.</summary>
public class PlayerProfile
{
    private readonly string _file, _name;
    private readonly long _id;
    /// <summary>The character's saved custom data; every spawn of this character shares it.</summary>
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PlayerProfile(string filename, string name, long id) { _file = filename; _name = name; _id = id; }
    public string GetName() => _name;
    public long GetPlayerID() => _id;

    /// <summary>
    /// Only the custom data is kept, as key=value text lines; everything else the game's own
    /// profile saves for a character is left out.
    /// </summary>
    public bool Load()
    {
        m_customData.Clear();
        if (!File.Exists(_file)) return false;
        foreach (var line in File.ReadAllLines(_file).Where(l => l.Contains('=')))
            m_customData[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        return true;
    }

    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file)));
        File.WriteAllLines(_file, m_customData.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    public PlayerProfile m_profile;
    /// <summary>The game saves the character every half hour of play, and at logout.</summary>
    private const float SaveInterval = 1800f;
    private float _saveTimer;
    private void Awake() => instance = this;
    private void Start() { }
    public PlayerProfile GetPlayerProfile() => m_profile;
    /// <summary>
    /// setLogoutPoint is ignored, and only the custom data is written.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint) => m_profile.Save();

    private void Update()
    {
        if ((_saveTimer += Time.deltaTime) < SaveInterval) return;
        _saveTimer = 0;
        SavePlayerProfile(false);
    }

    /// <summary>Spawns the local player from the profile, as entering the world does.</summary>
    public Player SpawnPlayer(Vector3 position)
    {
        if (Player.m_localPlayer != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        var player = Instantiate(m_playerPrefab, position, Quaternion.identity).GetComponent<Player>();
        player.m_customData = m_profile.m_customData;
        Player.m_localPlayer = player;
        var zdo = player.GetComponent<ZNetView>()?.GetZDO();
        zdo?.Set(ZDOVars.s_playerID, m_profile.GetPlayerID());
        var peer = ZNet.instance?.GetPeer(ZRoutedRpc.instance.LocalPeerID);
        if (peer != null && zdo != null) peer.m_characterID = zdo.m_uid;
        typeof(Player).GetMethod("OnSpawned", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(player, new object[] { false });
        return player;
    }

    public void RequestRespawn(float delay) => StartCoroutine(Respawn(delay));

    private IEnumerator Respawn(float delay)
    {
        yield return new WaitForSeconds(delay);
        SpawnPlayer(Vector3.zero);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private void Awake() => instance = this;
    public List<string> GetGlobalKeys() => _keys.ToList();
    public bool GetGlobalKey(string key) => _keys.Contains(key);
    public void SetGlobalKey(string key) => _keys.Add(key);
    public void ResetGlobalKeys() => _keys.Clear();
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    /// <summary>The stand-in world is one biome at a time, wherever one stands.</summary>
    public static Biome s_worldBiome = Biome.Meadows;
    /// <summary>
    /// The point is ignored and the one static biome is returned, unlike the game, where the biome
    /// depends on where the point lies.
    /// </summary>
    public static Biome FindBiome(Vector3 point) => s_worldBiome;
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, 8, 4);
        var saved = m_nview?.GetZDO()?.GetByteArray(ZDOVars.s_items);
        if (saved != null) m_inventory.Load(new ZPackage(saved));
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory() => m_inventory;

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public ZNetView m_nview;
    public Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) UpdateDespawn();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public string GetOwnerName() => m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "");
    public bool IsOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) == Game.instance.GetPlayerProfile().GetPlayerID();

    public string GetHoverText() =>
        Localization.instance.Localize(m_text + " " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    /// <summary>Opens the grave; an empty one is gone once its owner has emptied it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance.Show(m_container);
        return true;
    }

    private void UpdateDespawn()
    {
        if (m_container.GetInventory().NrOfItems() == 0 && m_nview.IsOwner() && InventoryGui.instance?.m_currentContainer != m_container)
            ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>The game's HUD; Awake builds its root, under which mods put their own parts.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform);
    }
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown; the host prints them.</summary>
    public static Action<MessageType, string> Shown = (t, m) => System.Console.WriteLine($"[{t}] {m}");
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        Shown(type, text);
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift", ["piece_container_open"] = "Open", ["piece_tombstone"] = "Grave"
    };

    public void AddWord(string key, string word) => _words[key] = word;
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => _words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

/// <summary>The game's console: typed lines run the registered commands.</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    public static Action<string> Output = System.Console.WriteLine;
    private void Awake() => instance = this;
    /// <summary>
    /// Always false in this stub, as are Menu, TextInput, StoreGui, Minimap and Chat.HasFocus
    /// below, so none of those screens ever counts as open or focused, whatever the game would
    /// report.
    /// </summary>
    public static bool IsVisible() => false;
    public void Print(string text) => Output(text);

    public bool TryRunCommand(string line)
    {
        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var cmd = parts.Length == 0 ? null : CommandManager.Instance.CustomCommands.FirstOrDefault(c => c.Name == parts[0].ToLowerInvariant());
        if (cmd == null) { Print("Unknown command: " + line); return false; }
        cmd.Run(parts.Skip(1).ToArray());
        return true;
    }
}

public static class Menu { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    public bool HasFocus() => false;
}

/// <summary>
/// The inventory screen: Tab opens and closes it, Escape closes it. Each item shows what its
/// tooltip would: durability, armor and block power. Clicking an item equips or unequips it; an
/// open container shows a Take all button.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    private GameObject _panel;
    private bool _visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance._visible;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) { if (_visible) Hide(); else Show(null); }
        else if (Input.GetKeyDown(KeyCode.Escape)) Hide();
        else if (_visible) Show(m_currentContainer);
    }

    /// <summary>
    /// Items are shown as text lines and equip buttons on one panel, rebuilt on every call, rather
    /// than as the game's grid of slots.
    /// </summary>
    public void Show(Container container)
    {
        _visible = true;
        m_currentContainer = container;
        if (_panel != null) Destroy(_panel);
        var gui = GUIManager.Instance;
        _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Vector2.zero, Vector2.zero, Vector2.zero, 600, 400, false);
        var player = Player.m_localPlayer;
        string Name(ItemDrop.ItemData i) => Localization.instance.Localize(i.m_shared.m_name);
        string Tooltip(ItemDrop.ItemData i) => string.Join(", ", new[]
        {
            i.m_shared.m_useDurability ? $"durability {i.m_durability:0}/{i.GetMaxDurability():0}" : null,
            i.GetArmor() > 0 ? $"armor {i.GetArmor():0.#}" : null,
            i.GetBlockPower(0f) > 0 ? $"block {i.GetBlockPower(0f):0.#}" : null
        }.Where(t => t != null));
        string Items(Inventory inv) => string.Join(", ", inv.GetAllItems().Select(i =>
            $"{Name(i)} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}{(Tooltip(i) != "" ? $" [{Tooltip(i)}]" : "")}"));
        Button Button(string label, Action click)
        {
            var b = gui.CreateButton(label, _panel.transform, Vector2.zero, Vector2.zero, Vector2.zero, 100, 30).GetComponent<Button>();
            b.onClick.AddListener(() => { click(); Show(m_currentContainer); });
            return b;
        }
        if (player == null) return;
        gui.CreateText("Inventory: " + Items(player.GetInventory()), _panel.transform, Vector2.zero, Vector2.zero, Vector2.zero, gui.AveriaSerifBold, 16, Color.white, false, Color.black, 600, 60, false);
        foreach (var item in player.GetInventory().GetAllItems().Where(i => i.IsEquipable()))
            Button(Name(item), () => { if (item.m_equipped) player.UnequipItem(item); else player.EquipItem(item); });
        if (container == null) return;
        gui.CreateText("Container: " + Items(container.GetInventory()), _panel.transform, Vector2.zero, Vector2.zero, Vector2.zero, gui.AveriaSerifBold, 16, Color.white, false, Color.black, 600, 60, false);
        Button("Take all", () =>
        {
            foreach (var i in container.GetInventory().GetAllItems().ToList())
                if (player.GetInventory().AddItem(i.Clone())) container.GetInventory().RemoveItem(i);
        });
    }

    public void Hide()
    {
        _visible = false;
        m_currentContainer = null;
        if (_panel != null) Destroy(_panel);
    }
}
