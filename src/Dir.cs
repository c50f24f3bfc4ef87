/*
 * Declares Dir, which holds Up, Down, Left and Right, plus Ammo.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DiamondHotbar
{
    public enum Dir { Up, Down, Left, Right, Ammo }
}
