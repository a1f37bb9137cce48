/*
 * Lets monument locations generate past the vanilla world edge of 10000 m. While the game's
 * time-sliced generator runs for the monument location, random zones are drawn out to the world
 * radius: MonumentLocation.WorldRadius, or, when that is 0, the edge found by walking outwards
 * until the world generator returns ocean all around. LastRadius and LastAdded record the radius
 * used and how many monuments were placed past 10000 m in the last run, for pm_generate.
 */
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace PortalMonuments
{
    internal static class MonumentLargeWorlds
    {
        public const float VanillaRadius = 10000f;
        private const float ProbeStep = 250f;
        private const float ProbeLimit = 100000f;
        private const int ProbeDirections = 16;

        /// <summary>The radius the last generation of the monument location used.</summary>
        public static float LastRadius;
        /// <summary>How many monuments the last generation placed past 10000 m.</summary>
        public static int LastAdded;

        private static ZoneSystem _generating; // null, also once its world was left mid-run

        /// <summary>
        /// The configured radius, or the distance past 10000 m at which land ends in every
        /// probed direction; 10000 when there is no land past it.
        /// </summary>
        private static float WorldRadius()
        {
            if (MonumentLocation.WorldRadius.Value > 0f)
            {
                return MonumentLocation.WorldRadius.Value;
            }
            WorldGenerator generator = WorldGenerator.instance;
            float edge = VanillaRadius;
            if (generator == null) return edge;
            for (int i = 0; i < ProbeDirections; i++)
            {
                float angle = i * Mathf.PI * 2f / ProbeDirections;
                // The last land met along this direction, within a run of ocean the probe crosses.
                for (float r = VanillaRadius; r <= ProbeLimit; r += ProbeStep)
                {
                    if (generator.GetBiome(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r) != Heightmap.Biome.Ocean)
                    {
                        edge = Mathf.Max(edge, r);
                    }
                    else if (r - edge > ProbeStep * 8f)
                    {
                        break;
                    }
                }
            }
            return edge;
        }

        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
            typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage))]
        private static class WidenGeneration
        {
            private static void Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation location)
            {
                if (!MonumentLocation.IsOurs(location)) return;
                _generating = __instance;
                LastRadius = WorldRadius();
                LastAdded = 0;
            }

            /// <summary>The flag drops when the generator's enumerator has run to its end.</summary>
            private static void Postfix(ZoneSystem.ZoneLocation location, ref IEnumerator __result)
            {
                if (MonumentLocation.IsOurs(location))
                {
                    __result = Wrap(__result);
                }
            }

            private static IEnumerator Wrap(IEnumerator inner)
            {
                try
                {
                    while (inner.MoveNext())
                    {
                        yield return inner.Current;
                    }
                }
                finally
                {
                    _generating = null;
                }
            }
        }

        /// <summary>Zones are drawn out to the world radius while our location generates.</summary>
        [HarmonyPatch(typeof(ZoneSystem), "GetRandomZone")]
        private static class RandomZonePastEdge
        {
            private static void Prefix(ref float range)
            {
                if (_generating && LastRadius > range)
                {
                    range = LastRadius;
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RegisterLocation")]
        private static class CountPastEdge
        {
            private static void Postfix(ZoneSystem.ZoneLocation location, Vector3 pos)
            {
                if (_generating && MonumentLocation.IsOurs(location) && new Vector2(pos.x, pos.z).magnitude > VanillaRadius)
                {
                    LastAdded++;
                }
            }
        }
    }
}
