// Stand-in for the game's items (Valheim): item data and its shared prefab data, the grid
// inventory, attacks, status effects and ObjectDB. Plain state and plain rules, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Items are plain data whose SharedData object is shared by clones, so changing a shared field on
/// one changes it for every copy. Inventory keeps an unordered list with each item's grid position
/// and finds slots by linear search. Every add, remove and move invokes m_onChanged. Attack.Start
/// works on a memberwise copy of the attack. When it consumes its item, it unequips the last one of
/// a stack, then takes one from the stack or removes the item.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class Skills
{
    public enum SkillType { None, Swords, Clubs, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Pickaxes, Crossbows, Fishing, Cooking }
}

public class StatusEffect
{
    public string m_name = "";
    public float m_ttl;
    public float m_cooldown;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class PieceTable { }

public class Attack
{
    public string m_attackAnimation = "";
    public bool m_consumeItem;
    public float m_attackEitr, m_drawEitrDrain;

    Humanoid m_character;
    ItemDrop.ItemData m_weapon;

    internal void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        var attack = (Attack)MemberwiseClone();
        attack.m_character = character;
        attack.m_weapon = weapon;
        if (attack.m_consumeItem) attack.ConsumeItem();
    }

    // A thrown weapon leaves the thrower's inventory, one of the stack at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ConsumeItem()
    {
        if (m_weapon.m_stack <= 1) m_character.UnequipItem(m_weapon);
        m_character.GetInventory().RemoveOneItem(m_weapon);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon,
            Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        public struct DamageTypes { public float m_pickaxe, m_chop; }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType;
            public DamageTypes m_damages;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public float m_equipDuration;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public StatusEffect m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // A new item of the same kind; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetDurabilityPercentage() => m_shared.m_maxDurability > 0f ? Mathf.Clamp01(m_durability / m_shared.m_maxDurability) : 1f;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack?.m_attackAnimation);
        public bool IsEquipable() => m_shared.m_itemType is not (ItemType.None or ItemType.Material or ItemType.Consumable or ItemType.Misc or ItemType.AmmoNonEquipable);
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;
}

// A grid of items; row y = 0 is the hotbar.
public class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    // Takes the first free slot in grid order.
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
        return false;
    }

    // Takes the slot at pos, if it is free.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (!Inside(pos.x, pos.y) || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item.m_stack > 1) { item.m_stack--; Changed(); }
        else RemoveItem(item);
    }

    // Moves the whole item into the free slot at x, y.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || amount != item.m_stack || !Inside(x, y) || GetItemAt(x, y) != null) return false;
        fromInventory.m_inventory.Remove(item);
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() => m_onChanged?.Invoke();
}
