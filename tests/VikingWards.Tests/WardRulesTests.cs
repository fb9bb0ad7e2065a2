/*
 * Covers the in-world rules of consecrated wards: how a ward looks, how large its radius is, where
 * a new ward may be placed or switched on, and which stat blessings a player inside receives.
 * Tests build wards and players with the WorldTest helpers, and set the patron and rites through
 * Consecrate, SetActiveGod or the ward's ZDO. They then drive the game's own entry points, such as
 * UpdateStatus, UpdatePlacementGhost, TryPlacePiece, Interact and SetEnabled. Blessings are read
 * from CharacterStatManager and filtered to the "VikingWards" owner, so modifiers from other
 * owners stay out of the comparisons.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingLib.Stats;
using VikingWards.Conduits;
using VikingWards.Configuration;
using Xunit;

namespace VikingWards.Tests;

public sealed class WardRulesTests : WorldTest
{
    /// <summary>
    /// Thor's tint comes from the same config lookup the mod uses, so the colour checks do not
    /// depend on a written-out colour.
    /// </summary>
    private static readonly Color Thor = ModConfig.GetDeityColor(DeityType.Thor);

    public WardRulesTests(PluginFixture fixture) : base(fixture)
    {
    }

    /// <summary>A ward whose prefab also holds a light and two particle systems.</summary>
    private PrivateArea WardWithEffects(Vector3 position) => PlaceWard(position, prefab: go =>
    {
        Child(go, "Point light", typeof(Light));
        Child(go, "vfx_GlowPulse", typeof(ParticleSystem));
        Child(go, "sparks", typeof(ParticleSystem));
    });

    /// <summary>
    /// SetParent with false keeps the child's local transform as created, instead of adjusting it
    /// to hold a world position.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        var child = new GameObject(name, components);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>
    /// Single throws when the name is missing or appears twice, so each lookup also asserts that
    /// exactly one such particle system exists.
    /// </summary>
    private static ParticleSystem Particles(PrivateArea ward, string name) =>
        ward.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == name);

    /// <summary>
    /// The placement status is a private field of Player, so it is read through Harmony's Traverse.
    /// </summary>
    private static Player.PlacementStatus Status(Player player) => Traverse.Create(player).Field<Player.PlacementStatus>("m_placementStatus").Value;

    private static List<(CharacterStats, ModifierKind, float)> Blessings(Player player) => CharacterStatManager.GetModifiers(player)
        .Where(m => m.Owner == "VikingWards").Select(m => (m.Stat, m.Kind, m.Value)).ToList();

    [Fact]
    public void WardLook_AppliedOnWake_FollowsPatronOnUpdateStatus_AndSettingChangesResizeEveryWard()
    {
        var ward = WardWithEffects(Vector3.zero);
        var line = ward.m_areaMarker.GetComponent<LineRenderer>();
        var glow = ward.m_model.materials[0];
        // An undedicated ward keeps 32 on both the ward and its marker and gets the default look.
        // Emission is on, the second material is untouched, the light is warm, the pulse particles
        // are switched fully off, the sparks are tinted and the line renderer is white.
        Assert.Equal((32f, 32f), (ward.m_radius, ward.m_areaMarker.m_radius));
        Assert.True(glow.IsKeywordEnabled("_EMISSION"));
        Assert.Equal(new Color(1.934f, 1.017f, 0.185f, 1f), glow.GetColor("_EmissionColor"));
        Assert.Equal(Color.white, glow.GetColor("_Color"));
        Assert.Equal(default, ward.m_model.materials[1].GetColor("_Color"));
        var light = ward.GetComponentsInChildren<Light>(true).Single();
        Assert.Equal((new Color(1f, 0.75f, 0.35f, 1f), 2.5f, 3f), (light.color, light.intensity, light.range));
        var pulse = Particles(ward, "vfx_GlowPulse");
        Assert.False(pulse.emission.enabled || pulse.isPlaying || pulse.gameObject.activeSelf);
        Assert.Equal(new Color(1f, 0.5f, 0.1f, 1f), Particles(ward, "sparks").main.startColor);
        Assert.Equal((Color.white, Color.white), (line.startColor, line.endColor));

        // Another peer dedicated the ward to Thor with two rites; the game's next UpdateStatus applies it.
        var zdo = WardConduitManager.GetNetView(ward).GetZDO();
        zdo.Set(WardConduitManager.ZDO_GodKey, "Thor");
        zdo.Set(WardConduitManager.ZDO_UnlocksKey, string.Join(",", WardRiteRegistry.GetForDeity(DeityType.Thor).Take(2).Select(r => r.Id)));
        ward.UpdateStatus();
        glow = ward.m_model.materials[0];
        // Once there is a patron and dynamic radius is off, the fixed WardRadius of 45 applies.
        // Emission becomes twice Thor's colour, while the base colour and both line ends take the
        // colour unchanged.
        Assert.Equal((45f, 45f), (ward.m_radius, ward.m_areaMarker.m_radius));
        Assert.Equal((Thor * 2f, Thor), (glow.GetColor("_EmissionColor"), glow.GetColor("_Color")));
        Assert.Equal((Thor, Thor), (line.startColor, line.endColor));

        var odin = PlaceWard(new Vector3(500f, 0f, 0f));
        Consecrate(odin, DeityType.Odin, 5);
        // Switching DynamicRadius on resizes every ward at once: Thor's ward with two rites goes
        // to 44 and the Odin ward with five goes to 68.
        Set(ModConfig.DynamicRadius, true);
        Assert.Equal((44f, 44f), (ward.m_radius, ward.m_areaMarker.m_radius));
        Assert.Equal((68f, 68f), (odin.m_radius, odin.m_areaMarker.m_radius));
    }

    [Fact]
    public void Radius_IsFixedOrByPatronRuneCount_AndUndedicatedWardsStayAt32()
    {
        var ward = PlaceWard(Vector3.zero);
        Set(ModConfig.WardRadius, 60f);
        // Rites are stored but no patron is set, so they do not count and the ward stays at 32
        // even though the fixed radius is 60.
        WardConduitManager.GetNetView(ward).GetZDO().Set(WardConduitManager.ZDO_UnlocksKey, "odin_1_sanctuary,odin_2_shroud");
        ward.UpdateStatus();
        Assert.Equal(32f, ward.m_radius);
        Consecrate(ward, DeityType.Odin, 3);
        Assert.Equal(60f, ward.m_radius);

        Set(ModConfig.DynamicRadius, true);
        // With dynamic radius the size follows only the patron's rite count: 0 to 5 rites give 32,
        // 38, 44, 50, 58 and 68.
        var expected = new[] { 32f, 38f, 44f, 50f, 58f, 68f };
        for (int runes = 0; runes <= 5; runes++)
        {
            Consecrate(ward, DeityType.Thor, runes);
            Assert.Equal(expected[runes], ward.m_radius);
        }

        // Thor's five rites stay stored, but only the patron's rites count.
        WardConduitManager.SetActiveGod(ward, DeityType.Odin);
        Assert.Equal(32f, ward.m_radius);
    }

    [Fact]
    public void WardGhost_ShowsItsMarker_IsMarkedWhereItOverlaps_AndPlacingItIsRefused()
    {
        var player = SpawnPlayer(Vector3.zero);
        PlaceWard(Vector3.zero);
        // The ghost is a disabled ward 70 m from an active one, with its marker hidden as on a
        // fresh ghost.
        var ghost = PlaceWard(new Vector3(70f, 0f, 0f), enabled: false);
        ghost.m_areaMarker.gameObject.SetActive(false);
        player.SetupPlacementGhost(ghost.gameObject);

        // Updating the ghost shows its marker at the configured 45 m. Because 70 m is less than 32
        // + 45 = 77 m, the status becomes PrivateZone and the piece is highlighted as invalid.
        player.UpdatePlacementGhost(false);
        Assert.True(ghost.m_areaMarker.gameObject.activeSelf);
        Assert.Equal(45f, ghost.m_areaMarker.m_radius);
        Assert.Equal(Player.PlacementStatus.PrivateZone, Status(player));
        Assert.True(ghost.GetComponent<Piece>().m_invalidPlacementHighlight);
        // Placing is refused, and the single message states the 77 m that would be needed.
        Assert.False(player.TryPlacePiece(PlaceWard(new Vector3(500f, 0f, 0f), enabled: false).GetComponent<Piece>()));
        Assert.Contains("Cannot place ward: Must be at least 77m from other active wards!", Assert.Single(MessageHud.instance.m_shown));
    }

    [Fact]
    public void Placement_UsesEachWardsRadius_AllowsTouchingEdges_IgnoresDisabledWards_NonWardPieces_AndOtherPlayers()
    {
        Set(ModConfig.DynamicRadius, true);
        var player = SpawnPlayer(Vector3.zero);
        // Under dynamic radius the five-rite Odin ward measures 68 m and the undedicated ghost 32
        // m, so 100 m is needed. The disabled ward at 110 m is left out of the check.
        Consecrate(PlaceWard(Vector3.zero), DeityType.Odin, 5);
        PlaceWard(new Vector3(110f, 0f, 0f), enabled: false);
        var ghost = PlaceWard(new Vector3(99f, 0f, 0f), enabled: false);
        var wardPiece = PlaceWard(new Vector3(500f, 0f, 0f), enabled: false).GetComponent<Piece>();
        player.SetupPlacementGhost(ghost.gameObject);

        player.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.PrivateZone, Status(player));
        Assert.False(player.TryPlacePiece(wardPiece));
        Assert.Contains("at least 100m", Assert.Single(MessageHud.instance.m_shown));

        // At exactly 100 m the two edges touch and placement is allowed, so only a distance
        // strictly below the sum of the radii is refused.
        ghost.transform.position = new Vector3(100f, 0f, 0f);
        player.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.Valid, Status(player));
        Assert.True(player.TryPlacePiece(wardPiece));

        // A piece that is not a ward is not checked against ward areas, even 10 m from the Odin
        // ward.
        var stone = Create("stone_wall", typeof(Piece));
        stone.transform.position = new Vector3(10f, 0f, 0f);
        player.SetupPlacementGhost(stone);
        player.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.Valid, Status(player));
        Assert.True(player.TryPlacePiece(Create("stone_wall", typeof(Piece)).GetComponent<Piece>()));

        // A player who is not local is not checked either: a ward 10 m from the Odin ward is
        // accepted and no second message appears.
        var other = SpawnPlayer(Vector3.zero, id: 2L, local: false);
        ghost.transform.position = new Vector3(10f, 0f, 0f);
        other.SetupPlacementGhost(ghost.gameObject);
        other.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.Valid, Status(other));
        Assert.True(other.TryPlacePiece(wardPiece));
        Assert.Single(MessageHud.instance.m_shown);
    }

    [Fact]
    public void SwitchingOnAnOverlappingWard_IsRefusedWithItsMessage_SwitchingOffNeverIs()
    {
        var player = SpawnPlayer(Vector3.zero);
        var first = PlaceWard(Vector3.zero);
        // The second ward is 60 m from the first, which is less than 32 + 32 = 64 m. The third
        // ward overlaps the first, but it was placed directly without going through a check.
        var second = PlaceWard(new Vector3(60f, 0f, 0f), enabled: false);
        var third = PlaceWard(new Vector3(0f, 0f, 10f));

        // Switching on through Interact is refused, the ward stays off and the overlap message is
        // shown.
        second.Interact(player, false, false);
        Assert.False(second.IsEnabled());
        Assert.Equal("Cannot activate ward: Divine boundary overlaps another active ward!", Assert.Single(MessageHud.instance.m_shown));

        // Switching off is never checked. Once both neighbours are off, the second ward can be
        // switched on and no new message appears.
        third.SetEnabled(false);
        first.SetEnabled(false);
        Assert.False(first.IsEnabled() || third.IsEnabled());
        second.SetEnabled(true);
        Assert.True(second.IsEnabled());
        Assert.Single(MessageHud.instance.m_shown);
    }

    [Fact]
    public void UpdateStatus_BlessesThePlayerInsideTheWard_DropsItOnLeavingOrSwitchOff_KeepsOtherOwners()
    {
        var player = SpawnPlayer(Vector3.zero);
        // A modifier owned by "Other" is set first, to show that the ward replaces only modifiers
        // under its own owner.
        var mead = StatModifier.Flat(CharacterStats.HealthRegen, 5f, "Mead", owner: "Other");
        CharacterStatManager.ReplaceModifiersByOwner(player, "Other", new List<StatModifier> { mead });
        var ward = PlaceWard(Vector3.zero);
        Consecrate(ward, DeityType.Tyr, 1);

        // One Tyr rite gives three blessings, in this order, while the player stands at the
        // centre.
        ward.UpdateStatus();
        Assert.Equal(new[] { CharacterStats.StaggerResistance, CharacterStats.BlockPowerMultiplier, CharacterStats.DamagePhysical },
            Blessings(player).Select(b => b.Item1));
        // At 50 m the player is outside the 32 m radius, so the next UpdateStatus removes the
        // blessings; coming back restores all three.
        player.transform.position = new Vector3(50f, 0f, 0f);
        ward.UpdateStatus();
        Assert.Empty(Blessings(player));
        player.transform.position = Vector3.zero;
        ward.UpdateStatus();
        Assert.Equal(3, Blessings(player).Count);
        // Switching the ward off drops the blessings at once, without another UpdateStatus, and
        // the "Other" modifier survives as the very same instance.
        ward.SetEnabled(false);
        Assert.Empty(Blessings(player));
        Assert.Same(mead, Assert.Single(CharacterStatManager.GetModifiers(player)));
    }

    [Fact]
    public void Blessings_FollowThePatron_ItsTier_AndThePermission()
    {
        // The ward's creator is 1 and the player is 2, so nothing is given until 2 is added to the
        // permitted list.
        var player = SpawnPlayer(Vector3.zero, id: 2L);
        var ward = PlaceWard(Vector3.zero, creator: 1L);
        Consecrate(ward, DeityType.Thor, 2);
        ward.UpdateStatus();
        Assert.Empty(Blessings(player));

        ward.AddPermitted(2L);
        ward.UpdateStatus();
        // Two Thor rites give a flat 75 carry weight and a 20% increase to run and jog speed.
        Assert.Equal(new[] { (CharacterStats.MaxCarryWeight, ModifierKind.Flat, 75f), (CharacterStats.RunSpeed, ModifierKind.Increased, 0.2f),
            (CharacterStats.JogSpeed, ModifierKind.Increased, 0.2f) }, Blessings(player));

        // Going back to one rite leaves a single blessing.
        Consecrate(ward, DeityType.Thor, 1);
        ward.UpdateStatus();
        Assert.Single(Blessings(player));
        // Odin's first blessing needs an Odin rite: Thor's stay stored but do not count.
        WardConduitManager.SetActiveGod(ward, DeityType.Odin);
        ward.UpdateStatus();
        Assert.Empty(Blessings(player));
    }
}
