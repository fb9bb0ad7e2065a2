using BepInEx.Configuration;
using UnityEngine;

namespace VikingWards.Configuration
{
    /// <summary>
    /// Fields are read by name by the configuration manager; null means default behaviour.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }

    public static class ModConfig
    {
        public static ConfigEntry<bool> DynamicRadius;
        public static ConfigEntry<float> WardRadius;

        public static void Init(ConfigFile config)
        {
            DynamicRadius = config.Bind(
                "General",
                "DynamicRadius",
                false,
                new ConfigDescription(
                    "If true, ward radius scales dynamically with the number of consecrated runes (32m to 68m). If false, the fixed WardRadius slider value is used.",
                    null,
                    new ConfigurationManagerAttributes { Order = 10 }
                )
            );

            WardRadius = config.Bind(
                "General",
                "WardRadius",
                45f,
                new ConfigDescription(
                    "Radius of the consecrated ward zone in meters.",
                    new AcceptableValueRange<float>(32f, 68f),
                    new ConfigurationManagerAttributes { Order = 9 }
                )
            );

            // Changing either setting resizes existing wards at once.
            WardRadius.SettingChanged += (sender, args) =>
            {
                Conduits.WardConduitManager.RefreshAllWards();
            };

            DynamicRadius.SettingChanged += (sender, args) =>
            {
                Conduits.WardConduitManager.RefreshAllWards();
            };
        }

        public static float GetWardRadius(int runeCount = 0)
        {
            // Null checks let this run before Init, falling back to the 45m default.
            if (DynamicRadius != null && DynamicRadius.Value)
            {
                return GetRadiusForRuneCount(runeCount);
            }
            // Fixed mode ignores runeCount entirely.
            return WardRadius?.Value ?? 45f;
        }

        public static float GetRadiusForRuneCount(int count)
        {
            // Negative counts are treated as zero.
            if (count <= 0) return 32f;

            switch (count)
            {
                case 1: return 38f;
                case 2: return 44f;
                case 3: return 50f;
                case 4: return 58f;
                // Five or more runes share the top 68m, matching the WardRadius range ends 32 to
                // 68.
                default: return 68f;
            }
        }

        /// <summary>
        /// Unknown or None deities show white.
        /// </summary>
        public static Color GetDeityColor(Conduits.DeityType deity)
        {
            switch (deity)
            {
                case Conduits.DeityType.Odin:
                    return new Color(0.35f, 0.65f, 1.0f, 1.0f);
                case Conduits.DeityType.Thor:
                    return new Color(1.0f, 0.82f, 0.15f, 1.0f);
                case Conduits.DeityType.Frey:
                    return new Color(0.3f, 0.88f, 0.45f, 1.0f);
                case Conduits.DeityType.Tyr:
                    return new Color(0.95f, 0.25f, 0.25f, 1.0f);
                case Conduits.DeityType.Freya:
                    return new Color(0.95f, 0.35f, 0.7f, 1.0f);
                default:
                    return Color.white;
            }
        }

        public static float BaseRadius = 32f;
    }
}
