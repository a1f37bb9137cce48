/*
 * Lets a monument be placed only on level ground. When its placement ghost is built, the ghost's
 * FoundationCollider is switched off. Each time the ghost updates while the game still counts it
 * valid, surface heights are sampled across a disc under it, and the placement is marked invalid
 * when the spread between the lowest and highest sample exceeds the tolerance.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalMonuments
{
    /// The monument has to sit on level ground: its placement ghost's FoundationCollider is
    /// switched off, and the surface across its footprint must stay within a small height range.
    internal static class MonumentPlacement
    {
        /// Metres of height difference across the footprint still counted as level.
        private const float FlatnessTolerance = 0.25f;

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class IgnoreFoundationWhenPlacing
        {
            private static void Postfix(GameObject ___m_placementGhost)
            {
                // Only ghosts of a monument are changed.
                if (___m_placementGhost == null || ___m_placementGhost.GetComponent<PortalMonument>() == null)
                {
                    return;
                }
                Transform foundation = ___m_placementGhost.transform.Find(MonumentCore.FoundationColliderName);
                Collider foundationCollider = foundation != null ? foundation.GetComponent<Collider>() : null;
                if (foundationCollider != null) foundationCollider.enabled = false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class RequireFlatGround
        {
            private const int GridPoints = 7;
            private static int _mask;

            /// Height of the highest surface under the point, ignoring the ghost itself; falls back
            /// to the ground height when nothing is hit.
            private static float SurfaceHeight(GameObject ghost, Vector3 point)
            {
                // Casts from 3 m above the point to 5 m below it, catching every surface in that
                // band.
                RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 3f, Vector3.down, 8f, _mask, QueryTriggerInteraction.Ignore);
                float top = float.MinValue;
                foreach (RaycastHit hit in hits)
                {
                    // Skips the ghost's own colliders, so the monument being placed doesn't count
                    // as ground.
                    if (!hit.collider.transform.IsChildOf(ghost.transform))
                    {
                        top = Mathf.Max(top, hit.point.y);
                    }
                }
                // With no hit, the terrain height stands in.
                return top > float.MinValue ? top : ZoneSystem.instance.GetGroundHeight(point);
            }

            private static void Postfix(GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
            {
                // Placement already judged invalid stays as it is, and only a valid one is checked
                // further.
                if (___m_placementGhost == null || ___m_placementStatus != Player.PlacementStatus.Valid)
                {
                    return;
                }
                if (___m_placementGhost.GetComponent<PortalMonument>() == null)
                {
                    return;
                }
                if (_mask == 0)
                {
                    // Mask built on first use and kept, covering ground, static objects, pieces
                    // and vehicles.
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }

                float low = float.MaxValue;
                float high = float.MinValue;
                // Samples lie within the footprint, 2.3 m of the ghost's centre.
                float radius = MonumentCore.FootprintRadius;
                for (int x = 0; x < GridPoints; x++)
                {
                    for (int z = 0; z < GridPoints; z++)
                    {
                        // Seven steps across −2.3 to 2.3 m gives points about 0.77 m apart in the
                        // ghost's own space.
                        Vector3 offset = new Vector3(Mathf.Lerp(-radius, radius, x / (float)(GridPoints - 1)), 0f, Mathf.Lerp(-radius, radius, z / (float)(GridPoints - 1)));
                        // Corners fall outside the disc and are skipped: (−2.3, −2.3) is about
                        // 3.25 m out, while (−2.3, 0) is exactly 2.3 m and is kept.
                        if (offset.magnitude > radius)
                        {
                            continue;
                        }
                        // TransformPoint applies the ghost's rotation, so the grid turns with it.
                        float height = SurfaceHeight(___m_placementGhost, ___m_placementGhost.transform.TransformPoint(offset));
                        low = Mathf.Min(low, height);
                        high = Mathf.Max(high, height);
                    }
                }
                // With a lowest sample of 10.0 m and a highest of 10.3 m, the 0.3 m spread exceeds
                // 0.25 m and placement becomes invalid.
                if (high - low > FlatnessTolerance)
                {
                    ___m_placementStatus = Player.PlacementStatus.Invalid;
                    ___m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(true);
                }
            }
        }
    }
}
