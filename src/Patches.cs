using HarmonyLib;
using UnityEngine;

namespace DiamondHotbar
{
    // The guardian power is left alone while the controller says so.
    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    static class Player_StartGuardianPower_Patch
    {
        /// <summary>
        /// Returning false makes Harmony skip vanilla's StartGuardianPower for this call.
        /// </summary>
        static bool Prefix() => !DiamondController.SuppressGuardianPower();
    }

    // Vanilla holsters the hand items on its own; the controller decides whether that may
    // happen for the local player.
    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    static class Humanoid_HideHandItems_Patch
    {
        static bool Prefix(Humanoid __instance)
        {
            // Other characters are not ours: no suppression for them.
            if (__instance != Player.m_localPlayer) return true;
            return !DiamondController.SuppressAutoHolster();
        }
    }

    // Claim this frame's buttons before the player reads them.
    [HarmonyPatch(typeof(Player), "Update")]
    static class Player_Update_ClaimButtons
    {
        static void Prefix(Player __instance)
        {
            // Update runs for every Player instance; only the local one claims input.
            if (__instance != Player.m_localPlayer) return;
            DiamondController.ClaimGuardButtons();
            DiamondController.ClaimVanillaSit();
        }
    }

    // The guard buttons are claimed again before the inventory GUI reads its input.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    static class InventoryGui_Update_ClaimButtons
    {
        /// <summary>
        /// Unlike the Player patch, this has no local-player check; it runs on every InventoryGui
        /// update.
        /// </summary>
        static void Prefix() => DiamondController.ClaimGuardButtons();
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    static class Inventory_Changed_Patch
    {
        static void Postfix(Inventory __instance)
        {
            var p = Player.m_localPlayer;
            // Containers and other characters raise Changed too; only the local player's own
            // inventory invalidates the controller.
            if (p == null || __instance != p.GetInventory()) return;
            DiamondController.Invalidate();
            DiamondController.SpearsMayBeLoose(); // reconcile thrown spears' homes on next sync
        }
    }

    // Attack.ConsumeItem runs for every thrown spear. The weapon is captured in the PREFIX,
    // while it is still the thrown spear, and its hotbar slot is restocked afterwards.
    [HarmonyPatch(typeof(Attack), "ConsumeItem")]
    static class Attack_ConsumeItem_Patch
    {
        internal class Thrown { public Vector2i Pos; public string Name; }

        // ___m_character / ___m_weapon are Harmony's access to the private fields;
        // renaming the parameter would strand them.
        static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref Thrown __state)
        {
            // A ref __state must be set on every path; null tells the Postfix this throw is not
            // the local player's spear.
            __state = null;
            var p = Player.m_localPlayer;
            if (p == null || ___m_character != p) return;
            if (___m_weapon?.m_shared == null) return;
            if (!Categories.IsThrownSpear(___m_weapon)) return;
            // Grid position and name are copied out as values, so the Postfix does not need the
            // item object after it was consumed.
            __state = new Thrown { Pos = ___m_weapon.m_gridPos, Name = ___m_weapon.m_shared.m_name };
        }

        static void Postfix(Thrown __state)
        {
            // Without a controller the captured slot is not restocked.
            if (__state == null || Plugin.Controller == null) return;
            Plugin.Controller.RestockSpear(Player.m_localPlayer, __state.Pos, __state.Name);
        }
    }

    // While the controller suppresses crouching, the gamepad crouch press is reset before
    // the player controller reads it.
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    static class PlayerController_FixedUpdate_Patch
    {
        static void Prefix()
        {
            if (Plugin.SuppressVanillaCrouch == null) return;
            if (!DiamondController.SuppressCrouchNow()) return;
            if (ZInput.GetButtonDown("JoyCrouch")) ZInput.ResetButtonStatus("JoyCrouch");
        }
    }

    // Re-apply the mod's gamepad layout right after vanilla builds its own.
    [HarmonyPatch(typeof(ZInput), "UpdateGamepadInputLayout")]
    static class ZInput_UpdateGamepadInputLayout_Patch
    {
        /// <summary>
        /// As a Postfix, the mod's layout is applied last, so vanilla's rebuild does not replace
        /// it.
        /// </summary>
        static void Postfix() => Plugin.SyncGamepadLayout();
    }

    // Claim THIS frame's sit button before the radial input reads it.
    [HarmonyPatch(typeof(Player), "HandleRadialInput")]
    static class Player_HandleRadialInput_Patch
    {
        static void Prefix() => DiamondController.ClaimVanillaSit();
    }

    // Option: drop the utility item's status effect from the status list before the HUD
    // renders it. Matched BY NAME: the engine instantiates its own copy of the item's
    // status effect, so reference equality alone would never hit.
    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    static class Hud_UpdateStatusEffects_Patch
    {
        /// <summary>
        /// Harmony binds statusEffects to the original's parameter by name; renaming it breaks the
        /// binding.
        /// </summary>
        static void Prefix(System.Collections.Generic.List<StatusEffect> statusEffects)
        {
            if (Plugin.HideUtilityStatusIcon == null || !Plugin.HideUtilityStatusIcon.Value) return;
            if (statusEffects == null || statusEffects.Count == 0) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var utility = Priv.UtilityItem(p);
            // No utility item, or one without an equip status effect, leaves the list as it is.
            var purpose = utility?.m_shared?.m_equipStatusEffect;
            if (purpose == null || string.IsNullOrEmpty(purpose.m_name)) return;
            // Walking backwards, RemoveAt never shifts an unvisited entry. Every entry with the
            // matching name is removed, not only the first.
            for (int i = statusEffects.Count - 1; i >= 0; i--)
                if (statusEffects[i] != null && statusEffects[i].m_name == purpose.m_name)
                    statusEffects.RemoveAt(i);
        }
    }

    // Remember the gear the local player wore at the moment of death, before vanilla
    // handles the death.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class Player_OnDeath_Patch
    {
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Plugin.Controller == null) return;
            Plugin.Controller.RecordDeathGear(__instance);
        }
    }

    // With the option on, vanilla's hotbar use is skipped while the controller is active.
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    static class Player_UseHotbarItem_Patch
    {
        static bool Prefix()
        {
            // The option may not be bound yet; until it is, vanilla keeps its hotbar keys.
            if (Plugin.SuppressVanillaHotbarUse == null || !Plugin.SuppressVanillaHotbarUse.Value) return true;
            // False skips vanilla's UseHotbarItem, but only while the controller should be active.
            return !DiamondController.ShouldBeActive();
        }
    }
}
