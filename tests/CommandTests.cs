/*
 * The pm_* console commands as an admin types them, each with one wrong argument or wrong spot.
 */
using System.Linq;
using PortalMonuments;
using UnityEngine;
using Xunit;

public class CommandTests
{
    /// <summary>
    /// Counts the generated monument locations held by the zone system, so each command can be
    /// checked by how this count moves.
    /// </summary>
    private static int Planned() => MonumentLocation.GetInstances(ZoneSystem.instance).Count;

    [Fact]
    public void PlaceCountRemoveAndShowMonuments()
    {
        Assert.Contains("pm_place [x z]", World.Console("pm_help"));
        Vector2 spot = World.Home + new Vector2(0f, 192f);
        World.WalkTo(spot);
        int planned = Planned();
        // Coordinates that don't parse: the monument goes where the player stands.
        Assert.Equal($"Portal Monuments: monument placed at ({Mathf.RoundToInt(spot.x)}, {Mathf.RoundToInt(spot.y)}).", World.Console("pm_place east 5"));
        Assert.Equal(planned + 1, Planned());
        Assert.NotNull(World.WalkTo(spot));
        // The reply starts with the new total, then the configured limit and the spacing; 800 m is
        // the value GenerationTests restores.
        Assert.StartsWith($"Generated: {planned + 1} planned (limit 2000, spacing 800 m)", World.Console("pm_count"));
        // A second pm_place on the same spot is refused because a location is already there.
        Assert.Contains("already has a location", World.Console("pm_place"));

        // Every planned monument, and the built ones, get a pin.
        int built = MonumentRegistry.FindSaved(MonumentRegistry.BuiltPrefabs).Count;
        int pins = Minimap.instance.GetPins().Count;
        Assert.StartsWith($"Portal Monuments: {planned + 1 + built} monuments shown on the map", World.Console("pm_show"));
        // pm_show adds one pin per monument on top of the pins already on the map. Calling it a
        // second time hides them again.
        Assert.Equal(pins + planned + 1 + built, Minimap.instance.GetPins().Count);
        Assert.Equal("Portal Monuments: monuments hidden from the map.", World.Console("pm_show"));

        Assert.StartsWith($"Portal Monuments: removed the monument at ({Mathf.RoundToInt(spot.x)}, {Mathf.RoundToInt(spot.y)})", World.Console("pm_remove"));
        Assert.Equal(planned, Planned());
        Assert.Null(World.WalkTo(spot));
        // After the removal nothing generated is left within the 10 m search radius, and the reply
        // names that radius.
        Assert.Equal("Portal Monuments: no generated monument within 10 m. Stand on it and try again.", World.Console("pm_remove"));
        World.Built();
        // With a built monument now at hand, pm_remove tells it apart from a generated one and
        // points to the hammer.
        Assert.Equal("Portal Monuments: that's a built monument; remove it with the hammer.", World.Console("pm_remove"));
    }

    [Fact]
    public void GenerateRefusesASecondRunWhileTheFirstGoesOn()
    {
        _ = World.Player;
        // TryRunCommand starts generation without waiting for it, so the second call arrives while
        // the first run is still going.
        Terminal.instance.TryRunCommand("pm_generate");
        Assert.Equal("Portal Monuments: locations are already being generated, try again in a moment.", World.Console("pm_generate"));
        // Waits for the first run's result line, so later tests start only after the job has
        // finished.
        Assert.True(GameHost.RunUntil(() => Terminal.instance.m_output.Last().StartsWith("Portal Monuments: added "), 3000));
    }
}
