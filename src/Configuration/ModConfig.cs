using System;
using BepInEx.Configuration;
using BepInEx;
using VikingWards.Conduits;
using VikingWards.Effects;
using UnityEngine;

namespace VikingWards.Configuration
{
    /// <summary>
    /// Holds every server-side setting for the wards. This covers the radius (fixed or scaled by
    /// rune count) and each deity's per-tier bonuses, with all entries marked admin-only. It also
    /// supplies per-deity titles, descriptions and colors, and refreshes wards and the local
    /// player's stats when a subscribed entry changes.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Configuration: If true, ward radius scales dynamically with the number of consecrated runes (32m to 68m). If false, the fixed WardRadius value is used.
        /// </summary>
        public static ConfigEntry<bool> DynamicRadius = null!;

        /// <summary>
        /// Configuration: Radius of the consecrated ward zone in meters (m).
        /// </summary>
        public static ConfigEntry<float> WardRadius = null!;

        /// <summary>
        /// A plain field, not a config entry. Changing it does not move the 32 m minimum or the
        /// WardRadius range, which are written as literals below.
        /// </summary>
        public static float BaseRadius = 32f;

        // --- Configuration entries ---
        /// <summary>
        /// Configuration: Enforces domestic sanctuary preventing unauthorized players in PvP from building, deconstructing, damaging pieces, or opening doors and containers.
        /// </summary>
        public static ConfigEntry<bool> OdinLevel0PvPSanctuary = null!;

        /// <summary>
        /// Configuration: Bonus stamina regeneration rate percentage for permitted players inside an active Odin ward at Tier 1 (%).
        /// </summary>
        public static ConfigEntry<float> OdinTier1StaminaRegenPercent = null!;

        /// <summary>
        /// Configuration: Bonus Eitr regeneration rate percentage for permitted players inside an active Odin ward at Tier 1 (%).
        /// </summary>
        public static ConfigEntry<float> OdinTier1EitrRegenPercent = null!;

        /// <summary>
        /// Configuration: Percentage reduction in wild roaming creature detection range outside the ward perimeter (%).
        /// </summary>
        public static ConfigEntry<float> OdinTier2DetectionReductionPercent = null!;

        /// <summary>
        /// Configuration: Percentage of fall damage eliminated for permitted players inside the ward perimeter (%).
        /// </summary>
        public static ConfigEntry<float> OdinTier3FallDamageReductionPercent = null!;

        /// <summary>
        /// Configuration: Percentage chance to deflect or ignore random base raid events targeting this settlement (%).
        /// </summary>
        public static ConfigEntry<float> OdinTier4RaidReductionPercent = null!;

        /// <summary>
        /// Configuration: Bonus skill XP gain percentage for permitted players inside the ward perimeter (%).
        /// </summary>
        public static ConfigEntry<float> OdinTier5SkillXpBonusPercent = null!;

        /// <summary>
        /// Configuration: Flat bonus carry weight capacity in kilograms granted to permitted players inside an active Thor ward at Level 0 (kg).
        /// </summary>
        public static ConfigEntry<float> ThorLevel0MaxCarryWeight = null!;

        /// <summary>
        /// Configuration: Flat piece armor points granted to structural pieces inside the ward against all damage types (pts).
        /// </summary>
        public static ConfigEntry<float> ThorTier1PieceArmor = null!;

        /// <summary>
        /// Configuration: Bonus movement and sprint speed percentage for permitted players inside the barrier (%).
        /// </summary>
        public static ConfigEntry<float> ThorTier2MoveSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Immunity to adverse weather debuffs (Freezing, Cold, Wet) and prevents rain from extinguishing fires or decaying wood pieces.
        /// </summary>
        public static ConfigEntry<bool> ThorTier3WeatherImmunity = null!;

        /// <summary>
        /// Configuration: Crafting and station production acceleration percentage for permitted players inside the ward (%).
        /// </summary>
        public static ConfigEntry<float> ThorTier4CraftingSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Chance percentage to duplicate or refund materials when crafting items and base structures (%).
        /// </summary>
        public static ConfigEntry<float> ThorTier5CraftingRefundPercent = null!;

        /// <summary>
        /// Configuration: Percentage reduction in food burn and drain rate while inside an active Frey ward at Level 0 (%).
        /// </summary>
        public static ConfigEntry<float> FreyLevel0FoodDrainReductionPercent = null!;

        /// <summary>
        /// Configuration: Growth speed acceleration percentage for crops, flora, and saplings planted within the ward (%).
        /// </summary>
        public static ConfigEntry<float> FreyTier1CropGrowthSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Freezes active food buff decay timers on permitted players while standing inside the ward sphere.
        /// </summary>
        public static ConfigEntry<bool> FreyTier2FoodFreeze = null!;

        /// <summary>
        /// Configuration: Processing speed acceleration percentage for cauldrons, fermenters, and cooking stations within the ward (%).
        /// </summary>
        public static ConfigEntry<float> FreyTier3CookingSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Processing speed acceleration percentage for windmills within the ward perimeter (%).
        /// </summary>
        public static ConfigEntry<float> FreyTier4WindmillSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Bonus produce yield percentage when gathering and harvesting plants and crops (%).
        /// </summary>
        public static ConfigEntry<float> FreyTier5ForagingYieldBonusPercent = null!;

        /// <summary>
        /// Configuration: Bonus poise and stagger resistance percentage for permitted defenders inside an active Tyr ward at Level 0 (%).
        /// </summary>
        public static ConfigEntry<float> TyrLevel0StaggerResistancePercent = null!;

        /// <summary>
        /// Configuration: Bonus shield and weapon block power percentage for permitted defenders inside an active Tyr ward at Level 0 (%).
        /// </summary>
        public static ConfigEntry<float> TyrLevel0BlockPowerPercent = null!;

        /// <summary>
        /// Configuration: Bonus physical damage percentage dealt by permitted defenders while inside the ward boundary (%).
        /// </summary>
        public static ConfigEntry<float> TyrTier1DamageBonusPercent = null!;

        /// <summary>
        /// Configuration: Flat body armor points granted to permitted defenders inside the ward boundary (pts).
        /// </summary>
        public static ConfigEntry<float> TyrTier2BodyArmor = null!;

        /// <summary>
        /// Configuration: Weapon attack stamina efficiency percentage for permitted defenders (%).
        /// </summary>
        public static ConfigEntry<float> TyrTier3AttackStaminaEfficiencyPercent = null!;

        /// <summary>
        /// Configuration: Flat health points restored to permitted defenders upon slaying an enemy inside the ward (HP).
        /// </summary>
        public static ConfigEntry<float> TyrTier4HealthOnKill = null!;

        /// <summary>
        /// Configuration: Flat stamina points restored to permitted defenders upon slaying an enemy inside the ward (pts).
        /// </summary>
        public static ConfigEntry<float> TyrTier4StaminaOnKill = null!;

        /// <summary>
        /// Configuration: Continuous movement speed slow debuff percentage applied to hostile creatures inside the ward (%).
        /// </summary>
        public static ConfigEntry<float> TyrTier5EnemySlowPercent = null!;

        /// <summary>
        /// Configuration: Bonus health regeneration rate percentage for permitted players inside an active Freya ward at Level 0 (%).
        /// </summary>
        public static ConfigEntry<float> FreyaLevel0HealthRegenPercent = null!;

        /// <summary>
        /// Configuration: Procreation and mating speed acceleration percentage for tamed animals within the ward (%).
        /// </summary>
        public static ConfigEntry<float> FreyaTier1ProcreationSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Accelerated healing surge health regeneration percentage for permitted players inside the perimeter (%).
        /// </summary>
        public static ConfigEntry<float> FreyaTier2HealthRegenPercent = null!;

        /// <summary>
        /// Configuration: Taming progress speed acceleration percentage for wild beasts inside the ward (%).
        /// </summary>
        public static ConfigEntry<float> FreyaTier3TamingSpeedBonusPercent = null!;

        /// <summary>
        /// Configuration: Flat bonus comfort level added to the settlement while within the ward sphere (pts).
        /// </summary>
        public static ConfigEntry<int> FreyaTier4ComfortBonus = null!;

        /// <summary>
        /// Configuration: Tool stamina efficiency percentage (hammer, hoe, cultivator, axes, pickaxes) within the perimeter (%).
        /// </summary>
        public static ConfigEntry<float> FreyaTier5ToolStaminaEfficiencyPercent = null!;

        /// <summary>
        /// Must run once before any entry is read. All ConfigEntry fields are null until then, and
        /// GetDeityBaselineDescription dereferences them without a check. Within each section a
        /// higher Order value is listed first. Paired settings use adjacent values, such as 70 and
        /// 69 or 40 and 39, to keep them together.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Section names carry a numeric prefix so General and the five deity sections keep
            // this order when sorted by name. Renaming a section or key without a legacy pair
            // leaves the stored value behind, and the default is used instead.
            DynamicRadius = BindWithMigration(config, "01 - General", "DynamicRadius", false,
                new ConfigDescription("If true, ward radius scales dynamically with the number of consecrated runes (32m to 68m). If false, the fixed WardRadius value is used.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100, IsAdminOnly = true }),
                "General");

            // The 32–68 range matches the smallest and largest results of GetRadiusForRuneCount. A
            // fixed radius can therefore never be outside what dynamic scaling produces.
            WardRadius = BindWithMigration(config, "01 - General", "WardRadius", 45.0f,
                new ConfigDescription("Radius of the consecrated ward zone in meters (m).",
                    new AcceptableValueRange<float>(32, 68),
                    new ConfigurationManagerAttributes { Order = 90, IsAdminOnly = true }),
                "General");

            OdinLevel0PvPSanctuary = BindWithMigration(config, "02 - Odin Ward", "OdinLevel0PvPSanctuary", true,
                new ConfigDescription("Enforces domestic sanctuary preventing unauthorized players in PvP from building, deconstructing, damaging pieces, or opening doors and containers.",
                    null,
                    new ConfigurationManagerAttributes { Order = 85, IsAdminOnly = true }),
                "02 - Odin Ward", "OdinTier1PvPSanctuary");

            OdinTier1StaminaRegenPercent = BindWithMigration(config, "02 - Odin Ward", "OdinTier1StaminaRegenPercent", 15.0f,
                new ConfigDescription("Bonus stamina regeneration rate percentage for permitted players inside an active Odin ward at Tier 1 (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 70, IsAdminOnly = true }),
                "02 - Odin Ward", "OdinLevel0StaminaRegenPercent");

            OdinTier1EitrRegenPercent = BindWithMigration(config, "02 - Odin Ward", "OdinTier1EitrRegenPercent", 15.0f,
                new ConfigDescription("Bonus Eitr regeneration rate percentage for permitted players inside an active Odin ward at Tier 1 (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 69, IsAdminOnly = true }),
                "02 - Odin Ward", "OdinLevel0EitrRegenPercent");

            OdinTier2DetectionReductionPercent = BindWithMigration(config, "02 - Odin Ward", "OdinTier2DetectionReductionPercent", 50f,
                new ConfigDescription("Percentage reduction in wild roaming creature detection range outside the ward perimeter (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 60, IsAdminOnly = true }));

            OdinTier3FallDamageReductionPercent = BindWithMigration(config, "02 - Odin Ward", "OdinTier3FallDamageReductionPercent", 50f,
                new ConfigDescription("Percentage of fall damage eliminated for permitted players inside the ward perimeter (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 50, IsAdminOnly = true }));

            OdinTier4RaidReductionPercent = BindWithMigration(config, "02 - Odin Ward", "OdinTier4RaidReductionPercent", 50f,
                new ConfigDescription("Percentage chance to deflect or ignore random base raid events targeting this settlement (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 40, IsAdminOnly = true }));

            OdinTier5SkillXpBonusPercent = BindWithMigration(config, "02 - Odin Ward", "OdinTier5SkillXpBonusPercent", 30f,
                new ConfigDescription("Bonus skill XP gain percentage for permitted players inside the ward perimeter (%).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 30, IsAdminOnly = true }));

            // 03 - Thor Ward defaults
            ThorLevel0MaxCarryWeight = BindWithMigration(config, "03 - Thor Ward", "ThorLevel0MaxCarryWeight", 75f,
                new ConfigDescription("Flat bonus carry weight capacity in kilograms granted to permitted players inside an active Thor ward at Level 0 (kg).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 80, IsAdminOnly = true }));

            ThorTier1PieceArmor = BindWithMigration(config, "03 - Thor Ward", "ThorTier1PieceArmor", 35f,
                new ConfigDescription("Flat piece armor points granted to structural pieces inside the ward against all damage types (pts).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 70, IsAdminOnly = true }));

            ThorTier2MoveSpeedBonusPercent = BindWithMigration(config, "03 - Thor Ward", "ThorTier2MoveSpeedBonusPercent", 20f,
                new ConfigDescription("Bonus movement and sprint speed percentage for permitted players inside the barrier (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 60, IsAdminOnly = true }));

            ThorTier3WeatherImmunity = BindWithMigration(config, "03 - Thor Ward", "ThorTier3WeatherImmunity", true,
                new ConfigDescription("Immunity to adverse weather debuffs (Freezing, Cold, Wet) and prevents rain from extinguishing fires or decaying wood pieces.",
                    null,
                    new ConfigurationManagerAttributes { Order = 50, IsAdminOnly = true }));

            ThorTier4CraftingSpeedBonusPercent = BindWithMigration(config, "03 - Thor Ward", "ThorTier4CraftingSpeedBonusPercent", 60f,
                new ConfigDescription("Crafting and station production acceleration percentage for permitted players inside the ward (%).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 40, IsAdminOnly = true }));

            ThorTier5CraftingRefundPercent = BindWithMigration(config, "03 - Thor Ward", "ThorTier5CraftingRefundPercent", 25f,
                new ConfigDescription("Chance percentage to duplicate or refund materials when crafting items and base structures (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 30, IsAdminOnly = true }));

            // --- Frey Ward Settings ---
            FreyLevel0FoodDrainReductionPercent = BindWithMigration(config, "04 - Frey Ward", "FreyLevel0FoodDrainReductionPercent", 50f,
                new ConfigDescription("Percentage reduction in food burn and drain rate while inside an active Frey ward at Level 0 (%).",
                    new AcceptableValueRange<float>(0f, 90f),
                    new ConfigurationManagerAttributes { Order = 80, IsAdminOnly = true }),
                "04 - Frey Ward", "FreyLevel0FoodEffectivenessPercent");

            FreyTier1CropGrowthSpeedBonusPercent = BindWithMigration(config, "04 - Frey Ward", "FreyTier1CropGrowthSpeedBonusPercent", 50.0f,
                new ConfigDescription("Growth speed acceleration percentage for crops, flora, and saplings planted within the ward (%).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 70, IsAdminOnly = true }));

            FreyTier2FoodFreeze = BindWithMigration(config, "04 - Frey Ward", "FreyTier2FoodFreeze", true,
                new ConfigDescription("Freezes active food buff decay timers on permitted players while standing inside the ward sphere.",
                    null,
                    new ConfigurationManagerAttributes { Order = 60, IsAdminOnly = true }));

            FreyTier3CookingSpeedBonusPercent = BindWithMigration(config, "04 - Frey Ward", "FreyTier3CookingSpeedBonusPercent", 60f,
                new ConfigDescription("Processing speed acceleration percentage for cauldrons, fermenters, and cooking stations within the ward (%).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 50, IsAdminOnly = true }));

            // This range reaches 300, above the 200 cap of the other speed bonuses. The default of
            // 100 doubles the speed if the bonus is applied as a percentage added to normal speed.
            FreyTier4WindmillSpeedBonusPercent = BindWithMigration(config, "04 - Frey Ward", "FreyTier4WindmillSpeedBonusPercent", 100f,
                new ConfigDescription("Processing speed acceleration percentage for windmills within the ward perimeter (%).",
                    new AcceptableValueRange<float>(0f, 300f),
                    new ConfigurationManagerAttributes { Order = 40, IsAdminOnly = true }));

            FreyTier5ForagingYieldBonusPercent = BindWithMigration(config, "04 - Frey Ward", "FreyTier5ForagingYieldBonusPercent", 35f,
                new ConfigDescription("Bonus produce yield percentage when gathering and harvesting plants and crops (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 30, IsAdminOnly = true }));

            // --- Tyr Ward Settings ---
            TyrLevel0StaggerResistancePercent = BindWithMigration(config, "05 - Tyr Ward", "TyrLevel0StaggerResistancePercent", 35f,
                new ConfigDescription("Bonus poise and stagger resistance percentage for permitted defenders inside an active Tyr ward at Level 0 (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 80, IsAdminOnly = true }));

            TyrLevel0BlockPowerPercent = BindWithMigration(config, "05 - Tyr Ward", "TyrLevel0BlockPowerPercent", 25f,
                new ConfigDescription("Bonus shield and weapon block power percentage for permitted defenders inside an active Tyr ward at Level 0 (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 79, IsAdminOnly = true }));

            TyrTier1DamageBonusPercent = BindWithMigration(config, "05 - Tyr Ward", "TyrTier1DamageBonusPercent", 20f,
                new ConfigDescription("Bonus physical damage percentage dealt by permitted defenders while inside the ward boundary (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 70, IsAdminOnly = true }));

            TyrTier2BodyArmor = BindWithMigration(config, "05 - Tyr Ward", "TyrTier2BodyArmor", 25f,
                new ConfigDescription("Flat body armor points granted to permitted defenders inside the ward boundary (pts).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 60, IsAdminOnly = true }));

            TyrTier3AttackStaminaEfficiencyPercent = BindWithMigration(config, "05 - Tyr Ward", "TyrTier3AttackStaminaEfficiencyPercent", 35f,
                new ConfigDescription("Weapon attack stamina efficiency percentage for permitted defenders (%).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 50, IsAdminOnly = true }));

            TyrTier4HealthOnKill = BindWithMigration(config, "05 - Tyr Ward", "TyrTier4HealthOnKill", 25f,
                new ConfigDescription("Flat health points restored to permitted defenders upon slaying an enemy inside the ward (HP).",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 40, IsAdminOnly = true }));

            TyrTier4StaminaOnKill = BindWithMigration(config, "05 - Tyr Ward", "TyrTier4StaminaOnKill", 25f,
                new ConfigDescription("Flat stamina points restored to permitted defenders upon slaying an enemy inside the ward (pts).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 39, IsAdminOnly = true }));

            TyrTier5EnemySlowPercent = BindWithMigration(config, "05 - Tyr Ward", "TyrTier5EnemySlowPercent", 35f,
                new ConfigDescription("Continuous movement speed slow debuff percentage applied to hostile creatures inside the ward (%).",
                    new AcceptableValueRange<float>(0f, 90f),
                    new ConfigurationManagerAttributes { Order = 30, IsAdminOnly = true }));

            // --- Freya Ward Settings ---
            FreyaLevel0HealthRegenPercent = BindWithMigration(config, "06 - Freya Ward", "FreyaLevel0HealthRegenPercent", 100f,
                new ConfigDescription("Bonus health regeneration rate percentage for permitted players inside an active Freya ward at Level 0 (%).",
                    new AcceptableValueRange<float>(0f, 300f),
                    new ConfigurationManagerAttributes { Order = 80, IsAdminOnly = true }));

            FreyaTier1ProcreationSpeedBonusPercent = BindWithMigration(config, "06 - Freya Ward", "FreyaTier1ProcreationSpeedBonusPercent", 60f,
                new ConfigDescription("Procreation and mating speed acceleration percentage for tamed animals within the ward (%).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 70, IsAdminOnly = true }));

            FreyaTier2HealthRegenPercent = BindWithMigration(config, "06 - Freya Ward", "FreyaTier2HealthRegenPercent", 150f,
                new ConfigDescription("Accelerated healing surge health regeneration percentage for permitted players inside the perimeter (%).",
                    new AcceptableValueRange<float>(0f, 300f),
                    new ConfigurationManagerAttributes { Order = 60, IsAdminOnly = true }));

            FreyaTier3TamingSpeedBonusPercent = BindWithMigration(config, "06 - Freya Ward", "FreyaTier3TamingSpeedBonusPercent", 80f,
                new ConfigDescription("Taming progress speed acceleration percentage for wild beasts inside the ward (%).",
                    new AcceptableValueRange<float>(0f, 300f),
                    new ConfigurationManagerAttributes { Order = 50, IsAdminOnly = true }));

            // An integer entry, unlike the float bonuses around it, so comfort changes in whole
            // points from 0 to 10.
            FreyaTier4ComfortBonus = BindWithMigration(config, "06 - Freya Ward", "FreyaTier4ComfortBonus", 3,
                new ConfigDescription("Flat bonus comfort level added to the settlement while within the ward sphere (pts).",
                    new AcceptableValueRange<int>(0, 10),
                    new ConfigurationManagerAttributes { Order = 40, IsAdminOnly = true }));

            FreyaTier5ToolStaminaEfficiencyPercent = BindWithMigration(config, "06 - Freya Ward", "FreyaTier5ToolStaminaEfficiencyPercent", 60f,
                new ConfigDescription("Tool stamina efficiency percentage (hammer, hoe, cultivator, axes, pickaxes) within the perimeter (%).",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 30, IsAdminOnly = true }));

            // Only the entries subscribed below refresh wards and the local player's stats when
            // changed. Other entries raise no refresh from this class. Adding a setting that
            // affects player stats needs a line here too.
            WardRadius.SettingChanged += OnWardSettingChanged;
            DynamicRadius.SettingChanged += OnWardSettingChanged;
            OdinTier1StaminaRegenPercent.SettingChanged += OnWardSettingChanged;
            OdinTier1EitrRegenPercent.SettingChanged += OnWardSettingChanged;
            ThorLevel0MaxCarryWeight.SettingChanged += OnWardSettingChanged;
            ThorTier2MoveSpeedBonusPercent.SettingChanged += OnWardSettingChanged;
            ThorTier5CraftingRefundPercent.SettingChanged += OnWardSettingChanged;
            FreyTier5ForagingYieldBonusPercent.SettingChanged += OnWardSettingChanged;
            TyrLevel0StaggerResistancePercent.SettingChanged += OnWardSettingChanged;
            TyrLevel0BlockPowerPercent.SettingChanged += OnWardSettingChanged;
            TyrTier1DamageBonusPercent.SettingChanged += OnWardSettingChanged;
            TyrTier3AttackStaminaEfficiencyPercent.SettingChanged += OnWardSettingChanged;
            TyrTier4HealthOnKill.SettingChanged += OnWardSettingChanged;
            TyrTier4StaminaOnKill.SettingChanged += OnWardSettingChanged;
            FreyaLevel0HealthRegenPercent.SettingChanged += OnWardSettingChanged;
            FreyaTier2HealthRegenPercent.SettingChanged += OnWardSettingChanged;
            FreyaTier5ToolStaminaEfficiencyPercent.SettingChanged += OnWardSettingChanged;
        }

        /// <summary>
        /// Shared handler for every subscribed entry. It refreshes all wards first, then the local
        /// player's stats. It ignores which entry changed, so every change costs a full refresh.
        /// </summary>
        private static void OnWardSettingChanged(object? sender, EventArgs e)
        {
            WardConduitManager.RefreshAllWards();

            // If a local player exists, refresh their character stats dynamically
            if (Player.m_localPlayer != null)
            {
                // Player.m_localPlayer is null with no spawned local player, for example on a
                // dedicated server or in the main menu. In that case only the wards are refreshed.
                WardStatSyncService.UpdatePlayerStats(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Binds an entry under its current section and key. When a legacy section is given, the
        /// value of an existing entry at the legacy location becomes the default for the new key.
        /// An old setting therefore carries over only while the new key is absent from the file.
        /// Once the new key is stored, Bind keeps the stored value and the legacy value is ignored.
        /// </summary>
        private static ConfigEntry<T> BindWithMigration<T>(ConfigFile config, string section, string key, T defaultValue, ConfigDescription description, string? legacySection = null, string? legacyKey = null)
        {
            T initialValue = defaultValue;

            if (!string.IsNullOrEmpty(legacySection))
            {
                // With no legacy key, the old entry is looked up under the same key name.
                // DynamicRadius and WardRadius rely on this, moving from section "General" to "01
                // - General" without renaming.
                string actualLegacyKey = legacyKey ?? key;
                // The null-forgiving operator holds because the IsNullOrEmpty check above rules
                // out null here.
                var legacyDefinition = new ConfigDefinition(legacySection!, actualLegacyKey);
                // The legacy entry is read as type T. A stored value that does not parse as T
                // carries nothing over. Only bound entries can be looked up, so the legacy key is
                // bound to read what the file holds there, then removed again.
                ConfigEntry<T> legacyEntry = config.Bind(legacyDefinition, defaultValue);
                // The value is copied unchanged, even where the key was renamed to a different
                // setting. FreyLevel0FoodDrainReductionPercent takes whatever
                // FreyLevel0FoodEffectivenessPercent held, then is clamped to 0–90.
                initialValue = legacyEntry.Value;
                config.Remove(legacyDefinition);
            }

            // The migrated value goes in as the default, so it is written only when the key is
            // created. AcceptableValueRange clamps it like any other value. For example, a legacy
            // WardRadius of 80 is bound as 68.
            return config.Bind(section, key, initialValue, description);
        }

        /// <summary>
        /// Ward radius in meters. With DynamicRadius on, the rune count decides it. Otherwise the
        /// fixed WardRadius applies and runeCount is ignored.
        /// </summary>
        public static float GetWardRadius(int runeCount = 0)
        {
            // The null checks let this be called before Init. With DynamicRadius still unbound, it
            // falls through to the fixed path.
            if (DynamicRadius != null && DynamicRadius.Value)
            {
                // The default runeCount of 0 gives the 32 m minimum when dynamic scaling is on.
                return GetRadiusForRuneCount(runeCount);
            }
            if (WardRadius != null)
            {
                return WardRadius.Value;
            }
            // Reached only before Init. It matches the WardRadius default, so the radius does not
            // jump once the entry is bound.
            return 45f;
        }

        /// <summary>
        /// Maps the number of consecrated runes to a radius in meters. Steps are +6, +6, +6, +8,
        /// then +10. For example, 3 runes give 50 m, and 7 runes give the 68 m cap.
        /// </summary>
        public static float GetRadiusForRuneCount(int count)
        {
            // Zero and negative counts both give the 32 m base, so a bad count cannot shrink the
            // ward below the minimum.
            if (count <= 0) return 32f;
            switch (count)
            {
                case 1: return 38f;
                case 2: return 44f;
                case 3: return 50f;
                case 4: return 58f;
                // Counts above 5 stay at 68 m, the upper bound of WardRadius.
                default: return 68f; // 5 or more runes
            }
        }

        /// <summary>
        /// Display title of each deity's baseline blessing. Deities not listed here, including any
        /// unconsecrated value, get "Unconsecrated".
        /// </summary>
        public static string GetDeityBaselineTitle(DeityType deity)
        {
            switch (deity)
            {
                case DeityType.Odin: return "Aegis of the Allfather";
                case DeityType.Thor: return "Thor's Vigor";
                case DeityType.Frey: return "Vanir's Hearth";
                case DeityType.Tyr: return "Martial Stance";
                case DeityType.Freya: return "Sylvan Grace";
                default: return "Unconsecrated";
            }
        }

        /// <summary>
        /// Display text of each deity's Level 0 blessing, built from current config values. The
        /// text follows the setting each time this is called. It must not be called before Init,
        /// because the entries are read without a null check.
        /// </summary>
        public static string GetDeityBaselineDescription(DeityType deity)
        {
            switch (deity)
            {
                case DeityType.Odin:
                    // The Odin text is fixed and does not read OdinLevel0PvPSanctuary. It reads
                    // the same whether that toggle is on or off.
                    return "Domestic sanctuary and PvP immunity against unauthorized players within the ward perimeter";
                case DeityType.Thor:
                    // F0 prints the value with no decimals. For example, the default 75 gives "+75
                    // kg Max Carry Weight capacity".
                    return $"+{ThorLevel0MaxCarryWeight.Value:F0} kg Max Carry Weight capacity";
                case DeityType.Frey:
                    return $"Food consumption drains {FreyLevel0FoodDrainReductionPercent.Value:F0}% slower while inside the ward";
                case DeityType.Tyr:
                    // Both Tyr Level 0 entries appear in one line, such as "+35% Stagger
                    // Resistance and +25% Block Power" at the defaults.
                    return $"+{TyrLevel0StaggerResistancePercent.Value:F0}% Stagger Resistance and +{TyrLevel0BlockPowerPercent.Value:F0}% Block Power";
                case DeityType.Freya:
                    return $"+{FreyaLevel0HealthRegenPercent.Value:F0}% Health Regeneration rate";
                default: return "No baseline blessing active.";
            }
        }

        /// <summary>
        /// UI tint per deity as RGBA components from 0 to 1. Alpha is always 1, so tints are fully
        /// opaque.
        /// </summary>
        public static Color GetDeityColor(DeityType deity)
        {
            switch (deity)
            {
                case DeityType.Odin: return new Color(0.35f, 0.65f, 1.0f, 1f);
                case DeityType.Thor: return new Color(1.0f, 0.82f, 0.15f, 1f);
                case DeityType.Frey: return new Color(0.30f, 0.88f, 0.45f, 1f);
                case DeityType.Tyr: return new Color(0.95f, 0.25f, 0.25f, 1f);
                case DeityType.Freya: return new Color(0.95f, 0.35f, 0.70f, 1f);
                // Unlisted deities fall back to white, the same case that gets "Unconsecrated" and
                // "No baseline blessing active.".
                default: return Color.white;
            }
        }
    }
}
