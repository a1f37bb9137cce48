/*
 * Synchronizes the monument list between the server and clients over three Jotunn RPCs. The server
 * answers list and name requests straight from MonumentRegistry. When the registry changes, it
 * waits a second and sends the current version number to every ready peer. A client caches the
 * last list with its version and tracks the newest version it has heard about, so IsCurrent shows
 * whether to request again. Each request runs a 5-second timeout identified by a request number,
 * and CheckSession wipes the client state whenever the ZNet instance changes. Names travel
 * separately and are requested only in no-map mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PortalMonuments
{
    // Keeps clients' idea of which monuments exist and are activated in sync with the server.
    // The server is the source of truth and keeps a registry of all monuments (see MonumentRegistry);
    // clients ask it for the full list when they need it. When the registry changes, the server
    // announces the new version to connected clients after a short delay, and a client whose cached
    // list is older knows to ask again.
    internal static class MonumentSync
    {
        /// <summary>
        /// Both values are seconds of real time: the delay before an announcement and the wait for
        /// a list reply.
        /// </summary>
        private const float ChangedInterval = 1f;
        private const float ReplyTimeout = 5f;

        private static CustomRPC _listRpc;      // client -> server: request the list; server -> client: the list
        private static CustomRPC _changedRpc;   // server -> clients: the registry changed (version in the package)
        private static CustomRPC _namesRpc;     // client -> server: request the monument names; server -> client: the names

        private static bool _changedPending;    // a "registry changed" broadcast is already pending

        // Per-session client state: a new ZNet instance discards the previous list.
        private static ZNet _session;
        private static Dictionary<string, MonumentRegistry.Info> _cache;   // list received for _cacheVersion
        /// <summary>
        /// Not reset by CheckSession; a null _cache already makes IsCurrent false until a new list
        /// arrives.
        /// </summary>
        private static int _cacheVersion = 0;
        private static int _latestVersion = 0;   // newest registry version heard about
        /// <summary>
        /// False means no version has been heard this session, so the next one is taken whatever
        /// its value.
        /// </summary>
        private static bool _latestKnown = false;
        /// <summary>
        /// True while a list request is outstanding; it blocks further requests until a reply or
        /// the timeout.
        /// </summary>
        private static bool _waiting = false;
        /// <summary>
        /// Incremented by each request and by each session reset, so a timeout coroutine can tell
        /// that its request is no longer the latest.
        /// </summary>
        private static int _requestNumber = 0;
        private static Dictionary<string, string> _names;   // id -> display name, received when no-map mode is active (null otherwise)

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public static void Register()
        {
            _listRpc = NetworkManager.Instance.AddRPC("MonumentList", ServerReceiveRequest, ClientReceiveList);
            _changedRpc = NetworkManager.Instance.AddRPC("MonumentsChanged", ServerIgnore, ClientReceiveChanged);
            _namesRpc = NetworkManager.Instance.AddRPC("MonumentNames", ServerReceiveNamesRequest, ClientReceiveNames);
        }

        // The current index: the registry's own on the server, the cached list on a client.
        public static Dictionary<string, MonumentRegistry.Info> GetList()
        {
            if (IsServer)
            {
                // The server gets the live registry dictionary itself, not a copy made here.
                return MonumentRegistry.GetAll();
            }
            CheckSession();
            // Null before the first list of a session arrives.
            return _cache;
        }

        // Display name for a destination id ("" when none is known).
        public static string GetName(string id)
        {
            if (IsServer)
            {
                return MonumentRegistry.GetAll().TryGetValue(id, out MonumentRegistry.Info info) ? info.Name ?? "" : "";
            }
            CheckSession();
            return _names != null && _names.TryGetValue(id, out string name) ? name : "";
        }

        // True while the cached list is from the newest index seen so far (always true on the server)
        public static bool IsCurrent
        {
            get
            {
                if (IsServer)
                {
                    return true;
                }
                CheckSession();
                // Example: cache at version 7 with an announcement of 8 gives false until a list
                // with version 8 is received.
                return _cache != null && _cacheVersion == _latestVersion;
            }
        }

        // Asks the server for the current list (no-op on the server itself, where it's always current)
        public static void Request()
        {
            if (IsServer)
            {
                return;
            }
            CheckSession();
            // Only one request is in flight at a time; a second call while waiting relies on the
            // first reply.
            if (_waiting)
            {
                return;
            }
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null)
            {
                // With no server peer, the UI is told at once that the list is unavailable, and no
                // timeout is started.
                MonumentTeleport.OnListUnavailable();
                return;
            }
            _waiting = true;
            int number = ++_requestNumber;
            _listRpc.SendPackage(server.m_uid, new ZPackage());
            // Outside no-map mode, names are not requested, and _names keeps whatever it held
            // (null after a session reset).
            if (MonumentSettings.NoMapActive)
            {
                _namesRpc.SendPackage(server.m_uid, new ZPackage());
            }
            PortalMonuments.Instance.StartCoroutine(WaitForReply(number));
        }

        // The registry changed: refreshes any open list and announces the new version to every
        // connected client, debounced so a burst of changes is one announcement.
        public static void OnRegistryChanged()
        {
            // On a host, the local UI refreshes immediately, before any client hears of the
            // change.
            MonumentTeleport.OnListReceived();
            if (_changedPending)
            {
                return;
            }
            // Any further changes during the delay only bump the version; the single pending send
            // carries the latest one.
            _changedPending = true;
            PortalMonuments.Instance.StartCoroutine(SendChangedSoon());
        }

        private static IEnumerator SendChangedSoon()
        {
            yield return new WaitForSecondsRealtime(ChangedInterval);
            // The flag is cleared before sending, so a change from here on schedules a new
            // announcement.
            _changedPending = false;
            if (!IsServer)
            {
                yield break;
            }
            List<ZNetPeer> peers = new List<ZNetPeer>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not yet ready are skipped; they get the current list when they
                // request it.
                if (peer.IsReady())
                {
                    peers.Add(peer);
                }
            }
            if (peers.Count == 0)
            {
                yield break;   // nobody is connected
            }
            ZPackage package = new ZPackage();
            package.Write(MonumentRegistry.Version);
            _changedRpc.SendPackage(peers, package);
        }

        // The current registry as a package: the version number, then the destinations (id + position + activated)
        private static IEnumerator ServerReceiveRequest(long sender, ZPackage request)
        {
            if (!IsServer)
            {
                yield break;
            }
            Dictionary<string, MonumentRegistry.Info> registry = MonumentRegistry.GetAll();
            ZPackage package = new ZPackage();
            package.Write(MonumentRegistry.Version);
            package.Write(registry.Count);
            foreach (KeyValuePair<string, MonumentRegistry.Info> entry in registry)
            {
                package.Write(entry.Key);
                package.Write(entry.Value.Position);
                package.Write(entry.Value.Activated);
            }
            Jotunn.Logger.LogDebug("Monument list (" + registry.Count + " monuments) sent to peer " + sender);
            _listRpc.SendPackage(sender, package);
        }

        // The registry's display names for client lists (monuments without a name are left out).
        private static IEnumerator ServerReceiveNamesRequest(long sender, ZPackage request)
        {
            if (!IsServer)
            {
                yield break;
            }
            List<KeyValuePair<string, string>> names = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, MonumentRegistry.Info> entry in MonumentRegistry.GetAll())
            {
                if (!string.IsNullOrEmpty(entry.Value.Name))
                {
                    names.Add(new KeyValuePair<string, string>(entry.Key, entry.Value.Name));
                }
            }
            ZPackage package = new ZPackage();
            package.Write(names.Count);
            foreach (KeyValuePair<string, string> entry in names)
            {
                package.Write(entry.Key);
                package.Write(entry.Value);
            }
            _namesRpc.SendPackage(sender, package);
        }

        // Server side of the announcement RPC: not meant to be sent (announcements go to clients only).
        private static IEnumerator ServerIgnore(long sender, ZPackage package)
        {
            yield break;
        }

        // Stores a received list and tells the teleport UI about it.
        private static IEnumerator ClientReceiveList(long sender, ZPackage package)
        {
            CheckSession();
            int version = package.ReadInt();
            int count = package.ReadInt();
            Dictionary<string, MonumentRegistry.Info> list = new Dictionary<string, MonumentRegistry.Info>();
            for (int i = 0; i < count; i++)
            {
                string id = package.ReadString();
                // Position is read before Activated, the same order the server writes them.
                list[id] = new MonumentRegistry.Info { Position = package.ReadVector3(), Activated = package.ReadBool() };
            }
            _cache = list;
            _cacheVersion = version;
            // A list can be newer than any announcement heard, so it also raises the newest known
            // version.
            HeardVersion(version);
            // Clearing this makes the pending WaitForReply exit quietly when it wakes.
            _waiting = false;
            Jotunn.Logger.LogDebug("Monument list received: " + count + " monuments, version " + version);
            MonumentTeleport.OnListReceived();
            yield break;
        }

        // Stores a received display-name list and refreshes an open monument list too.
        private static IEnumerator ClientReceiveNames(long sender, ZPackage package)
        {
            CheckSession();
            int count = package.ReadInt();
            Dictionary<string, string> names = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string id = package.ReadString();
                names[id] = package.ReadString();
            }
            // The whole name map is replaced, so names missing from this reply are dropped.
            _names = names;
            MonumentTeleport.OnListReceived();
            yield break;
        }

        // Server announced a registry version: remember it, and report an outdated list.
        private static IEnumerator ClientReceiveChanged(long sender, ZPackage package)
        {
            CheckSession();
            HeardVersion(package.ReadInt());
            if (!IsCurrent)
            {
                MonumentTeleport.OnListOutdated();
            }
            yield break;
        }

        // Keeps track of the newest version heard about (announcements can arrive out of order)
        private static void HeardVersion(int version)
        {
            // Example: hearing 10 and then 9 leaves 10. The first version of a session is taken
            // even if it is lower than a value left over from an earlier session.
            if (!_latestKnown || version > _latestVersion)
            {
                _latestVersion = version;
            }
            _latestKnown = true;
        }

        private static IEnumerator WaitForReply(int number)
        {
            yield return new WaitForSecondsRealtime(ReplyTimeout);
            // The timeout does nothing if the reply came or a newer request or session reset took
            // over.
            if (!_waiting || number != _requestNumber)
            {
                yield break;
            }
            _waiting = false;
            Jotunn.Logger.LogWarning("Monument list: no reply from the server within " + ReplyTimeout + " s");
            MonumentTeleport.OnListUnavailable();
        }

        // When the ZNet instance changes (world opened or closed), drop anything cached from the old session.
        private static void CheckSession()
        {
            // Comparing against ZNet.instance also catches the instance becoming null when a world
            // is closed.
            if (_session != ZNet.instance)
            {
                _session = ZNet.instance;
                _cache = null;
                _names = null;
                _latestKnown = false;
                _waiting = false;
                _requestNumber++;   // orphan any wait coroutine from a previous session
            }
        }
    }
}
