/*
 * Keeps a static list of world-generated monuments and sweeps vegetation out of a box over each
 * one. Track sweeps at once and starts a coroutine on the monument for later sweeps; Untrack drops
 * it from the list. A Harmony postfix on ZoneSystem.PlaceVegetation re-sweeps each listed monument
 * near the zone just filled. Each sweep finds colliders with a physics box query and destroys
 * those whose networked prefab is in the zone system's vegetation table, which is cached per
 * ZoneSystem instance.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalMonuments
{
    /// <summary>
    /// Removes trees and other zone-placed vegetation standing inside the beam column of world-generated monuments,
    /// so the beam rises clear of them.
    ///
    /// The cleared volume is ±2.6 m in X and Z around the monument, from 0.3 m to 40 m above its origin.
    /// Vegetation is swept when a monument is tracked, again once a player comes near, and again after each nearby
    /// zone's vegetation is placed.
    /// </summary>
    internal static class MonumentClearance
    {
        /// <summary>
        /// Entries can be destroyed objects, which the postfix skips through its null check.
        /// </summary>
        private static readonly List<PortalMonument> _generated = new List<PortalMonument>();
        private const float ColumnHalfWidth = 2.6f;
        /// <summary>
        /// Horizontal radius used both to wait for the player and to match a freshly placed zone to
        /// monuments.
        /// </summary>
        private const float NearbyDistance = 120f;
        private static HashSet<int> _vegetationPrefabs;
        /// <summary>
        /// Records which ZoneSystem built _vegetationPrefabs, so a new instance forces a rebuild.
        /// </summary>
        private static ZoneSystem _vegetationFrom;
        /// <summary>
        /// Zero means the mask has not been looked up yet.
        /// </summary>
        private static int _mask;

        public static void Track(PortalMonument monument)
        {
            if (monument.GetComponent<Piece>() != null) return; // a player's build, not a generated monument
            _generated.Add(monument);
            ClearAbove(monument.transform.position);
            // The coroutine runs on the monument, so it stops if the monument is destroyed.
            monument.StartCoroutine(ClearAgainLater(monument));
        }

        public static void Untrack(PortalMonument monument) => _generated.Remove(monument);

        private static IEnumerator ClearAgainLater(PortalMonument monument)
        {
            // Wait until the local player is near the monument; a dedicated server has no local player, so it
            // doesn't wait.
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            // Polls every 2 s, measuring horizontal distance only.
            while (!dedicated && (Player.m_localPlayer == null || Utils.DistanceXZ(
                Player.m_localPlayer.transform.position, monument.transform.position) > NearbyDistance))
                yield return new WaitForSeconds(2f);

            // Sweeps at 0, 2 and 6 s after the player comes within range.
            ClearAbove(monument.transform.position);
            // Vegetation may still be arriving, so sweep twice more.
            yield return new WaitForSeconds(2f);
            ClearAbove(monument.transform.position);
            yield return new WaitForSeconds(4f);
            ClearAbove(monument.transform.position);
        }

        // Vertical extent of the cleared column, in meters above the monument origin
        private const float ColumnBottom = 0.3f;
        private const float ColumnTop = 40f; 

        /// <summary>
        /// Destroys every networked object inside the column whose prefab is one of the zone system's vegetation
        /// prefabs (trees, bushes and the like). Other objects are left alone.
        /// </summary>
        private static void ClearAbove(Vector3 basePosition)
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

            Physics.SyncTransforms(); // make recently moved colliders visible to the query
            // Centered 20.15 m up with a half height of 19.85 m, the box spans 0.3 to 40 m. The
            // identity rotation keeps it aligned to world axes whatever the monument's rotation.
            Vector3 center = basePosition + Vector3.up * ((ColumnBottom + ColumnTop) / 2f); // centered over the column's own height
            Vector3 halfExtents = new Vector3(ColumnHalfWidth, (ColumnTop - ColumnBottom) / 2f, ColumnHalfWidth);

            // An object with several colliders is returned once per collider; the set ensures it
            // is destroyed only once.
            HashSet<ZNetView> removed = new HashSet<ZNetView>();
            foreach (Collider collider in Physics.OverlapBox(center, halfExtents, Quaternion.identity,
                _mask, QueryTriggerInteraction.Ignore))
            {
                ZNetView netView = collider.GetComponentInParent<ZNetView>();
                if (netView == null || removed.Contains(netView) || netView.GetZDO() == null) continue;
                if (!IsVegetation(netView.GetZDO().GetPrefab())) continue; // buildings, piles, ore

                removed.Add(netView);
                Jotunn.Logger.LogInfo($"Monument at ({Mathf.RoundToInt(basePosition.x)}, {Mathf.RoundToInt(basePosition.z)}): removed {netView.name} above it");
                netView.ClaimOwnership(); // take ownership so the destroy is applied
                ZNetScene.instance.Destroy(netView.gameObject);
            }
        }

        private static bool IsVegetation(int prefabHash)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (_vegetationPrefabs == null || _vegetationFrom != zones)
            {
                _vegetationFrom = zones;
                _vegetationPrefabs = new HashSet<int>();
                foreach (ZoneSystem.ZoneVegetation entry in zones.m_vegetation)
                    if (entry.m_prefab != null) _vegetationPrefabs.Add(entry.m_prefab.name.GetStableHashCode());
            }
            return _vegetationPrefabs.Contains(prefabHash);
        }

        /// <summary>
        /// Sweeps again after a zone's vegetation is placed, for every tracked monument near that zone.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        private static class ClearAfterVegetation
        {
            /// <summary>
            /// Harmony binds zoneCenterPos to PlaceVegetation's argument of the same name.
            /// </summary>
            private static void Postfix(Vector3 zoneCenterPos)
            {
                // Iterates a copy so the list can change while sweeping.
                foreach (PortalMonument monument in _generated.ToArray())
                    if (monument != null && Utils.DistanceXZ(monument.transform.position, zoneCenterPos) < NearbyDistance)
                        ClearAbove(monument.transform.position);
            }
        }
    }
}
