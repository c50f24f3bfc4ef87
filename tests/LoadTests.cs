/*
 * Starts a session from config text and checks how the settings are written to the file, read back
 * and resolved into per-macro button and guard pairs, then changes the layout preset while
 * running.
 */
using System.IO;
using System.Linq;
using DiamondHotbar;
using Xunit;

namespace DiamondHud.Tests;

public class LoadTests : Session
{
    [Fact]
    public void Loads_its_config_and_resolves_the_layout_preset()
    {
        // Layout = Custom makes the keys under [Bindings] take effect instead of a preset's.
        Start("[HUD]\nRadius = 90\n\n[Bindings]\nLayout = Custom\nConsumeButton = JoyButtonY\nConsumeGuard = true\nSitButton = JoyRStick\n");
        Assert.Contains("[Info   :Diamond HUD] Diamond HUD 1.1.5 loaded.", Log);

        // every setting under its section, each with its description line
        var lines = File.ReadAllLines(Path.Combine(CfgDir, "modmaker.diamondhud.cfg"));
        // The Where predicate records the latest section header as a side effect. Because LINQ
        // streams each line through Where and then Select, every setting is paired with the header
        // above it.
        string section = null;
        var settings = lines.Select((l, i) => (l, i)).Where(x => { if (x.l.StartsWith("[")) section = x.l; return x.l.Contains(" = ") && !x.l.StartsWith("#"); })
            .Select(x => (section, key: x.l.Split(" = ")[0], desc: lines[x.i - 1])).ToList();
        // 101 distinct section and key pairs.
        Assert.Equal(101, settings.Select(s => s.section + s.key).Distinct().Count());
        Assert.All(settings, s => Assert.StartsWith("## ", s.desc));
        Assert.Contains(("[Biome colours]", "Ashlands", "## Bordeaux."), settings);
        Assert.Contains(("[Input]", "RodNames", "## " + Plugin.RodNames.Description.Description), settings);

        // what the file held is what was read; Custom takes the Bindings keys
        Assert.Equal(90f, Plugin.HudRadius.Value);
        Assert.Contains("Radius = 90", lines);
        Assert.Equal(("JoyButtonY", true), (Plugin.Consume.Button, Plugin.Consume.Guard));
        // The Sit guard comes out true although the file sets only SitButton.
        Assert.Equal(("JoyRStick", true), (Plugin.Sit.Button, Plugin.Sit.Guard));

        // setting the layout while running re-resolves through SettingChanged
        Plugin.GamepadLayout.Value = "Classic";
        Assert.Equal(("JoyButtonX", false), (Plugin.Consume.Button, Plugin.Consume.Guard));
        // Classic gives X to both Consume and Shield, told apart only by the guard flag.
        Assert.Equal(("JoyButtonX", true), (Plugin.Shield.Button, Plugin.Shield.Guard));
        Plugin.GamepadLayout.Value = "Alt1";
        Assert.Equal("JoyButtonB", Plugin.Consume.Button);
        Assert.Equal("JoyLTrigger", Plugin.Stealth.Button);

        // a value outside the acceptable list is not taken
        Plugin.GamepadLayout.Value = "Diagonal";
        // The rejected value is neither taken nor written back to the file.
        Assert.Equal("Alt1", Plugin.GamepadLayout.Value);
        Assert.Contains("Layout = Alt1", File.ReadAllLines(Path.Combine(CfgDir, "modmaker.diamondhud.cfg")));

        // Auto follows the game's own layout
        ZInput.InputLayout = InputLayout.Alternative1;
        Plugin.GamepadLayout.Value = "Auto";
        Assert.Equal("JoyButtonB", Plugin.Consume.Button);
        ZInput.InputLayout = InputLayout.Default;
        // Going through Classic first makes the next Auto a change again, so the preset is
        // resolved afresh against the Default layout.
        Plugin.GamepadLayout.Value = "Classic";
        Plugin.GamepadLayout.Value = "Auto";
        Assert.Equal("JoyButtonX", Plugin.Consume.Button);
    }
}
