/*
 * Reads the config file back after it has been edited by hand, and checks how setting changes
 * reach live wards and players. Reload unloads the plug-in, rewrites the file through an edit
 * function and loads it again. Each test saves the original text first and restores it in finally,
 * so the next test starts from the default file.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VikingLib.Stats;
using VikingWards.Conduits;
using VikingWards.Configuration;
using VikingWards.Effects;
using Xunit;

namespace VikingWards.Tests;

public sealed class SettingsTests : WorldTest
{
    public SettingsTests(PluginFixture fixture) : base(fixture)
    {
    }

    /// <summary>Unloads the plug-in, lets the file be edited by hand, loads it again.</summary>
    private void Reload(System.Func<string, string> edit)
    {
        Fixture.Unload();
        // The file is rewritten only while the plug-in is unloaded, so the following Load takes
        // the edited text as its starting values.
        File.WriteAllText(Fixture.ConfigFile, edit(File.ReadAllText(Fixture.ConfigFile)));
        Fixture.Load();
    }

    private void Restore(string original) => Reload(_ => original);

    [Fact]
    public void Load_ReadsBackAHandEditedFile_ClampingOutOfRangeValues()
    {
        var original = File.ReadAllText(Fixture.ConfigFile);
        try
        {
            // WardRadius 80 is read back as 68, the highest value it keeps, while a comfort bonus
            // of 7 is kept as written. Both values are then written back to the file.
            Reload(text => text
                .Replace("WardRadius = 45", "WardRadius = 80")
                .Replace("DynamicRadius = False", "DynamicRadius = True")
                .Replace("FreyaTier4ComfortBonus = 3", "FreyaTier4ComfortBonus = 7"));

            Assert.True(ModConfig.DynamicRadius.Value);
            Assert.Equal(68f, ModConfig.WardRadius.Value);
            Assert.Equal(7, ModConfig.FreyaTier4ComfortBonus.Value);
            var config = File.ReadAllLines(Fixture.ConfigFile);
            Assert.Contains("WardRadius = 68", config);
            Assert.Contains("FreyaTier4ComfortBonus = 7", config);
        }
        finally
        {
            Restore(original);
        }
        // The default radius of 45 returns after the restore, which shows that Restore really
        // reloads the saved text.
        Assert.Equal(45f, ModConfig.WardRadius.Value);
    }

    [Fact]
    public void LegacyKeys_CarryOverWhileTheNewKeyIsAbsent_AndAreIgnoredOnceItIsStored()
    {
        var original = File.ReadAllText(Fixture.ConfigFile);
        try
        {
            // The file holds only old-style keys: a [General] section and Odin and Frey keys under
            // their earlier names. Each value carries over into its new entry: 80 is clamped to 68
            // and 95 is read as 90. The old section and the old keys disappear from the saved
            // file.
            Reload(_ => string.Join("\n",
                "[General]", "DynamicRadius = True", "WardRadius = 80",
                "[02 - Odin Ward]", "OdinTier1PvPSanctuary = False",
                "OdinLevel0StaminaRegenPercent = 40", "OdinLevel0EitrRegenPercent = 30",
                "[04 - Frey Ward]", "FreyLevel0FoodEffectivenessPercent = 95"));

            Assert.True(ModConfig.DynamicRadius.Value);
            Assert.Equal(68f, ModConfig.WardRadius.Value);
            Assert.False(ModConfig.OdinLevel0PvPSanctuary.Value);
            Assert.Equal(40f, ModConfig.OdinTier1StaminaRegenPercent.Value);
            Assert.Equal(30f, ModConfig.OdinTier1EitrRegenPercent.Value);
            Assert.Equal(90f, ModConfig.FreyLevel0FoodDrainReductionPercent.Value);
            var config = File.ReadAllLines(Fixture.ConfigFile);
            Assert.DoesNotContain("[General]", config);
            Assert.DoesNotContain("OdinLevel0StaminaRegenPercent = 40", config);

            // Once the new keys are stored, old keys added again are ignored, so the radius stays
            // 68 and stamina regen stays 40 instead of becoming 40 and 5.
            Reload(text => text + string.Join("\n",
                "[General]", "WardRadius = 40", "[02 - Odin Ward]", "OdinLevel0StaminaRegenPercent = 5"));

            Assert.Equal(68f, ModConfig.WardRadius.Value);
            Assert.Equal(40f, ModConfig.OdinTier1StaminaRegenPercent.Value);
        }
        finally
        {
            Restore(original);
        }
    }

    [Fact]
    public void SubscribedChange_ResizesEveryWard_AndRefreshesLocalPlayerStats_UnsubscribedDoesNeither()
    {
        var player = SpawnPlayer(Vector3.zero);
        var wards = new[] { PlaceWard(Vector3.zero), PlaceWard(new Vector3(200f, 0f, 0f)) };
        Consecrate(wards[0], DeityType.Odin, 1);
        foreach (var ward in wards) ward.m_radius = 1f;

        // A setting without the refresh subscription leaves the hand-set radius of 1 on both wards
        // and adds no modifier.
        Set(ModConfig.OdinTier2DetectionReductionPercent, 10f);
        Assert.All(wards, ward => Assert.Equal(1f, ward.m_radius));
        Assert.Empty(CharacterStatManager.GetModifiers(player));

        // A subscribed setting resizes every ward: the Odin ward gets the fixed 45 and the
        // undedicated ward gets 32. It also gives the player standing in the Odin ward a 0.4
        // stamina regen modifier owned by the sync service.
        Set(ModConfig.OdinTier1StaminaRegenPercent, 40f);
        Assert.Equal(new[] { 45f, 32f }, wards.Select(ward => ward.m_radius));
        var stamina = Assert.Single(CharacterStatManager.GetModifiers(player), m => m.Stat == CharacterStats.StaminaRegen);
        Assert.Equal(0.4f, stamina.Value, 3);
        Assert.Equal(WardStatSyncService.OwnerKey, stamina.Owner);
    }
}
