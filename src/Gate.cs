/*
 * Keeps tracked items (flags and Hildir chests) out of every inventory but the local player's and
 * the team chests'. A tracked item offered anywhere else is refused and stays where it was. The
 * mod's own moves raise Bypass and loads of stored chest data raise LoadDepth; while either is
 * above zero every item passes.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace CaptureTheFlag;

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem))]
internal static class Gate
{
    internal static int Bypass;
    internal static int LoadDepth;

    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (Bypass > 0 || LoadDepth > 0 || !ItemIds.IsTracked(item) || Allowed(__instance)) return true;
        __result = false;
        return false;
    }

    private static bool Allowed(Inventory inv)
    {
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetInventory() == inv) return true;
        foreach (KeyValuePair<Container, Side> kv in TeamChests.All)
        {
            if (kv.Key != null && kv.Key.GetInventory() == inv) return true;
        }
        return false;
    }
}
