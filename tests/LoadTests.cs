/*
 * The plug-in loads the way the host loads it and a world starts with it.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    [Fact]
    public void PluginLoadsAndRegistersItsParts()
    {
        Player player = World.Player;
        // The plug-in sits as a component on the host's object and is fetched like any Unity
        // component.
        var plugin = GameHost.Plugin.GetComponent<PortalMonuments.PortalMonuments>();
        Assert.True(plugin.Config.ContainsKey("Portals", "DisablePortals"));
        Assert.Contains(player.m_buildPieces.m_pieces, p => p.name == "piece_portal_monument");
        // The piece must carry an icon, or its build-menu entry would have none.
        Assert.NotNull(player.m_buildPieces.m_pieces.First(p => p.name == "piece_portal_monument").GetComponent<Piece>().m_icon);
        Assert.True(Terminal.commands.ContainsKey("pm_generate"));
        Assert.NotNull(GameHost.Plugin.GetComponent<PortalMonuments.MonumentFarBeams>());
        // Harmony lists every method it has patched; finding GetRandomZone shows zone selection is
        // hooked.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "GetRandomZone");
        Assert.NotEmpty(PortalMonuments.MonumentLocation.GetInstances(ZoneSystem.instance));
    }
}
