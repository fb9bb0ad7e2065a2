using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using VikingWards.Conduits;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingWards.Tests;

/// <summary>Loads the plug-in once for all tests, as BepInEx does: a config folder, then Plugin on a GameObject.</summary>
public sealed class PluginFixture : IDisposable
{
    public string ConfigFolder { get; } = Path.Combine(Path.GetTempPath(), "vikingwards-tests-" + Guid.NewGuid().ToString("N"));
    public string ConfigFile => Path.Combine(ConfigFolder, Plugin.ModGuid + ".cfg");
    public string Log { get; private set; } = "";
    public GameObject Host { get; private set; } = null!;

    public PluginFixture()
    {
        Paths.ConfigPath = ConfigFolder;
        Load();
    }

    public void Load()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Host = new GameObject("BepInEx_Manager");
            Host.AddComponent<Plugin>();
        }
        finally
        {
            Console.SetOut(console);
        }
        Log = log.ToString();
    }

    public void Unload() => UnityEngine.Object.Destroy(Host);

    public void Dispose()
    {
        Unload();
        Directory.Delete(ConfigFolder, true);
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}

/// <summary>A stand-in world for one test: what it creates, and the settings it changes, are undone afterwards.</summary>
[Collection("Plugin")]
public abstract class WorldTest : IDisposable
{
    private readonly List<GameObject> _created = new();
    private readonly List<Action> _undo = new();

    protected WorldTest(PluginFixture fixture)
    {
        Fixture = fixture;
    }

    protected PluginFixture Fixture { get; }

    protected GameObject Create(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        _created.Add(go);
        return go;
    }

    /// <summary>Changes a setting as a settings menu does, through its Value; it is put back after the test.</summary>
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        var old = entry.Value;
        _undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected Player SpawnPlayer(Vector3 position, long id = 1L, bool local = true)
    {
        var go = Create("Player");
        go.transform.position = position;
        var player = go.AddComponent<Player>();
        go.AddComponent<Skills>();
        player.SetPlayerID(id);
        if (local) Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Builds a ward as its prefab has it (marker, glowing model, and what <paramref name="prefab"/> adds), fields filled before it wakes, then activates it.</summary>
    protected PrivateArea PlaceWard(Vector3 position, long creator = 1L, bool enabled = true, Action<GameObject> prefab = null)
    {
        var go = Create("guard_stone");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(creator);
        var ward = go.AddComponent<PrivateArea>();
        var marker = new GameObject("AreaMarker", typeof(CircleProjector), typeof(LineRenderer));
        marker.transform.SetParent(go.transform, false);
        ward.m_areaMarker = marker.GetComponent<CircleProjector>();
        var model = new GameObject("model", typeof(MeshRenderer));
        model.transform.SetParent(go.transform, false);
        ward.m_model = model.GetComponent<MeshRenderer>();
        ward.m_model.materials = new[] { new Material("Guardstone_Glow"), new Material("Guardstone_Stone") };
        prefab?.Invoke(go);
        go.SetActive(true);
        if (enabled) WardConduitManager.GetNetView(ward).GetZDO().Set(ZDOVars.s_enabled, true);
        return ward;
    }

    /// <summary>Dedicates the ward and records the deity's first rites as consecrated, as the dialog leaves them.</summary>
    protected static void Consecrate(PrivateArea ward, DeityType deity, int rites)
    {
        WardConduitManager.SetActiveGod(ward, deity);
        var ids = WardRiteRegistry.GetForDeity(deity).Take(rites).Select(r => r.Id);
        WardConduitManager.GetNetView(ward).GetZDO().Set(WardConduitManager.ZDO_UnlocksKey, string.Join(",", ids));
        WardConduitManager.ApplyVisualAndRadius(ward);
    }

    public virtual void Dispose()
    {
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        foreach (var go in _created) UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
        MessageHud.instance.m_shown.Clear();
    }
}
