/*
 * The server's registry of monuments and the RPCs that bring its list and names to a client. The
 * one process plays the server and, with ZNet.m_isServer off, a client connected to it.
 */
using System.Linq;
using PortalMonuments;
using UnityEngine;
using Xunit;

public class SyncTests
{
    [Fact]
    public void ClientGetsTheListAndNamesAndHearsWhenTheRegistryChanges()
    {
        _ = World.Player;
        Vector2 spot = World.Home + new Vector2(-64f, 0f);
        PortalMonument monument = World.Build(spot);
        World.Use();
        string id = World.Id(monument);
        int version = MonumentRegistry.Version;
        monument.SetText("Lake");
        Assert.Equal("Lake", MonumentRegistry.GetAll()[id].Name);
        Assert.True(MonumentRegistry.GetAll()[id].Activated);
        Assert.Equal(version + 1, MonumentRegistry.Version);

        var server = new ZNetPeer { m_uid = ZNet.ServerUID, m_server = true };
        var client = new ZNetPeer { m_uid = 2 };
        ZNet.instance.AddPeer(server);
        World.Set("Portal Monument", "NoMapMode", "true");
        try
        {
            ZNet.m_isServer = false;
            MonumentSync.Request();
            GameHost.Step(3);
            Assert.True(MonumentSync.IsCurrent);
            Assert.Equal(MonumentRegistry.GetAll().Keys.OrderBy(k => k), MonumentSync.GetList().Keys.OrderBy(k => k));
            Assert.Equal(spot.x, MonumentSync.GetList()[id].Position.x, 0.01f);
            Assert.Equal("Lake", MonumentSync.GetName(id));

            // With the client's list open, the server renames it and tells its clients: the
            // client hears its list is outdated and asks again.
            World.Use();
            ZNet.m_isServer = true;
            ZNet.instance.AddPeer(client);
            monument.SetText("Fjord");
            GameHost.Step(40);
            ZNet.m_isServer = false;
            Assert.True(MonumentSync.IsCurrent);
            Assert.Equal("Fjord", MonumentSync.GetName(id));
            MonumentTeleport.CloseList();

            // Destroyed on the server, it leaves the registry.
            ZNet.m_isServer = true;
            ZNetScene.instance.Destroy(monument.gameObject);
            GameHost.Step(2);
            Assert.False(MonumentRegistry.GetAll().ContainsKey(id));
        }
        finally
        {
            ZNet.m_isServer = true;
            ZNet.instance.GetPeers().Clear();
            World.Set("Portal Monument", "NoMapMode", "false");
        }
    }
}
