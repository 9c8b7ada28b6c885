using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// While the setting is on and a teleport is running, the game's ghost
    /// zone pass is skipped for a reference point that lies in the same zone
    /// as the peer's own reference position. Every other call runs as usual.
    /// </summary>
    internal static class GhostZones
    {
        public static int Held { get; private set; }

        private static bool Enabled => FrameBudgetPlugin.Cfg != null && FrameBudgetPlugin.Cfg.Enabled.Value;

        /// <summary>True where the game's pass runs: the setting off, no
        /// teleport, no network, or `refPoint` in another zone than the
        /// reference position. Otherwise the skip is counted and this returns
        /// false.</summary>
        public static bool Allow(Vector3 refPoint)
        {
            if (!Enabled || !LoadMode.Active || ZNet.instance == null)
                return true;
            // Zones are compared, not distances, so a point just across a zone edge from the
            // player runs the normal pass.
            Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            if (ZoneSystem.GetZone(refPoint) != zone)
                return true;
            Held++;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "CreateGhostZones")]
    internal static class Patch_ZoneSystem_CreateGhostZones
    {
        private static bool Prefix(Vector3 refPoint, ref bool __result)
        {
            if (GhostZones.Allow(refPoint))
                return true;
            // The skipped pass reports false to its caller.
            __result = false;
            return false;
        }
    }
}
