using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class Patch_ZDOMan_SendZDOs_Boost
    {
        // The send window (10,240 in vanilla) is used twice in SendZDOs: as the value the
        // send queue size is subtracted from, and as the threshold the queue is compared
        // against. Both are passed through SendBoost.Budget together with the peer.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            System.Reflection.MethodInfo budget = AccessTools.Method(typeof(SendBoost), "Budget");
            int peerIndex = PeerArgument(original);
            // Without the Budget method, the PeerOf hook or a ZDOPeer parameter, the method is
            // returned untouched and Applied stays false.
            if (budget == null || SendBoost.PeerOf == null || peerIndex < 0)
            {
                FrameBudgetPlugin.Log.LogError("[portal] SendZDOs peer or send budget hook unavailable; send boost disabled");
                return code;
            }

            int queueLocal = QueueLocal(code);
            // The budget site is required; the gate site is optional, and a missing gate only
            // narrows the boost to the subtraction.
            int budgetSite = BudgetSite(code, queueLocal);
            if (budgetSite < 0)
            {
                FrameBudgetPlugin.Log.LogError("[portal] the round budget in SendZDOs is not a plain value minus the send queue size; another mod has rewritten the method; send boost disabled");
                return code;
            }
            // The gate search needs the queue local, so without it only the budget is raised.
            int gateSite = queueLocal < 0 ? -1 : GateSite(code, queueLocal);

            string budgetName = Describe(code[budgetSite]);
            List<int> sites = new List<int> { budgetSite };
            if (gateSite >= 0) sites.Add(gateSite);
            sites.Sort();
            // Sites are patched from the highest index down so that inserting two instructions
            // after a later site never shifts the index of an earlier one still to be patched.
            for (int i = sites.Count - 1; i >= 0; i--)
            {
                // The peer and the call go right after the window load, so Budget receives the
                // window value and the peer on the stack and leaves its result where the window
                // value was.
                int after = sites[i] + 1;
                code.InsertRange(after, new CodeInstruction[]
                {
                    LoadArgument(peerIndex),
                    new CodeInstruction(System.Reflection.Emit.OpCodes.Call, budget),
                });
            }

            if (gateSite < 0)
                FrameBudgetPlugin.Log.LogWarning("[portal] send boost raises the round budget of " + budgetName +
                    " only: the round threshold in SendZDOs is not a comparison against a plain value; another mod has changed it");
            else if (budgetName != 10240.ToString())
                FrameBudgetPlugin.Log.LogInfo("[portal] send window is " + budgetName + ", not the vanilla " +
                    10240 + "; send boost multiplies what is there");
            SendBoost.Applied = true;
            return code;
        }

        // The local the result of GetSendQueueSize is stored into, or -1 when it is not
        // stored right after the call.
        static int QueueLocal(List<CodeInstruction> code)
        {
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != System.Reflection.Emit.OpCodes.Callvirt && code[i].opcode != System.Reflection.Emit.OpCodes.Call)
                    continue;
                System.Reflection.MethodInfo m = code[i].operand as System.Reflection.MethodInfo;
                if (m == null || m.Name != "GetSendQueueSize")
                    continue;
                // Only a store immediately after the call is taken; a call whose result is used
                // another way is skipped and the search continues.
                if (TryStore(code[i + 1], out int local))
                    return local;
            }
            return -1;
        }

        // The window value minus the queue local. With a known queue local the first such
        // subtraction is taken; without one any local counts, so there must be exactly one.
        static int BudgetSite(List<CodeInstruction> code, int queue)
        {
            int first = -1;
            int spends = 0;
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!IsWindow(code[i]) || !TryLoad(code[i + 1], out int local))
                    continue;
                // With a known queue local, subtractions of other locals are ignored.
                if (queue >= 0 && local != queue)
                    continue;
                if (code[i + 2].opcode != System.Reflection.Emit.OpCodes.Sub && code[i + 2].opcode != System.Reflection.Emit.OpCodes.Sub_Ovf)
                    continue;
                spends++;
                if (first < 0) first = i;
            }
            // Without a queue local, two or more matching subtractions are ambiguous and none is
            // patched; with one, the first match wins even if others exist.
            if (queue < 0 && spends != 1)
                return -1;
            return first;
        }

        // The queue local loaded and compared against the window value; returns the index
        // of the window value.
        static int GateSite(List<CodeInstruction> code, int queue)
        {
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!TryLoad(code[i], out int local))
                    continue;
                if (local != queue)
                    continue;
                if (!IsWindow(code[i + 1]))
                    continue;
                // Either operand order or branch direction is accepted, since only the opcode
                // after the window value is checked.
                foreach (System.Reflection.Emit.OpCode cmp in Compares)
                    if (code[i + 2].opcode == cmp)
                        return i + 1;
            }
            return -1;
        }

        static readonly System.Reflection.Emit.OpCode[] Compares = { System.Reflection.Emit.OpCodes.Ble, System.Reflection.Emit.OpCodes.Ble_S, System.Reflection.Emit.OpCodes.Ble_Un, System.Reflection.Emit.OpCodes.Ble_Un_S, System.Reflection.Emit.OpCodes.Bgt, System.Reflection.Emit.OpCodes.Bgt_S, System.Reflection.Emit.OpCodes.Bgt_Un, System.Reflection.Emit.OpCodes.Bgt_Un_S, System.Reflection.Emit.OpCodes.Bge, System.Reflection.Emit.OpCodes.Bge_S, System.Reflection.Emit.OpCodes.Bge_Un, System.Reflection.Emit.OpCodes.Bge_Un_S, System.Reflection.Emit.OpCodes.Blt, System.Reflection.Emit.OpCodes.Blt_S, System.Reflection.Emit.OpCodes.Blt_Un, System.Reflection.Emit.OpCodes.Blt_Un_S, System.Reflection.Emit.OpCodes.Cgt, System.Reflection.Emit.OpCodes.Cgt_Un, System.Reflection.Emit.OpCodes.Clt, System.Reflection.Emit.OpCodes.Clt_Un };

        // IL argument index of the ZDOPeer parameter, counting the instance for instance
        // methods; -1 when there is none.
        static int PeerArgument(System.Reflection.MethodBase method)
        {
            Type peer = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            if (method == null || peer == null)
                return -1;
            foreach (System.Reflection.ParameterInfo p in method.GetParameters())
                if (p.ParameterType == peer)
                    return p.Position + (method.IsStatic ? 0 : 1);
            return -1;
        }

        static CodeInstruction LoadArgument(int index)
        {
            switch (index)
            {
                case 0: return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                case 1: return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                case 2: return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2);
                case 3: return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_3);
                // Ldarg_S takes a byte, so this only covers indices up to 255.
                default: return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_S, (byte)index);
            }
        }

        // An int constant, a static int field or a parameterless static int method.
        // Any other shape is not treated as the window.
        static bool IsWindow(CodeInstruction ins)
        {
            if (TryConst(ins, out int value)) return true;
            if (ins.opcode == System.Reflection.Emit.OpCodes.Ldsfld)
                return (ins.operand as System.Reflection.FieldInfo)?.FieldType == typeof(int);
            if (ins.opcode == System.Reflection.Emit.OpCodes.Call
                && ins.operand is System.Reflection.MethodInfo m)
                return m.IsStatic && m.ReturnType == typeof(int) && m.GetParameters().Length == 0;
            return false;
        }

        static string Describe(CodeInstruction ins)
        {
            if (TryConst(ins, out int value)) return value.ToString();
            if (ins.operand is System.Reflection.MemberInfo m)
                return m.DeclaringType?.Name + "." + m.Name;
            return ins.opcode.Name;
        }

        static bool TryConst(CodeInstruction ins, out int value)
        {
            value = 0;
            if (ins.opcode == System.Reflection.Emit.OpCodes.Ldc_I4 || ins.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_S)
            {
                // A null operand is not counted as a constant, so such an instruction is never
                // taken as the window.
                if (ins.operand == null) return false;
                value = Convert.ToInt32(ins.operand);
                return true;
            }
            // Ldc_I4_0 to Ldc_I4_8 sit in order, so the array index is the constant they load.
            for (int i = 0; i < Small.Length; i++)
                if (ins.opcode == Small[i]) { value = i; return true; }
            if (ins.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_M1) { value = -1; return true; }
            return false;
        }

        static readonly System.Reflection.Emit.OpCode[] Small =
        {
            System.Reflection.Emit.OpCodes.Ldc_I4_0, System.Reflection.Emit.OpCodes.Ldc_I4_1,
            System.Reflection.Emit.OpCodes.Ldc_I4_2, System.Reflection.Emit.OpCodes.Ldc_I4_3,
            System.Reflection.Emit.OpCodes.Ldc_I4_4, System.Reflection.Emit.OpCodes.Ldc_I4_5,
            System.Reflection.Emit.OpCodes.Ldc_I4_6, System.Reflection.Emit.OpCodes.Ldc_I4_7,
            System.Reflection.Emit.OpCodes.Ldc_I4_8,
        };

        static bool TryLoad(CodeInstruction ins, out int local)
        {
            return Local(ins, out local,
                System.Reflection.Emit.OpCodes.Ldloc, System.Reflection.Emit.OpCodes.Ldloc_S,
                System.Reflection.Emit.OpCodes.Ldloc_0, System.Reflection.Emit.OpCodes.Ldloc_1,
                System.Reflection.Emit.OpCodes.Ldloc_2, System.Reflection.Emit.OpCodes.Ldloc_3);
        }

        static bool TryStore(CodeInstruction ins, out int local)
        {
            return Local(ins, out local,
                System.Reflection.Emit.OpCodes.Stloc, System.Reflection.Emit.OpCodes.Stloc_S,
                System.Reflection.Emit.OpCodes.Stloc_0, System.Reflection.Emit.OpCodes.Stloc_1,
                System.Reflection.Emit.OpCodes.Stloc_2, System.Reflection.Emit.OpCodes.Stloc_3);
        }

        static bool Local(CodeInstruction ins, out int local,
            System.Reflection.Emit.OpCode full, System.Reflection.Emit.OpCode compact,
            System.Reflection.Emit.OpCode zero, System.Reflection.Emit.OpCode one,
            System.Reflection.Emit.OpCode two, System.Reflection.Emit.OpCode three)
        {
            local = -1;
            // The short forms carry no operand; the local number is in the opcode itself.
            if (ins.opcode == zero) local = 0;
            else if (ins.opcode == one) local = 1;
            else if (ins.opcode == two) local = 2;
            else if (ins.opcode == three) local = 3;
            else if (ins.opcode == full || ins.opcode == compact) local = Index(ins.operand);
            return local >= 0;
        }

        static int Index(object operand)
        {
            // Harmony may hold a local as LocalVariableInfo or as a plain number, depending on how
            // it was produced.
            if (operand is System.Reflection.LocalVariableInfo local) return local.LocalIndex;
            if (operand is int i) return i;
            if (operand is short s) return s;
            if (operand is byte b) return b;
            // Any other operand gives -1, which Local treats as no match.
            return -1;
        }
    }

    internal static class SpawnCost
    {
        // Exponential moving average, milliseconds per created object; 0.2 is the
        // starting estimate until objects have been measured.
        static readonly System.Reflection.FieldInfo Instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        static double _msPerObject = 0.2;
        static long _startedAt;
        static int _countBefore;

        public static double MsPerObject { get { return _msPerObject; } }

        public static void Begin(ZNetScene scene)
        {
            // Leaving _startedAt untouched when the field is missing makes End skip the
            // measurement.
            if (scene == null || Instances == null) return;
            _countBefore = Count(scene);
            _startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public static void End(ZNetScene scene)
        {
            // A zero start means Begin did not run or End already consumed it, so unpaired calls
            // are ignored.
            if (scene == null || _startedAt == 0) return;
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - _startedAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Cleared before anything else, so a second End without a new Begin measures nothing.
            _startedAt = 0;
            int created = Count(scene) - _countBefore;
            // The count can shrink when objects are destroyed in the same call; the probe gets 0,
            // and the average is left alone.
            LoadProbe.ObjectsCreated(Math.Max(0, created), ms);
            if (created <= 0) return;
            double each = ms / created;
            // New samples weigh 20%; starting at 0.2 ms, one pass of 1.0 ms per object moves it to
            // 0.2*0.8 + 1.0*0.2 = 0.36 ms. The floor of 0.01 ms keeps the limit divisions bounded.
            _msPerObject = Math.Max(0.01, _msPerObject * 0.8 + each * 0.2);
        }

        internal static int Count(ZNetScene scene)
        {
            System.Collections.ICollection instances = Instances.GetValue(scene) as System.Collections.ICollection;
            return instances == null ? 0 : instances.Count;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    internal static class Patch_ZNetScene_MeasureCreation
    {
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

        public static bool AreaGate(ZoneSystem zones)
        {
            // While loading with the sector guard in place, the area gate stays open and
            // each sector is held back by ZoneGate instead.
            if (LoadMode.Active && ZoneGuarded)
                return true;
            // A missing ZoneSystem reads as not loaded, so creation waits.
            return zones != null && zones.IsActiveAreaLoaded();
        }

        // The vanilla readiness check; while loading, the sector must also be loaded.
        public static bool ZoneGate(ZoneSystem zones, Vector2s sector, ZDO.ObjectType type)
        {
            if (zones == null)
                return false;
            if (!zones.IsZoneReadyForType(sector, type))
                return false;
            // The extra loaded check is what keeps sectors closed once AreaGate lets every pass
            // through during loading.
            if (LoadMode.Active && !zones.IsZoneLoaded(sector))
                return false;
            return true;
        }

        internal static bool LimitApplied { get; set; }
        internal static bool CatchUpApplied { get; set; }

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
            // Example: a 20 ms budget at 0.2 ms per object gives 100; at 0.01 ms it gives 2000.
            // The result never falls below the vanilla 100 nor exceeds 20000.
            LastLoadingLimit = Mathf.Clamp((int)(budget / each), 100, 20000);
            return LastLoadingLimit;
        }

        public static int LastLoadingLimit { get; private set; } = 100;

        // During the catch-up after loading, the pass limit follows the catch-up budget
        // divided by the measured cost per object, kept between the cap and the
        // vanilla limit.
        public static int PassLimit(int adaptive, int cap)
        {
            // Outside catch-up this returns exactly what the replaced Mathf.Max would have.
            int normal = Mathf.Max(adaptive, cap);
            if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value || LoadMode.Active || !TerrainRebuild.CatchingUp)
                return normal;
            double budget = Tuning.CatchUpBudgetMs;
            if (budget <= 0) return normal;
            double each = Math.Max(0.01, SpawnCost.MsPerObject);
            // Clamp puts cap as the minimum and normal as the maximum, so the catch-up limit never
            // exceeds the vanilla limit. Example: budget 5 ms at 0.5 ms gives 10, raised to cap if
            // cap is larger.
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
            System.Reflection.MethodInfo max = AccessTools.Method(typeof(Mathf), "Max", new Type[] { typeof(int), typeof(int) });
            System.Reflection.MethodInfo limit = AccessTools.Method(typeof(SpawnRush), "PassLimit");
            if (max == null || limit == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Mathf.Max(int,int) unavailable; catch-up limit disabled");
                return code;
            }
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == System.Reflection.Emit.OpCodes.Call || ins.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == max)
                    calls++;
            // Exactly one call is required; with none or several, the method is left as it is
            // rather than guessing which one sets the limit.
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one Mathf.Max(int,int) in CreateObjectsSorted, found " + calls + "; catch-up limit disabled");
                return code;
            }
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != System.Reflection.Emit.OpCodes.Call && ins.opcode != System.Reflection.Emit.OpCodes.Callvirt)
                    continue;
                if (ins.operand as System.Reflection.MethodInfo != max)
                    continue;
                // The replacement is static, so a callvirt is turned into a call; PassLimit takes
                // the same two ints and returns an int, so the stack stays balanced.
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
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
            System.Reflection.MethodInfo original = AccessTools.Method(typeof(ZoneSystem), "IsActiveAreaLoaded");
            System.Reflection.MethodInfo replacement = AccessTools.Method(typeof(SpawnRush), "AreaGate");
            if (original == null || replacement == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] IsActiveAreaLoaded unavailable; active-area gate unchanged");
                return code;
            }
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == System.Reflection.Emit.OpCodes.Callvirt || ins.opcode == System.Reflection.Emit.OpCodes.Call)
                    && ins.operand as System.Reflection.MethodInfo == original)
                    calls++;
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one IsActiveAreaLoaded call in CreateObjectsSorted, found " + calls + "; active-area gate unchanged");
                return code;
            }
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != System.Reflection.Emit.OpCodes.Callvirt && ins.opcode != System.Reflection.Emit.OpCodes.Call)
                    continue;
                if (ins.operand as System.Reflection.MethodInfo != original)
                    continue;
                // AreaGate is static and takes the ZoneSystem instance as its first argument,
                // which is what was on the stack for the instance call.
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = replacement;
                break;
            }

            // The per-sector readiness check is replaced as well; only then does the
            // area gate open while loading.
            bool guarded = GuardZoneCheck(code);
            // Set even when false, so AreaGate never opens the area gate unless every sector goes
            // through ZoneGate.
            SpawnRush.ZoneGuarded = guarded;
            if (!guarded)
                FrameBudgetPlugin.Log.LogError("[portal] sector guard unavailable; active-area gate remains unchanged");
            return code;
        }

        static bool GuardZoneCheck(List<CodeInstruction> code)
        {
            System.Reflection.MethodInfo original = AccessTools.Method(typeof(ZoneSystem), "IsZoneReadyForType");
            System.Reflection.MethodInfo replacement = AccessTools.Method(typeof(SpawnRush), "ZoneGate");
            if (original == null || replacement == null)
                return false;
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == System.Reflection.Emit.OpCodes.Callvirt || ins.opcode == System.Reflection.Emit.OpCodes.Call)
                    && ins.operand as System.Reflection.MethodInfo == original)
                    calls++;
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one IsZoneReadyForType call in CreateObjectsSorted, found " + calls);
                return false;
            }
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != System.Reflection.Emit.OpCodes.Callvirt && ins.opcode != System.Reflection.Emit.OpCodes.Call)
                    continue;
                if (ins.operand as System.Reflection.MethodInfo != original)
                    continue;
                // ZoneGate takes the instance followed by the same two arguments as
                // IsZoneReadyForType.
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = replacement;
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
            System.Reflection.MethodInfo provider = AccessTools.Method(typeof(SpawnRush), "LoadingScreenLimit");

            // The loading limit is expected to be the only literal 100 in CreateObjects.
            int found = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == System.Reflection.Emit.OpCodes.Ldc_I4 || ins.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_S)
                    && ins.operand != null
                    && Convert.ToInt32(ins.operand) == 100)
                    found++;
            // Any count other than one leaves the method unchanged, as another 100 could be a
            // different quantity.
            if (found != 1 || provider == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one loading limit of 100 in CreateObjects, found " + found + "; limit unchanged");
                return code;
            }

            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != System.Reflection.Emit.OpCodes.Ldc_I4 && ins.opcode != System.Reflection.Emit.OpCodes.Ldc_I4_S)
                    continue;
                if (ins.operand == null || Convert.ToInt32(ins.operand) != 100)
                    continue;
                // The static call with no arguments pushes an int just as the literal did.
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = provider;
                break;
            }
            SpawnRush.LimitApplied = true;
            return code;
        }
    }

    // Holds back the support check of a recently created piece while objects in its
    // sector or a neighbouring one are still waiting to be created, for at most two
    // minutes after the piece was created.
    internal static class StructureGuard
    {
        const float MaxHold = 120f;

        // WearNTear.m_createTime and ZNetScene.m_tempCurrentObjects2 are private; if
        // either is missing the guard is unavailable.
        static readonly AccessTools.FieldRef<WearNTear, float> CreateTime = Field<WearNTear, float>("m_createTime");
        static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Pending = Field<ZNetScene, List<ZDO>>("m_tempCurrentObjects2");
        static readonly HashSet<int> PendingSectors = new HashSet<int>();
        static int _collectedFrame = -1;

        // Null rather than a throw, so a missing field degrades to "Available = false"
        // instead of taking the whole type down with a TypeInitializationException.
        static AccessTools.FieldRef<TObject, TField> Field<TObject, TField>(string name)
        {
            try { return AccessTools.FieldRefAccess<TObject, TField>(name); }
            catch (Exception) { return null; }
        }

        internal static bool Available { get { return CreateTime != null && Pending != null; } }
        public static int Held { get; private set; }

        // Neighbouring sectors count: a support standing in the next sector over and
        // pending as well still belongs to a build that has not finished.
        internal static bool MayCheck(WearNTear piece, float time)
        {
            if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value || ZNetScene.instance == null)
                return true;
            // A negative creation time is treated as unknown and never holds the check.
            float created = CreateTime(piece);
            if (created < 0f)
                return true;
            // Beyond MaxHold seconds the check always runs, so a piece cannot be held indefinitely
            // by a sector that never finishes loading.
            if (time - created > MaxHold)
                return true;
            Collect();
            // Collect runs at most once per frame, so all pieces checked in the same frame share
            // one pass over the pending list.
            if (PendingSectors.Count == 0)
                return true;
            Vector2s sector = ZoneSystem.GetZone(piece.transform.position);
            // The 3 by 3 block around the piece's sector is tested.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (PendingSectors.Contains(Key(sector.x + dx, sector.y + dy)))
                    {
                        Held++;
                        return false;
                    }
            return true;
        }

        static int Key(int x, int y)
        {
            // The x is shifted into the high bits and y masked to 16 bits, so sectors with
            // coordinates inside the signed 16-bit range get distinct keys. Example: (1, -1) gives
            // 0x1FFFF.
            return (x << 16) ^ (y & 0xffff);
        }

        static void Collect()
        {
            if (_collectedFrame == Time.frameCount)
                return;
            _collectedFrame = Time.frameCount;
            PendingSectors.Clear();
            ZNetScene scene = ZNetScene.instance;
            List<ZDO> pending = Pending(scene);
            if (pending == null)
                return;
            foreach (ZDO zdo in pending)
            {
                // Already-created objects and those with no known prefab do not hold a sector
                // back.
                if (zdo == null || zdo.Created || scene.GetPrefab(zdo.GetPrefab()) == null)
                    continue;
                Vector2s sector = zdo.GetSector();
                PendingSectors.Add(Key(sector.x, sector.y));
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "ShouldUpdate")]
    internal static class Patch_WearNTear_ShouldUpdate_Guard
    {
        static bool Prepare()
        {
            if (!StructureGuard.Available)
                FrameBudgetPlugin.Log.LogError("[portal] WearNTear.m_createTime or ZNetScene.m_tempCurrentObjects2 unavailable; structure guard disabled");
            return StructureGuard.Available;
        }

        static void Postfix(WearNTear __instance, float __0, ref bool __result)
        {
            // The postfix only turns a true into false; it never lets an update run that vanilla
            // skipped.
            if (__result && !StructureGuard.MayCheck(__instance, __0))
                __result = false;
        }
    }

    // The teleport cooldown compared in TeleportTo is a flat 2 s; it is replaced by
    // TeleportCooldown.Seconds.
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class Patch_Player_TeleportTo_Cooldown
    {
        // Every 2 s loaded right after m_teleportCooldown is replaced; exactly one such
        // comparison is expected.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(Player), "m_teleportCooldown");
            System.Reflection.MethodInfo seconds = AccessTools.Method(typeof(TeleportCooldown), "Seconds");
            if (field == null || seconds == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Player.m_teleportCooldown unavailable; cooldown unchanged");
                return code;
            }
            int found = 0;
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (code[i].opcode != System.Reflection.Emit.OpCodes.Ldfld) continue;
                if (code[i].operand as System.Reflection.FieldInfo != field) continue;
                CodeInstruction limit = code[i + 1];
                // The 2 s constant must follow the field load directly, which is the shape of a
                // comparison against the cooldown.
                if (limit.opcode != System.Reflection.Emit.OpCodes.Ldc_R4) continue;
                if (!(limit.operand is float)) continue;
                float value = (float)limit.operand;
                // Approximately accepts a float that is close to but not exactly 2.
                if (!Mathf.Approximately(value, 2f)) continue;
                limit.opcode = System.Reflection.Emit.OpCodes.Call;
                limit.operand = seconds;
                found++;
            }
            // With a count other than one, the replacements already made remain, so the method can
            // still be changed; only Applied stays false.
            if (found != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one cooldown comparison in TeleportTo, found " + found + "; cooldown may be unchanged");
                return code;
            }
            TeleportCooldown.Applied = true;
            return code;
        }
    }

    internal static class TeleportCooldown
    {
        const float Vanilla = 2f;
        internal static bool Applied { get; set; }

        // The configured cooldown, kept between 0.1 s and the vanilla 2 s.
        public static float Seconds()
        {
            if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value)
                return Vanilla;
            // A configured value below 0.1 or above 2 is clamped, so the cooldown is never made
            // longer than vanilla.
            return Mathf.Clamp(FrameBudgetPlugin.Cfg.PortalCooldown.Value, 0.1f, Vanilla);
        }
    }

    // UpdateTeleport waits a flat 2 s before moving the player, and a distant teleport until
    // 8 s, and gives up on a missing floor at once unless the teleport is distant. The
    // two waits become TeleportGates.FloorGrace and DistantGate, and the read of
    // m_distantTeleport in the give-up test after the floor search becomes KeepWaiting.
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class Patch_Player_UpdateTeleport_Gates
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            Gate(code, TeleportGates.VanillaFloorGate, "FloorGrace", "floor gate");
            Gate(code, TeleportGates.VanillaDistantGate, "DistantGate", "distant gate");
            GuardAbort(code);
            return code;
        }

        // Each gate is replaced only where its literal appears exactly once.
        static void Gate(List<CodeInstruction> code, float value, string hookName, string what)
        {
            int found = TeleportGates.Count(code, value);
            if (found != 1 || !TeleportGates.Replace(code, value, hookName))
                FrameBudgetPlugin.Log.LogError("[portal] expected one " + value + " s " + what + " in UpdateTeleport, found " + found + "; " + what + " unchanged");
        }

        static void GuardAbort(List<CodeInstruction> code)
        {
            System.Reflection.FieldInfo distant = AccessTools.Field(typeof(Player), "m_distantTeleport");
            System.Reflection.MethodInfo keepWaiting = AccessTools.Method(typeof(TeleportGates), "KeepWaiting");
            System.Reflection.MethodInfo findFloor = AccessTools.Method(typeof(ZoneSystem), "FindFloor");
            System.Reflection.MethodInfo floorReady = AccessTools.Method(typeof(ArrivalFloor), "FloorReady");
            if (distant == null || keepWaiting == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Player.m_distantTeleport unavailable; give-up test unchanged");
                return;
            }
            // The floor search is FindFloor, or FloorReady once the arrival floor patch has
            // replaced it; only reads after it belong to the give-up test.
            int floor = code.FindIndex(ins => (ins.opcode == System.Reflection.Emit.OpCodes.Call || ins.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                && (ins.operand as System.Reflection.MethodInfo == findFloor || ins.operand as System.Reflection.MethodInfo == floorReady));
            List<CodeInstruction> reads = new List<CodeInstruction>();
            for (int i = floor + 1; floor >= 0 && i < code.Count; i++)
                if (code[i].opcode == System.Reflection.Emit.OpCodes.Ldfld && code[i].operand as System.Reflection.FieldInfo == distant)
                    reads.Add(code[i]);
            if (reads.Count != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one m_distantTeleport read after the floor search in UpdateTeleport, found " + reads.Count + "; give-up test unchanged");
                return;
            }
            // KeepWaiting takes the player the field was read from, which is already on the stack.
            reads[0].opcode = System.Reflection.Emit.OpCodes.Call;
            reads[0].operand = keepWaiting;
            TeleportGates.AbortGuarded = true;
        }
    }

    internal static class TeleportGates
    {
        internal const float VanillaFloorGate = 2.0f;
        internal const float VanillaDistantGate = 8.0f;

        static bool Enabled { get { return FrameBudgetPlugin.Cfg != null && FrameBudgetPlugin.Cfg.Enabled.Value; } }

        internal static bool AbortGuarded { get; set; }

        public static float FloorGrace()
        {
            if (!Enabled) return VanillaFloorGate;
            // No grace while the distant reading is active; otherwise at least the
            // dungeon fade, and the configured grace unless an abort has been guarded.
            if (LoadMode.ReadDistantNow()) return 0f;
            // DungeonFade.Seconds acts as the lower bound even when the grace is dropped.
            return Mathf.Max(DungeonFade.Seconds, AbortGuarded ? 0f : Tuning.FloorGrace);
        }

        // Keeps waiting while the distant reading is active, or while the remaining
        // timer is within the floor grace plus the dungeon fade.
        public static bool KeepWaiting(Player player)
        {
            bool distant = LoadMode.ReadDistantNow();
            if (distant || !Enabled)
                return distant;
            float remaining = LoadMode.ReadTimerNow(player);
            // A negative remaining time stops the waiting.
            if (remaining < 0f)
                return false;
            return remaining <= Tuning.FloorGrace + DungeonFade.Seconds;
        }

        // Zero once the arrival floor patch is in place; otherwise the vanilla wait.
        public static float DistantGate()
        {
            if (!Enabled || !ArrivalFloor.Applied)
                return VanillaDistantGate;
            return 0f;
        }

        internal static int Count(List<CodeInstruction> code, float value)
        {
            int found = 0;
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != System.Reflection.Emit.OpCodes.Ldc_R4) continue;
                if (!(ins.operand is float)) continue;
                float operand = (float)ins.operand;
                // Exact float equality is used, unlike the cooldown patch, so only the literal
                // value is counted.
                if (operand == value) found++;
            }
            return found;
        }

        internal static bool Replace(List<CodeInstruction> code, float value, string hookName)
        {
            System.Reflection.MethodInfo hook = AccessTools.Method(typeof(TeleportGates), hookName);
            // A hook name that is not found changes nothing and returns false.
            if (hook == null) return false;
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != System.Reflection.Emit.OpCodes.Ldc_R4) continue;
                if (!(ins.operand is float)) continue;
                float operand = (float)ins.operand;
                // Only the first match is replaced; callers that need exactly one use Count first.
                if (operand != value) continue;
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = hook;
                return true;
            }
            return false;
        }
    }
}
