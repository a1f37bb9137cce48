/*
 * The one world the tests share: the plug-in loads once a process as the host loads it, the world
 * starts once, and the tests run one after another on it, acting as the player or an admin does.
 */
using System.Linq;
using PortalMonuments;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class World
{
    // Level ground near the start temple, and the spawn monument of the default seed.
    public static readonly Vector2 Home = new Vector2(-760f, 590f);
    public static readonly Vector2 Spawn = new Vector2(-847f, 642f);

    private static Player _player;

    public static Player Player
    {
        get
        {
            if (_player != null) return _player;
            _player = GameHost.StartWorld();
            Terminal.m_cheat = true;
            return _player;
        }
    }

    /// A line typed into the game's console; returns what it printed.
    public static string Console(string line)
    {
        _ = Player;
        int before = Terminal.instance.m_output.Count;
        Terminal.instance.TryRunCommand(line);
        GameHost.Step(2);
        return string.Join("\n", Terminal.instance.m_output.Skip(before));
    }

    public static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

    public static void Set(string section, string key, string value)
    {
        _ = Player;
        GameHost.Plugin.GetComponent<PortalMonuments.PortalMonuments>().Config[section, key].SetSerializedValue(value);
        GameHost.Step(2);
    }

    /// Walks there and returns the monument under the player, if any.
    public static PortalMonument WalkTo(Vector2 spot)
    {
        Player.MoveTo(spot.x, spot.y);
        GameHost.Step(60);
        return Player.GetHoverObject()?.GetComponentInParent<PortalMonument>();
    }

    /// The monument built at Home, built on the first call.
    public static PortalMonument Built()
    {
        PortalMonument monument = WalkTo(Home);
        if (monument != null) return monument;
        Assert.True(Player.BuildAt(MonumentPiece.PieceName, Home.x, Home.y));
        return WalkTo(Home);
    }

    /// A new monument built at the spot, with the player standing on it.
    public static PortalMonument Build(Vector2 spot)
    {
        Assert.True(Player.BuildAt(MonumentPiece.PieceName, spot.x, spot.y));
        return WalkTo(spot);
    }

    public static string Localize(string text) => Localization.instance.Localize(text);

    public static string Id(PortalMonument monument) => monument.GetComponent<ZNetView>().GetZDO().GetString(PortalMonument.IdKey, "");

    /// Walks to the monument and uses it when this player hasn't found it yet.
    public static PortalMonument Activated(Vector2 spot)
    {
        PortalMonument monument = spot == Home ? Built() : WalkTo(spot);
        if (!MonumentDiscovery.IsDiscovered(Id(monument))) Use();
        GameHost.Step(120);
        return monument;
    }

    public static bool Use(bool alt = false)
    {
        bool used = Player.Interact(Player.GetHoverObject(), false, alt);
        GameHost.Step(2);
        return used;
    }

    /// Frames run until the teleport, with its dust, has ended.
    public static void Travel()
    {
        GameHost.Step(2);
        GameHost.RunUntil(() => !Player.IsTeleporting() && !MonumentDust.Active, 600);
    }

    public static float DistanceTo(Vector2 spot) => Vector2.Distance(new Vector2(Player.transform.position.x, Player.transform.position.z), spot);
}
