/*
 * Rebuilds a ward piece's resource list from the piece's base requirements plus the summed item
 * costs of its unlocked rites. The base list is captured once per piece, so repeated syncs never
 * stack rite costs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace VikingWards.Conduits;

public static partial class WardConduitManager
{
    /// <summary>
    /// Weak keys let pieces be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Piece, Piece.Requirement[]> s_baseResources = new();

    public static void SyncPieceResources(PrivateArea ward)
    {
        if (ward == null) return;
        var piece = GetPiece(ward);
        if (piece == null) return;

        // Base requirements of the piece
        var reqs = new List<Piece.Requirement>();
        // The first call stores the current m_resources; later calls get that stored array rather
        // than the rewritten one.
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
        // Returning here leaves m_resources as it was.
        if (db == null) return;

        var totalCounts = new Dictionary<string, int>();
        foreach (var riteId in unlocked)
        {
            var def = WardRiteRegistry.GetById(riteId);
            if (def == null) continue;
            foreach (var cost in def.Costs)
            {
                // cur is 0 for a new prefab; two rites costing 5 and 3 of one item give 8.
                totalCounts.TryGetValue(cost.ItemPrefab, out var cur);
                totalCounts[cost.ItemPrefab] = cur + cost.Amount;
            }
        }

        var finalReqs = new List<Piece.Requirement>(reqs);
        foreach (var entry in totalCounts)
        {
            var prefab = db.GetItemPrefab(entry.Key);
            // Unknown prefabs or ones without ItemDrop are skipped.
            if (prefab != null && prefab.TryGetComponent<ItemDrop>(out var drop))
            {
                finalReqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = entry.Value, m_recover = true });
            }
        }

        piece.m_resources = finalReqs.ToArray();
    }
}
