/*
 * Monument locations generated with the world and by pm_generate: the config rules, the spawn
 * monument, the cleared beam column, the Grausten conversion and worlds past 10000 m.
 */
using System.Linq;
using PortalMonuments;
using UnityEngine;
using Xunit;

public class GenerationTests
{
    [Fact]
    public void NewWorldPlansMonumentsByTheConfigRules()
    {
        // The discarded read of World.Player is kept only to set up the world and player before
        // the zone system is queried.
        _ = World.Player;
        var monuments = MonumentLocation.GetInstances(ZoneSystem.instance);
        // More than five locations rules out a generator that plans only the spawn monument or a
        // handful.
        Assert.True(monuments.Count > 5);
        foreach (var monument in monuments)
        {
            Assert.NotEqual(Heightmap.Biome.Ocean, WorldGenerator.instance.GetBiome(monument.m_position));
            // Each stored height must clear the water level by at least the configured minimum
            // altitude, and no location may lie in the Ocean biome.
            Assert.True(monument.m_position.y >= WorldGenerator.WaterLevel + MonumentLocation.MinAltitude.Value);
        }
        Assert.True(MonumentLocation.FindSpawnCircle(ZoneSystem.instance, out var circle));
        MonumentLocation.GetSpawnRange(circle, out float min, out float max);
        // The pattern "is var d" binds the XZ distance once, so both bounds test the same value.
        // At least one monument must fall inside the spawn circle's range.
        Assert.Contains(monuments, m => Utils.DistanceXZ(m.m_position, circle.m_position) is var d && d >= min && d <= max);
    }

    [Fact]
    public void GenerateAddsMonumentsOnlyInTheAllowedBiomesAndApartFromEachOther()
    {
        _ = World.Player;
        int before = MonumentLocation.GetInstances(ZoneSystem.instance).Count;
        try
        {
            // Narrowing generation to Meadows and 300 m spacing makes this run's additions
            // checkable against fixed rules.
            World.Set("Generated Monuments", "Biomes", "Meadows");
            World.Set("Generated Monuments", "MinSpacing", "300");
            World.Console("pm_generate");
            Assert.True(GameHost.RunUntil(() => Terminal.instance.m_output.Last().Contains("added"), 3000));
            // New locations are appended after the existing ones, so skipping the earlier count
            // leaves exactly what this run added.
            var added = MonumentLocation.GetInstances(ZoneSystem.instance).Skip(before).ToList();
            Assert.StartsWith("Portal Monuments: added " + added.Count + ".", Terminal.instance.m_output.Last());
            Assert.NotEmpty(added);
            Assert.All(added, m => Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(m.m_position)));
            var all = MonumentLocation.GetInstances(ZoneSystem.instance);
            // Spacing is checked against every location, old and new, with the monument itself
            // excluded through Equals.
            Assert.All(added, m => Assert.DoesNotContain(all, o => !o.Equals(m) && Vector3.Distance(o.m_position, m.m_position) < 300f));
        }
        finally
        {
            // Restores the full biome list and 800 m spacing, which CommandTests expects in the
            // pm_count reply.
            World.Set("Generated Monuments", "Biomes", "Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth");
            World.Set("Generated Monuments", "MinSpacing", "800");
        }
    }

    [Fact]
    public void SpawningClearsTheBeamColumnAndTurnsAshlandsMonumentsToGrausten()
    {
        // A booked monument, with a tree standing where it is to appear.
        Vector3 spot = ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(1000f, 0f, 1000f)));
        // The reply says "booked": the location is recorded, and its objects appear only when the
        // player walks there.
        Assert.Contains("booked", World.Console($"pm_place {spot.x} {spot.z}"));
        // The tree is set at the real ground height there, inside the column the beam will take.
        GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), spot + Vector3.up * MonumentLocation.RealHeight(spot.x, spot.z), Quaternion.identity);
        PortalMonument monument = World.WalkTo(new Vector2(spot.x, spot.z));
        Assert.Equal("PortalMonument_Core", Utils.GetPrefabName(monument.gameObject));
        // Unity's overloaded == reports a destroyed object as null, so this checks that spawning
        // the monument destroyed the tree.
        Assert.True(tree == null);

        // A location in the AshLands biome must spawn with the Grausten core prefab instead of the
        // stone one.
        var ashlands = MonumentLocation.GetInstances(ZoneSystem.instance)
            .First(m => WorldGenerator.instance.GetBiome(m.m_position) == Heightmap.Biome.AshLands);
        monument = World.WalkTo(new Vector2(ashlands.m_position.x, ashlands.m_position.z));
        Assert.Equal("PortalMonument_GraustenCore", Utils.GetPrefabName(monument.gameObject));
    }

    [Fact]
    public void GenerateOnALargerWorldGoesPastTheVanillaEdge()
    {
        _ = World.Player;
        try
        {
            // Widening the radius to 15000 m gives generation room beyond the 10000 m edge.
            WorldGenerator.instance.m_worldRadius = 15000f;
            World.Console("pm_generate");
            Assert.True(GameHost.RunUntil(() => Terminal.instance.m_output.Last().Contains("added"), 3000));
            // The pattern accepts a reported reach from 14000 to 15999 m.
            Assert.Matches("past the vanilla world edge; world reaches about 1[45]\\d\\d\\d m", Terminal.instance.m_output.Last());
            Assert.True(MonumentLargeWorlds.LastAdded > 0);
            // LastAdded must equal the count of locations beyond 10000 m from the centre.
            Assert.Equal(MonumentLargeWorlds.LastAdded, MonumentLocation.GetInstances(ZoneSystem.instance).Count(m => Utils.DistanceXZ(m.m_position, Vector3.zero) > 10000f));
        }
        finally
        {
            // Resets the radius so later generation stays inside the normal world.
            WorldGenerator.instance.m_worldRadius = 10000f;
        }
    }
}
