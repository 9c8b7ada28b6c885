// Plain stand-in for the game's world and its content: the ground, the prefabs, a home base
// with a portal, a far base whose portal stands on a raised platform, a dungeon whose interior
// lies high above its entrance, and nature generated per zone from its coordinates.
using System;
using UnityEngine;

public static class World
{
    public static readonly Vector3 Home = new Vector3(10f, 0f, 6f);
    public static readonly Vector3 FarBase = new Vector3(1280f, 0f, 896f);
    public static readonly Vector3 Dungeon = new Vector3(40f, 0f, -20f);
    public const float InteriorHeight = 5000f;
    private static readonly Vector3[] Sites = { Home, FarBase, Dungeon };

    // The ground before any terrain modifier: a smooth function of x and z.
    public static float BaseHeight(float x, float z) => 30f + 4f * Mathf.Sin(x / 50f) + 4f * Mathf.Cos(z / 70f);

    public static Vector3 OnGround(float x, float z) => new Vector3(x, BaseHeight(x, z), z);

    // A hash of a name that is the same in every run.
    public static int Hash(string name)
    {
        int hash = 5381;
        foreach (char c in name)
            hash = hash * 33 ^ c;
        return hash;
    }

    internal static void AddPrefabs(ZNetScene scene)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        Piece("portal_wood", 0.5f, 0.5f, 3f, 300, true, "portal", 820).AddComponent<TeleportWorld>();
        Piece("wood_floor", 2f, 2f, 0.2f, 200, true, "floor", 24);
        Piece("wood_pole", 0.2f, 0.2f, 3f, 160, true, "pole", 40);
        Piece("wood_wall", 2f, 0.2f, 2f, 180, true, "wall", 36);
        Piece("dungeon_entrance", 2f, 2f, 4f, 250, false, "entrance", 1400);
        Piece("dungeon_floor", 12f, 12f, 0.5f, 250, false, "dungeon_floor", 600);
        Prefab("terrain_raise", ZDO.ObjectType.Terrain, 120).AddComponent<TerrainModifier>();
        GameObject tree = Prefab("tree", ZDO.ObjectType.Solid, 160);
        tree.AddComponent<Collider>();
        Renderer near = Shape(tree, "tree_lod0", 1800, Mat("bark", true), Mat("leaves", false));
        Renderer far = Shape(tree, "tree_lod1", 220, Mat("tree_far", true));
        tree.AddComponent<LODGroup>().SetLODs(new[] { new LOD(new[] { near }), new LOD(new[] { far }) });
        GameObject rock = Prefab("rock", ZDO.ObjectType.Solid, 120);
        rock.AddComponent<Collider>();
        Shape(rock, "rock", 400, Mat("rock", true));
        Shape(Prefab("bush", ZDO.ObjectType.Solid, 110), "bush", 300, Mat("leaves", false));

        GameObject Prefab(string name, ZDO.ObjectType type, int size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform);
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_type = type;
            view.m_size = size;
            scene.AddPrefab(go);
            return go;
        }

        GameObject Piece(string name, float halfX, float halfZ, float height, int size, bool wears, string mesh, int verts)
        {
            GameObject go = Prefab(name, ZDO.ObjectType.Default, size);
            global::Piece piece = go.AddComponent<global::Piece>();
            piece.m_halfX = halfX;
            piece.m_halfZ = halfZ;
            piece.m_height = height;
            if (wears)
                go.AddComponent<WearNTear>();
            go.AddComponent<Collider>();
            Shape(go, mesh, verts, Mat("wood", true));
            return go;
        }
    }

    private static Material Mat(string name, bool instancing) => new Material { name = name, enableInstancing = instancing };

    // A renderer on a child of its own, with its mesh and materials.
    private static Renderer Shape(GameObject parent, string mesh, int verts, params Material[] materials)
    {
        var child = new GameObject(mesh);
        child.transform.SetParent(parent.transform);
        child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh, vertexCount = verts, subMeshCount = materials.Length };
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    // The bases and the dungeon, made once when the world is made.
    internal static void AddContent(ZDOMan man)
    {
        man.CreateNewZDO(OnGround(Home.x + 6f, Home.z), Hash("wood_wall"));
        man.CreateNewZDO(OnGround(Home.x - 6f, Home.z), Hash("wood_wall"));
        ZDO home = man.CreateNewZDO(OnGround(Home.x, Home.z), Hash("portal_wood"));

        float level = BaseHeight(FarBase.x, FarBase.z) + 1f;
        man.CreateNewZDO(new Vector3(FarBase.x, level, FarBase.z), Hash("terrain_raise"));
        foreach (float dx in new[] { -1.8f, 1.8f })
            foreach (float dz in new[] { -1.8f, 1.8f })
                man.CreateNewZDO(new Vector3(FarBase.x + dx, level, FarBase.z + dz), Hash("wood_pole"));
        man.CreateNewZDO(new Vector3(FarBase.x, level + 3f, FarBase.z), Hash("wood_floor"));
        ZDO far = man.CreateNewZDO(new Vector3(FarBase.x, level + 3.2f, FarBase.z), Hash("portal_wood"));
        home.m_portal = far.m_uid;
        far.m_portal = home.m_uid;

        man.CreateNewZDO(OnGround(Dungeon.x, Dungeon.z), Hash("dungeon_entrance"));
        man.CreateNewZDO(new Vector3(Dungeon.x, InteriorHeight, Dungeon.z), Hash("dungeon_floor"));
    }

    // Trees, rocks and bushes of a zone, made the first time it is asked for.
    internal static void Generate(ZDOMan man, Vector2s zone)
    {
        if (!man.m_generated.Add(zone))
            return;
        var random = new System.Random(zone.x * 7919 + zone.y * 104729);
        Vector3 center = ZoneSystem.GetZonePos(zone);
        foreach ((string prefab, int count) in new[] { ("tree", 20), ("rock", 6), ("bush", 6) })
            for (int i = 0; i < count; i++)
            {
                float x = center.x + (float)(random.NextDouble() - 0.5) * ZoneSystem.ZoneSize;
                float z = center.z + (float)(random.NextDouble() - 0.5) * ZoneSystem.ZoneSize;
                if (Array.Exists(Sites, s => (s.x - x) * (s.x - x) + (s.z - z) * (s.z - z) < 144f))
                    continue;
                man.CreateNewZDO(OnGround(x, z), Hash(prefab));
            }
    }
}
