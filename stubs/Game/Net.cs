// Plain stand-in for the game's network object layer: object records (ZDO), their ids, the
// object manager with its peers and send rounds, the network root and routed calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public static class Utils
{
    public static float DistanceSqr(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID v && this == v;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal
    }
}

// How far around the reference zone objects are streamed, in zones (Chebyshev distance).
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int DistantSimulationDistance;
    public bool IncludeDistant;

    public SimulationDistance(int near, int distant, bool includeDistant)
    {
        NearSimulationDistance = near;
        DistantSimulationDistance = distant;
        IncludeDistant = includeDistant;
    }

    // Preset 0 streams 3 by 3 zones, each preset after it one ring more.
    public static SimulationDistance GetSimulationDistance(int preset) => new SimulationDistance(preset + 1, 0, false);
}

public class ZDO
{
    // Higher types are created first.
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public float m_tempSortValue;
    public bool Created;
    public ObjectType Type;
    internal int m_prefab;
    internal Vector3 m_position;
    internal ZDOID m_portal = ZDOID.None;
    internal int m_size;

    public Vector3 GetPosition() => m_position;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public int GetPrefab() => m_prefab;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        type == ZDOExtraData.ConnectionType.Portal ? m_portal : ZDOID.None;

    internal ZDO Copy() => new ZDO
    {
        m_uid = m_uid, Type = Type, m_prefab = m_prefab, m_position = m_position, m_portal = m_portal, m_size = m_size
    };
}

public class ZNetPeer
{
    // What the link carries in a second; the game's send rounds stay well below it.
    internal const int LinkBytesPerSecond = 1024 * 1024;
    public long m_uid;
    internal Vector3 m_refPos;
    internal int m_sendQueue;
    internal long m_sentBytes;

    public int GetSendQueueSize() => m_sendQueue;

    internal void Send(int bytes)
    {
        m_sendQueue += bytes;
        m_sentBytes += bytes;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    // Send rounds a second for each peer.
    private const float RoundSeconds = 0.05f;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDO> m_tempToSend = new List<ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private float m_nextRound;
    internal RemoteServer m_server;
    // Zones whose nature has been made.
    internal readonly HashSet<Vector2s> m_generated = new HashSet<Vector2s>();

    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        internal readonly HashSet<ZDOID> m_known = new HashSet<ZDOID>();
    }

    public ZDOMan(long sessionID) => m_sessionID = sessionID;

    internal IEnumerable<ZDO> All => m_objectsByID.Values;
    internal IEnumerable<ZDOPeer> Peers => m_peers;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        GameObject source = ZNetScene.instance?.GetPrefab(prefab);
        ZNetView view = source?.GetComponent<ZNetView>();
        var zdo = new ZDO
        {
            m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefab = prefab, m_position = position,
            Type = view != null ? view.m_type : ZDO.ObjectType.Default,
            m_size = view != null ? view.m_size : 100
        };
        AddZDO(zdo);
        return zdo;
    }

    internal void AddZDO(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        if (!m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list))
            m_objectsBySector[zdo.GetSector()] = list = new List<ZDO>();
        list.Add(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid))
            return;
        m_objectsBySector[zdo.GetSector()].Remove(zdo);
        foreach (ZDOPeer peer in m_peers)
            peer.m_forceSend.Remove(zdo.m_uid);
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // A client asks the server to send this one next; the server already holds every object.
    public void RequestZDO(ZDOID id) => m_server?.Request(id);

    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = area.NearSimulationDistance;
        int far = near + (area.IncludeDistant ? area.DistantSimulationDistance : 0);
        for (int dx = -far; dx <= far; dx++)
            for (int dy = -far; dy <= far; dy++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list))
                    continue;
                bool inNear = Math.Abs(dx) <= near && Math.Abs(dy) <= near;
                if (inNear)
                    sectorObjects.AddRange(list);
                else
                    distantSectorObjects?.AddRange(list);
            }
    }

    internal ZDOPeer AddPeer(ZNetPeer netPeer)
    {
        var peer = new ZDOPeer { m_peer = netPeer };
        m_peers.Add(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_server?.Tick();
        foreach (ZDOPeer peer in m_peers)
            peer.m_peer.m_sendQueue = Math.Max(0, peer.m_peer.m_sendQueue - (int)(ZNetPeer.LinkBytesPerSecond * Time.deltaTime));
        if (Time.time < m_nextRound)
            return;
        m_nextRound = Time.time + RoundSeconds;
        foreach (ZDOPeer peer in m_peers)
            SendZDOs(peer, false);
    }

    // One send round: objects the peer must have first, then those near it that it does not
    // know yet, nearest first, within the round's byte budget.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int sendQueueSize = peer.m_peer.GetSendQueueSize();
        if (!flush && sendQueueSize > 10240)
            return false;
        int budget = 10240 - sendQueueSize;
        m_tempToSend.Clear();
        var near = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.m_refPos), new SimulationDistance(2, 0, false), near, null);
        Vector3 from = peer.m_peer.m_refPos;
        near.Sort((a, b) => Utils.DistanceSqr(from, a.GetPosition()).CompareTo(Utils.DistanceSqr(from, b.GetPosition())));
        foreach (ZDOID id in peer.m_forceSend)
            if (GetZDO(id) is ZDO forced)
                m_tempToSend.Add(forced);
        foreach (ZDO zdo in near)
            if (!peer.m_known.Contains(zdo.m_uid) && !peer.m_forceSend.Contains(zdo.m_uid))
                m_tempToSend.Add(zdo);
        foreach (ZDO zdo in m_tempToSend)
        {
            if (budget <= 0)
                break;
            peer.m_peer.Send(zdo.m_size);
            budget -= zdo.m_size;
            peer.m_known.Add(zdo.m_uid);
            peer.m_forceSend.Remove(zdo.m_uid);
        }
        return true;
    }
}

// The server a client (-client) is joined to: it holds the world's objects, learns where the
// client stands once a second, and sends it the nearest objects it does not have yet, a fixed
// number a frame; an object the client asks for goes first.
internal class RemoteServer
{
    private const int PerFrame = 6;
    private const float PositionSeconds = 1f;
    internal readonly ZDOMan m_world;
    private readonly ZDOMan m_client;
    private readonly HashSet<ZDOID> m_sent = new HashSet<ZDOID>();
    private readonly Queue<ZDOID> m_requested = new Queue<ZDOID>();
    private Vector3 m_clientPos;
    private float m_nextPosition;

    internal RemoteServer(ZDOMan world, ZDOMan client)
    {
        m_world = world;
        m_client = client;
    }

    internal void Request(ZDOID id) => m_requested.Enqueue(id);

    internal void Tick()
    {
        if (Time.time >= m_nextPosition && ZNet.instance != null)
        {
            m_nextPosition = Time.time + PositionSeconds;
            m_clientPos = ZNet.instance.GetReferencePosition();
            Vector2s zone = ZoneSystem.GetZone(m_clientPos);
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                    World.Generate(m_world, new Vector2s(zone.x + dx, zone.y + dy));
        }
        int sent = 0;
        while (m_requested.Count > 0 && sent < PerFrame)
            if (Send(m_world.GetZDO(m_requested.Dequeue())))
                sent++;
        if (sent >= PerFrame)
            return;
        var near = new List<ZDO>();
        m_world.FindSectorObjects(ZoneSystem.GetZone(m_clientPos), new SimulationDistance(2, 0, false), near, null);
        near.RemoveAll(z => m_sent.Contains(z.m_uid));
        near.Sort((a, b) => Utils.DistanceSqr(m_clientPos, a.GetPosition()).CompareTo(Utils.DistanceSqr(m_clientPos, b.GetPosition())));
        for (int i = 0; i < near.Count && sent < PerFrame; i++)
            if (Send(near[i]))
                sent++;
    }

    private bool Send(ZDO zdo)
    {
        if (zdo == null || !m_sent.Add(zdo.m_uid))
            return false;
        m_client.AddZDO(zdo.Copy());
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    // Handed over by ZNetScene.CreateObject to the copy being made.
    internal static ZDO m_initZDO;
    internal ZDO.ObjectType m_type;
    internal int m_size = 100;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo != null)
            transform.position = m_zdo.GetPosition();
    }

    public ZDO GetZDO() => m_zdo;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>
    /// Only the first argument reaches the handler, cast to T; the real routed call carries its
    /// arguments in a serialized package instead.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        if (ZNet.instance.IsServer())
        {
            HandleRoutedRPC(ZNet.instance.m_uid, methodName, parameters);
            return;
        }
        // A client's call is only printed here and no handler runs, whereas the real game sends it
        // over the network to the server.
        Console.Out.WriteLine($"[wire] {methodName} -> server {string.Join(" ", parameters)}");
    }

    internal void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f))
            f(sender, parameters);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal bool m_isServer = true;
    internal long m_uid = 1;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update() => ZDOMan.instance?.Update();

    public bool IsServer() => m_isServer;

    // Where objects are streamed around: the local player, else where the world starts.
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    // The world's synced setting: preset 1, five by five zones.
    public SimulationDistance GetSyncedSimulationDistance() => SimulationDistance.GetSimulationDistance(1);
}
