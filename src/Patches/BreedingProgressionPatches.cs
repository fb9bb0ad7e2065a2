/*
 * Harmony patches that speed up skill experience, pregnancy and taming when a player or creature
 * is inside an active ward of a given deity and rune tier. Each patch asks WardConduitManager
 * whether the player or position is covered at the required tier. It then reads a percentage from
 * ModConfig, falling back to a built-in default when the entry is null, and turns it into a
 * multiplier. Skill experience and taming use prefixes that adjust inputs before vanilla runs.
 * Pregnancy uses a postfix that can only turn a false result into true.
 */
using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(Skills))]
public static class SkillsWardPatch
{
    // Skills.RaiseSkill is invoked whenever a player wields a weapon or performs tasks
    [HarmonyPatch("RaiseSkill")]
    [HarmonyPrefix]
    public static void RaiseSkill_Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
    {
        Player? player = __instance.GetComponent<Player>();
        if (player != null)
        {
            // Odin Tier 5: Skill experience gain +30%
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 5))
            {
                // Percent becomes a ratio: the default 30 gives 0.3, so factor is multiplied by
                // 1.3 and a raise worth 1 becomes 1.3.
                float bonusRatio = (ModConfig.OdinTier5SkillXpBonusPercent?.Value ?? 30f) / 100f;
                factor *= (1.0f + bonusRatio);
            }
        }
    }
}

[HarmonyPatch(typeof(Procreation))]
public static class ProcreationWardPatch
{
    [HarmonyPatch("IsDue")]
    [HarmonyPostfix]
    public static void IsDue_Postfix(Procreation __instance, ref bool __result)
    {
        // Only a false result is reconsidered, so this patch can bring a pregnancy forward but
        // never hold back one vanilla already reports as due.
        if (!__result && __instance != null)
        {
            // Freya Tier 1: Procreation Speed +60% (1.6x shorter pregnancy duration)
            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Freya, 1))
            {
                ZNetView? nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    // The stored value is read as DateTime ticks of the pregnancy start; 0 (the
                    // default when unset) fails the check below and nothing changes.
                    long pregnantTime = nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
                    if (pregnantTime > 0)
                    {
                        System.TimeSpan timeSpan = ZNet.instance.GetTime() - new System.DateTime(pregnantTime);
                        float speedBonus = (ModConfig.FreyaTier1ProcreationSpeedBonusPercent?.Value ?? 60f) / 100f;
                        // With the default 60 the ratio is 0.6, so a 600 s pregnancy becomes 600 /
                        // 1.6 = 375 s of elapsed game time.
                        float reducedDuration = __instance.m_pregnancyDuration / (1.0f + speedBonus);

                        if (timeSpan.TotalSeconds > reducedDuration)
                        {
                            __result = true; // Complete pregnancy progression quickly
                        }
                    }
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Tameable))]
public static class TameableWardPatch
{
    // Tameable.TamingUpdate executes on pets/animals (including tames and hungry pets)
    [HarmonyPatch("TamingUpdate")]
    [HarmonyPrefix]
    public static void TamingUpdate_Prefix(Tameable __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // Freya Tier 3: Pet Feeding & Taming acceleration +80% (time reduction x1.8)
        ZNetView? nview = __instance.GetComponent<ZNetView>();
        // Only the owner of the network object adds extra progress, and only inside a Freya ward
        // of tier 3 or higher.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || !WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Freya, 3))
        {
            return;
        }

        // Vanilla makes taming progress only while the animal is fed.
        if (!__instance.IsHungry())
        {
            float speedBonus = (ModConfig.FreyaTier3TamingSpeedBonusPercent?.Value ?? 80f) / 100f;
            // Default 80 gives 0.8, so 3 × 0.8 = 2.4 s are removed on top of vanilla's 3 s, 5.4 s
            // per update in total, which is 1.8 times vanilla's progress.
            float extraBonus = 3f * speedBonus; // Vanilla subtracts 3s per update
            if (extraBonus > 0f)
            {
                s_decreaseRemainingTime(__instance, extraBonus);
            }
        }
    }

    /// <summary>
    /// Delegate bound once to Tameable's non-public DecreaseRemainingTime, so each update calls it
    /// directly instead of looking it up by reflection.
    /// </summary>
    private static readonly System.Action<Tameable, float> s_decreaseRemainingTime =
        AccessTools.MethodDelegate<System.Action<Tameable, float>>(AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime"));
}
