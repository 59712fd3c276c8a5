// Stand-in for the game's network layer (ZNet, ZNetScene, ZNetView, ZDO, ZDOID), run as a single
// local peer: each networked object gets a ZDO that names its prefab by stable hash and can be found
// again by its id.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ((int)ID * 397);
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

/// <summary>
/// Holds only long values in this stub. The game's ZDO also stores floats, ints, strings, vectors
/// and more, and syncs them between peers.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();

    public ZDO(ZDOID uid, int prefab)
    {
        m_uid = uid;
        m_prefab = prefab;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    }

    public void Set(string name, long value)
    {
        m_longs[name] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    // The local peer's id; every object this peer creates carries it.
    private const long LocalPeer = 1L;
    private static uint s_nextId;

    // Set while a preview copy is made, so the copy gets no network object.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit) return;
        // Every object gets the fixed peer id 1 and the next count, where the game takes the peer
        // part from its session id.
        m_zdo = new ZDO(new ZDOID(LocalPeer, ++s_nextId), GetPrefabName(gameObject.name).GetStableHashCode());
        ZNetScene.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    internal static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    private static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    internal static void AddInstance(ZDO zdo, ZNetView view)
    {
        s_instances[zdo.m_uid] = view;
    }

    internal static void RemoveInstance(ZDO zdo)
    {
        s_instances.Remove(zdo.m_uid);
    }

    public GameObject FindInstance(ZDOID id)
    {
        return s_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
    }
}

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;

    public long m_worldUID;

    public static ZNet instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public long GetWorldUID()
    {
        return m_worldUID;
    }
}
