/*
 * Checks the plug-in's start-up and shutdown through the shared fixture. It checks that every
 * config entry was written to the file and that all of the mod's prefix and postfix methods were
 * registered with Harmony under the mod's id. It then checks that unloading removes only those
 * patches, while a patch from another owner on the same game method survives. The fixture is
 * loaded again at the end, so later tests see a loaded plug-in.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using VikingWards.Configuration;
using Xunit;

namespace VikingWards.Tests;

public sealed class LoadTests : WorldTest
{
    public LoadTests(PluginFixture fixture) : base(fixture)
    {
    }

    /// <summary>
    /// This counts patches rather than patched methods, so one method holding two of the mod's
    /// patches counts twice, the same way the patch methods are counted below.
    /// </summary>
    private static int OwnPatchCount() => Harmony.GetAllPatchedMethods()
        .Select(Harmony.GetPatchInfo)
        .Sum(info => info.Prefixes.Concat(info.Postfixes).Count(p => p.owner == Plugin.ModGuid));

    [Fact]
    public void Load_WritesEverySetting_AppliesEveryPatch_Logs_AndUnloadRemovesOnlyItsOwnPatches()
    {
        var config = File.ReadAllLines(Fixture.ConfigFile);
        // Reflection reads every public static field of ModConfig, and OfType keeps only the
        // config entries.
        var entries = typeof(ModConfig).GetFields().Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        Assert.Equal(35, entries.Count);
        foreach (var entry in entries)
        {
            int section = System.Array.IndexOf(config, $"[{entry.Definition.Section}]");
            Assert.True(section >= 0, entry.Definition.Section);
            // Skip starts the search at the section header, so a matching key line that only
            // appears above that header does not count.
            Assert.Contains($"{entry.Definition.Key} = {entry.SerializedValue}", config.Skip(section));
        }

        var patchMethods = typeof(Plugin).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Count(m => m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix)));
        Assert.Equal(30, patchMethods);
        Assert.Equal(patchMethods, OwnPatchCount());
        Assert.Contains("VikingWards v0.2.0 loaded successfully with 5 Divine Conduits.", Fixture.Log);

        // A second Harmony owner puts an empty postfix on Fireplace.IsBurning, so the test can
        // prove that unloading leaves this patch alone.
        var other = new Harmony("tests.other");
        var burning = AccessTools.Method(typeof(Fireplace), nameof(Fireplace.IsBurning));
        other.Patch(burning, postfix: new HarmonyMethod(typeof(LoadTests), nameof(Unchanged)));
        try
        {
            Fixture.Unload();
            Assert.Equal(0, OwnPatchCount());
            Assert.Single(Harmony.GetPatchInfo(burning).Postfixes);
        }
        finally
        {
            // This runs even when an assertion failed, so the foreign patch is always removed and
            // the plug-in is always loaded again for the tests that follow.
            other.UnpatchAll("tests.other");
            Fixture.Load();
        }
    }

    private static void Unchanged()
    {
    }
}
