// Stand-in for the game's own classes (global namespace), not the game: the ward, its network
// state, pieces, items and text, each doing the plain work the plug-in relies on. The game's own
// access rule for wards is not rebuilt (CheckAccess grants access). The world clock, the local
// player, item prefabs and text are set by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, object> _values = new();
    private long _owner;

    public ZDO(long owner) { _owner = owner; }

    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;

    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);

    public void Set(string name, bool value) => _values[name] = value;
    public void Set(string name, string value) => _values[name] = value;
    public void Set(string name, long value) => _values[name] = value;
    public void Set(string name, float value) => _values[name] = value;

    private T Get<T>(string name, T defaultValue) => _values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
}

public static class ZDOVars
{
    public static readonly string s_enabled = "enabled";
    public static readonly string s_pregnant = "pregnant";
    public static readonly string s_tameTimeLeft = "TameTimeLeft";
    public static readonly string s_tameLastFeeding = "TameLastFeeding";
}

/// <summary>The network session: this peer's id and the world clock, which the host advances.</summary>
public class ZNet
{
    public static ZNet instance = new();

    public long m_uid = 1L;
    public DateTime m_time = new(2026, 1, 1);

    public long GetUID() => m_uid;
    public DateTime GetTime() => m_time;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO(ZNet.instance.GetUID());

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.instance.GetUID());
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new();

    public Requirement[] m_resources = Array.Empty<Requirement>();
    public int m_comfort;
    public bool m_invalidPlacementHighlight;
    private long m_creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>An effect: Create spawns one object of that name at the point.</summary>
public class EffectList
{
    public string m_name = "vfx";

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var effect = new GameObject(m_name);
        effect.transform.position = basePos;
        return new[] { effect };
    }
}

/// <summary>The ward. The game runs UpdateStatus every second.</summary>
public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new();

    public string m_name = "Ward";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public CircleProjector m_areaMarker;
    public MeshRenderer m_model;
    public GameObject m_enabledEffect;
    public EffectList m_addPermittedEffect = new() { m_name = "vfx_ward_permitted" };
    public EffectList m_flashEffect = new() { m_name = "vfx_ward_flash" };

    private ZNetView m_nview;
    private Piece m_piece;
    private readonly List<long> m_permitted = new();
    private float m_statusTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private void Update()
    {
        m_statusTimer += Time.deltaTime;
        if (m_statusTimer < 1f) return;
        m_statusTimer = 0f;
        UpdateStatus();
    }

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabledByDefault);

    public string GetHoverText()
    {
        string state = IsEnabled() ? "Active" : "Inactive";
        string action = IsEnabled() ? "Deactivate" : "Activate";
        return Localization.instance.Localize($"{m_name} ( {state} )\n[<color=yellow><b>$KEY_Use</b></color>] {action}");
    }

    /// <summary>A single use toggles the ward; a held use does nothing.</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        SetEnabled(!IsEnabled());
        return true;
    }

    public void SetEnabled(bool enabled)
    {
        m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
        UpdateStatus();
    }

    public void UpdateStatus()
    {
        if (m_enabledEffect != null) m_enabledEffect.SetActive(IsEnabled());
    }

    public void ShowAreaMarker()
    {
        if (m_areaMarker != null) m_areaMarker.gameObject.SetActive(true);
    }

    public void AddPermitted(long playerID) => m_permitted.Add(playerID);

    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID) || (m_piece != null && m_piece.GetCreator() == playerID);

    private void FlashShield(bool flashConnected) => m_flashEffect.Create(transform.position, Quaternion.identity);

    /// <summary>The game's own ward rule is not rebuilt: access is granted.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }
    }
}

/// <summary>The registry of item prefabs, found by their object's name.</summary>
public class ObjectDB
{
    public static ObjectDB instance = new();

    public List<GameObject> m_items = new();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

/// <summary>Items held, counted by their shared name.</summary>
public class Inventory
{
    private readonly Dictionary<string, int> m_items = new();

    public void AddItem(string name, int stack) => m_items[name] = CountItems(name) + stack;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_items.TryGetValue(name, out var count) ? count : 0;

    public bool RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        int held = CountItems(name);
        m_items[name] = Math.Max(0, held - amount);
        return held >= amount;
    }
}

/// <summary>Replaces each $token it knows with its text (KEY_Use is the use key); unknown tokens stay.</summary>
public class Localization
{
    public static Localization instance = new();

    private readonly Dictionary<string, string> m_words = new() { ["KEY_Use"] = "E" };

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

/// <summary>The on-screen message area; it keeps what it has shown.</summary>
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance = new();

    public readonly List<string> m_shown = new();

    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}
