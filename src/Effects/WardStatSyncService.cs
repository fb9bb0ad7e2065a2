/*
 * Builds the full set of ward-granted stat modifiers for one player and hands it to
 * CharacterStatManager in a single call keyed by OwnerKey. UpdatePlayerStats asks
 * WardConduitManager, once per deity and tier pair, whether the player stands inside an active
 * ward of that kind. The twelve checks are independent, so any number of them can contribute in
 * the same call. Each matching check reads its amount from ModConfig, falling back to a built-in
 * default when the config entry is null, and skips the modifier when the amount is zero or
 * negative. Percentages become fractions before use, while carry weight and on-kill values pass
 * through as flat amounts.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Stats;
using VikingWards.Conduits;
using VikingWards.Configuration;

namespace VikingWards.Effects
{
    /// <summary>
    /// Applies stat modifiers granted by the active wards a player is standing in.
    /// </summary>
    public static class WardStatSyncService
    {
        /// <summary>The unique owner key linking all VikingWards modifications.</summary>
        public const string OwnerKey = "VikingWards";

        /// <summary>
        /// Checks the active wards around the specified player and replaces
        /// the player's ward stat modifiers with the matching set.
        /// </summary>
        /// <param name="player">Player to evaluate.</param>
        public static void UpdatePlayerStats(Player player)
        {
            // A null player returns before CharacterStatManager is called, so whatever is held
            // under OwnerKey for anyone is left untouched.
            if (player == null) return;

            // Starts empty on every call; if no ward matches, this empty list is still what gets
            // passed to ReplaceModifiersByOwner at the end.
            var mods = new List<StatModifier>();

            // 1. Check Odin Wards (Wisdom Tier 1)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Odin, 1))
            {
                // The fallback covers only a null config entry. A bound entry set to 0 does not
                // fall back to 15; it fails the check below and suppresses the modifier.
                float staminaPercent = ModConfig.OdinTier1StaminaRegenPercent?.Value ?? 15f;
                if (staminaPercent > 0)
                {
                    // The configured percent is divided by 100, so the default 15 becomes an
                    // Increased modifier of 0.15.
                    mods.Add(StatModifier.Increased(CharacterStats.StaminaRegen, staminaPercent / 100f, "Odin Wisdom Stamina", owner: OwnerKey));
                }

                float eitrPercent = ModConfig.OdinTier1EitrRegenPercent?.Value ?? 15f;
                if (eitrPercent > 0)
                {
                    mods.Add(StatModifier.Increased(CharacterStats.EitrRegen, eitrPercent / 100f, "Odin Wisdom Eitr", owner: OwnerKey));
                }
            }

            // 2. Check Thor Wards (Vigor Tier 0)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Thor, 0))
            {
                // Unlike the percentage settings, this value is used unscaled: the default 75 is
                // added as a flat 75 to MaxCarryWeight.
                float vigorWeight = ModConfig.ThorLevel0MaxCarryWeight?.Value ?? 75f;
                if (vigorWeight > 0)
                {
                    mods.Add(StatModifier.Flat(CharacterStats.MaxCarryWeight, vigorWeight, "Thor Vigor", owner: OwnerKey));
                }
            }

            // 3. Check Thor Wards (Charged Stride Tier 2)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Thor, 2))
            {
                float speedPercent = ModConfig.ThorTier2MoveSpeedBonusPercent?.Value ?? 20f;
                if (speedPercent > 0)
                {
                    // One fraction feeds both run and jog speed, so the default 20 gives 0.2 to
                    // each. Both entries share the same source label.
                    float mult = speedPercent / 100f;
                    mods.Add(StatModifier.Increased(CharacterStats.RunSpeed, mult, "Thor Charged Stride", owner: OwnerKey));
                    mods.Add(StatModifier.Increased(CharacterStats.JogSpeed, mult, "Thor Charged Stride", owner: OwnerKey));
                }
            }

            // 4. Check Thor Wards (Forge of Thrudvang Tier 5)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Thor, 5))
            {
                float refundPercent = ModConfig.ThorTier5CraftingRefundPercent?.Value ?? 25f;
                if (refundPercent > 0)
                {
                    // The default 25 becomes 0.25 on CraftingYield.
                    mods.Add(StatModifier.Increased(CharacterStats.CraftingYield, refundPercent / 100f, "Thor Forge of Thrudvang", owner: OwnerKey));
                }
            }

            // 5. Check Frey Wards (Feast of Skirnir Tier 5)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Frey, 5))
            {
                // Frey and Freya are separate DeityType values with separate checks; this block
                // matches Frey only.
                float yieldPercent = ModConfig.FreyTier5ForagingYieldBonusPercent?.Value ?? 35f;
                if (yieldPercent > 0)
                {
                    mods.Add(StatModifier.Increased(CharacterStats.ForagingYield, yieldPercent / 100f, "Frey Feast of Skirnir", owner: OwnerKey));
                }
            }

            // 6. Check Tyr Wards (Tier 0 - Core Defense)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 0))
            {
                // Tier 0 grants two independent bonuses, and either one can be switched off alone
                // by setting its value to zero.
                float staggerResist = ModConfig.TyrLevel0StaggerResistancePercent?.Value ?? 35f;
                if (staggerResist > 0)
                {
                    mods.Add(StatModifier.Increased(CharacterStats.StaggerResistance, staggerResist / 100f, "Tyr Stagger Resistance", owner: OwnerKey));
                }

                float blockPower = ModConfig.TyrLevel0BlockPowerPercent?.Value ?? 25f;
                if (blockPower > 0)
                {
                    mods.Add(StatModifier.Increased(CharacterStats.BlockPowerMultiplier, blockPower / 100f, "Tyr Block Power", owner: OwnerKey));
                }
            }

            // 7. Check Tyr Wards (Tier 1 - Vanguard Stance)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 1))
            {
                // Only physical damage is raised; the default 20 becomes 0.2.
                float dmgBonus = ModConfig.TyrTier1DamageBonusPercent?.Value ?? 20f;
                if (dmgBonus > 0)
                {
                    mods.Add(StatModifier.Increased(CharacterStats.DamagePhysical, dmgBonus / 100f, "Tyr Vanguard Stance", owner: OwnerKey));
                }
            }

            // 8. Check Tyr Wards (Tier 3 - Steadfast Anchor)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 3))
            {
                float staminaEff = ModConfig.TyrTier3AttackStaminaEfficiencyPercent?.Value ?? 35f;
                if (staminaEff > 0)
                {
                    // The same fraction, 0.35 by default, goes to melee and to ranged stamina
                    // efficiency as two separate modifiers.
                    float mult = staminaEff / 100f;
                    mods.Add(StatModifier.Increased(CharacterStats.MeleeStaminaEfficiency, mult, "Tyr Endurance", owner: OwnerKey));
                    mods.Add(StatModifier.Increased(CharacterStats.RangedStaminaEfficiency, mult, "Tyr Endurance", owner: OwnerKey));
                }
            }

            // 9. Check Tyr Wards (Tier 4 - Decisive Judgment)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 4))
            {
                // Both amounts are read before either check, and each is tested on its own. Health
                // on kill can therefore be granted while stamina on kill is disabled, or the
                // reverse.
                float hpKill = ModConfig.TyrTier4HealthOnKill?.Value ?? 25f;
                float staminaKill = ModConfig.TyrTier4StaminaOnKill?.Value ?? 25f;
                if (hpKill > 0)
                {
                    // Flat, not divided by 100: the default 25 is passed as 25.
                    mods.Add(StatModifier.Flat(CharacterStats.HealthOnKill, hpKill, "Tyr Judgment HP", owner: OwnerKey));
                }
                if (staminaKill > 0)
                {
                    mods.Add(StatModifier.Flat(CharacterStats.StaminaOnKill, staminaKill, "Tyr Judgment Stamina", owner: OwnerKey));
                }
            }

            // 10. Check Freya Wards (Grace Tier 0)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 0))
            {
                float regenPercent = ModConfig.FreyaLevel0HealthRegenPercent?.Value ?? 100f;
                if (regenPercent > 0)
                {
                    // The default 100 becomes 1.0 on HealthRegen.
                    mods.Add(StatModifier.Increased(CharacterStats.HealthRegen, regenPercent / 100f, "Freya Grace Health Regen", owner: OwnerKey));
                }
            }

            // 11. Check Freya Wards (Sylvan Shelter Tier 2)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 2))
            {
                // Freya tier 0 and tier 2 each add their own HealthRegen entry. A player matching
                // both gets two modifiers, 1.0 and 1.5 with defaults, rather than one combined
                // value.
                float shelterRegen = ModConfig.FreyaTier2HealthRegenPercent?.Value ?? 150f;
                if (shelterRegen > 0)
                {
                    mods.Add(StatModifier.Increased(CharacterStats.HealthRegen, shelterRegen / 100f, "Freya Sylvan Shelter", owner: OwnerKey));
                }
            }

            // 12. Check Freya Wards (Folkvangr Tier 5)
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 5))
            {
                float toolEff = ModConfig.FreyaTier5ToolStaminaEfficiencyPercent?.Value ?? 60f;
                if (toolEff > 0)
                {
                    // The default 60 becomes 0.6 on ToolStaminaEfficiency. This is the last check,
                    // so the list is complete once this block has run.
                    mods.Add(StatModifier.Increased(CharacterStats.ToolStaminaEfficiency, toolEff / 100f, "Freya Folkvangr", owner: OwnerKey));
                }
            }

            // Apply complete batch replacements
            CharacterStatManager.ReplaceModifiersByOwner(player, OwnerKey, mods);
        }
    }
}
