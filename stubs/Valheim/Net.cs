// Stand-in for the game's networking, single player: this machine is the server and owns every object.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

// The networked state of one object.
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public ZDO(ZDOID uid) { m_uid = uid; }

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public static class ZDOMan
{
    private static readonly long s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    private static uint s_nextID;

    public static long GetSessionID() => s_sessionID;

    public static ZDO CreateNewZDO() => new ZDO(new ZDOID(s_sessionID, ++s_nextID));
}

// An object's network view: its ZDO from Awake until it is destroyed, and RPCs that run here at once.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake() => m_zdo = ZDOMan.CreateNewZDO();

    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (m_functions.TryGetValue(method, out var f)) f(ZDOMan.GetSessionID(), parameters);
        else Debug.LogWarning($"{name}: no RPC handler for {method}");
    }

    // Invalid at once; the object itself goes at the end of the frame.
    public void Destroy()
    {
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name == name) return p;
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.Destroy();
        else UnityEngine.Object.Destroy(go);
    }
}

public class ZNetPeer { }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool s_isServer;
    private static string s_serverHost;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
        => s_isServer = server;

    // The server a client joins; its one peer is that server.
    public static void SetServerHost(string host) => s_serverHost = host;

    public static void ResetServerHost() => s_serverHost = null;

    private void Awake()
    {
        instance = this;
        if (!s_isServer && s_serverHost != null) m_peers.Add(new ZNetPeer());
    }

    public bool IsServer() => s_isServer;

    // Single player: nobody else is connected. A client sees the server it joined.
    public List<ZNetPeer> GetPeers() => m_peers;
}

public class ServerJoinDataDedicated
{
    public string m_host;

    public ServerJoinDataDedicated(string address) { m_host = address; }
}

public class ServerJoinData
{
    public ServerJoinDataDedicated m_dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated) { m_dedicated = dedicated; }
}
