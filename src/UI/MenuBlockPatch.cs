using HarmonyLib;

namespace VikingWards.UI
{
    [HarmonyPatch(typeof(Menu), "Update")]
    public static class MenuBlockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Skip the game's Menu update while WardSlateDialog is open
            if (WardSlateDialog.IsOpen())
            {
                // Returning false from a Harmony prefix stops the original Update from running.
                return false;
            }
            return true;
        }
    }
}
