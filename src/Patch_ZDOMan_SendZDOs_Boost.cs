/*
 * Raises the per-peer send window in ZDOMan.SendZDOs by rewriting its IL so that the window value
 * passes through SendBoost.Budget together with the peer being sent to. The transpiler first finds
 * the local that stores the GetSendQueueSize result. It then uses that local to find the
 * subtraction that forms the round budget and, if there is one, the comparison that gates the
 * round. The helpers below recognise window values, int constants, and local loads and stores in
 * their several IL encodings. If the peer parameter, the hook or the budget subtraction cannot be
 * found, the method is returned untouched and SendBoost.Applied is not set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimFrameBudget
{
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class Patch_ZDOMan_SendZDOs_Boost
    {
        // The send window (10,240 in vanilla) is used twice in SendZDOs: as the value the
        // send queue size is subtracted from, and as the threshold the queue is compared
        // against. Both are passed through SendBoost.Budget together with the peer.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Copied into a list so sites can be found by index and instructions inserted after
            // them.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo budget = AccessTools.Method(typeof(SendBoost), "Budget");
            int peerIndex = PeerArgument(original);
            // All three are needed to emit the inserted call, so without any one of them no site
            // is rewritten.
            if (budget == null || SendBoost.PeerOf == null || peerIndex < 0)
            {
                FrameBudgetPlugin.Log.LogError("[portal] SendZDOs peer or send budget hook unavailable; send boost disabled");
                return code;
            }

            // This may be -1. BudgetSite then requires a single matching subtraction instead, and
            // GateSite is skipped below.
            int queueLocal = QueueLocal(code);
            int budgetSite = BudgetSite(code, queueLocal);
            if (budgetSite < 0)
            {
                FrameBudgetPlugin.Log.LogError("[portal] the round budget in SendZDOs is not a plain value minus the send queue size; another mod has rewritten the method; send boost disabled");
                return code;
            }
            int gateSite = queueLocal < 0 ? -1 : GateSite(code, queueLocal);

            string budgetName = Describe(code[budgetSite]);
            List<int> sites = new List<int> { budgetSite };
            if (gateSite >= 0) sites.Add(gateSite);
            // Sites are sorted and patched from the highest index down, so inserting two
            // instructions after a later site never shifts the index of an earlier site still to
            // be patched.
            sites.Sort();
            for (int i = sites.Count - 1; i >= 0; i--)
            {
                // The call is inserted right after the window value. The stack then holds the
                // window value and the peer, and the call's result takes the window value's place
                // before the queue local is loaded. With the peer at argument 1, ldc.i4 10240,
                // ldloc.2, sub becomes ldc.i4 10240, ldarg.1, call Budget, ldloc.2, sub.
                int after = sites[i] + 1;
                code.InsertRange(after, new CodeInstruction[]
                {
                    LoadArgument(peerIndex),
                    new CodeInstruction(OpCodes.Call, budget),
                });
            }

            // A missing gate only warns, because the budget site has already been rewritten. A
            // window that is not the vanilla constant, such as a field or getter described as
            // Type.Name, is only reported for information.
            if (gateSite < 0)
                FrameBudgetPlugin.Log.LogWarning("[portal] send boost raises the round budget of " + budgetName +
                    " only: the round threshold in SendZDOs is not a comparison against a plain value; another mod has changed it");
            else if (budgetName != SendBoost.Vanilla.ToString())
                FrameBudgetPlugin.Log.LogInfo("[portal] send window is " + budgetName + ", not the vanilla " +
                    SendBoost.Vanilla + "; send boost multiplies what is there");
            // Set whenever the budget site was rewritten, with or without the gate.
            SendBoost.Applied = true;
            return code;
        }

        // The local the result of GetSendQueueSize is stored into, or -1 when it is not
        // stored right after the call.
        static int QueueLocal(List<CodeInstruction> code)
        {
            // Only a store in the very next instruction counts. A result kept on the stack or
            // stored later leaves the queue local unknown.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Callvirt && code[i].opcode != OpCodes.Call)
                    continue;
                MethodInfo m = code[i].operand as MethodInfo;
                if (m == null || m.Name != "GetSendQueueSize")
                    continue;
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
            // The bound i + 2 keeps the three-instruction pattern of window, local load and sub
            // inside the list.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!IsWindow(code[i]) || !TryLoad(code[i + 1], out int local))
                    continue;
                if (queue >= 0 && local != queue)
                    continue;
                if (code[i + 2].opcode != OpCodes.Sub && code[i + 2].opcode != OpCodes.Sub_Ovf)
                    continue;
                spends++;
                if (first < 0) first = i;
            }
            // Without a known queue local, zero or several window-minus-local subtractions are
            // ambiguous, so none is chosen. With a known local, the first match wins even if more
            // follow.
            if (queue < 0 && spends != 1)
                return -1;
            return first;
        }

        // The queue local loaded and compared against the window value; returns the index
        // of the window value.
        static int GateSite(List<CodeInstruction> code, int queue)
        {
            // The pattern is queue local, then window value, then a branch or compare opcode, so
            // only comparisons written with the queue size first are found.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!TryLoad(code[i], out int local))
                    continue;
                if (local != queue)
                    continue;
                if (!IsWindow(code[i + 1]))
                    continue;
                foreach (OpCode cmp in Compares)
                    if (code[i + 2].opcode == cmp)
                        return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// Ordered comparison branches in short and long, signed and unsigned forms, plus cgt and
        /// clt for comparisons whose result is kept as a value. Equality branches are not included.
        /// </summary>
        static readonly OpCode[] Compares = { OpCodes.Ble, OpCodes.Ble_S, OpCodes.Ble_Un, OpCodes.Ble_Un_S, OpCodes.Bgt, OpCodes.Bgt_S, OpCodes.Bgt_Un, OpCodes.Bgt_Un_S, OpCodes.Bge, OpCodes.Bge_S, OpCodes.Bge_Un, OpCodes.Bge_Un_S, OpCodes.Blt, OpCodes.Blt_S, OpCodes.Blt_Un, OpCodes.Blt_Un_S, OpCodes.Cgt, OpCodes.Cgt_Un, OpCodes.Clt, OpCodes.Clt_Un };

        // IL argument index of the ZDOPeer parameter, counting the instance for instance
        // methods; -1 when there is none.
        static int PeerArgument(MethodBase method)
        {
            // ZDOPeer is looked up by name as a nested type of ZDOMan.
            Type peer = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            if (method == null || peer == null)
                return -1;
            // For an instance method whose first declared parameter is the peer, Position 0
            // becomes IL argument 1, because argument 0 is the instance.
            foreach (ParameterInfo p in method.GetParameters())
                if (p.ParameterType == peer)
                    return p.Position + (method.IsStatic ? 0 : 1);
            return -1;
        }

        static CodeInstruction LoadArgument(int index)
        {
            // Indices 0 to 3 use the operand-free ldarg forms, and anything higher uses ldarg.s
            // with a byte operand.
            switch (index)
            {
                case 0: return new CodeInstruction(OpCodes.Ldarg_0);
                case 1: return new CodeInstruction(OpCodes.Ldarg_1);
                case 2: return new CodeInstruction(OpCodes.Ldarg_2);
                case 3: return new CodeInstruction(OpCodes.Ldarg_3);
                default: return new CodeInstruction(OpCodes.Ldarg_S, (byte)index);
            }
        }

        // An int constant, a static int field or a parameterless static int method.
        // Any other shape is not treated as the window.
        static bool IsWindow(CodeInstruction ins)
        {
            if (TryConst(ins, out int value)) return true;
            if (ins.opcode == OpCodes.Ldsfld)
                return (ins.operand as FieldInfo)?.FieldType == typeof(int);
            // Only call is accepted, not callvirt. Together with IsStatic, this matches a static
            // getter or method that takes no arguments.
            if (ins.opcode == OpCodes.Call
                && ins.operand is MethodInfo m)
                return m.IsStatic && m.ReturnType == typeof(int) && m.GetParameters().Length == 0;
            return false;
        }

        static string Describe(CodeInstruction ins)
        {
            // Constants are written in decimal so the caller can compare them with
            // SendBoost.Vanilla as text. Members are written as DeclaringType.Name, and anything
            // else by its opcode name.
            if (TryConst(ins, out int value)) return value.ToString();
            if (ins.operand is MemberInfo m)
                return m.DeclaringType?.Name + "." + m.Name;
            return ins.opcode.Name;
        }

        static bool TryConst(CodeInstruction ins, out int value)
        {
            value = 0;
            // ldc.i4.s carries an sbyte operand and ldc.i4 an int; Convert.ToInt32 accepts both.
            if (ins.opcode == OpCodes.Ldc_I4 || ins.opcode == OpCodes.Ldc_I4_S)
            {
                if (ins.operand == null) return false;
                value = Convert.ToInt32(ins.operand);
                return true;
            }
            // The short forms carry no operand, so the position in Small is the value: Ldc_I4_5
            // yields 5.
            for (int i = 0; i < Small.Length; i++)
                if (ins.opcode == Small[i]) { value = i; return true; }
            if (ins.opcode == OpCodes.Ldc_I4_M1) { value = -1; return true; }
            return false;
        }

        static readonly OpCode[] Small =
        {
            OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1,
            OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3,
            OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5,
            OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7,
            OpCodes.Ldc_I4_8,
        };

        static bool TryLoad(CodeInstruction ins, out int local)
        {
            return Local(ins, out local,
                OpCodes.Ldloc, OpCodes.Ldloc_S,
                OpCodes.Ldloc_0, OpCodes.Ldloc_1,
                OpCodes.Ldloc_2, OpCodes.Ldloc_3);
        }

        static bool TryStore(CodeInstruction ins, out int local)
        {
            return Local(ins, out local,
                OpCodes.Stloc, OpCodes.Stloc_S,
                OpCodes.Stloc_0, OpCodes.Stloc_1,
                OpCodes.Stloc_2, OpCodes.Stloc_3);
        }

        static bool Local(CodeInstruction ins, out int local,
            OpCode full, OpCode compact,
            OpCode zero, OpCode one,
            OpCode two, OpCode three)
        {
            // Starts at -1 so that an unmatched opcode, or an operand Index cannot read, returns
            // false.
            local = -1;
            if (ins.opcode == zero) local = 0;
            else if (ins.opcode == one) local = 1;
            else if (ins.opcode == two) local = 2;
            else if (ins.opcode == three) local = 3;
            else if (ins.opcode == full || ins.opcode == compact) local = Index(ins.operand);
            return local >= 0;
        }

        static int Index(object operand)
        {
            // The operand may be a LocalBuilder, which derives from LocalVariableInfo, or a raw
            // index as int, short or byte. Anything else gives -1.
            if (operand is LocalVariableInfo local) return local.LocalIndex;
            if (operand is int i) return i;
            if (operand is short s) return s;
            if (operand is byte b) return b;
            return -1;
        }
    }
}
