/*
 * Base class for tests that run the plug-in inside a simulated game. Each test calls Start, which
 * loads the plug-in from a fresh temp config folder, builds the scene and registers one item
 * prefab per entry of a shared definition table. Time and input then advance only through Frames,
 * so the input helpers press, step and release named buttons. Console output is captured into a
 * writer for Log, and Dispose unloads the engine, restores the console and deletes the folder.
 * Sessions change process-wide state such as Console.Out, Paths.ConfigPath and ZInput, so test
 * parallelization is turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using DiamondHotbar;
using UnityEngine;
using Xunit;
using Shared = ItemDrop.ItemData.SharedData;
using Skill = Skills.SkillType;
using Type = ItemDrop.ItemData.ItemType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiamondHud.Tests;

// One game session: a fresh config folder, the plug-in loaded through the loader, then the scene
// (HUD, inventory screen, ObjectDB with every item below, menus) and a local player.
public abstract class Session : IDisposable
{
    /// <summary>
    /// Captured once when the type initializes, so Dispose can restore the real console after Start
    /// has redirected it.
    /// </summary>
    static readonly TextWriter Stdout = Console.Out;
    StringWriter _log;
    protected Player P;
    protected string CfgDir;
    /// <summary>
    /// Only usable after Start; before that _log is null and reading Log throws.
    /// </summary>
    protected string Log => _log.ToString();
    protected static DiamondController Ctl => Plugin.Controller;

    /// <summary>
    /// Unset optional arguments give no skill, a stack of one, no ammo type and no equip delay.
    /// </summary>
    static Shared Def(string token, Type type, Skill skill = Skill.None, int stack = 1, string ammo = "", float equip = 0f) =>
        new Shared { m_name = token, m_itemType = type, m_skillType = skill, m_maxStackSize = stack, m_ammoType = ammo, m_equipDuration = equip };
    /// <summary>
    /// With secondary true, the secondary attack consumes the item and gets the throw animation.
    /// With false, as for the bombs, only the primary attack is marked as consuming and its
    /// animation is left alone.
    /// </summary>
    static Shared Thrown(Shared s, bool secondary = true)
    {
        (secondary ? s.m_secondaryAttack : s.m_attack).m_consumeItem = true;
        if (secondary) s.m_secondaryAttack.m_attackAnimation = "throw";
        return s;
    }

    /// <summary>
    /// Static, so every session reuses these same SharedData objects, and a change one test makes
    /// to them carries into later tests.
    /// </summary>
    static readonly Dictionary<string, Shared> Kinds = new()
    {
        ["SwordIron"] = Def("$item_sword_iron", Type.OneHandedWeapon, Skill.Swords, equip: 0.5f),
        ["MaceBronze"] = Def("$item_mace_bronze", Type.OneHandedWeapon, Skill.Clubs),
        ["AxeBronze"] = Def("$item_axe_bronze", Type.OneHandedWeapon, Skill.Axes),
        ["Battleaxe"] = Def("$item_battleaxe", Type.TwoHandedWeapon, Skill.Axes),
        ["PickaxeIron"] = Def("$item_pickaxe_iron", Type.TwoHandedWeapon, Skill.Pickaxes),
        ["Hammer"] = Def("$item_hammer", Type.Tool),
        ["Cultivator"] = Def("$item_cultivator", Type.OneHandedWeapon),
        ["FishingRod"] = Def("$item_fishingrod", Type.TwoHandedWeapon, ammo: "bait"),
        ["FishingBait"] = Def("$item_fishingbait", Type.Ammo, stack: 100, ammo: "bait", equip: 0.3f),
        ["Bow"] = Def("$item_bow", Type.Bow, Skill.Bows, ammo: "arrow"),
        ["Crossbow"] = Def("$item_crossbow", Type.Bow, Skill.Crossbows, ammo: "bolt"),
        ["ArrowWood"] = Def("$item_arrow_wood", Type.Ammo, stack: 100, ammo: "arrow"),
        ["ArrowFire"] = Def("$item_arrow_fire", Type.Ammo, stack: 100, ammo: "arrow"),
        ["SpearFlint"] = Thrown(Def("$item_spear_flint", Type.OneHandedWeapon, Skill.Spears)),
        ["SpearChitin"] = Thrown(Def("$item_spear_chitin", Type.OneHandedWeapon, Skill.Spears)),
        ["ShieldWood"] = Def("$item_shield_wood", Type.Shield, Skill.Blocking),
        ["ShieldBronzeBuckler"] = Def("$item_shield_bronzebuckler", Type.Shield, Skill.Blocking),
        ["Torch"] = Def("$item_torch", Type.Torch),
        ["Lantern"] = Def("$item_lantern", Type.Utility),
        ["BeltStrength"] = Def("$item_beltstrength", Type.Utility),
        ["Wishbone"] = Def("$item_wishbone", Type.Utility),
        ["HelmetDverger"] = Def("$item_helmet_dverger", Type.Helmet),
        ["HelmetBronze"] = Def("$item_helmet_bronze", Type.Helmet),
        ["ArmorBronzeChest"] = Def("$item_chest_bronze", Type.Chest),
        ["ArmorBronzeLegs"] = Def("$item_legs_bronze", Type.Legs),
        ["CapeDeerHide"] = Def("$item_cape_deerhide", Type.Shoulder),
        ["CookedMeat"] = Def("$item_cookedmeat", Type.Consumable, stack: 20),
        ["Raspberry"] = Def("$item_raspberries", Type.Consumable, stack: 50),
        ["BombOoze"] = Thrown(Def("$item_oozebomb", Type.OneHandedWeapon, stack: 50), false),
        ["FireBomb"] = Thrown(Def("$item_firebomb", Type.OneHandedWeapon, stack: 10), false),
        ["Stone"] = Def("$item_stone", Type.Material, stack: 50),
    };

    /// <summary>
    /// Sets what Def cannot express. Hammer and Cultivator share a single PieceTable instance.
    /// </summary>
    static Session()
    {
        Kinds["SwordIron"].m_useDurability = Kinds["Torch"].m_useDurability = true;
        Kinds["SwordIron"].m_maxQuality = 4;
        Kinds["PickaxeIron"].m_damages.m_pickaxe = 30f;
        Kinds["Hammer"].m_buildPieces = Kinds["Cultivator"].m_buildPieces = new PieceTable();
        Kinds["BeltStrength"].m_equipStatusEffect = new StatusEffect { m_name = "$se_belt_name" };
        Kinds["Wishbone"].m_equipStatusEffect = new StatusEffect { m_name = "$se_wishbone_name" };
    }

    protected void Start(string cfg = null, InputLayout layout = InputLayout.Default, long id = 1001)
    {
        // Runs first, so the new session starts from an empty engine even if an earlier one was
        // never disposed.
        Engine.Unload();
        CfgDir = Directory.CreateTempSubdirectory("diamondhud").FullName;
        Paths.ConfigPath = CfgDir;
        // Written before the loader runs, so the plug-in reads it on load. A null cfg leaves the
        // folder empty.
        if (cfg != null) File.WriteAllText(Path.Combine(CfgDir, "modmaker.diamondhud.cfg"), cfg);
        // Everything printed from here on, including output during plug-in load, lands in Log.
        Console.SetOut(_log = new StringWriter());
        ZInput.InputLayout = layout;
        ZInput.m_gamepadActive = true;
        ZInput.Initialize();
        // The plug-in loads before the HUD, ObjectDB and player exist, so it has to cope with
        // their later arrival.
        Chainloader.Load(typeof(Plugin).Assembly);
        new GameObject("_GameMain", typeof(Hud), typeof(InventoryGui), typeof(ObjectDB), typeof(Menu), typeof(Minimap), typeof(Chat));
        foreach (var kind in Kinds)
        {
            var prefab = new GameObject(kind.Key, typeof(ItemDrop));
            var data = prefab.GetComponent<ItemDrop>().m_itemData;
            // The prefab's item data points at the shared definition, and its drop prefab points
            // back at the prefab, so clones made by Make keep both links.
            data.m_shared = kind.Value;
            data.m_dropPrefab = prefab;
            // Reassigned on every Start, which replaces the previous session's sprites.
            kind.Value.m_icons = new[] { new Sprite(kind.Key) };
            ObjectDB.instance.m_items.Add(prefab);
        }
        P = new GameObject("Player", typeof(Player), typeof(PlayerController)).GetComponent<Player>();
        P.SetLocalPlayer();
        P.SetPlayerID(id, "Ragnhild");
        Seconds(0.6f);   // the widget waits half a second between looks for the hotbar
    }

    public void Dispose()
    {
        Engine.Unload();
        Console.SetOut(Stdout);
        // CfgDir is still null if Start never ran.
        if (CfgDir != null) Directory.Delete(CfgDir, true);
    }

    protected static ItemDrop.ItemData Make(string prefab, int stack = 1)
    {
        // Looks up the prefab by name. An unknown name yields null and the GetComponent call
        // throws. Cloning keeps the stack change off the registered prefab's data.
        var item = ObjectDB.instance.m_items.Find(p => p.name == prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    protected ItemDrop.ItemData Give(string prefab, int x, int y, int stack = 1)
    {
        var item = Make(prefab, stack);
        // The test fails right here if the inventory refuses the item at that cell.
        Assert.True(P.GetInventory().AddItem(item, new Vector2i(x, y)));
        return item;
    }

    protected static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Step(); }
    /// <summary>
    /// Assumes 60 frames per second and rounds up. For example, 0.5 gives 30 frames and 0.01 still
    /// gives 1 frame.
    /// </summary>
    protected static void Seconds(float s) => Frames((int)Math.Ceiling(s * 60f));
    /// <summary>
    /// All buttons go down together for one frame, then up for one more, so the plug-in sees both
    /// edges. Each tap costs two frames.
    /// </summary>
    protected static void Tap(params string[] buttons)
    {
        foreach (var b in buttons) ZInput.Press(b);
        Frames(1);
        foreach (var b in buttons) ZInput.Release(b);
        Frames(1);
    }
    /// <summary>
    /// JoyBlock stays held across the whole tap and is released a frame later, so the sequence
    /// takes three frames.
    /// </summary>
    protected static void Guarded(string button)
    {
        ZInput.Press("JoyBlock");
        Tap(button);
        ZInput.Release("JoyBlock");
        Frames(1);
    }
    /// <summary>
    /// The extra frame after release lets the plug-in observe the button going up.
    /// </summary>
    protected static void Hold(string button, float seconds)
    {
        ZInput.Press(button);
        Seconds(seconds);
        ZInput.Release(button);
        Frames(1);
    }
    protected ItemDrop.ItemData Shown(Dir dir) => Ctl.Display(P, dir).Item;
    /// <summary>
    /// Differs from the plug-in's own config name. With id 1001 and the default kind it gives
    /// zalvoza.diamondhud.profile.1001.cfg inside CfgDir.
    /// </summary>
    protected string ProfilePath(long id = 1001, string kind = "profile") => Path.Combine(CfgDir, $"zalvoza.diamondhud.{kind}.{id}.cfg");
    protected static Transform Widget => Hud.instance.m_rootObject.transform.Find("DiamondHotbar");
    /// <summary>
    /// Prefixes the slot with "Slot", so "Left" looks for child "SlotLeft". A missing widget, slot
    /// or child makes Find return null and the next call throw.
    /// </summary>
    protected static T Part<T>(string slot, string child) where T : Component => Widget.Find("Slot" + slot).Find(child).GetComponent<T>();
}
