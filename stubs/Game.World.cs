/*
 * Stand-in for the game's world (the game's types, global namespace): a deterministic world
 * generator from the seed, the zone system that plans locations, generates zones near the player
 * (vegetation and locations), and the game's own prefabs. Plainest working form of each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Only the biome flags exist in this stub; the game's Heightmap class also holds terrain data and
/// methods.
/// </summary>
public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public int m_value;
        public AssetID(int value) { m_value = value; }
        public bool Equals(AssetID other) => m_value == other.m_value;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => m_value;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public T Asset;
        /// <summary>
        /// The asset is held directly, and the ID is a stable hash of its name. IsValid only checks
        /// that reference for null, unlike the game's soft references, which load their asset by ID
        /// when it is needed.
        /// </summary>
        public SoftReference(T asset) { Asset = asset; m_assetID = new AssetID(asset.name.GetStableHashCode()); }
        public bool IsValid => Asset != null;
        public string name => Asset != null ? Asset.name : "";
    }
}

/// Heights and biomes from the seed; ocean past the world's edge.
public class WorldGenerator
{
    public const float WaterLevel = 30f;
    public static WorldGenerator instance;
    private readonly int m_seed;
    private readonly float m_offsetX, m_offsetZ;
    public float m_worldRadius;

    public WorldGenerator(int seed, float worldRadius = 10000f)
    {
        m_seed = seed;
        m_worldRadius = worldRadius;
        System.Random random = new System.Random(seed);
        m_offsetX = random.Next(-10000, 10000);
        m_offsetZ = random.Next(-10000, 10000);
        instance = this;
    }

    public int GetSeed() => m_seed;
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// The stub ignores oceanLevel and waterAlwaysOcean. Biomes come from fixed distance bands and
    /// a single Perlin value, so the same seed and point always give the same biome.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float distance = new Vector2(wx, wy).magnitude;
        if (distance > m_worldRadius || BaseHeight(wx, wy) < WaterLevel - 2f) return Heightmap.Biome.Ocean;
        if (wy > m_worldRadius * 0.6f) return Heightmap.Biome.DeepNorth;
        if (wy < -m_worldRadius * 0.6f) return Heightmap.Biome.AshLands;
        float n = Mathf.PerlinNoise((wx + m_offsetX) * 0.001f, (wy + m_offsetZ) * 0.001f);
        float band = distance / m_worldRadius;
        if (band < 0.15f) return Heightmap.Biome.Meadows;
        if (band < 0.3f) return n < 0.45f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (band < 0.5f) return n < 0.5f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    private float BaseHeight(float wx, float wy)
    {
        float land = WaterLevel + 4f + 24f * Mathf.PerlinNoise((wx + m_offsetX) * 0.0012f, (wy + m_offsetZ) * 0.0012f);
        float lakes = Mathf.PerlinNoise((wx - m_offsetZ) * 0.004f, (wy - m_offsetX) * 0.004f);
        if (lakes < 0.2f) land -= (0.2f - lakes) * 60f;
        float edge = new Vector2(wx, wy).magnitude - m_worldRadius;
        return edge > 0f ? land - edge * 0.1f - 10f : land;
    }

    /// <summary>
    /// In this stub the mask is always black and preGeneration and shiftHeight are ignored. The
    /// height is the base noise, shifted or clamped for only three biomes.
    /// </summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shiftHeight = true)
    {
        mask = Color.black;
        float height = BaseHeight(wx, wy);
        switch (biome)
        {
            case Heightmap.Biome.Mountain:
                return height + 20f + 3f * Mathf.PerlinNoise(wx * 0.05f, wy * 0.05f) * 4f;
            case Heightmap.Biome.Swamp:
                return Mathf.Min(height, WaterLevel + 1.5f);
            case Heightmap.Biome.Ocean:
                return Mathf.Min(height, WaterLevel - 5f);
            default:
                return height;
        }
    }

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out _);

    /// <summary>
    /// Ten points on the circle give the spread between the highest and lowest height.
    /// slopeDirection is always zero here, whereas the game's version returns a direction derived
    /// from the sampled heights.
    /// </summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float low = float.MaxValue, high = float.MinValue;
        for (int i = 0; i < 10; i++)
        {
            float angle = i * Mathf.PI * 2f / 10f;
            float h = GetHeight(center.x + Mathf.Cos(angle) * radius, center.z + Mathf.Sin(angle) * radius);
            low = Mathf.Min(low, h);
            high = Mathf.Max(high, h);
        }
        delta = high - low;
        slopeDirection = Vector3.zero;
    }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 10f;
    public bool m_noBuild = true;
    public bool m_clearArea = true;
}

/// Levels the ground to its own height within m_levelRadius (read by ZoneSystem.GetGroundHeight).
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
    public bool m_level, m_smooth, m_square = true, m_paintCleared = true;
    public float m_levelRadius = 2f, m_smoothRadius = 2f, m_paintRadius = 2f;
    public PaintType m_paintType;
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneLocation
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_exteriorRadius, m_interiorRadius, m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minDistance, m_maxDistance, m_minDistanceFromSimilar, m_maxTerrainDelta = 2f;
        public bool m_prioritized, m_iconAlways, m_iconPlaced, m_clearArea, m_randomRotation, m_enable = true;
        public string m_group = "";
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneVegetation
    {
        public GameObject m_prefab;
    }

    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<SoftReferenceableAssets.AssetID, List<LocationInstance>> m_locationIDCache = new Dictionary<SoftReferenceableAssets.AssetID, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationMaxGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    public int m_activeArea = 1;
    private Coroutine m_generateLocationsCoroutine;
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private System.Random m_random = new System.Random(7);
    private bool m_locationsGenerated;

    public bool LocationsGenerated
    {
        get => m_locationsGenerated;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_locationsGenerated = value;
    }

    private void Awake()
    {
        instance = this;
        m_locations.AddRange(GameAssets.VanillaLocations());
        m_locations.AddRange(Jotunn.Managers.ZoneManager.Instance.m_locations.Select(l => l.ZoneLocation));
        m_vegetation.AddRange(GameAssets.Vegetation().Select(v => new ZoneVegetation { m_prefab = v }));
        if (WorldGenerator.instance != null) m_random = new System.Random(WorldGenerator.instance.GetSeed());
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public static bool IsLavaPreHeightmap(Vector3 point, float lavaValue) =>
        WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.AshLands
        && Mathf.PerlinNoise(point.x * 0.02f, point.z * 0.02f) > 1f - lavaValue * 0.5f;

    /// Plans every location anew, prioritized first, as a time-sliced coroutine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocations()
    {
        LocationsGenerated = false;
        m_generateLocationsCoroutine = StartCoroutine(GenerateLocationsProgressively());
    }

    private IEnumerator GenerateLocationsProgressively()
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        foreach (ZoneLocation location in m_locations.OrderByDescending(l => l.m_prioritized).ToArray())
            if (location.m_enable && location.m_quantity > 0)
                yield return GenerateLocationsTimeSliced(location, stopwatch, new ZPackage());
        m_generateLocationsCoroutine = null;
        LocationsGenerated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        int placed = m_locationInstances.Values.Count(i => i.m_location == location);
        int attempts = Mathf.Min(Mathf.Max(location.m_quantity, 1) * 200, 40000);
        timeSliceStopwatch.Restart();
        for (int attempt = 0; attempt < attempts && placed < location.m_quantity; attempt++)
        {
            if (timeSliceStopwatch.ElapsedMilliseconds > 50)
            {
                yield return null;
                timeSliceStopwatch.Restart();
            }
            float range = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
            Vector2s zone = GetRandomZone(range);
            if (m_locationInstances.ContainsKey(zone) || IsZoneGenerated(zone)) continue;
            float inside = ZoneSize / 2f - location.m_exteriorRadius;
            Vector3 p = GetZonePos(zone) + new Vector3(RandomRange(-inside, inside), 0f, RandomRange(-inside, inside));
            float distance = p.magnitude;
            if ((location.m_minDistance > 0f && distance < location.m_minDistance) || (location.m_maxDistance > 0f && distance > location.m_maxDistance)) continue;
            if ((location.m_biome & WorldGenerator.instance.GetBiome(p)) == 0) continue;
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            float altitude = p.y - WorldGenerator.WaterLevel;
            if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;
            WorldGenerator.instance.GetTerrainDelta(p, location.m_exteriorRadius, out float delta, out _);
            if (delta > location.m_maxTerrainDelta) continue;
            if (HaveLocationInRange(location.m_prefab.m_assetID, location.m_group, p, location.m_minDistanceFromSimilar, false)) continue;
            RegisterLocation(location, p, false);
            placed++;
        }
    }

    private float RandomRange(float min, float max) => min + (float)m_random.NextDouble() * (max - min);

    /// A random zone within range metres of the world's centre.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector2s GetRandomZone(float range)
    {
        float angle = RandomRange(0f, Mathf.PI * 2f);
        float distance = Mathf.Sqrt(RandomRange(0f, 1f)) * range;
        return GetZone(new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveLocationInRange(SoftReferenceableAssets.AssetID assetID, string group, Vector3 p, float radius, bool maxGroup)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            bool same = instance.m_location.m_prefab.m_assetID.Equals(assetID) || (group.Length > 0 && instance.m_location.m_group == group);
            if (same && Vector3.Distance(instance.m_position, p) < radius) return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        // Registering under the same zone overwrites the earlier instance in m_locationInstances.
        // The ID cache still keeps both.
        LocationInstance instance = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        m_locationInstances[GetZone(pos)] = instance;
        if (!m_locationIDCache.TryGetValue(location.m_prefab.m_assetID, out List<LocationInstance> list))
            m_locationIDCache[location.m_prefab.m_assetID] = list = new List<LocationInstance>();
        list.Add(instance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    public bool IsZoneLoaded(Vector2s zone) => m_generatedZones.Contains(zone);

    /// The location icons that clients show on their maps.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendLocationIcons(long peer)
    {
        m_locationIcons.Clear();
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location.m_iconAlways || (instance.m_location.m_iconPlaced && instance.m_placed))
                m_locationIcons[instance.m_position] = instance.m_location.m_prefab.name;
    }

    public float GetGroundHeight(Vector3 p)
    {
        foreach (TerrainModifier modifier in EngineLoop.AllLive<TerrainModifier>().Where(m => m.m_level))
            if (Utils.DistanceXZ(modifier.transform.position, p) <= modifier.m_levelRadius) return modifier.transform.position.y;
        return WorldGenerator.instance.GetHeight(p.x, p.z);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(GetZone(p));
    }

    /// Zones within the active area of the local player generate: locations first, then vegetation.
    private void Update()
    {
        if (Player.m_localPlayer == null || !LocationsGenerated) return;
        Vector2s center = GetZone(Player.m_localPlayer.transform.position);
        for (int dz = -m_activeArea; dz <= m_activeArea; dz++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                GenerateZone(new Vector2s(center.x + dx, center.y + dz));
    }

    public void GenerateZone(Vector2s zone)
    {
        if (!m_generatedZones.Add(zone)) return;
        if (m_locationInstances.TryGetValue(zone, out LocationInstance instance) && !instance.m_placed)
        {
            instance.m_placed = true;
            m_locationInstances[zone] = instance;
            Quaternion rotation = Quaternion.Euler(0f, instance.m_location.m_randomRotation ? (float)m_random.Next(16) * 22.5f : 0f, 0f);
            SpawnLocation(instance.m_location, m_random.Next(), instance.m_position, rotation, SpawnMode.Full, new List<GameObject>(), false);
        }
        PlaceVegetation(zone, GetZonePos(zone), SpawnMode.Full, new List<GameObject>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool ignoreLoaded)
    {
        GameObject prefab = location.m_prefab.Asset;
        foreach (Transform child in prefab.transform)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(child.gameObject, pos + rot * child.localPosition, rot * child.localRotation);
            spawned.name = child.gameObject.name;
            spawnedGhostObjects.Add(spawned);
        }
    }

    /// A few trees and rocks at the zone's own seeded spots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (m_vegetation.Count == 0) return;
        System.Random random = new System.Random(zoneID.x * 73856093 ^ zoneID.y * 19349663);
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = zoneCenterPos + new Vector3((float)random.NextDouble() * ZoneSize - ZoneSize / 2f, 0f, (float)random.NextDouble() * ZoneSize - ZoneSize / 2f);
            if (WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.Ocean) continue;
            p.y = GetGroundHeight(p);
            GameObject prefab = m_vegetation[random.Next(m_vegetation.Count)].m_prefab;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
            spawned.name = prefab.name;
            spawnedObjects.Add(spawned);
        }
    }
}
