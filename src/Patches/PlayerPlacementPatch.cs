/*
 * Stops a new ward from overlapping any enabled ward, both in the placement preview and when the
 * piece is actually placed. Both methods give the new ward the level-0 radius from
 * ModConfig.GetWardRadius(0). For each enabled area they compare the centre distance with the sum
 * of the two radii. Field references reach Player's non-public placement ghost and placement
 * status, and the preview writes the status so the ghost shows as blocked.
 */
using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(Player))]
public static class PlayerPlacementPatch
{
    /// <summary>
    /// Reads the placement ghost straight from Player's non-public field.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject?> _ghostRef =
        AccessTools.FieldRefAccess<Player, GameObject?>("m_placementGhost");

    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> _statusRef =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

    [HarmonyPatch("UpdatePlacementGhost")]
    [HarmonyPostfix]
    public static void UpdatePlacementGhost_Postfix(Player __instance)
    {
        // Only the local player's preview is adjusted.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        GameObject? ghost = _ghostRef(__instance);
        if (ghost == null)
        {
            return;
        }

        // Only ghosts that carry a PrivateArea, meaning wards, are checked.
        PrivateArea? ghostArea = ghost.GetComponent<PrivateArea>();
        if (ghostArea == null)
        {
            return;
        }

        Vector3 ghostPos = ghost.transform.position;
        // The ghost always uses the level-0 radius, whatever tiers the existing wards have.
        float ghostRadius = ModConfig.GetWardRadius(0);

        // Ensure visual area marker is shown for base ward
        if (ghostArea.m_areaMarker != null)
        {
            ghostArea.m_areaMarker.gameObject.SetActive(true);
            ghostArea.m_areaMarker.m_radius = ghostRadius;
        }

        bool isOverlapping = false;

        // Iterate all active wards in the world, show marker, check overlap
        var allAreas = WardConduitManager.GetAllAreas();
        foreach (PrivateArea area in allAreas)
        {
            if (area == null || !WardConduitManager.IsAreaEnabled(area))
            {
                continue;
            }

            float existingRadius = WardConduitManager.CalculateRadius(area);
            // With a ghost radius of 20 m and an existing radius of 32 m, the centres must be at
            // least 52 m apart. The test below is strict, so exactly 52 m is allowed.
            float totalMinDistance = ghostRadius + existingRadius;
            float actualDist = Vector3.Distance(ghostPos, area.transform.position);

            // Show markers for wards within 200m
            if (actualDist <= 200f)
            {
                // Markers for wards within 200 m are shown whether or not they overlap, so the
                // player can see nearby boundaries.
                area.ShowAreaMarker();
            }

            if (actualDist < totalMinDistance)
            {
                isOverlapping = true;
            }
        }

        // The status is written after vanilla's own update. Without an overlap nothing is written
        // and vanilla's status stays.
        if (isOverlapping)
        {
            _statusRef(__instance) = Player.PlacementStatus.PrivateZone;
            Piece? piece = ghost.GetComponent<Piece>();
            if (piece != null)
            {
                piece.SetInvalidPlacementHeightlight(true);
            }
        }
    }

    /// <summary>
    /// Returning false with __result false skips vanilla's placement for an overlapping ward.
    /// </summary>
    [HarmonyPatch("TryPlacePiece")]
    [HarmonyPrefix]
    public static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }

        // If this is not placing a ward, skip check
        if (piece == null || piece.GetComponent<PrivateArea>() == null)
        {
            return true;
        }

        GameObject? ghost = _ghostRef(__instance);
        if (ghost == null)
        {
            return true;
        }

        Vector3 ghostPos = ghost.transform.position;
        // Uses the same radius sum and strict distance test as the preview. The message shows the
        // required distance rounded to whole metres.
        float ghostRadius = ModConfig.GetWardRadius(0);

        var allAreas = WardConduitManager.GetAllAreas();
        foreach (PrivateArea area in allAreas)
        {
            if (area == null || !WardConduitManager.IsAreaEnabled(area))
            {
                continue;
            }

            float existingRadius = WardConduitManager.CalculateRadius(area);
            float totalMinDistance = ghostRadius + existingRadius;
            float actualDist = Vector3.Distance(ghostPos, area.transform.position);

            if (actualDist < totalMinDistance)
            {
                __instance.Message(MessageHud.MessageType.Center, $"<color=red>Cannot place ward: Must be at least {totalMinDistance:F0}m from other active wards!</color>");
                __result = false;
                return false;
            }
        }

        return true;
    }
}
