// Replacement for the VikingLib stat library's part that the plug-in calls: stat ids, modifiers
// and the per-player store in which each owner's modifiers are replaced as one batch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace VikingLib.Stats
{
    public enum CharacterStats
    {
        StaminaRegen,
        EitrRegen,
        MaxCarryWeight,
        RunSpeed,
        JogSpeed,
        CraftingYield,
        ForagingYield,
        StaggerResistance,
        BlockPowerMultiplier,
        DamagePhysical,
        MeleeStaminaEfficiency,
        RangedStaminaEfficiency,
        HealthOnKill,
        StaminaOnKill,
        HealthRegen,
        ToolStaminaEfficiency
    }

    public enum ModifierKind { Flat, Increased }

    public sealed class StatModifier
    {
        public CharacterStats Stat { get; }
        public ModifierKind Kind { get; }
        public float Value { get; }
        public string Name { get; }
        public string Owner { get; }

        private StatModifier(CharacterStats stat, ModifierKind kind, float value, string name, string owner)
        {
            Stat = stat;
            Kind = kind;
            Value = value;
            Name = name;
            Owner = owner;
        }

        /// <summary>A fractional increase: 0.15 raises the stat by 15 %.</summary>
        public static StatModifier Increased(CharacterStats stat, float value, string name, string owner) => new(stat, ModifierKind.Increased, value, name, owner);

        /// <summary>A flat amount added to the stat.</summary>
        public static StatModifier Flat(CharacterStats stat, float value, string name, string owner) => new(stat, ModifierKind.Flat, value, name, owner);
    }

    public static class CharacterStatManager
    {
        private static readonly ConditionalWeakTable<Player, List<StatModifier>> s_modifiers = new();

        /// <summary>The player's modifiers of that owner become exactly the given ones; other owners' stay.</summary>
        public static void ReplaceModifiersByOwner(Player player, string owner, List<StatModifier> modifiers)
        {
            var carried = s_modifiers.GetOrCreateValue(player);
            carried.RemoveAll(m => m.Owner == owner);
            carried.AddRange(modifiers);
        }

        public static IReadOnlyList<StatModifier> GetModifiers(Player player) => s_modifiers.GetOrCreateValue(player).ToArray();
    }
}
