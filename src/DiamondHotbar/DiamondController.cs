/*
 * Turns gamepad D-pad and guard-held button presses into hotbar actions, once per frame from
 * Update, whenever BlockedBy reports nothing in the way. Presses move a cursor in `_index` over
 * per-direction item lists built by Categories. Equips then go out at once, after a delay through
 * the scheduled selection (`_selectItem`/`_selectAt`), or through a three-second pending-equip
 * retry slot. Every equip or inventory change calls Invalidate, which bumps a static version
 * counter that all list caches compare against. Per-player memory (weapon-to-shield pairings, the
 * helmet a circlet replaced, the death loadout, spear home cells) is written with Profile.Save and
 * read back once per new local player in LoadProfile.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace DiamondHotbar;

/// <summary>
/// Makes the D-pad behave like the console hotbar: Up and Down cycle and equip the weapon
/// windows, Left the tool window (or the held torch), and Right selects the consumable that
/// the Consume combo uses. Guard-held combos, D-pad holds and a fifth ammo window sit on top.
/// </summary>
public class DiamondController
{
    /// <summary>
    /// Input names read through ZInput. A Plugin.Combo whose Guard flag is set matches only while
    /// BtnGuard is held, and one whose flag is clear matches only while it is not.
    /// </summary>
    private const string BtnUp = "JoyDPadUp";
    private const string BtnDown = "JoyDPadDown";
    private const string BtnLeft = "JoyDPadLeft";
    private const string BtnRight = "JoyDPadRight";
    private const string BtnGuard = "JoyBlock";

    private readonly ManualLogSource _log;

    // Raised while we run our own HideHandItems call, so SuppressAutoHolster stands down for
    // that one call.
    private static bool _invokingHolster;

    /// <summary>
    /// Per-frame cache for BlockedBy. It starts at -1, which no frame count equals, so the first
    /// call always computes a result.
    /// </summary>
    private static int _gateFrame = -1;
    private static string _gateResult;

    /// <summary>
    /// Last config string parsed by ToggleKey and its parsed result, so the string is parsed again
    /// only when the setting changes.
    /// </summary>
    private string _keyRaw;
    private KeyCode _key;

    /// <summary>
    /// `_gpHeld` stays set from the frame the both-sticks combo fires until either stick is
    /// released, so the combo fires once per press. `_crouchWas` is the crouch toggle as last seen
    /// while neither stick was down.
    /// </summary>
    private bool _gpHeld;
    private bool _crouchWas;

    // Raised while we call StartGuardianPower ourselves, so SuppressGuardianPower lets it through.
    private static bool _invokingGp;
    /// <summary>
    /// Frame of the latest D-pad Down press. Starting at -10 keeps frames 0 and 1 outside
    /// SuppressGuardianPower's one-frame window.
    /// </summary>
    private static int _gpConsumedFrame = -10;

    /// <summary>
    /// `_tapButton` mirrors the configured stealth button so a config change resets `_tapConsumed`.
    /// `_tapConsumed` marks a stealth-button press already spent by a press-type combo, so its
    /// release is not also read as a tap.
    /// </summary>
    private static string _tapButton;
    private static bool _tapConsumed;

    /// <summary>
    /// Shared version stamp. Each cache below remembers the value it was built at and rebuilds when
    /// Invalidate has moved it on.
    /// </summary>
    private static int _listVersion;
    private int _cachedVersion = -1;
    private Player _cachedPlayer;
    /// <summary>
    /// Unscaled time of the last full list-cache reset, used with ListRefreshSeconds for time-based
    /// expiry.
    /// </summary>
    private float _rebuiltAt;
    private readonly Dictionary<Dir, List<ItemDrop.ItemData>> _listCache = new();

    /// <summary>
    /// Hand items and inventory visibility from the previous frame, compared in WatchListTriggers
    /// to detect changes.
    /// </summary>
    private ItemDrop.ItemData _watchRight;
    private ItemDrop.ItemData _watchLeft;
    private bool _watchInventoryOpen;
    /// <summary>
    /// Scheduled selection: the direction, the item, the due time on the scaled Time.time clock,
    /// and whether one is in flight.
    /// </summary>
    private Dir _selectDir = Dir.Up;
    private ItemDrop.ItemData _selectItem;
    private float _selectAt;
    private bool _selectActive;
    /// <summary>
    /// Last item chosen by ApplySelection. SyncToEquipped holds off while it is still queued and
    /// not yet equipped, so the cursor is not snapped back to the old hand item mid-swap.
    /// </summary>
    private ItemDrop.ItemData _intent;

    /// <summary>
    /// Cursor into the Torches list, plus what was in hand before a torch was lit, so the hand can
    /// be restored when the torch is put away.
    /// </summary>
    private int _torchIndex;
    private ItemDrop.ItemData _preTorchMainHand;
    private ItemDrop.ItemData _preTorchShield;
    /// <summary>
    /// Name of the helmet a circlet replaced; it is persisted in the profile.
    /// </summary>
    private string _prevHelmetName;

    /// <summary>
    /// Slot name to item name, snapshotted by RecordDeathGear.
    /// </summary>
    private readonly Dictionary<string, string> _deathGear = new();

    private int _utilityVersion = -1;
    private float _utilityAt;
    private Player _utilityFor;
    private List<ItemDrop.ItemData> _utility = new();
    private int _utilityIndex;

    /// <summary>
    /// `_ammoBeforeBait` is the non-bait ammo that bait pushed out. `_restoreAmmo` and
    /// `_restoreAmmoUntil` form the three-second retry for putting it back.
    /// </summary>
    private ItemDrop.ItemData _ammoBeforeBait;
    private ItemDrop.ItemData _restoreAmmo;
    private float _restoreAmmoUntil;

    /// <summary>
    /// Weapon name to shield name, learned in LearnPairing and persisted in the profile.
    /// </summary>
    private readonly Dictionary<string, string> _combos = new();

    /// <summary>
    /// One pending-equip slot with a deadline. A newer request overwrites an older one.
    /// </summary>
    private ItemDrop.ItemData _pendingEquip;
    private float _pendingEquipUntil;

    /// <summary>
    /// Spear stack count cache, keyed by item identity as well as version and age.
    /// </summary>
    private int _poolVersion = -1;
    private float _poolAt;
    private ItemDrop.ItemData _poolItem;
    private int _poolCount;

    private int _torchVersion = -1;
    private float _torchesAt;
    private Player _torchFor;
    private List<ItemDrop.ItemData> _torches = new();

    /// <summary>
    /// `_spearHome` maps a spear's name to the grid cell it belongs in. `_lastMainHand` is the name
    /// of the last non-null right-hand item. `_spearsLoose` asks SendSpearsHome to run a pass.
    /// </summary>
    private readonly Dictionary<string, Vector2i> _spearHome = new();
    private string _lastMainHand;
    private bool _spearsLoose;
    private Player _profileFor;

    /// <summary>
    /// Button name to the frame ClaimGuardButton latched it on. Pressed honours an entry only
    /// during that exact frame.
    /// </summary>
    private static readonly Dictionary<string, int> _latched = new();
    /// <summary>
    /// Frame on which ClaimGuardButtons last ran, so repeated calls in the same frame do nothing.
    /// </summary>
    private static int _claimedFrame = -1;

    /// <summary>
    /// Per-direction cursor into ItemsFor's list. It can point past the end after a list shrinks;
    /// Info wraps it back to 0.
    /// </summary>
    private readonly Dictionary<Dir, int> _index = new()
    {
        { Dir.Up, 0 },
        { Dir.Down, 0 },
        { Dir.Left, 0 },
        { Dir.Right, 0 },
        { Dir.Ammo, 0 },
    };

    /// <summary>
    /// Tracks one D-pad direction's press so a short press and a long hold can be told apart.
    /// </summary>
    private class Hold
    {
        /// <summary>
        /// `Held` is whether the button was down last frame. `Fresh` is whether it went down this
        /// frame.
        /// </summary>
        public string Button;
        public bool Held;
        public bool Fresh;

        // True once the press has been spent -- either the hold timeout fired, or the guard
        // swallowed it. Cleared on every fresh press.
        public bool Fired;

        /// <summary>
        /// Unscaled time of the press, compared against DPadHoldSeconds.
        /// </summary>
        public float Since;

        // The slot index when the press began, restored when the press turns into a hold.
        public int UndoIndex;
        /// <summary>
        /// Torch cursor at press start, restored when a Left press turns into a hold.
        /// </summary>
        public int UndoTorch;
    }

    // Per-D-pad-direction hold trackers.
    private readonly Dictionary<Dir, Hold> _holds = new()
    {
        { Dir.Down, new Hold{ Button = BtnDown } },
        { Dir.Left, new Hold{ Button = BtnLeft } },
        { Dir.Right, new Hold{ Button = BtnRight } },
    };

    /// <summary>
    /// What a direction's window shows. The default value (null item, index 0, count 0) means an
    /// empty list.
    /// </summary>
    public struct SlotInfo
    {
        public ItemDrop.ItemData Item;
        public int Index;
        public int Count;
    }

    /// <summary>
    /// `Shadowed` holds vanilla actions whose press is reset in the same frame a guard combo is
    /// claimed. `GuardClaimables` holds the face buttons ClaimGuardButtons inspects. `ProbeNames`
    /// holds the buttons logged when DebugButtons is on.
    /// </summary>
    private static readonly string[] Shadowed = { "JoyUse", "JoyJump", "JoyInventory", "JoyBuildMenu", "JoySit" };
    private static readonly string[] GuardClaimables = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY" };
    private static readonly string[] ProbeNames =
    {
        "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper",
        "JoyLTrigger", "JoyRTrigger", "JoyLStick", "JoyRStick", "JoyBack", "JoyMenu",
    };
    /// <summary>
    /// Worn-gear slots in the order RecordDeathGear and RestoreGear walk them.
    /// </summary>
    private static readonly string[] GearSlots = { "chest", "legs", "helmet", "utility", "shoulder", "trinket" };
    /// <summary>
    /// Weapons other than bombs; used to find the first weapon on the bar.
    /// </summary>
    private static readonly Func<ItemDrop.ItemData, bool> AnyWeaponTest = it => Categories.IsWeapon(it) && !Categories.IsBomb(it);
    private static readonly Func<ItemDrop.ItemData, bool> PairableTest = PairableWeapon;
    /// <summary>
    /// Directions whose cursor SyncToEquipped lines up with the hands.
    /// </summary>
    private static readonly Dir[] EquipSlots = { Dir.Up, Dir.Down, Dir.Left };

    public DiamondController(ManualLogSource log) => _log = log;

    /// <summary>True when vanilla's Guardian Power should be skipped this frame.</summary>
    public static bool SuppressGuardianPower()
    {
        // The window covers the frame of a Down press and the next one. Example: Down at frame 100
        // suppresses frames 100 and 101 but not 102. `_invokingGp` lets this class's own
        // StartGuardianPower call through.
        return !_invokingGp && Time.frameCount - _gpConsumedFrame <= 1;
    }

    /// <summary>
    /// True when vanilla's automatic back-down-to-holster should be skipped.
    /// Suppressing only while Hide is not pressed lets vanilla's own tap of Hide through.
    /// </summary>
    public static bool SuppressAutoHolster()
    {
        // Never suppresses when the setting is off, during this class's own HideHandItems call, or
        // while the gate is closed.
        if (!Plugin.SuppressVanillaAutoHolster.Value || _invokingHolster || !ShouldBeActive()) return false;
        return !ZInput.GetButtonDown("Hide");
    }

    /// <summary>True when the D-pad belongs to us and the hotbar is ours to read.</summary>
    public static bool ShouldBeActive() => BlockedBy() == null;

    /// <summary>Why the diamond is standing down, or null when it is active. Computed once per frame.</summary>
    public static string BlockedBy()
    {
        // All callers in one frame share a single ComputeBlockedBy result.
        if (_gateFrame == Time.frameCount) return _gateResult;
        _gateFrame = Time.frameCount;
        _gateResult = ComputeBlockedBy();
        return _gateResult;
    }

    /// <summary>
    /// Checks run in a fixed order and the first that matches names the reason. The null-player
    /// check comes first because later checks use the player.
    /// </summary>
    private static string ComputeBlockedBy()
    {
        var player = Player.m_localPlayer;
        if (player == null) return "no local player";

        if (Plugin.RequireGamepad.Value && !ZInput.IsGamepadActive()) return "gamepad not active";
        if (InventoryGui.IsVisible()) return "inventory open";
        if (Menu.IsVisible()) return "menu open";
        if (Minimap.IsOpen()) return "map open";
        if (Chat.instance != null && Chat.instance.HasFocus()) return "chat focused";
        if (Hud.instance != null && !Hud.instance.IsVisible()) return "hud hidden";
        if (!Priv.TakeInput(player)) return "player not taking input";
        if (!Plugin.ActiveInPlaceMode.Value && player.InPlaceMode()) return "build mode";

        // The build-tool pickers own the D-pad while open.
        if (Hud.IsPieceSelectionVisible()) return "piece selection open";
        if (Hud.InRadial()) return "radial open";

        return null;
    }

    public static bool IsBusy(Player player)
    {
        // A missing player counts as busy, so callers skip their action.
        if (player == null) return true;
        if (player.InAttack() || player.InDodge()) return true;
        if (Priv.UsingItem(player)) return true;
        return false;
    }

    public static bool IsEquipping(Player player)
    {
        // Equipping is in progress while actions are queued or a minor action is playing.
        return player != null && (player.GetActionQueueCount() > 0 || player.InMinorAction());
    }

    // While guarding or blocking, Up and Down are left alone.
    private static bool GuardLocks(Player player, bool guard, Dir dir)
    {
        // Blocking counts even when the guard button itself is not held.
        return (guard || player.IsBlocking()) && (dir == Dir.Up || dir == Dir.Down);
    }

    /// <summary>
    /// The name is parsed case-insensitively. An empty setting gives KeyCode.None silently. An
    /// unknown name gives None and logs one warning per distinct string, since the raw value is
    /// cached afterwards.
    /// </summary>
    private KeyCode ToggleKey()
    {
        string raw = Plugin.ImmersiveToggleKey.Value;
        if (raw == _keyRaw) return _key;
        _keyRaw = raw;
        _key = !string.IsNullOrEmpty(raw) && Enum.TryParse(raw, true, out KeyCode parsed) ? parsed : KeyCode.None;
        if (_key == KeyCode.None && !string.IsNullOrEmpty(raw))
            _log.LogWarning("ImmersiveToggleKey '" + raw + "' is not a Unity KeyCode name.");
        return _key;
    }

    /// <summary>
    /// Flips the ImmersiveMode config value on a key-down and tells the player. The message uses
    /// the localization tokens $hud_on and $hud_off.
    /// </summary>
    private void ToggleImmersiveKey(Player player)
    {
        var key = ToggleKey();
        if (key == KeyCode.None) return;
        if (!ZInput.GetKeyDown(key, false)) return;

        bool on = !Plugin.ImmersiveMode.Value;
        Plugin.ImmersiveMode.Value = on;
        if (player is not null)
            player.Message(MessageHud.MessageType.TopLeft, "Immersive HUD: " + (on ? "$hud_on" : "$hud_off"), 0, null, false);
    }

    /// <summary>
    /// The first six steps run even while the gate is closed, so profile loading, list
    /// invalidation, ammo restore and main-hand tracking keep up during menus.
    /// </summary>
    public void Update()
    {
        TrackTapPress();
        ToggleImmersiveKey(Player.m_localPlayer);
        LoadProfile(Player.m_localPlayer);
        WatchListTriggers(Player.m_localPlayer);
        UpdateAmmoRestore(Player.m_localPlayer);
        TrackMainHand(Player.m_localPlayer);

        // While gated, deferred equips are dropped and every Held flag is cleared. A button still
        // down when the gate reopens therefore reads as a fresh press.
        if (!ShouldBeActive())
        {
            _pendingEquip = null;
            CancelScheduledEquip();
            foreach (var hold in _holds.Values) hold.Held = false;
            return;
        }

        // Edge tracking and deferred work run before the busy check; the deferred steps test busy
        // themselves.
        var player = Player.m_localPlayer;
        TrackInputEdges(player);
        SendSpearsHome(player);
        UpdateScheduledEquip(player);
        UpdatePendingEquip(player);
        if (IsBusy(player)) return;

        // Guard state is read once here and passed to every combo check, so all of them agree
        // within the frame.
        bool guard = ZInput.GetButton(BtnGuard);
        ProbeButtons();
        UpdateHolds(player, guard);

        // Each combo that fires returns at once, so at most one action happens per frame, in this
        // priority order.
        if (ClassicGuardianPower(player)) return;

        if (Fired(Plugin.Shield, guard))
        {
            ToggleShieldHand(player);
            return;
        }
        if (Fired(Plugin.Consume, guard))
        {
            // A Consume press that is also this frame's JoyBuildMenu press does nothing while in
            // place mode.
            if (!ZInput.GetButtonDown("JoyBuildMenu") || !player.InPlaceMode())
                ConsumeCurrent(player);
            return;
        }
        if (Fired(Plugin.Torch, guard))
        {
            ToggleTorch(player);
            return;
        }
        if (Fired(Plugin.Utility, guard))
        {
            if (GearRestorePending(player))
            {
                RestoreGear(player);
                return;
            }
            CycleUtility(player);
            return;
        }
        if (Fired(Plugin.Holster, guard))
        {
            ToggleHolster(player);
            return;
        }
        if (Fired(Plugin.Sit, guard))
        {
            ToggleSit(player);
            return;
        }
        if (FiredTap(Plugin.Stealth, guard))
        {
            ToggleCrouch(player);
            return;
        }
        // Heavy attack cycles ammo only for ammo weapons without a secondary attack, so weapons
        // that have one keep it.
        if (AmmoWindowTakesInput(player) && HeavyAttackDown())
        {
            CycleAmmo(player);
            return;
        }

        // An else-if chain, so at most one direction acts per frame, with Up first. Right only
        // moves the consumable cursor and equips nothing.
        if (ZInput.GetButtonDown(BtnUp))
        {
            if (!GuardLocks(player, guard, Dir.Up))
                CycleAndEquip(player, Dir.Up);
        }
        else if (FreshPress(Dir.Down))
        {
            if (!GuardLocks(player, guard, Dir.Down))
                CycleAndEquip(player, Dir.Down);
        }
        else if (FreshPress(Dir.Left))
        {
            // With a torch in hand, Left cycles torches instead of the Left window.
            if (HeldTorch(player) != null)
                CycleTorch(player);
            else
                CycleAndEquip(player, Dir.Left);
        }
        else if (FreshPress(Dir.Right))
        {
            Cycle(player, Dir.Right);
        }
    }

    /// <summary>
    /// A tap fires on release, when the time since the press is below TapSeconds and no press-type
    /// combo spent it. Example: with TapSeconds 0.3, a 0.2 s press fires and a 0.5 s press does
    /// not.
    /// </summary>
    private static bool FiredTap(Plugin.Combo combo, bool guard)
    {
        if (string.IsNullOrEmpty(combo.Button)) return false;
        if (combo.Guard != guard) return false;
        if (_tapConsumed) return false;
        if (!ZInput.GetButtonUp(combo.Button)) return false;
        return ZInput.GetButtonLastPressedTimer(combo.Button) < Plugin.TapSeconds.Value;
    }

    // Gamepad D-pad presses are read with ZInput.GetButton and latched against the last frame
    // seen down, so only fresh presses count.
    private void TrackInputEdges(Player player)
    {
        // Stamps the frame for SuppressGuardianPower.
        if (ZInput.GetButtonDown(BtnDown))
            _gpConsumedFrame = Time.frameCount;

        foreach (var pair in _holds)
        {
            var hold = pair.Value;
            bool down = ZInput.GetButton(hold.Button);
            // Fresh is true only on the frame the button goes from up to down. On that frame the
            // tracker resets and snapshots the cursors a later hold will restore.
            hold.Fresh = down && !hold.Held;
            if (hold.Fresh)
            {
                hold.Since = Time.unscaledTime;
                hold.Fired = false;
                hold.UndoIndex = _index.TryGetValue(pair.Key, out var idx) ? idx : 0;
                hold.UndoTorch = _torchIndex;
            }
            hold.Held = down;
        }

        // `_gpHeld` clears once either stick is up. `_crouchWas` updates only while both sticks
        // are up, so it keeps the crouch state from before the first stick went down.
        if (!(ZInput.GetButton("JoyLStick") && ZInput.GetButton("JoyRStick")))
        {
            _gpHeld = false;
            if (!ZInput.GetButton("JoyLStick") && !ZInput.GetButton("JoyRStick"))
                _crouchWas = player != null && Priv.CrouchToggled(player);
        }
    }

    private static bool HoldsArmed => Plugin.DPadHoldSeconds.Value > 0f;

    private bool Spent(Dir dir) => _holds.TryGetValue(dir, out var h) && h.Fired;

    /// <summary>
    /// With holds off, a raw button-down is used. With holds on, the tracked edge is used. Either
    /// way the press acts at once, and a later hold undoes its cursor move.
    /// </summary>
    private bool FreshPress(Dir dir)
    {
        if (!_holds.TryGetValue(dir, out var hold)) return false;
        if (!HoldsArmed) return ZInput.GetButtonDown(hold.Button);
        return hold.Fresh;
    }

    /// <summary>
    /// Blocking or holding guard spends a held press without firing it. Only one hold fires per
    /// frame. Example: with 0.5 s, a Left press at t=10.0 still held at t=10.5 fires.
    /// </summary>
    private void UpdateHolds(Player player, bool guard)
    {
        float seconds = Plugin.DPadHoldSeconds.Value;
        if (seconds <= 0f) return;

        foreach (var pair in _holds)
        {
            var hold = pair.Value;
            if (hold.Fired || !hold.Held) continue;

            if (guard || player.IsBlocking())
            {
                hold.Fired = true;
            }
            else if (Time.unscaledTime - hold.Since >= seconds)
            {
                hold.Fired = true;
                FireHold(player, pair.Key, hold);
                return;
            }
        }
    }

    /// <summary>
    /// The short press has already run. With holds armed, ScheduleEquip only schedules for these
    /// directions, so the scheduled equip is cancelled here (ToggleTorch cancels it itself) and the
    /// cursor put back before the hold action runs. Right keeps no undo, because its jump
    /// overwrites the cursor anyway.
    /// </summary>
    private void FireHold(Player player, Dir dir, Hold hold)
    {
        switch (dir)
        {
            case Dir.Down:
                CancelScheduledEquip();
                _index[Dir.Down] = hold.UndoIndex;
                ToggleSit(player);
                return;
            case Dir.Left:
                _index[Dir.Left] = hold.UndoIndex;
                _torchIndex = hold.UndoTorch;
                ToggleTorch(player);
                return;
            case Dir.Right:
                JumpToFirstConsumable(player);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Leaves the cursor unchanged when the list is empty or holds only bombs.
    /// </summary>
    private void JumpToFirstConsumable(Player player)
    {
        var items = ItemsFor(player, Dir.Right);
        for (int i = 0; i < items.Count; i++)
        {
            if (!Categories.IsBomb(items[i]))
            {
                _index[Dir.Right] = i;
                return;
            }
        }
    }

    /// <summary>Whether vanilla's stealth-mode toggle should be cancelled this frame.</summary>
    public static bool SuppressCrouchNow()
    {
        // Suppresses only while the gate is open.
        if (!Plugin.SuppressVanillaCrouch.Value) return false;
        // No stealth button configured: nothing there can collide.
        if (string.IsNullOrEmpty(Plugin.Stealth.Button)) return false;
        return ShouldBeActive();
    }

    /// <summary>
    /// Both sticks pressed starts the Guardian Power, as on the classic layout.
    /// </summary>
    private bool ClassicGuardianPower(Player player)
    {
        // Runs only with the setting on and the classic map active. Otherwise the held flag is
        // dropped, so turning it on mid-press cannot leave it stuck.
        if (!Plugin.ClassicGuardianPowerCombo.Value || !Plugin.OnClassicMap)
        {
            _gpHeld = false;
            return false;
        }
        if (_gpHeld) return false;
        if (!ZInput.GetButton("JoyLStick") || !ZInput.GetButton("JoyRStick")) return false;

        // Once per physical stick-down. The flag clears the moment a stick comes up.
        _gpHeld = true;

        // Raising `_invokingGp` around the call stops SuppressGuardianPower from cancelling this
        // class's own activation.
        _invokingGp = true;
        try { player.StartGuardianPower(); }
        finally { _invokingGp = false; }

        // Clicking the stick may have flipped the crouch toggle; put back the state from before
        // the sticks went down.
        if (Priv.CrouchToggled(player) != _crouchWas)
            Priv.SetCrouch(player, _crouchWas);
        return true;
    }

    private void ToggleSit(Player player)
    {
        if (player == null) return;
        // A sit emote already playing is stopped; in every other case the sit emote starts.
        if (player.InEmote() && player.IsSitting())
        {
            Priv.StopEmote(player);
            return;
        }
        player.StartEmote("sit", false);
    }

    private void ToggleCrouch(Player player)
    {
        if (player == null) return;
        Priv.SetCrouch(player, !Priv.CrouchToggled(player));
    }

    /// <summary>
    /// Latched guard presses count through Pressed. When the matched button is also the stealth
    /// button, the press marks it spent, so its release will not also toggle crouch.
    /// </summary>
    private static bool Fired(Plugin.Combo combo, bool guard)
    {
        if (string.IsNullOrEmpty(combo.Button)) return false;
        if (combo.Guard != guard) return false;
        if (!Pressed(combo.Button)) return false;
        if (Plugin.Stealth.Button == combo.Button)
            _tapConsumed = true;
        return true;
    }

    /// <summary>
    /// Runs first in Update, so a new press clears the flag before Fired can set it again in the
    /// same frame.
    /// </summary>
    private static void TrackTapPress()
    {
        string button = Plugin.Stealth.Button;
        if (button != _tapButton)
        {
            _tapButton = button;
            _tapConsumed = false;
        }
        if (string.IsNullOrEmpty(button)) return;
        if (ZInput.GetButtonDown(button))
            _tapConsumed = false;
    }

    /// <summary>
    /// After ClaimGuardButton resets a button's status, the latch is what lets Pressed still see
    /// that press during its frame.
    /// </summary>
    private static bool Pressed(string button)
    {
        if (ZInput.GetButtonDown(button)) return true;
        return _latched.TryGetValue(button, out var frame) && frame == Time.frameCount;
    }

    /// <summary>
    /// True when any combo with its Guard flag set uses this button.
    /// </summary>
    private static bool GuardCombo(string button)
    {
        return Owns(Plugin.Shield, button) || Owns(Plugin.Consume, button) || Owns(Plugin.Torch, button)
            || Owns(Plugin.Holster, button) || Owns(Plugin.Sit, button) || Owns(Plugin.Stealth, button)
            || Owns(Plugin.Utility, button);
    }

    private static bool Owns(Plugin.Combo combo, string button) => combo.Guard && combo.Button == button;

    // Latches a guard combo press for our own Update and hides it, and the vanilla actions it
    // shadows, from the game.
    private static void ClaimGuardButton(string button)
    {
        // A claim needs the setting on, a guard combo on this button, the gate open, guard held,
        // and a fresh press. The press is then recorded for Update, and it and any shadowed
        // presses that frame are reset for the game.
        if (!Plugin.GuardOwnsMacroButtons.Value) return;
        if (!GuardCombo(button)) return;
        if (!ShouldBeActive()) return;
        if (!ZInput.GetButton(BtnGuard)) return;
        if (!ZInput.GetButtonDown(button)) return;

        _latched[button] = Time.frameCount;
        ZInput.ResetButtonStatus(button);
        foreach (var shadowed in Shadowed)
            if (ZInput.GetButtonDown(shadowed))
                ZInput.ResetButtonStatus(shadowed);
    }

    public static void ClaimVanillaSit()
    {
        // The null test lets this run before the config entry exists. Both the press and the
        // release of JoySit are reset.
        if (Plugin.SuppressVanillaSit == null || !Plugin.SuppressVanillaSit.Value) return;
        if (!ShouldBeActive()) return;
        if (ZInput.GetButtonUp("JoySit") || ZInput.GetButtonDown("JoySit"))
            ZInput.ResetButtonStatus("JoySit");
    }

    public static void ClaimGuardButtons()
    {
        // Runs at most once per frame however often it is called.
        if (_claimedFrame == Time.frameCount) return;
        _claimedFrame = Time.frameCount;
        foreach (var button in GuardClaimables)
            ClaimGuardButton(button);
    }

    private void ProbeButtons()
    {
        // Logs each probed press with the guard state, only when DebugButtons is on.
        if (!Plugin.DebugButtons.Value) return;
        foreach (var button in ProbeNames)
            if (ZInput.GetButtonDown(button))
                _log.LogInfo(string.Format("[button] {0} pressed (guard={1})", button, ZInput.GetButton(BtnGuard)));
    }

    /// <summary>
    /// Every equip made through here bumps the list version, so the windows rebuild on the next
    /// read.
    /// </summary>
    private void EquipVanilla(Player player, ItemDrop.ItemData item)
    {
        Priv.ToggleEquipped(player, item);
        Invalidate();
    }

    private void ConsumeVanilla(Player player, ItemDrop.ItemData item)
    {
        player.UseItem(null, item, false);
        Invalidate();
    }

    public static void Invalidate() => _listVersion++;

    /// <summary>
    /// A value of zero or below turns off time-based expiry. Example: with 2 s, a list built at
    /// t=10.0 is stale at t=12.1.
    /// </summary>
    private static bool Expired(float since)
    {
        float seconds = Plugin.ListRefreshSeconds.Value;
        return seconds > 0f && Time.unscaledTime - since > seconds;
    }

    /// <summary>
    /// A version change, a different player or expiry clears the cache for every direction. Each
    /// direction is then collected lazily on first request.
    /// </summary>
    private List<ItemDrop.ItemData> ItemsFor(Player player, Dir dir)
    {
        if (_cachedVersion != _listVersion || _cachedPlayer != player || Expired(_rebuiltAt))
        {
            _cachedVersion = _listVersion;
            _cachedPlayer = player;
            _rebuiltAt = Time.unscaledTime;
            _listCache.Clear();
        }
        if (!_listCache.TryGetValue(dir, out var items))
        {
            items = Categories.Collect(player, dir, Categories.HotbarOnly(dir));
            _listCache[dir] = items;
        }
        return items;
    }

    private void WatchListTriggers(Player player)
    {
        bool inventoryOpen = InventoryGui.IsVisible();
        // Closing the inventory may have rearranged items, so the lists are invalidated on that
        // edge.
        if (_watchInventoryOpen && !inventoryOpen) Invalidate();
        _watchInventoryOpen = inventoryOpen;

        if (player == null) return;

        var right = Priv.RightItem(player);
        var left = Priv.LeftItem(player);
        if (right == _watchRight && left == _watchLeft) return;

        // Leaving a fishing rod while the hands are not holstered starts the ammo restore. Every
        // hand change also realigns the cursors to what is now held.
        bool wasRod = _watchRight != null && Categories.IsFishingRod(_watchRight);
        bool isRod = right != null && Categories.IsFishingRod(right);
        _watchRight = right;
        _watchLeft = left;
        Invalidate();

        if (wasRod && !isRod && Plugin.RestoreAmmoAfterFishing.Value && !Priv.ItemsHolstered(player))
            RestoreAmmoAfterFishing(player);

        SyncToEquipped(player);
    }

    /// <summary>
    /// Advances with wraparound. Example: 3 items at index 2 go to 0. An empty list returns null
    /// and leaves the cursor alone.
    /// </summary>
    private ItemDrop.ItemData Cycle(Player player, Dir dir)
    {
        var items = ItemsFor(player, dir);
        if (items.Count == 0) return null;
        int index = _index.TryGetValue(dir, out var current) ? current : 0;
        index = (index + 1) % items.Count;
        _index[dir] = index;
        return items[index];
    }

    /// <summary>
    /// A stashed item, or an equipped item while holstered, brings the hands back instead of
    /// cycling.
    /// </summary>
    private void CycleAndEquip(Player player, Dir dir)
    {
        var item = Info(player, dir).Item;
        if (item == null) return;

        if (Priv.IsStashed(player, item) || (Priv.ItemsHolstered(player) && item.m_equipped))
        {
            Priv.ShowHandItems(player, false, true);
            Invalidate();
            return;
        }

        // The first press equips the shown item. A press on an equipped item, or during this
        // direction's pending selection, advances to the next.
        bool selecting = _selectActive && _selectDir == dir;
        if (item.m_equipped || selecting)
        {
            var next = Cycle(player, dir);
            if (next == null) return;
            ScheduleEquip(player, dir, next);
            return;
        }
        ScheduleEquip(player, dir, item);
    }

    private void CancelScheduledEquip()
    {
        _selectActive = false;
        _selectItem = null;
    }

    /// <summary>
    /// Consumables, and ammo with no equip duration, go through without the delay.
    /// </summary>
    private static bool EquipsInstantly(ItemDrop.ItemData it)
    {
        var type = it.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Consumable) return true;
        return (type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            && it.m_shared.m_equipDuration <= 0f;
    }

    /// <summary>
    /// The immediate path needs two things: the direction is not hold-tracked while holds are
    /// armed, and the item is instant or EquipDelay is zero or less. Otherwise the equip waits.
    /// With holds armed and a zero delay, it is due at once but still waits for the hold to
    /// resolve.
    /// </summary>
    private void ScheduleEquip(Player player, Dir dir, ItemDrop.ItemData item)
    {
        if (item == null) return;

        if (!(HoldsArmed && _holds.ContainsKey(dir))
            && (EquipsInstantly(item) || Plugin.EquipDelay.Value <= 0f))
        {
            _selectActive = false;
            _selectItem = null;
            ApplySelection(player, dir, item);
            return;
        }

        _selectDir = dir;
        _selectItem = item;
        _selectAt = Time.time + Plugin.EquipDelay.Value;
        _selectActive = true;
    }

    private void UpdateScheduledEquip(Player player)
    {
        // Uses scaled Time.time, while hold timing uses unscaled time.
        if (!_selectActive) return;
        if (player == null)
        {
            _selectActive = false;
            _selectItem = null;
            return;
        }
        if (Time.time < _selectAt) return;
        if (IsBusy(player)) return;
        // Still undecided between a press and a hold.
        if (HoldsArmed && !Spent(_selectDir) && _holds.TryGetValue(_selectDir, out var hold) && ZInput.GetButton(hold.Button))
            return;

        var item = _selectItem;
        var dir = _selectDir;
        // The schedule is cleared before the final checks, so an item that is already equipped or
        // has left the inventory is dropped, not retried.
        _selectActive = false;
        _selectItem = null;
        if (item == null || item.m_equipped) return;

        var inventory = player.GetInventory();
        if (inventory == null || !inventory.ContainsItem(item)) return;

        ApplySelection(player, dir, item);
    }

    private void ApplySelection(Player player, Dir dir, ItemDrop.ItemData item)
    {
        // Ammo with an equip duration, such as bait here, goes through the action queue; other
        // ammo is equipped directly. Non-bait ammo pushed out by bait is remembered first.
        if (dir == Dir.Ammo)
        {
            RememberDisplacedAmmo(player.GetAmmoItem(), item);
            if (item.m_shared.m_equipDuration > 0f)
            {
                EquipBaitVanilla(player, item);
                return;
            }
            player.EquipItem(item, true);
            Invalidate();
            return;
        }

        // Any other selection also records the intent, may pull its paired shield or matching
        // bait, and learns a new pairing.
        EquipVanilla(player, item);
        _intent = item;
        RequestAutoShield(player, item);
        RequestAutoBait(player, item);
        LearnPairing(player, item);
    }

    private void LearnPairing(Player player, ItemDrop.ItemData item)
    {
        // Learns in both directions: equipping a shield pairs it with the current right item, and
        // equipping a pairable weapon pairs it with the current shield. The profile is saved only
        // when a pairing changes, and never while a torch is held.
        if (!Plugin.AutoShield.Value || item?.m_shared == null) return;

        ItemDrop.ItemData weapon = null;
        ItemDrop.ItemData shield = null;
        if (Categories.IsShield(item))
        {
            shield = item;
            weapon = Priv.RightItem(player);
        }
        else if (Categories.IsWeapon(item) && !Categories.IsTorchLike(item) && !Categories.IsOffHandWeapon(item)
            && !Categories.IsBomb(item) && AllowsShield(item))
        {
            weapon = item;
            shield = EquippedShield(player);
        }
        if (weapon == null || shield == null) return;
        if (!Categories.IsWeapon(weapon) || Categories.IsTorchLike(weapon) || !AllowsShield(weapon)) return;
        if (HeldTorch(player) != null) return;

        string weaponKey = Key(weapon);
        string shieldKey = Key(shield);
        if (weaponKey == null || shieldKey == null) return;
        if (_combos.TryGetValue(weaponKey, out var known) && known == shieldKey) return;

        _combos[weaponKey] = shieldKey;
        SaveProfile(player);
    }

    private static bool AllowsShield(ItemDrop.ItemData right)
    {
        // A null right hand allows a shield. Two-handed weapons, bows, crossbows, both magic
        // skills, and attacks that cost or drain eitr do not.
        if (right == null) return true;
        if (right.IsTwoHanded()) return false;

        var skill = right.m_shared.m_skillType;
        if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.ElementalMagic
            || skill == Skills.SkillType.BloodMagic || skill == Skills.SkillType.Crossbows)
            return false;

        var attack = right.m_shared.m_attack;
        if (attack != null && (attack.m_attackEitr > 0f || attack.m_drawEitrDrain > 0f)) return false;
        return true;
    }

    public static ItemDrop.ItemData HeldTorch(Player player)
    {
        // Looks at the left hand, then the right, then the utility slot.
        var left = Priv.LeftItem(player);
        if (left != null && Categories.IsTorchLike(left)) return left;
        var right = Priv.RightItem(player);
        if (right != null && Categories.IsTorchLike(right)) return right;
        var utility = Priv.UtilityItem(player);
        if (utility == null || !Categories.IsTorchLike(utility)) return null;
        return utility;
    }

    private void ToggleTorch(Player player)
    {
        CancelScheduledEquip();

        // Putting a held torch away restores a shield through the queue, or else the earlier main
        // hand through the pending slot.
        var held = HeldTorch(player);
        if (held != null)
        {
            EquipVanilla(player, held);
            if (_preTorchShield != null && !_preTorchShield.m_equipped)
                Priv.QueueEquipAction(player, _preTorchShield);
            else if (_preTorchMainHand != null && !_preTorchMainHand.m_equipped)
                RequestPendingEquip(_preTorchMainHand);
            _preTorchShield = null;
            _preTorchMainHand = null;
            Invalidate();
            return;
        }

        // A circlet takes precedence over torches. Torches are used only when no circlet was
        // toggled.
        if (ToggleCirclet(player)) return;

        var torches = Torches(player);
        if (torches.Count == 0) return;
        // The cursor wraps if the list shrank. Example: index 3 with 3 torches becomes 0.
        if (_torchIndex >= torches.Count) _torchIndex = 0;
        var torch = torches[_torchIndex];

        var right = Priv.RightItem(player);
        var left = Priv.LeftItem(player);
        var mainHand = right ?? (left != null && Categories.IsWeapon(left) ? left : null);
        _preTorchMainHand = mainHand;
        _preTorchShield = null;

        // Without a pairable main hand, the first one-handed weapon on the bar is queued. With
        // one, its shield is unequipped and remembered for later.
        if (!PairableWeapon(mainHand))
        {
            var oneHanded = FirstHotbarOneHanded(player);
            if (oneHanded != null && !oneHanded.m_equipped)
            {
                Priv.QueueEquipAction(player, oneHanded);
            }
        }
        else
        {
            var shield = EquippedShield(player);
            if (shield != null)
            {
                Priv.QueueUnequipAction(player, shield);
                _preTorchShield = shield;
            }
        }
        Priv.QueueEquipAction(player, torch);
        Invalidate();
    }

    private bool ToggleCirclet(Player player)
    {
        // Returns false only without an inventory or when no circlet is found, letting ToggleTorch
        // fall through to torches.
        if (player?.GetInventory() == null) return false;

        var helmet = Priv.HelmetItem(player);
        if (helmet != null && Categories.IsCirclet(helmet))
        {
            EquipVanilla(player, helmet);
            var previous = FindByName(player, _prevHelmetName);
            _prevHelmetName = null;
            SaveProfile(player);
            if (previous != null && !previous.m_equipped)
                RequestPendingEquip(previous);
            Invalidate();
            return true;
        }

        var circlet = Categories.FindCirclet(player);
        if (circlet == null) return false;

        // A null name is stored when no helmet was worn, so removing the circlet later re-equips
        // nothing.
        _prevHelmetName = Key(helmet);
        SaveProfile(player);
        EquipVanilla(player, circlet);
        Invalidate();
        return true;
    }

    private void CycleTorch(Player player)
    {
        var torches = Torches(player);
        // Needs at least two torches. A held torch missing from the list gives IndexOf -1, which
        // moves the cursor to 0. Example: held at index 1 of 3 moves to 2.
        if (torches.Count < 2) return;
        var held = HeldTorch(player);
        if (held == null) return;

        int current = torches.IndexOf(held);
        _torchIndex = (current + 1) % torches.Count;
        var next = torches[_torchIndex];
        if (next == held) return;
        ScheduleEquip(player, Dir.Left, next);
    }

    private static ItemDrop.ItemData Worn(Player player, string slot)
    {
        switch (slot)
        {
            case "chest": return Priv.ChestItem(player);
            case "legs": return Priv.LegItem(player);
            case "helmet": return Priv.HelmetItem(player);
            case "utility": return Priv.UtilityItem(player);
            case "shoulder": return Priv.ShoulderItem(player);
            case "trinket": return Priv.TrinketItem(player);
            default: return null;
        }
    }

    /// <summary>
    /// A snapshot with nothing worn is discarded, so an earlier loadout is not wiped by an empty
    /// one. Failures are logged, not thrown.
    /// </summary>
    public void RecordDeathGear(Player player)
    {
        if (!Plugin.RestoreGearAfterDeath.Value || player == null) return;
        try
        {
            var worn = new Dictionary<string, string>();
            foreach (var slot in GearSlots)
            {
                string name = Key(Worn(player, slot));
                if (name != null) worn[slot] = name;
            }
            if (worn.Count == 0) return;

            _deathGear.Clear();
            foreach (var pair in worn)
                _deathGear[pair.Key] = pair.Value;
            SaveProfile(player);
        }
        catch (Exception e)
        {
            _log.LogWarning("Could not record the death loadout: " + e.Message);
        }
    }

    /// <summary>
    /// Pending while any recorded slot is still empty. Once every recorded slot is filled, the
    /// record is cleared and saved.
    /// </summary>
    private bool GearRestorePending(Player player)
    {
        if (!Plugin.RestoreGearAfterDeath.Value || _deathGear.Count == 0) return false;
        foreach (var slot in GearSlots)
            if (_deathGear.ContainsKey(slot) && Worn(player, slot) == null)
                return true;
        _deathGear.Clear();
        SaveProfile(player);
        return false;
    }

    private void RestoreGear(Player player)
    {
        CancelScheduledEquip();
        ItemDrop.ItemData belt = null;
        // When encumbered, the belt is queued first and the recorded utility item is skipped so
        // the two do not compete for the slot.
        if (Plugin.AutoMegingjord.Value && player.IsEncumbered())
        {
            belt = Categories.FindMegingjord(player);
            if (belt != null && !belt.m_equipped)
                Priv.QueueEquipAction(player, belt);
        }
        foreach (var slot in GearSlots)
        {
            if (!_deathGear.TryGetValue(slot, out var name) || Worn(player, slot) != null) continue;
            if (slot == "utility" && belt != null) continue;
            var item = FindByName(player, name);
            // Items are looked up by name; equipped or already-queued copies are skipped.
            if (item != null && !item.m_equipped && !player.IsEquipActionQueued(item))
                Priv.QueueEquipAction(player, item);
        }
        Invalidate();
    }

    private List<ItemDrop.ItemData> Utility(Player player)
    {
        if (!Expired(_utilityAt) && _utilityVersion == _listVersion && _utilityFor == player)
            return _utility;
        _utilityVersion = _listVersion;
        _utilityAt = Time.unscaledTime;
        _utilityFor = player;
        _utility = Categories.CollectUtility(player);
        return _utility;
    }

    private void CycleUtility(Player player)
    {
        // When the worn item is in the list the next one follows it. Otherwise the stored cursor
        // is reused, wrapped. Example: 4 items with the worn one at 3 give index 0.
        var items = Utility(player);
        if (items.Count == 0) return;
        var worn = Priv.UtilityItem(player);
        int current = worn != null ? items.IndexOf(worn) : -1;
        _utilityIndex = current >= 0 ? (current + 1) % items.Count : _utilityIndex % items.Count;
        EquipVanilla(player, items[_utilityIndex]);
    }

    private void ToggleHolster(Player player)
    {
        CancelScheduledEquip();
        // Holstered hands are shown again. Empty hands are left alone. `_invokingHolster` stops
        // SuppressAutoHolster from blocking this class's own hide call.
        if (Priv.ItemsHolstered(player))
        {
            Priv.ShowHandItems(player, false, true);
            Invalidate();
            return;
        }
        if (Priv.RightItem(player) == null && Priv.LeftItem(player) == null) return;

        _invokingHolster = true;
        try { player.HideHandItems(false, true); }
        finally { _invokingHolster = false; }
        Invalidate();
    }

    public static bool FifthWindowShows(Player player)
    {
        // The fifth window appears for an ammo weapon or an equipped shield.
        return AmmoWeapon(player) != null || EquippedShield(player) != null;
    }

    public static ItemDrop.ItemData AmmoWeapon(Player player)
    {
        var weapon = player != null ? player.GetCurrentWeapon() : null;
        if (weapon?.m_shared == null) return null;
        // A weapon counts when its shared data names an ammo type.
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return weapon;
        return null;
    }

    private static bool AmmoWindowTakesInput(Player player)
    {
        var weapon = AmmoWeapon(player);
        return weapon != null && !weapon.HaveSecondaryAttack();
    }

    private static bool HeavyAttackDown()
    {
        return ZInput.GetButtonDown("JoySecondaryAttack") || ZInput.GetButtonDown("SecondaryAttack");
    }

    private void CycleAmmo(Player player)
    {
        if (ItemsFor(player, Dir.Ammo).Count == 0) return;

        var loaded = player.GetAmmoItem();
        var shown = Info(player, Dir.Ammo).Item;
        bool selecting = _selectActive && _selectDir == Dir.Ammo;
        // If loaded ammo is what the window shows, or a selection is in flight, the cursor
        // advances. Otherwise the shown ammo is selected. Loading ammo that is already loaded does
        // nothing.
        var next = selecting || (loaded != null && loaded == shown) ? Cycle(player, Dir.Ammo) : shown;
        if (next == null || (!selecting && next == loaded)) return;
        ScheduleEquip(player, Dir.Ammo, next);
    }

    private void RememberDisplacedAmmo(ItemDrop.ItemData loaded, ItemDrop.ItemData incoming)
    {
        // Only a switch from non-bait ammo to bait is recorded.
        if (loaded == null || Categories.IsBait(loaded)) return;
        if (incoming == null || !Categories.IsBait(incoming)) return;
        _ammoBeforeBait = loaded;
    }

    private void RestoreAmmoAfterFishing(Player player)
    {
        // The record is used once and then gives a three-second window to restore it.
        var ammo = _ammoBeforeBait;
        _ammoBeforeBait = null;
        if (ammo == null || player == null) return;
        if (player.GetAmmoItem() == ammo) return;
        _restoreAmmo = ammo;
        _restoreAmmoUntil = Time.time + 3f;
    }

    private void UpdateAmmoRestore(Player player)
    {
        if (_restoreAmmo == null) return;
        // Stops when the window runs out, the ammo is already loaded, or the ammo has left the
        // inventory. It waits while busy or equipping.
        if (player == null || Time.time > _restoreAmmoUntil || player.GetAmmoItem() == _restoreAmmo)
        {
            _restoreAmmo = null;
            return;
        }
        var inventory = player.GetInventory();
        if (inventory == null || !inventory.ContainsItem(_restoreAmmo))
        {
            _restoreAmmo = null;
            return;
        }
        if (IsBusy(player) || IsEquipping(player)) return;

        player.EquipItem(_restoreAmmo, false);
        _restoreAmmo = null;
        Invalidate();
    }

    private void EquipBaitVanilla(Player player, ItemDrop.ItemData bait)
    {
        Priv.QueueEquipAction(player, bait);
        Invalidate();
    }

    private void ToggleShieldHand(Player player)
    {
        CancelScheduledEquip();

        var shield = EquippedShield(player);
        // Removing the shield also forgets the pairing for the weapon in hand.
        if (shield != null)
        {
            string weaponKey = Key(Priv.RightItem(player));
            if (weaponKey != null && _combos.Remove(weaponKey))
                SaveProfile(player);
            EquipVanilla(player, shield);
            return;
        }

        // With no shield on the bar, the first weapon is equipped instead and the Up cursor moved
        // onto it.
        if (FirstHotbarShield(player) == null)
        {
            var firstWeapon = FirstHotbarWeapon(player);
            if (firstWeapon == null || firstWeapon.m_equipped) return;
            EquipVanilla(player, firstWeapon);
            SyncSlot(player, Dir.Up, firstWeapon);
            return;
        }

        // Weapon choice: the pairable right-hand item. Failing that, and only with
        // AutoShieldWeapon, the Up window's pairable item, then the first one-handed weapon on the
        // bar.
        var weapon = PairableOrNull(Priv.RightItem(player));
        if (weapon == null)
        {
            weapon = Plugin.AutoShieldWeapon.Value ? PairableOrNull(Info(player, Dir.Up).Item) : null;
            if (weapon == null && Plugin.AutoShieldWeapon.Value)
                weapon = FirstHotbarOneHanded(player);
        }
        if (weapon == null) return;

        if (!weapon.m_equipped)
        {
            EquipVanilla(player, weapon);
            SyncSlot(player, Dir.Up, weapon);
        }

        // The learned shield is preferred, else the first hotbar shield. It goes through the
        // pending slot so it can land after the weapon.
        var pairedShield = _combos.TryGetValue(Key(weapon), out var shieldName)
            ? FindByName(player, shieldName)
            : FirstHotbarShield(player);
        if (pairedShield != null && !pairedShield.m_equipped)
            RequestPendingEquip(pairedShield);
    }

    private static ItemDrop.ItemData PairableOrNull(ItemDrop.ItemData it) => PairableWeapon(it) ? it : null;

    private static bool PairableWeapon(ItemDrop.ItemData it)
    {
        return it?.m_shared != null && Categories.IsWeapon(it) && !Categories.IsTorchLike(it)
            && !Categories.IsBomb(it) && !Categories.IsOffHandWeapon(it) && AllowsShield(it);
    }

    /// <summary>
    /// Picks the lowest grid x among hotbar items that pass the test. On a tie the first one found
    /// wins, because the comparison is strict.
    /// </summary>
    private static ItemDrop.ItemData FirstOnBar(Player player, Func<ItemDrop.ItemData, bool> want)
    {
        var inventory = player?.GetInventory();
        if (inventory == null) return null;

        ItemDrop.ItemData best = null;
        foreach (var item in inventory.GetAllItems())
        {
            if (item?.m_shared == null || !Categories.InHotbar(item) || !want(item)) continue;
            if (best == null || item.m_gridPos.x < best.m_gridPos.x)
                best = item;
        }
        return best;
    }

    private static ItemDrop.ItemData FirstHotbarWeapon(Player player) => FirstOnBar(player, AnyWeaponTest);

    private static ItemDrop.ItemData FirstHotbarOneHanded(Player player) => FirstOnBar(player, PairableTest);

    private void SyncSlot(Player player, Dir dir, ItemDrop.ItemData item)
    {
        // Invalidates first so the list reflects the new equip. An item not found leaves the
        // cursor unchanged.
        Invalidate();
        int index = ItemsFor(player, dir).IndexOf(item);
        if (index < 0) return;
        _index[dir] = index;
    }

    public static ItemDrop.ItemData EquippedShield(Player player)
    {
        var left = Priv.LeftItem(player);
        // Only a shield in the left hand counts.
        if (left == null || !Categories.IsShield(left)) return null;
        return left;
    }

    private static ItemDrop.ItemData FirstHotbarShield(Player player)
    {
        var shields = Categories.CollectShields(player);
        return shields.Count > 0 ? shields[0] : null;
    }

    /// <summary>
    /// The shared item name is the identity stored in profiles, so any copy with that name stands
    /// for it.
    /// </summary>
    private static string Key(ItemDrop.ItemData it) => it?.m_shared?.m_name;

    /// <summary>
    /// Returns the first inventory item, in GetAllItems order, whose shared name matches.
    /// </summary>
    private ItemDrop.ItemData FindByName(Player player, string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var inventory = player.GetInventory();
        if (inventory == null) return null;
        foreach (var item in inventory.GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_name == name)
                return item;
        return null;
    }

    private void RequestAutoShield(Player player, ItemDrop.ItemData weapon)
    {
        if (!Plugin.AutoShield.Value) return;
        if (weapon == null || !Categories.IsWeapon(weapon) || !AllowsShield(weapon)) return;
        if (Categories.IsOffHandWeapon(weapon) || Categories.IsBomb(weapon)) return;
        if (HeldTorch(player) != null) return;
        if (!_combos.TryGetValue(Key(weapon), out var shieldName)) return;

        var shield = FindByName(player, shieldName);
        if (shield == null || shield.m_equipped) return;
        // Equips at once and also fills the pending slot, which UpdatePendingEquip drops as soon
        // as the shield is equipped.
        EquipVanilla(player, shield);
        RequestPendingEquip(shield);
    }

    private void RequestAutoBait(Player player, ItemDrop.ItemData item)
    {
        // Bait is queued only when the loaded ammo does not already fit the rod. The first
        // matching bait is used and the ammo cursor reset to 0.
        if (item == null || !Categories.IsFishingRod(item)) return;

        var loaded = player.GetAmmoItem();
        if (loaded != null && Categories.IsAmmoFor(loaded, item)) return;

        var baits = Categories.CollectAmmoFor(player, item);
        if (baits.Count == 0) return;

        RememberDisplacedAmmo(loaded, baits[0]);
        Priv.QueueEquipAction(player, baits[0]);
        _index[Dir.Ammo] = 0;
        Invalidate();
    }

    private List<ItemDrop.ItemData> Torches(Player player)
    {
        if (!Expired(_torchesAt) && _torchVersion == _listVersion && _torchFor == player)
            return _torches;
        _torchVersion = _listVersion;
        _torchesAt = Time.unscaledTime;
        _torchFor = player;
        _torches = Categories.CollectTorches(player);
        return _torches;
    }

    public int SpearPool(Player player, ItemDrop.ItemData item)
    {
        // Items that are not thrown spears count 0. The count is cached per item, version and age.
        if (item == null || !Categories.IsThrownSpear(item)) return 0;
        if (!Expired(_poolAt) && _poolVersion == _listVersion && _poolItem == item)
            return _poolCount;
        _poolVersion = _listVersion;
        _poolAt = Time.unscaledTime;
        _poolItem = item;
        _poolCount = Categories.CountKind(player, item);
        return _poolCount;
    }

    public static void SpearsMayBeLoose()
    {
        // Static entry that flags the plugin's controller instance, when one exists, for a
        // send-home pass.
        if (Plugin.Controller != null)
            Plugin.Controller._spearsLoose = true;
    }

    private void RememberSpearHome(Player player, string name, Vector2i pos)
    {
        if (!Plugin.SpearSlotMemory.Value) return;
        // Names with empty or negative cells are ignored. The profile is saved only when the cell
        // changes.
        if (string.IsNullOrEmpty(name) || pos.x < 0 || pos.y < 0) return;

        bool changed = !_spearHome.TryGetValue(name, out var known) || known.x != pos.x || known.y != pos.y;
        _spearHome[name] = pos;
        if (changed) SaveProfile(player);
    }

    private void TrackMainHand(Player player)
    {
        if (player == null) return;
        var right = Priv.RightItem(player);
        // An empty right hand keeps the previous name, so the last spear thrown stays remembered.
        if (right?.m_shared != null)
            _lastMainHand = right.m_shared.m_name;
    }

    private void SendSpearsHome(Player player)
    {
        // With no homes recorded, the flag stays set and the pass is retried each frame.
        if (!_spearsLoose || player == null) return;
        if (!Plugin.SpearSlotMemory.Value)
        {
            _spearsLoose = false;
            return;
        }
        if (_spearHome.Count == 0) return;
        _spearsLoose = false;

        var inventory = player.GetInventory();
        if (inventory == null) return;

        foreach (var pair in _spearHome)
        {
            var home = pair.Value;
            // A cell is skipped when it is off the grid, already holds that spear, or holds an
            // equipped item or a diamond item.
            if (home.x < 0 || home.y < 0 || home.x >= inventory.GetWidth() || home.y >= inventory.GetHeight()) continue;

            var sitting = inventory.GetItemAt(home.x, home.y);
            if (sitting?.m_shared != null && sitting.m_shared.m_name == pair.Key) continue;
            if (sitting != null && sitting.m_equipped) continue;
            if (sitting != null && Categories.OnTheDiamond(sitting)) continue;

            var loose = Categories.FirstLooseOf(player, pair.Key);
            if (loose == null) continue;

            var placed = SendHome(inventory, loose, home, sitting);
            if (placed == null) continue;
            Invalidate();
            EquipIfEmptyHanded(player, pair.Key, placed);
        }
    }

    /// <summary>
    /// Swaps: the occupant is lifted out, the spear moves home, and the occupant takes the spear's
    /// old cell or any free one. If the move fails, the occupant goes back home or anywhere.
    /// </summary>
    private static ItemDrop.ItemData SendHome(Inventory inv, ItemDrop.ItemData spear, Vector2i home, ItemDrop.ItemData sitting)
    {
        var from = spear.m_gridPos;
        if (sitting != null && !inv.RemoveItem(sitting)) return null;

        if (!inv.MoveItemToThis(inv, spear, spear.m_stack, home.x, home.y))
        {
            if (sitting != null && !inv.AddItem(sitting, home))
                inv.AddItem(sitting);
            return null;
        }

        if (sitting != null && !inv.AddItem(sitting, from))
            inv.AddItem(sitting);
        return inv.GetItemAt(home.x, home.y);
    }

    private void EquipIfEmptyHanded(Player player, string name, ItemDrop.ItemData spear)
    {
        // Re-equips only the spear last in the main hand, and only into an empty right hand with
        // at most a shield in the left and hands not holstered.
        if (_lastMainHand != name) return;
        if (spear == null || player == null) return;
        if (Priv.RightItem(player) != null) return;
        var left = Priv.LeftItem(player);
        if (left != null && !Categories.IsShield(left)) return;
        if (Priv.ItemsHolstered(player)) return;
        RequestPendingEquip(spear);
    }

    public void RestockSpear(Player player, Vector2i pos, string name)
    {
        // The home cell is recorded even when restocking is off. Restocking fills only an empty
        // cell, using a spare copy, and then re-equips it.
        RememberSpearHome(player, name, pos);
        if (!Plugin.SpearRestock.Value) return;

        var inventory = player?.GetInventory();
        if (inventory == null) return;
        if (inventory.GetItemAt(pos.x, pos.y) != null) return;

        var spare = Categories.FirstSpareOf(player, name);
        if (spare == null) return;
        if (!inventory.MoveItemToThis(inventory, spare, spare.m_stack, pos.x, pos.y)) return;

        Invalidate();
        var placed = inventory.GetItemAt(pos.x, pos.y);
        if (placed == null) return;
        RequestPendingEquip(placed);
    }

    private void SaveProfile(Player player)
    {
        Profile.Save(player, _combos, _prevHelmetName, _deathGear, _spearHome);
    }

    private void LoadProfile(Player player)
    {
        // Loads once per player object, after the player has a nonzero ID. A new player also gets
        // a fresh spear pass and cursors synced to the hands.
        if (player == null || player == _profileFor) return;
        if (player.GetPlayerID() == 0L) return;

        _profileFor = player;
        _lastMainHand = null;
        _spearsLoose = true;
        Profile.Load(player, _combos, out _prevHelmetName, _deathGear, _spearHome);
        SyncToEquipped(player);
    }

    private void SyncToEquipped(Player player)
    {
        // Skipped while a selection is scheduled or the chosen item is still queued.
        if (player == null || _selectActive) return;

        if (_intent != null)
        {
            if (!_intent.m_equipped && player.IsEquipActionQueued(_intent)) return;
            _intent = null;
        }

        var right = Priv.RightItem(player);
        var left = Priv.LeftItem(player);
        // Each equip window's cursor moves to the first listed item held in either hand. Windows
        // with no held item keep their cursor.
        foreach (var dir in EquipSlots)
        {
            var items = ItemsFor(player, dir);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == right || item == left)
                {
                    _index[dir] = i;
                    break;
                }
            }
        }
    }

    private void RequestPendingEquip(ItemDrop.ItemData item)
    {
        _pendingEquip = item;
        // Three-second deadline; UpdatePendingEquip drops the request once it is equipped or the
        // time has passed.
        _pendingEquipUntil = Time.time + 3f;
    }

    private void UpdatePendingEquip(Player player)
    {
        if (_pendingEquip == null) return;
        if (_pendingEquip.m_equipped || Time.time > _pendingEquipUntil)
        {
            _pendingEquip = null;
            return;
        }
        // Waits while the item is queued or the player busy. The player is not null here, because
        // the gate has already confirmed a local player.
        if (player.IsEquipActionQueued(_pendingEquip) || IsBusy(player)) return;

        EquipVanilla(player, _pendingEquip);
        _pendingEquip = null;
    }

    private void ConsumeCurrent(Player player)
    {
        var item = Info(player, Dir.Right).Item;
        if (item == null) return;

        // Bombs are equipped rather than consumed, and an already-equipped bomb is left alone.
        if (Categories.IsBomb(item))
        {
            CancelScheduledEquip();
            if (!item.m_equipped)
                EquipVanilla(player, item);
            return;
        }
        ConsumeVanilla(player, item);
    }

    public SlotInfo Info(Player player, Dir dir)
    {
        var items = ItemsFor(player, dir);
        if (items.Count == 0) return default;

        int index = _index.TryGetValue(dir, out var current) ? current : 0;
        // Example: cursor 4 with a list now of 3 resets to 0 and stores it.
        if (index >= items.Count)
        {
            index = 0;
            _index[dir] = 0;
        }
        return new SlotInfo { Item = items[index], Index = index, Count = items.Count };
    }

    /// <summary>
    /// What the HUD shows can differ from the cursor. The ammo window shows the loaded ammo, or the
    /// equipped shield when there is no ammo weapon. The Left window shows a held torch or a
    /// current ranged weapon.
    /// </summary>
    public SlotInfo Display(Player player, Dir dir)
    {
        if (player == null) return Info(player, dir);

        if (dir == Dir.Ammo)
        {
            if (AmmoWeapon(player) == null)
            {
                var shield = EquippedShield(player);
                if (shield != null) return new SlotInfo { Item = shield, Index = 0, Count = 1 };
                return default;
            }

            var loaded = player.GetAmmoItem();
            var ammo = ItemsFor(player, Dir.Ammo);
            int loadedIndex = loaded != null ? ammo.IndexOf(loaded) : -1;
            if (loadedIndex < 0) return Info(player, Dir.Ammo);
            return new SlotInfo { Item = loaded, Index = loadedIndex, Count = ammo.Count };
        }

        if (dir != Dir.Left) return Info(player, dir);

        var torch = HeldTorch(player);
        if (torch != null)
        {
            var torches = Torches(player);
            int torchIndex = torches.IndexOf(torch);
            return new SlotInfo { Item = torch, Index = torchIndex < 0 ? 0 : torchIndex, Count = torches.Count };
        }

        var items = ItemsFor(player, Dir.Left);
        var weapon = player.GetCurrentWeapon();
        var ranged = weapon != null && Categories.IsRangedSlot(weapon) ? weapon : null;
        if (ranged == null) return Info(player, Dir.Left);

        int index = items.IndexOf(ranged);
        return new SlotInfo { Item = ranged, Index = index < 0 ? 0 : index, Count = items.Count };
    }

    public static bool IsHeldOrStashed(Player player, ItemDrop.ItemData item)
    {
        // Counts an item that is equipped or stashed.
        return item != null && (item.m_equipped || Priv.IsStashed(player, item));
    }
}
