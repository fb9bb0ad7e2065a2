using System.Collections.Generic;
using UnityEngine;
using VikingWards.Conduits;
using VikingLib.Stats;

namespace VikingWards.Effects
{
    /// <summary>
    /// Rebuilds this mod's stat modifiers on the player from scratch on each update.
    /// </summary>
    public static class WardStatSyncService
    {
        /// <summary>
        /// All modifiers are tagged with this owner so replacement touches no one else's.
        /// </summary>
        public const string OwnerKey = "VikingWards";

        /// <summary>
        /// Each rune grants its bonus independently, so several gods' boons can stack if the player
        /// stands in more than one ward.
        /// </summary>
        public static void UpdatePlayerStats(Player player)
        {
            if (player == null) return;

            // An empty list is still passed on, which removes bonuses once the player leaves every
            // ward.
            List<StatModifier> modifiers = new List<StatModifier>();

            // Thor Node 2: Charged Stride
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Thor, 2))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.RunSpeed, 0.30f, "Thor Charged Stride", null, OwnerKey));
                modifiers.Add(StatModifier.Increased(CharacterStats.JogSpeed, 0.30f, "Thor Charged Stride", null, OwnerKey));
            }

            // Thor Node 5: Forge of Thrudvang
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Thor, 5))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.CraftingYield, 0.15f, "Thor Forge of Thrudvang", null, OwnerKey));
            }

            // Frey Node 5: Feast of Skírnir
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Frey, 5))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.ForagingYield, 0.30f, "Frey Feast of Skirnir", null, OwnerKey));
            }

            // Tyr Node 1: Vanguard Stance
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 1))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.DamagePhysical, 0.30f, "Tyr Vanguard Stance", null, OwnerKey));
            }

            // Tyr Node 3: Endurance
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 3))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.MeleeStaminaEfficiency, 0.35f, "Tyr Endurance", null, OwnerKey));
                modifiers.Add(StatModifier.Increased(CharacterStats.RangedStaminaEfficiency, 0.35f, "Tyr Endurance", null, OwnerKey));
            }

            // Tyr Node 4: Einherjar's Judgment
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Tyr, 4))
            {
                // Flat amounts are added per kill, not a percentage.
                modifiers.Add(StatModifier.Flat(CharacterStats.HealthOnKill, 15f, "Tyr Judgment", null, OwnerKey));
                modifiers.Add(StatModifier.Flat(CharacterStats.StaminaOnKill, 30f, "Tyr Judgment", null, OwnerKey));
            }

            // Freya Node 2: Sylvan Shelter
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 2))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.HealthRegen, 0.6f, "Freya Sylvan Shelter", null, OwnerKey));
            }

            // Freya Node 5: Folkvangr
            if (WardConduitManager.IsPlayerInsideActiveWard(player, DeityType.Freya, 5))
            {
                modifiers.Add(StatModifier.Increased(CharacterStats.ToolStaminaEfficiency, 0.8f, "Freya Folkvangr", null, OwnerKey));
            }

            // Replace rather than add, so repeated calls never stack the same bonus.
            CharacterStatManager.ReplaceModifiersByOwner(player, OwnerKey, modifiers);
        }
    }
}
