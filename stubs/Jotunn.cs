/*
 * Stand-in for the mod library (Jotunn): prefab, piece, location, RPC and localization managers
 * with the entities and configs the plug-in hands them. Custom prefabs and pieces are added to the
 * game's scene when it wakes, pieces to their piece table, and locations to the zone system.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static bool ShowDebug;
        public static readonly List<string> Lines = new List<string>();
        private static void Write(string level, object data)
        {
            string line = "[" + level + "] " + data;
            Lines.Add(line);
            if (level != "Debug" || ShowDebug) Console.WriteLine(line);
        }
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);
        public static void LogDebug(object data) => Write("Debug", data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are discarded, so nothing is enforced in this stub. Jotunn uses this
        /// attribute to check peers' mod versions when they connect.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables { public const string Hammer = "_HammerPieceTable"; }
    public static class PieceCategories { public const string Misc = "Misc"; }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
        /// <summary>
        /// amountPerLevel is dropped in this stub, unlike Jotunn's RequirementConfig, which keeps
        /// it for upgrade costs.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; Recover = recover; }
    }

    public class PieceConfig
    {
        public string PieceTable;
        public string Category;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class LocationConfig
    {
        public Heightmap.Biome Biome;
        public int Quantity;
        public float ExteriorRadius, MinAltitude, MinDistanceFromSimilar, MaxTerrainDelta = 2f;
        public bool ClearArea, RandomRotation, IconAlways;
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>
        /// fixReference is ignored in this stub. Jotunn uses it to replace mock references with the
        /// real vanilla objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }
    }

    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig config)
        {
            Prefab = exteriorPrefab;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(exteriorPrefab),
                m_biome = config.Biome,
                m_quantity = config.Quantity,
                m_exteriorRadius = config.ExteriorRadius,
                m_minAltitude = config.MinAltitude,
                m_minDistanceFromSimilar = config.MinDistanceFromSimilar,
                m_maxTerrainDelta = config.MaxTerrainDelta,
                m_clearArea = config.ClearArea,
                m_randomRotation = config.RandomRotation,
                m_iconAlways = config.IconAlways,
            };
        }
    }

    public class CustomLocalization
    {
        /// <summary>
        /// The language is ignored in this stub, so every language's words go into the one shared
        /// Localization, and a later call overwrites a key set by an earlier one. Jotunn keeps the
        /// translations for each language apart.
        /// </summary>
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            foreach (KeyValuePair<string, string> word in words) Localization.instance.AddWord(word.Key, word.Value);
        }
    }

    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

    /// Delivers packages in-process: to the server side when sent to the server, to the client
    /// side otherwise, one frame later through ZNet.
    public class CustomRPC
    {
        public string Name { get; }
        internal readonly CoroutineHandler m_server, m_client;
        internal CustomRPC(string name, CoroutineHandler server, CoroutineHandler client) { Name = name; m_server = server; m_client = client; }

        public void SendPackage(long target, ZPackage package) => ZNet.instance.Deliver(this, target, new ZPackage(package.GetArray()));

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers) SendPackage(peer.m_uid, package);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal readonly List<GameObject> m_custom = new List<GameObject>();
        private GameObject m_container;

        internal GameObject Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("JotunnPrefabs");
                    m_container.SetActive(false);
                }
                return m_container;
            }
        }

        /// Raised by the host once the game's prefabs are loaded.
        public static void AnnounceVanillaPrefabs() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(Container.transform, false);
            prefab.AddComponent<ZNetView>();
            if (addMesh)
            {
                prefab.AddComponent<MeshFilter>();
                prefab.AddComponent<MeshRenderer>();
                prefab.AddComponent<BoxCollider>();
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, Container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            m_custom.Add(prefab.Prefab);
            ZNetScene.instance?.AddPrefab(prefab.Prefab);
        }

        public static class Cache
        {
            /// <summary>
            /// Only custom prefabs and the stub's own game assets are searched, and the match is
            /// cast to T. A request for any type other than GameObject or its bases therefore gives
            /// null here, unlike Jotunn's cache, which looks through all loaded assets of that
            /// type.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject found = Instance.m_custom.FirstOrDefault(p => p.name == name) ?? GameAssets.Get(name);
                return found as T;
            }
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        internal readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        /// <summary>
        /// Registration happens at once in this stub, and Config.Category is never used.
        /// Requirements whose item is not found are silently dropped, and the piece table is looked
        /// up only among the stub's game assets.
        /// </summary>
        public void AddPiece(CustomPiece piece)
        {
            m_pieces.Add(piece);
            piece.Piece.m_resources = piece.Config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Cache.GetPrefab<GameObject>(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover,
            }).Where(r => r.m_resItem != null).ToArray();
            GameAssets.Get(piece.Config.PieceTable)?.GetComponent<PieceTable>().m_pieces.Add(piece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(piece.PiecePrefab, false));
        }
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive) => new CustomRPC(name, serverReceive, clientReceive);
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        internal readonly List<CustomLocation> m_locations = new List<CustomLocation>();

        public GameObject CreateLocationContainer(string name)
        {
            GameObject container = new GameObject(name);
            container.transform.SetParent(PrefabManager.Instance.Container.transform, false);
            return container;
        }

        public void AddCustomLocation(CustomLocation location)
        {
            m_locations.Add(location);
            ZoneSystem.instance?.m_locations.Add(location.ZoneLocation);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }
}
