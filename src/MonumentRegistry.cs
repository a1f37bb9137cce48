/*
 * Holds the server-side index of monuments, keyed by the id string stored on each monument's ZDO.
 * The index stays empty until GetAll first scans the saved ZDOs of the two generated and two built
 * prefab names. A Harmony patch on ZNetScene.Awake resets it at the start of each session and
 * hooks ZDO destruction. A patch on AddIfPortal, OnLocalChange and the destruction handler update
 * it only after that first scan and only on the server. Every change that matters bumps Version
 * and notifies MonumentSync. ZDOs without a stored id are ignored throughout.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PortalMonuments
{
    // The server's index of every portal monument in the world: built once from the saved ZDOs on
    // first use in a session, then kept up to date as monuments are added (AddIfPortal), changed
    // (OnLocalChange) and destroyed (m_onZDODestroyed), so requests are answered without rescanning.
    internal static class MonumentRegistry
    {
        /// <summary>
        /// On clients, MonumentSync fills only Position and Activated, so Name and Uid keep their
        /// defaults there.
        /// </summary>
        public struct Info
        {
            public Vector3 Position;
            public bool Activated;
            public string Name;   // display name for the "Travel to..." list ("" = none)
            public ZDOID Uid;     // the ZDO carrying this data
        }

        // Prefab names of the world-generated and player-built monuments, and their hashes.
        public static readonly string[] GeneratedPrefabs = new[] { MonumentCore.PrefabName, MonumentCore.GraustenPrefabName };
        public static readonly string[] BuiltPrefabs = new[] { MonumentPiece.PieceName, MonumentPiece.GraustenPieceName };
        /// <summary>
        /// Stable hashes match the prefab hash that the game passes to AddIfPortal and returns from
        /// ZDO.GetPrefab.
        /// </summary>
        private static readonly HashSet<int> MonumentHashes = new HashSet<int>(
            GeneratedPrefabs.Concat(BuiltPrefabs).Select(name => name.GetStableHashCode()));

        /// <summary>
        /// Keying by the stored id rather than by ZDOID keeps one entry per monument even when its
        /// ZDO id changes.
        /// </summary>
        private static readonly Dictionary<string, Info> _monuments = new Dictionary<string, Info>();

        /// <summary>
        /// While this is false, every change hook ignores input, because the first Scan reads the
        /// current state anyway.
        /// </summary>
        private static bool _built;

        // Bumped whenever the set or state of monuments changes, so clients can tell that their
        // cached list is out of date.
        public static int Version { get; private set; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // The full index for this session, for the server: built from the saved world on first use.
        public static Dictionary<string, Info> GetAll()
        {
            if (!_built)
            {
                Scan();
                _built = true;
            }
            return _monuments;
        }

        // ZDO data changed on this (server) instance: track it.
        public static void OnLocalChange(ZDO zdo)
        {
            // Before the first scan, changes are not tracked, since Scan will read them.
            if (_built && IsServer)
            {
                Track(zdo);
            }
        }

        private static bool IsMonument(int prefabHash) => MonumentHashes.Contains(prefabHash);

        // A new session: clear the registry, start a fresh version and hook ZDO destruction.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class StartSession
        {
            private static void Postfix()
            {
                _monuments.Clear();
                _built = false;
                // The session's versions start at a random value, so versions from one session are
                // unlikely to line up with those of another.
                Version = UnityEngine.Random.Range(1, 1000000000);
                ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
            }
        }

        // A ZDO was added to the game's portal tracking: remember it if it's a monument.
        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        private static class WatchNewMonuments
        {
            private static void Postfix(ZDO zdo, int prefabHash)
            {
                // Cheap checks come first; a non-monument prefab or a non-server instance is never
                // tracked.
                if (!_built || !IsMonument(prefabHash) || !IsServer)
                {
                    return;
                }
                Track(zdo);
            }
        }

        private static void Scan()
        {
            _monuments.Clear();
            foreach (ZDO zdo in FindSaved(GeneratedPrefabs.Concat(BuiltPrefabs)))
            {
                string id = zdo.GetString(PortalMonument.IdKey);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                // If two ZDOs carry the same id, the one read last overwrites the earlier entry.
                _monuments[id] = Read(zdo);
            }
            Jotunn.Logger.LogInfo("Monument registry: found " + _monuments.Count + " monuments");
        }

        // ZDOs of the given prefabs, collected by walking the game's per-prefab lists until each is done.
        public static List<ZDO> FindSaved(IEnumerable<string> prefabs)
        {
            List<ZDO> result = new List<ZDO>();
            foreach (string prefabName in prefabs)
            {
                int cursor = 0;
                // All prefab names append into the same result list; a fresh cursor is started for
                // each name.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, result, ref cursor)) { }
            }
            return result;
        }

        private static Info Read(ZDO zdo) => new Info
        {
            Position = zdo.GetPosition(),
            Activated = zdo.GetBool(PortalMonument.ActivatedKey),
            Name = zdo.GetString(MonumentNames.NameKey),
            Uid = zdo.m_uid,
        };

        // Adds a new monument or refreshes a known one; only a change in position, activation or name
        // bumps the version (a changed ZDO id alone is just stored).
        private static void Track(ZDO zdo)
        {
            string id = zdo.GetString(PortalMonument.IdKey);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            Info info = Read(zdo);
            bool isNew = !_monuments.TryGetValue(id, out Info previous);
            // Example: same position, activation and name but a new ZDOID means only the stored
            // Uid is updated, with no version bump or broadcast.
            if (!isNew && previous.Position == info.Position && previous.Activated == info.Activated
                && previous.Name == info.Name)
            {
                if (previous.Uid != info.Uid)
                {
                    _monuments[id] = info;
                }
                return;
            }
            // New entries, moves, activation, deactivation and renames all bump the version,
            // though moves and deactivation are not logged.
            _monuments[id] = info;
            if (isNew)
            {
                Jotunn.Logger.LogInfo("Monument registry: added " + id + " (" + _monuments.Count + " total)");
            }
            else if (info.Activated && !previous.Activated)
            {
                Jotunn.Logger.LogInfo("Monument registry: " + id + " activated");
            }
            else if (info.Name != previous.Name)
            {
                Jotunn.Logger.LogInfo("Monument registry: " + id + " renamed to \"" + info.Name + "\"");
            }
            OnChanged();
        }

        private static void OnChanged()
        {
            // MonumentSync reads Version when it sends, so the increment must happen before the
            // notification.
            Version++;
            MonumentSync.OnRegistryChanged();
        }

        private static void OnZDODestroyed(ZDO zdo)
        {
            if (!_built || !IsMonument(zdo.GetPrefab()) || !IsServer)
            {
                return;
            }
            string id = zdo.GetString(PortalMonument.IdKey);
            if (string.IsNullOrEmpty(id) || !_monuments.TryGetValue(id, out Info info))
            {
                return;
            }
            // Only drop the entry if it still tracks this ZDO.
            if (info.Uid != ZDOID.None && info.Uid != zdo.m_uid)
            {
                return;
            }
            _monuments.Remove(id);
            Jotunn.Logger.LogInfo("Monument registry: removed " + id + " (" + _monuments.Count + " total)");
            OnChanged();
        }
    }
}
