/*
 * Stand-in for the game's network layer (the game's types, global namespace): ZDOs and their
 * manager, packages, peers, ZNet, networked views and the scene that maps ZDOs to objects. One
 * process plays the server with its local player; RPCs are delivered in-process, one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// A hash that is the same in every run (unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static Camera GetMainCamera() => Camera.main;

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    internal long m_owner;

    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        ZDOMan.instance?.AddIfPortalInternal(this, prefab);
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public Action<ZDO> m_onZDODestroyed;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0;
    public int Count => m_objects.Count;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_owner = m_sessionID };
        zdo.SetPosition(position);
        m_objects[zdo.m_uid] = zdo;
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objects.Remove(zdo.m_uid)) return;
        m_onZDODestroyed?.Invoke(zdo);
    }

    /// The game keeps portals in their own list; called whenever a ZDO gets its prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddIfPortal(ZDO zdo, int prefabHash) { }

    /// <summary>
    /// AddIfPortal has an empty body in this stub, so no portal list is filled. The game adds the
    /// ZDO to its portal list when the prefab is a portal.
    /// </summary>
    internal void AddIfPortalInternal(ZDO zdo, int prefabHash) => AddIfPortal(zdo, prefabHash);

    /// Walks the ZDOs of one prefab in slices; returns true once done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = m_objects.Values.Where(z => z.GetPrefab() == hash).ToList();
        int end = Math.Min(all.Count, index + 400);
        for (; index < end; index++) zdos.Add(all[index]);
        return index >= all.Count;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public float ReadSingle() => m_reader.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

/// One connection's remote procedure calls; printed text is kept so the other side can read it.
public class ZRpc
{
    public readonly List<string> m_printed = new List<string>();
    /// <summary>
    /// Only RemotePrint is acted on, and only by storing its text. Every other method name is
    /// dropped, whereas the game's ZRpc sends each call over its connection to the peer.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (method == "RemotePrint") m_printed.Add((string)parameters[0]);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc = new ZRpc();
    public bool m_ready = true;
    public bool m_server;
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;
    public static bool m_dedicated;
    /// <summary>
    /// A fixed world id here, where the game takes it from the loaded world.
    /// </summary>
    public static long m_worldUID = 4242;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<(Jotunn.Entities.CustomRPC rpc, long target, ZPackage package)> m_outbox = new List<(Jotunn.Entities.CustomRPC, long, ZPackage)>();
    /// The session id the server's side answers under when this process plays a client.
    public const long ServerUID = 1;

    private void Awake()
    {
        instance = this;
        // Session ids are fixed in this stub: 1 when this process is the server, 2 otherwise. The
        // game generates a new id for each session.
        new ZDOMan(m_isServer ? ServerUID : 2);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    public void RemotePrint(ZRpc rpc, string text) => rpc?.Invoke("RemotePrint", text);

    /// A console command that came from another player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalCommand(ZRpc rpc, string command)
    {
        Terminal.instance?.TryRunCommand(command, false, true);
    }

    internal void Deliver(Jotunn.Entities.CustomRPC rpc, long target, ZPackage package) => m_outbox.Add((rpc, target, package));

    /// Runs a handler the way the receiving machine would: as the server when sent to the
    /// server, else as a client.
    private void Update()
    {
        foreach (var message in m_outbox.ToArray())
        {
            m_outbox.Remove(message);
            bool toServer = !m_isServer && message.target == ServerUID;
            bool wasServer = m_isServer;
            m_isServer = toServer || (m_isServer && message.target == ZDOMan.GetSessionID());
            try
            {
                // Handlers see a fixed sender: 2 on the server side and ServerUID on the client
                // side, never the id of a real peer.
                IEnumerator handler = m_isServer
                    ? message.rpc.m_server(2, message.package)
                    : message.rpc.m_client(ServerUID, message.package);
                while (handler.MoveNext()) { }
            }
            finally { m_isServer = wasServer; }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public bool m_distant;
    public bool m_persistent = true;
    [NonSerialized] private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO && m_initZDO != null) m_zdo = m_initZDO;
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(Jotunn.Managers.PrefabManager.Instance.m_custom).ToArray()) AddPrefab(prefab);
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public bool HaveInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null;
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
