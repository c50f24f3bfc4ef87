/*
 * Checks the game methods the plugin patches by calling them as the game would: guardian power
 * start, hiding hand items, button reads, sit and crouch, input layout updates, the status effect
 * row, death and item display, plus diagnostic logging. Each test starts a session, sets up the
 * player, then drives input or calls the patched method directly before asserting on the player,
 * the HUD or the log.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiamondHotbar;
using UnityEngine;
using Xunit;

namespace DiamondHud.Tests;

// The Harmony patches on the game's own methods, driven the way the game drives them.
public class PatchTests : Session
{
    bool HasPower => P.m_statusEffects.Any(se => se.m_name == "GP_Eikthyr");

    [Fact]
    public void The_guardian_power_waits_out_a_dpad_down_press_and_the_frame_after()
    {
        Start();
        // A one-second cooldown.
        P.m_guardianPower = new StatusEffect { m_name = "GP_Eikthyr", m_cooldown = 1f };
        ZInput.Press("JoyDPadDown");   // JoyGP on the Classic map
        Frames(1);
        // Neither the press frame nor the one after starts the power, through the button path or
        // through a direct StartGuardianPower call. On the third frame the call goes through and
        // returns true.
        Assert.False(HasPower);
        Frames(1);
        Assert.False(P.StartGuardianPower());
        Frames(1);
        Assert.True(P.StartGuardianPower());
    }

    [Fact]
    public void The_games_holster_is_dropped_for_the_local_player_unless_the_keyboard_hide_is_down()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        P.EquipItem(sword);
        Tap("JoyRStick");              // the game's JoyHide
        // The right stick tap leaves the sword drawn, while the keyboard Hide still puts it away.
        Assert.Same(sword, P.GetRightItem());
        Tap("Hide");
        Assert.Null(P.GetRightItem());

        // This second Player is not the local one, so its HideHandItems runs as the game has it
        // and empties the hand.
        var other = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        var theirs = Make("MaceBronze");
        other.GetInventory().AddItem(theirs);
        other.EquipItem(theirs);
        other.HideHandItems();
        Assert.Null(other.GetRightItem());
    }

    [Fact]
    public void Guard_claims_a_macro_face_button_from_the_game_for_that_frame()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        var shield = Give("ShieldWood", 1, 0);
        P.EquipItem(sword);
        var drop = new GameObject("Stone", typeof(ItemDrop));
        drop.GetComponent<ItemDrop>().m_itemData = Make("Stone");
        P.m_hovering = drop;
        Guarded("JoyButtonX");         // Shield; the game's JoyUse would pick the stone up
        Frames(1);
        Assert.Same(shield, P.GetLeftItem());
        // Unity's null overload shows the stone was not picked up and destroyed by the game's use
        // button.
        Assert.False(drop == null);
        Guarded("JoyButtonY");         // Holster; the game's JoyInventory would open the inventory
        Assert.Null(P.GetRightItem());
        // The guarded Y holsters without opening the inventory.
        Assert.False(InventoryGui.IsVisible());

        Plugin.GuardOwnsMacroButtons.Value = false;
        Guarded("JoyButtonY");
        // With the option off, the same guarded Y both draws the sword back and opens the
        // inventory.
        Assert.Same(sword, P.GetRightItem());
        Assert.True(InventoryGui.IsVisible());
    }

    [Fact]
    public void The_games_pad_sit_and_crouch_are_taken_while_the_diamond_owns_them()
    {
        Start();
        Tap("JoyDPadDown");
        // The game's pad sit on DPadDown is taken, so the player stays standing.
        Assert.False(P.IsSitting());
        Tap("JoyLStick");              // no stealth button bound on Classic: the game crouches
        Assert.True(P.IsCrouching());
        Plugin.SuppressVanillaSit.Value = false;
        Tap("JoyDPadDown");
        // With suppression off, the game's sit goes through.
        Assert.True(P.IsSitting());

        Plugin.GamepadLayout.Value = "Alt1";   // Stealth on LT
        Tap("JoyLStick");
        // With Alt1 putting stealth on LT, the game's L3 crouch toggle is taken, so the crouch
        // from before stays.
        Assert.True(P.IsCrouching());
    }

    [Fact]
    public void A_change_of_the_games_layout_moves_the_auto_preset_with_it()
    {
        Start();
        ZInput.InputLayout = InputLayout.Alternative2;
        ZInput.UpdateGamepadInputLayout();
        Assert.Equal("JoyLBumper", Plugin.Stealth.Button);
        // Alternative2 resolves to the Alt2 preset, which puts stealth on the left bumper, and the
        // switch is logged.
        Assert.Contains("[Info   :Diamond HUD] Gamepad layout Alternative2 -> macro preset Alt2.", Log);
    }

    [Fact]
    public void The_worn_utility_items_status_icon_is_left_out_of_the_row()
    {
        Start();
        P.EquipItem(Give("BeltStrength", 0, 1));
        P.m_statusEffects.Add(new StatusEffect { m_name = "$se_rested" });
        Frames(1);
        string[] Row() => Enumerable.Range(0, Hud.instance.m_statusEffectListRoot.childCount).Select(Hud.instance.m_statusEffectListRoot.GetChild)
            .Where(c => c.gameObject.activeSelf).Select(c => c.Find("Name").GetComponent<TMPro.TMP_Text>().text).ToArray();
        // The belt's own status effect is hidden. With the option off, it is listed ahead of the
        // rested icon.
        Assert.Equal(new[] { "$se_rested" }, Row());
        Plugin.HideUtilityStatusIcon.Value = false;
        Frames(1);
        Assert.Equal(new[] { "$se_belt_name", "$se_rested" }, Row());
    }

    [Fact]
    public void The_local_players_death_is_recorded_and_a_new_item_shows_on_the_next_press()
    {
        Start();
        var other = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        var theirs = Make("ArmorBronzeChest");
        other.GetInventory().AddItem(theirs);
        other.EquipItem(theirs);
        other.SetHealth(0f);
        var profile = ProfilePath();
        // Another player's death writes no profile file.
        Assert.False(File.Exists(profile));
        P.EquipItem(Give("HelmetBronze", 0, 1));
        P.SetHealth(0f);
        // The local player's death records the worn helmet.
        Assert.Contains("death.helmet = $item_helmet_bronze", File.ReadAllText(profile));

        Give("CookedMeat", 0, 0, 5);
        Frames(1);
        var berries = Give("Raspberry", 1, 0, 5);
        Tap("JoyDPadRight");
        // The meat fills the Right slot first. Berries given a frame later are shown by the very
        // next Right press.
        Assert.Same(berries, Shown(Dir.Right));
    }

    [Fact]
    public void The_diagnostics_log_what_they_are_asked_for()
    {
        Start("[HUD]\nLogPrefabHierarchy = true\n[Input]\nDebugButtons = true\nDebugGates = true\n");
        Give("AxeBronze", 0, 0);
        Give("PickaxeIron", 0, 1);
        // Item classification logging is switched on while running, unlike the settings read from
        // the config text.
        Plugin.LogItemClassification.Value = true;
        Tap("JoyButtonA");
        Seconds(3f);
        int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
        // Each dump appears once across the three seconds.
        Assert.Equal(1, Count("item classification:"));
        Assert.Contains("  weapon  $item_axe_bronze", Log);
        Assert.Contains("  tool    $item_pickaxe_iron", Log);
        Assert.Matches(@"one-handed axes in ObjectDB:\n  AxeBronze +\$item_axe_bronze +chop=0", Log);
        Assert.Matches(@"  Lantern +\$item_lantern +type=Utility", Log);
        Assert.Equal(1, Count("hotbar element prefab hierarchy:\nHotkeyBarElement\n  bkg [Image]"));
        Assert.Contains("    bar [Image]", Log);
        Assert.Equal(1, Count("[button] JoyButtonA pressed (guard=False)"));
        // A range rather than an exact count, since how many gate lines land in three seconds
        // depends on frame timing.
        Assert.InRange(Count("show=True blockedBy=- alpha="), 3, 4);
        Assert.Contains("anchored=(170.00, -320.00)", Log);
    }
}
