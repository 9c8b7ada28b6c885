// Plain stand-in for the game's built pieces, their support checks, portals, terrain modifiers
// and the clutter updater.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A built piece: a box standing on its position, HalfX and HalfZ out to each side.
public class Piece : MonoBehaviour
{
    internal static readonly List<Piece> s_allPieces = new List<Piece>();
    internal float m_halfX = 0.5f;
    internal float m_halfZ = 0.5f;
    internal float m_height = 1f;

    internal float Top => transform.position.y + m_height;

    internal bool Covers(Vector3 p) =>
        Math.Abs(p.x - transform.position.x) <= m_halfX && Math.Abs(p.z - transform.position.z) <= m_halfZ;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
}

public class WearNTear : MonoBehaviour
{
    internal static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private float m_createTime;
    private float m_nextCheck;
    private Piece m_piece;
    private ZNetView m_nview;

    private void Awake()
    {
        m_createTime = Time.time;
        m_nextCheck = Time.time;
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    // Due on the first pass after it is made, then once a second; the server owns the checks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldUpdate(float time) => time >= m_nextCheck && ZNet.instance.IsServer();

    internal void UpdateSupport(float time)
    {
        m_nextCheck = time + 1f;
        Vector3 p = transform.position;
        if (!ZoneSystem.instance.GetGroundHeight(p, out float ground) || p.y <= ground + 0.2f)
            return;
        foreach (Piece other in Piece.s_allPieces)
            if (other != m_piece && Math.Abs(other.Top - p.y) <= 0.2f && Overlaps(other))
                return;
        Console.Out.WriteLine($"[game] {gameObject.name} at {p} broke: no support");
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
            ZDOMan.instance.DestroyZDO(zdo);
        Destroy(gameObject);
    }

    private bool Overlaps(Piece other)
    {
        Vector3 a = transform.position, b = other.transform.position;
        return Math.Abs(a.x - b.x) <= m_piece.m_halfX + other.m_halfX && Math.Abs(a.z - b.z) <= m_piece.m_halfZ + other.m_halfZ;
    }
}

public class WearNTearUpdater : MonoBehaviour
{
    private void Update() => UpdateWearNTear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWearNTear()
    {
        float time = Time.time;
        foreach (WearNTear piece in WearNTear.s_allInstances.ToArray())
            if (piece && piece.ShouldUpdate(time))
                piece.UpdateSupport(time);
    }
}

// Grass and small clutter drawn around the player, a patch for each loaded zone in reach.
public class ClutterSystem : MonoBehaviour
{
    private readonly HashSet<Vector2s> m_patches = new HashSet<Vector2s>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Player.m_localPlayer == null || ZoneSystem.instance == null)
            return;
        Vector2s center = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        m_patches.RemoveWhere(z => Math.Abs(z.x - center.x) > 1 || Math.Abs(z.y - center.y) > 1);
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                var zone = new Vector2s(center.x + dx, center.y + dy);
                if (ZoneSystem.instance.IsZoneLoaded(zone))
                    m_patches.Add(zone);
            }
    }
}

// Raises the ground within its radius to its own height.
public class TerrainModifier : MonoBehaviour
{
    internal static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    internal float m_radius = 6f;

    internal bool Covers(Vector3 p)
    {
        Vector3 c = transform.position;
        return (p.x - c.x) * (p.x - c.x) + (p.z - c.z) * (p.z - c.z) <= m_radius * m_radius;
    }

    private void Awake()
    {
        s_instances.Add(this);
        Regenerate();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
        Regenerate();
    }

    private void Regenerate()
    {
        Heightmap hm = ZoneSystem.instance?.GetHeightmap(ZoneSystem.GetZone(transform.position));
        if (hm)
            hm.Regenerate();
    }
}

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;
    private float m_nextUpdate;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (Time.time < m_nextUpdate)
            return;
        m_nextUpdate = Time.time + 0.5f;
        UpdatePortal();
    }

    // A player walking into this portal is sent to the connected one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        Player player = Player.m_localPlayer;
        ZDO zdo = m_nview.GetZDO();
        // The walk-in is read from the player's m_enterPortal and the end of its walk, whereas the
        // real portal is entered through a trigger collider.
        if (player == null || zdo == null || player.m_enterPortal != zdo.m_uid || player.Walking)
            return;
        ZDO other = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (other == null)
        {
            ZDOMan.instance.RequestZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            return;
        }
        if (player.TeleportTo(other.GetPosition(), true))
            Console.Out.WriteLine($"[game] through the portal to {other.GetPosition()}");
    }
}
