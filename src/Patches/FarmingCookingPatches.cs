using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(Plant))]
public static class PlantWardPatch
{
    // Plant represents growing crops, trees, and saplings. TimeSincePlanted is evaluated during growth update checks.
    [HarmonyPatch("TimeSincePlanted")]
    [HarmonyPostfix]
    public static void TimeSincePlanted_Postfix(Plant __instance, ref double __result)
    {
        if (__instance == null)
        {
            return;
        }

        // Frey Tier 1: Crop/tree growth speed bonus
        if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 1))
        {
            float speedBonus = (ModConfig.FreyTier1CropGrowthSpeedBonusPercent?.Value ?? 50f) / 100f;
            // This scales the reported elapsed time, not the growth time. At 50%, a plant planted
            // 1000 s ago reports 1500 s. Unlike the other percentages, this value is not clamped.
            __result *= (1.0 + speedBonus);
        }
    }
}

[HarmonyPatch(typeof(Player))]
public static class PlayerFoodWardPatch
{
    // UpdateFood is called by Vanilla for client-side evaluation of stamina/hp regens and decay timers
    [HarmonyPatch("UpdateFood")]
    [HarmonyPrefix]
    public static void UpdateFood_Prefix(Player __instance, ref float dt, bool forceUpdate)
    {
        // Forced updates pass through unchanged.
        if (forceUpdate)
        {
            return;
        }

        // Frey Tier 2: Active full food buff duration freeze
        if ((ModConfig.FreyTier2FoodFreeze?.Value ?? true) && WardConduitManager.IsPlayerInsideActiveWard(__instance, DeityType.Frey, 2))
        {
            dt = 0f; // Timers on food items do not subtract down!
            return;
        }

        // Frey Level 0: Reduce Food Depletion Rate by 50%
        if (WardConduitManager.IsPlayerInsideActiveWard(__instance, DeityType.Frey, 0))
        {
            float drainReduction = Mathf.Clamp01((ModConfig.FreyLevel0FoodDrainReductionPercent?.Value ?? 50f) / 100f);
            // At 50%, dt is halved, so food lasts twice as long while inside.
            dt *= (1.0f - drainReduction);
        }
    }
}

[HarmonyPatch(typeof(CookingStation))]
public static class CookingStationWardPatch
{
    // Scale GetDeltaTime to speed up cooking timers
    [HarmonyPatch("GetDeltaTime")]
    [HarmonyPostfix]
    public static void GetDeltaTime_Postfix(CookingStation __instance, ref float __result)
    {
        if (__instance == null)
        {
            return;
        }

        // Frey Tier 3: Cooking Speed buff (60%)
        if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 3))
        {
            float speedBonus = (ModConfig.FreyTier3CookingSpeedBonusPercent?.Value ?? 60f) / 100f;
            // At 60%, every tick counts 1.6 times.
            __result *= (1.0f + speedBonus);
        }
    }
}

[HarmonyPatch(typeof(Fermenter))]
public static class FermenterWardPatch
{
    [HarmonyPatch("GetFermentationTime")]
    [HarmonyPostfix]
    public static void GetFermentationTime_Postfix(Fermenter __instance, ref double __result)
    {
        if (__instance == null)
        {
            return;
        }

        // Frey Tier 3: Speeds up fermenters (60%)
        if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 3))
        {
            float speedBonus = (ModConfig.FreyTier3CookingSpeedBonusPercent?.Value ?? 60f) / 100f;
            // The returned value is multiplied by 1 + bonus, so at 60% a value of 100 becomes 160.
            __result *= (1.0 + speedBonus);
        }
    }
}

[HarmonyPatch(typeof(Smelter))]
public static class SmelterWardPatch
{
    // Smelter base GetDeltaTime tick resolver for calculation of ore conversions & windmill integration
    [HarmonyPatch("GetDeltaTime")]
    [HarmonyPostfix]
    public static void GetDeltaTime_Postfix(Smelter __instance, ref double __result)
    {
        // Only smelters linked to a windmill are affected.
        if (__instance == null || __instance.m_windmill == null)
        {
            return;
        }

        // Frey Tier 4: Speed up Windmills and connected Ore Extractors by +100% (2x Speed)
        if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 4))
        {
            float windmillBonus = (ModConfig.FreyTier4WindmillSpeedBonusPercent?.Value ?? 100f) / 100f;
            // At 100%, the delta doubles.
            __result *= (1.0 + windmillBonus);
        }
    }
}
