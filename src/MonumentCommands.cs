/*
 * Registers six console commands that read and edit the monument plan kept in the ZoneSystem's
 * location instance table, the saved monument objects found through MonumentRegistry, and the
 * minimap. Every handler starts with Ready to get the zone system and the monument ZoneLocation,
 * and stops at once if that fails. Replies go through Print, which sends them to a remote player
 * through the ZRpc captured by a Harmony patch around ZNet.InternalCommand, or otherwise to the
 * console. pm_generate runs the game's time-sliced generator as a coroutine guarded by a static
 * flag. pm_place, pm_remove and pm_generate push monument positions to players after they change
 * the plan, and pm_show keeps its pins in static state so a second call on the same map removes
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PortalMonuments;

// Phrase-based admin commands (typed into the F5 console, or as /pm_* in chat - handy on a
// dedicated server with no one at the keyboard):
//   pm_help                        this list
//   pm_generate                    add generated monuments to unexplored areas of an old world (admin)
//   pm_place [x z]                 place a generated monument here or at x z (devcommands)
//   pm_show                        show/hide every monument on the map (devcommands)
//   pm_remove                      remove the generated monument you're standing at (devcommands)
//   pm_count                       how many monuments this world has
internal static class MonumentCommands
{
    // Remember who a console command came from, so the replies go back to that player.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.InternalCommand))]
    private static class RememberRemoteSender
    {
        /// <summary>
        /// Stores the caller's rpc before the game dispatches the command, so every Print made
        /// while the handler runs reaches that player. The value is one shared static, so it only
        /// holds during synchronous handling.
        /// </summary>
        private static void Prefix(ZRpc rpc) => _remoteSender = rpc;
        /// <summary>
        /// A finalizer runs even when the command throws, so a remote sender is never left behind
        /// for a later local command. Work that outlives the call has to capture the sender itself,
        /// as Generate does for RunGenerate.
        /// </summary>
        private static void Finalizer() => _remoteSender = null;
    }

    /// <summary>
    /// These private game members are looked up once, by name and exact parameter list, and are
    /// used through reflection by Generate and Place.
    /// </summary>
    private static readonly MethodInfo GenerateOne = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced", [typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage)]);
    private static readonly MethodInfo SpawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation", [typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool)]);
    /// <summary>
    /// Gives access to the game's own generation coroutine, so Generate can refuse to start while
    /// the game is generating.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZoneSystem, Coroutine> GeneratingNow = AccessTools.FieldRefAccess<ZoneSystem, Coroutine>("m_generateLocationsCoroutine");
    /// <summary>
    /// Set to the world's zone system only while RunGenerate is between its start and the end of
    /// the generator; a world that was left reads as null, as leaving stops the coroutine.
    /// </summary>
    private static ZoneSystem _generating;
    private static ZRpc _remoteSender; // non-null while handling a command from another player (a dedicated server)

    // How close to a monument counts as "standing at it" for pm_remove.
    private const float RemoveReach = 10f;

    public static void Register()
    {
        // The constructed command objects are discarded, so each command registers itself when
        // constructed. pm_show and pm_remove are not marked for remote use; both act through the
        // local minimap or local player.
        _ = new Terminal.ConsoleCommand(
            "pm_help",
            "Portal Monuments: list the Portal Monuments commands",
            args => Help(args));
        _ = new Terminal.ConsoleCommand(
            "pm_generate",
            "Portal Monuments: add generated monuments to unexplored areas of this world",
            args => Generate(args), onlyServer: true, remoteCommand: true);
        _ = new Terminal.ConsoleCommand(
            "pm_place",
            "[x z] Portal Monuments: place a generated monument here (or at x z)",
            args => Place(args), isCheat: true, onlyServer: true, remoteCommand: true);
        _ = new Terminal.ConsoleCommand(
            "pm_show",
            "Portal Monuments: show/hide every monument on the map",
            args => Show(args), isCheat: true, onlyServer: true);
        _ = new Terminal.ConsoleCommand(
            "pm_remove",
            "Portal Monuments: remove the generated monument you're standing at",
            args => Remove(args), isCheat: true, onlyServer: true);
        _ = new Terminal.ConsoleCommand(
            "pm_count",
            "Portal Monuments: how many monuments this world has",
            args => Count(args), onlyServer: true, remoteCommand: true);
    }

    /// <summary>
    /// Writes straight to the local console context rather than through Print.
    /// </summary>
    private static void Help(Terminal.ConsoleEventArgs args)
    {
        args.Context.AddString("Portal Monuments commands (F5 console):");
        args.Context.AddString("  pm_help - this list (also /pm_help in chat)");
        args.Context.AddString("  pm_count - how many monuments this world has");
        args.Context.AddString("  pm_show - show/hide every monument on the map (devcommands; single-player or host)");
        args.Context.AddString("  pm_place [x z] - place a generated monument here or at x z (devcommands; single-player or host)");
        args.Context.AddString("  pm_remove - remove the generated monument you're standing at (devcommands; single-player or host)");
        args.Context.AddString("  pm_generate - add generated monuments to unexplored areas of an older world (admin)");
    }

    /// <summary>
    /// Uses the sender captured for the command now being dispatched, so it is only right while
    /// that dispatch is still running.
    /// </summary>
    private static void Print(Terminal.ConsoleEventArgs args, string text) => Print(args, text, _remoteSender);

    // Replies go to whoever ran a command, even on a dedicated server with no console attached
    // to it (remote players type these commands in chat and read the answer back in chat).
    private static void Print(Terminal.ConsoleEventArgs args, string text, ZRpc sender)
    {
        // With a sender and a network instance, the text goes back to that remote player;
        // otherwise it goes to the console the command ran in, if there is one. In both cases it
        // is also written to the log.
        if (sender != null && ZNet.instance != null)
        {
            ZNet.instance.RemotePrint(sender, text);
        }
        else
        {
            args.Context?.AddString(text);
        }

        Jotunn.Logger.LogInfo(text);
    }

    /// <summary>
    /// Returns false after printing one message when no world is loaded or MonumentLocation.Find
    /// yields nothing; on true, both out values are set and non-null.
    /// </summary>
    private static bool Ready(Terminal.ConsoleEventArgs args, out ZoneSystem zoneSystem, out ZoneSystem.ZoneLocation location)
    {
        zoneSystem = ZoneSystem.instance;
        location = zoneSystem != null ? MonumentLocation.Find(zoneSystem) : null;
        if (location == null)
        {
            Print(args, "Portal Monuments: no world loaded, or the monument location isn't registered.");
        }

        return location != null;
    }

    private static void Generate(Terminal.ConsoleEventArgs args)
    {
        if (!Ready(args, out ZoneSystem zoneSystem, out ZoneSystem.ZoneLocation location))
        {
            return;
        }

        // Checks both this mod's flag and the game's coroutine, so two generation runs never
        // overlap.
        if (_generating || GeneratingNow(zoneSystem) != null)
        {
            Print(args, "Portal Monuments: locations are already being generated, try again in a moment.");
            return;
        }

        Print(args, "Portal Monuments: generating monuments in unexplored areas...");
        // The sender is passed in because the coroutine keeps running after the finalizer has
        // already cleared _remoteSender.
        zoneSystem.StartCoroutine(RunGenerate(args, zoneSystem, location, _remoteSender));
    }

    private static IEnumerator RunGenerate(Terminal.ConsoleEventArgs args, ZoneSystem zoneSystem, ZoneSystem.ZoneLocation location, ZRpc sender)
    {
        _generating = zoneSystem;
        // Counting before and after gives the number added: 40 planned before and 52 after reports
        // "added 12".
        int before = MonumentLocation.GetInstances(zoneSystem).Count;
        // Applies the monument settings to the location before the game's generator reads it.
        MonumentLocation.ApplyConfig(location);
        // Runs the game's own time-sliced location generation for just the monument location,
        // one step at a time, so the flag also drops when the generator throws.
        IEnumerator generate = (IEnumerator)GenerateOne.Invoke(zoneSystem, [location, Stopwatch.StartNew(), new ZPackage()]);
        try
        {
            while (generate.MoveNext()) yield return generate.Current;
        }
        finally
        {
            _generating = null;
        }
        int added = MonumentLocation.GetInstances(zoneSystem).Count - before;
        // Positions are only resent when at least one monument was added.
        if (added > 0)
        {
            MonumentLocation.SendPositionsToPlayers(zoneSystem);
        }

        // The suffix appears only when the last generated radius exceeds 10000 m. For example, a
        // radius of 14321.6 rounds to "about 14322 m".
        string range = MonumentLargeWorlds.LastRadius > MonumentLargeWorlds.VanillaRadius
            ? " (" + MonumentLargeWorlds.LastAdded + " past the vanilla world edge; world reaches about " + Mathf.RoundToInt(MonumentLargeWorlds.LastRadius) + " m)"
            : "";
        Print(args, "Portal Monuments: added " + added + range + ". " + MonumentLocation.Summary(zoneSystem) + ". They're saved with the next world save.", sender);
    }

    // pm_place [x z] - plants a monument on purpose: right where you're standing, or at the
    // coordinates you give. Already loaded? It appears at once; otherwise it appears when
    // someone gets close. pm_show then shows exactly where it is.
    private static void Place(Terminal.ConsoleEventArgs args)
    {
        if (!Ready(args, out ZoneSystem zoneSystem, out ZoneSystem.ZoneLocation location))
        {
            return;
        }

        Vector3 position;
        // args[0] is the command word, so coordinates need at least three entries. They are parsed
        // with the invariant culture so "1234.5" works under any locale. If either parse fails,
        // the player's own position is used instead.
        if (args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
        {
            // y is set later, from terrain or from RealHeight.
            position = new Vector3(x, 0f, z);
        }
        else if (Player.m_localPlayer != null)
        {
            position = Player.m_localPlayer.transform.position;
        }
        else
        {
            // A dedicated server has no local player, so coordinates are required there.
            Print(args, "Usage: pm_place x z (on a dedicated server, the position is needed)");
            return;
        }

        Vector2s zone = ZoneSystem.GetZone(position);
        // The instance table is keyed by zone, so a zone can hold only one planned location.
        if (zoneSystem.m_locationInstances.ContainsKey(zone))
        {
            Print(args, "Portal Monuments: this 64 m area already has a location. Try a bit further away.");
            return;
        }

        Vector3 zoneCenter = ZoneSystem.GetZonePos(zone);
        // Keeps the spot within 27 m of the zone centre, inside its 64 m zone. With a centre at x
        // = 64, an x of 95 becomes 91.
        position.x = Mathf.Clamp(position.x, zoneCenter.x - 27f, zoneCenter.x + 27f);
        position.z = Mathf.Clamp(position.z, zoneCenter.z - 27f, zoneCenter.z + 27f);

        // An ungenerated zone has no terrain loaded yet, so the spot is booked rather than
        // spawned.
        if (!MonumentLocation.IsZoneGenerated(zoneSystem, zone))
        {
            // Unexplored: book the spot; the monument spawns when the area is explored.
            position.y = MonumentLocation.RealHeight(position.x, position.z);
            // Registered as not placed, so pm_count reports it as waiting and pm_show draws it
            // dim.
            MonumentLocation.RegisterInstance(zoneSystem, location, position, placed: false);
            MonumentLocation.SendPositionsToPlayers(zoneSystem);
            Print(args, "Portal Monuments: monument booked at (" + Mathf.RoundToInt(position.x) + ", " + Mathf.RoundToInt(position.z) + "); it appears when someone gets close.");
            return;
        }

        // A generated zone must be loaded and give a ground height, because the monument is
        // spawned into it right away.
        if (!zoneSystem.IsZoneLoaded(zone) || !zoneSystem.GetGroundHeight(position, out float ground))
        {
            Print(args, "Portal Monuments: that area isn't loaded right now; go there first.");
            return;
        }

        position.y = ground;
        // Registered as already placed, then spawned directly with the game's own spawn routine.
        MonumentLocation.RegisterInstance(zoneSystem, location, position, placed: true);
        // The int overload of Random.Range excludes its maximum, so the step is 0 to 15 and the
        // angle is one of 16 steps of 22.5°, from 0° to 337.5°.
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 16) * 22.5f, 0f);
        // The spawn seed is a random value from 0 to 99998, and the spawned objects are collected
        // into a throwaway list.
        SpawnLocation.Invoke(zoneSystem, [location, UnityEngine.Random.Range(0, 99999), position, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false]);
        MonumentLocation.SendPositionsToPlayers(zoneSystem);
        Print(args, "Portal Monuments: monument placed at (" + Mathf.RoundToInt(position.x) + ", " + Mathf.RoundToInt(position.z) + ").");
    }

    // pm_remove - removes the generated monument you're standing at: the object and its entry
    // in the world's plan, so pm_place can put one back (or anywhere else) any time. Built
    // monuments (hammer) are left alone.
    private static void Remove(Terminal.ConsoleEventArgs args)
    {
        if (!Ready(args, out ZoneSystem zoneSystem, out ZoneSystem.ZoneLocation location))
        {
            return;
        }

        // Without a local player, such as on a dedicated server, the command returns with no
        // reply.
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            return;
        }

        Vector3 at = player.transform.position;
        ZDO target = null;
        // Starting at RemoveReach keeps only monuments strictly closer than 10 m, and the nearest
        // one wins.
        float best = RemoveReach;
        foreach (ZDO zdo in MonumentRegistry.FindSaved(MonumentRegistry.GeneratedPrefabs))
        {
            float distance = Utils.DistanceXZ(zdo.GetPosition(), at);
            if (distance < best)
            {
                best = distance;
                target = zdo;
            }
        }

        if (target == null)
        {
            // Built monuments are only checked to choose the reply; they are never removed here.
            bool built = false;
            foreach (ZDO zdo in MonumentRegistry.FindSaved(MonumentRegistry.BuiltPrefabs))
            {
                if (Utils.DistanceXZ(zdo.GetPosition(), at) < RemoveReach)
                {
                    built = true;
                }
            }

            Print(args, built
                ? "Portal Monuments: that's a built monument; remove it with the hammer."
                : "Portal Monuments: no generated monument within " + Mathf.RoundToInt(RemoveReach) + " m. Stand on it and try again.");
            return;
        }

        // FindInstance only finds the object while it is loaded.
        ZNetView view = ZNetScene.instance.FindInstance(target);
        if (view == null)
        {
            Print(args, "Portal Monuments: that monument isn't loaded right now; go closer.");
            return;
        }

        // The position is read before the object is destroyed, then used to drop the matching plan
        // entries.
        Vector3 position = target.GetPosition();
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(view.gameObject);
        ForgetLocation(zoneSystem, position);
        MonumentLocation.SendPositionsToPlayers(zoneSystem);
        Print(args, "Portal Monuments: removed the monument at (" + Mathf.RoundToInt(position.x) + ", " + Mathf.RoundToInt(position.z) + "). Use pm_place to put one somewhere else.");
    }

    // Drop every plan entry of ours within RemoveReach (more than one in a close group).
    private static void ForgetLocation(ZoneSystem zoneSystem, Vector3 position)
    {
        // Keys are collected first because a Dictionary can't be changed while it is being
        // enumerated.
        List<Vector2s> keys = [];
        foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in zoneSystem.m_locationInstances)
        {
            ZoneSystem.LocationInstance instance = entry.Value;
            if (MonumentLocation.IsOurs(instance.m_location) && Utils.DistanceXZ(instance.m_position, position) < RemoveReach)
            {
                keys.Add(entry.Key);
            }
        }

        foreach (Vector2s key in keys)
        {
            zoneSystem.m_locationInstances.Remove(key);
        }

        bool IsOurInstance(ZoneSystem.LocationInstance instance) =>
            MonumentLocation.IsOurs(instance.m_location) && Utils.DistanceXZ(instance.m_position, position) < RemoveReach;

        foreach (List<ZoneSystem.LocationInstance> list in zoneSystem.m_locationIDCache.Values)
        {
            list.RemoveAll(IsOurInstance);
        }

        foreach (List<ZoneSystem.LocationInstance> list in zoneSystem.m_locationGroupCache.Values)
        {
            list.RemoveAll(IsOurInstance);
        }

        foreach (List<ZoneSystem.LocationInstance> list in zoneSystem.m_locationMaxGroupCache.Values)
        {
            list.RemoveAll(IsOurInstance);
        }
    }

    // pm_show draws a pin at every monument on the map: bright for spawned and built ones, dim
    // for planned spots nobody has explored yet; the spawn monument is labelled.
    private static readonly List<Minimap.PinData> _shownPins = [];

    /// <summary>
    /// The sprites are created once, on first use, and then reused.
    /// </summary>
    private static Sprite _brightSprite;
    private static Sprite _dimSprite;
    /// <summary>
    /// When the Minimap instance differs from this one, the old pin list belongs to a finished
    /// session and is discarded without removing the pins.
    /// </summary>
    private static Minimap _shownOn; // a new play session gets fresh map pins

    // The spawn monument is the planned monument nearest the spawn point, within its spawn range.
    private static Vector3? FindSpawnMonument(ZoneSystem zoneSystem, List<ZoneSystem.LocationInstance> instances)
    {
        if (!MonumentLocation.FindSpawnCircle(zoneSystem, out ZoneSystem.LocationInstance circle))
        {
            return null;
        }

        // best starts at that bound and shrinks with each closer instance. With a bound of 300 and
        // instances at 250 and 120, the one at 120 is returned. Because the test is <=, a later
        // instance at an equal distance replaces an earlier one.
        MonumentLocation.GetSpawnRange(circle, out _, out float best);
        Vector3? spawn = null;
        foreach (ZoneSystem.LocationInstance instance in instances)
        {
            float d = Utils.DistanceXZ(instance.m_position, circle.m_position);
            if (d <= best)
            {
                best = d;
                spawn = instance.m_position;
            }
        }

        return spawn;
    }

    private static void Count(Terminal.ConsoleEventArgs args)
    {
        if (!Ready(args, out ZoneSystem zoneSystem, out _))
        {
            return;
        }

        // "Planned" counts every instance and "waiting" counts those not yet placed. "Spawned" and
        // "built" count saved objects instead, so these numbers need not add up.
        List<ZoneSystem.LocationInstance> instances = MonumentLocation.GetInstances(zoneSystem);
        int waiting = 0;
        foreach (ZoneSystem.LocationInstance instance in instances)
        {
            if (!instance.m_placed)
            {
                waiting++;
            }
        }

        int spawned = MonumentRegistry.FindSaved(MonumentRegistry.GeneratedPrefabs).Count;
        int built = MonumentRegistry.FindSaved(MonumentRegistry.BuiltPrefabs).Count;
        Vector3? spawn = FindSpawnMonument(zoneSystem, instances);
        Print(args,
            "Generated: " + instances.Count + " planned (limit " + MonumentLocation.Count.Value + ", spacing " + Mathf.RoundToInt(MonumentLocation.Spacing.Value) + " m), " +
            spawned + " spawned so far, " + waiting + " in unvisited areas");
        Print(args, "Built: " + built + " | Spawn monument: " +
            (spawn.HasValue ? "yes (" + Mathf.RoundToInt(spawn.Value.x) + ", " + Mathf.RoundToInt(spawn.Value.z) + ")" : "no"));
    }

    private static void Show(Terminal.ConsoleEventArgs args)
    {
        if (!Ready(args, out ZoneSystem zoneSystem, out ZoneSystem.ZoneLocation _))
        {
            return;
        }

        Minimap map = Minimap.instance;
        if (map == null)
        {
            return;
        }

        // Second use clears every pin we put up.
        if (_shownOn == map && _shownPins.Count > 0)
        {
            foreach (Minimap.PinData pin in _shownPins)
            {
                map.RemovePin(pin);
            }

            _shownPins.Clear();
            Print(args, "Portal Monuments: monuments hidden from the map.");
            return;
        }

        _shownPins.Clear();
        _shownOn = map;
        if (_brightSprite == null)
        {
            _brightSprite = MonumentTextures.CreatePinSprite(dim: false);
        }

        if (_dimSprite == null)
        {
            _dimSprite = MonumentTextures.CreatePinSprite(dim: true);
        }

        List<ZoneSystem.LocationInstance> instances = MonumentLocation.GetInstances(zoneSystem);
        Vector3? spawn = FindSpawnMonument(zoneSystem, instances);
        // Placed instances are not pinned from the plan below, because their spawned objects are
        // already pinned here.
        foreach (ZDO zdo in MonumentRegistry.FindSaved(MonumentRegistry.GeneratedPrefabs))
        {
            // Bright: a spawned monument is real and reachable right now.
            AddPin(map, zdo.GetPosition(), _brightSprite, spawn);
        }

        foreach (ZDO zdo in MonumentRegistry.FindSaved(MonumentRegistry.BuiltPrefabs))
        {
            // Built monuments get no spawn check, so their label stays "built".
            AddPin(map, zdo.GetPosition(), _brightSprite, null, "built");
        }

        foreach (ZoneSystem.LocationInstance instance in instances)
        {
            if (!instance.m_placed)
            {
                // Dim: planned, waiting for a player to explore this area.
                // It pops into existence when someone walks next to it.
                AddPin(map, instance.m_position, _dimSprite, spawn);
            }
        }

        Print(args, "Portal Monuments: " + _shownPins.Count + " monuments shown on the map (pm_show again to hide).");
    }

    /// <summary>
    /// The pin is labelled "spawn" when it lies within 3 m of the spawn monument. Pins are not
    /// saved with the map and are all kept in _shownPins, so pm_show can remove them later.
    /// </summary>
    private static void AddPin(Minimap map, Vector3 position, Sprite sprite, Vector3? spawn, string label = "")
    {
        if (spawn.HasValue && Utils.DistanceXZ(position, spawn.Value) < 3f)
        {
            label = "spawn";
        }

        Minimap.PinData pin = map.AddPin(position, Minimap.PinType.Icon4, label, save: false, isChecked: false, ownerID: 0, default);
        pin.m_icon = sprite;
        _shownPins.Add(pin);
    }
}
