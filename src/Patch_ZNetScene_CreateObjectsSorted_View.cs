namespace ValheimFrameBudget
{
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using HarmonyLib;

    // ZNetScene.CreateObjectsSorted weighs each ZDO through
    // ViewPriority.Weight instead of the plain Utils.DistanceSqr, and sorts
    // its list with ViewPriority.Sort instead of List<ZDO>.Sort. When the IL
    // does not have the expected shape, the method is left as it is.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    internal static class Patch_ZNetScene_CreateObjectsSorted_View
    {
        /// <summary>
        /// Every exit before the rewrite returns the list untouched, so the game keeps its own
        /// ordering.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var distance = AccessTools.Method(typeof(Utils), nameof(Utils.DistanceSqr));
            var weight = AccessTools.Method(typeof(ViewPriority), nameof(ViewPriority.Weight));
            if (distance == null || weight == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Utils.DistanceSqr unavailable; view priority disabled");
                return code;
            }

            // Verify the needle's shape before touching it: an IL change in
            // some future game version must degrade to vanilla, never splice
            // a weight push into a position load and unbalance the stack.
            int found = 0;
            // Counting first means a second match never leaves the list half rewritten.
            foreach (var ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && ins.operand as MethodInfo == distance)
                    found++;
            }
            if (found != 1)
            {
                FrameBudgetPlugin.Log.LogError($"[portal] expected one DistanceSqr call in CreateObjectsSorted, found {found}; view priority disabled");
                return code;
            }

            var getPosition = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetPosition));
            for (int i = 0; i < code.Count; i++)
            {
                var ins = code[i];
                if (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt) continue;
                if (ins.operand as MethodInfo != distance) continue;
                // The i < 2 guard keeps code[i - 2] in range before it is read.
                if (i < 2 || getPosition == null || (code[i - 1].opcode != OpCodes.Call && code[i - 1].opcode != OpCodes.Callvirt)
                    || code[i - 1].operand as MethodInfo != getPosition)
                {
                    FrameBudgetPlugin.Log.LogError("[portal] DistanceSqr in CreateObjectsSorted is not preceded by ZDO.GetPosition; view priority disabled");
                    return code;
                }

                // Index i - 2 is the instruction that put the ZDO on the stack for GetPosition;
                // only a side-effect-free load may be duplicated.
                var load = code[i - 2];
                if (!IsPlainLoad(load))
                {
                    FrameBudgetPlugin.Log.LogError("[portal] the ZDO before GetPosition in CreateObjectsSorted is not a plain load; view priority disabled");
                    return code;
                }

                // The copied load pushes the ZDO again after GetPosition has pushed its position,
                // so the stack holds position, ZDO for the two-argument Weight call that replaces
                // DistanceSqr. Reusing the original instruction object would move its labels.
                code.Insert(i, new CodeInstruction(load.opcode, load.operand));
                // Call instead of Callvirt because Weight is static.
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = weight;
                break;
            }

            // The sort is replaced even when the weight rewrite bailed out earlier, since each
            // half checks its own needle.
            return ReplaceSort(code);
        }

        // A load of a local or an argument, which can be repeated safely to
        // push the ZDO a second time.
        static bool IsPlainLoad(CodeInstruction ins)
        {
            var op = ins.opcode;
            // Field loads and calls are excluded because repeating them could read a different
            // value or run code twice.
            return op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3 || op == OpCodes.Ldloc_S
                || op == OpCodes.Ldloc || op == OpCodes.Ldarg_0 || op == OpCodes.Ldarg_1 || op == OpCodes.Ldarg_2 || op == OpCodes.Ldarg_3
                || op == OpCodes.Ldarg_S || op == OpCodes.Ldarg;
        }

        // Redirects the single List<ZDO>.Sort(Comparison<ZDO>) call to
        // ViewPriority.Sort.
        static List<CodeInstruction> ReplaceSort(List<CodeInstruction> code)
        {
            var sort = AccessTools.Method(typeof(List<ZDO>), nameof(List<ZDO>.Sort), new[] { typeof(System.Comparison<ZDO>) });
            var replacement = AccessTools.Method(typeof(ViewPriority), nameof(ViewPriority.Sort));
            if (sort == null || replacement == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] List<ZDO>.Sort unavailable; nature deferral disabled");
                return code;
            }

            int found = 0;
            foreach (var ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && ins.operand as MethodInfo == sort)
                    found++;
            }
            if (found != 1)
            {
                FrameBudgetPlugin.Log.LogError($"[portal] expected one Sort call in CreateObjectsSorted, found {found}; nature deferral disabled");
                return code;
            }

            // The count above proved exactly one match, so the first hit is the target.
            foreach (var ins in code)
            {
                if ((ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt) || ins.operand as MethodInfo != sort) continue;
                // The static replacement takes the list as its first argument, where the instance
                // call had it as the receiver, so the stack needs no change.
                ins.opcode = OpCodes.Call;
                ins.operand = replacement;
                break;
            }

            return code;
        }
    }
}
