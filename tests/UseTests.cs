/*
 * Using a monument as a player does: hover, activate, rename, travel by map pin and by list, the
 * map pins of found monuments and the discoveries kept per world.
 */
using System.Linq;
using PortalMonuments;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UseTests
{
    /// <summary>
    /// Collects every button under the list window. When no window named PortalMonumentsList
    /// exists, ?. short-circuits and an empty array comes back, so tests can check for absence
    /// without a null test.
    /// </summary>
    private static Button[] ListButtons() =>
        GameObject.Find("PortalMonumentsList")?.GetComponentsInChildren<Button>() ?? new Button[0];

    /// <summary>
    /// Matches a pin of the given type lying within 1 m of the spot in XZ. The 2D spot's y is the
    /// world z.
    /// </summary>
    private static Minimap.PinData PinAt(Vector2 spot, Minimap.PinType type) =>
        Minimap.instance.GetPins().FirstOrDefault(p => p.m_type == type && Utils.DistanceXZ(p.m_pos, new Vector3(spot.x, 0f, spot.y)) < 1f);

    [Fact]
    public void HoverActivateAndRenameAMonument()
    {
        Vector2 spot = World.Home + new Vector2(-16f, 0f);
        PortalMonument monument = World.Build(spot);
        // Before activation the hover offers the activate action, with the use key in yellow bold.
        Assert.Equal(World.Localize("$piece_portal_monument\n[<color=yellow><b>$KEY_Use</b></color>] $portal_monument_activate"), monument.GetHoverText());
        Assert.True(World.Use());
        // The first use records the monument as discovered, after which the hover's last action is
        // the ordinary use.
        Assert.True(MonumentDiscovery.IsDiscovered(World.Id(monument)));
        Assert.EndsWith(World.Localize("$piece_use"), monument.GetHoverText());
        World.Set("Portal Monument", "NoMapMode", "true");
        try
        {
            // With the no-map setting on, the alternate use opens the rename text box.
            Assert.True(World.Use(alt: true));
            Assert.True(TextInput.instance.IsVisible());
            // Per the expected hover, the name is trimmed, its angle brackets are dropped, the
            // newline becomes a space and the rest is cut off. That leaves the 18 characters
            // "bHome sweet/b home".
            TextInput.instance.Submit("  <b>Home\nsweet</b> home by the lake  ");
            Assert.Contains("\"bHome sweet/b home\"", monument.GetHoverText());
            World.Use(alt: true);
            // An empty name clears it: the hover then shows no quoted name and still offers
            // rename.
            TextInput.instance.Submit("");
            Assert.DoesNotContain("\"", monument.GetHoverText());
            Assert.Contains(World.Localize("$portal_monument_rename"), monument.GetHoverText());
        }
        finally
        {
            World.Set("Portal Monument", "NoMapMode", "false");
        }
        // Without the no-map setting, alt opens travel and no rename.
        World.Use(alt: true);
        // No text box opens; the large map opens for travel instead. The map is then put back to
        // small for later tests.
        Assert.False(TextInput.instance.IsVisible());
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }

    [Fact]
    public void MapPinAndListTeleportThePlayerUnderTheLockAndTheDust()
    {
        Player player = World.Player;
        // Two monuments 32 m apart on one row; the player is left at the second one built.
        Vector2 from = World.Home + new Vector2(-16f, 16f), to = World.Home + new Vector2(16f, 16f);
        World.Build(to);
        World.Use();
        World.Build(from);
        World.Use();
        // Steps the game so the pins of both activated monuments are in place before the map
        // opens.
        GameHost.Step(120);

        World.Use();
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        // The monument the player stands at gets no travel pin, only the other one.
        Assert.Null(PinAt(from, Minimap.PinType.Icon4));
        // Puts the pointer on the target pin's screen point so the left click lands on it.
        ZInput.pointerPosition = Minimap.instance.WorldToScreenPoint(PinAt(to, Minimap.PinType.Icon4).m_pos);
        Minimap.instance.OnMapLeftClick();
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        // The click closes the map and starts the dust. A few steps later the dust and flash
        // objects exist.
        Assert.True(MonumentDust.Active);
        GameHost.Step(10);
        Assert.NotNull(GameObject.Find("PortalMonumentsDust"));
        Assert.NotNull(GameObject.Find("PortalMonumentsFlash"));
        // While the effect runs, the player takes no input and a 10-point hit leaves health
        // unchanged.
        Assert.False(player.TakeInput());
        float health = player.m_health;
        player.RPC_Damage(0, new HitData { m_damage = 10f });
        Assert.Equal(health, player.m_health);
        // After travel the player is within 1 m of the target, input is back, and both effect
        // objects are gone.
        World.Travel();
        Assert.True(World.DistanceTo(to) < 1f);
        Assert.True(player.TakeInput());
        Assert.Null(GameObject.Find("PortalMonumentsDust"));
        Assert.Null(GameObject.Find("PortalMonumentsFlash"));

        World.Set("Portal Monument", "NoMapMode", "true");
        try
        {
            World.Use();
            // The unnamed monument's button shows its biome name first, which is how it is found.
            Button back = ListButtons().First(b => b.GetComponentsInChildren<Text>().Any(t => t.text.StartsWith(World.Localize("$biome_meadows"))));
            // Opening the list does not switch to the large map.
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            back.onClick.Invoke();
            World.Travel();
            Assert.Null(GameObject.Find("PortalMonumentsList"));
            Assert.Contains(MonumentSync.GetList().Values, m => Vector3.Distance(m.Position, player.transform.position) < 1f);
        }
        finally
        {
            World.Set("Portal Monument", "NoMapMode", "false");
        }
    }

    [Fact]
    public void MissingDestinationOrForbiddenItemsDoNotTeleport()
    {
        Player player = World.Player;
        Vector2 from = World.Home + new Vector2(-32f, 0f), gone = World.Home + new Vector2(-32f, 16f);
        World.Set("Portal Monument", "NoMapMode", "true");
        try
        {
            PortalMonument target = World.Build(gone);
            World.Use();
            // Naming the target "Gone" makes its button findable by its text.
            World.Use(alt: true);
            TextInput.instance.Submit("Gone");
            World.Build(from);
            World.Use();
            World.Use();
            // Single throws if no button, or more than one, reads "Gone", so the lookup is exact.
            Button stale = ListButtons().Single(b => b.GetComponentInChildren<Text>().text == "Gone");
            // The target is taken down while the list is open.
            ZNetScene.instance.Destroy(target.gameObject);
            GameHost.Step(2);
            // The button kept from before the destroy is pressed after it.
            stale.onClick.Invoke();
            World.Travel();
            // Travel is refused with the missing message, the player stays put, and the rebuilt
            // list no longer shows the target.
            Assert.Equal(World.Localize("$portal_monument_missing"), World.LastMessage);
            Assert.True(World.DistanceTo(from) < 1f);
            Assert.DoesNotContain(ListButtons(), b => b.GetComponentInChildren<Text>().text == "Gone");
            ZInput.Press("Escape");
            GameHost.Step(2);
            Assert.Null(GameObject.Find("PortalMonumentsList"));

            // A non-teleportable item in the inventory keeps the list from opening and shows the
            // game's no-teleport message.
            var iron = new ItemDrop.ItemData();
            iron.m_shared.m_teleportable = false;
            player.m_inventory.Add(iron);
            try
            {
                World.Use();
                Assert.Equal(World.Localize("$msg_noteleport"), World.LastMessage);
                Assert.Null(GameObject.Find("PortalMonumentsList"));
                // AllowAllItems lifts that item check, so the list opens with the item still
                // carried.
                World.Set("Portal Monument", "AllowAllItems", "true");
                World.Use();
                Assert.NotNull(GameObject.Find("PortalMonumentsList"));
                ZInput.Press("Map");
                GameHost.Step(2);
            }
            finally
            {
                // The item is removed in finally so it cannot block teleports in other tests.
                player.m_inventory.Remove(iron);
                World.Set("Portal Monument", "AllowAllItems", "false");
            }
        }
        finally
        {
            World.Set("Portal Monument", "NoMapMode", "false");
        }
    }

    [Fact]
    public void MapPinsFollowFoundAndSharedMonuments()
    {
        Vector2 spot = World.Home + new Vector2(-48f, 0f);
        World.Build(spot);
        World.Use();
        GameHost.Step(90);
        // A found monument's map pin has type None.
        Assert.NotNull(PinAt(spot, Minimap.PinType.None));
        long world = ZNet.m_worldUID;
        try
        {
            // In another world's player data this monument was not found, but it stays activated.
            ZNet.m_worldUID = world + 1;
            // Under another world UID the player has no discoveries, yet the pin stays because
            // shared activation counts the monument as activated.
            GameHost.Step(90);
            Assert.NotNull(PinAt(spot, Minimap.PinType.None));
            // With sharing off, only this world's own discoveries count, so the pin goes.
            World.Set("Multiplayer", "SharedActivation", "false");
            GameHost.Step(90);
            Assert.Null(PinAt(spot, Minimap.PinType.None));
        }
        finally
        {
            ZNet.m_worldUID = world;
            World.Set("Multiplayer", "SharedActivation", "true");
        }
        // ShowOnMap off removes the pin; turning it back on restores it after the next refresh.
        World.Set("Portal Monument", "ShowOnMap", "false");
        GameHost.Step(90);
        Assert.Null(PinAt(spot, Minimap.PinType.None));
        World.Set("Portal Monument", "ShowOnMap", "true");
        GameHost.Step(90);
        Assert.NotNull(PinAt(spot, Minimap.PinType.None));
    }

    [Fact]
    public void DiscoveryIsKeptPerWorldInThePlayersData()
    {
        Vector2 spot = World.Home + new Vector2(-48f, 16f);
        PortalMonument monument = World.Build(spot);
        World.Use();
        // Discoveries live in the player's custom data under a key ending in the world UID. Each
        // entry holds the id, "@", the rounded x and a comma.
        Assert.Contains(World.Id(monument) + "@" + Mathf.RoundToInt(spot.x) + ",",
            World.Player.m_customData["PortalMonuments.Discovered." + ZNet.m_worldUID]);
        long world = ZNet.m_worldUID;
        World.Set("Multiplayer", "SharedActivation", "false");
        try
        {
            // Under another world UID with sharing off, the monument reads as undiscovered and the
            // hover offers activation again.
            ZNet.m_worldUID = world + 2;
            Assert.False(MonumentDiscovery.IsDiscovered(World.Id(monument)));
            Assert.EndsWith(World.Localize("$portal_monument_activate"), monument.GetHoverText());
        }
        finally
        {
            ZNet.m_worldUID = world;
            World.Set("Multiplayer", "SharedActivation", "true");
        }
        // Back on the first world the discovery is still there, so each world keeps its own entry.
        Assert.True(MonumentDiscovery.IsDiscovered(World.Id(monument)));
    }

    [Fact]
    public void ListShowsNamesOverBiomesAndSortsTrailingNumbers()
    {
        // The expected order Alpha, stop #9, Stop #10 ignores case and compares trailing numbers
        // as numbers. An ordinal sort would give Alpha, Stop #10, stop #9.
        string[] names = { "Stop #10", "stop #9", "Alpha" };
        World.Set("Portal Monument", "NoMapMode", "true");
        try
        {
            for (int i = 0; i < names.Length; i++)
            {
                // The named monuments stand at 32, 48 and 64 m north offsets; the unnamed one at
                // 80 m is used to open the list.
                World.Build(World.Home + new Vector2(32f, 16f * i + 32f));
                World.Use();
                World.Use(alt: true);
                TextInput.instance.Submit(names[i]);
            }
            World.Build(World.Home + new Vector2(32f, 80f));
            World.Use();
            World.Use();
            // Keeps only the buttons carrying these three names, so monuments from other tests
            // don't affect the order.
            var buttons = ListButtons().Where(b => names.Contains(b.transform.Find("Label").GetComponent<Text>().text)).ToList();
            Assert.Equal(new[] { "Alpha", "stop #9", "Stop #10" }, buttons.Select(b => b.transform.Find("Label").GetComponent<Text>().text));
            // Under a chosen name, the subtitle still shows the biome followed by "#".
            Assert.StartsWith(World.Localize("$biome_meadows") + " #", buttons[0].transform.Find("Subtitle").GetComponent<Text>().text);
            ZInput.Press("Escape");
            GameHost.Step(2);
            Assert.Null(GameObject.Find("PortalMonumentsList"));
        }
        finally
        {
            World.Set("Portal Monument", "NoMapMode", "false");
        }
    }
}
