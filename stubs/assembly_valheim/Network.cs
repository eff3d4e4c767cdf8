// Stand-in for the game's networking (Valheim's assembly_valheim): session, peers, network objects
// and routed calls, all in one process. A host plays remote peers: it reads the routed calls sent to
// them and delivers theirs. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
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

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object: an owner and typed values by key.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.Ordinal);

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    public void Set<T>(string name, T value) => m_values[name] = value;

    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>Binds its object to a new ZDO owned by this peer.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance?.CreateNewZDO();
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.IsValid())
        {
            m_instances.Remove(view.GetZDO().m_uid);
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;

    public bool IsReady() => m_uid != 0L;
}

/// <summary>The session: server or client, its peers and the network clock, which runs with frames.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);

    /// <summary>A client's first peer is its server.</summary>
    public ZNetPeer GetServerPeer() => !m_isServer && m_peers.Count > 0 ? m_peers[0] : null;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;
}

/// <summary>
/// Runs a call addressed to this peer at once and keeps calls for other peers in Sent, for the host
/// to read; HandleRoutedRPC delivers a call from a remote peer.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>
    /// The server flag is ignored in this stub, unlike Valheim's ZRoutedRpc, which keeps it to
    /// decide how a call is routed.
    /// </summary>
    public ZRoutedRpc(bool server) => instance = this;

    public List<(long Target, string Method, object[] Parameters)> Sent { get; } = new List<(long, string, object[])>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, parameters) => f(sender, (T)parameters[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only a call to this peer's own ID runs at once here. A call to Everybody (ID 0) goes to
        // Sent unless the session ID is itself 0, whereas Valheim also runs broadcast calls on the
        // local peer.
        if (targetPeerID == ZNet.GetUID()) HandleRoutedRPC(targetPeerID, methodName, parameters);
        else Sent.Add((targetPeerID, methodName, parameters));
    }

    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var function)) function(sender, parameters);
    }
}
