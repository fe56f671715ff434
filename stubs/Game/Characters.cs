/*
 * Stand-in for the game's characters and items, which can't be had here: Character, Humanoid and
 * Player with health, stamina, food, carry weight, equipment, death and the roll (queued by Dodge,
 * started by UpdateDodge, played by the Animator's dodge clip); items with their
 * shared data; an Inventory that keeps items in its grid and saves and loads through a ZPackage.
 * Methods that the plugin patches are not inlined, so the patches reach every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float f) { m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f; }
        public void Add(DamageTypes o, int times = 1)
        {
            m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times; m_fire += o.m_fire * times;
            m_frost += o.m_frost * times; m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times;
        }
    }

    public DamageTypes m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

/// <summary>A weapon's attack; its stamina is what one swing costs.</summary>
public class Attack
{
    public float m_attackStamina = 10;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    protected internal override void OnCloned() => m_itemData = m_itemData.Clone();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100, m_durabilityPerLevel = 50;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        /// <summary>The short forms only call the long ones, as the game's do.</summary>
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, 0f);
        public float GetArmor() => GetArmor(m_quality, 0f);
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>
        /// The worldLevel argument is ignored here, while the game adds a bonus for each world
        /// level to the damage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));
            return d;
        }

        /// <summary>
        /// The worldLevel argument is ignored here too, while the game's armor also grows with the
        /// world level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor) => (m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * (1 + skillFactor * 0.5f);

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType >= ItemType.Shield && m_shared.m_itemType != ItemType.Ammo && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
    }
}

/// <summary>Items in a grid of width x height slots; a stack fills its slot up to the item's stack size.</summary>
public class Inventory
{
    private readonly string _name;
    private readonly int _width, _height;
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored and items keep no grid position, unlike the game's
    /// Inventory, which places each item in a slot of its grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int width, int height) { _name = name; _width = width; _height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public int NrOfItems() => _items.Count;
    public int GetEmptySlots() => _width * _height - _items.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);
    public List<ItemDrop.ItemData> GetEquippedItems() => _items.Where(i => i.m_equipped).ToList();
    private void Changed() => m_onChanged?.Invoke();

    private IEnumerable<ItemDrop.ItemData> StacksOf(string prefab, int quality) =>
        _items.Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize);

    private bool Room(ItemDrop.ItemData item, int stack) =>
        StacksOf(item.m_dropPrefab?.name, item.m_quality).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;

    public bool CanAddItem(GameObject prefab, int stack) => Room(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!Room(item, item.m_stack)) return false;
        foreach (var s in StacksOf(item.m_dropPrefab?.name, item.m_quality).ToList())
        {
            int move = Math.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += move;
            item.m_stack -= move;
        }
        while (item.m_stack > 0)
        {
            var part = item.Clone();
            part.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            item.m_stack -= part.m_stack;
            _items.Add(part);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? _items.LastOrDefault(i => i.m_dropPrefab == prefab) : null;
    }

    public void RemoveItem(ItemDrop.ItemData item) { _items.Remove(item); Changed(); }
    public void RemoveAll() { _items.Clear(); Changed(); }

    /// <summary>Moves every item of another inventory here, as a grave takes a body's.</summary>
    public void MoveAll(Inventory from)
    {
        foreach (var i in from._items.ToList()) { i.m_equipped = false; _items.Add(i); }
        from.RemoveAll();
        Changed();
    }

    /// <summary>
    /// The game's save also writes a version number and each item's grid position among other
    /// fields; this layout is read back only by the Load below.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(_items.Count);
        foreach (var i in _items)
        {
            pkg.Write(i.m_dropPrefab?.name ?? "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        _items.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(pkg.ReadString());
            var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_quality = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) _items.Add(item);
        }
        Changed();
    }
}

/// <summary>Drives the character's Animator: triggers and the speed its animations play at.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) => GetComponent<Animator>()?.SetTrigger(name);
    public void SetSpeed(float speed) { var a = GetComponent<Animator>(); if (a != null) a.speed = speed; }
}

public class Character : MonoBehaviour
{
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public string m_name = "";
    public int m_level = 1;
    public float m_health = 100;
    protected float m_maxHealth = 100;
    public HitData m_lastHit;
    /// <summary>The world key a boss sets when it dies.</summary>
    public string m_defeatSetGlobalKey = "";
    protected bool m_dead;

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float v) { m_maxHealth = v; m_health = Math.Min(m_health, v); }
    public int GetLevel() => m_level;
    public bool IsDead() => m_dead;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    protected virtual void Awake()
    {
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>The animation's root motion moves the character this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRootMotion(Vector3 vel) => transform.position += vel * Time.deltaTime;

    public void Heal(float hp, bool showText = true)
    {
        if (m_dead) return;
        m_health = Math.Min(m_maxHealth, m_health + hp);
        if (showText && this is Player p) p.Message(MessageHud.MessageType.TopLeft, $"+{hp:0} health");
    }

    /// <summary>
    /// The raw total is subtracted with no resistances, armor, blocking or stagger, unlike the
    /// game's Character, which applies these before health drops.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0) { m_dead = true; OnDeath(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_defeatSetGlobalKey != "") ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_hiddenRightItem, m_hiddenLeftItem;

    public Inventory GetInventory() => m_inventory;
    protected internal override void OnCloned() => m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public void EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            default: m_rightItem = item; break;
        }
        foreach (var i in m_inventory.GetAllItems())
            i.m_equipped = i == m_rightItem || i == m_leftItem || i == m_chestItem || i == m_legItem || i == m_helmetItem;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_helmetItem = null;
        foreach (var i in m_inventory.GetAllItems()) i.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_tombstone;
    public float m_baseHP = 25, m_baseStamina = 50, m_maxCarryWeight = 300;
    public float m_stamina = 50;
    protected float m_maxStamina = 50, m_maxEitr;
    public float m_dodgeStaminaUsage = 10;
    public bool m_dodgeInvincible;
    private float m_queuedDodgeTimer;
    /// <summary>The roll as the game's animation plays it at speed 1: 0.7 s, 3 m forward, mortal again at 0.4 s.</summary>
    private static readonly AnimationClip DodgeClip = new AnimationClip("dodge", 0.7f, Vector3.forward * (3f / 0.7f),
        new AnimationEvent { time = 0.4f, functionName = "OnDodgeMortal" });
    /// <summary>What the stand-in measures of the roll playing: start, where from, stamina, invincible time.</summary>
    private float _rollStart = -1, _rollStamina, _rollInvincible;
    private Vector3 _rollFrom;

    public float GetMaxStamina() => m_maxStamina;
    public float GetMaxEitr() => m_maxEitr;
    /// <summary>
    /// Both always return false in this stub; the game's Player reports whether a cutscene or a
    /// teleport is under way.
    /// </summary>
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    public float GetBodyArmor() =>
        new[] { m_chestItem, m_legItem, m_helmetItem }.Where(i => i != null).Sum(i => i.GetArmor());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    /// <summary>Base values plus the eaten food's; the game's max health and stamina follow this sum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // This stub keeps no eaten foods, so only the base values come out and eitr is always 0;
        // the game adds each eaten food's health, stamina and eitr to the base.
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0;
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        GetTotalFoodValue(out var hp, out var stamina, out var eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Math.Min(m_stamina, stamina);
        m_maxEitr = eitr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnSpawned(bool spawnValkyrie)
    {
        UpdateFood(0, true);
        m_health = m_maxHealth;
        m_stamina = m_maxStamina;
    }

    protected override void Awake()
    {
        base.Awake();
        if (m_animator != null) m_animator.triggers["dodge"] = DodgeClip;
    }

    /// <summary>Only queues the roll; UpdateDodge starts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge(Vector3 dodgeDir)
    {
        // The direction is dropped here; the game's Player keeps it as the queued dodge direction
        // and turns the roll toward it.
        m_queuedDodgeTimer = 0.5f;
    }

    public bool InDodge() => m_animator != null && m_animator.GetCurrentAnimatorClipInfo(0).Any(c => c.clip == DodgeClip);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage;

    /// <summary>Starts a queued roll when the player is alive, not rolling and has the stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer <= 0 || m_dead || InDodge()) return;
        float stamina = GetDodgeStaminaUse();
        if (m_stamina < stamina) return;
        m_queuedDodgeTimer = 0;
        m_dodgeInvincible = true;
        m_zanim.SetTrigger("dodge");
        m_stamina -= stamina;
        (_rollStart, _rollFrom, _rollStamina, _rollInvincible) = (Time.time, transform.position, stamina, -1);
    }

    /// <summary>The roll animation's event: the player can be hit again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDodgeMortal() => m_dodgeInvincible = false;

    private void Update()
    {
        if (this != m_localPlayer || m_dead) return;
        bool rolling = InDodge();
        m_animator?.Play(Time.deltaTime);
        if (rolling) AddRootMotion(m_animator.velocity);
        if (Input.GetKeyDown(KeyCode.Space)) Dodge(transform.forward);
        UpdateDodge(Time.deltaTime);
        MeasureRoll();
        UpdateFood(Time.deltaTime, false);
        // Stamina comes back at a fixed 5 per second here, unlike the game, whose regeneration
        // waits for a delay after stamina is spent.
        m_stamina = Math.Min(m_maxStamina, m_stamina + 5 * Time.deltaTime);
    }

    /// <summary>When a roll ends, tells its real time, distance, invincible time and stamina.</summary>
    private void MeasureRoll()
    {
        if (_rollStart < 0) return;
        if (!m_dodgeInvincible && _rollInvincible < 0) _rollInvincible = Time.time - _rollStart;
        if (InDodge()) return;
        Message(MessageHud.MessageType.TopLeft, $"roll {Time.time - _rollStart:0.00} s, {Vector3.Distance(_rollFrom, transform.position):0.00} m, " +
                                                $"invincible {Math.Max(0, _rollInvincible):0.00} s, stamina {_rollStamina:0.0}");
        _rollStart = -1;
    }

    /// <summary>The body's items go into a grave, then the game respawns the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_dead = true;
        if (m_inventory.NrOfItems() > 0 && m_tombstone != null)
        {
            UnequipAllItems();
            var grave = UnityEngine.Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
            grave.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
            var profile = Game.instance.GetPlayerProfile();
            grave.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
        }
        Message(MessageHud.MessageType.Center, "You died");
        Game.instance.RequestRespawn(3f);
    }
}
