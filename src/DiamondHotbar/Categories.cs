using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace DiamondHotbar
{
    public static class Categories
    {
        /// <summary>
        /// Shared empty array: every name list starts off, and an empty or null config value resets
        /// it to this.
        /// </summary>
        private static readonly string[] NoNames = Array.Empty<string>();
        private static string[] _toolNames = NoNames;
        private static string[] _torchNames = NoNames;
        private static string[] _rodNames = NoNames;
        private static string[] _spearExNames = NoNames;
        private static string[] _bombNames = NoNames;
        private static string[] _circletNames = NoNames;
        private static string[] _beltNames = NoNames;

        /// <summary>Anything that deals pickaxe damage.</summary>
        public static bool IsPickaxe(ItemDrop.ItemData it) => it.m_shared.m_damages.m_pickaxe > 0f;

        // ── Bombs ─────────────────────────────────────────────────────────

        /// <summary>True for throwable one-shot bombs: anything named in the
        /// ExtraBombNames list, otherwise a self-consuming, stackable weapon
        /// (maxStack > 1).</summary>
        public static bool IsBomb(ItemDrop.ItemData it)
        {
            // A name match returns true even for items that are not weapons; otherwise a bomb is a
            // self-consuming weapon that stacks to more than one, so a single-copy throwable does
            // not count.
            if (MatchesNames(it, Parse(Plugin.ExtraBombNames?.Value, ref _bombRaw, ref _bombNames)))
                return true;

            return IsWeapon(it) && ConsumesItself(it) && it.m_shared.m_maxStackSize > 1;
        }

        /// <summary>Weapons shown in the LEFT slot: bows and crossbows.</summary>
        public static bool IsOffHandWeapon(ItemDrop.ItemData it)
        {
            if (!IsWeapon(it)) return false;
            var skill = it.m_shared.m_skillType;
            // Thrown spears reach the left cell through IsRangedSlot, not through this test.
            return skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows;
        }

        /// <summary>True for everything the off-hand slot may show: the
        /// off-hand weapons plus thrown spears. Used by Collect.</summary>
        public static bool IsRangedSlot(ItemDrop.ItemData it) =>
            IsOffHandWeapon(it) || IsThrownSpear(it);

        // ── CLASSIFICATION ────────────────────────────────────────────────

        /// <summary>A weapon that is not an off-hand weapon, not a thrown spear
        /// and not a bomb. This is the MAIN-hand cell's content.</summary>
        public static bool IsMainHandWeapon(ItemDrop.ItemData it) =>
            IsWeapon(it) && !IsRangedSlot(it) && !IsBomb(it);

        /// <summary>Anything that counts as a weapon at all. The tool and torch
        /// tests are taken first, so neither of those ever counts as a weapon.</summary>
        public static bool IsWeapon(ItemDrop.ItemData it)
        {
            // IsTool and IsTorchLike run before the type check, so a one-handed axe outside the
            // hotbar row, a pickaxe, or a torch named in TorchNames is never a weapon. Every
            // weapon-based test inherits this, including IsBomb and the main-hand cell.
            if (IsTool(it)) return false;            // a tool is a tool
            if (IsTorchLike(it)) return false;

            var t = it.m_shared.m_itemType;
            return t is ItemDrop.ItemData.ItemType.OneHandedWeapon
                     or ItemDrop.ItemData.ItemType.Bow
                     or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                     or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>Torch item type, or named in the TorchNames list.</summary>
        public static bool IsTorchLike(ItemDrop.ItemData it)
        {
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return true;
            return MatchesNames(it, Parse(Plugin.TorchNames?.Value, ref _torchRaw, ref _torchNames));
        }

        /// <summary>An axe (Axes skill) that is not two-handed.</summary>
        public static bool IsOneHandedAxe(ItemDrop.ItemData it)
        {
            if (it.m_shared.m_skillType != Skills.SkillType.Axes) return false;
            return !it.IsTwoHanded();
        }

        /// <summary>Named in the RodNames list, or uses the Fishing skill.</summary>
        public static bool IsFishingRod(ItemDrop.ItemData it)
        {
            return MatchesNames(it, Parse(Plugin.RodNames?.Value, ref _rodRaw, ref _rodNames)) ||
                   it.m_shared.m_skillType == Skills.SkillType.Fishing;
        }

        /// <summary>Bait: an item whose ammo type matches the fishing rod's.</summary>
        public static bool IsBait(ItemDrop.ItemData it)
        {
            string a = BaitAmmoType();
            return !string.IsNullOrEmpty(a) && it.m_shared.m_ammoType == a;
        }

        private static string _baitAmmoType;
        private static float _baitNextTry;

        /// <summary>The ammo type of the first fishing rod in ObjectDB that has
        /// one. Cached once found; until then looked up at most every two
        /// seconds.</summary>
        public static string BaitAmmoType()
        {
            if (_baitAmmoType != null) return _baitAmmoType;
            // The throttle only applies while nothing is cached. Until a rod is found, callers get
            // null and IsBait is false. _baitNextTry starts at 0, so the first call searches at
            // once.
            if (Time.unscaledTime < _baitNextTry) return null;
            // Set before the ObjectDB check, so a missing ObjectDB also waits two seconds before
            // the next try. Unscaled time keeps the retry going while the game is paused or
            // slowed.
            _baitNextTry = Time.unscaledTime + 2f; // not cached yet: retry scarcely
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            foreach (var o in odb.m_items)
            {
                var drop = o != null ? o.GetComponent<ItemDrop>() : null;
                var data = drop != null ? drop.m_itemData : null;
                if (data?.m_shared == null || !IsFishingRod(data)) continue;
                if (string.IsNullOrEmpty(data.m_shared.m_ammoType)) continue;
                // Once set, this value is never cleared, so later changes to ObjectDB do not reach
                // it.
                _baitAmmoType = data.m_shared.m_ammoType; // first rod wins
                break;
            }
            return _baitAmmoType;
        }

        /// <summary>True when `it` is ammo acceptable for `weapon`
        /// (matching the item's m_ammoType string; false when the weapon
        /// has none).</summary>
        public static bool IsAmmoFor(ItemDrop.ItemData it, ItemDrop.ItemData weapon)
        {
            string name = weapon?.m_shared?.m_ammoType;
            if (string.IsNullOrEmpty(name)) return false;
            // Only these three item types can count as ammo, so a Consumable can count as bait or
            // ammo when its ammo type matches.
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return it.m_shared.m_ammoType == name;
            }
            return false;
        }

        /// <summary>The Tool CELL's content: fishing rods, one-handed axes kept
        /// outside the hotbar row, anything named in ExtraToolNames, the Tool
        /// item type, pickaxes, Cooking-skill items, and - when
        /// BuildToolsInToolSlot is on - anything with build pieces.
        /// Consumables are never tools.</summary>
        public static bool IsTool(ItemDrop.ItemData it)
        {
            // This test must stay first: a consumable is never a tool, even if it is named in
            // ExtraToolNames or uses the Cooking skill.
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return false;                        // a consumable is a consumable

            if (IsFishingRod(it)) return true;

            // A one-handed axe in the hotbar row is a weapon; anywhere else a tool.
            if (IsOneHandedAxe(it)) return !InHotbar(it);

            if (MatchesExtraToolName(it)) return true;

            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) return true;

            if (IsPickaxe(it)) return true;

            if (it.m_shared.m_skillType == Skills.SkillType.Cooking) return true;

            // The config value is only read for items that have build pieces.
            return it.m_shared.m_buildPieces != null && Plugin.BuildToolsInToolSlot.Value;
        }

        /// <summary>Grid order: row first, then column.</summary>
        private static readonly Comparison<ItemDrop.ItemData> ByGridPos = (a, b) =>
        {
            int ay = a.m_gridPos.y, by = b.m_gridPos.y;
            // Row first, e.g. (x 5, y 0) sorts before (x 0, y 1).
            return ay == by ? a.m_gridPos.x.CompareTo(b.m_gridPos.x) : ay.CompareTo(by);
        };

        private static string _toolRaw;

        private static bool MatchesExtraToolName(ItemDrop.ItemData it) =>
            MatchesNames(it, Parse(Plugin.ExtraToolNames?.Value, ref _toolRaw, ref _toolNames));

        // ── Config name lists ─────────────────────────────────────────────
        //
        // Comma-separated, case-insensitive, substring-matched against the
        // drop-prefab name and the item display name. Cached and re-parsed only
        // when the raw value changes — no per-frame allocation.
        private static string _torchRaw, _rodRaw, _spearExRaw, _bombRaw, _circletRaw, _beltRaw;

        /// <summary>
        /// Returns the cached array while the raw text is unchanged (string == compares by value),
        /// so a lookup normally costs one comparison and no allocation. Both caches start as null
        /// and NoNames, so a config entry that is still null also returns NoNames without parsing.
        /// </summary>
        private static string[] Parse(string csv, ref string cachedRaw, ref string[] cached)
        {
            if (csv == cachedRaw) return cached;
            cachedRaw = csv;
            if (string.IsNullOrEmpty(csv)) return cached = NoNames;
            // Blank entries are dropped and each entry is trimmed, e.g. " a, ,b " gives ["a",
            // "b"]; a value of only commas gives an empty array, which switches the list off.
            var parts = csv.Split(',');
            var list = new List<string>(parts.Length);
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length > 0) list.Add(t);
            }

            return cached = list.ToArray();
        }

        /// <summary>True when any listed name occurs in the item's prefab or
        /// display name; empty list = feature switched off.</summary>
        private static bool MatchesNames(ItemDrop.ItemData it, string[] names)
        {
            // An empty list never matches, so with nothing configured the name-based tests fall
            // back to their type and skill checks.
            if (names.Length == 0) return false;
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            string display = it.m_shared.m_name;
            for (int i = 0; i < names.Length; i++)
            {
                // Matching is by substring, ignoring case, against the prefab name and the shared
                // name, e.g. the entry "spear" matches a prefab named "MySpear2".
                if (prefab != null && prefab.IndexOf(names[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (display != null && display.IndexOf(names[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }

        // ── Helpers ───────────────────────────────────────────────────────

        /// <summary>A short category label for one item (diagnostics).</summary>
        public static string Describe(ItemDrop.ItemData it)
        {
            // Order decides the label because the tests overlap: a rod is also a tool, and a bomb
            // is also a weapon, so each gets the first label that fits.
            if (IsFishingRod(it)) return "rod";
            if (IsBomb(it)) return "bomb";
            if (IsRangedWeapon(it)) return "ranged";
            if (IsWeapon(it)) return "weapon";
            if (IsTool(it)) return "tool";
            if (IsAmmo(it)) return "ammo";
            if (IsConsumable(it)) return "consumable";
            if (IsShield(it)) return "shield";
            return "-";
        }

        /// <summary>Diagnostic: dump every one-handed axe and every torch /
        /// utility item in ObjectDB.</summary>
        public static void LogOneHandedAxes(ManualLogSource log)
        {
            var odb = ObjectDB.instance;
            if (odb == null) return;
            var sb = new System.Text.StringBuilder("one-handed axes in ObjectDB:\n");
            var util = new System.Text.StringBuilder("torch / utility candidates in ObjectDB (for TorchNames):\n");
            foreach (var go in odb.m_items)
            {
                var it = go != null ? go.GetComponent<ItemDrop>() : null;
                var data = it != null ? it.m_itemData : null;
                // Entries with a null object, no ItemDrop, or no shared data are skipped. The same
                // item can go into both lists.
                if (data?.m_shared == null) continue;
                if (IsOneHandedAxe(data))
                    sb.AppendLine(
                        $"  {go.name,-22} {data.m_shared.m_name,-26} chop={data.m_shared.m_damages.m_chop}");
                if (data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
                    data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
                    util.AppendLine(
                        $"  {go.name,-22} {data.m_shared.m_name,-26} type={data.m_shared.m_itemType}");
            }

            log.LogInfo(sb.ToString());
            log.LogInfo(util.ToString());
        }

        /// <summary>Diagnostic: dump every item in the player's inventory
        /// with the data points the classification uses.</summary>
        public static void LogClassification(Player player, ManualLogSource log)
        {
            var inv = player?.GetInventory();
            if (inv == null)
                return;
            var sb = new System.Text.StringBuilder("item classification:\n");
            foreach (var it in inv.GetAllItems())
            {
                if (it?.m_shared == null) continue;
                sb.AppendLine(
                    $"  {Describe(it),-7} {it.m_shared.m_name,-28} type={it.m_shared.m_itemType} " +
                    $"skill={it.m_shared.m_skillType} ammoType='{it.m_shared.m_ammoType}' " +
                    $"consumes={ConsumesItself(it)} thrownSpear={IsThrownSpear(it)} " +
                    $"pickaxeDmg={it.m_shared.m_damages.m_pickaxe} " +
                    $"buildPieces={it.m_shared.m_buildPieces != null} " +
                    $"prefab={(it.m_dropPrefab != null ? it.m_dropPrefab.name : "?")}");
            }

            log.LogInfo(sb.ToString());
        }

        public static bool IsSpear(ItemDrop.ItemData it) =>
            it.m_shared.m_skillType == Skills.SkillType.Spears;

        /// <summary>A spear whose attack consumes one copy of itself. Name
        /// exclusions let specific items stay out of the off-hand cell.</summary>
        public static bool IsThrownSpear(ItemDrop.ItemData it)
        {
            if (!IsSpear(it))
                return false;
            // An excluded spear is not a thrown spear, so it falls back to the main-hand cell if
            // it is a weapon.
            if (MatchesNames(it, Parse(Plugin.SpearExcludeNames?.Value, ref _spearExRaw, ref _spearExNames)))
                return false;
            return ConsumesItself(it);
        }

        /// <summary>True when either of the item's attacks consumes one copy of
        /// itself.</summary>
        public static bool ConsumesItself(ItemDrop.ItemData it)
        {
            var primary = it.m_shared.m_attack;
            var secondary = it.m_shared.m_secondaryAttack;
            // Either attack is enough. A null attack counts as not consuming.
            return (primary != null && primary.m_consumeItem) ||
                   (secondary != null && secondary.m_consumeItem);
        }

        /// <summary>Same kind: same item name.</summary>
        public static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            a?.m_shared != null && b?.m_shared != null &&
            a.m_shared.m_name == b.m_shared.m_name;

        /// <summary>Total count of a kind across the inventory.</summary>
        public static int CountKind(Player player, ItemDrop.ItemData like)
        {
            var inv = player?.GetInventory();
            if (inv == null || like?.m_shared == null) return 0;
            int n = 0;
            foreach (var it in inv.GetAllItems())
                if (SameKind(it, like))
                    n += it.m_stack > 0 ? it.m_stack : 1;
            return n;
        }

        /// <summary>The first item by that name, in grid order, outside the
        /// hotbar row.</summary>
        public static ItemDrop.ItemData FirstSpareOf(Player player, string name)
        {
            // Row 0 items are skipped, so this finds a replacement outside the hotbar row.
            return FirstInOrder(player, it => it.m_shared.m_name == name
                                              && !InHotbar(it));
        }

        /// <summary>The first item by that name, in grid order, that is not
        /// equipped.</summary>
        public static ItemDrop.ItemData FirstLooseOf(Player player, string name)
        {
            // Equipped copies are skipped, wherever they are in the grid.
            return FirstInOrder(player, it => it.m_shared.m_name == name
                                              && !it.m_equipped);
        }

        public static bool IsAmmo(ItemDrop.ItemData it)
        {
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        }

        public static bool IsConsumable(ItemDrop.ItemData it)
        {
            // Bombs are excluded; they are classified on their own.
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   !IsBomb(it);
        }

        public static bool IsShield(ItemDrop.ItemData it)
        {
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        public static bool InHotbar(ItemDrop.ItemData it)
        {
            return it.m_gridPos.y == 0;
        }

        /// <summary>Whether a section only takes items from the hotbar row.</summary>
        public static bool HotbarOnly(Dir dir) => dir != Dir.Ammo && dir != Dir.Down;

        /// <summary>Every item of the player's inventory for which `want`
        /// holds, in grid order.</summary>
        private static List<ItemDrop.ItemData> Gather(Player player, Func<ItemDrop.ItemData, bool> want)
        {
            var result = new List<ItemDrop.ItemData>();
            var inv = player?.GetInventory();
            if (inv == null) return result;

            foreach (var it in inv.GetAllItems())
            {
                if (it?.m_shared == null) continue;
                if (want(it)) result.Add(it);
            }

            result.Sort(ByGridPos);
            return result;
        }

        private static ItemDrop.ItemData FirstInOrder(Player player,
            Func<ItemDrop.ItemData, bool> want)
        {
            var inv = player?.GetInventory();
            if (inv == null) return null;
            ItemDrop.ItemData best = null;
            foreach (var it in inv.GetAllItems())
                if (it?.m_shared != null && want(it)
                    && (best == null || ByGridPos(it, best) < 0))
                    best = it;
            return best;
        }

        /// <summary>Every item belonging to a directional cell, in grid order;
        /// optionally only from the hotbar row. The Ammo cell follows the
        /// current weapon's ammo type.</summary>
        public static List<ItemDrop.ItemData> Collect(Player player, Dir dir, bool hotbarOnly)
        {
            var result = new List<ItemDrop.ItemData>();
            var inv = player?.GetInventory();
            if (inv == null) return result;

            // The current weapon is only looked up for the Ammo cell. Without an ammo type it is
            // cleared, and then the Ammo cell stays empty.
            var weapon = dir == Dir.Ammo ? player.GetCurrentWeapon() : null;
            if (weapon?.m_shared == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
                weapon = null;

            foreach (var it in inv.GetAllItems())
            {
                if (it?.m_shared == null) continue;
                // With hotbarOnly, only row 0 is used. Pair this with HotbarOnly(dir) to get the
                // per-cell rule.
                if (hotbarOnly && !InHotbar(it)) continue;

                bool match;
                switch (dir)
                {
                    case Dir.Up:    match = IsMainHandWeapon(it); break;
                    case Dir.Down:  match = IsTool(it); break;
                    case Dir.Left:  match = IsRangedSlot(it); break;
                    // IsConsumable excludes bombs, so they are added back here. This keeps them in
                    // the right-hand cell but out of the consumable label.
                    case Dir.Right: match = IsConsumable(it) || IsBomb(it); break;
                    case Dir.Ammo:  match = weapon != null && IsAmmoFor(it, weapon); break;
                    default:        match = false; break;
                }

                if (match) result.Add(it);
            }

            result.Sort(ByGridPos);
            return result;
        }

        /// <summary>Bow, elemental/blood magic or crossbow weapons.</summary>
        public static bool IsRangedWeapon(ItemDrop.ItemData it)
        {
            // Unlike IsOffHandWeapon, this also counts magic skills. It is only used for the
            // diagnostic label, so magic weapons still go to the main-hand cell.
            if (!IsWeapon(it)) return false;
            var skill = it.m_shared.m_skillType;
            return skill is Skills.SkillType.Bows or Skills.SkillType.ElementalMagic
                         or Skills.SkillType.BloodMagic or Skills.SkillType.Crossbows;
        }

        /// <summary>A helmet named in the CircletNames list.</summary>
        public static bool IsCirclet(ItemDrop.ItemData it)
        {
            // Only helmets are checked against the name list, so a CircletNames entry never
            // matches other gear.
            if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) return false;
            return MatchesNames(it, Parse(Plugin.CircletNames?.Value, ref _circletRaw, ref _circletNames));
        }

        /// <summary>True for any item one of the cells can show.</summary>
        public static bool OnTheDiamond(ItemDrop.ItemData it) =>
            it?.m_shared != null &&
            (IsMainHandWeapon(it) || IsRangedSlot(it) || IsTool(it) || IsConsumable(it) ||
             IsBomb(it) || IsShield(it) || IsTorchLike(it) || IsAmmo(it));

        /// <summary>A utility item named in the MegingjordNames list.</summary>
        public static bool IsMegingjord(ItemDrop.ItemData it)
        {
            // Only Utility items are checked against MegingjordNames.
            if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
            return MatchesNames(it, Parse(Plugin.MegingjordNames?.Value, ref _beltRaw, ref _beltNames));
        }

        /// <summary>Hotbar-row shields, in grid order.</summary>
        public static List<ItemDrop.ItemData>
            CollectShields(Player player) => Gather(player, HotbarShieldTest);

        public static List<ItemDrop.ItemData>
            CollectTorches(Player player) => Gather(player, TorchTest);

        public static List<ItemDrop.ItemData>
            CollectAmmoFor(Player player, ItemDrop.ItemData weapon)
        {
            // With no weapon the result is an empty list, without scanning the inventory.
            if (weapon == null)
                return new List<ItemDrop.ItemData>();
            return Gather(player, it => IsAmmoFor(it, weapon));
        }

        /// <summary>Utility items that are not torches.</summary>
        public static List<ItemDrop.ItemData>
            CollectUtility(Player player) => Gather(player, BeltTest);

        public static ItemDrop.ItemData FindMegingjord(Player player)
        {
            return FirstInOrder(player, MegingjordTest);
        }

        public static ItemDrop.ItemData FindCirclet(Player player)
        {
            return FirstInOrder(player, CircletTest);
        }

        /// <summary>
        /// The delegates are created once and stored, so each Gather or FirstInOrder call reuses
        /// them instead of allocating a new one.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData, bool> TorchTest = IsTorchLike;

        /// <summary>
        /// Torches typed as Utility or named in TorchNames are left out, so they do not show up in
        /// the utility list.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData, bool> BeltTest = it =>
            it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
            && !IsTorchLike(it);

        private static readonly Func<ItemDrop.ItemData, bool>
            HotbarShieldTest = it => IsShield(it) && InHotbar(it);

        private static readonly Func<ItemDrop.ItemData, bool> MegingjordTest = IsMegingjord;

        private static readonly Func<ItemDrop.ItemData, bool> CircletTest = IsCirclet;
    }
}
