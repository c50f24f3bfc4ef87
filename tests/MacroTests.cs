using System.IO;
using DiamondHotbar;
using UnityEngine;
using Xunit;

namespace DiamondHud.Tests;

// The guard-held combos and the other macros, per layout preset.
public class MacroTests : Session
{
    /// <summary>
    /// A profile that has not been written yet reads as empty, so DoesNotContain checks hold before
    /// the first save.
    /// </summary>
    string Profile => File.Exists(ProfilePath()) ? File.ReadAllText(ProfilePath()) : "";

    [Fact]
    public void Shield_hand_draws_and_frees_the_shield_and_learns_pairings()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        var mace = Give("MaceBronze", 1, 0);
        Give("Battleaxe", 2, 0);
        var wood = Give("ShieldWood", 3, 0);
        var buckler = Give("ShieldBronzeBuckler", 4, 0);

        // Guarded holds the block button around a tap. That held block is the guard the combos
        // need.
        Guarded("JoyButtonX");   // nothing held: the Up slot's weapon and the first hotbar shield
        Seconds(1f);
        Assert.Same(sword, P.GetRightItem());
        Assert.Same(wood, P.GetLeftItem());

        P.EquipItem(buckler);
        Tap("JoyDPadUp");        // the diamond equips the mace while the buckler is held
        Seconds(0.5f);
        Assert.Same(mace, P.GetRightItem());
        // The pairing is saved to the profile, keyed by the weapon's token with the shield's token
        // as the value.
        Assert.Contains("pair.$item_mace_bronze = $item_shield_bronzebuckler", Profile);

        // A two-handed weapon needs the left hand, so the paired buckler comes off.
        Tap("JoyDPadUp");        // the battleaxe takes both hands
        Seconds(0.5f);
        Assert.False(buckler.m_equipped);
        // The Up slot cycles sword, mace, battleaxe, so this tap lands on the next weapon in line.
        // The longer wait gives that weapon time to finish equipping.
        Tap("JoyDPadUp"); Seconds(1.2f);
        Tap("JoyDPadUp"); Seconds(0.5f);   // back on the mace: its shield comes with it
        Assert.Same(mace, P.GetRightItem());
        Assert.Same(buckler, P.GetLeftItem());

        Guarded("JoyButtonX");   // off, and the pairing forgotten
        Assert.Null(P.GetLeftItem());
        // The leading newline makes only a key at the start of a line match.
        Assert.DoesNotContain("\npair.", Profile);
        // With a one-handed weapon already drawn, no weapon has to be drawn first.
        Guarded("JoyButtonX");   // the held mace can carry one: the first hotbar shield
        Frames(2);
        Assert.Same(wood, P.GetLeftItem());

        P.UnequipItem(mace); P.UnequipItem(wood);
        // With the option off, the shield combo draws no weapon to carry the shield.
        Plugin.AutoShieldWeapon.Value = false;   // off, with nothing drawn that can carry one: both hands stay empty
        Guarded("JoyButtonX");
        Seconds(1f);
        Assert.Null(P.GetRightItem());
        Assert.Null(P.GetLeftItem());
        P.GetInventory().RemoveItem(wood);
        P.GetInventory().RemoveItem(buckler);
        Guarded("JoyButtonX");   // no shield on the hotbar: the first hotbar weapon
        Seconds(1f);
        Assert.Same(sword, P.GetRightItem());
    }

    [Fact]
    public void Light_takes_a_torch_or_a_circlet_and_gives_back_what_it_displaced()
    {
        Start();
        // The torch combo is only bound under this preset.
        Plugin.GamepadLayout.Value = "Custom";   // Torch = guard + A
        var sword = Give("SwordIron", 0, 0);
        var battleaxe = Give("Battleaxe", 1, 0);
        var shield = Give("ShieldWood", 2, 0);
        var torch = Give("Torch", 0, 1);
        P.EquipItem(sword); P.EquipItem(shield);

        Guarded("JoyButtonA");
        Seconds(0.2f);
        Assert.Same(torch, P.GetLeftItem());
        Guarded("JoyButtonA");
        Seconds(0.2f);
        Assert.Same(shield, P.GetLeftItem());

        // The battleaxe holds both hands, so the torch cannot go in beside it as it is.
        P.EquipItem(battleaxe);   // cannot carry a shield: a one-handed weapon is drawn first
        Guarded("JoyButtonA");
        Seconds(1f);
        Assert.Same(sword, P.GetRightItem());
        Assert.Same(torch, P.GetLeftItem());
        Guarded("JoyButtonA");
        Seconds(0.5f);
        // A second press puts the light away and brings back the two-handed weapon it displaced.
        Assert.Same(battleaxe, P.GetRightItem());

        var bronze = Give("HelmetBronze", 1, 1);
        var circlet = Give("HelmetDverger", 2, 1);
        P.EquipItem(bronze);
        Hold("JoyDPadLeft", 1.2f);   // a Left hold does the same; a circlet comes first
        Assert.True(circlet.m_equipped);
        Assert.False(torch.m_equipped);
        // The helmet that was taken off is saved so the next light press can put it back.
        Assert.Contains("helmet.previous = $item_helmet_bronze", Profile);
        Guarded("JoyButtonA");
        Frames(2);
        Assert.True(bronze.m_equipped);
        Assert.False(circlet.m_equipped);

        P.GetInventory().RemoveItem(circlet);
        var lantern = Give("Lantern", 3, 1);   // a light by TorchNames
        Hold("JoyDPadLeft", 1.2f);
        Seconds(1f);
        Assert.True(torch.m_equipped);
        Hold("JoyDPadLeft", 1.2f);   // the press half steps to the lantern; the hold puts the light out
        Assert.False(torch.m_equipped || lantern.m_equipped);
        Hold("JoyDPadLeft", 1.2f);   // and the same light comes back
        Seconds(1f);
        Assert.True(torch.m_equipped);
        Assert.False(lantern.m_equipped);

        // With no one-handed weapon left on the bar, the torch goes in the right hand and the bow
        // comes back afterwards.
        Guarded("JoyButtonA");   // out; then a bow with no one-handed weapon on the bar comes back too
        P.GetInventory().RemoveItem(sword);
        var bow = Give("Bow", 4, 0);
        P.EquipItem(bow);
        Guarded("JoyButtonA");
        Assert.Same(torch, P.GetRightItem());
        Guarded("JoyButtonA");
        Frames(2);
        Assert.Same(bow, P.GetLeftItem());
    }

    [Fact]
    public void Belt_cycles_and_after_death_hands_back_the_gear_worn()
    {
        Start();
        var belt = Give("BeltStrength", 0, 1);
        var wishbone = Give("Wishbone", 1, 1);
        Give("Lantern", 2, 1);
        // The first guarded press puts on the first utility item in inventory order.
        Guarded("JoyLBumper");
        Assert.Same(belt, P.GetInventory().GetAllItems().Find(i => i.m_equipped));
        Guarded("JoyLBumper");
        Assert.True(wishbone.m_equipped);
        Assert.False(belt.m_equipped);

        var chest = Give("ArmorBronzeChest", 3, 1);
        var legs = Give("ArmorBronzeLegs", 4, 1);
        var cape = Give("CapeDeerHide", 5, 1);
        foreach (var worn in new[] { chest, legs, cape }) P.EquipItem(worn);
        // Death takes off everything worn and saves each piece under death.* in the profile.
        P.SetHealth(0f);
        Assert.False(chest.m_equipped || legs.m_equipped || cape.m_equipped || wishbone.m_equipped);
        Assert.Contains("death.chest = $item_chest_bronze", Profile);

        P.GetInventory().RemoveItem(legs);   // still in the grave
        // While encumbered, the strength belt is put on before anything else is restored.
        P.m_encumbered = true;
        // Pressed by hand rather than with Guarded, so the state can be checked one frame in,
        // while both buttons are still down.
        ZInput.Press("JoyBlock"); ZInput.Press("JoyLBumper"); Frames(1);
        Assert.True(belt.m_equipped);        // the Megingjord first
        Assert.False(chest.m_equipped);
        ZInput.Release("JoyBlock"); ZInput.Release("JoyLBumper");
        Seconds(0.2f);
        // Restoring the belt leaves the wishbone off, because both use the utility slot.
        Assert.True(chest.m_equipped && cape.m_equipped && belt.m_equipped);   // the belt settles the utility slot
        Assert.False(wishbone.m_equipped);
        // Legs that are no longer in the inventory are skipped. They are not treated as a failure.
        Assert.False(legs.m_equipped);
        P.GetInventory().AddItem(legs);
        Guarded("JoyLBumper");
        Seconds(0.2f);
        Assert.True(legs.m_equipped);
        Guarded("JoyLBumper");               // nothing missing: the belt cycles again
        Assert.True(wishbone.m_equipped);
        // Once nothing recorded at death is missing, the death record is removed from the profile.
        Assert.DoesNotContain("\ndeath.", Profile);
    }

    [Fact]
    public void Holster_puts_the_hands_away_and_brings_them_back()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        var shield = Give("ShieldWood", 1, 0);
        P.EquipItem(sword); P.EquipItem(shield);
        Guarded("JoyButtonY");
        Assert.Null(P.GetRightItem());
        Assert.Null(P.GetLeftItem());
        // Holstered items still count as held or stashed, which is what lets the second press
        // bring them back.
        Assert.True(DiamondController.IsHeldOrStashed(P, sword));
        Guarded("JoyButtonY");
        Assert.Same(sword, P.GetRightItem());
        Assert.Same(shield, P.GetLeftItem());
    }

    [Fact]
    public void Sit_sits_and_stands_and_a_stealth_tap_toggles_crouch()
    {
        Start();
        Plugin.GamepadLayout.Value = "Custom";
        // The sit button can only be rebound under the Custom preset.
        Plugin.SitButton.Value = "JoyButtonB";
        Guarded("JoyButtonB");
        Assert.True(P.IsSitting());
        Guarded("JoyButtonB");
        Assert.False(P.IsSitting());

        Plugin.GamepadLayout.Value = "Auto";
        ZInput.InputLayout = InputLayout.Alternative1;   // Stealth = LT, Utility = guard + LT
        ZInput.UpdateGamepadInputLayout();
        Tap("JoyLTrigger");
        Assert.True(P.IsCrouching());
        // A hold does not count as a tap, so crouch stays on.
        Hold("JoyLTrigger", 0.5f);
        Assert.True(P.IsCrouching());
        // Guard plus LT goes to the utility combo and leaves crouch alone.
        ZInput.Press("JoyBlock"); ZInput.Press("JoyLTrigger"); Frames(1);
        ZInput.Release("JoyBlock"); ZInput.Release("JoyLTrigger"); Frames(1);
        Assert.True(P.IsCrouching());
        Tap("JoyLTrigger");
        Assert.False(P.IsCrouching());
    }

    [Fact]
    public void Both_sticks_start_the_guardian_power_once_on_the_classic_map_only()
    {
        Start();
        P.m_guardianPower = new StatusEffect { m_name = "GP_Eikthyr", m_cooldown = 2f };
        // Holding both sticks for many frames still starts the power only once.
        ZInput.Press("JoyLStick"); ZInput.Press("JoyRStick");
        Seconds(0.5f);
        ZInput.Release("JoyLStick"); ZInput.Release("JoyRStick");
        Frames(1);
        Assert.Single(P.m_statusEffects, se => se.m_name == "GP_Eikthyr");
        Assert.Empty(P.m_messages);
        Assert.False(P.IsCrouching());   // L3's crouch put back
        // This waits out the power's 2-second cooldown before the next try.
        Seconds(2f);
        // The press is staggered by three frames and still counts as the combo. Crouching is
        // undone again afterwards.
        ZInput.Press("JoyLStick"); Frames(3);   // L3 lands first, as a person presses both sticks
        ZInput.Press("JoyRStick"); Frames(1);
        ZInput.Release("JoyLStick"); ZInput.Release("JoyRStick"); Frames(1);
        Assert.Equal(2, P.m_statusEffects.FindAll(se => se.m_name == "GP_Eikthyr").Count);
        Assert.False(P.IsCrouching());
        Seconds(2f);

        Plugin.ClassicGuardianPowerCombo.Value = false;
        // Neither attempt may add a power. One is made with the option off and the other on a
        // non-Classic layout, so the count stays at 2.
        Tap("JoyLStick", "JoyRStick");
        Plugin.ClassicGuardianPowerCombo.Value = true;
        ZInput.InputLayout = InputLayout.Alternative1;
        ZInput.UpdateGamepadInputLayout();
        Tap("JoyLStick", "JoyRStick");
        Assert.Equal(2, P.m_statusEffects.FindAll(se => se.m_name == "GP_Eikthyr").Count);
    }

    [Fact]
    public void The_immersive_key_flips_immersive_mode_and_a_bad_key_name_is_reported()
    {
        Start();
        // The default key is F1, and mode starts on, so the first tap turns it off.
        Tap(KeyCode.F1.ToString());
        Assert.False(Plugin.ImmersiveMode.Value);
        Tap(KeyCode.F1.ToString());
        Assert.True(Plugin.ImmersiveMode.Value);
        Assert.Equal(new[] { (MessageHud.MessageType.TopLeft, "Immersive HUD: $hud_off"), (MessageHud.MessageType.TopLeft, "Immersive HUD: $hud_on") }, P.m_messages);

        // A name that does not parse as a KeyCode leaves the toggle without a key and logs a
        // warning.
        Plugin.ImmersiveToggleKey.Value = "Hyper";
        Tap(KeyCode.F1.ToString());
        Assert.True(Plugin.ImmersiveMode.Value);
        Assert.Contains("[Warning:Diamond HUD] ImmersiveToggleKey 'Hyper' is not a Unity KeyCode name.", Log);
    }

    [Fact]
    public void A_combo_without_its_guard_or_with_nothing_to_act_on_changes_nothing()
    {
        Start();
        Plugin.GamepadLayout.Value = "Custom";   // Shield = guard + X, Torch = guard + A, Holster = guard + JoyRun, Utility = guard + LT
        var sword = Give("SwordIron", 0, 0);
        Give("ShieldWood", 1, 0);
        // Without the guard, X triggers no shield combo, so both hands stay empty.
        Tap("JoyButtonX");
        Seconds(1f);
        Assert.Null(P.GetRightItem());
        Assert.Null(P.GetLeftItem());

        // A profile snapshot, so the combos that find nothing to act on can be shown to write
        // nothing.
        var before = Profile;
        Guarded("JoyRun");                          // empty hands to holster
        Guarded("JoyButtonA");                      // no torch
        Guarded("JoyLTrigger");                     // no utility item
        Seconds(1f);
        Assert.Null(P.GetRightItem());
        // Nothing is queued either, not just nothing equipped.
        Assert.Equal(0, P.GetActionQueueCount());

        P.GetInventory().RemoveItem(sword);
        P.GetInventory().RemoveItem(P.GetInventory().GetItemAt(1, 0));
        Guarded("JoyButtonX");                      // no shield, no weapon
        Seconds(1f);
        Assert.Empty(P.GetInventory().GetAllItems());
        Assert.Null(P.GetRightItem());
        // With an empty inventory the shield combo falls through every option and saves nothing.
        Assert.Equal(before, Profile);
    }
}
