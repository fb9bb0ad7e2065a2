// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony (the real HarmonyLib, from NuGet)
// lacks: it removes only the patches registered under this instance's own id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
