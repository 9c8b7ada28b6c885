using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Keeps the finished height data of every zone the game's builder has
    /// built in this world, by its centre and LOD flag. The builder itself keeps only its
    /// last few results, so a zone visited again would be built again; a
    /// request for a zone held here is answered from it instead. Works only
    /// while "Enabled" is on.
    /// </summary>
    internal static class TerrainCache
    {
        // Build runs on the builder's side and requests on the main thread, so the table is
        // locked.
        private static readonly Dictionary<(Vector3, bool), HeightmapBuilder.HMBuildData> _held =
            new Dictionary<(Vector3, bool), HeightmapBuilder.HMBuildData>();
        private static readonly object _lock = new object();
        // The world the held data was built for.
        private static ZoneSystem _world;

        /// <summary>Requests answered from the cache since launch.</summary>
        public static int Hits { get; private set; }

        /// <summary>Requests that had to be built since launch.</summary>
        public static int Misses { get; private set; }

        /// <summary>Zones held now.</summary>
        public static int Count
        {
            get
            {
                lock (_lock)
                    return _held.Count;
            }
        }

        private static bool Enabled => FrameBudgetPlugin.Cfg != null && FrameBudgetPlugin.Cfg.Enabled.Value;

        /// <summary>The held data for a centre and LOD, or null.</summary>
        public static HeightmapBuilder.HMBuildData Find(Vector3 center, bool distantLod)
        {
            if (!Enabled)
                return null;
            lock (_lock)
            {
                // Another world has other ground at the same centres, so a new world's zone
                // system starts the table afresh.
                if (!ReferenceEquals(_world, ZoneSystem.instance))
                {
                    _held.Clear();
                    _world = ZoneSystem.instance;
                }
                if (!_held.TryGetValue((center, distantLod), out HeightmapBuilder.HMBuildData data))
                    return null;
                Hits++;
                return data;
            }
        }

        public static void Store(HeightmapBuilder.HMBuildData data)
        {
            // A build without heights has nothing to keep.
            if (!Enabled || data == null || data.m_heights == null)
                return;
            lock (_lock)
            {
                Misses++;
                _held[(data.m_center, data.m_distantLod)] = data;
            }
        }
    }

    [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrain))]
    internal static class Patch_HeightmapBuilder_RequestTerrain_Cache
    {
        private static bool Prefix(Vector3 center, bool distantLod, ref HeightmapBuilder.HMBuildData __result)
        {
            HeightmapBuilder.HMBuildData held = TerrainCache.Find(center, distantLod);
            if (held == null)
                return true;
            // Answered here: the builder neither queues nor builds it.
            __result = held;
            return false;
        }
    }

    [HarmonyPatch(typeof(HeightmapBuilder), "Build")]
    internal static class Patch_HeightmapBuilder_Build_Cache
    {
        private static void Postfix(HeightmapBuilder.HMBuildData data)
        {
            TerrainCache.Store(data);
        }
    }
}
