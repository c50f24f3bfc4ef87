// The game's part and no more: a scene with the HUD, the inventory screen, ObjectDB and a local
// player carrying a few items; the plug-in loaded through the BepInEx loader; d-pad presses.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Type = ItemDrop.ItemData.ItemType;

// Runs the DiamondHotbar plug-in through one scripted session and prints what it shows. It points
// the config folder at a temp directory and loads the plug-in. It then builds the game objects and
// a local player with seven items, taps d-pad Up and then Right with a gamepad active, and reports
// both hands and the icon, amount and equipped mark of each of the five diamond slots.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "diamondhud-example");
// Any Awake the plug-in defines runs inside this call, because the manager object is active, so at
// that moment no Hud, InventoryGui, ObjectDB or player exists yet.
Chainloader.Load(typeof(DiamondHotbar.Plugin).Assembly);

new GameObject("_GameMain", typeof(Hud), typeof(InventoryGui), typeof(ObjectDB));
var player = new GameObject("Player", typeof(Player), typeof(PlayerController)).GetComponent<Player>();
player.SetLocalPlayer();
player.SetPlayerID(1001, "Ragnhild");

// Registers a one-item prefab in ObjectDB and puts a clone at (x, y) of the player's inventory. A
// stack above 1 makes the item stackable to 50 without durability: CookedMeat with 8 gets max
// stack 50, while the sword with 1 gets max stack 1 and durability.
ItemDrop.ItemData Give(string prefab, string token, Type type, Skills.SkillType skill, int x, int y, int stack = 1)
{
    var go = new GameObject(prefab, typeof(ItemDrop));
    var data = go.GetComponent<ItemDrop>().m_itemData;
    data.m_dropPrefab = go;
    data.m_shared = new ItemDrop.ItemData.SharedData
    {
        m_name = token, m_itemType = type, m_skillType = skill, m_maxStackSize = stack > 1 ? 50 : 1,
        m_useDurability = stack == 1, m_icons = new[] { new Sprite(prefab) },
    };
    ObjectDB.instance.m_items.Add(go);
    var item = data.Clone();
    item.m_stack = stack;
    player.GetInventory().AddItem(item, new Vector2i(x, y));
    return item;
}

// Row 0 is the row UseHotbarItem reads, so number keys 1 to 5 would use these five items; the
// pickaxe and the wood sit in row 2.
Give("SwordIron", "$item_sword_iron", Type.OneHandedWeapon, Skills.SkillType.Swords, 0, 0);
Give("MaceBronze", "$item_mace_bronze", Type.OneHandedWeapon, Skills.SkillType.Clubs, 1, 0);
Give("ShieldWood", "$item_shield_wood", Type.Shield, Skills.SkillType.Blocking, 2, 0);
Give("CookedMeat", "$item_cookedmeat", Type.Consumable, Skills.SkillType.None, 3, 0, 8);
Give("Raspberry", "$item_raspberries", Type.Consumable, Skills.SkillType.None, 4, 0, 20);
Give("PickaxeAntler", "$item_pickaxe_antler", Type.Tool, Skills.SkillType.Pickaxes, 0, 2);
Give("Wood", "$item_wood", Type.Material, Skills.SkillType.None, 1, 2, 30);

ZInput.m_gamepadActive = true;
ZInput.Initialize();
void Frames(int n) { for (int i = 0; i < n; i++) Engine.Step(); }
void Tap(string button) { ZInput.Press(button); Frames(2); ZInput.Release(button); Frames(2); }

Frames(2);
Tap("JoyDPadUp");
// At 1/60 s per step, 30 steps give the plug-in half a second before the next tap.
Frames(30);
Tap("JoyDPadRight");
Frames(5);

Console.WriteLine($"Right hand: {player.GetRightItem()?.m_shared.m_name ?? "-"}, left hand: {player.GetLeftItem()?.m_shared.m_name ?? "-"}");
// Find matches direct children by name only, so DiamondHotbar has to sit directly under
// m_rootObject.
var diamond = Hud.instance.m_rootObject.transform.Find("DiamondHotbar");
foreach (var dir in new[] { "Up", "Down", "Left", "Right", "Ammo" })
{
    var slot = diamond.Find("Slot" + dir);
    var icon = slot.Find("icon").GetComponent<Image>();
    var amount = slot.Find("amount").GetComponent<TMP_Text>().text;
    // A disabled icon counts as empty even if it still holds a sprite.
    var shown = icon.enabled ? icon.sprite.name : "(empty)";
    var equipped = slot.Find("equiped").gameObject.activeSelf ? ", equipped" : "";
    Console.WriteLine($"  {dir,-5}: {shown}{(amount.Length > 0 ? " x" + amount : "")}{equipped}");
}
// Destroys the root objects in reverse order of creation, so OnDestroy runs for the player's
// behaviours first and for the plug-in's manager last.
Engine.Unload();
