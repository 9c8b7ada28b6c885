using System.Collections.Generic;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Weighs and sorts the objects CreateObjectsSorted is about to create.
    /// While a load runs with "Defer distant nature" on, nature outside the
    /// 3 by 3 sectors around the teleport target is created after everything
    /// else; nothing is skipped. Otherwise the game's order stands.
    /// </summary>
    internal static class ViewPriority
    {
        /// <summary>Nature weights deferred since launch.</summary>
        public static int Deferred { get; private set; }

        // Filled by Weight and consumed by the Sort of the same pass.
        private static readonly HashSet<ZDO> _deferred = new HashSet<ZDO>();

        private static bool Deferring =>
            LoadMode.Active && FrameBudgetPlugin.Cfg != null && FrameBudgetPlugin.Cfg.Enabled.Value &&
            FrameBudgetPlugin.Cfg.PortalDeferNature.Value;

        /// <summary>Stands in for Utils.DistanceSqr(a, b) and returns the same
        /// value; the ZDO is the one whose position is b.</summary>
        public static float Weight(Vector3 a, Vector3 b, ZDO zdo)
        {
            float weight = Utils.DistanceSqr(a, b);
            if (!Deferring || zdo == null || IsPiece(zdo))
                return weight;
            Vector2s sector = zdo.GetSector();
            Vector2s target = ZoneSystem.GetZone(LoadMode.Target);
            // The 3 by 3 sectors around the target are what the arrival waits for.
            if (System.Math.Abs(sector.x - target.x) <= 1 && System.Math.Abs(sector.y - target.y) <= 1)
                return weight;
            if (_deferred.Add(zdo))
                Deferred++;
            return weight;
        }

        // A built piece is one whose prefab has a Piece; an unknown prefab counts as nature.
        private static bool IsPiece(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null && prefab.GetComponent<Piece>() != null;
        }

        /// <summary>Stands in for list.Sort(comparison): the game's own sort,
        /// with the deferred ZDOs after all the others, each group in the
        /// game's order.</summary>
        public static void Sort(List<ZDO> list, System.Comparison<ZDO> comparison)
        {
            if (_deferred.Count == 0)
            {
                list.Sort(comparison);
                return;
            }
            list.Sort((x, y) =>
            {
                bool dx = _deferred.Contains(x);
                bool dy = _deferred.Contains(y);
                if (dx != dy)
                    return dx ? 1 : -1;
                return comparison(x, y);
            });
            _deferred.Clear();
        }
    }
}
