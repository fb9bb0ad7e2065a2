using HarmonyLib;
using UnityEngine;
using System.Text;
using VikingWards.Conduits;
using VikingWards.UI;
using VikingWards.Configuration;

namespace VikingWards.Patches
{
    /// <summary>
    /// Hooks the game's ward so each ward keeps its deity, runes and radius in step.
    /// </summary>
    [HarmonyPatch(typeof(PrivateArea))]
    public static class PrivateAreaPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(PrivateArea __instance)
        {
            // Resources are synced before the radius is applied.
            WardConduitManager.SyncPieceResources(__instance);
            WardConduitManager.ApplyVisualAndRadius(__instance);
        }

        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        public static void GetHoverText_Postfix(PrivateArea __instance, ref string __result)
        {
            if (__instance == null) return;

            DeityType deity = WardConduitManager.GetActiveGod(__instance);
            // For DeityType.None the count is read but only shown for a consecrated ward.
            int unlockedNodes = WardConduitManager.GetUnlockedCountForDeity(__instance, deity);
            float radius = WardConduitManager.CalculateRadius(__instance);

            StringBuilder sb = new StringBuilder(__result);
            sb.AppendLine();
            sb.AppendLine();

            if (deity == DeityType.None)
            {
                sb.AppendLine("<color=#A0A0A0>Divine Conduit: Unconsecrated</color>");
            }
            else
            {
                string colorHex = ColorUtility.ToHtmlStringRGB(ModConfig.GetDeityColor(deity));
                sb.AppendLine($"<color=#{colorHex}>Patron Deity: {deity} (Runes: {unlockedNodes}/5 | Radius: {radius:F0}m)</color>");
            }

            // $KEY_Use is resolved by Localization to the player's bound use key.
            sb.Append(Localization.instance.Localize("[<color=yellow><b>Left Shift + $KEY_Use</b></color>] Commune with the Gods"));
            __result = sb.ToString();
        }

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static bool Interact_Prefix(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Held use is left to the game, so only a single press can open the dialog.
            if (hold) return true;

            // Either Shift opens the dialog; plain use still toggles the ward as usual.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (human is Player player)
                {
                    WardSlateDialog.Open(__instance, player);
                    __result = true;
                    // Returning false skips the game's toggle while __result reports the
                    // interaction as handled.
                    return false;
                }
            }

            return true;
        }

        [HarmonyPatch("SetEnabled")]
        [HarmonyPrefix]
        public static bool SetEnabled_Prefix(PrivateArea __instance, bool enabled)
        {
            // Only switching on is blocked; switching off always passes so overlapping wards can
            // still be disabled.
            if (enabled)
            {
                if (WardConduitManager.CheckOverlapWithOtherActiveWards(__instance))
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                            "Cannot activate ward: Divine boundary overlaps another active ward!");
                    }
                    // Skipping the original leaves the ward off.
                    return false;
                }
            }

            return true;
        }

        [HarmonyPatch("UpdateStatus")]
        [HarmonyPostfix]
        public static void UpdateStatus_Postfix(PrivateArea __instance)
        {
            // Any status change may change radius, so visuals and the local player's stats are
            // refreshed together.
            WardConduitManager.ApplyVisualAndRadius(__instance);

            if (Player.m_localPlayer != null)
            {
                Effects.WardStatSyncService.UpdatePlayerStats(Player.m_localPlayer);
            }
        }
    }
}
