/*
 * The host's part, shared by the example and the tests: loads the plug-in the way the plug-in
 * host does (a GameObject gets the plug-in component, then the vanilla prefabs are announced),
 * creates the game's world as a server with one local player, and runs the engine's frame loop.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

public static class GameHost
{
    public const float FrameSeconds = 1f / 30f;
    private static bool _loaded;

    /// <summary>The plug-in's object, made once a process, as the plug-in host makes it.</summary>
    public static GameObject Plugin { get; private set; }

    public static void LoadPlugin()
    {
        if (_loaded) return;
        _loaded = true;
        GameAssets.Load();
        Plugin = new GameObject("BepInEx_Manager");
        Plugin.AddComponent<PortalMonuments.PortalMonuments>();
        PrefabManager.AnnounceVanillaPrefabs();
    }

    /// <summary>
    /// A new world as the game starts one on a server: the network, the prefabs, the items, the
    /// zones and the map wake, the locations are planned, and the player appears at the start
    /// temple.
    /// </summary>
    public static Player StartWorld(float worldRadius = 10000f, int seed = 1234)
    {
        LoadPlugin();
        new WorldGenerator(seed, worldRadius);
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(GameAssets.All);
        main.AddComponent<ObjectDB>().m_items.AddRange(GameAssets.ItemPrefabs);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Minimap>();
        main.AddComponent<Game>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Terminal>();
        main.AddComponent<MessageHud>();
        main.AddComponent<TextInput>();
        main.SetActive(true);

        ZoneSystem.instance.GenerateLocations();
        RunUntil(() => ZoneSystem.instance.LocationsGenerated, 100000);

        GameObject playerObject = new GameObject("Player");
        playerObject.SetActive(false);
        Player player = playerObject.AddComponent<Player>();
        playerObject.AddComponent<PlayerController>();
        player.m_buildPieces = GameAssets.Get(Jotunn.Configs.PieceTables.Hammer).GetComponent<PieceTable>();
        GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.SetParent(playerObject.transform, false);
        cameraObject.transform.localPosition = new Vector3(0f, 2f, -4f);
        cameraObject.AddComponent<Camera>();
        playerObject.SetActive(true);

        ZoneSystem.LocationInstance temple = ZoneSystem.instance.m_locationInstances.Values
            .FirstOrDefault(l => l.m_location.m_prefab.name == Game.instance.m_StartLocation);
        player.MoveTo(temple.m_position.x, temple.m_position.z);
        Step(2);
        return player;
    }

    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) EngineLoop.Step(FrameSeconds);
    }

    /// <summary>Runs frames until the condition holds; false when it never did.</summary>
    public static bool RunUntil(Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            Step();
        }
        return done();
    }
}
