using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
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
            FieldInfo field = AccessTools.Field(typeof(Player), "m_teleportCooldown");
            MethodInfo seconds = AccessTools.Method(typeof(TeleportCooldown), "Seconds");
            if (field == null || seconds == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Player.m_teleportCooldown unavailable; cooldown unchanged");
                return code;
            }
            int found = 0;
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld) continue;
                if (code[i].operand as FieldInfo != field) continue;
                CodeInstruction limit = code[i + 1];
                // The 2 s constant must follow the field load directly, which is the shape of a
                // comparison against the cooldown.
                if (limit.opcode != OpCodes.Ldc_R4) continue;
                if (!(limit.operand is float)) continue;
                float value = (float)limit.operand;
                // Approximately accepts a float that is close to but not exactly 2.
                if (!Mathf.Approximately(value, TeleportCooldown.Vanilla)) continue;
                limit.opcode = OpCodes.Call;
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
        internal const float Vanilla = 2f;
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
            FieldInfo distant = AccessTools.Field(typeof(Player), "m_distantTeleport");
            MethodInfo keepWaiting = AccessTools.Method(typeof(TeleportGates), "KeepWaiting");
            MethodInfo findFloor = AccessTools.Method(typeof(ZoneSystem), "FindFloor");
            MethodInfo floorReady = AccessTools.Method(typeof(ArrivalFloor), "FloorReady");
            if (distant == null || keepWaiting == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] Player.m_distantTeleport unavailable; give-up test unchanged");
                return;
            }
            // The floor search is FindFloor, or FloorReady once the arrival floor patch has
            // replaced it; only reads after it belong to the give-up test.
            int floor = code.FindIndex(ins => (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                && (ins.operand as MethodInfo == findFloor || ins.operand as MethodInfo == floorReady));
            List<CodeInstruction> reads = new List<CodeInstruction>();
            for (int i = floor + 1; floor >= 0 && i < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldfld && code[i].operand as FieldInfo == distant)
                    reads.Add(code[i]);
            if (reads.Count != 1)
            {
                FrameBudgetPlugin.Log.LogError("[portal] expected one m_distantTeleport read after the floor search in UpdateTeleport, found " + reads.Count + "; give-up test unchanged");
                return;
            }
            // KeepWaiting takes the player the field was read from, which is already on the stack.
            reads[0].opcode = OpCodes.Call;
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
                if (ins.opcode != OpCodes.Ldc_R4) continue;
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
            MethodInfo hook = AccessTools.Method(typeof(TeleportGates), hookName);
            // A hook name that is not found changes nothing and returns false.
            if (hook == null) return false;
            foreach (CodeInstruction ins in code)
            {
                if (ins.opcode != OpCodes.Ldc_R4) continue;
                if (!(ins.operand is float)) continue;
                float operand = (float)ins.operand;
                // Only the first match is replaced; callers that need exactly one use Count first.
                if (operand != value) continue;
                ins.opcode = OpCodes.Call;
                ins.operand = hook;
                return true;
            }
            return false;
        }
    }
}
