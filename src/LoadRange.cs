using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace ValheimFrameBudget;

// Zone streaming around a portal. While a portal load runs, objects are
// streamed for the smallest simulation distance instead of the synced one.
static class LoadRange
{
    // How often CreateDestroyObjects got the narrow range, for the probe's numbers.
    public static int Narrowed { get; private set; }

    // A destination already in the loaded area keeps it: every object the
    // player has walked from would otherwise come up again.
    private static bool AlreadyLoaded(SimulationDistance actual)
    {
        if (!LoadMode.HasFrom) return false;
        var from = ZoneSystem.GetZone(LoadMode.From);
        var to = ZoneSystem.GetZone(LoadMode.Target);
        // The near distance less one is the radius in zones around the player's starting zone that
        // is treated as already loaded.
        var actualNear = actual.NearSimulationDistance - 1;
        // A near distance of 0 gives -1, which means nothing counts as loaded.
        if (actualNear < 0) return false;
        // Chebyshev distance: with near 3, a jump of 2 zones in x and 1 in y stays inside and
        // keeps the synced range.
        return Math.Abs(to.x - from.x) <= actualNear && Math.Abs(to.y - from.y) <= actualNear;
    }

    // Jumps whose destination was already inside the loaded area.
    public static int Skipped { get; private set; }

    private static bool Enabled =>
        FrameBudgetPlugin.Cfg != null
        && FrameBudgetPlugin.Cfg.Enabled.Value
        && FrameBudgetPlugin.Cfg.PortalNarrowRange.Value;

    public static SimulationDistance ForStreaming(ZNet net)
    {
        var synced = net.GetSyncedSimulationDistance();
        if (!Enabled || !LoadMode.Active) return synced;

        if (AlreadyLoaded(synced))
        {
            // Counted once a jump: this runs every frame of the load.
            if (LoadMode.JustStarted) Skipped++;
            return synced;
        }

        var narrow = SimulationDistance.GetSimulationDistance(0);
        // If the smallest preset is no narrower than the synced one, there is nothing to gain, and
        // the synced value is kept without counting a narrowing.
        if (narrow.NearSimulationDistance >= synced.NearSimulationDistance) return synced;
        Narrowed++;
        return narrow;
    }
}

// CreateDestroyObjects asks ZNet for the synced simulation distance once; that
// call is redirected to LoadRange.ForStreaming, and the call count is checked
// before anything is replaced.
[HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
static class Patch_ZNetScene_CreateDestroyObjects_Range
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var original = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetSyncedSimulationDistance));
        var replacement = AccessTools.Method(typeof(LoadRange), nameof(LoadRange.ForStreaming));
        if (original == null || replacement == null)
        {
            FrameBudgetPlugin.Log.LogError("[portal] GetSyncedSimulationDistance unavailable; narrow range disabled");
            return code;
        }
        var calls = 0;
        foreach (var c in code)
            if ((c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && c.operand as MethodInfo == original)
                calls++;
        // Zero calls or more than one make the rewrite ambiguous, so the method is left untouched.
        if (calls != 1)
        {
            FrameBudgetPlugin.Log.LogError(
                $"[portal] expected one GetSyncedSimulationDistance call in CreateDestroyObjects, found {calls}; narrow range disabled");
            return code;
        }
        foreach (var c in code)
            if ((c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt)
                && c.operand as MethodInfo == original)
            {
                // The replacement is static and takes the ZNet as its argument, so the receiver
                // already on the stack becomes that argument. It has to be a plain call.
                c.opcode = OpCodes.Call;
                c.operand = replacement;
                // Only the one counted call is replaced.
                break;
            }
        return code;
    }
}
