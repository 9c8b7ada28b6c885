/*
 * Measures how long ZNetScene.CreateObjects takes per created object and uses that estimate to
 * size object-creation passes. It also rewrites CreateObjectsSorted and CreateObjects so their
 * gates and limits call into SpawnRush. SpawnCost is bracketed by the prefix and postfix on
 * CreateObjects and keeps a moving average of milliseconds per object; LoadingScreenLimit and
 * PassLimit divide configured time budgets by that average. Each transpiler counts its target
 * first, rewrites only when the target appears exactly once, and records success in a flag. While
 * loading, AreaGate opens the area check only if ZoneGate has replaced the per-sector check, so
 * that sectors are held back one by one instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    internal static class SpawnCost
    {
        // Exponential moving average, milliseconds per created object; 0.2 is the
        // starting estimate until objects have been measured.
        static readonly FieldInfo Instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        static double _msPerObject = 0.2;
        static long _startedAt;
        static int _countBefore;

        public static double MsPerObject { get { return _msPerObject; } }

        public static void Begin(ZNetScene scene)
        {
            // Returns without setting _startedAt when the field lookup failed. End treats a zero
            // timestamp as not started and then does nothing.
            if (scene == null || Instances == null) return;
            _countBefore = Count(scene);
            _startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public static void End(ZNetScene scene)
        {
            // A _startedAt of 0 means there was no matching Begin. It is cleared after each
            // measurement, so a second End without a Begin is skipped.
            if (scene == null || _startedAt == 0) return;
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - _startedAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            _startedAt = 0;
            // This is the net change in the instance count. Objects removed during the call can
            // make it zero or negative, and then the estimate is left as it was.
            int created = Count(scene) - _countBefore;
            LoadProbe.ObjectsCreated(Math.Max(0, created), ms);
            if (created <= 0) return;
            double each = ms / created;
            // Each measurement moves the estimate a fifth of the way. At 0.2 ms per object, 10
            // objects created in 5 ms (0.5 each) give 0.2*0.8 + 0.5*0.2 = 0.26. The floor of 0.01
            // keeps later divisions by it bounded.
            _msPerObject = Math.Max(0.01, _msPerObject * 0.8 + each * 0.2);
        }

        internal static int Count(ZNetScene scene)
        {
            // m_instances is read by reflection as a non-generic ICollection; a value of any other
            // type counts as zero.
            System.Collections.ICollection instances = Instances.GetValue(scene) as System.Collections.ICollection;
            return instances == null ? 0 : instances.Count;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    internal static class Patch_ZNetScene_MeasureCreation
    {
        /// <summary>
        /// The prefix and postfix bracket all of CreateObjects, so the measured time covers
        /// everything that call does.
        /// </summary>
        static void Prefix(ZNetScene __instance)
        {
            SpawnCost.Begin(__instance);
        }

        static void Postfix(ZNetScene __instance)
        {
            SpawnCost.End(__instance);
        }
    }

    internal static class SpawnRush
    {
        // Set once the per-sector check in CreateObjectsSorted has been replaced by ZoneGate.
        internal static bool ZoneGuarded { get; set; }

        /// <summary>
        /// Takes the ZoneSystem as its only argument so it can stand in for the instance call
        /// IsActiveAreaLoaded without changing the stack.
        /// </summary>
        public static bool AreaGate(ZoneSystem zones)
        {
            // While loading with the sector guard in place, the area gate stays open and
            // each sector is held back by ZoneGate instead.
            if (LoadMode.Active && ZoneGuarded)
                return true;
            return zones != null && zones.IsActiveAreaLoaded();
        }

        // The vanilla readiness check; while loading, the sector must also be loaded.
        public static bool ZoneGate(ZoneSystem zones, Vector2s sector, ZDO.ObjectType type)
        {
            if (zones == null)
                return false;
            if (!zones.IsZoneReadyForType(sector, type))
                return false;
            if (LoadMode.Active && !zones.IsZoneLoaded(sector))
                return false;
            return true;
        }

        internal static bool LimitApplied { get; set; }
        internal static bool CatchUpApplied { get; set; }

        /// <summary>
        /// Stands in for the literal 100 in CreateObjects and returns 100 when the plugin is
        /// disabled, not loading, or the budget is not positive. A 40 ms budget at 0.2 ms per
        /// object gives 200. The clamp to 100..20000 keeps a slow estimate from going below 100.
        /// </summary>
        public static int LoadingScreenLimit()
        {
            if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value || !LoadMode.Active)
            {
                LastLoadingLimit = 100;
                return 100;
            }
            double each = SpawnCost.MsPerObject;
            if (each < 0.01) each = 0.01;
            double budget = Tuning.SpawnBudgetMs;
            if (budget <= 0) { LastLoadingLimit = 100; return 100; }
            LastLoadingLimit = Mathf.Clamp((int)(budget / each), 100, 20000);
            return LastLoadingLimit;
        }

        /// <summary>
        /// Holds the value returned by the most recent call, including the fallback of 100.
        /// </summary>
        public static int LastLoadingLimit { get; private set; } = 100;

        // During the catch-up after loading, the pass limit follows the catch-up budget
        // divided by the measured cost per object, kept between the cap and the
        // vanilla limit.
        public static int PassLimit(int adaptive, int cap)
        {
            // normal is what Mathf.Max would have returned, so every fallback path keeps the
            // replaced call's result.
            int normal = Mathf.Max(adaptive, cap);
            if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value || LoadMode.Active || !TerrainRebuild.CatchingUp)
                return normal;
            double budget = Tuning.CatchUpBudgetMs;
            if (budget <= 0) return normal;
            double each = Math.Max(0.01, SpawnCost.MsPerObject);
            // With adaptive 50 and cap 10, a 5 ms budget at 0.2 ms per object gives 25, which lies
            // within 10..50. A faster estimate is held to 50 and a slower one to 10. Because
            // normal is never below cap, the clamp range is always valid.
            return Mathf.Clamp((int)(budget / each), cap, normal);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    internal static class Patch_ZNetScene_CreateObjectsSorted_PassLimit
    {
        // Replaces the single Mathf.Max(int,int) that sets the object limit of a pass
        // with SpawnRush.PassLimit.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo max = AccessTools.Method(typeof(Mathf), "Max", new Type[] { typeof(int), typeof(int) });
            MethodInfo limit = AccessTools.Method(typeof(SpawnRush), "PassLimit");
            if (max == null || limit == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Mathf.Max(int,int) unavailable; catch-up limit disabled");
                return code;
            }
            // Counting first means nothing is rewritten unless exactly one call exists, so a
            // changed method is left whole rather than half-patched.
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as MethodInfo == max)
                    calls++;
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one Mathf.Max(int,int) in CreateObjectsSorted, found " + calls + "; catch-up limit disabled");
                return code;
            }
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt)
                    continue;
                if (ins.operand as MethodInfo != max)
                    continue;
                // PassLimit is static with the same (int, int) signature, so the two ints already
                // on the stack feed it. The opcode is forced to call because callvirt needs an
                // instance method.
                ins.opcode = OpCodes.Call;
                ins.operand = limit;
                break;
            }
            SpawnRush.CatchUpApplied = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    internal static class Patch_ZNetScene_CreateObjectsSorted
    {
        // Replaces the single ZoneSystem.IsActiveAreaLoaded() call in CreateObjectsSorted
        // with SpawnRush.AreaGate.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo original = AccessTools.Method(typeof(ZoneSystem), "IsActiveAreaLoaded");
            MethodInfo replacement = AccessTools.Method(typeof(SpawnRush), "AreaGate");
            if (original == null || replacement == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] IsActiveAreaLoaded unavailable; active-area gate unchanged");
                return code;
            }
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand as MethodInfo == original)
                    calls++;
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one IsActiveAreaLoaded call in CreateObjectsSorted, found " + calls + "; active-area gate unchanged");
                return code;
            }
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != OpCodes.Callvirt && ins.opcode != OpCodes.Call)
                    continue;
                if (ins.operand as MethodInfo != original)
                    continue;
                // call replaces callvirt because AreaGate is static; the ZoneSystem instance
                // already on the stack becomes its argument.
                ins.opcode = OpCodes.Call;
                ins.operand = replacement;
                break;
            }

            // The per-sector readiness check is replaced as well; only then does the
            // area gate open while loading.
            bool guarded = GuardZoneCheck(code);
            // Reached only after the area-gate call was replaced. If the sector check could not be
            // replaced, ZoneGuarded stays false and AreaGate keeps the original area check even
            // while loading.
            SpawnRush.ZoneGuarded = guarded;
            if (!guarded)
                FrameBudgetPlugin.Log.LogError("[portal] sector guard unavailable; active-area gate remains unchanged");
            return code;
        }

        static bool GuardZoneCheck(List<CodeInstruction> code)
        {
            MethodInfo original = AccessTools.Method(typeof(ZoneSystem), "IsZoneReadyForType");
            MethodInfo replacement = AccessTools.Method(typeof(SpawnRush), "ZoneGate");
            if (original == null || replacement == null)
                return false;
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand as MethodInfo == original)
                    calls++;
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one IsZoneReadyForType call in CreateObjectsSorted, found " + calls);
                return false;
            }
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != OpCodes.Callvirt && ins.opcode != OpCodes.Call)
                    continue;
                if (ins.operand as MethodInfo != original)
                    continue;
                ins.opcode = OpCodes.Call;
                ins.operand = replacement;
                // Returns on the first rewrite, since the count above has already shown it is the
                // only such call.
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    internal static class Patch_ZNetScene_CreateObjects_LoadingLimit
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo provider = AccessTools.Method(typeof(SpawnRush), "LoadingScreenLimit");

            // The loading limit is expected to be the only literal 100 in CreateObjects.
            int found = 0;
            // Only literal forms with an operand are matched. A 100 pushed another way or computed
            // at run time is not seen.
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == OpCodes.Ldc_I4 || ins.opcode == OpCodes.Ldc_I4_S)
                    && ins.operand != null
                    && Convert.ToInt32(ins.operand) == 100)
                    found++;
            if (found != 1 || provider == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one loading limit of 100 in CreateObjects, found " + found + "; limit unchanged");
                return code;
            }

            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != OpCodes.Ldc_I4 && ins.opcode != OpCodes.Ldc_I4_S)
                    continue;
                if (ins.operand == null || Convert.ToInt32(ins.operand) != 100)
                    continue;
                // A call to the parameterless provider pushes one int, as the literal did, so the
                // surrounding instructions need no change.
                ins.opcode = OpCodes.Call;
                ins.operand = provider;
                break;
            }
            SpawnRush.LimitApplied = true;
            return code;
        }
    }
}
