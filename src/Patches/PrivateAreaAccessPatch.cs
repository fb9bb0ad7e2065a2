/*
 * Narrows PrivateArea.CheckAccess so the local player is refused inside enabled Odin wards that do
 * not permit them, even after vanilla granted access. It only turns true into false.
 */
using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(PrivateArea))]
public static class PrivateAreaAccessPatch
{
    [HarmonyPatch("CheckAccess")]
    [HarmonyPostfix]
    public static void CheckAccess_Postfix(Vector3 point, float radius, bool flash, bool wardCheck, ref bool __result)
    {
        if (__result)
        {
            if (ModConfig.OdinLevel0PvPSanctuary?.Value ?? true)
            {
                if (Player.m_localPlayer != null)
                {
                    var allAreas = WardConduitManager.GetAllAreas();
                    foreach (PrivateArea area in allAreas)
                    {
                        if (area == null || !WardConduitManager.IsAreaEnabled(area) || WardConduitManager.GetActiveGod(area) != DeityType.Odin)
                        {
                            continue;
                        }

                        float areaRadius = WardConduitManager.CalculateRadius(area);
                        // The radius of the checked region is added, so a region whose edge
                        // reaches the ward boundary counts as inside.
                        if (Vector3.Distance(point, area.transform.position) <= areaRadius + radius)
                        {
                            // Permission is always tested for the local player, whatever triggered
                            // the check.
                            if (!WardConduitManager.IsPlayerPermitted(area, Player.m_localPlayer.GetPlayerID()))
                            {
                                if (flash)
                                {
                                    // The shield flashes only when the caller asked for it.
                                    s_flashShield(area, false);
                                }
                                __result = false;
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Delegate bound once to PrivateArea's non-public FlashShield.
    /// </summary>
    private static readonly System.Action<PrivateArea, bool> s_flashShield =
        AccessTools.MethodDelegate<System.Action<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "FlashShield"));
}
