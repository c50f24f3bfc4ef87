// Stand-in for the game's characters (Valheim): Character, Humanoid, Player and PlayerController,
// with plain state and plain rules for equipping, holstering, the equip queue, eating, emotes,
// crouch, the guardian power, messages and death. Flags the game would compute (attacking,
// dodging, blocking, encumbered, targeted, biome, taking input) are state the host sets.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    public bool m_inAttack, m_inDodge, m_blocking;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsBlocking() => m_blocking;

    public void SetHealth(float health)
    {
        // Health itself is not stored: a value at or below zero only runs OnDeath, and a positive
        // one does nothing, whereas the game keeps the character's health. Player's OnDeath here
        // only takes off worn gear and leaves the inventory with the player, whereas the game
        // moves it into a tombstone.
        if (health <= 0f) OnDeath();
    }

    protected virtual void OnDeath() { }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory(8, 4);
    ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_ammoItem;
    ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public GameObject m_useItemVisual;          // an item being used, while its animation plays
    protected float m_lastCombatTimer = 999f;

    // What leaves the inventory can't stay equipped.
    void Awake() => m_inventory.m_onChanged = () =>
    {
        foreach (var item in Worn().Where(i => !m_inventory.ContainsItem(i)).ToList()) UnequipItem(item);
    };

    IEnumerable<ItemDrop.ItemData> Worn() =>
        new[] { m_rightItem, m_leftItem, m_ammoItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != Type.Torch) return m_leftItem;
        return null;
    }

    // Places an item by its type; what it displaces comes off.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (item.m_equipped) return true;
        var type = item.m_shared.m_itemType;
        bool beside = type == Type.Torch && m_rightItem != null && m_rightItem.m_shared.m_itemType == Type.OneHandedWeapon;
        if (beside || type is Type.Shield)
        {
            UnequipItem(m_leftItem);
            if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem);
            m_leftItem = item;
        }
        else if (type is Type.OneHandedWeapon or Type.Tool or Type.Torch)
        {
            UnequipItem(m_rightItem);
            if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem);
            m_rightItem = item;
        }
        else if (type is Type.Bow or Type.TwoHandedWeaponLeft or Type.TwoHandedWeapon)
        {
            UnequipItem(m_rightItem);
            UnequipItem(m_leftItem);
            if (type == Type.TwoHandedWeapon) m_rightItem = item; else m_leftItem = item;
        }
        else
        {
            switch (type)
            {
                case Type.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
                case Type.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
                case Type.Legs: UnequipItem(m_legItem); m_legItem = item; break;
                case Type.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
                case Type.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
                case Type.Trinket: UnequipItem(m_trinketItem); m_trinketItem = item; break;
                case Type.Ammo: UnequipItem(m_ammoItem); m_ammoItem = item; break;
                default: return false;
            }
        }
        if (item == m_rightItem || item == m_leftItem) m_hiddenRightItem = m_hiddenLeftItem = null;
        // No equip effects play here, whatever triggerEquipEffects says, while the game plays the
        // item's equip effects when it is true.
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_statusEffects.Add(item.m_shared.m_equipStatusEffect.Clone());
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        var effect = item.m_shared.m_equipStatusEffect;
        if (effect != null) m_statusEffects.RemoveAll(se => se.m_name == effect.m_name);
    }

    protected void UnequipAllItems()
    {
        foreach (var item in Worn().ToList()) UnequipItem(item);
        m_hiddenRightItem = m_hiddenLeftItem = null;
    }

    // Holsters what the hands hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && m_leftItem == null) return;
        var right = m_rightItem;
        var left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right);
        UnequipItem(left);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
    }

    // Brings the holstered items back into the hands.
    protected void ShowHandItems(bool onlyRightHand, bool animation)
    {
        var right = m_hiddenRightItem;
        var left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        EquipItem(right);
        EquipItem(left);
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack())) return false;
        m_lastCombatTimer = 0f;
        (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Start(this, weapon);
        return true;
    }

    // Picks up an item lying in the world.
    public bool Pickup(GameObject go)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    class EquipAction { public ItemDrop.ItemData m_item; public bool m_equip; public float m_started; }

    long m_playerID;
    string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    bool m_crouchToggled;
    string m_emote;
    readonly List<EquipAction> m_actionQueue = new List<EquipAction>();
    public StatusEffect m_guardianPower;
    float m_guardianPowerCooldown;
    public GameObject m_hovering;
    public bool m_inputLocked, m_encumbered, m_targeted;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public readonly List<(MessageHud.MessageType type, string text)> m_messages = new List<(MessageHud.MessageType, string)>();

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsEncumbered() => m_encumbered;
    public bool IsTargeted() => m_targeted;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public bool InPlaceMode() => GetRightItem()?.m_shared.m_buildPieces != null;
    public bool IsCrouching() => m_crouchToggled;
    bool TakeInput() => !m_inputLocked && !InventoryGui.IsVisible() && !Menu.IsVisible();

    /// <summary>
    /// Only the type and text are recorded, for the host to read; amount, icon and priority are
    /// dropped and nothing appears on screen, whereas the game shows the message on its message
    /// HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) =>
        m_messages.Add((type, msg));

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        m_lastCombatTimer = InAttack() ? 0f : m_lastCombatTimer + Time.deltaTime;
        m_guardianPowerCooldown -= Time.deltaTime;
        UpdateActionQueue();
        if (this != m_localPlayer || !TakeInput()) return;

        if (ZInput.GetButtonDown("JoyUse")) Pickup(m_hovering);
        if (ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide"))
        {
            if (GetRightItem() != null || GetLeftItem() != null) HideHandItems();
            else ShowHandItems(false, true);
        }
        if (ZInput.GetButtonDown("JoyGP")) StartGuardianPower();
        if (InPlaceMode() && ZInput.GetButtonDown("JoyBuildMenu")) Hud.instance.m_pieceSelectionVisible = !Hud.instance.m_pieceSelectionVisible;
        for (int i = 1; i <= 8; i++)
            if (ZInput.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
        HandleRadialInput();
    }

    // The pad's sit comes with the radial's input, on the release of its button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleRadialInput()
    {
        if (!ZInput.GetButtonUp("JoySit")) return;
        if (InEmote() && IsSitting()) StopEmote();
        else StartEmote("sit");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // Eats one of a consumable; anything else is equipped or taken off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // One item is removed with no check that it can be eaten and no effect applied, whereas
        // the game refuses food the player cannot eat.
        if (item.m_shared.m_itemType == Type.Consumable) inventory.RemoveOneItem(item);
        else ToggleEquipped(item);
    }

    bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (item.m_shared.m_equipDuration > 0f)
        {
            if (item.m_equipped) QueueUnequipAction(item);
            else QueueEquipAction(item);
        }
        else if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    void QueueEquipAction(ItemDrop.ItemData item) => Queue(item, true);
    void QueueUnequipAction(ItemDrop.ItemData item) => Queue(item, false);

    void Queue(ItemDrop.ItemData item, bool equip)
    {
        if (item == null || IsEquipActionQueued(item)) return;
        m_actionQueue.Add(new EquipAction { m_item = item, m_equip = equip, m_started = Time.time });
    }

    // The first queued action finishes once its item's equip duration has passed; the next starts then.
    void UpdateActionQueue()
    {
        if (m_actionQueue.Count == 0) return;
        var action = m_actionQueue[0];
        if (Time.time - action.m_started < action.m_item.m_shared.m_equipDuration) return;
        m_actionQueue.RemoveAt(0);
        if (m_actionQueue.Count > 0) m_actionQueue[0].m_started = Time.time;
        if (action.m_equip) EquipItem(action.m_item);
        else UnequipItem(action.m_item);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_actionQueue.Any(a => a.m_item == item);
    public int GetActionQueueCount() => m_actionQueue.Count;
    public bool InMinorAction() => m_actionQueue.Count > 0;

    public void StartEmote(string emote, bool oneshot = true) => m_emote = emote;
    void StopEmote() => m_emote = null;
    public bool InEmote() => m_emote != null;
    public bool IsSitting() => m_emote == "sit";

    internal void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianPower == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        m_guardianPowerCooldown = m_guardianPower.m_cooldown;
        m_statusEffects.Add(m_guardianPower.Clone());
        return true;
    }

    // Worn gear comes off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => UnequipAllItems();
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var player = GetComponent<Player>();
        if (player != Player.m_localPlayer) return;
        if (ZInput.GetButtonDown("JoyCrouch")) player.SetCrouch(!player.IsCrouching());
    }
}
