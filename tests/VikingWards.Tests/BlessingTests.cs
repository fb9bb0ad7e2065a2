/*
 * Checks each deity's ward blessings end to end by placing a ward, consecrating it to a deity at a
 * tier, putting players and objects at points along the x axis and calling the game's own methods.
 * Each test then asserts the scaled damage, sight, weather, crafting, growth, speed or taming
 * value. Setup comes from WorldTest's helpers. This class only saves the shared singletons it
 * changes and puts them back in Dispose. Expected numbers rest on a ward radius of 45 m and on the
 * 100 health that walls and players are seen to start with.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingWards.Conduits;
using VikingWards.Configuration;
using Xunit;

namespace VikingWards.Tests;

public sealed class BlessingTests : WorldTest
{
    /// <summary>
    /// The tests move or overwrite this world state: the clock, the craft timer and the weather.
    /// Dispose writes the saved values back so the next test starts from the same clock, timer and
    /// weather.
    /// </summary>
    private readonly DateTime _time = ZNet.instance.m_time;
    private readonly float _craftTimer = InventoryGui.instance.m_craftTimer;
    private readonly (bool, bool, bool) _weather = (EnvMan.instance.m_isWet, EnvMan.instance.m_isCold, EnvMan.instance.m_isFreezing);

    public BlessingTests(PluginFixture fixture) : base(fixture)
    {
    }

    public override void Dispose()
    {
        ZNet.instance.m_time = _time;
        InventoryGui.instance.m_craftTimer = _craftTimer;
        (EnvMan.instance.m_isWet, EnvMan.instance.m_isCold, EnvMan.instance.m_isFreezing) = _weather;
        base.Dispose();
    }

    /// <summary>
    /// Creates an object named after T, with T as its first component and any extra types after it.
    /// It places the object x metres along the x axis, where the wards sit at the origin, and
    /// returns the T component.
    /// </summary>
    private T Make<T>(float x, params Type[] more) where T : Component
    {
        var go = Create(typeof(T).Name, more.Prepend(typeof(T)).ToArray());
        go.transform.position = new Vector3(x, 0f, 0f);
        return go.GetComponent<T>();
    }

    /// <summary>
    /// Only the plain damage amount is filled in, so a hit reads back as a direct health loss. A
    /// null attacker gives an unattributed hit, used for the weather and fall cases.
    /// </summary>
    private static HitData Hit(float damage, Character attacker = null, HitData.HitType type = HitData.HitType.PlayerHit)
    {
        var hit = new HitData { m_hitType = type };
        hit.m_damage.m_damage = damage;
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>
    /// Reports how far one recipe update with a one-second step moves the craft timer. The tests
    /// compare this per-second figure with 1.6 or with Quick's 1.5 cut.
    /// </summary>
    private static float Crafted(Player player)
    {
        float before = InventoryGui.instance.m_craftTimer;
        InventoryGui.instance.UpdateRecipe(player, 1f);
        return InventoryGui.instance.m_craftTimer - before;
    }

    /// <summary>
    /// Destroys the flash once found, so each call only sees flashes made since the last one. The
    /// stub's Destroy acts at once, so the next Find cannot see the old one.
    /// </summary>
    private static bool Flashed()
    {
        var flash = GameObject.Find("vfx_ward_flash");
        if (flash != null) UnityEngine.Object.Destroy(flash);
        return flash != null;
    }

    private void SetWeather(bool bad) => (EnvMan.instance.m_isWet, EnvMan.instance.m_isCold, EnvMan.instance.m_isFreezing) = (bad, bad, bad);

    [Fact]
    public void Odin_Sanctuary_Sight_FallDamage_Raids_AndSkillGain()
    {
        // Both the owner at 5 m and the remote intruder at 6 m stand inside the tier 5 Odin ward.
        Consecrate(PlaceWard(Vector3.zero), DeityType.Odin, 5);
        var owner = SpawnPlayer(new Vector3(5f, 0f, 0f));
        var intruder = SpawnPlayer(new Vector3(6f, 0f, 0f), 2L, local: false);
        var wall = Make<WearNTear>(3f);

        // The intruder's 40-point hits are expected to leave both the wall and the owner at their
        // full 100.
        wall.Damage(Hit(40f, intruder));
        owner.Damage(Hit(40f, intruder));
        Assert.Equal(100f, wall.m_health);
        Assert.Equal(100f, owner.m_health);
        // With the intruder as local player, CheckAccess with its flash flag set must deny the
        // wall's spot and spawn the flash effect.
        Player.m_localPlayer = intruder;
        Assert.False(PrivateArea.CheckAccess(wall.transform.position, 0f, true, false));
        Assert.True(Flashed());

        // The wolf has a 30 m view range. It must not see the owner from 20 m away but must see
        // them from 15 m.
        var wolf = Make<BaseAI>(25f);
        wolf.m_viewRange = 30f;
        Assert.False(wolf.CanSeeTarget(owner));
        wolf.transform.position = new Vector3(20f, 0f, 0f);
        Assert.True(wolf.CanSeeTarget(owner));

        // A 40 fall hit taking 100 only to 80 means fall damage inside the ward is halved.
        owner.Damage(Hit(40f, type: HitData.HitType.Fall));
        Assert.Equal(80f, owner.m_health);

        // There are 400 raid points inside the ward and one 100 m out. Roughly half the inside
        // points should be dropped, with 120 to 280 kept to allow for randomness, and the outside
        // point must remain.
        var raiders = Enumerable.Repeat(new RandEventSystem.PlayerEventData { position = new Vector3(10f, 0f, 0f) }, 400).ToList();
        raiders.Add(new RandEventSystem.PlayerEventData { position = new Vector3(100f, 0f, 0f) });
        var points = new RandEventSystem().GetValidEventPoints(new RandomEvent(), raiders);
        Assert.InRange(points.Count(p => p.x == 10f), 120, 280);
        Assert.Contains(new Vector3(100f, 0f, 0f), points);

        // One point of raise giving 1.3 progress is a 30% skill gain.
        owner.GetComponent<Skills>().RaiseSkill(Skills.SkillType.Swords, 1f);
        Assert.Equal(1.3f, owner.GetComponent<Skills>().m_progress[Skills.SkillType.Swords], 4);
    }

    [Fact]
    public void Thor_PieceArmor_WeatherImmunity_AndCraftingSpeed()
    {
        Consecrate(PlaceWard(Vector3.zero), DeityType.Thor, 4);
        var smith = SpawnPlayer(new Vector3(5f, 0f, 0f));
        var wall = Make<WearNTear>(3f);
        var fire = Make<Fireplace>(4f);
        SetWeather(true);

        // A 50 hit leaving 85 of 100 means the wall takes 15, a 70% cut. In bad weather the wall
        // must stay dry, the fire keep burning and the environment report no cold, freezing or
        // wet.
        wall.Damage(Hit(50f));
        Assert.Equal(85f, wall.m_health);
        Assert.False(wall.IsWet());
        fire.CheckWet();
        Assert.True(fire.IsBurning());
        Assert.False(EnvMan.instance.CalculateCold());
        Assert.False(EnvMan.instance.CalculateFreezing());
        Assert.False(EnvMan.instance.CalculateWet());
        Assert.Equal(1.6f, Crafted(smith), 4);
    }

    [Fact]
    public void Frey_FoodDrain_FoodFreeze_PlantGrowth_Cooking_Fermenting_AndWindmillSmelters()
    {
        var ward = PlaceWard(Vector3.zero);
        // At tier 0, ten seconds take the food from 100 to 95, the halved drain that the last test
        // falls back to.
        Consecrate(ward, DeityType.Frey, 0);
        var farmer = SpawnPlayer(new Vector3(5f, 0f, 0f));
        var food = new Player.Food { m_name = "Honey", m_time = 100f };
        farmer.m_foods.Add(food);
        farmer.UpdateFood(10f, false);
        Assert.Equal(95f, food.m_time);

        // Consecrating the same ward again at tier 4 freezes the food, so another 10 s leaves it
        // at 95.
        Consecrate(ward, DeityType.Frey, 4);
        farmer.UpdateFood(10f, false);
        Assert.Equal(95f, food.m_time);

        var plant = Make<Plant>(3f);
        var station = Make<CookingStation>(3f);
        var fermenter = Make<Fermenter>(3f);
        var windmill = Make<Smelter>(3f, typeof(Windmill));
        // Make only adds the Windmill component; the test links it to the smelter by hand.
        windmill.m_windmill = windmill.GetComponent<Windmill>();
        var kiln = Make<Smelter>(3f);
        // After 1000 s on the clock the expected readings are: plant growth 1.5 times, cooking and
        // fermenting 1.6 times, the windmill smelter doubled, and the smelter without a windmill
        // unchanged.
        ZNet.instance.m_time += TimeSpan.FromSeconds(1000);

        Assert.Equal(1500.0, plant.TimeSincePlanted(), 3);
        Assert.Equal(1600f, station.GetDeltaTime(), 2);
        Assert.Equal(1600.0, fermenter.GetFermentationTime(), 3);
        Assert.Equal(2000.0, windmill.GetDeltaTime(), 3);
        Assert.Equal(1000.0, kiln.GetDeltaTime(), 3);
    }

    [Fact]
    public void Tyr_BodyArmor_AndUntamedCreaturesSlowed()
    {
        Consecrate(PlaceWard(Vector3.zero), DeityType.Tyr, 5);
        var defender = SpawnPlayer(new Vector3(5f, 0f, 0f));
        Assert.Equal(25f, defender.GetBodyArmor());

        var troll = Make<MonsterAI>(20f, typeof(Character));
        var tame = Make<MonsterAI>(20f, typeof(Character));
        tame.GetComponent<Character>().m_tamed = true;
        // Both creatures target the defender. The untamed troll drops from speed 4 to 2.6, 35%
        // slower, and the tame one keeps 4.
        troll.m_targetCreature = tame.m_targetCreature = defender;
        troll.UpdateAI(0.1f);
        tame.UpdateAI(0.1f);
        Assert.Equal(2.6f, troll.GetComponent<Character>().m_speed, 4);
        Assert.Equal(4f, tame.GetComponent<Character>().m_speed);

        // A second update must not slow the troll again. Moving it 200 m away, well outside the
        // ward, restores speed 4.
        troll.UpdateAI(0.1f);
        Assert.Equal(2.6f, troll.GetComponent<Character>().m_speed, 4);
        troll.transform.position = new Vector3(200f, 0f, 0f);
        troll.UpdateAI(0.1f);
        Assert.Equal(4f, troll.GetComponent<Character>().m_speed);
    }

    [Fact]
    public void Freya_Pregnancy_TamingForTheOwner_AndComfort()
    {
        Consecrate(PlaceWard(Vector3.zero), DeityType.Freya, 4);
        var breeder = SpawnPlayer(new Vector3(5f, 0f, 0f));

        var boar = Make<Procreation>(3f, typeof(ZNetView));
        // The pregnancy is stamped at the current clock. It must not be due at 37 s and must be
        // due at 38 s.
        boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.m_time.Ticks);
        ZNet.instance.m_time += TimeSpan.FromSeconds(37);
        Assert.False(boar.IsDue());
        ZNet.instance.m_time += TimeSpan.FromSeconds(1);
        Assert.True(boar.IsDue());

        var wolf = Make<Tameable>(3f, typeof(ZNetView));
        var remoteWolf = Make<Tameable>(3f, typeof(ZNetView));
        var hungryWolf = Make<Tameable>(3f, typeof(ZNetView));
        // The remote wolf's record belongs to peer 99, and the hungry wolf is never fed. The
        // owned, fed wolf loses 5.4 s of taming in one update, 1.8 times the remote wolf's 3 s,
        // and the unfed wolf loses none.
        remoteWolf.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
        foreach (var fed in new[] { wolf, remoteWolf }) fed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.m_time.Ticks);
        wolf.TamingUpdate();
        remoteWolf.TamingUpdate();
        hungryWolf.TamingUpdate();
        Assert.Equal(1800f - 5.4f, wolf.GetRemainingTime(), 3);
        Assert.Equal(1797f, remoteWolf.GetRemainingTime());
        Assert.Equal(1800f, hungryWolf.GetRemainingTime());

        Assert.Equal(4, SE_Rested.CalculateComfortLevel(breeder));
    }

    [Fact]
    public void Blessings_HoldInAnEnabledWardOfTheirDeity_AtTheirTier_UpToTheEdge_PlayerOnesOnlyForPermittedPlayers()
    {
        var ward = PlaceWard(Vector3.zero);
        var smith = SpawnPlayer(new Vector3(45f, 0f, 0f)); // on the edge of the default 45 m ward
        var stranger = SpawnPlayer(new Vector3(0f, 0f, 45f), 2L, local: false);
        var wall = Make<WearNTear>(-45f);
        // A 50 hit costing exactly 15 marks Thor's wall armour. Quick counts more than 1.5 per
        // second of crafting as Thor's speed-up.
        bool Armoured()
        {
            float before = wall.m_health;
            wall.Damage(Hit(50f));
            return before - wall.m_health == 15f;
        }
        bool Quick(Player player) => Crafted(player) > 1.5f;

        Consecrate(ward, DeityType.Thor, 4);
        // At exactly 45 m the wall and the local smith are blessed. The stranger is in range but
        // not permitted, so it crafts normally. One centimetre further out, both blessings stop.
        Assert.Equal((true, true, false), (Armoured(), Quick(smith), Quick(stranger)));
        smith.transform.position = new Vector3(45.01f, 0f, 0f);
        wall.transform.position = new Vector3(-45.01f, 0f, 0f);
        Assert.Equal((false, false), (Armoured(), Quick(smith)));

        smith.transform.position = new Vector3(45f, 0f, 0f);
        wall.transform.position = new Vector3(-45f, 0f, 0f);
        // Tier 3 keeps the armour but not the crafting speed, and tier 0 keeps neither. At tier 4,
        // switching the ward's god to Frey or disabling the ward removes both.
        Consecrate(ward, DeityType.Thor, 3);
        Assert.Equal((true, false), (Armoured(), Quick(smith)));
        Consecrate(ward, DeityType.Thor, 0);
        Assert.False(Armoured());
        Consecrate(ward, DeityType.Thor, 4);
        WardConduitManager.SetActiveGod(ward, DeityType.Frey);
        Assert.Equal((false, false), (Armoured(), Quick(smith)));
        WardConduitManager.SetActiveGod(ward, DeityType.Thor);
        ward.SetEnabled(false);
        Assert.Equal((false, false), (Armoured(), Quick(smith)));
    }

    [Fact]
    public void Sanctuary_SparesOnlyWhatThePermittedHold_FlashesOnlyWhenAsked_AndStopsWhenSwitchedOff()
    {
        // Here the owner is remote, the intruder is the local player, and the visitor is a third,
        // remote player.
        Consecrate(PlaceWard(Vector3.zero), DeityType.Odin, 0);
        var owner = SpawnPlayer(new Vector3(5f, 0f, 0f), local: false);
        var intruder = SpawnPlayer(new Vector3(6f, 0f, 0f), 2L);
        var visitor = SpawnPlayer(new Vector3(7f, 0f, 0f), 3L, local: false);
        var wall = Make<WearNTear>(3f);

        // Under the tier 0 sanctuary, neither the owner's hit on the wall nor the intruder's hit
        // on the visitor is spared, so each drops from 100 to 60.
        wall.Damage(Hit(40f, owner));
        visitor.Damage(Hit(40f, intruder));
        Assert.Equal((60f, 60f), (wall.m_health, visitor.m_health));
        // A 5 m circle centred 50 m out reaches the 45 m edge and is denied, with no flash because
        // the flash flag is false. At 50.1 m the circle clears the ward and access is allowed.
        Assert.False(PrivateArea.CheckAccess(new Vector3(50f, 0f, 0f), 5f, false, false));
        Assert.False(Flashed());
        Assert.True(PrivateArea.CheckAccess(new Vector3(50.1f, 0f, 0f), 5f, true, false));

        // With the tier 0 sanctuary switched off, the intruder takes the wall from 60 to 20 and
        // the owner from 100 to 60. Access at the wall is then granted, so no flash is made.
        Set(ModConfig.OdinLevel0PvPSanctuary, false);
        wall.Damage(Hit(40f, intruder));
        owner.Damage(Hit(40f, intruder));
        Assert.Equal((20f, 60f), (wall.m_health, owner.m_health));
        Assert.True(PrivateArea.CheckAccess(wall.transform.position, 0f, true, false));
        Assert.False(Flashed());
    }

    [Fact]
    public void WeatherImmunityAndFoodFreezeSwitchesOff_LeaveTheWeather_AndFallBackToHalvedDrain()
    {
        Consecrate(PlaceWard(Vector3.zero), DeityType.Thor, 3);
        Consecrate(PlaceWard(new Vector3(200f, 0f, 0f)), DeityType.Frey, 2);
        var player = SpawnPlayer(new Vector3(5f, 0f, 0f));
        var wall = Make<WearNTear>(3f);
        var fire = Make<Fireplace>(4f);
        SetWeather(true);
        // With Thor's weather immunity off, the wall gets wet, the fire goes out and cold,
        // freezing and wet all hold. This is so even though the tier 3 ward covers them.
        Set(ModConfig.ThorTier3WeatherImmunity, false);
        Set(ModConfig.FreyTier2FoodFreeze, false);

        fire.CheckWet();
        Assert.Equal((true, false), (wall.IsWet(), fire.IsBurning()));
        Assert.Equal((true, true, true), (EnvMan.instance.CalculateCold(), EnvMan.instance.CalculateFreezing(), EnvMan.instance.CalculateWet()));

        var food = new Player.Food { m_name = "Honey", m_time = 100f };
        player.m_foods.Add(food);
        // The player moves 5 m inside the Frey tier 2 ward. With food freeze off, 10 s still drain
        // the food from 100 to 95.
        player.transform.position = new Vector3(205f, 0f, 0f);
        player.UpdateFood(10f, false);
        Assert.Equal(95f, food.m_time);
    }
}
