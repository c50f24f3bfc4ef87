/*
 * Reads members of Humanoid and Player that Valheim keeps out of public view, using reflection.
 * Each accessor looks its member up on first use, searching the given type and then its base
 * types. It keeps the FieldInfo or MethodInfo in a static field so later calls skip the search.
 * Most methods are also bound once into open-instance delegates that take the player as their
 * first argument, so each call costs about as much as a direct one. Field reads return the live
 * value every time. A member that cannot be found throws on the first call that needs it, not when
 * the mod loads.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DiamondHotbar
{
    // Everything Valheim keeps private that the mod needs to reuse:
    //   m_rightItem / m_leftItem   what is actually held now
    //   m_hiddenRightItem / Left   a holstered item - non-null means the hands are holstered
    //   m_useItemVisual            an item currently in use
    //   ShowHandItems(bool,bool)   brings the holstered items back into the hands
    static class Priv
    {
        /// <summary>
        /// Includes Static as well as Instance and both visibilities, so a lookup by name matches
        /// whatever member carries that name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Each cache stays null until its accessor first runs, then holds the member for the rest
        /// of the session.
        /// </summary>
        static FieldInfo _rightItem, _leftItem, _hiddenRight, _hiddenLeft, _useItemVisual;
        static MethodInfo _takeInput, _toggleEquipped, _showHandItems;
        static System.Func<Player, bool> _takeInputFn;
        static System.Func<Player, ItemDrop.ItemData, bool> _toggleEquippedFn;
        static FieldInfo _helmetItem, _utilityItem, _crouchToggled;
        static MethodInfo _setCrouch;
        static System.Action<Player, bool> _setCrouchFn;
        static FieldInfo _chestItem, _legItem, _shoulderItem, _trinketItem, _lastCombat;

        static FieldInfo Field(System.Type start, string name)
        {
            // GetField does not return private fields declared on a base class, so each type up
            // the chain is asked in turn; the first match wins, which is the most derived one.
            for (var t = start; t != null; t = t.BaseType)
            { var f = t.GetField(name, Any); if (f != null) return f; }
            // Reached only when no type up to object declares the name; the message names the
            // starting type, for example Humanoid, not the type where the search ended.
            throw new System.MissingFieldException(start.Name, name);
        }
        static MethodInfo Method(System.Type start, string name, System.Type[] args)
        {
            // The exact parameter-type array picks one overload: an empty array matches only the
            // method that takes no parameters.
            for (var t = start; t != null; t = t.BaseType)
            { var m = t.GetMethod(name, Any, null, args, null); if (m != null) return m; }
            throw new System.MissingMethodException(start.Name, name);
        }

        public static ItemDrop.ItemData RightItem(Humanoid h) { if (_rightItem == null) _rightItem = Field(typeof(Humanoid), "m_rightItem"); return (ItemDrop.ItemData)_rightItem.GetValue(h); }
        public static ItemDrop.ItemData LeftItem(Humanoid h)  { if (_leftItem == null) _leftItem = Field(typeof(Humanoid), "m_leftItem"); return (ItemDrop.ItemData)_leftItem.GetValue(h); }

        /// <summary>
        /// True when either hand is holstered: a shield hidden in the left hand alone is enough.
        /// </summary>
        public static bool ItemsHolstered(Humanoid h)
            => HiddenRight(h) != null || HiddenLeft(h) != null;

        static ItemDrop.ItemData HiddenRight(Humanoid h) { if (_hiddenRight == null) _hiddenRight = Field(typeof(Humanoid), "m_hiddenRightItem"); return (ItemDrop.ItemData)_hiddenRight.GetValue(h); }
        static ItemDrop.ItemData HiddenLeft(Humanoid h)  { if (_hiddenLeft == null) _hiddenLeft = Field(typeof(Humanoid), "m_hiddenLeftItem"); return (ItemDrop.ItemData)_hiddenLeft.GetValue(h); }

        /// <summary>
        /// The unboxing cast requires the field to be a bool; any other type throws
        /// InvalidCastException.
        /// </summary>
        public static bool CrouchToggled(Player p) { if (_crouchToggled == null) _crouchToggled = Field(typeof(Player), "m_crouchToggled"); return (bool)_crouchToggled.GetValue(p); }
        public static void SetCrouch(Player p, bool crouch)
        {
            // Bound delegate, created once, instead of MethodInfo.Invoke on every call.
            if (_setCrouchFn == null)
            {
                if (_setCrouch == null) _setCrouch = Method(typeof(Player), "SetCrouch", new[] { typeof(bool) });
                // Creates an open-instance delegate, so the Player passed first becomes the
                // instance the method runs on. The signature must fit the delegate type, or
                // CreateDelegate throws ArgumentException.
                _setCrouchFn = (System.Action<Player, bool>)System.Delegate.CreateDelegate(typeof(System.Action<Player, bool>), _setCrouch);
            }
            _setCrouchFn(p, crouch);
        }
        public static ItemDrop.ItemData UtilityItem(Humanoid h) { if (_utilityItem == null) _utilityItem = Field(typeof(Humanoid), "m_utilityItem"); return (ItemDrop.ItemData)_utilityItem.GetValue(h); }

        // The armor slots, read one by one.
        public static ItemDrop.ItemData HelmetItem(Humanoid h) { if (_helmetItem == null) _helmetItem = Field(typeof(Humanoid), "m_helmetItem"); return (ItemDrop.ItemData)_helmetItem.GetValue(h); }
        public static ItemDrop.ItemData ChestItem(Humanoid h)     { if (_chestItem == null) _chestItem = Field(typeof(Humanoid), "m_chestItem"); return (ItemDrop.ItemData)_chestItem.GetValue(h); }
        public static ItemDrop.ItemData LegItem(Humanoid h)       { if (_legItem == null) _legItem = Field(typeof(Humanoid), "m_legItem"); return (ItemDrop.ItemData)_legItem.GetValue(h); }
        public static ItemDrop.ItemData ShoulderItem(Humanoid h)  { if (_shoulderItem == null) _shoulderItem = Field(typeof(Humanoid), "m_shoulderItem"); return (ItemDrop.ItemData)_shoulderItem.GetValue(h); }
        public static ItemDrop.ItemData TrinketItem(Humanoid h)   { if (_trinketItem == null) _trinketItem = Field(typeof(Humanoid), "m_trinketItem"); return (ItemDrop.ItemData)_trinketItem.GetValue(h); }
        /// <summary>
        /// Returns the raw float; the cast throws if the field is not a float.
        /// </summary>
        public static float LastCombatTimer(Humanoid h) { if (_lastCombat == null) _lastCombat = Field(typeof(Humanoid), "m_lastCombatTimer"); return (float)_lastCombat.GetValue(h); }
        /// <summary>
        /// Reports only whether something is there, not which item it is.
        /// </summary>
        public static bool UsingItem(Humanoid h) { if (_useItemVisual == null) _useItemVisual = Field(typeof(Humanoid), "m_useItemVisual"); return _useItemVisual.GetValue(h) != null; }

        /// <summary>
        /// The null check comes first because both hidden fields are null when nothing is
        /// holstered, and null == null would otherwise report an absent item as stashed.
        /// </summary>
        public static bool IsStashed(Humanoid h, ItemDrop.ItemData item)
            => item != null && (HiddenRight(h) == item || HiddenLeft(h) == item);

        // Brings the holstered hand items back out.
        public static void ShowHandItems(Humanoid h, bool onlyRightHand, bool animation)
        {
            if (_showHandItems == null) _showHandItems = Method(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) });
            // Unlike the delegate-backed calls, this goes through MethodInfo.Invoke each time and
            // boxes both flags into a new array; an exception thrown inside vanilla arrives
            // wrapped in TargetInvocationException.
            _showHandItems.Invoke(h, new object[] { onlyRightHand, animation });
        }

        public static bool ToggleEquipped(Player p, ItemDrop.ItemData item)
        {
            // Bound delegate, created once: the existing method is bound, nothing is invoked by reflection.
            if (_toggleEquippedFn == null)
            {
                if (_toggleEquipped == null) _toggleEquipped = Method(typeof(Player), "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) });
                // Uses the same open-instance binding as SetCrouch; the bool that vanilla returns
                // is passed back unchanged.
                _toggleEquippedFn = (System.Func<Player, ItemDrop.ItemData, bool>)System.Delegate.CreateDelegate(typeof(System.Func<Player, ItemDrop.ItemData, bool>), _toggleEquipped);
            }
            return _toggleEquippedFn(p, item);
        }

        static System.Action<Player, ItemDrop.ItemData> _queueEquipFn, _queueUnequipFn;
        static MethodInfo _queueEquip, _queueUnequip;

        // Equips through vanilla's action queue rather than through ToggleEquipped directly.
        public static void QueueEquipAction(Player p, ItemDrop.ItemData item)
        {
            if (_queueEquipFn == null)
            {
                if (_queueEquip == null) _queueEquip = Method(typeof(Player), "QueueEquipAction", new[] { typeof(ItemDrop.ItemData) });
                // QueueEquipAction must return void to bind as an Action; a mismatch throws here
                // on the first call, not at load.
                _queueEquipFn = (System.Action<Player, ItemDrop.ItemData>)System.Delegate.CreateDelegate(typeof(System.Action<Player, ItemDrop.ItemData>), _queueEquip);
            }
            _queueEquipFn(p, item);
        }

        public static void QueueUnequipAction(Player p, ItemDrop.ItemData item)
        {
            if (_queueUnequipFn == null)
            {
                if (_queueUnequip == null) _queueUnequip = Method(typeof(Player), "QueueUnequipAction", new[] { typeof(ItemDrop.ItemData) });
                _queueUnequipFn = (System.Action<Player, ItemDrop.ItemData>)System.Delegate.CreateDelegate(typeof(System.Action<Player, ItemDrop.ItemData>), _queueUnequip);
            }
            _queueUnequipFn(p, item);
        }

        static System.Action<Player> _stopEmoteFn;
        static MethodInfo _stopEmote;

        // Ends a running emote.
        public static void StopEmote(Player p)
        {
            if (_stopEmoteFn == null)
            {
                // System.Type.EmptyTypes selects the StopEmote overload that takes no parameters.
                if (_stopEmote == null) _stopEmote = Method(typeof(Player), "StopEmote", System.Type.EmptyTypes);
                _stopEmoteFn = (System.Action<Player>)System.Delegate.CreateDelegate(typeof(System.Action<Player>), _stopEmote);
            }
            _stopEmoteFn(p);
        }

        // Whether the player currently takes input.
        public static bool TakeInput(Player p)
        {
            // Bound delegate, created once, instead of MethodInfo.Invoke on every call.
            if (_takeInputFn == null)
            {
                // TakeInput is looked up the same way; the cached delegate serves every player
                // passed in, since the instance is supplied on each call.
                if (_takeInput == null) _takeInput = Method(typeof(Player), "TakeInput", System.Type.EmptyTypes);
                _takeInputFn = (System.Func<Player, bool>)System.Delegate.CreateDelegate(typeof(System.Func<Player, bool>), _takeInput);
            }
            return _takeInputFn(p);
        }
    }
}
