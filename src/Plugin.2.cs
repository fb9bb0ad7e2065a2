using BepInEx;
using HarmonyLib;
using VikingWards.Configuration;

namespace VikingWards
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.vallerex.vikinglib")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikingwards";
        public const string ModName = "VikingWards";
        public const string ModVersion = "0.1.1";

        private Harmony _harmony;

        private void Awake()
        {
            // Settings are bound before patching, so patched code that reads ModConfig finds it
            // already set up.
            ModConfig.Init(Config);
            
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            
            Logger.LogInfo($"{ModName} v{ModVersion} loaded successfully with 5 Divine Conduits.");
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may not have reached Harmony creation; removes only
            // patches under this plugin's id.
            _harmony?.UnpatchSelf();
        }
    }
}
