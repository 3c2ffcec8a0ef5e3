// Stand-in for Valheim's networking, in one process that is the server and the only peer:
// ZDOID, ZDO, ZDOMan, ZNet, ZNetView, ZRoutedRpc and the stable string hash.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates Valheim networking in one process: ZDOs keep their values in one dictionary keyed by
/// stable hashes, and RPCs call the registered handler directly with DynamicInvoke.
/// </summary>
public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    /// <summary>
    /// Prints only ID, while Valheim's ZDOID shows UserID and ID together.
    /// </summary>
    public override string ToString() => ID.ToString();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The values differ from Valheim's own stable hash, so hashes computed here do not match
        // the keys the game produces.
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal bool m_valid = true;
    private long m_owner;
    private Vector3 m_position;
    /// <summary>
    /// One dictionary holds all types, so setting a key as int replaces a float stored under it,
    /// and reading with the wrong type gives the default; Valheim keeps each type apart.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID value) => m_values[name.GetStableHashCode()] = value;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public int GetPrefab() => m_prefab;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;
    public bool IsValid() => m_valid;
}

public class ZDOMan
{
    public static ZDOMan instance;
    internal readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefab = prefabHash };
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public IEnumerable<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private long m_uid;
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1L, long.MaxValue);
        ZDOMan.instance = new ZDOMan(m_uid);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public long GetUID() => m_uid;
    /// <summary>World time, the same on every peer.</summary>
    public double GetTimeSeconds() => m_netTime;
    private void Update() => m_netTime += Time.deltaTime;
}

/// <summary>Calls to registered handlers by name; the only peer is this process.</summary>
public class RpcTable
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Add(string name, Delegate handler) => m_functions[name.GetStableHashCode()] = handler;

    public void Call(long target, string name, object[] parameters)
    {
        long self = ZNet.instance.GetUID();
        // Calls for other peers are dropped silently instead of being sent over the network as in
        // Valheim.
        if ((target == ZRoutedRpc.Everybody || target == self) && m_functions.TryGetValue(name.GetStableHashCode(), out Delegate handler))
        {
            handler.DynamicInvoke(new object[] { self }.Concat(parameters).ToArray());
        }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly RpcTable m_rpcs = new RpcTable();

    public void Register<T>(string name, Action<long, T> f) => m_rpcs.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_rpcs.Add(name, f);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => m_rpcs.Call(targetPeerID, methodName, parameters);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO m_initZDO;
    private ZDO m_zdo;
    private readonly RpcTable m_rpcs = new RpcTable();

    /// <summary>Binds the ZDO it was created from, or makes a new one for a fresh object.</summary>
    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        ZNetScene.instance?.RemoveInstance(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.instance.m_sessionID);

    public void Register<T>(string name, Action<long, T> f) => m_rpcs.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs.Add(name, f);
    public void InvokeRPC(long targetID, string method, params object[] parameters) => m_rpcs.Call(targetID, method, parameters);
}
