// Stand-in for the game's people and world systems (global namespace), not the game: each method
// the plug-in patches does the plain work its name says (a hit takes health, a timer counts, the
// weather is what the host sets), so a patch's effect shows in what the game then does. The
// game's own rules (AI, weather, raids, crafting) are not rebuilt.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_bodyArmor;
    public float m_speed = 4f;
    public float m_walkSpeed = 2f;
    public bool m_tamed;

    /// <summary>Only the local player's messages reach the screen.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer) MessageHud.instance.ShowMessage(type, msg);
    }

    public void Damage(HitData hit) => m_health -= hit.m_damage.m_damage;
    public float GetBodyArmor() => m_bodyArmor;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public readonly HashSet<string> m_knownMaterial = new();
    public readonly List<Food> m_foods = new();
    private long m_playerID;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;

    public enum PlacementStatus { Valid, Invalid, PrivateZone }

    public class Food
    {
        public string m_name;
        public float m_time;
    }

    public void SetPlayerID(long playerID) => m_playerID = playerID;
    public long GetPlayerID() => m_playerID;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    /// <summary>The host hands the ghost of the piece being placed.</summary>
    public void SetupPlacementGhost(GameObject ghost) => m_placementGhost = ghost;

    /// <summary>The ghost stands where the piece would go; the game's own placement rules are not rebuilt.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        m_placementStatus = m_placementGhost != null ? PlacementStatus.Valid : PlacementStatus.Invalid;
    }

    /// <summary>Builds the piece where the ghost stands: it is moved there, owned by this player and activated.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return false;
        piece.transform.position = m_placementGhost.transform.position;
        piece.SetCreator(GetPlayerID());
        piece.gameObject.SetActive(true);
        return true;
    }

    /// <summary>Counts every food's timer down by dt; a food whose time runs out is gone.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (var food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(food => food.m_time <= 0f);
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public HitType m_hitType;
    private Character m_attacker;

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall }

    public struct DamageTypes
    {
        public float m_damage;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;

    /// <summary>Armour takes its points off the damage, down to nothing.</summary>
    public void ApplyArmor(float ac) => m_damage.m_damage = Math.Max(0f, m_damage.m_damage - ac);
}

public class Skills : MonoBehaviour
{
    public readonly Dictionary<SkillType, float> m_progress = new();

    public enum SkillType { None, Swords, Axes, Bows, WoodCutting, Run }

    /// <summary>Each raise adds one step of progress, times the factor.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        m_progress.TryGetValue(skillType, out var progress);
        m_progress[skillType] = progress + factor;
    }
}

/// <summary>The weather the host sets.</summary>
public class EnvMan
{
    public static EnvMan instance = new();

    public bool m_isWet;
    public bool m_isCold;
    public bool m_isFreezing;

    public bool CalculateCold() => m_isCold;
    public bool CalculateFreezing() => m_isFreezing;
    public bool CalculateWet() => m_isWet;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit) => m_health -= hit.m_damage.m_damage;
    public bool IsWet() => EnvMan.instance.m_isWet;
}

public class Fireplace : MonoBehaviour
{
    public bool m_wet;

    /// <summary>Rain puts the fire out.</summary>
    public void CheckWet() => m_wet = EnvMan.instance.m_isWet;
    public bool IsBurning() => !m_wet;
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;

    public bool CanSeeTarget(Character target) => Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    /// <summary>Moves the creature's own character toward its target by its current speed.</summary>
    public bool UpdateAI(float dt)
    {
        var character = GetComponent<Character>();
        if (character == null || m_targetCreature == null) return false;
        Vector3 from = character.transform.position, to = m_targetCreature.transform.position;
        float distance = Vector3.Distance(from, to);
        float step = Math.Min(1f, character.m_speed * dt / Math.Max(distance, 0.0001f));
        character.transform.position = new Vector3(from.x + (to.x - from.x) * step, from.y + (to.y - from.y) * step, from.z + (to.z - from.z) * step);
        return true;
    }
}

public class RandomEvent
{
    public string m_name = "";
}

/// <summary>Chooses where a raid starts: at each player taking part.</summary>
public class RandEventSystem
{
    public struct PlayerEventData
    {
        public Vector3 position;
    }

    public List<Vector3> GetValidEventPoints(RandomEvent ev, List<PlayerEventData> characters) => characters.ConvertAll(c => c.position);
}

public class Plant : MonoBehaviour
{
    private DateTime m_plantTime;

    private void Awake() => m_plantTime = ZNet.instance.GetTime();

    public double TimeSincePlanted() => (ZNet.instance.GetTime() - m_plantTime).TotalSeconds;
}

public class CookingStation : MonoBehaviour
{
    private DateTime m_lastTime;

    private void Awake() => m_lastTime = ZNet.instance.GetTime();

    /// <summary>World seconds since the last call.</summary>
    public float GetDeltaTime()
    {
        var now = ZNet.instance.GetTime();
        var dt = (float)(now - m_lastTime).TotalSeconds;
        m_lastTime = now;
        return dt;
    }
}

public class Fermenter : MonoBehaviour
{
    private DateTime m_startTime;

    private void Awake() => m_startTime = ZNet.instance.GetTime();

    public double GetFermentationTime() => (ZNet.instance.GetTime() - m_startTime).TotalSeconds;
}

public class Windmill : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
    public Windmill m_windmill;
    private DateTime m_lastTime;

    private void Awake() => m_lastTime = ZNet.instance.GetTime();

    /// <summary>World seconds since the last call.</summary>
    public double GetDeltaTime()
    {
        var now = ZNet.instance.GetTime();
        var dt = (now - m_lastTime).TotalSeconds;
        m_lastTime = now;
        return dt;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_pregnancyDuration = 60f;

    /// <summary>Due once the pregnancy stored on the creature is older than its duration.</summary>
    public bool IsDue()
    {
        long pregnant = GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        return pregnant != 0L && (ZNet.instance.GetTime() - new DateTime(pregnant)).TotalSeconds > m_pregnancyDuration;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;

    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();

    /// <summary>Takes 3 s off the remaining taming time while the creature is fed.</summary>
    public void TamingUpdate()
    {
        if (!IsHungry()) DecreaseRemainingTime(3f);
    }

    public bool IsHungry()
    {
        long fed = Zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return fed == 0L || (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public float GetRemainingTime() => Zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);

    private void DecreaseRemainingTime(float time) => Zdo.Set(ZDOVars.s_tameTimeLeft, Math.Max(0f, GetRemainingTime() - time));
}

public class SE_Rested
{
    /// <summary>1 plus the comfort of every piece within 10 m of the player.</summary>
    public static int CalculateComfortLevel(Player player)
    {
        int comfort = 1;
        foreach (var piece in Piece.s_allPieces)
        {
            if (Vector3.Distance(piece.transform.position, player.transform.position) <= 10f) comfort += piece.m_comfort;
        }
        return comfort;
    }
}

/// <summary>The crafting panel: UpdateRecipe runs the craft timer.</summary>
public class InventoryGui
{
    public static InventoryGui instance = new();

    public float m_craftTimer;

    public void UpdateRecipe(Player player, float dt) => m_craftTimer += dt;
}

/// <summary>The game menu: Escape opens or closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new() { ["JoyButtonB"] = KeyCode.JoystickButton1 };

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
}
