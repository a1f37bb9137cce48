/*
 * Registers two monument location types with the zone manager and steers how the world generator
 * places them. BindConfig must run before Create, because Create copies the config values into
 * each location's placement settings. ApplyConfig rewrites the planned location from the current
 * config just before GenerateLocations runs. During generation, Harmony patches hook into vanilla
 * placement: a postfix on HaveLocationInRange rejects spots that fail PassesExtraChecks, and a
 * prefix books the spawn monument before the time-sliced loop. A prefix on SpawnLocation swaps in
 * the grausten variant in the Ashlands and Deep North and lifts low spots above the water, and
 * Find caches the planned location per ZoneSystem for these hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PortalMonuments
{
    /// <summary>
    ///     Registers the monuments as custom zone locations and adds extra placement rules for
    ///     world generation, including one monument near the spawn circle.
    /// </summary>
    internal static class MonumentLocation
    {
        /// <summary>
        /// Prefab names that IsOurs and IsGraustenLocation compare against. Only the first is
        /// created with a nonzero quantity; the grausten one gets 0 and is used as the variant
        /// swapped in at spawn time.
        /// </summary>
        public const string LocationName = "PortalMonument_Location";
        public const string GraustenLocationName = "PortalMonument_GraustenLocation";

        /// <summary>
        /// Footprint radius, used as the exterior radius and in every spacing sum. For example,
        /// with a 10 m gap and a neighbour of 5 m exterior radius, the centers must be at least 5 +
        /// 5 + 10 = 20 m apart.
        /// </summary>
        private const float Radius = 5f;
        private const float LevelRadius = 3f; // core footprint, flattened
        private const float SmoothRadius = 5f; // outside the core the ground is only smoothed, not leveled
        private const float PavedRadius = 3.2f; // core surface
        private const float PlatformRadius = 2.5f; // where the core height is sampled
        /// <summary>
        /// RealHeight and the generator return absolute heights, so MinAltitude and MinAboveWater
        /// are both measured by subtracting this value.
        /// </summary>
        private const float WaterLevel = 30f; // vanilla water level
        private const float LavaCheckRadius = 6f; // slightly wider than the paved area (3.2 m)
        /// <summary>
        /// Passed to IsLavaPreHeightmap for each of the 49 lava sample points in PassesExtraChecks.
        /// </summary>
        private const float LavaThreshold = 0.4f;
        /// <summary>
        /// Spawn-time floor: RaiseAboveWater lifts any monument below WaterLevel + 0.5 = 30.5 m up
        /// to exactly that height.
        /// </summary>
        private const float MinAboveWater = 0.5f;

        /// <summary>
        /// Bound in BindConfig and read both when the locations are created and again in
        /// ApplyConfig before each generation, so later edits apply to the next generation.
        /// </summary>
        public static ConfigEntry<int> Count;
        public static ConfigEntry<float> Spacing;
        public static ConfigEntry<float> MinAltitude;
        public static ConfigEntry<float> MaxUnevenness;
        public static ConfigEntry<float> OtherLocationGap;
        public static ConfigEntry<string> Biomes;
        public static ConfigEntry<bool> SpawnMonument;
        public static ConfigEntry<float> SpawnMinDistance;
        public static ConfigEntry<float> SpawnMaxDistance;
        public static ConfigEntry<float> WorldRadius;

        /// <summary>
        /// Must run before Create, ApplyConfig or any placement hook, since all of them read these
        /// entries' values and the fields stay null until bound. Admin entries appear in the
        /// configuration manager; FileOnly ones are hidden there and can only be edited in the
        /// config file.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            Count = config.Bind("Generated Monuments", "Count", 2000,
                FileOnly(
                    "Upper limit of monuments generated per world. As many are placed as fit with the " +
                    "other rules, usually far fewer. Only used when locations are generated (new world " +
                    "or pm_generate).",
                    "Number of generated monuments",
                    new AcceptableValueRange<int>(0, 10000)));
            Spacing = config.Bind("Generated Monuments", "MinSpacing", 800.0f,
                Admin(
                    "Minimum distance in meters between two generated monuments. Smaller = more " +
                    "monuments. Only used when locations are generated (new world or pm_generate).",
                    "Minimum distance between monuments",
                    new AcceptableValueRange<float>(0, 5000)));
            Biomes = config.Bind("Generated Monuments", "Biomes",
                "Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth",
                Admin(
                    "Biomes where monuments can generate, separated by commas. Possible: Meadows, " +
                    "BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth. Water and " +
                    "lava are always avoided.",
                    "Allowed biomes"));
            MinAltitude = config.Bind("Generated Monuments", "MinAltitude", 1.0f,
                FileOnly(
                    "Minimum ground height above sea level in meters. Everything below sea level is " +
                    "water, so this keeps monuments on dry land.",
                    "Minimum height above sea level",
                    new AcceptableValueRange<float>(0, 100)));
            MaxUnevenness = config.Bind("Generated Monuments", "MaxUnevenness", 1.0f,
                Admin(
                    "How uneven (highest minus lowest point, meters) the natural ground may be where " +
                    "a monument goes. The ground under it is flattened when it spawns.",
                    "Maximum ground unevenness",
                    new AcceptableValueRange<float>(0.25f, 5f)));
            OtherLocationGap = config.Bind("Generated Monuments", "GapToOtherLocations", 10.0f,
                FileOnly(
                    "Minimum gap in meters between a monument's edge and the edge of any other location " +
                    "(dungeons, villages...).",
                    "Gap to other locations",
                    new AcceptableValueRange<float>(0, 100)));
            SpawnMonument = config.Bind("Generated Monuments", "SpawnMonument", true,
                Admin(
                    "Place one monument near the spawn circle when the world is created.",
                    "Monument near spawn"));
            // Defaults to 30 m. GetSpawnRange raises the minimum further when the circle's
            // exterior radius plus the monument radius and gap is larger.
            SpawnMinDistance = config.Bind("Generated Monuments", "SpawnMinDistance", 30f,
                FileOnly(
                    "Minimum distance in meters from the spawn circle's center (always kept clear of the " +
                    "circle itself).",
                    "Spawn monument minimum distance",
                    new AcceptableValueRange<float>(0, 1000)));
            SpawnMaxDistance = config.Bind("Generated Monuments", "SpawnMaxDistance", 100f,
                FileOnly(
                    "Maximum distance in meters from the spawn circle's center.",
                    "Spawn monument maximum distance",
                    new AcceptableValueRange<float>(0, 1000)));
            WorldRadius = config.Bind("Generated Monuments", "WorldRadius", 0f,
                FileOnly(
                    "For worlds bigger than vanilla (e.g. Expand World Size): how far from the world " +
                    "center monuments may generate, in meters. 0 = find the world's edge automatically. " +
                    "Vanilla worlds are 10000.",
                    "World radius",
                    new AcceptableValueRange<float>(0, 100000)));
        }

        /// <summary>
        /// Both helpers mark the entry admin-only and set its display label. They differ only in
        /// Browsable = false, which keeps FileOnly entries out of the configuration manager's list.
        /// </summary>
        private static ConfigDescription Admin(string description, string label,
            AcceptableValueBase range = null)
        {
            return new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = label });
        }

        private static ConfigDescription FileOnly(string description, string label,
            AcceptableValueBase range = null)
        {
            return new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false, DispName = label });
        }

        /// <summary>
        /// Builds the planned location and the grausten variant from two core prefabs. It reads
        /// Count, Spacing and the other entries, so BindConfig must already have run.
        /// </summary>
        public static void Create(GameObject core, GameObject graustenCore)
        {
            CreateContainer(LocationName, MonumentCore.PrefabName, core, true);
            CreateContainer(GraustenLocationName, MonumentCore.GraustenPrefabName, graustenCore, false);
        }

        /// <summary>
        /// Each container carries a Location component, a copy of the core at its origin and a
        /// TerrainModifier child. The same radius goes to both the component and the
        /// LocationConfig. Only the planned container gets Count as its quantity; the other gets 0
        /// and is reached through the swap in RaiseAboveWater.
        /// </summary>
        private static void CreateContainer(string locationName, string coreName, GameObject core, bool planned)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(locationName);

            Location location = container.AddComponent<Location>();
            location.m_exteriorRadius = Radius;
            location.m_noBuild = false; // building on the plateau is fine
            location.m_clearArea = true;

            // Instantiated as a child of the container so that it spawns and rotates together with
            // the location.
            GameObject coreInstance = UnityEngine.Object.Instantiate(core, container.transform);
            coreInstance.name = coreName;
            coreInstance.transform.localPosition = Vector3.zero;

            // Flattens the ground around the core and paints a pavement under it when the zone is created.
            GameObject leveler = new GameObject("Leveler");
            leveler.transform.SetParent(container.transform, false);
            TerrainModifier terrain = leveler.AddComponent<TerrainModifier>();
            terrain.m_level = true;
            // Levels the ground to the location's height within 3 m and smooths it out to 5 m.
            // Paving reaches 3.2 m, slightly past the leveled core.
            terrain.m_levelRadius = LevelRadius;
            terrain.m_square = false;
            terrain.m_smooth = true;
            terrain.m_smoothRadius = SmoothRadius;
            terrain.m_paintCleared = true;
            terrain.m_paintType = TerrainModifier.PaintType.Paved;
            terrain.m_paintRadius = PavedRadius; // matches the core's collider

            // Create bakes in the config values as they are at startup; ApplyConfig later
            // overwrites them on the live ZoneLocation.
            LocationConfig locationConfig = new LocationConfig
            {
                Biome = ParseBiomes(),
                Quantity = planned ? Count.Value : 0,
                ExteriorRadius = Radius,
                MinAltitude = MinAltitude.Value,
                MinDistanceFromSimilar = Mathf.Max(1.0f, Spacing.Value),
                MaxTerrainDelta = MaxUnevenness.Value,
                ClearArea = true,
                RandomRotation = true,
                IconAlways = true // marker on the map from the start
            };

            ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, false, locationConfig));
        }

        /// <summary>
        /// Identifies the planned monument by prefab name. A null location or an invalid prefab
        /// reference counts as not ours, and the grausten variant is not matched here.
        /// </summary>
        public static bool IsOurs(ZoneSystem.ZoneLocation location)
        {
            return location != null && location.m_prefab.IsValid && location.m_prefab.name == LocationName;
        }

        private static bool IsGraustenLocation(ZoneSystem.ZoneLocation location)
        {
            return location != null && location.m_prefab.IsValid && location.m_prefab.name == GraustenLocationName;
        }

        /// <summary>
        /// Linear scan of m_locations with no cache, unlike Find. It runs on each non-client spawn
        /// in the Ashlands or Deep North.
        /// </summary>
        private static ZoneSystem.ZoneLocation FindGrausten(ZoneSystem zoneSystem)
        {
            foreach (ZoneSystem.ZoneLocation location in zoneSystem.m_locations)
            {
                if (IsGraustenLocation(location))
                {
                    return location;
                }
            }

            return null;
        }

        /// <summary>
        /// Cache for Find: the ZoneSystem that was last scanned and the match found in it. A
        /// different ZoneSystem instance forces a rescan.
        /// </summary>
        private static ZoneSystem _foundIn;
        private static ZoneSystem.ZoneLocation _found;

        /// <summary>
        /// Returns the cached match when it belongs to this ZoneSystem; otherwise it rescans
        /// m_locations. A null result is not cached, so a world without the location rescans on
        /// every call. If several entries matched, the last one would be kept.
        /// </summary>
        public static ZoneSystem.ZoneLocation Find(ZoneSystem zoneSystem)
        {
            if (_foundIn == zoneSystem && _found != null)
            {
                return _found;
            }

            _foundIn = zoneSystem;
            _found = null;
            foreach (ZoneSystem.ZoneLocation location in zoneSystem.m_locations)
            {
                if (IsOurs(location))
                {
                    _found = location;
                }
            }

            return _found;
        }

        /// <summary>
        /// m_locationInstances is keyed by zone, so the returned list has at most one instance per
        /// zone. Instances whose location has the grausten name are not included.
        /// </summary>
        public static List<ZoneSystem.LocationInstance> GetInstances(ZoneSystem zoneSystem)
        {
            List<ZoneSystem.LocationInstance> instances = new List<ZoneSystem.LocationInstance>();
            foreach (ZoneSystem.LocationInstance instance in zoneSystem.m_locationInstances.Values)
            {
                if (IsOurs(instance.m_location))
                {
                    instances.Add(instance);
                }
            }

            return instances;
        }

        /// <summary>
        /// Private ZoneSystem methods reached through reflection. The lookups run once when the
        /// class initializes, and each call goes through MethodInfo.Invoke with boxed arguments.
        /// </summary>
        private static readonly MethodInfo RegisterLocationMethod =
            AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");

        private static readonly MethodInfo IsZoneGeneratedMethod =
            AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");

        private static readonly MethodInfo SendLocationIconsMethod =
            AccessTools.Method(typeof(ZoneSystem), "SendLocationIcons");

        /// <summary>
        /// Unboxes the private method's bool result. IsGoodSpot refuses any zone for which this
        /// returns true.
        /// </summary>
        public static bool IsZoneGenerated(ZoneSystem zoneSystem, Vector2s zone)
        {
            return (bool)IsZoneGeneratedMethod.Invoke(zoneSystem, new object[] { zone });
        }

        /// <summary>
        ///     Adds a location instance through ZoneSystem.RegisterLocation.
        /// </summary>
        public static void RegisterInstance(ZoneSystem zoneSystem, ZoneSystem.ZoneLocation location,
            Vector3 position, bool placed)
        {
            // PlaceSpawnMonument passes placed = false, after setting y from RealHeight.
            RegisterLocationMethod.Invoke(zoneSystem, new object[] { location, position, placed });
        }

        /// <summary>
        ///     Pushes the current location icons to every connected client.
        /// </summary>
        public static void SendPositionsToPlayers(ZoneSystem zoneSystem)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                SendLocationIconsMethod.Invoke(zoneSystem, new object[] { 0L });
            }
        }

        /// <summary>
        /// Targets the SpawnLocation overload with exactly these seven parameter types. The prefix
        /// rewrites both the location and the position by ref before vanilla spawns anything.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation", typeof(ZoneSystem.ZoneLocation),
            typeof(int), typeof(Vector3), typeof(Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>),
            typeof(bool))]
        private static class RaiseAboveWater
        {
            /// <summary>
            /// Runs for every location spawn, so the name checks come first. The biome swap happens
            /// only outside Client mode. The water lift applies in every mode, and only its log is
            /// skipped on clients. Example: pos.y = 29.2 is below 30.5, so it becomes 30.5 and the
            /// log reports a rise of 1.3 m.
            /// </summary>
            private static void Prefix(ZoneSystem __instance, ref ZoneSystem.ZoneLocation location,
                ref Vector3 pos, ZoneSystem.SpawnMode mode)
            {
                // In the Ashlands and the Deep North the grausten variant is spawned instead.
                if (mode != ZoneSystem.SpawnMode.Client && IsOurs(location))
                {
                    Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos);
                    if (biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth)
                    {
                        ZoneSystem.ZoneLocation grausten = FindGrausten(__instance);
                        if (grausten != null)
                        {
                            location = grausten;
                        }
                    }
                }

                // After a swap, location is the grausten variant, so both names are let through to
                // the height check.
                if ((!IsOurs(location) && !IsGraustenLocation(location)) || pos.y >= WaterLevel + MinAboveWater)
                {
                    return;
                }

                if (mode != ZoneSystem.SpawnMode.Client)
                {
                    Jotunn.Logger.LogInfo(
                        $"Portal Monuments: monument at ({Mathf.RoundToInt(pos.x)}, {Mathf.RoundToInt(pos.z)}) raised {WaterLevel + MinAboveWater - pos.y:0.0} m above the water");
                }

                // Only y changes; x and z are kept.
                pos.y = WaterLevel + MinAboveWater;
            }
        }

        /// <summary>
        ///     Extra rules for generated spots, checked after vanilla's group and distance tests have
        ///     passed.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
        private static class ExtraPlacementRules
        {
            /// <summary>
            /// A true result from vanilla means the spot is already refused, so it is left alone,
            /// and calls with maxGroup are skipped. For the planned monument's asset ID only, a
            /// spot that fails PassesExtraChecks is reported as having a location in range, which
            /// makes the spot count as rejected. Because the match is by asset ID, the grausten
            /// variant is never affected.
            /// </summary>
            private static void Postfix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID,
                Vector3 p, bool maxGroup, ref bool __result)
            {
                if (__result || maxGroup)
                {
                    return;
                }

                ZoneSystem.ZoneLocation location = Find(__instance);
                if (location == null || !location.m_prefab.m_assetID.Equals(assetID))
                {
                    return;
                }

                if (!PassesExtraChecks(__instance, p))
                {
                    __result = true;
                }
            }
        }

        /// <summary>
        ///     Applies the current config to the location before the world's locations are generated.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
        private static class ApplyConfigBeforeGeneration
        {
            /// <summary>
            /// Rewrites the planned location from the current config, so edits take effect on the
            /// next generation without recreating the location. The grausten variant is not
            /// touched.
            /// </summary>
            private static void Prefix(ZoneSystem __instance)
            {
                ZoneSystem.ZoneLocation location = Find(__instance);
                if (location != null)
                {
                    ApplyConfig(location);
                }
            }
        }

        /// <summary>
        ///     Places the spawn monument before the generator loop so all other locations are checked
        ///     against its footprint.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
            typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage))]
        private static class PlaceSpawnMonumentFirst
        {
            /// <summary>
            /// Runs before the time-sliced generator handles a location, but only acts for the
            /// planned monument and only when SpawnMonument is on. Booking first means later
            /// candidates see the spawn monument's instance.
            /// </summary>
            private static void Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation location)
            {
                if (IsOurs(location) && SpawnMonument.Value)
                {
                    PlaceSpawnMonument(__instance, location);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "LocationsGenerated", MethodType.Setter)]
        private static class LogAfterGeneration
        {
            /// <summary>
            /// Logs only when the property is set to true and the world contains the planned
            /// location.
            /// </summary>
            private static void Postfix(ZoneSystem __instance, bool value)
            {
                if (value && Find(__instance) != null)
                {
                    Jotunn.Logger.LogInfo($"Portal Monuments: {Summary(__instance)}");
                }
            }
        }

        /// <summary>
        /// Builds a flag mask from the comma-separated names, case-insensitively. Blank parts are
        /// skipped, and unknown names only log a warning. Example: "meadows, Swamp," gives Meadows
        /// | Swamp. An empty or all-unknown list yields 0, which fails IsGoodSpot's mask test for
        /// every biome.
        /// </summary>
        private static Heightmap.Biome ParseBiomes()
        {
            Heightmap.Biome biomes = Heightmap.Biome.None;
            foreach (string part in Biomes.Value.Split(','))
            {
                string name = part.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                if (Enum.TryParse(name, true, out Heightmap.Biome biome))
                {
                    biomes |= biome;
                }
                else
                {
                    Jotunn.Logger.LogWarning($"Generated monuments: unknown biome '{name}' in config, ignored");
                }
            }

            return biomes;
        }

        /// <summary>
        /// Called from the GenerateLocations prefix and overrides what Create put in the
        /// LocationConfig. Example: with Count set to 0 and SpawnMonument on, m_quantity becomes 1,
        /// which leaves room for the spawn monument only.
        /// </summary>
        public static void ApplyConfig(ZoneSystem.ZoneLocation location)
        {
            // upper limit; at least one when the spawn monument is on
            location.m_quantity = Mathf.Max(Count.Value, SpawnMonument.Value ? 1 : 0);
            location.m_biome = ParseBiomes();
            location.m_minAltitude = MinAltitude.Value;
            // Clamped to at least 1 m, so a configured spacing of 0 still passes a positive
            // distance.
            location.m_minDistanceFromSimilar = Mathf.Max(1.0f, Spacing.Value);
            location.m_maxTerrainDelta = MaxUnevenness.Value;
            location.m_exteriorRadius = Radius;
            location.m_interiorRadius = 0.0f;
            location.m_prioritized = false;
            location.m_iconAlways = true; // marker on the map from the start
            location.m_iconPlaced = false;
        }

        /// <summary>
        ///     Ground height at this point as the zone's heightmap builds it: the biome heights of the
        ///     zone's four corners, blended across the zone.
        /// </summary>
        public static float RealHeight(float x, float z)
        {
            WorldGenerator generator = WorldGenerator.instance;
            Vector3 zonePos = ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(x, 0.0f, z)));
            // Zones are 64 m squares centered on GetZonePos, so subtracting 32 gives the corner
            // with the lowest x and z. Biomes are then sampled at all four corners.
            float cornerX = zonePos.x - 32f;
            float cornerZ = zonePos.z - 32f;
            float size = 64f;
            Heightmap.Biome biome00 = generator.GetBiome(cornerX, cornerZ, 0.02f, false);
            Heightmap.Biome biome10 = generator.GetBiome(cornerX + size, cornerZ, 0.02f, false);
            Heightmap.Biome biome01 = generator.GetBiome(cornerX, cornerZ + size, 0.02f, false);
            Heightmap.Biome biome11 = generator.GetBiome(cornerX + size, cornerZ + size, 0.02f, false);
            // When all four corner biomes agree there is nothing to blend, so a single height
            // lookup is enough.
            if (biome00 == biome10 && biome00 == biome01 && biome00 == biome11)
            {
                return generator.GetBiomeHeight(biome00, x, z, out Color _, false, true);
            }

            // Smoothstep weights. A point 16 m into the zone has t = 0.25 and weight 0.15625, so
            // the low-x corner biomes still give about 84% of the blend.
            float blendX = Mathf.SmoothStep(0.0f, 1.0f, (x - cornerX) / size);
            float blendZ = Mathf.SmoothStep(0.0f, 1.0f, (z - cornerZ) / size);
            float bottom = Mathf.Lerp(
                generator.GetBiomeHeight(biome00, x, z, out Color _, false, true),
                generator.GetBiomeHeight(biome10, x, z, out Color _, false, true), blendX);
            float top = Mathf.Lerp(
                generator.GetBiomeHeight(biome01, x, z, out Color _, false, true),
                generator.GetBiomeHeight(biome11, x, z, out Color _, false, true), blendX);
            // Bilinear blend: first along x on the low-z and high-z edges, then along z between
            // those two results.
            return Mathf.Lerp(bottom, top, blendZ);
        }

        /// <summary>
        ///     Extra generation rules:
        ///     - enough gap to other locations (not other monuments)
        ///     - ground is reasonably even where the footprint goes
        ///     - lowest ground is at least MinAltitude above the water
        ///     - spot isn't near lava
        /// </summary>
        private static bool PassesExtraChecks(ZoneSystem zoneSystem, Vector3 p)
        {
            // Scans the 5 x 5 zones around p's zone, with at most one instance per zone. It
            // rejects p when another location's edge lies within OtherLocationGap of the
            // monument's edge. Other monuments are skipped here, because their spacing comes from
            // the minimum distance from similar. Example: a location of 12 m radius with the
            // default 10 m gap must be at least 12 + 5 + 10 = 27 m away.
            Vector2s zone = ZoneSystem.GetZone(p);
            for (int z = -2; z <= 2; z++)
            {
                for (int x = -2; x <= 2; x++)
                {
                    if (zoneSystem.m_locationInstances.TryGetValue(new Vector2s(zone.x + x, zone.y + z),
                            out ZoneSystem.LocationInstance instance) &&
                        !IsOurs(instance.m_location) &&
                        Utils.DistanceXZ(instance.m_position, p) <
                        instance.m_location.m_exteriorRadius + Radius + OtherLocationGap.Value)
                    {
                        return false;
                    }
                }
            }

            // A 7 x 7 grid across the platform square. Offsets are (i / 3 - 1) * 2.5, giving -2.5,
            // -1.67, -0.83, 0, 0.83, 1.67 and 2.5 m, so the corners reach about 3.5 m diagonally.
            // Heights come from RealHeight, not from the leveled terrain.
            const int platformSteps = 7;
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            for (int z = 0; z < platformSteps; z++)
            {
                for (int x = 0; x < platformSteps; x++)
                {
                    float sampleX = p.x + (x / ((platformSteps - 1) / 2.0f) - 1.0f) * PlatformRadius;
                    float sampleZ = p.z + (z / ((platformSteps - 1) / 2.0f) - 1.0f) * PlatformRadius;
                    float height = RealHeight(sampleX, sampleZ);
                    lowest = Mathf.Min(lowest, height);
                    highest = Mathf.Max(highest, height);
                }
            }

            // Example: samples ranging from 31.2 to 32.0 m give 0.8 m of unevenness, which passes
            // the default 1 m limit.
            if (highest - lowest > MaxUnevenness.Value)
            {
                return false;
            }

            // Uses the lowest sample, so the whole platform must sit at least MinAltitude above
            // sea level. With the default of 1 m, the lowest point must reach 31 m.
            if (lowest - WaterLevel < MinAltitude.Value)
            {
                return false;
            }

            // A wider 7 x 7 grid in 2 m steps, reaching 6 m out on each side, is checked with
            // IsLavaPreHeightmap. Any single hit rejects the spot.
            const int steps = 7;
            for (int z = 0; z < steps; z++)
            {
                for (int x = 0; x < steps; x++)
                {
                    Vector3 sample = new Vector3(
                        p.x + (x / ((steps - 1) / 2.0f) - 1.0f) * LavaCheckRadius,
                        0.0f,
                        p.z + (z / ((steps - 1) / 2.0f) - 1.0f) * LavaCheckRadius);
                    if (ZoneSystem.IsLavaPreHeightmap(sample, LavaThreshold))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        ///     Every condition the vanilla placement loop checks before asking us, plus ours:
        ///     zone free and not generated yet, spot inside a 54 m square around the zone center,
        ///     allowed biome, altitude and terrain delta.
        ///     Used when booking the spawn monument by hand.
        /// </summary>
        public static bool IsGoodSpot(ZoneSystem zoneSystem, ZoneSystem.ZoneLocation location, Vector3 p)
        {
            // The cheap checks run first. PassesExtraChecks, with 49 height samples and 49 lava
            // samples, only runs once all of them pass.
            Vector2s zone = ZoneSystem.GetZone(p);
            if (zoneSystem.m_locationInstances.ContainsKey(zone) || IsZoneGenerated(zoneSystem, zone))
            {
                return false;
            }

            Vector3 zonePos = ZoneSystem.GetZonePos(zone);
            // Keeps p within 27 m of the zone center on both axes. That is 5 m inside the 32 m
            // half-width, so the 5 m footprint stays within the zone.
            if (Mathf.Abs(p.x - zonePos.x) > 27f || Mathf.Abs(p.z - zonePos.z) > 27f)
            {
                return false;
            }

            // Mask test. For example, with Biomes set to Meadows | Swamp, a point in the Black
            // Forest gives 0 and fails.
            if ((location.m_biome & WorldGenerator.instance.GetBiome(p)) == 0)
            {
                return false;
            }

            // Unlike PassesExtraChecks, this reads the generator's height at the center point only
            // and compares it with the location's stored minimum altitude.
            if (WorldGenerator.instance.GetHeight(p.x, p.z) - WaterLevel < location.m_minAltitude)
            {
                return false;
            }

            // Measures the terrain delta over the 5 m radius and compares it with
            // m_maxTerrainDelta, which ApplyConfig set from MaxUnevenness.
            WorldGenerator.instance.GetTerrainDelta(p, Radius, out float delta, out Vector3 _);
            if (delta > location.m_maxTerrainDelta)
            {
                return false;
            }

            return PassesExtraChecks(zoneSystem, p);
        }

        /// <summary>
        ///     The spawn circle: the first location instance of the game's start location.
        /// </summary>
        public static bool FindSpawnCircle(ZoneSystem zoneSystem, out ZoneSystem.LocationInstance circle)
        {
            // Uses the name StartTemple when no Game instance exists. The first matching instance
            // in dictionary order is returned; with no match, circle is default and the result is
            // false.
            string startLocation =
                Game.instance != null ? Game.instance.m_StartLocation : "StartTemple";
            foreach (ZoneSystem.LocationInstance instance in zoneSystem.m_locationInstances.Values)
            {
                if (instance.m_location.m_prefab.IsValid && instance.m_location.m_prefab.name == startLocation)
                {
                    circle = instance;
                    return true;
                }
            }

            circle = default(ZoneSystem.LocationInstance);
            return false;
        }

        /// <summary>
        /// min keeps the monument's edge at least the gap away from the circle's edge, and max
        /// stays at least 10 m above min so the range is never empty. Example: with a circle radius
        /// of 20 m and a gap of 10 m, min = max(30, 20 + 5 + 10 = 35) = 35 and max = max(100, 45) =
        /// 100.
        /// </summary>
        public static void GetSpawnRange(ZoneSystem.LocationInstance circle, out float min, out float max)
        {
            min = Mathf.Max(SpawnMinDistance.Value, circle.m_location.m_exteriorRadius + Radius + OtherLocationGap.Value);
            max = Mathf.Max(SpawnMaxDistance.Value, min + 10f);
        }

        /// <summary>
        ///     Books one monument between SpawnMinDistance and SpawnMaxDistance from the spawn circle
        ///     (kept clear of the circle's exterior radius plus the configured gap). It is a real location
        ///     instance, so it also counts towards m_quantity.
        /// </summary>
        private static void PlaceSpawnMonument(ZoneSystem zoneSystem, ZoneSystem.ZoneLocation location)
        {
            // Without a spawn circle, nothing is booked.
            if (!FindSpawnCircle(zoneSystem, out ZoneSystem.LocationInstance circle))
            {
                Jotunn.Logger.LogWarning("Spawn monument: no spawn circle found in this world");
                return;
            }

            GetSpawnRange(circle, out float minDistance, out float maxDistance);
            // Any planned instance already within the maximum distance of the circle counts as the
            // spawn monument, so running generation again does not add a second one.
            foreach (ZoneSystem.LocationInstance instance in GetInstances(zoneSystem))
            {
                if (Utils.DistanceXZ(instance.m_position, circle.m_position) <= maxDistance)
                {
                    return; // already booked, nothing to do
                }
            }

            // Seeded from the world seed, so the same world with the same settings tries the same
            // sequence of candidate positions, up to 2000 of them.
            System.Random random = new System.Random(WorldGenerator.instance.GetSeed());
            for (int attempt = 0; attempt < 2000; attempt++)
            {
                float angle = (float)(random.NextDouble() * Math.PI * 2.0);
                // The distance is drawn uniformly between min and max. With 35 and 100 m, a draw
                // of 0.5 gives 67.5 m.
                float distance = minDistance + (float)random.NextDouble() * (maxDistance - minDistance);
                Vector3 position = circle.m_position + new Vector3(
                    Mathf.Cos(angle) * distance, 0.0f, Mathf.Sin(angle) * distance);
                if (!IsGoodSpot(zoneSystem, location, position))
                {
                    continue;
                }

                // y is set to the natural ground height before the instance is registered
                // directly, outside the generator's own loop. RaiseAboveWater can still lift it
                // when the instance spawns.
                position.y = RealHeight(position.x, position.z);
                RegisterInstance(zoneSystem, location, position, false);
                Jotunn.Logger.LogInfo(
                    $"Spawn monument booked at ({Mathf.RoundToInt(position.x)}, {Mathf.RoundToInt(position.z)}), {Mathf.RoundToInt(distance)} m from the spawn circle");
                return;
            }

            Jotunn.Logger.LogWarning(
                $"Spawn monument: no suitable spot {Mathf.RoundToInt(minDistance)}-{Mathf.RoundToInt(maxDistance)} m from the spawn circle (area already explored, or too steep/wet). Use pm_place to add one by hand.");
        }

        /// <summary>
        /// Builds the log line for LogAfterGeneration. It counts planned instances and reports the
        /// first one within the spawn range, in dictionary order, as the spawn monument. The count
        /// can be far below Count, which is only an upper limit.
        /// </summary>
        public static string Summary(ZoneSystem zoneSystem)
        {
            List<ZoneSystem.LocationInstance> instances = GetInstances(zoneSystem);
            string spawn = "no spawn monument";
            if (FindSpawnCircle(zoneSystem, out ZoneSystem.LocationInstance circle))
            {
                GetSpawnRange(circle, out _, out float maxDistance);
                foreach (ZoneSystem.LocationInstance instance in instances)
                {
                    float distance = Utils.DistanceXZ(instance.m_position, circle.m_position);
                    if (distance <= maxDistance)
                    {
                        spawn =
                            $"spawn monument at ({Mathf.RoundToInt(instance.m_position.x)}, {Mathf.RoundToInt(instance.m_position.z)}), {Mathf.RoundToInt(distance)} m from the spawn circle";
                        break;
                    }
                }
            }

            return
                $"{instances.Count} generated monuments planned (limit {Count.Value}, spacing {Mathf.RoundToInt(Spacing.Value)} m); {spawn}";
        }
    }
}
