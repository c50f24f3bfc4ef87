/*
 * Drives a game session frame by frame and checks the diamond hotbar widget through the objects it
 * builds under the HUD root. It covers slot placement, icons, durability bars, quality and amount
 * text, fading, biome tinting, the moved guardian power and status row, the hidden vanilla hotbar
 * and the off-screen warning. Each test calls Start, places items with Give, then advances time
 * with Frames or Seconds before reading the widget, so every change is followed by at least one
 * frame before it is checked.
 */
using System.Linq;
using DiamondHotbar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DiamondHud.Tests;

// The widget, read from the HUD objects.
public class HudTests : Session
{
    static RectTransform Rect(Transform t) => (RectTransform)t;
    /// <summary>
    /// Slot objects are named "Slot" plus the direction, so On("Up", "queued") reads the active
    /// flag of SlotUp's child "queued".
    /// </summary>
    static bool On(string slot, string child) => Widget.Find("Slot" + slot).Find(child).gameObject.activeSelf;
    static float Alpha(string slot) => Widget.Find("Slot" + slot).GetComponent<CanvasGroup>().alpha;
    static float WidgetAlpha => Widget.GetComponent<CanvasGroup>().alpha;
    /// <summary>
    /// Allows 0.01 either side, for colour channels that come out of scaling and lerping rather
    /// than exact values.
    /// </summary>
    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.01f, expected + 0.01f);

    [Fact]
    public void The_diamond_is_built_from_the_hotbar_element_and_paints_each_slot()
    {
        Start();
        var sword = Give("SwordIron", 0, 0);
        sword.m_durability = 50f; sword.m_quality = 3;
        var bow = Give("Bow", 1, 0);
        var meat = Give("CookedMeat", 2, 0, 5);
        var arrows = Give("ArrowWood", 0, 1, 40);
        // One frame lets the widget take up the items given above before anything is read.
        Frames(1);
        var root = Rect(Widget);
        Assert.Same(Hud.instance.m_rootObject.transform, root.parent);
        Assert.Equal((new Vector2(0f, 1f), new Vector2(170f, -320f)), (root.anchorMin, root.anchoredPosition));
        // The anchor is the top-left of a 1920x1080 screen, so the offset (170, -320) puts the
        // centre at x 170 and y 1080 - 320 = 760.
        Assert.Equal(new Vector3(170f, 760f), root.position);
        Assert.Equal(new Vector2(0f, 77f), Rect(Widget.Find("SlotUp")).anchoredPosition);
        Assert.Equal(new Vector2(77f, 0f), Rect(Widget.Find("SlotRight")).anchoredPosition);
        // The ammo window sits up and to the left of the centre and is drawn at 0.8 scale.
        Assert.Equal(new Vector2(-69f, 66f), Rect(Widget.Find("SlotAmmo")).anchoredPosition);
        Assert.Equal(Vector3.one * 0.8f, Widget.Find("SlotAmmo").localScale);

        Assert.Same(sword.GetIcon(), Part<Image>("Up", "icon").sprite);
        // Durability 50 gives a bar 25 wide, half of the full width of 50 that the broken sword
        // shows below.
        Assert.Equal(25f, Rect(Widget.Find("SlotUp").Find("durability").Find("bar")).sizeDelta.x);
        Assert.Equal("3", Part<TMP_Text>("Up", "Quality").text);
        Assert.Equal(FontStyles.Bold, Part<TMP_Text>("Up", "Quality").fontStyle);   // dressed like the inventory's quality text
        // A single item shows no amount, while the stack of 5 meat on the Right slot shows "5".
        Assert.Equal("", Part<TMP_Text>("Up", "amount").text);
        Assert.Equal("5", Part<TMP_Text>("Right", "amount").text);
        Assert.False(On("Right", "Quality"));
        Assert.Equal("X", Part<TMP_Text>("Right", "ConsumeHint").text);
        Assert.False(On("Up", "equiped"));

        Tap("JoyDPadUp");
        // After 0.4 s the press is still waiting and the queued marker is shown. By 0.9 s the
        // equip has gone through, and the marker gives way to the equipped one.
        Seconds(0.4f);
        Assert.True(On("Up", "queued"));
        Seconds(0.5f);
        Assert.False(On("Up", "queued"));
        Assert.True(On("Up", "equiped"));

        sword.m_durability = 0f;                // broken: a full bar flashing red
        // Twenty single frames are sampled so that both phases of the flash, red and fully
        // transparent, fall inside the window.
        var colours = Enumerable.Range(0, 20).Select(_ => { Frames(1); return Widget.Find("SlotUp").Find("durability").Find("bar").GetComponent<Image>().color; }).ToList();
        Assert.Equal(50f, Rect(Widget.Find("SlotUp").Find("durability").Find("bar")).sizeDelta.x);
        Assert.Contains(Color.red, colours);
        Assert.Contains(new Color(0f, 0f, 0f, 0f), colours);

        P.EquipItem(bow);                       // the held bow on the left, its arrows in the ammo window
        P.EquipItem(arrows);
        Frames(1);
        Assert.Same(bow.GetIcon(), Part<Image>("Left", "icon").sprite);
        Assert.Same(arrows.GetIcon(), Part<Image>("Ammo", "icon").sprite);
        Assert.Equal("RBumper", Part<TMP_Text>("Ammo", "HeavyHint").text);
        var shield = Give("ShieldWood", 3, 0);
        // With a sword and shield held, the ammo window shows the shield and drops the
        // heavy-attack hint it had for arrows.
        P.EquipItem(sword); P.EquipItem(shield);
        Frames(1);
        Assert.Same(shield.GetIcon(), Part<Image>("Ammo", "icon").sprite);
        Assert.False(On("Ammo", "HeavyHint"));

        var widget = Widget.gameObject;
        Object.Destroy(Hud.instance.gameObject);   // leaving the game
        Frames(1);
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // checks that the widget went with the HUD and that the static instance was cleared.
        Assert.True(widget == null && DiamondHotbar.DiamondHud.Instance == null);
    }

    [Fact]
    public void Backgrounds_are_darkened_and_tinted_by_the_biome_and_repainted_on_change()
    {
        Start();
        Frames(1);
        // A local function, so each call reads the colour as painted on the latest frame.
        Color Bkg() => Part<Image>("Up", "bkg").color;
        // prefab bkg (0.2, 0.2, 0.2, 0.75), darkened by 0.8, 0.6 of the way to Meadows #4C8C2B
        Near(0.16f * 0.4f + 0x4C / 255f * 0.6f, Bkg().r);
        Near(0.16f * 0.4f + 0x8C / 255f * 0.6f, Bkg().g);
        // Alpha stays at the prefab's 0.75; neither the darkening nor the tint touches it.
        Near(0.75f, Bkg().a);
        P.m_currentBiome = Heightmap.Biome.Plains;
        Frames(1);
        // One frame after the biome changes, the Plains red channel replaces the Meadows one.
        Near(0.16f * 0.4f + 0xC8 / 255f * 0.6f, Bkg().r);
        Plugin.BiomeTint.Value = false;
        Frames(1);
        // With the tint off, only the darkened 0.16 remains.
        Near(0.16f, Bkg().r);
        Plugin.WindowDarken.Value = 0.5f;
        Frames(1);
        // Darkening 0.5 with the tint still off gives 0.2 * 0.5 = 0.1 on green.
        Near(0.1f, Bkg().g);
    }

    [Fact]
    public void The_widget_fades_when_standing_down_busy_or_idle_and_slots_fade_on_their_own()
    {
        Start();
        Give("SwordIron", 0, 0);
        var torch = Give("Torch", 0, 1);
        // After one second the Down slot has been empty for over a second and there is neither
        // ammo nor a shield. Both slots are fully transparent while the widget itself stays at 1.
        Seconds(1f);
        Assert.Equal(1f, WidgetAlpha);
        Assert.Equal(0f, Alpha("Down"));        // empty for longer than a second
        Assert.Equal(0f, Alpha("Ammo"));        // no ammo, no shield
        Assert.Equal(1f, Alpha("Up"));

        P.EquipItem(torch);                      // immersive: gone after 3 s without a change, but the lit torch stays up
        Seconds(4.5f);
        // 4.5 s without a change is past the 3 s immersive limit, so the whole widget is at 0.
        Assert.Equal(0f, WidgetAlpha);
        // Ignoring the parent group keeps the Left slot at alpha 1 while the widget is hidden.
        Assert.True(Widget.Find("SlotLeft").GetComponent<CanvasGroup>().ignoreParentGroups);
        Assert.Equal(1f, Alpha("Left"));
        P.m_targeted = true;                     // combat counts as a change
        Seconds(1f);
        Assert.Equal(1f, WidgetAlpha);
        P.m_targeted = false;

        P.m_inAttack = true;
        Seconds(1f);
        // Attacking dims the widget to 0.45 rather than hiding it.
        Near(0.45f, WidgetAlpha);
        P.m_inAttack = false;
        InventoryGui.instance.Show();
        Seconds(1f);
        // An open inventory hides the widget completely; closing it brings it back within the
        // second below.
        Assert.Equal(0f, WidgetAlpha);
        InventoryGui.instance.Hide();
        Seconds(1f);
        Assert.Equal(1f, WidgetAlpha);
    }

    [Fact]
    public void Torch_and_belt_windows_and_the_adopted_guardian_power_and_status_row()
    {
        Start();
        Plugin.ShowTorchWindow.Value = true;
        Plugin.GuardianPowerInCentre.Value = true;
        var torch = Give("Torch", 0, 1);
        torch.m_durability = 30f;
        var belt = Give("BeltStrength", 1, 1);
        P.EquipItem(torch); P.EquipItem(belt);
        P.m_statusEffects.Add(new StatusEffect { m_name = "$se_rested", m_ttl = 300f });
        P.m_statusEffects.Add(new StatusEffect { m_name = "$se_wet", m_ttl = 60f });
        Frames(2);
        var rootObject = Hud.instance.m_rootObject.transform;
        // The torch window hangs off the HUD root, not off the widget.
        var window = rootObject.Find("SlotTorchWindow");
        Assert.True(window.gameObject.activeSelf);
        // Durability 30 gives 15 on the same 50-wide scale as the slot bars.
        Near(15f, Rect(window.Find("durability").Find("bar")).sizeDelta.x);
        Assert.True(On("Belt", "icon"));
        Assert.Same(belt.GetIcon(), Part<Image>("Belt", "icon").sprite);

        var gp = Hud.instance.m_gpRoot;
        // The guardian power is moved under the widget at zero offset, the diamond's centre.
        Assert.Same(Widget, gp.parent);
        Assert.Equal(Vector2.zero, gp.anchoredPosition);
        var row = Hud.instance.m_statusEffectListRoot;
        Assert.Same(rootObject, row.parent);
        Assert.Equal(new Vector2(140f, 240f), row.anchoredPosition);   // beside the power's own spot
        Assert.Equal(Vector3.one * 0.7f, row.localScale);
        var icons = Enumerable.Range(0, row.childCount).Select(row.GetChild).Where(c => c.gameObject.activeSelf).ToList();
        Assert.Equal(new[] { "$se_rested", "$se_wet" }, icons.Select(i => i.Find("Name").GetComponent<TMP_Text>().text));
        Assert.Equal(new[] { 0f, 60f }, icons.Select(i => ((RectTransform)i).anchoredPosition.x));   // mirrored to run rightwards
        // TimeText at 1.4 inside a row scaled 0.7 comes out near 0.98 on screen.
        Assert.Equal(Vector3.one * 1.4f, icons[1].Find("TimeText").localScale);

        Plugin.GuardianPowerInCentre.Value = false;
        Plugin.MoveStatusList.Value = false;
        Frames(1);
        // With both options off, the power and the row go back to the HUD root at sibling
        // positions 0 and 1, each with its own position and unit scale.
        Assert.Equal((rootObject, 0, new Vector2(80f, 240f)), (gp.parent, gp.GetSiblingIndex(), gp.anchoredPosition));
        Assert.Equal((rootObject, 1, new Vector2(-300f, -60f), Vector3.one), (row.parent, row.GetSiblingIndex(), row.anchoredPosition, row.localScale));
    }

    [Fact]
    public void The_vanilla_hotbar_is_hidden_and_its_keys_idle_while_the_diamond_is_active()
    {
        Start();
        var mace = Give("MaceBronze", 0, 0);
        // Passing true lets GetComponentInChildren find the hotbar even while it is inactive.
        var bar = Hud.instance.GetComponentInChildren<HotkeyBar>(true).gameObject;
        Assert.False(bar.activeSelf);
        // While the gamepad is active, the number key equips nothing.
        Tap(KeyCode.Alpha1.ToString());
        Assert.False(mace.m_equipped);
        ZInput.m_gamepadActive = false;
        // After 0.6 s without the gamepad, the vanilla bar is back and the same key equips the
        // mace.
        Seconds(0.6f);
        Assert.True(bar.activeSelf);
        Tap(KeyCode.Alpha1.ToString());
        Assert.True(mace.m_equipped);
    }

    [Fact]
    public void A_bad_colour_paints_white_and_an_off_screen_centre_is_reported_once_per_change()
    {
        Start();
        Plugin.ColorMeadows.Value = "leafy";
        Frames(1);
        // "leafy" does not parse as a colour, so white is used: blue is 0.064 + 1 * 0.6.
        Near(0.16f * 0.4f + 0.6f, Part<Image>("Up", "bkg").color.b);
        Plugin.HudAnchorX.Value = 2f;
        Frames(5);
        // Anchor X of 2 puts the centre at 2 * 1920 + 170 = 4010, while y stays at 1080 - 320 =
        // 760.
        const string warning = "[Warning:Diamond HUD] Diamond centre is off screen at (4010.00, 760.00, 0.00) (screen 1920x1080)";
        // Five frames off screen still leave exactly one warning line.
        Assert.Single(Log.Split('\n'), l => l.StartsWith(warning));
        Plugin.HudOffsetY.Value = -300f;
        Frames(5);
        // Offset y -300 moves the centre to 1080 - 300 = 780, and the warning is written once more
        // for the new position.
        Assert.Single(Log.Split('\n'), l => l.StartsWith(warning.Replace("760.00", "780.00")));
    }
}
