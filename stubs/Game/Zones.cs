// Plain stand-in for the game's zone system and terrain: zones of 64 units spawned around the
// reference position, the heightmap builder's queue and each zone's heightmap.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    // Zones around the reference zone that make the active area: 5 by 5.
    private const int ActiveArea = 2;
    private const float FloorReach = 100f;
    private readonly Dictionary<Vector2s, Heightmap> m_zones = new Dictionary<Vector2s, Heightmap>();
    private readonly Dictionary<Vector2s, Heightmap> m_ghostZones = new Dictionary<Vector2s, Heightmap>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    internal int LoadedZones => m_zones.Count;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZNet.instance == null)
            return;
        Vector3 reference = ZNet.instance.GetReferencePosition();
        CreateGhostZones(reference);
        CreateLocalZones(reference);
        Unload(m_zones, GetZone(reference), ActiveArea + 1);
        Unload(m_ghostZones, GetZone(reference), ActiveArea + 2);
    }

    private static void Unload(Dictionary<Vector2s, Heightmap> zones, Vector2s center, int keep)
    {
        foreach (Vector2s zone in new List<Vector2s>(zones.Keys))
            if (Distance(zone, center) > keep)
            {
                Destroy(zones[zone].gameObject);
                zones.Remove(zone);
            }
    }

    private static int Distance(Vector2s a, Vector2s b) => Mathf.Max(System.Math.Abs(a.x - b.x), System.Math.Abs(a.y - b.y));

    // The zones around a centre out to a radius, nearest first.
    private static List<Vector2s> Around(Vector2s center, int radius)
    {
        var zones = new List<Vector2s>();
        for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
                zones.Add(new Vector2s(center.x + dx, center.y + dy));
        zones.Sort((a, b) => (Distance(a, center) * 1000 + Dist2(a, center)).CompareTo(Distance(b, center) * 1000 + Dist2(b, center)));
        return zones;
    }

    private static int Dist2(Vector2s a, Vector2s b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y);

    // Distant-detail terrain for the ring just outside the active area, one zone a call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CreateGhostZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        foreach (Vector2s zone in Around(center, ActiveArea + 1))
        {
            if (Distance(zone, center) <= ActiveArea || m_ghostZones.ContainsKey(zone))
                continue;
            HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrain(GetZonePos(zone), true);
            if (data != null)
                m_ghostZones[zone] = Heightmap.Create(zone, data);
            return true;
        }
        return false;
    }

    // Spawns the nearest unloaded zone of the active area whose terrain is ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CreateLocalZones(Vector3 refPoint)
    {
        foreach (Vector2s zone in Around(GetZone(refPoint), ActiveArea))
            if (!m_zones.ContainsKey(zone) && SpawnZone(zone))
                return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnZone(Vector2s zone)
    {
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrain(GetZonePos(zone), false);
        if (data == null)
            return false;
        // The world's objects are the server's: a client gets them over the wire.
        if (ZNet.instance.IsServer())
            World.Generate(ZDOMan.instance, zone);
        m_zones[zone] = Heightmap.Create(zone, data);
        return true;
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);

    internal Heightmap GetHeightmap(Vector2s zone) => m_zones.TryGetValue(zone, out Heightmap hm) ? hm : null;

    public bool IsActiveAreaLoaded()
    {
        foreach (Vector2s zone in Around(GetZone(ZNet.instance.GetReferencePosition()), ActiveArea))
            if (!m_zones.ContainsKey(zone))
                return false;
        return true;
    }

    // Built pieces wait for their zone; other objects do not.
    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) => type != ZDO.ObjectType.Default || IsZoneLoaded(zone);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        Heightmap hm = GetHeightmap(GetZone(p));
        if (hm == null)
            return false;
        height = hm.GetHeight(p);
        return true;
    }

    // The highest of the ground and the tops of created pieces under the point, within reach
    // below it.
    public bool FindFloor(Vector3 p, out float height)
    {
        if (!GetGroundHeight(p, out height))
            return false;
        foreach (Piece piece in Piece.s_allPieces)
            if (piece.Covers(p) && piece.Top <= p.y + 0.5f && piece.Top > height)
                height = piece.Top;
        return p.y - height <= FloorReach;
    }
}

public class HeightmapBuilder : MonoBehaviour
{
    public static HeightmapBuilder instance;
    // Samples a side: one every 8 units across a zone.
    internal const int Samples = 9;
    private const int BuildsPerFrame = 2;
    private const int KeptResults = 16;
    private readonly object m_lock = new object();
    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();

    public class HMBuildData
    {
        public Vector3 m_center;
        public bool m_distantLod;
        public float[] m_heights;

        public HMBuildData(Vector3 center, bool distantLod)
        {
            m_center = center;
            m_distantLod = distantLod;
        }
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // The finished terrain of a zone; not finished yet: one build is queued and null returned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrain(Vector3 center, bool distantLod)
    {
        lock (m_lock)
        {
            foreach (HMBuildData done in m_ready)
                if (done.m_center == center && done.m_distantLod == distantLod)
                    return done;
            foreach (HMBuildData queued in m_toBuild)
                if (queued.m_center == center && queued.m_distantLod == distantLod)
                    return null;
            m_toBuild.Add(new HMBuildData(center, distantLod));
            return null;
        }
    }

    private void Update()
    {
        for (int i = 0; i < BuildsPerFrame; i++)
        {
            HMBuildData data;
            lock (m_lock)
            {
                if (m_toBuild.Count == 0)
                    return;
                data = m_toBuild[0];
                m_toBuild.RemoveAt(0);
            }
            Build(data);
            lock (m_lock)
            {
                m_ready.Add(data);
                if (m_ready.Count > KeptResults)
                    m_ready.RemoveAt(0);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Build(HMBuildData data)
    {
        var heights = new float[Samples * Samples];
        float step = ZoneSystem.ZoneSize / (Samples - 1);
        for (int i = 0; i < Samples; i++)
            for (int j = 0; j < Samples; j++)
                heights[j * Samples + i] = World.BaseHeight(
                    data.m_center.x - ZoneSystem.ZoneSize / 2f + i * step, data.m_center.z - ZoneSystem.ZoneSize / 2f + j * step);
        data.m_heights = heights;
    }
}

public class Heightmap : MonoBehaviour
{
    private Vector2s m_zone;
    private HeightmapBuilder.HMBuildData m_data;
    private readonly List<TerrainModifier> m_modifiers = new List<TerrainModifier>();
    private int m_collisionMeshes;

    public bool IsDistantLod => m_data.m_distantLod;

    internal static Heightmap Create(Vector2s zone, HeightmapBuilder.HMBuildData data)
    {
        var go = new GameObject("Terrain " + zone);
        go.transform.position = ZoneSystem.GetZonePos(zone);
        Heightmap hm = go.AddComponent<Heightmap>();
        hm.m_zone = zone;
        hm.m_data = data;
        hm.Regenerate();
        return hm;
    }

    // Rebuilds the surface from the built heights and the terrain modifiers in the zone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_modifiers.Clear();
        foreach (TerrainModifier modifier in TerrainModifier.s_instances)
            if (ZoneSystem.GetZone(modifier.transform.position) == m_zone)
                m_modifiers.Add(modifier);
        RebuildCollisionMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh() => m_collisionMeshes++;

    internal float GetHeight(Vector3 p)
    {
        float step = ZoneSystem.ZoneSize / (HeightmapBuilder.Samples - 1);
        Vector3 c = ZoneSystem.GetZonePos(m_zone);
        float fx = Mathf.Clamp((p.x - c.x + ZoneSystem.ZoneSize / 2f) / step, 0f, HeightmapBuilder.Samples - 1.001f);
        float fz = Mathf.Clamp((p.z - c.z + ZoneSystem.ZoneSize / 2f) / step, 0f, HeightmapBuilder.Samples - 1.001f);
        int i = Mathf.FloorToInt(fx), j = Mathf.FloorToInt(fz);
        float u = fx - i, v = fz - j;
        float[] h = m_data.m_heights;
        int n = HeightmapBuilder.Samples;
        float height = (h[j * n + i] * (1 - u) + h[j * n + i + 1] * u) * (1 - v) + (h[(j + 1) * n + i] * (1 - u) + h[(j + 1) * n + i + 1] * u) * v;
        foreach (TerrainModifier modifier in m_modifiers)
            if (modifier && modifier.Covers(p))
                height = Mathf.Max(height, modifier.transform.position.y);
        return height;
    }
}
