using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(SE_Rested))]
public static class SERestedWardPatch
{
    [HarmonyPatch("CalculateComfortLevel", new System.Type[] { typeof(Player) })]
    [HarmonyPostfix]
    public static void CalculateComfortLevel_Postfix(Player player, ref int __result)
    {
        if (player != null)
        {
            // Freya Tier 4: Comfort score +3 points
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 4))
            {
                int extraComfort = ModConfig.FreyaTier4ComfortBonus?.Value ?? 3;
                // The bonus is added to vanilla's result with no cap here, so a comfort of 10
                // becomes 13.
                __result += extraComfort;
            }
        }
    }
}

[HarmonyPatch(typeof(InventoryGui))]
public static class InventoryGuiWardPatch
{
    // UpdateRecipe is triggered in InventoryGui loops evaluating table timers and construction
    [HarmonyPatch("UpdateRecipe")]
    [HarmonyPrefix]
    public static void UpdateRecipe_Prefix(Player player, ref float dt)
    {
        if (player != null)
        {
            // Thor Tier 4: Speeds up workbenches and forges by +60% (divide craft seconds by 1.6)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Thor, 4))
            {
                float speedBonus = (ModConfig.ThorTier4CraftingSpeedBonusPercent?.Value ?? 60f) / 100f;
                // Only a positive bonus is applied, so a zero or negative setting never slows
                // crafting.
                if (speedBonus > 0f)
                {
                    // At 60%, each second counts as 1.6, so a 3 s craft takes about 1.9 s.
                    dt *= (1.0f + speedBonus);
                }
            }
        }
    }
}
