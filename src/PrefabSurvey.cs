/*
 * Logs one warning line per prefab for the top entries of a ranked list, so it is visible which
 * prefabs make up a measurement. For each prefab, Describe counts renderers, LOD levels, colliders
 * and scripts across all children, including inactive ones. It then asks Cheapest for the
 * renderers of the coarsest LOD level. For each of those renderers it logs the mesh name, vertex
 * and submesh counts, and each material's instancing flag.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimFrameBudget
{
// Reads which prefabs actually make up a measurement, so optimization starts with
// numbers instead of a guess. Logged, not cached. Triangle counts would cost more
// to compute (index buffers are often not readable on shared meshes); vertices,
// submesh count and instancing flags are the cheap proxies.
internal static class PrefabSurvey
{
    /// <summary>
    /// The list is expected to be ranked already. A depth of zero or less logs only the header, and
    /// a depth larger than the list stops at its end.
    /// </summary>
    public static void Report(List<KeyValuePair<GameObject, int>> ranked, int depth)
    {
        FrameBudgetPlugin.Log.LogWarning("[survey] prefab anatomy: name xN piece=? " +
            "renderers=N lods=N colliders=N scripts=N | cheapest lod: mesh verts submeshes materials instancing");
        for (int i = 0; i < ranked.Count && i < depth; i++)
        {
            Describe(ranked[i].Key, ranked[i].Value);
        }
    }

    /// <summary>
    /// The population is printed as "xN" after the prefab name.
    /// </summary>
    private static void Describe(GameObject prefab, int population)
    {
        StringBuilder s = new StringBuilder("[survey] ");
        s.Append(prefab.name).Append(" x").Append(population);
        s.Append(" piece=").Append(prefab.GetComponent<Piece>() != null ? "yes" : "no");
        MeshRenderer[] meshRenderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
        LODGroup[] lodGroups = prefab.GetComponentsInChildren<LODGroup>(true);
        Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
        MonoBehaviour[] scripts = prefab.GetComponentsInChildren<MonoBehaviour>(true);
        s.Append(" renderers=").Append(meshRenderers.Length);
        // Only the first LOD group found is counted. A prefab with no group reports lods=0.
        s.Append(" lods=").Append(lodGroups.Length != 0 ? lodGroups[0].lodCount : 0);
        s.Append(" colliders=").Append(colliders.Length);
        s.Append(" scripts=").Append(scripts.Length);
        Renderer[] shown = Cheapest(lodGroups, meshRenderers);
        s.Append(" | ");
        // An empty result means there is no MeshRenderer anywhere and no LOD level holds a
        // renderer.
        if (shown == null || shown.Length == 0)
        {
            s.Append("no renderer");
            FrameBudgetPlugin.Log.LogWarning(s.ToString());
            return;
        }
        s.Append(shown.Length).Append(" renderer(s):");
        foreach (Renderer renderer in shown)
        {
            if (renderer == null)
            {
                continue;
            }
            // The mesh is read from a MeshFilter on the renderer's own object. A renderer without
            // one, such as a skinned mesh, is logged as "none/0v/0sub".
            MeshFilter mf = renderer.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            s.Append(' ').Append(mesh != null ? mesh.name : "none");
            s.Append('/').Append(mesh != null ? mesh.vertexCount : 0).Append('v');
            s.Append('/').Append(mesh != null ? mesh.subMeshCount : 0).Append("sub");
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null)
                {
                    continue;
                }
                s.Append(" [").Append(material.name);
                // NOINST marks materials that have GPU instancing turned off.
                s.Append(material.enableInstancing ? " inst" : " NOINST");
                s.Append(']');
            }
        }
        FrameBudgetPlugin.Log.LogWarning(s.ToString());
    }

    // The coarsest LOD level that has renderers; the given renderers when there is no
    // usable LOD group.
    private static Renderer[] Cheapest(LODGroup[] groups, MeshRenderer[] fallback)
    {
        if (groups.Length == 0 || groups[0] == null)
        {
            return fallback;
        }
        LOD[] levels = groups[0].GetLODs();
        if (levels == null || levels.Length == 0)
        {
            return fallback;
        }
        // The walk runs from the last, coarsest level towards LOD0. For example, with levels of 2,
        // 1 and 0 renderers, the 0-renderer level is skipped and the 1-renderer level is returned.
        for (int i = levels.Length - 1; i >= 0; i--)
        {
            if (levels[i].renderers != null && levels[i].renderers.Length != 0)
            {
                return levels[i].renderers;
            }
        }
        return fallback;
    }
}
}
