/*
 * After each ZoneSystem.Update, the postfix hands the instance to Rush, which acts only while
 * LoadMode.Active is set. Rush calls the private CreateLocalZones again and again at ZNet's
 * reference position until it returns false or the time budget runs out. The method is looked up
 * once and kept as a delegate, and a failed lookup is remembered so it is not retried.
 * ZonesCreated adds up successful calls across frames and feeds Summary.
 */
namespace ValheimFrameBudget
{
    using System;
    using System.Diagnostics;
    using HarmonyLib;
    using UnityEngine;

    // After each ZoneSystem.Update, load mode creates further local zones
    // within a time budget.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    internal static class Patch_ZoneSystem_Update
    {
        static void Postfix(ZoneSystem __instance)
        {
            ZoneRush.Rush(__instance);
        }
    }

    // Calls ZoneSystem.CreateLocalZones around the reference position until
    // it returns false or the load budget is spent.
    internal static class ZoneRush
    {
        static Func<ZoneSystem, Vector3, bool> _createLocalZones;
        static bool _resolved;
        public static int ZonesCreated { get; private set; }

        static bool Resolve()
        {
            // Only the first call does the lookup, so a missing method logs its error once.
            if (_resolved) return _createLocalZones != null;
            _resolved = true;
            try
            {
                var local = AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones");
                if (local == null)
                {
                    FrameBudgetPlugin.Log.LogError("[portal] ZoneSystem.CreateLocalZones unavailable; zone acceleration disabled");
                    return false;
                }

                // With a null target the delegate takes the ZoneSystem as its first argument.
                _createLocalZones = AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(local, null, true);
            }
            catch (Exception e)
            {
                FrameBudgetPlugin.Log.LogError("[portal] ZoneSystem.CreateLocalZones binding failed: " + e.GetType().Name + ": " + e.Message + "; zone acceleration disabled");
                _createLocalZones = null;
            }

            return _createLocalZones != null;
        }

        public static void Rush(ZoneSystem zones)
        {
            if (!LoadMode.Active || zones == null || ZNet.instance == null || !Resolve()) return;
            // The budget has a 1 ms floor, so a LoadBudgetMs of 0.2 still gives 1 ms.
            double budgetMs = Math.Max(1f, Tuning.LoadBudgetMs);
            var sw = Stopwatch.StartNew();
            // Read once, so every call in this frame uses the same position.
            var reference = ZNet.instance.GetReferencePosition();
            // Time is checked only before each call, so the last call can run past the budget.
            while (sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                // Stop as soon as CreateLocalZones returns false.
                if (!_createLocalZones(zones, reference)) break;
                ZonesCreated++;
            }
        }

        public static string Summary => ZonesCreated + " zones created in batches";
    }
}
