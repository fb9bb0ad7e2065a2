/*
 * Registers the mod with BepInEx, requiring the vikinglib plugin to load first; Awake loads
 * settings before applying every Harmony patch in this assembly, and OnDestroy removes them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingWards.Configuration;
using VikingWards.UI;

namespace VikingWards
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.vallerex.vikinglib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikingwards";
        public const string ModName = "VikingWards";
        public const string ModVersion = "0.2.0";

        private Harmony _harmony;

        private void Awake()
        {
            // Initialize configuration
            ModConfig.Init(Config);

            // Apply Harmony patches
            _harmony = new Harmony(ModGuid);
            // PatchAll applies each [HarmonyPatch] class in this assembly, including the
            // Menu.Update prefix.
            _harmony.PatchAll();

            Logger.LogInfo($"{ModName} v{ModVersion} loaded successfully with 5 Divine Conduits.");
        }

        private void OnDestroy()
        {
            // The null check covers Awake not having created the instance; UnpatchSelf removes
            // only patches registered under ModGuid.
            _harmony?.UnpatchSelf();
        }
    }
}
