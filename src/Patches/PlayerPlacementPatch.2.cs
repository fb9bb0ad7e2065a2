using HarmonyLib;
using UnityEngine;
using VikingWards.Conduits;
using VikingWards.Configuration;

namespace VikingWards.Patches
{
    /// <summary>
    /// Placement-side half of the overlap rule: the ghost is tinted and the build is refused when
    /// its radius plus any enabled ward's radius exceeds the distance between them.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    public static class PlayerPlacementPatch
    {
        /// <summary>
        /// Field refs read and write the private ghost and placement status without reflection per
        /// frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> _ghostRef = 
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> _statusRef = 
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

        [HarmonyPatch("UpdatePlacementGhost")]
        [HarmonyPostfix]
        public static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            // Only the local player has a ghost worth judging; remote players run their own check.
            if (__instance != Player.m_localPlayer) return;

            GameObject ghost = _ghostRef(__instance);
            if (ghost == null) return;

            PrivateArea ghostArea = ghost.GetComponent<PrivateArea>();
            if (ghostArea == null) return;

            Vector3 ghostPos = ghost.transform.position;
            // Called without a rune count, so with DynamicRadius on a fresh ward is sized for zero
            // runes (32m).
            float ghostRadius = ModConfig.GetWardRadius(); // Ghost is a base placement ward

            if (ghostArea.m_areaMarker != null)
            {
                // Forces the ghost's radius ring on so the builder sees the configured size, not
                // the prefab's.
                ghostArea.m_areaMarker.gameObject.SetActive(true);
                ghostArea.m_areaMarker.m_radius = ghostRadius;
            }

            bool overlaps = false;

            foreach (PrivateArea existing in WardConduitManager.GetAllAreas())
            {
                if (existing == null) continue;
                // Disabled wards never block, matching the SetEnabled check that only guards
                // switching on.
                if (!WardConduitManager.IsAreaEnabled(existing)) continue;

                float existingRadius = WardConduitManager.CalculateRadius(existing);
                // Two circles overlap when centres are closer than the radius sum, e.g. 45m + 50m
                // needs at least 95m apart.
                float totalMinDist = ghostRadius + existingRadius;
                float dist = Vector3.Distance(ghostPos, existing.transform.position);

                // Neighbouring wards within 200m show their rings so the builder can see what
                // blocks the spot.
                if (dist <= 200f)
                {
                    existing.ShowAreaMarker();
                }

                if (dist < totalMinDist)
                {
                    overlaps = true;
                }
            }

            if (overlaps)
            {
                // PrivateZone is reused as the status so the game's own code refuses the
                // placement.
                _statusRef(__instance) = Player.PlacementStatus.PrivateZone;

                Piece piece = ghost.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.SetInvalidPlacementHeightlight(true);
                }
            }
        }

        [HarmonyPatch("TryPlacePiece")]
        [HarmonyPrefix]
        public static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Same gate as the ghost check so both use the same local-only rule.
            if (__instance != Player.m_localPlayer) return true;
            // Non-ward pieces pass through untouched.
            if (piece == null || piece.GetComponent<PrivateArea>() == null) return true;

            GameObject ghost = _ghostRef(__instance);
            if (ghost == null) return true;

            Vector3 targetPos = ghost.transform.position;
            float radius = ModConfig.GetWardRadius();

            foreach (PrivateArea existing in WardConduitManager.GetAllAreas())
            {
                if (existing == null) continue;
                if (!WardConduitManager.IsAreaEnabled(existing)) continue;

                float existingRadius = WardConduitManager.CalculateRadius(existing);
                float totalMinDist = radius + existingRadius;

                if (Vector3.Distance(targetPos, existing.transform.position) < totalMinDist)
                {
                    // The message rounds to whole metres; the test itself uses the exact float
                    // sum.
                    __instance.Message(MessageHud.MessageType.Center, 
                        $"<color=red>Cannot place ward: Must be at least {totalMinDist:F0}m from other active wards!</color>");
                    __result = false;
                    // Skipping the original with false in __result stops the piece being built.
                    return false;
                }
            }

            return true;
        }
    }
}
