/*
 * Checks the four d-pad directions of the diamond. Each direction gathers a category of items. A
 * tap steps to the next item and equips it after a short delay, and a hold runs a separate action
 * and keeps the slot. A set of game states stops the diamond from acting. Tests give items at grid
 * cells, drive taps and holds through named pad buttons, let time pass, and then read equipped
 * items, stacks and what each direction shows. The last test calls the category collection
 * directly and changes config values to watch membership change.
 */
using System.Linq;
using DiamondHotbar;
using Xunit;

namespace DiamondHud.Tests;

// The d-pad diamond on the default config: Classic map, Consume = X, guard = JoyBlock.
public class DiamondTests : Session
{
    [Fact]
    public void Up_equips_the_shown_weapon_after_the_delay_and_steps_on_from_a_held_one()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        Give("MaceBronze", 1, 0);
        Give("AxeBronze", 2, 0);
        var battleaxe = Give("Battleaxe", 3, 0);
        Tap("JoyDPadUp");
        Assert.False(P.IsEquipActionQueued(sword));
        Seconds(0.4f);
        Assert.True(P.IsEquipActionQueued(sword));   // its own equip time follows
        Seconds(0.6f);
        Assert.Same(sword, P.GetRightItem());

        // Three quick taps move the shown index from 0 (the sword) to 3 without equipping anything
        // in between. Only after the taps stop and the delay passes is the battleaxe, fourth on
        // the hotbar row, equipped.
        Tap("JoyDPadUp"); Tap("JoyDPadUp"); Tap("JoyDPadUp");
        Assert.Same(sword, P.GetRightItem());
        Seconds(0.5f);
        Assert.Same(battleaxe, P.GetRightItem());
        Assert.Equal(3, Ctl.Info(P, Dir.Up).Index);

        // In the default layout JoyButtonY is also bound to JoyInventory, so this chord presses
        // both.
        ZInput.Press("JoyBlock"); Tap("JoyButtonY"); ZInput.Release("JoyBlock");   // holster
        Frames(1);
        Assert.Null(P.GetRightItem());
        // With nothing in hand, a tap on up puts the shown battleaxe back instead of stepping to
        // the next weapon.
        Tap("JoyDPadUp");
        Assert.Same(battleaxe, P.GetRightItem());
    }

    [Fact]
    public void Down_steps_through_the_tools_of_the_whole_inventory_and_equips_on_release()
    {
        Start();
        Give("SwordIron", 0, 0);
        var pickaxe = Give("PickaxeIron", 0, 1);
        var hammer = Give("Hammer", 1, 1);
        var rod = Give("FishingRod", 2, 1);
        var axe = Give("AxeBronze", 0, 2);
        // A 0.6 s press followed by a release still counts as a tap, and the equip comes only
        // after the release.
        ZInput.Press("JoyDPadDown");
        Seconds(0.6f);
        Assert.False(pickaxe.m_equipped);   // still held: a press or a hold?
        ZInput.Release("JoyDPadDown");
        Seconds(0.4f);
        Assert.Same(pickaxe, P.GetRightItem());
        // The order is grid order: the pickaxe, hammer and rod on row 1, then the axe at (0, 2).
        // An axe off the hotbar row is gathered as a tool.
        foreach (var tool in new[] { hammer, rod, axe })
        {
            Tap("JoyDPadDown");
            Seconds(0.4f);
            Assert.Same(tool, P.GetRightItem());
        }
        // In the default layout JoySit and JoyGP share d-pad down, so each press above also
        // pressed them.
        Assert.False(P.IsSitting());   // the game's sit on d-pad down was taken
    }

    [Fact]
    public void Left_steps_through_ranged_weapons_or_through_the_torches_while_one_is_lit()
    {
        Start();
        var bow = Give("Bow", 4, 0);
        var crossbow = Give("Crossbow", 5, 0);
        var spear = Give("SpearFlint", 6, 0);
        // Each tap lands on the next ranged weapon, in the order of their hotbar columns 4, 5 and
        // 6.
        foreach (var ranged in new[] { bow, crossbow, spear })
        {
            Tap("JoyDPadLeft");
            Seconds(0.4f);
            Assert.True(ranged.m_equipped);
        }
        var torch = Give("Torch", 0, 1);
        var second = Give("Torch", 1, 1);
        // With a torch in hand, the left slot steps through torches. A tap moves from the torch at
        // (0, 1) to the one at (1, 1) and unequips the first.
        P.EquipItem(torch);
        Tap("JoyDPadLeft");
        Seconds(0.4f);
        Assert.True(second.m_equipped);
        Assert.False(torch.m_equipped);
        Assert.Same(second, Shown(Dir.Left));
    }

    [Fact]
    public void Right_selects_without_equipping_and_Consume_eats_it_or_equips_a_bomb()
    {
        Start();
        var meat = Give("CookedMeat", 3, 0, 5);
        var ooze = Give("BombOoze", 4, 0, 10);
        var berries = Give("Raspberry", 5, 0, 20);
        // Before any step, consume eats one of the meat at (3, 0), taking the stack from 5 to 4.
        Tap("JoyButtonX");
        Assert.Equal(4, meat.m_stack);
        Tap("JoyDPadRight");
        Assert.Same(ooze, Shown(Dir.Right));
        Assert.False(ooze.m_equipped);
        // Consume on a bomb equips it and leaves the stack at 10.
        Tap("JoyButtonX");
        Assert.Same(ooze, P.GetRightItem());
        Assert.Equal(10, ooze.m_stack);
        // One more step reaches the berries, and consume takes one, from 20 to 19.
        Tap("JoyDPadRight");
        Tap("JoyButtonX");
        Assert.Equal(19, berries.m_stack);
    }

    [Fact]
    public void Holds_sit_light_and_jump_to_food_and_put_their_slot_back()
    {
        Start();
        var pickaxe = Give("PickaxeIron", 0, 1);
        var hammer = Give("Hammer", 1, 1);
        var bow = Give("Bow", 4, 0);
        var torch = Give("Torch", 2, 1);
        Give("BombOoze", 5, 0, 5);
        Give("FireBomb", 6, 0, 5);
        var meat = Give("CookedMeat", 7, 0, 5);
        P.EquipItem(pickaxe);
        Frames(1);

        // A 1.2 s hold counts as a hold, and it sits. The tool slot keeps the pickaxe at index 0
        // instead of stepping to the hammer.
        Hold("JoyDPadDown", 1.2f);
        Seconds(0.5f);
        Assert.True(P.IsSitting());
        Assert.Same(pickaxe, P.GetRightItem());
        Assert.False(hammer.m_equipped);
        Assert.Equal(0, Ctl.Info(P, Dir.Down).Index);
        // A second hold while sitting stands back up.
        Hold("JoyDPadDown", 1.2f);
        Assert.False(P.IsSitting());

        // Holding left lights the torch at (2, 1), even though the bow is the first ranged weapon.
        Hold("JoyDPadLeft", 1.2f);
        Seconds(0.5f);
        Assert.True(torch.m_equipped);
        Assert.False(bow.m_equipped);

        // Holding right jumps the shown item past both bombs to the meat.
        Hold("JoyDPadRight", 1.2f);
        Assert.Same(meat, Shown(Dir.Right));

        // With guard held, a hold on down no longer sits. JoyBlock stays pressed to the end of the
        // test.
        ZInput.Press("JoyBlock");
        Hold("JoyDPadDown", 1.2f);
        Assert.False(P.IsSitting());
    }

    [Fact]
    public void Guard_locks_up_and_down_and_the_gate_stands_the_diamond_down()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        Give("Hammer", 0, 1);
        // Each state gets one frame to settle, then a tap on up that must not equip the sword
        // within 1.2 s. A null reason means the diamond stays active while the state still
        // swallows the press.
        void NoPress(string reason)
        {
            Frames(1);
            Assert.Equal(reason, DiamondController.BlockedBy());
            Assert.Equal(reason == null, DiamondController.ShouldBeActive());
            Tap("JoyDPadUp");
            Seconds(1.2f);
            Assert.False(sword.m_equipped);
        }
        // These five states leave the diamond up and only hold back the press.
        ZInput.Press("JoyBlock"); NoPress(null); ZInput.Release("JoyBlock");
        P.m_blocking = true; NoPress(null); P.m_blocking = false;
        P.m_inAttack = true; NoPress(null); P.m_inAttack = false;
        P.m_inDodge = true; NoPress(null); P.m_inDodge = false;
        P.m_useItemVisual = new UnityEngine.GameObject("using"); NoPress(null); P.m_useItemVisual = null;
        // From here on, each state gives its own reason and takes the diamond down.
        ZInput.m_gamepadActive = false; NoPress("gamepad not active"); ZInput.m_gamepadActive = true;
        InventoryGui.instance.Show(); NoPress("inventory open"); InventoryGui.instance.Hide();
        Menu.instance.m_visible = true; NoPress("menu open"); Menu.instance.m_visible = false;
        Minimap.instance.m_largeMapOpen = true; NoPress("map open"); Minimap.instance.m_largeMapOpen = false;
        Chat.instance.m_focused = true; NoPress("chat focused"); Chat.instance.m_focused = false;
        Hud.instance.m_userHidden = true; NoPress("hud hidden"); Hud.instance.m_userHidden = false;
        P.m_inputLocked = true; NoPress("player not taking input"); P.m_inputLocked = false;
        Hud.instance.m_pieceSelectionVisible = true; NoPress("piece selection open"); Hud.instance.m_pieceSelectionVisible = false;
        Hud.instance.m_radialOpen = true; NoPress("radial open"); Hud.instance.m_radialOpen = false;
        // Equipping the hammer from (0, 1) sets up the build-mode case, which blocks only while
        // ActiveInPlaceMode is off.
        P.EquipItem(P.GetInventory().GetItemAt(0, 1));
        Plugin.ActiveInPlaceMode.Value = false; NoPress("build mode"); Plugin.ActiveInPlaceMode.Value = true;
        // With RequireGamepad off, an inactive gamepad no longer blocks, and the tap equips the
        // sword even with the hammer in hand.
        Plugin.RequireGamepad.Value = false;
        ZInput.m_gamepadActive = false;
        Tap("JoyDPadUp");
        Seconds(1.2f);
        Assert.True(sword.m_equipped);
    }

    [Fact]
    public void Classification_fills_each_slot_by_its_rules()
    {
        Start();
        var axe = Give("AxeBronze", 0, 0);
        var spareAxe = Give("AxeBronze", 0, 1);
        var chitin = Give("SpearChitin", 1, 0);
        var spear = Give("SpearFlint", 2, 0);
        var rod = Give("FishingRod", 3, 0);
        var ooze = Give("BombOoze", 4, 0, 5);
        var fire = Give("FireBomb", 5, 0, 5);
        // HotbarOnly decides for each direction whether collection stops at row 0. The down result
        // shows that tools are not limited, since the axe at (0, 1) is included.
        System.Collections.Generic.List<ItemDrop.ItemData> Slot(Dir d) => Categories.Collect(P, d, Categories.HotbarOnly(d));
        // The chitin spear counts as a melee weapon for up. Clearing SpearExcludeNames below moves
        // it to left, so the default list keeps it out of the spear slot.
        Assert.Equal(new[] { axe, chitin }, Slot(Dir.Up));
        // The rod on row 0 comes before the second axe on row 1, so order is grid order, row 0
        // first.
        Assert.Equal(new[] { rod, spareAxe }, Slot(Dir.Down));
        Assert.Equal(new[] { spear }, Slot(Dir.Left));
        Assert.Equal(new[] { ooze, fire }, Slot(Dir.Right));
        Plugin.ExtraBombNames.Value = "SpearChitin";   // a name makes a bomb
        // Named as a bomb, the chitin spear leads the right slot because its column, 1, comes
        // before the bombs at 4 and 5.
        Assert.Equal(new[] { chitin, ooze, fire }, Slot(Dir.Right));
        Plugin.ExtraBombNames.Value = "";
        Assert.Equal(new[] { ooze, fire }, Slot(Dir.Right));   // stackable and self-consuming
        Plugin.SpearExcludeNames.Value = "";
        // With no exclusions, both spears are ranged, in column order 1 then 2.
        Assert.Equal(new[] { chitin, spear }, Slot(Dir.Left));
        var cultivator = Give("Cultivator", 6, 0);   // a build tool is a tool while BuildToolsInToolSlot
        Assert.Contains(cultivator, Slot(Dir.Down));
        // With the setting off, the cultivator leaves the tool slot and joins up.
        Plugin.BuildToolsInToolSlot.Value = false;
        Assert.DoesNotContain(cultivator, Slot(Dir.Down));
        Assert.Contains(cultivator, Slot(Dir.Up));
        P.GetInventory().RemoveItem(cultivator);

        // an empty category leaves its slot empty, and a press there does nothing
        P.GetInventory().RemoveItem(spear);
        P.GetInventory().RemoveItem(chitin);
        // With no spear left, the left slot shows nothing, and the tap equips nothing in either
        // hand.
        Tap("JoyDPadLeft");
        Seconds(0.5f);
        Assert.Null(Shown(Dir.Left));
        Assert.Null(P.GetLeftItem());
        Assert.Null(P.GetRightItem());
    }
}
