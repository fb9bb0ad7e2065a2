/*
 * Reads and writes per-ward deity state for PrivateArea wards through the ward's ZDO, and derives
 * each ward's radius and appearance from that state. Two ZDO string keys hold the state: the
 * active deity name, and a comma-separated list of unlocked rite ids. Private PrivateArea members
 * are reached through Harmony reflection accessors built once when the class loads.
 * CalculateRadius turns the number of unlocked rites belonging to the active deity into a radius,
 * and ApplyVisualAndRadius pushes that radius and the deity colors onto the ward; SetActiveGod,
 * UnlockRite and RefreshAllWards all end in it. The query methods scan the static list of all
 * wards and combine enabled state, deity, distance and that same count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingWards.Configuration;

namespace VikingWards.Conduits
{
    public static partial class WardConduitManager
    {
        /// <summary>
        /// ZDO key whose value is a DeityType name as written by ToString, read back
        /// case-insensitively by GetActiveGod.
        /// </summary>
        public const string ZDO_GodKey = "VL_Ward_God";
        /// <summary>
        /// ZDO key holding unlocked rite ids joined by commas, so an id must not contain a comma;
        /// every id registered in WardRiteRegistry meets this.
        /// </summary>
        public const string ZDO_UnlocksKey = "VL_Ward_Unlocks";

        /// <summary>
        /// These accessors are bound once, when the class is first used, so reading PrivateArea's
        /// private members needs no reflection lookup per call.
        /// </summary>
        private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> s_nviewRef = AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<PrivateArea, Piece> s_pieceRef = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
        /// <summary>
        /// This is a static field, so GetAllAreas reads it with a null instance.
        /// </summary>
        private static readonly FieldInfo s_allAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        /// <summary>
        /// Open delegate over the private instance method IsPermitted; the ward is passed as its
        /// first argument.
        /// </summary>
        private static readonly Func<PrivateArea, long, bool> s_isPermittedRef = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsPermitted"));

        public static ZNetView GetNetView(PrivateArea ward)
        {
            if (ward == null) return null;
            // Falls back to a component lookup when the private field holds null.
            return s_nviewRef(ward) ?? ward.GetComponent<ZNetView>();
        }

        public static Piece GetPiece(PrivateArea ward)
        {
            if (ward == null) return null;
            return s_pieceRef(ward) ?? ward.GetComponent<Piece>();
        }

        public static List<PrivateArea> GetAllAreas()
        {
            // Returns the game's own list object, not a copy. When the field could not be found, a
            // new empty list is returned so callers can loop without a null check.
            return s_allAreasField?.GetValue(null) as List<PrivateArea> ?? new List<PrivateArea>();
        }

        public static bool IsAreaEnabled(PrivateArea ward)
        {
            if (ward == null) return false;
            var nview = GetNetView(ward);
            // A ward without a valid net view counts as disabled. Otherwise the ZDO's enabled flag
            // decides, and the prefab's m_enabledByDefault is used when the flag was never
            // written.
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

            string deityStr = nview.GetZDO().GetString(ZDO_GodKey, "");
            // ignoreCase is true, so a stored "thor" also yields Thor; an empty or unrecognised
            // string falls through to None.
            if (Enum.TryParse<DeityType>(deityStr, true, out DeityType result))
            {
                return result;
            }
            return DeityType.None;
        }

        public static void SetActiveGod(PrivateArea ward, DeityType deity)
        {
            var nview = GetNetView(ward);
            // Only the ZDO owner writes; a call from a non-owner changes nothing, not even the
            // visuals. Unlocked rites are kept, so switching back to an earlier deity restores its
            // count.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            nview.GetZDO().Set(ZDO_GodKey, deity.ToString());
            ApplyVisualAndRadius(ward);
        }

        public static HashSet<string> GetUnlockedRites(PrivateArea ward)
        {
            var set = new HashSet<string>();
            var nview = GetNetView(ward);
            if (nview == null || !nview.IsValid()) return set;

            string raw = nview.GetZDO().GetString(ZDO_UnlocksKey, "");
            if (string.IsNullOrEmpty(raw)) return set;

            // Example: "odin_1_sanctuary, thor_1_armor,," splits into two non-empty pieces, and
            // trimming gives {"odin_1_sanctuary", "thor_1_armor"}; the set also drops repeated
            // ids.
            var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                set.Add(p.Trim());
            }
            return set;
        }

        public static bool IsRiteUnlocked(PrivateArea ward, string riteId)
        {
            var set = GetUnlockedRites(ward);
            return set.Contains(riteId);
        }

        /// <summary>
        /// Returns true only when the rite is newly recorded, and rite must be non-null. A false
        /// result leaves the inventory and the ZDO unchanged; a shortage also shows a message
        /// naming the first missing offering.
        /// </summary>
        public static bool UnlockRite(PrivateArea ward, Player player, WardRiteDefinition rite)
        {
            var nview = GetNetView(ward);
            if (nview == null || !nview.IsValid() || player == null) return false;

            // A non-owner claims ownership here and then goes on, in the same call, to write the
            // unlock list below.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            var unlocks = GetUnlockedRites(ward);
            if (unlocks.Contains(rite.Id)) return false;

            var inventory = player.GetInventory();
            if (inventory == null) return false;

            var odb = ObjectDB.instance;
            if (odb == null) return false;

            // The first pass only counts items, so if any cost is short or its prefab has no
            // ItemDrop, nothing has been removed yet.
            foreach (var cost in rite.Costs)
            {
                var prefab = odb.GetItemPrefab(cost.ItemPrefab);
                if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) return false;

                string itemName = drop.m_itemData.m_shared.m_name;
                // The prefab name is turned into the item's shared m_name, because CountItems and
                // RemoveItem are both called with that name.
                int available = inventory.CountItems(itemName, -1, true);
                if (available < cost.Amount)
                {
                    player.Message(MessageHud.MessageType.Center, $"Missing required offering: {cost.Amount}x {Localization.instance.Localize(itemName)}");
                    return false;
                }
            }

            // The second pass removes the amounts checked above. It repeats the prefab lookup
            // instead of keeping the results of the first pass.
            foreach (var cost in rite.Costs)
            {
                var prefab = odb.GetItemPrefab(cost.ItemPrefab);
                if (prefab != null && prefab.TryGetComponent(out ItemDrop drop))
                {
                    inventory.RemoveItem(drop.m_itemData.m_shared.m_name, cost.Amount, -1, true);
                }
            }

            unlocks.Add(rite.Id);
            // The whole set is written back. HashSet order is unspecified, so the stored order of
            // ids may differ from the order in which they were unlocked.
            string newRaw = string.Join(",", unlocks);
            nview.GetZDO().Set(ZDO_UnlocksKey, newRaw);

            // Both calls come after the ZDO write, so the radius is computed from the updated
            // unlock list.
            SyncPieceResources(ward);
            ApplyVisualAndRadius(ward);

            ward.m_addPermittedEffect?.Create(ward.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, $"Consecrated: {rite.Name} ({rite.RuneGlyph})");
            return true;
        }

        /// <summary>
        /// Counts only ids registered for this deity and ignores unlocked ids of other deities.
        /// Example: "thor_1_armor,thor_2_stride,odin_1_sanctuary" gives 2 for Thor.
        /// </summary>
        public static int GetUnlockedCountForDeity(PrivateArea ward, DeityType deity)
        {
            var unlocks = GetUnlockedRites(ward);
            int count = 0;
            var myRites = WardRiteRegistry.GetForDeity(deity);
            foreach (var r in myRites)
            {
                if (unlocks.Contains(r.Id)) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts every unlocked id whatever its deity; the example above gives 3.
        /// </summary>
        public static int GetTotalUnlockedRunes(PrivateArea ward)
        {
            return GetUnlockedRites(ward).Count;
        }

        /// <summary>
        /// A null ward gets GetWardRadius(0), and a ward without a deity gets BaseRadius. Otherwise
        /// the radius depends on how many of the active deity's rites are unlocked, not on their
        /// Tier values.
        /// </summary>
        public static float CalculateRadius(PrivateArea ward)
        {
            if (ward == null) return ModConfig.GetWardRadius(0);
            var deity = GetActiveGod(ward);
            if (deity == DeityType.None)
            {
                return ModConfig.BaseRadius;
            }
            int count = GetUnlockedCountForDeity(ward, deity);
            return ModConfig.GetWardRadius(count);
        }

        public static void RefreshAllWards()
        {
            var areas = GetAllAreas();
            foreach (var ward in areas)
            {
                if (ward == null) continue;
                ApplyVisualAndRadius(ward);
            }
        }

        /// <summary>
        /// Every value here is set outright from the current ZDO state rather than adjusted, so
        /// calling this again after any change brings the ward up to date.
        /// </summary>
        public static void ApplyVisualAndRadius(PrivateArea ward)
        {
            if (ward == null) return;

            float radius = CalculateRadius(ward);
            ward.m_radius = radius;

            if (ward.m_areaMarker != null)
            {
                ward.m_areaMarker.m_radius = radius;
            }

            var deity = GetActiveGod(ward);
            // A deity ward uses its configured deity color. Without a deity this fixed blue is
            // used, but the Glow materials below use their own fixed colors in that case.
            Color primaryColor = (deity == DeityType.None) ? new Color(0f, 0.65f, 1f) : ModConfig.GetDeityColor(deity);

            if (ward.m_model != null)
            {
                // Renderer.materials returns an array of per-renderer material instances, so the
                // edited array is assigned back after the loop.
                var materials = ward.m_model.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var mat = materials[i];
                    if (mat == null) continue;
                    if (mat.name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (deity != DeityType.None)
                        {
                            mat.EnableKeyword("_EMISSION");
                            // Emission is twice the base color, so the deity glow is brighter than
                            // the tint.
                            mat.SetColor("_EmissionColor", primaryColor * 2f);
                            mat.SetColor("_Color", primaryColor);
                        }
                        else
                        {
                            mat.EnableKeyword("_EMISSION");
                            mat.SetColor("_EmissionColor", new Color(1.934f, 1.017f, 0.185f, 1f));
                            mat.SetColor("_Color", Color.white);
                        }
                    }
                }
                ward.m_model.materials = materials;
            }

            Color pastelTorchColor = new Color(1.0f, 0.75f, 0.35f, 1f);
            // Every light gets the same fixed warm color, intensity and range whatever the deity;
            // inactive children are included.
            Light[] lights = ward.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (l == null) continue;
                l.color = pastelTorchColor;
                l.intensity = 2.5f;
                l.range = 3f;
            }

            ParticleSystem[] pss = ward.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < pss.Length; i++)
            {
                ParticleSystem ps = pss[i];
                if (ps == null) continue;
                string psName = ps.gameObject.name.ToLowerInvariant();
                // Systems whose object name contains glow, pulse or flare are stopped, cleared and
                // deactivated. Because the search includes inactive children, later calls find and
                // stop them again. All other systems are recolored orange.
                if (psName.Contains("glow") || psName.Contains("pulse") || psName.Contains("flare"))
                {
                    var emission = ps.emission;
                    emission.enabled = false;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.gameObject.SetActive(false);
                }
                else
                {
                    var main = ps.main;
                    main.startColor = new Color(1.0f, 0.5f, 0.1f, 1f);
                }
            }

            if (ward.m_areaMarker != null)
            {
                var lineRenderer = ward.m_areaMarker.GetComponent<LineRenderer>();
                if (lineRenderer != null)
                {
                    // The boundary line is white when the ward has no deity and the deity color
                    // otherwise.
                    Color lineColor = (deity == DeityType.None) ? Color.white : primaryColor;
                    lineRenderer.startColor = lineColor;
                    lineRenderer.endColor = lineColor;
                }
            }
        }

        /// <summary>
        /// Treats wards as circles of their computed radius and reports overlap when the distance
        /// between centers is strictly less than the sum of the radii. Example: radii 10 and 15
        /// overlap at distance 24.9 but not at 25. Disabled wards and the candidate itself are
        /// skipped, and the distance is full 3D, so height difference counts.
        /// </summary>
        public static bool CheckOverlapWithOtherActiveWards(PrivateArea candidateWard)
        {
            if (candidateWard == null) return false;
            float candidateRadius = CalculateRadius(candidateWard);
            Vector3 candidatePos = candidateWard.transform.position;

            var areas = GetAllAreas();
            foreach (var other in areas)
            {
                if (other == null || other == candidateWard) continue;
                if (!IsAreaEnabled(other)) continue;

                float otherRadius = CalculateRadius(other);
                float dist = Vector3.Distance(candidatePos, other.transform.position);
                if (dist < (candidateRadius + otherRadius))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// minTier is compared with the count of the deity's unlocked rites, not with any rite's
        /// Tier: with minTier 3, any three unlocked rites of that deity qualify. The boundary is
        /// inclusive.
        /// </summary>
        public static bool IsPositionInsideActiveWard(Vector3 pos, DeityType deity, int minTier = 1)
        {
            var areas = GetAllAreas();
            foreach (var ward in areas)
            {
                if (ward == null) continue;
                if (!IsAreaEnabled(ward)) continue;
                if (GetActiveGod(ward) != deity) continue;

                float radius = CalculateRadius(ward);
                float dist = Vector3.Distance(pos, ward.transform.position);
                if (dist <= radius)
                {
                    if (GetUnlockedCountForDeity(ward, deity) >= minTier)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as IsPositionInsideActiveWard at the player's position, with the added
        /// condition that the ward must permit the player's ID; the first matching ward ends the
        /// search.
        /// </summary>
        public static bool IsPlayerInsideActiveWard(Player player, DeityType deity, int minTier = 1)
        {
            if (player == null) return false;
            Vector3 pos = player.transform.position;
            var areas = GetAllAreas();
            foreach (var ward in areas)
            {
                if (ward == null) continue;
                if (!IsAreaEnabled(ward)) continue;
                if (GetActiveGod(ward) != deity) continue;

                float radius = CalculateRadius(ward);
                float dist = Vector3.Distance(pos, ward.transform.position);
                if (dist <= radius)
                {
                    if (IsPlayerPermitted(ward, player.GetPlayerID()))
                    {
                        if (GetUnlockedCountForDeity(ward, deity) >= minTier)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
