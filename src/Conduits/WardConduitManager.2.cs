using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace VikingWards.Conduits;

/// <summary>
/// Ward state for gods and rites, kept in each ward's ZDO so that every peer reads the same values.
/// The radius, the tint and the build cost are all derived from those two keys.
/// </summary>
public static class WardConduitManager
{
    public const string ZDO_GodKey = "VL_Ward_God";
    /// <summary>
    /// Rite ids must never contain a comma, because the list is split on commas when it is read
    /// back. The stored order follows the HashSet order, so it is not guaranteed to match the
    /// unlock order.
    /// </summary>
    public const string ZDO_UnlocksKey = "VL_Ward_Unlocks"; // Comma separated RiteIds, e.g. "odin_1_sanctuary,odin_2_shroud"

    private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> s_nviewRef = AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<PrivateArea, Piece> s_pieceRef = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
    private static readonly System.Reflection.FieldInfo s_allAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly Func<PrivateArea, long, bool> s_isPermittedRef = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    /// <summary>
    /// This holds the piece's own requirements the first time they are seen. Without it, each
    /// resync would start from an array that already holds the rite costs and add them again. The
    /// table is keyed weakly, so a destroyed piece can drop out of it.
    /// </summary>
    private static readonly ConditionalWeakTable<Piece, Piece.Requirement[]> s_baseResources = new();

    public static ZNetView GetNetView(PrivateArea ward)
    {
        if (ward == null) return null;
        // If the reflected field is still unset, for example before Awake, the lookup falls back
        // to the component on the same object.
        return s_nviewRef(ward) ?? ward.GetComponent<ZNetView>();
    }

    public static Piece GetPiece(PrivateArea ward)
    {
        if (ward == null) return null;
        return s_pieceRef(ward) ?? ward.GetComponent<Piece>();
    }

    public static List<PrivateArea> GetAllAreas()
    {
        // The static list is read through reflection. If the field cannot be found, an empty list
        // comes back, so callers simply loop over nothing.
        return (s_allAreasField?.GetValue(null) as List<PrivateArea>) ?? new List<PrivateArea>();
    }

    public static bool IsAreaEnabled(PrivateArea ward)
    {
        if (ward == null) return false;
        var nview = GetNetView(ward);
        // If the ZDO has no enabled flag, the prefab's default state applies.
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_enabled, ward.m_enabledByDefault);
    }

    public static bool IsPlayerPermitted(PrivateArea ward, long playerId)
    {
        if (ward == null) return false;
        return s_isPermittedRef(ward, playerId);
    }

    public static DeityType GetActiveGod(PrivateArea ward)
    {
        var nview = GetNetView(ward);
        if (nview == null || !nview.IsValid()) return DeityType.None;
        var str = nview.GetZDO().GetString(ZDO_GodKey, "");
        // Parsing ignores case. An empty string or an unknown name gives None.
        return Enum.TryParse(str, true, out DeityType deity) ? deity : DeityType.None;
    }

    public static void SetActiveGod(PrivateArea ward, DeityType deity)
    {
        var nview = GetNetView(ward);
        // Only the owner writes the god. Calls from any other peer do nothing, including the
        // visual refresh.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        nview.GetZDO().Set(ZDO_GodKey, deity.ToString());
        ApplyVisualAndRadius(ward);
    }

    public static HashSet<string> GetUnlockedRites(PrivateArea ward)
    {
        var result = new HashSet<string>();
        var nview = GetNetView(ward);
        if (nview == null || !nview.IsValid()) return result;
        var raw = nview.GetZDO().GetString(ZDO_UnlocksKey, "");
        if (string.IsNullOrEmpty(raw)) return result;
        // Empty entries are dropped and each part is trimmed, so "a,,b " gives {"a","b"}.
        // Duplicate ids collapse into one.
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            result.Add(part.Trim());
        }
        return result;
    }

    public static bool IsRiteUnlocked(PrivateArea ward, string riteId)
    {
        return GetUnlockedRites(ward).Contains(riteId);
    }

    public static bool UnlockRite(PrivateArea ward, Player player, WardRiteDefinition rite)
    {
        var nview = GetNetView(ward);
        if (nview == null || !nview.IsValid() || player == null) return false;
        // Ownership is claimed before the ZDO write further down, so this peer is allowed to
        // commit the unlock.
        if (!nview.IsOwner()) nview.ClaimOwnership();

        var unlocked = GetUnlockedRites(ward);
        // A rite that is already unlocked returns false before any items are checked or taken.
        if (unlocked.Contains(rite.Id)) return false;

        var inv = player.GetInventory();
        if (inv == null) return false;

        var objectDB = ObjectDB.instance;
        if (objectDB == null) return false;

        // 1. Verify availability of all costs
        foreach (var cost in rite.Costs)
        {
            var prefab = objectDB.GetItemPrefab(cost.ItemPrefab);
            if (prefab == null || !prefab.TryGetComponent<ItemDrop>(out var drop)) return false;
            var itemDisplayName = drop.m_itemData.m_shared.m_name;
            // Items are counted by their shared display token, not by prefab name, to match what
            // Inventory.RemoveItem takes.
            if (inv.CountItems(itemDisplayName) < cost.Amount)
            {
                player.Message(MessageHud.MessageType.Center, $"Missing required offering: {cost.Amount}x {Localization.instance.Localize(itemDisplayName)}");
                return false;
            }
        }

        // 2. Consume costs
        foreach (var cost in rite.Costs)
        {
            var prefab = objectDB.GetItemPrefab(cost.ItemPrefab);
            if (prefab != null && prefab.TryGetComponent<ItemDrop>(out var drop))
            {
                inv.RemoveItem(drop.m_itemData.m_shared.m_name, cost.Amount);
            }
        }

        // 3. Commit to ZDO
        unlocked.Add(rite.Id);
        // The whole set is written back each time, for example "odin_1_sanctuary,odin_2_shroud".
        var serialized = string.Join(",", unlocked);
        nview.GetZDO().Set(ZDO_UnlocksKey, serialized);

        // 4. Sync physical piece construction resources
        SyncPieceResources(ward);

        // 5. Apply visual and build radius scaling
        ApplyVisualAndRadius(ward);

        // 6. Grant permission/inscription effect
        ward.m_addPermittedEffect?.Create(ward.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, "Consecrated: " + rite.Name + " (" + rite.RuneGlyph + ")");

        return true;
    }

    /// <summary>
    /// Only rites registered for this deity are counted. Rites unlocked under another god stay
    /// stored but add nothing here.
    /// </summary>
    public static int GetUnlockedCountForDeity(PrivateArea ward, DeityType deity)
    {
        var unlocked = GetUnlockedRites(ward);
        int count = 0;
        foreach (var rite in WardRiteRegistry.GetForDeity(deity))
        {
            if (unlocked.Contains(rite.Id)) count++;
        }
        return count;
    }

    public static int GetTotalUnlockedRunes(PrivateArea ward)
    {
        return GetUnlockedRites(ward).Count;
    }

    public static float CalculateRadius(PrivateArea ward)
    {
        // A null ward uses the radius for tier count 0. A ward with no god uses BaseRadius,
        // whatever rites it has unlocked.
        if (ward == null) return Configuration.ModConfig.GetWardRadius(0);
        var deity = GetActiveGod(ward);
        if (deity == DeityType.None) return Configuration.ModConfig.BaseRadius;
        return Configuration.ModConfig.GetWardRadius(GetUnlockedCountForDeity(ward, deity));
    }

    public static void RefreshAllWards()
    {
        foreach (var ward in GetAllAreas())
        {
            if (ward == null) continue;
            ApplyVisualAndRadius(ward);
        }
    }

    public static void SyncPieceResources(PrivateArea ward)
    {
        if (ward == null) return;
        var piece = GetPiece(ward);
        if (piece == null) return;

        // Base requirements of the piece
        var reqs = new List<Piece.Requirement>();
        // The first call keeps the piece's current array as its base. Every later call reuses that
        // stored base, even after m_resources has been replaced.
        var baseResources = s_baseResources.GetValue(piece, p => p.m_resources);
        if (baseResources != null)
        {
            foreach (var r in baseResources)
            {
                if (r?.m_resItem != null) reqs.Add(r);
            }
        }

        // Append unlocked rites costs dynamically
        var unlocked = GetUnlockedRites(ward);
        var db = ObjectDB.instance;
        // If ObjectDB is not ready, the method returns before m_resources is touched, so the piece
        // keeps its previous costs.
        if (db == null) return;

        var totalCounts = new Dictionary<string, int>();
        foreach (var riteId in unlocked)
        {
            var def = WardRiteRegistry.GetById(riteId);
            if (def == null) continue;
            foreach (var cost in def.Costs)
            {
                // When several rites share an item, the amounts are summed into one requirement.
                // For example, Feathers 5 from one rite and 2 from another give a single entry of
                // 7.
                totalCounts.TryGetValue(cost.ItemPrefab, out var cur);
                totalCounts[cost.ItemPrefab] = cur + cost.Amount;
            }
        }

        var finalReqs = new List<Piece.Requirement>(reqs);
        foreach (var entry in totalCounts)
        {
            var prefab = db.GetItemPrefab(entry.Key);
            if (prefab != null && prefab.TryGetComponent<ItemDrop>(out var drop))
            {
                // m_recover is true, so the offerings count as part of the piece's resources when
                // it is deconstructed.
                finalReqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = entry.Value, m_recover = true });
            }
        }

        piece.m_resources = finalReqs.ToArray();
    }

    public static void ApplyVisualAndRadius(PrivateArea ward)
    {
        if (ward == null) return;

        // 1. Radius scaling
        float radius = CalculateRadius(ward);
        // Both the protection radius and the drawn marker are set, so the visible boundary matches
        // the area that is enforced.
        ward.m_radius = radius;
        if (ward.m_areaMarker != null)
        {
            ward.m_areaMarker.m_radius = radius;
        }

        // 2. Deity color tinting of materials and area marker
        DeityType deity = GetActiveGod(ward);
        Color deityColor = deity != DeityType.None
            ? Configuration.ModConfig.GetDeityColor(deity)
            : new Color(0.0f, 0.65f, 1.0f);

        // Tint ward model materials
        if (ward.m_model != null)
        {
            // Reading Renderer.materials gives per-instance copies. Assigning the array back makes
            // the tint apply to this ward only.
            var mats = ward.m_model.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null) continue;
                string matName = mat.name;
                // Glow/Magic emission materials
                if (matName.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (deity != DeityType.None)
                    {
                        mat.EnableKeyword("_EMISSION");
                        // The emission is doubled so the glow stays bright after tinting.
                        mat.SetColor("_EmissionColor", deityColor * 2.0f);
                        mat.SetColor("_Color", deityColor);
                    }
                    else
                    {
                        // Restore pristine explicit glow values
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", new Color(1.934f, 1.017f, 0.185f, 1.0f));
                        mat.SetColor("_Color", Color.white);
                    }
                }
            }
            ward.m_model.materials = mats;
        }

        // Give all lights inside the ward a fixed warm glow
        var lights = ward.GetComponentsInChildren<Light>(true);
        foreach (var light in lights)
        {
            if (light == null) continue;
            // The lights get the same values whatever the god is.
            light.color = new Color(1.0f, 0.75f, 0.35f, 1.0f);
            light.intensity = 2.5f;
            light.range = 3.0f;
        }

        // Disable glow/pulse/flare particle effects and color the remaining ones warm orange
        var particles = ward.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var ps in particles)
        {
            if (ps == null) continue;
            string psName = ps.gameObject.name.ToLowerInvariant();
            if (psName.Contains("glow") || psName.Contains("pulse") || psName.Contains("flare"))
            {
                var emission = ps.emission;
                emission.enabled = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Clearing the particles and deactivating the object also removes particles
                // already emitted, not just new emission.
                ps.gameObject.SetActive(false);
            }
            else
            {
                var main = ps.main;
                main.startColor = new Color(1.0f, 0.5f, 0.1f, 1.0f);
            }
        }

        // Tint the area boundary line renderer corners
        if (ward.m_areaMarker != null)
        {
            var lineRenderer = ward.m_areaMarker.GetComponent<LineRenderer>();
            if (lineRenderer != null)
            {
                // The boundary uses the deity color, or white when no god is set, which differs
                // from the blue fallback used for the glow.
                Color marker = deity != DeityType.None ? deityColor : Color.white;
                lineRenderer.startColor = marker;
                lineRenderer.endColor = marker;
            }
        }
    }

    /// <summary>
    /// This is true when the two radii overlap, that is, when the distance is less than the sum of
    /// the radii. Disabled wards and the candidate itself are skipped.
    /// </summary>
    public static bool CheckOverlapWithOtherActiveWards(PrivateArea candidateWard)
    {
        if (candidateWard == null) return false;
        float candidateRadius = CalculateRadius(candidateWard);
        Vector3 candidatePos = candidateWard.transform.position;

        foreach (var ward in GetAllAreas())
        {
            if (ward == null || ward == candidateWard) continue;
            if (!IsAreaEnabled(ward)) continue;
            float otherRadius = CalculateRadius(ward);
            float dist = Vector3.Distance(candidatePos, ward.transform.position);
            if (dist < (candidateRadius + otherRadius))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// minTier compares with the number of unlocked rites for that deity, not with any rite's Tier
    /// field. A ward with 2 rites passes for minTier 2.
    /// </summary>
    public static bool IsPositionInsideActiveWard(Vector3 pos, DeityType deity, int minTier = 1)
    {
        foreach (var ward in GetAllAreas())
        {
            if (ward == null) continue;
            if (!IsAreaEnabled(ward)) continue;
            if (GetActiveGod(ward) != deity) continue;
            float radius = CalculateRadius(ward);
            if (Vector3.Distance(pos, ward.transform.position) <= radius)
            {
                int count = GetUnlockedCountForDeity(ward, deity);
                if (count >= minTier) return true;
            }
        }
        return false;
    }

    public static bool IsPlayerInsideActiveWard(Player player, DeityType deity, int minTier = 1)
    {
        if (player == null) return false;
        Vector3 pos = player.transform.position;
        foreach (var ward in GetAllAreas())
        {
            if (ward == null) continue;
            if (!IsAreaEnabled(ward)) continue;
            if (GetActiveGod(ward) != deity) continue;
            float radius = CalculateRadius(ward);
            if (Vector3.Distance(pos, ward.transform.position) <= radius)
            {
                // Standing inside the ward is not enough here. The player must also be on the
                // ward's permitted list.
                if (IsPlayerPermitted(ward, player.GetPlayerID()))
                {
                    int count = GetUnlockedCountForDeity(ward, deity);
                    if (count >= minTier) return true;
                }
            }
        }
        return false;
    }
}
