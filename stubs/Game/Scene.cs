// Plain stand-in for the game's scene of networked objects: the prefabs by name hash, and the
// per-frame pass that creates the objects near the reference position and removes the rest.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempKeep = new HashSet<ZDO>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    internal int InstanceCount => m_instances.Count;

    internal void AddPrefab(GameObject prefab) => m_namedPrefabs[World.Hash(prefab.name)] = prefab;

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    private void Update() => CreateDestroyObjects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        SimulationDistance area = ZNet.instance.GetSyncedSimulationDistance();
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, area, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    // While the loading screen is up (no player, or a teleport) more objects a frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int maxCreatedPerFrame = 10;
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            maxCreatedPerFrame = 100;
        int created = 0;
        CreateObjectsSorted(currentNearObjects, maxCreatedPerFrame, ref created);
        CreateDistant(currentDistantObjects, maxCreatedPerFrame, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (!ZoneSystem.instance.IsActiveAreaLoaded())
            return;
        m_tempCurrentObjects2.Clear();
        Vector3 referencePosition = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in currentNearObjects)
        {
            if (zdo.Created || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type))
                continue;
            zdo.m_tempSortValue = Utils.DistanceSqr(referencePosition, zdo.GetPosition());
            m_tempCurrentObjects2.Add(zdo);
        }
        int limit = Mathf.Max(m_tempCurrentObjects2.Count / 100, maxCreatedPerFrame);
        m_tempCurrentObjects2.Sort(ZDOCompare);
        foreach (ZDO zdo in m_tempCurrentObjects2)
        {
            if (CreateObject(zdo) != null)
                created++;
            if (created > limit)
                break;
        }
    }

    // Higher object types first, then nearer.
    private static int ZDOCompare(ZDO x, ZDO y)
    {
        if (x.Type != y.Type)
            return ((int)y.Type).CompareTo((int)x.Type);
        return x.m_tempSortValue.CompareTo(y.m_tempSortValue);
    }

    private void CreateDistant(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
        {
            if (created > maxCreatedPerFrame)
                break;
            if (!zdo.Created && ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type) && CreateObject(zdo) != null)
                created++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
            return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab);
        go.name = prefab.name;
        zdo.Created = true;
        m_instances[zdo] = go.GetComponent<ZNetView>();
        return go;
    }

    // Destroys the instances whose objects are no longer near, or no longer exist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempKeep.Clear();
        m_tempKeep.UnionWith(currentNearObjects);
        m_tempKeep.UnionWith(currentDistantObjects);
        foreach (ZDO zdo in new List<ZDO>(m_instances.Keys))
        {
            ZNetView view = m_instances[zdo];
            if (m_tempKeep.Contains(zdo) && view)
                continue;
            if (view)
                Destroy(view.gameObject);
            zdo.Created = false;
            m_instances.Remove(zdo);
        }
    }

    // The point's zone is loaded and every object of the 3 by 3 sectors around it is created.
    public bool IsAreaReady(Vector3 point)
    {
        if (!ZoneSystem.instance.IsZoneLoaded(point))
            return false;
        var objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), objects, null);
        foreach (ZDO zdo in objects)
            if (!zdo.Created)
                return false;
        return true;
    }
}
