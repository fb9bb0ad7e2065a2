/*
 * Harmony patches that change game behaviour near deity wards. Each one asks WardConduitManager
 * whether a position or a player is inside an active ward for a given deity and numeric argument.
 * Prefixes adjust arguments or skip the game method before it runs, and postfixes rewrite the
 * value it returned. The only state kept between calls is the per-creature base-speed table in the
 * MonsterAI patch and the cached taming delegate in the Tameable patch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingWards.Conduits;

namespace VikingWards.Patches
{
    [HarmonyPatch(typeof(WearNTear))]
    public static class WearNTearWardPatch
    {
        [HarmonyPatch("Damage")]
        [HarmonyPrefix]
        public static void Damage_Prefix(WearNTear __instance, ref HitData hit)
        {
            if (__instance == null || hit == null) return;

            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Thor, 1))
            {
                // HitData is a reference type, so applying armor here changes the same hit object
                // that the original Damage method then processes.
                hit.ApplyArmor(35f);
            }
        }

        [HarmonyPatch("IsWet")]
        [HarmonyPostfix]
        public static void IsWet_Postfix(WearNTear __instance, ref bool __result)
        {
            // Only a true result is turned to false, so a dry piece is never made wet by this
            // patch.
            if (__result && WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Thor, 3))
            {
                __result = false;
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
            if (__instance == null) return true;

            // Returning false from a Harmony prefix skips the original CheckWet, so no wetness
            // check runs for this fireplace on that call.
            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Thor, 3))
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(EnvMan))]
    public static class EnvManWardPatch
    {
        [HarmonyPatch("CalculateCold")]
        [HarmonyPostfix]
        public static void CalculateCold_Postfix(ref bool __result)
        {
            // These postfixes test only the local player, not the position being evaluated, so the
            // whole cold result is cleared while that player stands in a Thor ward.
            if (__result && Player.m_localPlayer != null)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(Player.m_localPlayer, DeityType.Thor, 3))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch("CalculateFreezing")]
        [HarmonyPostfix]
        public static void CalculateFreezing_Postfix(ref bool __result)
        {
            if (__result && Player.m_localPlayer != null)
            {
                // Same rule as cold: a true freezing result is dropped to false, and false is
                // never raised.
                if (WardConduitManager.IsPlayerInsideActiveWard(Player.m_localPlayer, DeityType.Thor, 3))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch("CalculateWet")]
        [HarmonyPostfix]
        public static void CalculateWet_Postfix(ref bool __result)
        {
            if (__result && Player.m_localPlayer != null)
            {
                // Wet follows the same pattern, and it uses the local player's ward state rather
                // than any other position.
                if (WardConduitManager.IsPlayerInsideActiveWard(Player.m_localPlayer, DeityType.Thor, 3))
                {
                    __result = false;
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
            if (__instance == null || hit == null) return;

            // Only fall hits are affected, and only the m_damage component is zeroed, so any other
            // damage types carried by the hit still apply.
            if (hit.m_hitType == HitData.HitType.Fall)
            {
                if (__instance is Player player && WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 3))
                {
                    hit.m_damage.m_damage = 0f;
                    return;
                }
            }
        }

        [HarmonyPatch("GetBodyArmor")]
        [HarmonyPostfix]
        public static void GetBodyArmor_Postfix(Character __instance, ref float __result)
        {
            // The 30 is added after the original armor total is computed, and non-player
            // characters are left unchanged.
            if (__instance is Player player)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 2))
                {
                    __result += 30f;
                }
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI))]
    public static class MonsterAIWardPatch
    {
        /// <summary>
        /// The table is keyed on the character without keeping it alive. StrongBox lets a float
        /// live as a reference value, and it holds the speed captured on the first slowed tick, so
        /// later ticks scale that value instead of an already reduced one.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, StrongBox<float>> s_baseSpeeds = new();

        [HarmonyPatch("UpdateAI")]
        [HarmonyPrefix]
        public static void UpdateAI_Prefix(MonsterAI __instance)
        {
            if (__instance == null) return;

            Character character = __instance.GetComponent<Character>();
            if (character == null) return;

            // Tamed creatures keep normal speed; wild ones are set to 65% of their own speed every
            // AI tick, e.g. 4 gives 2.6, and get it back outside the ward.
            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Tyr, 5) && !character.IsTamed())
            {
                character.m_speed = s_baseSpeeds.GetValue(character, c => new StrongBox<float>(c.m_speed)).Value * 0.65f;
            }
            else if (s_baseSpeeds.TryGetValue(character, out StrongBox<float> baseSpeed))
            {
                character.m_speed = baseSpeed.Value;
                // Removing the entry makes the next ward entry re-capture whatever speed the
                // creature has at that time.
                s_baseSpeeds.Remove(character);
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI))]
    public static class BaseAIWardPatch
    {
        [HarmonyPatch("CanSeeTarget", typeof(Character))]
        [HarmonyPostfix]
        public static void CanSeeTarget_Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            if (__result && target is Player player)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 2))
                {
                    float dist = Vector3.Distance(__instance.transform.position, player.transform.position);
                    float viewRange = __instance.m_viewRange;

                    // Ward targets are hidden beyond 15% of the AI's view range. For example, with
                    // a range of 30 the cutoff is 4.5, so a player at 10 is unseen and one at 4 is
                    // still seen.
                    if (dist > viewRange * 0.15f)
                    {
                        __result = false;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem))]
    public static class RandEventWardPatch
    {
        [HarmonyPatch("GetValidEventPoints")]
        [HarmonyPostfix]
        public static void GetValidEventPoints_Postfix(RandomEvent ev, List<RandEventSystem.PlayerEventData> characters, ref List<Vector3> __result)
        {
            // A null or empty result is left exactly as returned.
            if (__result == null || __result.Count == 0) return;

            List<Vector3> filtered = new List<Vector3>(__result.Count);

            foreach (var pos in __result)
            {
                if (WardConduitManager.IsPositionInsideActiveWard(pos, DeityType.Odin, 4))
                {
                    // Each point inside an Odin ward is dropped independently with a 65% chance,
                    // so about 35% survive, while points outside are always kept. If every point
                    // is dropped, the result becomes an empty list.
                    if (UnityEngine.Random.value < 0.65f)
                    {
                        continue;
                    }
                }
                filtered.Add(pos);
            }

            __result = filtered;
        }
    }

    [HarmonyPatch(typeof(Plant))]
    public static class PlantWardPatch
    {
        [HarmonyPatch("TimeSincePlanted")]
        [HarmonyPostfix]
        public static void TimeSincePlanted_Postfix(Plant __instance, ref double __result)
        {
            if (__instance == null) return;

            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 1))
            {
                // The reported time is stretched, so 100 seconds since planting reads as 135 and
                // the plant is treated as older than it is.
                __result *= 1.35;
            }
        }
    }

    [HarmonyPatch(typeof(Player))]
    public static class PlayerFoodWardPatch
    {
        [HarmonyPatch("UpdateFood")]
        [HarmonyPrefix]
        public static void UpdateFood_Prefix(Player __instance, ref float dt, bool forceUpdate)
        {
            // Forced updates pass through unchanged. Otherwise a zero dt is handed to UpdateFood,
            // so that call advances food timing by no elapsed time.
            if (forceUpdate) return;

            if (WardConduitManager.IsPlayerInsideActiveWard(__instance, DeityType.Frey, 2))
            {
                dt = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(CookingStation))]
    public static class CookingStationWardPatch
    {
        [HarmonyPatch("GetDeltaTime")]
        [HarmonyPostfix]
        public static void GetDeltaTime_Postfix(CookingStation __instance, ref float __result)
        {
            if (__instance == null) return;

            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 3))
            {
                // The returned delta is scaled by 1.6, so a 0.5 step becomes 0.8.
                __result *= 1.6f;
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
            if (__instance == null) return;

            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 3))
            {
                // The returned value is scaled by 1.6, so 1000 becomes 1600.
                __result *= 1.6;
            }
        }
    }

    [HarmonyPatch(typeof(Smelter))]
    public static class SmelterWardPatch
    {
        [HarmonyPatch("GetDeltaTime")]
        [HarmonyPostfix]
        public static void GetDeltaTime_Postfix(Smelter __instance, ref double __result)
        {
            // Smelters without a windmill reference return early, so only windmill-linked ones get
            // the doubling.
            if (__instance == null || __instance.m_windmill == null) return;

            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Frey, 4))
            {
                __result *= 2.0;
            }
        }
    }

    [HarmonyPatch(typeof(Skills))]
    public static class SkillsWardPatch
    {
        [HarmonyPatch("RaiseSkill")]
        [HarmonyPrefix]
        public static void RaiseSkill_Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player player = __instance.GetComponent<Player>();
            if (player != null && WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 5))
            {
                // The factor passed on to RaiseSkill grows by half, so 1 becomes 1.5 and 2 becomes
                // 3.
                factor *= 1.5f;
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
            // Only a false result can be raised to true. A creature that is already due is not
            // touched.
            if (!__result && __instance != null)
            {
                if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Freya, 1))
                {
                    ZNetView nview = __instance.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        // The pregnancy start is stored as DateTime ticks, and zero is read as not
                        // pregnant, which skips the check.
                        long pregnantTicks = nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0);
                        if (pregnantTicks > 0)
                        {
                            DateTime preg = new DateTime(pregnantTicks);
                            double secondsPregnant = (ZNet.instance.GetTime() - preg).TotalSeconds;
                            // Inside the ward, 40% of the duration suffices. For example, with a
                            // duration of 100 the creature counts as due after 40 seconds.
                            if (secondsPregnant > __instance.m_pregnancyDuration * 0.4f)
                            {
                                __result = true;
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
        /// <summary>
        /// The private DecreaseRemainingTime method is bound once into a delegate when the class is
        /// initialised, so each call avoids reflection.
        /// </summary>
        private static readonly System.Action<Tameable, float> s_decreaseRemainingTime =
            AccessTools.MethodDelegate<System.Action<Tameable, float>>(AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime"));

        [HarmonyPatch("TamingUpdate")]
        [HarmonyPrefix]
        public static void TamingUpdate_Prefix(Tameable __instance)
        {
            if (__instance == null) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only the owning client continues, so the extra decrease is applied by that one
            // client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            if (WardConduitManager.IsPositionInsideActiveWard(__instance.transform.position, DeityType.Freya, 3))
            {
                if (__instance.IsHungry())
                {
                    // An extra 3.0 is taken off the remaining taming time on each TamingUpdate
                    // call while hungry, on top of what the original does.
                    s_decreaseRemainingTime(__instance, 3.0f);
                }
            }
        }
    }

    [HarmonyPatch(typeof(SE_Rested))]
    public static class SERestedWardPatch
    {
        [HarmonyPatch("CalculateComfortLevel", typeof(Player))]
        [HarmonyPostfix]
        public static void CalculateComfortLevel_Postfix(Player player, ref int __result)
        {
            if (player != null)
            {
                if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 4))
                {
                    // Three is added to the comfort level the original computed, for example 5
                    // becomes 8.
                    __result += 3;
                }
            }
        }
    }
}
