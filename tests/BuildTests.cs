/*
 * Building the monument pieces with the hammer, their recipes from config, the level-ground rule,
 * and the setting that keeps the game's portals out of the build menu.
 */
using System.Linq;
using HarmonyLib;
using PortalMonuments;
using UnityEngine;
using Xunit;

public class BuildTests
{
    /// <summary>
    /// Looks up a build piece by its prefab name in the player's build table. First throws when the
    /// name is absent, so a piece that was never registered fails the test here instead of giving
    /// null.
    /// </summary>
    private static Piece Piece(string name) =>
        World.Player.m_buildPieces.m_pieces.First(p => p.name == name).GetComponent<Piece>();

    /// <summary>
    /// Flattens a piece's resources into "item:amount" pairs in list order, joined by ", ", so a
    /// whole recipe is compared as one string. For example, ten eyes, ten stones and two cores read
    /// "GreydwarfEye:10, Stone:10, SurtlingCore:2".
    /// </summary>
    private static string Recipe(string name) =>
        string.Join(", ", Piece(name).m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

    [Fact]
    public void StoneAndGraustenPiecesAreBuiltWithTheirConfiguredRecipes()
    {
        Player player = World.Player;
        // This expects the default recipe, the same string the recipe test writes back in its
        // finally block. That test must restore it for this check to pass, whatever order the
        // tests run in.
        Assert.Equal("GreydwarfEye:10, Stone:10, SurtlingCore:2", Recipe(MonumentPiece.PieceName));
        Assert.Equal("GreydwarfEye:10, Grausten:10, MoltenCore:2", Recipe(MonumentPiece.GraustenPieceName));
        Assert.NotNull(World.Built());
        // Walking to the same spot afterwards must find a monument with the Grausten display key,
        // so the placed piece is the Grausten variant and not the stone one.
        Assert.True(player.BuildAt(MonumentPiece.GraustenPieceName, World.Home.x + 8f, World.Home.y));
        Assert.Equal("$piece_portal_monument_grausten", World.WalkTo(World.Home + new Vector2(8f, 0f)).DisplayNameKey);
    }

    [Fact]
    public void RecipeSettingSkipsBadEntriesFallsBackToTheDefaultAndMayBeFree()
    {
        try
        {
            // Per the assertion, only "Stone:5" survives out of four entries. The unknown item,
            // the zero amount and the entry with two colons are each dropped, and the rest of the
            // setting still applies.
            World.Set("Portal Monument", "Recipe", "Stone:5, Nothing:3, Wood:0, Iron:1:2");
            Assert.Equal("Stone:5", Recipe(MonumentPiece.PieceName));
            // When no entry survives parsing, the recipe falls back to the default instead of
            // becoming empty.
            World.Set("Portal Monument", "Recipe", "Nothing:3");
            Assert.Equal("GreydwarfEye:10, Stone:10, SurtlingCore:2", Recipe(MonumentPiece.PieceName));
            // A setting of only separators and spaces leaves the piece with no resources, not the
            // default. So a blank list is told apart from one whose entries were all rejected.
            World.Set("Portal Monument", "Recipe", " , ");
            Assert.Empty(Piece(MonumentPiece.PieceName).m_resources);
        }
        finally
        {
            // Restores the default even when an assertion above throws, because the first test
            // reads the same setting.
            World.Set("Portal Monument", "Recipe", "GreydwarfEye:10, Stone:10, SurtlingCore:2");
        }
    }

    [Fact]
    public void UnevenGroundAndDisabledBuildingAreRefused()
    {
        Player player = World.Player;
        // A stone pillar stands under one side of the footprint.
        Vector2 spot = World.Home + new Vector2(0f, -20f);
        // The pillar goes in first so the monument's footprint, 1.5 m east of it, overlaps the
        // raised ground.
        Assert.True(player.BuildAt("stone_pillar", spot.x, spot.y));
        Assert.False(player.BuildAt(MonumentPiece.PieceName, spot.x + 1.5f, spot.y));
        Assert.Equal(Localization.instance.Localize("$msg_invalidplacement"), World.LastMessage);

        try
        {
            // The refusal is tested at a different spot, away from the pillar, so it comes from
            // the setting rather than the ground.
            World.Set("Portal Monument", "DisableBuilding", "true");
            Assert.False(player.BuildAt(MonumentPiece.PieceName, World.Home.x, World.Home.y + 8f));
        }
        finally
        {
            World.Set("Portal Monument", "DisableBuilding", "false");
        }
    }

    [Fact]
    public void DisablePortalsHidesAndBlocksThePortalsAndOffBringsThemBack()
    {
        Player player = World.Player;
        Piece portal = Piece("portal_wood");
        Assert.True(PortalMonuments.PortalMonuments.DisablePortals.Value);
        Assert.False(player.BuildAt("portal_wood", World.Home.x, World.Home.y + 8f));
        Assert.DoesNotContain(portal, player.m_buildPieces.m_availablePieces);
        // A portal that got past the menu is still refused when placed.
        Assert.False((bool)AccessTools.Method(typeof(Player), "TryPlacePiece").Invoke(player, new object[] { portal }));
        Assert.Equal("Portals are disabled on this server", World.LastMessage);
        try
        {
            World.Set("Portals", "DisablePortals", "false");
            // Turning the setting off puts the portal back into the available list at once.
            Assert.Contains(portal, player.m_buildPieces.m_availablePieces);
            Assert.True(player.BuildAt("portal_wood", World.Home.x, World.Home.y + 8f));
        }
        finally
        {
            World.Set("Portals", "DisablePortals", "true");
        }
        // Once finally has re-enabled the setting, the portal must be gone again, so the list
        // follows the setting in both directions.
        Assert.DoesNotContain(portal, player.m_buildPieces.m_availablePieces);
    }
}
