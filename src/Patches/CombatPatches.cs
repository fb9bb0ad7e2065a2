/*
 * Patches combat, weather, creature AI and raid placement according to the deity and tier of
 * nearby wards. The sanctuary checks loop over every area from WardConduitManager.GetAllAreas.
 * They skip null, disabled or non-Odin wards and test distance against CalculateRadius. The other
 * effects call IsPositionInsideActiveWard or IsPlayerInsideActiveWard with a deity and minimum
 * tier. Prefixes change HitData or creature speed before vanilla acts, and postfixes flip or scale
 * vanilla's result. MonsterAIWardPatch remembers each slowed creature's original speed in a weak
 * table, so repeated slowing never compounds and leaving the ward restores it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.Conduits;

namespace VikingWards.Patches;

[HarmonyPatch(typeof(WearNTear))]
public static class WearNTearWardPatch
{
    [HarmonyPatch("Damage")]
    [HarmonyPrefix]
    public static void Damage_Prefix(WearNTear __instance, ref HitData hit)
    {
        if (__instance == null || hit == null)
        {
            return;
        }

        Vector3 pos = __instance.transform.position;

        // 1. Odin Level 0: PvP Sanctuary
        if (ModConfig.OdinLevel0PvPSanctuary?.Value ?? true)
        {
            // Only damage from a player counts for the sanctuary; damage from creatures or without
            // an attacker goes straight to the Thor armor step.
            if (hit.GetAttacker() is Player attacker)
            {
                var allAreas = WardConduitManager.GetAllAreas();
                foreach (PrivateArea area in allAreas)
                {
                    if (area == null || !WardConduitManager.IsAreaEnabled(area) || WardConduitManager.GetActiveGod(area) != DeityType.Odin)
                    {
                        continue;
                    }

                    float radius = WardConduitManager.CalculateRadius(area);
                    // The structure's position is measured, and the boundary is inclusive: a piece
                    // exactly at the radius is covered.
                    if (Vector3.Distance(pos, area.transform.position) <= radius)
                    {
                        // An attacker not permitted in any covering Odin ward has the whole damage
                        // set cleared. The early return also skips the Thor armor step, which has
                        // nothing left to reduce.
                        if (!WardConduitManager.IsPlayerPermitted(area, attacker.GetPlayerID()))
                        {
                            // Zero out all piece damage for unauthorized PvP
                            hit.m_damage = default;
                            return;
                        }
                    }
                }
            }
        }

        // 2. Thor Tier 1: Structural armor applied through shared ward math
        if (WardConduitManager.IsPositionInsideActiveWard(pos, DeityType.Thor, 1))
        {
            // The configured value goes to vanilla's HitData.ApplyArmor; a value of 0 or less
            // skips armor entirely.
            float armorReduction = ModConfig.ThorTier1PieceArmor?.Value ?? 35f;
            if (armorReduction > 0f)
            {
                hit.ApplyArmor(armorReduction);
            }
        }
    }

    [HarmonyPatch("IsWet")]
    [HarmonyPostfix]
    public static void IsWet_Postfix(WearNTear __instance, ref bool __result)
    {
        // Only a wet result is overridden; a dry result is never made wet.
        if (__result)
        {
            // Thor Tier 3: Dry pieces and room
            if ((ModConfig.ThorTier3WeatherImmunity?.Value ?? true) && WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Thor, 3))
            {
                __result = false;
            }
        }
    }
}

[HarmonyPatch(typeof(Fireplace))]
public static class FireplaceWardPatch
{
    [HarmonyPatch("CheckWet")]
    [HarmonyPrefix]
    public static bool CheckWet_Prefix(Fireplace __instance)
    {
        if (__instance == null)
        {
            return true;
        }

        // Thor Tier 3: Dry hearth and room (suppress wetting check)
        if ((ModConfig.ThorTier3WeatherImmunity?.Value ?? true) && WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Thor, 3))
        {
            // Returning false from a Harmony prefix skips the original CheckWet for this call.
            return false; // Skip the wet check
        }

        return true;
    }
}

// Cold and freezing protection
[HarmonyPatch(typeof(EnvMan))]
public static class EnvManWardPatch
{
    [HarmonyPatch("CalculateCold")]
    [HarmonyPostfix]
    public static void CalculateCold_Postfix(ref bool __result)
    {
        // These EnvMan postfixes have no instance to locate, so coverage is judged by where the
        // local player stands. With no local player, vanilla's result stands.
        if (__result)
        {
            if ((ModConfig.ThorTier3WeatherImmunity?.Value ?? true) && Player.m_localPlayer != null)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(Player.m_localPlayer, DeityType.Thor, 3))
                {
                    __result = false; // Disable cold comfort/status
                }
            }
        }
    }

    [HarmonyPatch("CalculateFreezing")]
    [HarmonyPostfix]
    public static void CalculateFreezing_Postfix(ref bool __result)
    {
        if (__result)
        {
            if ((ModConfig.ThorTier3WeatherImmunity?.Value ?? true) && Player.m_localPlayer != null)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(Player.m_localPlayer, DeityType.Thor, 3))
                {
                    __result = false; // Disable freezing comfort/status
                }
            }
        }
    }

    [HarmonyPatch("CalculateWet")]
    [HarmonyPostfix]
    public static void CalculateWet_Postfix(ref bool __result)
    {
        if (__result)
        {
            if ((ModConfig.ThorTier3WeatherImmunity?.Value ?? true) && Player.m_localPlayer != null)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(Player.m_localPlayer, DeityType.Thor, 3))
                {
                    __result = false; // Disable wet comfort/status
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Character))]
public static class CharacterWardPatch
{
    [HarmonyPatch("Damage")]
    [HarmonyPrefix]
    public static void Damage_Prefix(Character __instance, HitData hit)
    {
        if (__instance == null || hit == null)
        {
            return;
        }

        // 1. Odin Level 0: PvP Sanctuary (Zero player projectile and hit damage for unauthorized attackers)
        if (__instance is Player playerTarget)
        {
            if (ModConfig.OdinLevel0PvPSanctuary?.Value ?? true)
            {
                if (hit.GetAttacker() is Player attacker && attacker != playerTarget)
                {
                    var allAreas = WardConduitManager.GetAllAreas();
                    foreach (PrivateArea area in allAreas)
                    {
                        if (area == null || !WardConduitManager.IsAreaEnabled(area) || WardConduitManager.GetActiveGod(area) != DeityType.Odin)
                        {
                            continue;
                        }

                        float radius = WardConduitManager.CalculateRadius(area);
                        // The victim's position decides coverage. Damage is blocked only when the
                        // victim is permitted and the attacker is not in that same ward; otherwise
                        // the loop goes on to the next ward.
                        if (Vector3.Distance(playerTarget.transform.position, area.transform.position) <= radius)
                        {
                            // Block if the victim is permitted and the attacker is not
                            if (WardConduitManager.IsPlayerPermitted(area, playerTarget.GetPlayerID()) && !WardConduitManager.IsPlayerPermitted(area, attacker.GetPlayerID()))
                            {
                                // Fully nullify damage payload
                                hit.m_damage = default;
                                return;
                            }
                        }
                    }
                }
            }
        }

        // 2. Odin Tier 3: Fall Damage Mitigation
        if (hit.m_hitType == HitData.HitType.Fall)
        {
            // Default 50 gives a ratio of 0.5, halving fall damage. Clamp01 keeps the ratio
            // between 0 and 1, so a configured 150 removes fall damage and a negative value
            // changes nothing. Only the m_damage component of the damage set is scaled.
            if (__instance is Player player && WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 3))
            {
                float ratio = Mathf.Clamp01((ModConfig.OdinTier3FallDamageReductionPercent?.Value ?? 50f) / 100f);
                hit.m_damage.m_damage *= (1.0f - ratio);
            }
        }
    }

    [HarmonyPatch("GetBodyArmor")]
    [HarmonyPostfix]
    public static void GetBodyArmor_Postfix(Character __instance, ref float __result)
    {
        // Tyr Tier 2: +25 Body Armor inside the central hall
        if (__instance is Player player)
        {
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 2))
            {
                // The bonus is added flat after vanilla has computed the armor, so with the
                // default a body armor of 40 becomes 65.
                float bonus = ModConfig.TyrTier2BodyArmor?.Value ?? 25f;
                __result += bonus;
            }
        }
    }
}

// Tyr L5 Hostile Snarl: MonsterAI baseline movement speed penalty
[HarmonyPatch(typeof(MonsterAI))]
public static class MonsterAIWardPatch
{
    /// <summary>Each slowed creature's own speed, taken before its first slowdown.</summary>
    private static readonly ConditionalWeakTable<Character, StrongBox<float>> s_baseSpeeds = new();

    [HarmonyPatch("UpdateAI")]
    [HarmonyPrefix]
    public static void UpdateAI_Prefix(MonsterAI __instance)
    {
        if (__instance == null)
        {
            return;
        }

        Character? character = __instance.GetComponent<Character>();
        if (character == null)
        {
            return;
        }

        // Tyr Level 5: Snarl/Battle Fury (Enemies operate 35% slower inside hall)
        if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Tyr, 5))
        {
            // Tamed creatures skip the slowdown and fall through to the restore branch below.
            if (!character.IsTamed())
            {
                // GetValue stores m_speed only the first time it sees a creature. Later updates
                // multiply that stored value rather than the already reduced speed. The weak table
                // does not keep a destroyed creature alive.
                float penalty = Mathf.Clamp01((ModConfig.TyrTier5EnemySlowPercent?.Value ?? 35f) / 100f);
                // Speed is recomputed from the creature's own speed on every AI update. With 35%,
                // a speed of 4 gives 2.6.
                character.m_speed = s_baseSpeeds.GetValue(character, c => new StrongBox<float>(c.m_speed)).Value * (1.0f - penalty);
                return;
            }
        }

        // Outside the ward, or once tamed, the creature gets its own speed back.
        if (s_baseSpeeds.TryGetValue(character, out StrongBox<float>? baseSpeed))
        {
            // Restoring the speed and dropping the entry means a later re-entry captures the
            // creature's speed afresh.
            character.m_speed = baseSpeed.Value;
            s_baseSpeeds.Remove(character);
        }
    }
}

// Odin Level 2: Creature Detection/Vision Radius reduction
[HarmonyPatch(typeof(BaseAI))]
public static class BaseAIWardPatch
{
    [HarmonyPatch("CanSeeTarget", typeof(Character))]
    [HarmonyPostfix]
    public static void CanSeeTarget_Postfix(BaseAI __instance, Character target, ref bool __result)
    {
        // Only a true result is narrowed; the patch never makes a hidden target visible.
        if (__result)
        {
            // Odin Level 2: Lower nearby creature aggro detection radius
            if (target is Player player && WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 2))
            {
                float dist = Vector3.Distance(__instance.transform.position, player.transform.position);
                // With a view range of 30 m and the default 50%, the range becomes 15 m. A player
                // inside the ward at 20 m is then reported as not seen.
                float baseRange = __instance.m_viewRange;
                float penaltyRatio = Mathf.Clamp01((ModConfig.OdinTier2DetectionReductionPercent?.Value ?? 50f) / 100f);
                float reducedRange = baseRange * (1.0f - penaltyRatio);

                if (dist > reducedRange)
                {
                    __result = false;
                }
            }
        }
    }
}

// Odin Level 4: Density-based Raid Suppression
[HarmonyPatch(typeof(RandEventSystem))]
public static class RandEventWardPatch
{
    [HarmonyPatch("GetValidEventPoints")]
    [HarmonyPostfix]
    public static void GetValidEventPoints_Postfix(RandomEvent ev, List<RandEventSystem.PlayerEventData> characters, ref List<Vector3> __result)
    {
        // A null or empty list is left as it is.
        if (__result == null || __result.Count == 0)
        {
            return;
        }

        // Odin Level 4: Randomly drop raid points that lie inside the ward radius
        List<Vector3> validPoints = new List<Vector3>(__result.Count);
        foreach (Vector3 pt in __result)
        {
            if (WardConduitManager.IsPositionInsideActiveWard(pt, DeityType.Odin, 4))
            {
                // Each point inside an Odin tier-4 ward is dropped on its own random draw. With
                // the default ratio of 0.5 about half are dropped, and a ratio of 0 keeps every
                // point.
                float ratio = Mathf.Clamp01((ModConfig.OdinTier4RaidReductionPercent?.Value ?? 50f) / 100f);
                if (UnityEngine.Random.value < ratio)
                {
                    continue; // Filtered
                }
            }
            validPoints.Add(pt);
        }

        // A new list replaces vanilla's result; points that are kept stay in their original order.
        __result = validPoints;
    }
}
