/*
 * Drives the mod through queued pad presses and stepped frames to check how it handles ammunition,
 * thrown spears and the per-character profile file. Each test starts a session and places items on
 * given grid cells. It then advances frames or seconds so the mod's per-frame work runs, before
 * asserting on equipped items, grid positions and file contents. The spear tests rely on
 * Attack.Start taking a thrown item out of the inventory. The profile tests write, load and
 * re-read text files keyed by a player ID, checking which lines survive a rewrite and how older
 * sources are imported.
 */
using System.IO;
using DiamondHotbar;
using UnityEngine;
using Xunit;

namespace DiamondHud.Tests;

public class AmmoSpearProfileTests : Session
{
    /// <summary>
    /// The frames before and after StartAttack give the mod one frame to see the weapon in hand and
    /// one to see it leave the inventory. If the attack is refused, the test fails here.
    /// </summary>
    void Throw(Humanoid who)
    {
        Frames(1);
        Assert.True(who.StartAttack(null, true));
        Frames(1);
    }

    [Fact]
    public void Heavy_attack_loads_the_next_ammo_for_a_bow_from_the_whole_inventory()
    {
        Start();
        P.EquipItem(Give("Bow", 0, 0));
        var wood = Give("ArrowWood", 1, 1, 50);
        var fire = Give("ArrowFire", 2, 2, 20);
        Tap("JoySecondaryAttack");
        Assert.Same(wood, P.GetAmmoItem());
        Tap("JoyRBumper");   // the heavy attack's button on the Classic map
        Assert.Same(fire, P.GetAmmoItem());
        Assert.Same(fire, Shown(Dir.Ammo));
    }

    [Fact]
    public void A_rod_drawn_through_the_diamond_loads_bait_and_the_arrows_come_back_after()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        Give("FishingRod", 0, 1);
        var bait = Give("FishingBait", 3, 1, 20);
        var arrows = Give("ArrowWood", 4, 1, 50);
        P.EquipItem(arrows);
        Tap("JoyDPadDown");
        Seconds(1f);
        Assert.Same(bait, P.GetAmmoItem());
        Tap("JoyDPadUp");
        Seconds(1.5f);
        Assert.Same(sword, P.GetRightItem());
        Assert.Same(arrows, P.GetAmmoItem());
    }

    [Fact]
    public void A_thrown_spear_is_replaced_in_its_slot_by_the_next_of_its_kind()
    {
        Start();
        var spear = Give("SpearFlint", 2, 0);
        var spare = Give("SpearFlint", 0, 2);
        P.EquipItem(spear);
        Throw(P);
        // The spear's stack is one, so ConsumeItem unequips it and removes it. Two frames then let
        // the mod move the spare from (0, 2) into the emptied (2, 0) and equip it.
        Frames(2);
        Assert.False(P.GetInventory().ContainsItem(spear));
        Assert.Same(spare, P.GetInventory().GetItemAt(2, 0));
        Assert.Same(spare, P.GetRightItem());
        // The home slot is also written to the profile for ID 1001, as x,y under the item's shared
        // name.
        Assert.Contains("spear.$item_spear_flint = 2,0", File.ReadAllText(ProfilePath(1001)));
    }

    [Fact]
    public void A_picked_up_spear_goes_home_to_the_slot_it_was_thrown_from()
    {
        Start();
        // With restocking off, the emptied slot stays free for the stone, and only the homing is
        // tested.
        Plugin.SpearRestock.Value = false;
        var spear = Give("SpearFlint", 2, 0);
        P.EquipItem(spear);
        Throw(P);
        var stone = Give("Stone", 2, 0, 10);   // something drifts into the slot
        var drop = new GameObject("SpearFlint", typeof(ItemDrop));
        drop.GetComponent<ItemDrop>().m_itemData = spear;
        P.m_hovering = drop;
        Tap("JoyButtonX");                      // the game's Use picks it up; it lands in the first free slot
        Frames(2);
        // The spear is swapped back to (2, 0), and the stone takes the slot the spear landed in,
        // (0, 0).
        Assert.Equal((2, 0), (spear.m_gridPos.x, spear.m_gridPos.y));
        Assert.Equal((0, 0), (stone.m_gridPos.x, stone.m_gridPos.y));
        Assert.Same(spear, P.GetRightItem());
        var extra = Give("SpearFlint", 5, 2);
        Frames(1);
        // The pool counts both flint spears, the equipped one and the extra at (5, 2). The text
        // under Left/SpearPool shows that count.
        Assert.Equal(2, Ctl.SpearPool(P, spear));
        Assert.Equal("2", Part<TMPro.TMP_Text>("Left", "SpearPool").text);

        // With the extra removed, the second throw leaves no spare. The sword then takes the home
        // slot, and AddItem puts the spear in the first free slot.
        P.GetInventory().RemoveItem(extra);
        Throw(P);
        var sword = Give("SwordIron", 2, 0);    // something the diamond shows is not swapped out
        P.GetInventory().AddItem(spear);
        Frames(2);
        Assert.Same(sword, P.GetInventory().GetItemAt(2, 0));
        Assert.True(P.GetInventory().ContainsItem(spear));
    }

    [Fact]
    public void The_profile_is_read_when_the_character_loads_and_older_files_are_imported_once()
    {
        // Started under ID 0, the 2002 profile is not read until SetPlayerID below, so the file
        // can be written first.
        Start(id: 0);
        // The file mixes lines that should be kept with lines the loader must skip: a comment, a
        // line with no '=', a pairing with an empty value, and a spear home given as words.
        File.WriteAllText(ProfilePath(2002), string.Join("\n",
            "# hand edited", "pair.$item_mace_bronze = $item_shield_wood", "helmet.previous = $item_helmet_bronze",
            "death.legs = $item_legs_bronze", "spear.$item_spear_flint = 3,0", "just some words", "pair.$item_axe_bronze =",
            "spear.$item_spear_chitin = left,top", "spear.$item_arrow_wood = 12,9"));
        Give("MaceBronze", 0, 0);
        var shield = Give("ShieldWood", 1, 0);
        var legs = Give("ArmorBronzeLegs", 0, 1);
        var spear = Give("SpearFlint", 0, 2);
        var arrows = Give("ArrowWood", 1, 2, 10);
        Give("SpearChitin", 2, 2);
        P.SetPlayerID(2002, "Ragnhild");
        Frames(2);
        Assert.Equal((3, 0), (spear.m_gridPos.x, spear.m_gridPos.y));   // home
        Assert.Equal((1, 2), (arrows.m_gridPos.x, arrows.m_gridPos.y)); // a home off the grid is ignored
        Tap("JoyDPadUp");
        Seconds(0.5f);
        Assert.True(shield.m_equipped);                                 // paired
        // The first guard-and-left-bumper chord puts on the legs named by death.legs. A second
        // chord follows before the file is read back.
        ZInput.Press("JoyBlock"); Tap("JoyLBumper"); ZInput.Release("JoyBlock");
        Frames(2);
        Assert.True(legs.m_equipped);                                   // worn at death
        ZInput.Press("JoyBlock"); Tap("JoyLBumper"); ZInput.Release("JoyBlock");
        Frames(1);
        var saved = File.ReadAllText(ProfilePath(2002));                // rewritten without the lines it skipped
        Assert.Contains("helmet.previous = $item_helmet_bronze", saved);
        Assert.Contains("spear.$item_spear_flint = 3,0", saved);
        // The three malformed item lines are gone. The helmet.previous line is written back even
        // though no helmet is in the inventory, and so is the spear home.
        Assert.DoesNotContain("axe", saved);
        Assert.DoesNotContain("chitin", saved);
        Assert.DoesNotContain("words", saved);

        // with no current file, the older per-character file is imported and the current one written
        File.WriteAllText(ProfilePath(3003, "pairs"), "$item_mace_bronze = $item_shield_wood\nspear.$item_spear_flint = 4,0\n");
        P.SetPlayerID(3003, "Ragnhild");
        // The import is checked after a second Player with ID 3003 becomes the local player. The
        // older file uses bare pair lines, and the written file gains the pair. prefix, a header
        // and the character name.
        var other = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        other.SetPlayerID(3003, "Ragnhild");
        other.SetLocalPlayer();
        Frames(1);
        var written = File.ReadAllText(ProfilePath(3003));
        Assert.StartsWith("# Diamond HUD - what the mod remembers about this character.", written);
        Assert.Contains("# Character: Ragnhild", written);
        Assert.Contains("pair.$item_mace_bronze = $item_shield_wood", written);
        Assert.Contains("spear.$item_spear_flint = 4,0", written);

        // or the legacy custom data entry
        var third = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        // Of the three semicolon-separated entries, only the first is a full pairing. The second
        // has an empty first name and the third has no '=', which gives the count of 1 in the log.
        third.m_customData["zalvoza.diamondhotbar.pairs"] = "p=$item_sword_iron|$item_shield_wood;p=|x;junk";
        third.SetPlayerID(4004, "Ragnhild");
        third.SetLocalPlayer();
        Frames(1);
        Assert.Contains("Imported 1 shield pairings from the character file.", Log);
        Assert.Contains("pair.$item_sword_iron = $item_shield_wood", File.ReadAllText(ProfilePath(4004)));
    }

    [Fact]
    public void Names_that_would_break_the_file_are_not_written_and_other_throws_restock_nothing()
    {
        Start();
        var odd = Give("MaceBronze", 0, 0);
        // A shared name containing '=' would not read back as one key = value line. The item is
        // still equipped through the diamond next to the shield, but nothing about it reaches the
        // file.
        odd.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_odd=mace", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon };
        P.EquipItem(Give("ShieldWood", 1, 0));
        Give("SwordIron", 2, 0);
        Tap("JoyDPadUp");
        Seconds(0.5f);
        Assert.True(odd.m_equipped);
        Assert.DoesNotContain("odd", File.ReadAllText(ProfilePath(1001)));

        // another character's spear, and the local player's bomb
        var stranger = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        var theirs = Make("SpearFlint");
        stranger.GetInventory().AddItem(theirs, new Vector2i(3, 0));
        var theirSpare = Make("SpearFlint");
        stranger.GetInventory().AddItem(theirSpare, new Vector2i(0, 3));
        stranger.EquipItem(theirs);
        // The stranger is never made local, so its throw leaves its spare on row 3 instead of
        // moving it to (3, 0).
        Throw(stranger);
        Assert.Equal(3, theirSpare.m_gridPos.y);
        var bomb = Give("FireBomb", 4, 0);
        Give("FireBomb", 0, 3, 5);
        var spare = Give("SpearFlint", 1, 3);
        // The single bomb at (4, 0) is used up and its slot stays empty. Neither the second
        // FireBomb stack nor the spare spear is moved in.
        P.EquipItem(bomb);
        Assert.True(P.StartAttack(null, false));
        Frames(2);
        Assert.Null(P.GetInventory().GetItemAt(4, 0));
        Assert.Equal(3, spare.m_gridPos.y);
    }
}
