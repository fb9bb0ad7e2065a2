/*
 * Hooks the ward's lifecycle and interaction. On Awake and after each UpdateStatus,
 * WardConduitManager reapplies the ward's visual and radius. UpdateStatus also refreshes the local
 * player's stats through WardStatSyncService. Hover text gains the deity, unlocked rune count and
 * radius. Shift with use opens WardSlateDialog instead of vanilla's interaction, and enabling a
 * ward is refused when it would overlap another active ward.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;
using VikingWards.Effects;
using VikingWards.UI;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(PrivateArea))]
public static class PrivateAreaPatch
{
    [HarmonyPatch("Awake")]
    [HarmonyPostfix]
    public static void Awake_Postfix(PrivateArea __instance)
    {
        WardConduitManager.SyncPieceResources(__instance);
        WardConduitManager.ApplyVisualAndRadius(__instance);
    }

    [HarmonyPatch("GetHoverText")]
    [HarmonyPostfix]
    public static void GetHoverText_Postfix(PrivateArea __instance, ref string __result)
    {
        if (__instance == null)
        {
            return;
        }

        DeityType deity = WardConduitManager.GetActiveGod(__instance);
        int unlocked = WardConduitManager.GetUnlockedCountForDeity(__instance, deity);
        float radius = WardConduitManager.CalculateRadius(__instance);

        StringBuilder sb = new StringBuilder(__result);
        sb.AppendLine();
        sb.AppendLine();

        // A ward with no deity shows as unconsecrated, without rune count or radius.
        if (deity == DeityType.None)
        {
            sb.AppendLine("<color=#A0A0A0>Divine Conduit: Unconsecrated</color>");
        }
        else
        {
            string hexColor = ColorUtility.ToHtmlStringRGB(ModConfig.GetDeityColor(deity));
            string baseline = ModConfig.GetDeityBaselineDescription(deity);

            // Renders for example "Patron Deity: Thor (Runes: 3/5 | Radius: 40m)"; the denominator
            // is fixed at 5.
            sb.AppendLine($"<color=#{hexColor}>Patron Deity: {deity} (Runes: {unlocked}/5 | Radius: {radius:F0}m)</color>");
            sb.AppendLine($"<color=#{hexColor}>Baseline Blessing: {baseline}</color>");
        }

        // Localize replaces $KEY_Use with the bound use key.
        sb.Append(Localization.instance.Localize("[<color=yellow><b>Left Shift + $KEY_Use</b></color>] Commune with the Gods"));
        __result = sb.ToString();
    }

    [HarmonyPatch("Interact")]
    [HarmonyPrefix]
    public static bool Interact_Prefix(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
    {
        // Let vanilla handle hold events
        if (hold)
        {
            // Held use is left to vanilla.
            return true;
        }

        // Check Shift to open slate
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            // Either Shift key opens the slate, but only for a Player; other humanoids fall
            // through to vanilla.
            if (human is Player player)
            {
                WardSlateDialog.Open(__instance, player);
                __result = true;
                return false; // Skip vanilla
            }
        }

        return true; // Continue to vanilla logic
    }

    [HarmonyPatch("SetEnabled")]
    [HarmonyPrefix]
    public static bool SetEnabled_Prefix(PrivateArea __instance, bool enabled)
    {
        // Only enabling is checked; disabling always reaches vanilla. On overlap, returning false
        // skips the original SetEnabled.
        if (enabled)
        {
            if (WardConduitManager.CheckOverlapWithOtherActiveWards(__instance))
            {
                if (Player.m_localPlayer != null)
                {
                    // The message goes to the local player when one exists, whoever triggered the
                    // call.
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cannot activate ward: Divine boundary overlaps another active ward!");
                }
                return false;
            }
        }
        return true;
    }

    [HarmonyPatch("UpdateStatus")]
    [HarmonyPostfix]
    public static void UpdateStatus_Postfix(PrivateArea __instance)
    {
        // Reapplied on every status update, so radius and visuals follow any change to the ward.
        WardConduitManager.ApplyVisualAndRadius(__instance);

        // Sync status immediately when wards are grown or modified
        if (Player.m_localPlayer != null)
        {
            WardStatSyncService.UpdatePlayerStats(Player.m_localPlayer);
        }
    }
}
