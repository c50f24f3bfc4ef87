/*
 * Startup and per-frame host for the diamond hotbar mod, running as a BepInEx plugin. Awake binds
 * every setting into static ConfigEntry fields, turns the chosen gamepad layout into seven static
 * button combos, then builds the DiamondController and applies every Harmony patch in this
 * assembly; other code reads those statics directly. Setting edits come back through
 * OnSettingChanged, which bumps ConfigVersion and, by config section, re-resolves the combos or
 * invalidates the controller. Each frame Update drives the controller, keeps the DiamondHud alive
 * while the game HUD exists, and hides or restores the vanilla hotbar to match
 * DiamondController.ShouldBeActive. OnDestroy undoes the subscription, the HUD and the patches in
 * that order.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DiamondHotbar
{
    /// <summary>
    /// Guid is both the BepInEx plugin id and the Harmony instance id, so the same string ties
    /// config, plugin identity and patch ownership together.
    /// </summary>
    [BepInPlugin(Guid, "Diamond HUD", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Changing this string moves the config to a new plugin id and changes which patches
        /// UnpatchAll in OnDestroy treats as this plugin's own.
        /// </summary>
        public const string Guid = "modmaker.diamondhud";
        /// <summary>
        /// Used in the BepInPlugin attribute and in the load message written at the end of Awake.
        /// </summary>
        public const string Version = "1.1.5";

        /// <summary>
        /// A plain alias for BaseUnityPlugin.Logger, exposed as internal so static code can reach
        /// it through Instance, as SyncGamepadLayout does.
        /// </summary>
        internal ManualLogSource Log => Logger;

        /// <summary>
        /// Set first thing in Awake and cleared in OnDestroy only if it still points at this
        /// object, so a newer instance is never cleared by an older one.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// All these entries stay null until Awake binds them, which is why SyncGamepadLayout
        /// checks GamepadLayout for null before reading anything.
        /// </summary>
        internal static ConfigEntry<bool> HideVanillaHotbar, SuppressVanillaHotbarUse, LogPrefabHierarchy;
        internal static ConfigEntry<bool> RequireGamepad, DebugGates;
        internal static ConfigEntry<bool> ActiveInPlaceMode;
        internal static ConfigEntry<bool> AutoShield, AutoShieldWeapon, RestoreGearAfterDeath;
        internal static ConfigEntry<bool> AutoMegingjord;
        internal static ConfigEntry<string> MegingjordNames;
        internal static ConfigEntry<bool> RestoreAmmoAfterFishing;
        internal static ConfigEntry<bool> SuppressVanillaAutoHolster;
        internal static ConfigEntry<bool> BuildToolsInToolSlot;
        internal static ConfigEntry<string> ExtraToolNames, TorchNames, CircletNames, RodNames, SpearExcludeNames;
        internal static ConfigEntry<string> ExtraBombNames;
        internal static ConfigEntry<bool> SpearRestock, SpearSlotMemory, ShowSpearCount, ShowQuality;
        internal static ConfigEntry<float> AmmoSlotScale, AmmoSlotGap, AmmoSlotOffsetX, AmmoCountScale;
        internal static ConfigEntry<float> WindowDarken;
        internal static ConfigEntry<bool> BiomeTint;
        internal static ConfigEntry<string> ColorMeadows, ColorBlackForest, ColorSwamp, ColorMountain, ColorPlains, ColorMistlands, ColorAshlands, ColorDeepNorth, ColorOcean;
        internal static ConfigEntry<float> BiomeTintStrength;
        internal static ConfigEntry<bool> ShowTorchWindow;
        internal static ConfigEntry<string> TorchWindowBackground, TorchWindowBar;
        internal static ConfigEntry<float> TorchWindowAnchorX, TorchWindowAnchorY, TorchWindowOffsetX, TorchWindowOffsetY;
        internal static ConfigEntry<float> EquipDelay;
        internal static ConfigEntry<bool> ShowMacroHints;
        internal static ConfigEntry<bool> LogItemClassification, DebugButtons;
        internal static ConfigEntry<float> ListRefreshSeconds;
        internal static ConfigEntry<bool> GuardOwnsMacroButtons;
        internal static ConfigEntry<string> GamepadLayout, ConsumeButton;
        internal static ConfigEntry<bool> ConsumeGuard;
        internal static ConfigEntry<string> ShieldButton;
        internal static ConfigEntry<bool> ShieldGuard;
        internal static ConfigEntry<string> TorchButton;
        internal static ConfigEntry<bool> TorchGuard;
        internal static ConfigEntry<string> SitButton;
        internal static ConfigEntry<bool> SitGuard;
        internal static ConfigEntry<float> DPadHoldSeconds;
        internal static ConfigEntry<bool> SuppressVanillaSit;
        internal static ConfigEntry<bool> ClassicGuardianPowerCombo;
        internal static ConfigEntry<string> StealthButton;
        internal static ConfigEntry<bool> StealthGuard, SuppressVanillaCrouch;
        internal static ConfigEntry<float> TapSeconds;
        internal static ConfigEntry<string> HolsterButton;
        internal static ConfigEntry<bool> HolsterGuard;
        internal static ConfigEntry<string> UtilityButton;
        internal static ConfigEntry<bool> UtilityGuard;
        internal static ConfigEntry<float> HudRadius, HudScale, HudAnchorX, HudAnchorY, HudOffsetX, HudOffsetY, HudBusyAlpha;
        internal static ConfigEntry<bool> ImmersiveMode;
        internal static ConfigEntry<string> ImmersiveToggleKey;
        internal static ConfigEntry<float> ImmersiveIdleSeconds, FadeOutSeconds, FadeInSeconds, EmptySlotHideSeconds;
        internal static ConfigEntry<bool> PinLitTorchSlot;
        internal static ConfigEntry<float> CombatSeconds;
        internal static ConfigEntry<bool> GuardianPowerInCentre;
        internal static ConfigEntry<bool> ShowBeltWindow;
        internal static ConfigEntry<float> BeltWindowScale;
        internal static ConfigEntry<string> BeltWindowBackground;
        internal static ConfigEntry<bool> HideUtilityStatusIcon;
        internal static ConfigEntry<bool> MoveStatusList;
        internal static ConfigEntry<float> StatusTimerScale;
        internal static ConfigEntry<bool> StatusListLeftToRight;
        internal static ConfigEntry<float> StatusListOffsetX, StatusListOffsetY, StatusListScale;
        internal static ConfigEntry<float> GuardianPowerScale;
        internal static ConfigEntry<bool> ShowConsumeHint;
        /// <summary>
        /// Created in Awake after the combos are resolved and set to null in OnDestroy; Update
        /// calls it with ?. so a frame after teardown does nothing.
        /// </summary>
        internal static DiamondController Controller;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        Harmony _harmony;
        /// <summary>
        /// Cached vanilla bar; reset to null whenever the game HUD is gone, because a new HUD
        /// brings a new bar object and the old reference would point at a destroyed one.
        /// </summary>
        HotkeyBar _vanillaBar;

        /// <summary>
        /// Incremented on every setting change of any section, so a reader that stores the last
        /// value it saw can detect any config edit with one integer compare.
        /// </summary>
        internal static int ConfigVersion;

        /// <summary>
        /// Order matters here: every entry must be bound before ResolveBindings, which reads
        /// GamepadLayout and the Custom button entries, and before DiamondController exists or any
        /// patch can run and read a static entry.
        /// </summary>
        void Awake()
        {
            Instance = this;

            // Config.Bind returns the value already in the config file when the key exists; the
            // default given here only applies to a key that is not yet in the file.
            HideVanillaHotbar       = Config.Bind("HUD", "HideVanillaHotbar", true, "Hide the vanilla hotbar while the diamond is showing.");
            HudRadius               = Config.Bind("HUD", "Radius",            77f,  "Distance from the centre of the diamond to each slot, in pixels. The middle holds the belt window, so leave it room.");
            HudScale                = Config.Bind("HUD", "Scale",             1f,   "Scale applied to each cloned vanilla hotbar slot.");
            // Anchors are fractions of the screen, so 0.5 and 0.5 is the centre; the pixel offsets
            // below are added after anchoring.
            HudAnchorX              = Config.Bind("HUD", "AnchorX",           0f,   "Screen anchor, 0 = left edge, 0.5 = centre, 1 = right edge.");
            HudAnchorY              = Config.Bind("HUD", "AnchorY",           1f,   "Screen anchor, 0 = bottom edge, 0.5 = centre, 1 = top edge.");
            HudOffsetX              = Config.Bind("HUD", "PixelOffsetX",      170f, "Pixel offset from the anchor, positive = right.");
            // The negative default moves the diamond down from the top-left anchor set by AnchorX
            // 0 and AnchorY 1.
            HudOffsetY              = Config.Bind("HUD", "PixelOffsetY",      -320f,"Pixel offset from the anchor, negative = down.");
            HudBusyAlpha            = Config.Bind("HUD", "BusyAlpha",         0.45f,"Opacity while a vanilla equip/consume animation is playing and input is locked.");
            AmmoSlotScale           = Config.Bind("HUD", "AmmoSlotScale",     0.8f, "Scale of the ammo window relative to the four main slots.");
            AmmoSlotGap             = Config.Bind("HUD", "AmmoSlotGap",       66f,  "How far above the left slot the ammo window sits, in pixels.");
            AmmoSlotOffsetX         = Config.Bind("HUD", "AmmoSlotOffsetX",   8f,  "Sideways nudge for the ammo window, positive = right.");
            AmmoCountScale          = Config.Bind("HUD", "AmmoCountScale",    1.2f, "Extra scale for the count inside the ammo window, on top of the window's own, so the number stays readable while the frame shrinks.");
            ShowMacroHints          = Config.Bind("HUD", "ShowMacroHints",    true, "Draw the heavy attack glyph on the ammo window, the button that scrolls it.");
            // A multiplier on the slot background, so 1 is the identity and 0.8 keeps 80 percent
            // of each colour channel.
            WindowDarken           = Config.Bind("HUD", "WindowDarken", 0.8f, "Multiplies the slot background before anything else, so 0.8 is a fifth darker than vanilla and 1 leaves it alone. Transparency is untouched.");
            BiomeTint              = Config.Bind("HUD", "BiomeTint", true, "Tint the slot backgrounds, and the equipped highlight, towards the colour of the biome you are standing in. The palette is under [Biome colours].");
            // A blend factor between 0 (no tint) and 1 (the full biome colour).
            BiomeTintStrength      = Config.Bind("HUD", "BiomeTintStrength", 0.6f, "How far towards that colour, 0 to 1.");
            // Biome colours are stored as hex strings; the Mountain and DeepNorth defaults are the
            // same value.
            ColorMeadows           = Config.Bind("Biome colours", "Meadows",     "#4C8C2B", "Leaf green.");
            ColorBlackForest       = Config.Bind("Biome colours", "BlackForest", "#2E5C8A", "Blue.");
            ColorSwamp             = Config.Bind("Biome colours", "Swamp",       "#8A8F3A", "Yellowish green.");
            ColorMountain          = Config.Bind("Biome colours", "Mountain",    "#2C6E75", "Dark cyan.");
            ColorPlains            = Config.Bind("Biome colours", "Plains",      "#C8A22A", "Gold.");
            ColorMistlands         = Config.Bind("Biome colours", "Mistlands",   "#9A7FBF", "Lilac.");
            ColorAshlands          = Config.Bind("Biome colours", "Ashlands",    "#7A1F2B", "Bordeaux.");
            ColorDeepNorth         = Config.Bind("Biome colours", "DeepNorth",   "#2C6E75", "Same dark cyan as the mountains.");
            ColorOcean             = Config.Bind("Biome colours", "Ocean",       "#1E4A6E", "Deep blue. Not in the list you gave me, but you can be standing in it.");
            // Defaults to off; the long description is split over two lines only for layout and is
            // one string.
            ShowTorchWindow         = Config.Bind("HUD", "ShowTorchWindow", false,
                "A separate window for the burning torch and its durability, outside the diamond, which never fades. Off by default: the off-hand slot shows the same bar now and PinLitTorchSlot keeps that slot up while anything is lit, so this would be the second copy of one number. Lanterns have no durability and never get a window either way.");
            // Accepts either six or eight hex digits after the hash, the extra pair being alpha.
            TorchWindowBackground   = Config.Bind("HUD", "TorchWindowBackground", "#1A1410E6", "Background colour of the torch window, #RRGGBB or #RRGGBBAA.");
            TorchWindowBar          = Config.Bind("HUD", "TorchWindowBar", "#CC7722", "Colour of its durability bar.");
            TorchWindowAnchorX      = Config.Bind("HUD", "TorchWindowAnchorX", 0f,   "Screen anchor for the torch window, 0 = left edge, 1 = right edge.");
            TorchWindowAnchorY      = Config.Bind("HUD", "TorchWindowAnchorY", 1f,   "Screen anchor, 0 = bottom edge, 1 = top edge.");
            TorchWindowOffsetX      = Config.Bind("HUD", "TorchWindowOffsetX", 170f, "Pixel offset from that anchor, positive = right. Same meaning as the diamond's own offset, since both hang from the HUD root.");
            TorchWindowOffsetY      = Config.Bind("HUD", "TorchWindowOffsetY", -130f,"Pixel offset from the anchor, negative = down.");
            ImmersiveMode           = Config.Bind("HUD", "ImmersiveMode", true, "Let the diamond fade out when nothing has changed for a while. It comes back the moment anything does, and never leaves during combat.");
            // Stored as a string, not a KeyCode, so an empty value can stand for no shortcut.
            ImmersiveToggleKey      = Config.Bind("HUD", "ImmersiveToggleKey", "F1", "Keyboard key that turns immersive mode on and off, written as a Unity KeyCode - F1, F5, Insert, Backslash. Empty turns the shortcut off.");
            ImmersiveIdleSeconds    = Config.Bind("HUD", "ImmersiveIdleSeconds", 3f, "Seconds of no change before the diamond fades out. Combat keeps resetting this, so the count starts when the fight ends.");
            FadeOutSeconds          = Config.Bind("HUD", "FadeOutSeconds", 0.5f, "How long the fade out takes.");
            FadeInSeconds           = Config.Bind("HUD", "FadeInSeconds", 0.3f, "How long the fade in takes.");
            PinLitTorchSlot        = Config.Bind("HUD", "PinLitTorchSlot", true, "Keep the off-hand slot up while a torch or lantern is lit, even in immersive mode. That slot is where the light lives now, and its durability bar is how much light you have left - which is not something to fade out three seconds after you stopped pressing buttons. The rest of the diamond fades as usual.");
            // 0 is a special value that disables the empty-slot fade entirely rather than hiding
            // instantly.
            EmptySlotHideSeconds   = Config.Bind("HUD", "EmptySlotHideSeconds", 1f, "Seconds before an empty slot fades out on its own. Applies whether or not immersive mode is on. 0 keeps empty slots visible.");
            CombatSeconds           = Config.Bind("HUD", "CombatSeconds", 5f, "How long after your own last attack you still count as in combat. Being targeted by something counts on its own, from the game's Player.IsTargeted.");
            GuardianPowerInCentre   = Config.Bind("HUD", "GuardianPowerInCentre", false, "Move the vanilla guardian power widget into the middle of the diamond. It is the game's own widget, not a copy, so it keeps its icon, name and cooldown - and it leaves its usual corner. Off by default now that the belt window lives in that middle: the power goes back to its own corner and stays visible there the way vanilla shows it.");
            ShowBeltWindow          = Config.Bind("HUD", "ShowBeltWindow", true, "Show the equipped utility item - Megingjord, Wishbone - in the middle of the diamond. Icon and frame only: a utility item has no stack, no upgrade level and no durability worth watching. Nothing equipped, no window. A lit lantern is left out: it already owns the off-hand slot.");
            BeltWindowScale         = Config.Bind("HUD", "BeltWindowScale", 1f, "Scale of the belt window, on top of the diamond's own Scale.");
            BeltWindowBackground    = Config.Bind("HUD", "BeltWindowBackground", "#1A140FE6", "Frame colour behind the belt icon, as #RRGGBB or #RRGGBBAA. The same ebony as the torch window by default.");
            HideUtilityStatusIcon   = Config.Bind("HUD", "HideUtilityStatusIcon", true, "Drop the equipped utility item's status icon from the vanilla status list. The belt window already says what you are wearing, and the status row is for things that change on their own. Only that one item's icon is touched; everything else in the row is vanilla's.");
            GuardianPowerScale      = Config.Bind("HUD", "GuardianPowerScale", 1f, "Scale of the guardian power widget once it sits in the diamond.");
            ShowConsumeHint         = Config.Bind("HUD", "ShowConsumeHint", true, "Draw the consume button's glyph on the bottom right corner of the consumables slot, which is the slot that button acts on.");
            MoveStatusList          = Config.Bind("HUD", "MoveStatusList", true, "Move the vanilla status effect row out from under the minimap and park it beside the forsaken power widget instead. It is the game's own row, moved rather than copied, so every icon, timer and flash keeps working - and it keeps filling the way vanilla fills it, right to left. Turning this off puts it back exactly where it was.");
            StatusListLeftToRight   = Config.Bind("HUD", "StatusListLeftToRight", true, "Fill the status row left to right. Vanilla fills it the other way, which puts the newest effect furthest from where the row starts; this mirrors each line about its anchor, so the icons grow away to the right instead. Off leaves the game's own direction.");
            StatusListOffsetX       = Config.Bind("HUD", "StatusListOffsetX", 60f, "Pixels right of the forsaken power widget, where the row starts. With StatusListLeftToRight on it grows rightwards from there, so this only needs to clear the widget itself; turn that off and the row grows leftwards instead, and this has to be large enough to leave it room.");
            StatusListOffsetY       = Config.Bind("HUD", "StatusListOffsetY", 0f, "Pixels above the forsaken power widget.");
            StatusListScale         = Config.Bind("HUD", "StatusListScale", 0.7f, "Scale of the status row once it has moved.");
            StatusTimerScale        = Config.Bind("HUD", "StatusTimerScale", 1.4f, "Scale of the timer text inside each status icon, on top of the row's own. The seconds left are what you read; the icon only says which effect they belong to, so at a shrunken row the number is the first thing to become unreadable. 1.4 against a row at 0.7 puts the text back at about its vanilla size while the icons stay small.");
            LogPrefabHierarchy      = Config.Bind("HUD", "LogPrefabHierarchy", false, "Log the vanilla hotbar element prefab hierarchy once, to verify child lookups.");
            RequireGamepad          = Config.Bind("Input", "RequireGamepad", true, "Show the diamond only while a gamepad is active. Turn off to test on mouse+keyboard.");
            DebugGates              = Config.Bind("Input", "DebugGates", false, "Log once a second whether the diamond is showing or what is holding it back, plus its on-screen position.");
            SuppressVanillaHotbarUse        = Config.Bind("Input", "SuppressVanillaHotbarUse", true, "Block the vanilla 'use selected hotbar item' action while the diamond is showing.");
            ActiveInPlaceMode               = Config.Bind("Input", "ActiveInPlaceMode", true, "Keep the diamond up while holding hammer, hoe or cultivator. The piece selection window always suppresses it regardless of this setting.");
            AutoShield              = Config.Bind("Input", "AutoShield", true, "Remember shield + one-handed weapon pairings and restore them together.");
            AutoShieldWeapon        = Config.Bind("Input", "AutoShieldWeapon", true, "When guard + X puts a shield on, also draw the one-handed weapon the weapon slot is showing if you are not already holding it - so the press gives you the pair rather than a shield and an empty hand. Turn it off and guard + X only ever touches the shield when you have already drawn something that can carry one.");
            RestoreGearAfterDeath   = Config.Bind("Input", "RestoreGearAfterDeath", true, "Write down what you were wearing when you died, and let the belt combo hand it back once you have the grave. One press queues every piece still missing, in the order chest, legs, helmet, utility, cape, trinket. A slot that was empty when you died is never asked about, and any slot counts as settled once anything is in it - so putting a different chestpiece on is an answer too. When nothing is left the combo goes back to cycling your belt.");
            AutoMegingjord          = Config.Bind("Input", "AutoMegingjord", true, "When you press the gear combo while over the weight limit, put the Megingjord on before anything else on the list. It is the one piece whose absence stops you walking home. Nothing happens on pickup: the belt is only ever touched by that press.");
            // A single name token by default; several names go in as one string.
            MegingjordNames         = Config.Bind("Input", "MegingjordNames", "BeltStrength", "Prefab names or name tokens treated as strength belts. Nothing on the item says it raises what you can carry - that lives in a status effect it applies once worn - so it goes by name. Add modded belts here.");
            RestoreAmmoAfterFishing = Config.Bind("Input", "RestoreAmmoAfterFishing", true, "Loading bait unequips your arrows - there is only one ammo slot. Put the previous ammo back when the fishing rod leaves your hands.");
            EquipDelay              = Config.Bind("Input", "EquipDelay", 0.35f, "How long the diamond waits, after your last press, before equipping what you picked. Scrolling past three weapons then costs one equip animation instead of three. Anything that equips with no animation ignores it and lands at once - consumables, arrows, bolts. Bait does have an animation, so bait waits. 0 equips on every press.");
            SuppressVanillaAutoHolster = Config.Bind("Input", "SuppressVanillaAutoHolster", true, "Player.Update re-fires the vanilla holster from a HELD button, which empties the hands right after every equip. Drop those. The keyboard Hide key still gets through; the pad button does not, because the diamond puts holstering on guard + Y instead.");
            BuildToolsInToolSlot    = Config.Bind("Input", "BuildToolsInToolSlot", true, "Keep hammer, hoe and cultivator in the tools slot. Turn off to leave only pickaxes and one-handed axes there.");
            ExtraToolNames          = Config.Bind("Input", "ExtraToolNames", "", "Comma separated prefab names or name tokens forced into the tools slot, for modded items the capability checks miss.");
            TorchNames              = Config.Bind("Input", "TorchNames", "lantern", "Extra prefab names or name tokens treated as light sources on guard + left, on top of every item the game types as a Torch.");
            CircletNames            = Config.Bind("Input", "CircletNames", "HelmetDverger", "Helmets that light the way. The torch macro prefers one of these over a torch, and puts your previous helmet back when you turn it off. The vanilla one is HelmetDverger / $item_helmet_dverger. Empty this to keep the macro on torches only.");
            RodNames                = Config.Bind("Input", "RodNames", "fishingrod", "Prefab names or name tokens treated as fishing rods. This is the only thing that identifies the vanilla rod: it ships with skill None and item type TwoHandedWeapon, so nothing else tells it apart. Its prefab is FishingRod / token $item_fishingrod. Add modded rods here.");
            SpearExcludeNames       = Config.Bind("Input", "SpearExcludeNames", "SpearChitin", "Prefab names or name tokens that use the Spears skill but are not throwing spears, so they stay ordinary weapons. SpearChitin is the Abyssal harpoon: same skill, but it tethers instead of flying away.");
            // One comma separated string; matching is by substring, so each entry also covers
            // names that contain it.
            ExtraBombNames          = Config.Bind("Input", "ExtraBombNames", "BombOoze,BombBile,BombLava,BombSmoke,BombBlob_Poison,BombBlob_PoisonElite,BombBlob_Frost,BombBlob_Tar,BombBlob_Lava,BombBlob_Pulp", "Prefab names or name tokens that go in the off-hand slot as bombs, on top of everything whose attack consumes the item and comes in stacks. Matching is by substring, so a name here also covers its variants. BombDynamite and BombSiege are deliberately absent - they are placed rather than thrown; add them if you want them in the slot anyway.");
            SpearRestock            = Config.Bind("Input", "SpearRestock", true, "When a spear is thrown, slide the next one of the same kind into the hotbar slot it left and equip it.");
            SpearSlotMemory         = Config.Bind("Input", "SpearSlotMemory", true, "Remember which hotbar slot each kind of spear was thrown from. When you pick one back up it goes home to that slot, swapping out whatever had drifted into it - unless that is a weapon, tool, consumable, shield, torch or ammo, which you put there on purpose and the spear steps around. Nothing is ever blocked from being picked up.");
            ShowSpearCount          = Config.Bind("HUD", "ShowSpearCount", true, "Show how many of that spear you carry in total, in the top left of the weapon slot, the way ammo counts are shown.");
            ShowQuality             = Config.Bind("HUD", "ShowQuality", true, "Show the upgrade level in the bottom left of each slot, by the same rule the inventory uses: only for items that can be upgraded at all.");
            LogItemClassification   = Config.Bind("Input", "LogItemClassification", false, "Log how every inventory item is classified, once per session.");
            // 0 disables the timed rebuild, leaving the event triggers as the only refresh path.
            ListRefreshSeconds     = Config.Bind("Input", "ListRefreshSeconds", 0f, "Safety net for the category lists: they are rebuilt on inventory changes, equips and config edits, and this rebuilds them anyway after this many seconds in case a trigger was missed. 0 trusts the triggers alone, which is the default now that they have been used in anger; set it to 1 if a slot ever looks stale.");
            GuardOwnsMacroButtons  = Config.Bind("Input", "GuardOwnsMacroButtons", true, "While guard is held, take the face buttons bound to guard macros away from the vanilla actions that ignore the modifier - jump, interact and the inventory. Face buttons only: a macro on a trigger or a shoulder is not claimed, because nothing vanilla collides with it there. Turn off to let both fire.");
            DebugButtons           = Config.Bind("Input", "DebugButtons", false, "Log every gamepad face button, trigger and stick click as it is pressed. Use it to find which buttons your controller layout leaves free.");
            // The AcceptableValueList makes BepInEx keep this entry to one of the five listed
            // strings, so EffectiveLayout only ever sees those values.
            GamepadLayout           = Config.Bind("Bindings", "Layout", "Auto",
                new ConfigDescription(
                    "Which vanilla gamepad layout you play on. Auto reads it from the game's own Controls setting and follows it, including when you change it mid-session - so this normally needs no touching. " +
                    "Classic, Alt1 and Alt2 pin it; each picks its own macro buttons and ignores the keys below. Custom uses them.",
                    new AcceptableValueList<string>("Auto", "Classic", "Alt1", "Alt2", "Custom")));
            // The per-action button and guard entries below are read only when the layout is
            // Custom; the Classic, Alt1 and Alt2 presets in ResolveBindings use fixed buttons
            // instead.
            ConsumeButton           = Config.Bind("Bindings", "ConsumeButton", "JoyButtonX", "Button that eats or drinks the selected consumable.");
            ConsumeGuard            = Config.Bind("Bindings", "ConsumeGuard", false, "Require the guard button to be held for ConsumeButton.");
            ShieldButton            = Config.Bind("Bindings", "ShieldButton", "JoyButtonX", "Button that frees or restores the shield hand.");
            ShieldGuard             = Config.Bind("Bindings", "ShieldGuard", true, "Require the guard button to be held for ShieldButton.");
            TorchButton             = Config.Bind("Bindings", "TorchButton", "JoyButtonA", "Button that turns the torch or lantern on and off.");
            TorchGuard              = Config.Bind("Bindings", "TorchGuard", true, "Require the guard button to be held for TorchButton.");
            // Empty by default, which gives the same Combo as Combo.None when Sit is resolved
            // under Custom.
            SitButton               = Config.Bind("Bindings", "SitButton", "", "Button that sits down and stands up. Empty turns it off.");
            SitGuard                = Config.Bind("Bindings", "SitGuard", true, "Require the guard button to be held for SitButton.");
            ClassicGuardianPowerCombo = Config.Bind("Bindings", "ClassicGuardianPowerCombo", true,
                "On the Classic layout the forsaken power is bound to d-pad down and nothing else, and the diamond spends that press on " +
                "the tools slot - so without this a Classic pad player cannot use their power at all. This puts it on L3 + R3 held " +
                "together, which is the combo Alt1 and Alt2 already use for it in vanilla. Ignored on those two, where the game does " +
                "it itself. Tap the two sticks rather than holding them: R3 also carries the radial menu on Classic, which vanilla " +
                "opens after a third of a second of exactly that hold. The crouch L3 toggles on the way in is put back once the power fires.");
            // 0 is a special value that turns all three d-pad holds off.
            DPadHoldSeconds        = Config.Bind("Bindings", "DPadHoldSeconds", 1f, "How long a d-pad direction has to be held for its second action. Down sits, left turns the light on and off, right jumps to the first thing on the bar you can actually eat or drink. The press keeps doing what it always did; the hold puts the slot back where it was and does the other thing instead, so it leaves nothing half-swapped. Guard held cancels all three. Up has no hold and keeps the vanilla auto-repeat, so it still scrolls while held. 0 turns the holds off - and then SuppressVanillaSit should go off too, or sitting is gone from the pad entirely.");
            SuppressVanillaSit     = Config.Bind("Bindings", "SuppressVanillaSit", true, "Take the vanilla gamepad sit off d-pad down, which is the tools slot. Vanilla reads it on the RELEASE of that button, so without this you sit every time you finish cycling tools. The keyboard Sit key is untouched.");
            StealthButton          = Config.Bind("Bindings", "StealthButton", "", "Button that toggles crouch, on a short tap. Empty turns it off.");
            StealthGuard           = Config.Bind("Bindings", "StealthGuard", false, "Require the guard button to be held for StealthButton.");
            SuppressVanillaCrouch  = Config.Bind("Bindings", "SuppressVanillaCrouch", true, "While a stealth button is bound, take the vanilla gamepad crouch away from the right stick, so it stops fighting a lock-on bound there.");
            // Seconds; a press shorter than this counts as a tap.
            TapSeconds             = Config.Bind("Bindings", "TapSeconds", 0.33f, "How short a press counts as a tap rather than a hold. Vanilla uses the same 0.33s to tell a holster tap from opening the radial.");
            HolsterButton          = Config.Bind("Bindings", "HolsterButton", "JoyRun", "Button that holsters and unholsters.");
            HolsterGuard           = Config.Bind("Bindings", "HolsterGuard", true, "Require the guard button to be held for HolsterButton.");
            UtilityButton          = Config.Bind("Bindings", "UtilityButton", "JoyLTrigger", "Button that cycles the belt - Megingjord, Wishbone and anything else the game types as Utility. Lights are left to the light macro.");
            UtilityGuard           = Config.Bind("Bindings", "UtilityGuard", true, "Require the guard button to be held for UtilityButton.");

            // Runs once here with the values just bound; after this the combos change only through
            // OnSettingChanged or SyncGamepadLayout.
            ResolveBindings();
            // Subscribed only after the first resolve, so the handler never runs against
            // half-bound entries.
            Config.SettingChanged += OnSettingChanged;

            // The controller writes through the plugin's own logger.
            Controller = new DiamondController(Logger);
            _harmony = new Harmony(Guid);
            // Scans this assembly for Harmony patch classes and applies them all under the Guid
            // id; it runs last, after Controller and the combos are set, since patched code may
            // read them.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo($"Diamond HUD {Version} loaded.");
        }

        /// <summary>
        /// A macro binding: one button name plus whether the guard modifier must be held, so the
        /// same button can carry two actions, one with guard and one without.
        /// </summary>
        internal struct Combo
        {
            public string Button;   //ZInput button name, e.g. "JoyButtonX" or "JoyDPadUp"
            public bool Guard;      //require the guard modifier held
            /// <summary>
            /// A plain value constructor; no check is made that the button name exists.
            /// </summary>
            public Combo(string button, bool guard) { Button = button; Guard = guard; }
            /// <summary>
            /// The unbound value: an empty button name with no guard. A Combo built from an empty
            /// config string with guard off is equal to it.
            /// </summary>
            public static readonly Combo None = new Combo("", false);
        }

        /// <summary>
        /// These seven are the live bindings. Each starts as Combo.None and is overwritten as a
        /// whole by every ResolveBindings call, never edited field by field.
        /// </summary>
        internal static Combo Consume = Combo.None, Shield = Combo.None, Torch = Combo.None, Holster = Combo.None, Stealth = Combo.None, Sit = Combo.None, Utility = Combo.None;

        /// <summary>
        /// Handles every setting edit, whatever its section. Only Bindings and Input trigger extra
        /// work; the HUD and Biome colours sections are picked up only through ConfigVersion or by
        /// reading the entries again.
        /// </summary>
        void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Bumped before anything else so the counter moves even for sections handled by no
            // branch below.
            ConfigVersion++;
            // Null-safe all the way down; if the event carries no usable section, section stays
            // null and both branches below run, treating it as if everything had changed.
            string section = e?.ChangedSetting?.Definition?.Section;
            // Any Bindings edit, including Layout itself, re-resolves the combos and tells the HUD
            // so its button glyphs follow. Example: switching Layout from Auto to Custom makes
            // ResolveBindings take the Custom branch and read the button entries.
            if (section == null || section == "Bindings") { ResolveBindings(); DiamondHud.NoteBindingsChanged(); }
            // Input settings feed DiamondController, so any edit there calls its Invalidate.
            if (section == null || section == "Input")    { DiamondController.Invalidate(); }
        }

        /// <summary>
        /// Rebuilds all seven combos from the effective layout. It records the preset it used in
        /// _activePreset, which SyncGamepadLayout compares against, and clears every combo first so
        /// one the chosen preset does not assign stays unbound instead of keeping a value from the
        /// previous preset.
        /// </summary>
        static void ResolveBindings()
        {
            // Either the pinned Layout value or, under Auto, the one derived from the game's own
            // setting.
            var preset = EffectiveLayout();
            _activePreset = preset;
            // Resets all seven combos at once before the switch fills in the ones the preset uses.
            Utility = Sit = Stealth = Holster = Torch = Shield = Consume = Combo.None;
            // The default branch covers Classic; since Layout is kept to the five listed values
            // and EffectiveLayout only returns Alt1, Alt2 or Classic under Auto, every other case
            // is named explicitly.
            switch (preset)
            {
                //ZInput's two alternate gamepad maps.
                case "Alt1":
                    // On Alt1, LTrigger carries two actions: with guard it is Utility, without
                    // guard it is Stealth.
                    Consume = new Combo("JoyButtonB",   false);
                    Shield  = new Combo("JoyButtonX",   true);
                    Torch   = Combo.None;
                    Holster = new Combo("JoyButtonY",   true);
                    Utility = new Combo("JoyLTrigger",  true);
                    Stealth = new Combo("JoyLTrigger",  false);
                    Sit     = Combo.None;
                    break;
                case "Alt2":
                    // Same as Alt1 except the left bumper replaces the left trigger for the
                    // Utility and Stealth pair.
                    Consume = new Combo("JoyButtonB",   false);
                    Shield  = new Combo("JoyButtonX",   true);
                    Torch   = Combo.None;
                    Holster = new Combo("JoyButtonY",   true);
                    Utility = new Combo("JoyLBumper",   true);
                    Stealth = new Combo("JoyLBumper",   false);
                    Sit     = Combo.None;
                    break;
                case "Custom":
                    // Custom reads the entries at resolve time; later edits to them reach here
                    // again because they are in the Bindings section.
                    Consume = new Combo(ConsumeButton.Value, ConsumeGuard.Value);
                    Shield  = new Combo(ShieldButton.Value,  ShieldGuard.Value);
                    Torch   = new Combo(TorchButton.Value,   TorchGuard.Value);
                    Holster = new Combo(HolsterButton.Value, HolsterGuard.Value);
                    Stealth = new Combo(StealthButton.Value, StealthGuard.Value);
                    Sit     = new Combo(SitButton.Value,     SitGuard.Value);
                    Utility = new Combo(UtilityButton.Value, UtilityGuard.Value);
                    break;
                // Also reached for any preset string not named above.
                default: //Classic
                    // Consume and Shield share JoyButtonX on Classic and are told apart only by
                    // the guard flag: plain X consumes, guard + X handles the shield.
                    Consume = new Combo("JoyButtonX",    false);
                    Shield  = new Combo("JoyButtonX",    true);
                    Torch   = Combo.None;   //no natural button - it takes guard + left, like the other tools
                    Holster = new Combo("JoyButtonY",    true);
                    Utility = new Combo("JoyLBumper",    true);
                    Stealth = Combo.None;
                    Sit     = Combo.None;
                    break;
            }
        }

        /// <summary>
        /// The preset the current combos were built from, so SyncGamepadLayout can skip work when
        /// nothing changed. Set by the resolve in Awake before any sync can run.
        /// </summary>
        static string _activePreset;

        /// <summary>
        /// Returns the pinned preset unchanged unless the setting is Auto. Under Auto it maps the
        /// game's layout: Alternative1 gives Alt1, Alternative2 gives Alt2, and Default or anything
        /// else gives Classic.
        /// </summary>
        static string EffectiveLayout()
        {
            // Custom, Classic, Alt1 and Alt2 are returned as-is, so a pinned layout ignores later
            // changes to the game's own Controls setting.
            if (GamepadLayout.Value != "Auto") return GamepadLayout.Value;
            switch (ZInput.InputLayout)
            {
                case InputLayout.Alternative1: return "Alt1";
                case InputLayout.Alternative2: return "Alt2";
                default: return "Classic";
            }
        }

        //True on vanilla's Classic pad map, the one layout with nothing free for the power.
        internal static bool OnClassicMap => ZInput.InputLayout == InputLayout.Default;

        //If the game's own layout setting has moved on, switch presets with it. ResolveBindings is a few string
        //compares, so this costs nothing on the calls where nothing changed.
        internal static void SyncGamepadLayout()
        {
            // Guards calls made before Awake has bound the entries; EffectiveLayout would
            // dereference a null entry otherwise.
            if (GamepadLayout == null) return;
            var want = EffectiveLayout();
            // The common case: the preset is unchanged, so no re-resolve and no HUD notice.
            if (want == _activePreset) return;
            ResolveBindings();
            // The HUD is told the same way as for a Bindings edit, so glyphs follow a layout
            // change made in the game's own menu.
            DiamondHud.NoteBindingsChanged();
            // Instance may already be null after OnDestroy, in which case the message is skipped
            // but the re-resolve above has still happened.
            Instance?.Log.LogInfo($"Gamepad layout {ZInput.InputLayout} -> macro preset {want}.");
        }

        /// <summary>
        /// Runs every frame. The controller is updated first, even outside a game; the diamond and
        /// the vanilla bar are handled only while the game HUD exists.
        /// </summary>
        void Update()
        {
            // Controller is null only after OnDestroy.
            Controller?.Update();
            // Logs item classification at most once per plugin lifetime: the flag is never reset,
            // so a later character or world gets no second log. Because the option is checked each
            // frame, turning it on mid-game logs on the next frame that has a local player.
            if (!_loggedItems && LogItemClassification.Value && Player.m_localPlayer != null)
            {
                _loggedItems = true;
                Categories.LogClassification(Player.m_localPlayer, Log);
                Categories.LogOneHandedAxes(Log);
            }

            // The presence of the game HUD is the only test for being in a game.
            bool inGame = Hud.instance != null;
            // Outside a game the cached bar is dropped and the diamond destroyed, so the next game
            // starts from a fresh search and a fresh HUD.
            if (!inGame) { _vanillaBar = null; DiamondHud.DestroyInstance(); return; }

            // Called every frame so the diamond is rebuilt after a new game HUD appears.
            DiamondHud.Ensure(Controller);

            // Skips the bar work only when hiding is off and the bar was not left hidden by this
            // code. Example: turning HideVanillaHotbar off while the bar is hidden leaves
            // _barHiddenByUs true, so one more pass runs, shows the bar again and clears the flag;
            // the next frame returns here.
            if (!HideVanillaHotbar.Value && !_barHiddenByUs) return;

            // The search is throttled inside FindVanillaBar, so a missing bar costs one lookup per
            // half second, not one per frame.
            if (_vanillaBar == null) FindVanillaBar();
            if (_vanillaBar == null) return;

            // Hidden only while the option is on and the diamond itself is active, so the vanilla
            // bar comes back whenever the diamond steps aside.
            bool shouldHide = HideVanillaHotbar.Value && DiamondController.ShouldBeActive();
            // activeSelf equal to shouldHide means the bar is in the wrong state, for example
            // active while it should be hidden; SetActive is only called then, not every frame.
            if (_vanillaBar.gameObject.activeSelf == shouldHide)
                _vanillaBar.gameObject.SetActive(!shouldHide);
            // Records whether this code is what hid the bar, which the early return above relies
            // on to restore it later.
            _barHiddenByUs = shouldHide;
        }

        /// <summary>
        /// True while the vanilla bar is hidden by this plugin.
        /// </summary>
        bool _barHiddenByUs;
        /// <summary>
        /// Set once and never cleared, which makes the classification log a one-time event.
        /// </summary>
        bool _loggedItems;
        /// <summary>
        /// Unscaled time before which FindVanillaBar will not search again.
        /// </summary>
        float _nextBarSearch;

        /// <summary>
        /// Looks up the vanilla hotbar at most every half second of unscaled time, so the throttle
        /// keeps working while the game's time scale is 0.
        /// </summary>
        void FindVanillaBar()
        {
            // Too soon since the last attempt; _vanillaBar stays null and Update returns for this
            // frame.
            if (Time.unscaledTime < _nextBarSearch) return;
            // The next attempt is scheduled before searching, so a failed search also waits half a
            // second.
            _nextBarSearch = Time.unscaledTime + 0.5f;
            //This walk allocates - never call it per frame.
            _vanillaBar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
        }

        /// <summary>
        /// Tears down in reverse of Awake: stop receiving setting events, remove the diamond,
        /// remove this plugin's patches, then clear the statics other code reads.
        /// </summary>
        void OnDestroy()
        {
            // Unsubscribing first means no setting edit can call into a plugin that is being torn
            // down.
            Config.SettingChanged -= OnSettingChanged;
            DiamondHud.DestroyInstance();
            // UnpatchAll with this instance's id removes only patches applied under that id,
            // leaving other plugins' patches in place.
            _harmony?.UnpatchAll(_harmony.Id);
            // Instance is cleared only if it is still this object, so a newer instance keeps its
            // reference.
            Controller = null; if (Instance == this) Instance = null;
        }
    }
}
