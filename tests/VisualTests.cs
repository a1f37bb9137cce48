/*
 * The monument's visuals built in code: core meshes and textures, glow, hum, beam and far beams.
 */
using System.Linq;
using PortalMonuments;
using UnityEngine;
using Xunit;

/// <summary>
/// Exercises the monument's generated visuals in the shared world, driving frames by hand through
/// GameHost.
/// </summary>
public class VisualTests
{
    [Fact]
    public void ActivatedMonumentGlowsAndHumsAndItsBeamFades()
    {
        PortalMonument monument = World.Build(World.Home + new Vector2(-64f, 16f));
        // More than two mesh filters with real vertices and triangles shows the core geometry was
        // built in code, not left empty.
        Assert.True(monument.GetComponentsInChildren<MeshFilter>(true).Count(f => f.sharedMesh.vertexCount > 0 && f.sharedMesh.triangles.Length > 0) > 2);
        Transform pattern = monument.transform.Find(MonumentCore.PatternName);
        // Kept to check by reference that use swaps in another mesh and later restores this same
        // one.
        Mesh mesh = pattern.GetComponent<MeshFilter>().sharedMesh;
        Texture2D texture = (Texture2D)pattern.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        Assert.True(texture.GetPixels().Distinct().Count() > 2);
        Light light = monument.transform.Find(MonumentCore.LightName).GetComponent<Light>();
        // Light intensity before use is the baseline for the dimming and recovery checks.
        float full = light.intensity;
        MonumentBeam beam = monument.GetComponentInChildren<MonumentBeam>();
        AudioSource hum = monument.GetComponentInChildren<AudioSource>();
        Assert.False(pattern.gameObject.activeSelf);
        Assert.True(beam.Wanted);
        GameHost.Step(30);
        Assert.True(beam.GetComponentInChildren<ParticleSystem>().particleCount > 0);
        Assert.False(hum.isPlaying);

        World.Use();
        GameHost.Step(45);
        Assert.True(pattern.gameObject.activeSelf);
        Assert.NotSame(mesh, pattern.GetComponent<MeshFilter>().sharedMesh);
        // Mid-glow, 45 frames after use, the light sits between 30% and 70% of its baseline.
        Assert.InRange(light.intensity, full * 0.3f, full * 0.7f);
        GameHost.Step(60);
        Assert.Same(mesh, pattern.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(full, light.intensity);
        Assert.True(hum.isPlaying);
        Assert.False(beam.Wanted);
        // The beam fades out over frames rather than vanishing at once; up to 600 frames are
        // allowed.
        Assert.True(GameHost.RunUntil(() => beam.Gone, 600));
        Assert.Equal(0.3f, hum.volume);
        World.Set("Portal Monument", "AmbientVolume", "0.5");
        Assert.Equal(0.5f, hum.volume);
        // Restores the default because later tests run in this same world.
        World.Set("Portal Monument", "AmbientVolume", "0.3");
    }

    [Fact]
    public void FarBeamStandsOverAnUnvisitedMonumentUntilItIsReached()
    {
        World.WalkTo(World.Home);
        // Snaps a point 448 units east of Home to its zone's centre.
        Vector3 spot = ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(World.Home.x + 448f, 0f, World.Home.y)));
        Assert.Contains("booked", World.Console($"pm_place {spot.x} {spot.z}"));
        GameHost.Step(40);
        // Single also asserts exactly one far beam stands within one unit of that spot.
        GameObject far = EngineLoop.AllObjects().Single(g => g.name == "PortalMonumentFarBeam" && Utils.DistanceXZ(g.transform.position, spot) < 1f);
        MonumentBeam beam = far.GetComponentInChildren<MonumentBeam>();
        Assert.True(beam.Wanted);
        World.WalkTo(new Vector2(spot.x, spot.z));
        World.Use();
        Assert.False(beam.Wanted);
        // A destroyed Unity object compares equal to null, so this waits for the beam's removal.
        Assert.True(GameHost.RunUntil(() => far == null, 600));
    }
}
