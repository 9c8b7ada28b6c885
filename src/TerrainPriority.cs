using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Gets the full-detail terrain of a destination's zone and the eight
    /// around it built before the player needs it: Request queues the builds
    /// with the game's heightmap builder, Prioritize moves them ahead of the
    /// other builds waiting in its queue.
    /// </summary>
    internal static class TerrainPriority
    {
        /// <summary>Builds queued by Request since launch.</summary>
        public static int Requested { get; private set; }

        /// <summary>Queued builds moved ahead of others since launch.</summary>
        public static int Promoted { get; private set; }

        /// <summary>Builds waiting in the builder's queue now; 0 where the
        /// queue cannot be read.</summary>
        public static int QueueDepth
        {
            get
            {
                List<HeightmapBuilder.HMBuildData> queue = Queue();
                if (queue == null)
                    return 0;
                lock (_lock(HeightmapBuilder.instance))
                    return queue.Count;
            }
        }

        // The builder's private queue and its lock, resolved once; a failure is reported once
        // and leaves Prioritize and QueueDepth inert, while Request still goes through the
        // builder's public call.
        private static AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> _queue;
        private static AccessTools.FieldRef<HeightmapBuilder, object> _lock;
        private static bool _resolved;

        private static List<HeightmapBuilder.HMBuildData> Queue()
        {
            if (!_resolved)
            {
                _resolved = true;
                try
                {
                    _queue = AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_toBuild");
                    _lock = AccessTools.FieldRefAccess<HeightmapBuilder, object>("m_lock");
                }
                catch (System.Exception e)
                {
                    FrameBudgetPlugin.Log.LogError("[portal] HeightmapBuilder.m_toBuild unavailable (" + e.GetType().Name +
                        "); terrain priority disabled");
                    _queue = null;
                    _lock = null;
                }
            }
            if (_queue == null || HeightmapBuilder.instance == null)
                return null;
            return _queue(HeightmapBuilder.instance);
        }

        // The centre of the point's zone and the eight around it.
        private static IEnumerable<Vector3> Centers(Vector3 point)
        {
            Vector2s zone = ZoneSystem.GetZone(point);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    yield return ZoneSystem.GetZonePos(new Vector2s(zone.x + dx, zone.y + dy));
        }

        public static void Request(Vector3 point)
        {
            HeightmapBuilder builder = HeightmapBuilder.instance;
            if (builder == null)
                return;
            List<HeightmapBuilder.HMBuildData> queue = Queue();
            foreach (Vector3 center in Centers(point))
            {
                // Counted only when the builder's queue grew, not when the terrain was finished or
                // already waiting.
                int before = queue == null ? 0 : QueueDepth;
                if (builder.RequestTerrain(center, false) == null && queue != null && QueueDepth > before)
                    Requested++;
            }
        }

        public static void Prioritize(Vector3 target)
        {
            List<HeightmapBuilder.HMBuildData> queue = Queue();
            if (queue == null)
                return;
            HashSet<Vector3> centers = new HashSet<Vector3>(Centers(target));
            lock (_lock(HeightmapBuilder.instance))
            {
                List<HeightmapBuilder.HMBuildData> first = new List<HeightmapBuilder.HMBuildData>();
                List<HeightmapBuilder.HMBuildData> rest = new List<HeightmapBuilder.HMBuildData>();
                foreach (HeightmapBuilder.HMBuildData data in queue)
                {
                    if (data.m_distantLod || !centers.Contains(data.m_center))
                    {
                        rest.Add(data);
                        continue;
                    }
                    // Only a build that had another waiting ahead of it is moved.
                    if (rest.Count > 0)
                        Promoted++;
                    first.Add(data);
                }
                if (first.Count == 0 || rest.Count == 0)
                    return;
                queue.Clear();
                queue.AddRange(first);
                queue.AddRange(rest);
            }
        }
    }
}
