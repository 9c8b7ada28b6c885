using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Inside UpdateTeleport the game calls ZoneSystem.FindFloor once and
    /// waits for the answer before letting the player land. That call is
    /// replaced by FloorReady.
    ///
    /// Outside a distant teleport, or with the setting off, the game's answer
    /// stands unchanged. During a distant teleport, a floor that lies well
    /// below the target is held back until the objects known around the
    /// target have stopped arriving for a while and the area is ready. The
    /// hold is always capped below the game's own deadline.
    /// </summary>
    internal static class ArrivalFloor
    {
        /// <summary>
        /// The game gives up waiting for a floor after this many seconds of teleport; every hold
        /// here ends at least one second earlier.
        /// </summary>
        private const float VanillaDeadline = 15f;
        private const float NearRadius = 8f;

        private static bool _armed;
        private static Vector3 _point;
        private static float _since;
        private static float _lastCall;
        private static float _nextCountAt;
        private static float _grewAt;
        private static int _known;
        private static int _knownAtStart;
        private static bool _waiting;

        internal static bool Applied { get; set; }
        public static int Holds { get; private set; }

        private static BudgetConfig Cfg => FrameBudgetPlugin.Cfg;
        private static bool Enabled => Cfg != null && Cfg.Enabled.Value;

        public static bool FloorReady(ZoneSystem zones, Vector3 point, out float height)
        {
            height = 0f;
            if (zones == null)
                return false;

            bool found = zones.FindFloor(point, out height);
            // Both flags are cleared, so a hold cut short here is not counted in Holds.
            if (!Enabled || !LoadMode.ReadDistantNow())
            {
                _armed = false;
                _waiting = false;
                return found;
            }

            float now = Time.realtimeSinceStartup;
            // A new hold starts when none is armed, when calls stopped for over half a second (a
            // new teleport), or when the target moved by more than 0.1 units (0.01 is the squared
            // distance).
            if (!_armed || now - _lastCall > 0.5f || (point - _point).sqrMagnitude > 0.01f)
                Begin(point);
            // Recorded on every call, so a hold stays armed only while UpdateTeleport keeps asking
            // about the same point.
            _lastCall = now;

            if (!found)
                return false;

            // A floor close enough below the target is accepted at once.
            if (point.y - height <= Tuning.ArrivalMaxDrop)
            {
                Release();
                return true;
            }

            // Otherwise the floor is far below the target. Wait until the
            // objects known around the target have stopped arriving for a
            // while.
            if (now >= _nextCountAt)
            {
                // Counting walks the whole zone neighbourhood, so it runs at most five times a
                // second rather than every frame.
                _nextCountAt = now + 0.2f;
                int count = CountKnown(point);
                // Only growth restarts the quiet time; a count that falls leaves the high mark and
                // its time unchanged.
                if (count > _known)
                {
                    _known = count;
                    _grewAt = now;
                }
            }

            // Until anything has arrived near the target, the first wait
            // applies instead of the quiet time.
            float quiet = _known > _knownAtStart ? Tuning.ArrivalQuiet : Tuning.ArrivalFirstWait;
            // _grewAt starts at Begin, so with nothing arriving the first wait is measured from
            // the start of the hold.
            if (now - _grewAt >= quiet)
            {
                // ... but never before the area around the target is ready.
                if (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(point))
                {
                    Release();
                    return true;
                }
            }

            // Kept below the game's own deadline.
            float cap = Mathf.Clamp(Tuning.ArrivalFloorWait, 0f, VanillaDeadline - 1f);

            // Always bounded, by the hold's own time and by the teleport timer.
            float teleporting = LoadMode.ReadTimerNow(Player.m_localPlayer);
            // The timer reads -1 when it cannot be resolved, so then only the hold's own time
            // bounds the wait.
            if (now - _since > cap || teleporting > VanillaDeadline - 1f)
            {
                Release();
                return true;
            }

            // Marks the hold as having actually delayed a landing, so Release counts it once.
            _waiting = true;
            return false;
        }

        // Reused for the neighbourhood lookup, so counting allocates no list.
        private static readonly List<ZDO> _temp = new List<ZDO>();

        private static void Begin(Vector3 point)
        {
            _armed = true;
            _waiting = false;
            _point = point;
            _since = Time.realtimeSinceStartup;
            // The quiet time is measured from the start until something new arrives.
            _grewAt = _since;
            _nextCountAt = _since + 0.2f;
            _known = CountKnown(point);
            // The starting count is the baseline that decides whether anything has arrived yet.
            _knownAtStart = _known;
        }

        private static int CountKnown(Vector3 point)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null)
                return 0;
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(point), _temp);
            int count = 0;
            for (int i = 0; i < _temp.Count; i++)
            {
                // Only objects within 8 units of the target count; the neighbourhood lookup
                // returns whole zones.
                if ((_temp[i].GetPosition() - point).sqrMagnitude <= NearRadius * NearRadius)
                    count++;
            }
            return count;
        }

        private static void Release()
        {
            _armed = false;
            // Holds counts only holds that returned false at least once; an immediate acceptance
            // is not counted.
            if (!_waiting)
                return;
            _waiting = false;
            Holds++;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class Patch_Player_UpdateTeleport_Floor
    {
        // Replaces the single FindFloor call with FloorReady, which takes the
        // ZoneSystem instance as its first argument. Anything other than
        // exactly one such call leaves the method untouched.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            MethodInfo findFloor = AccessTools.Method(typeof(ZoneSystem), "FindFloor",
                new[] { typeof(Vector3), typeof(float).MakeByRefType() });
            MethodInfo floorReady = AccessTools.Method(typeof(ArrivalFloor), nameof(ArrivalFloor.FloorReady));
            if (findFloor == null || floorReady == null)
            {
                FrameBudgetPlugin.Log.LogError("[portal] ZoneSystem.FindFloor unavailable; arrival floor check disabled");
                return codes;
            }

            int calls = 0;
            foreach (CodeInstruction code in codes)
            {
                // Both call forms are matched, since FindFloor may be emitted either way.
                if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) &&
                    code.operand as MethodInfo == findFloor)
                    calls++;
            }
            // Zero or several matches mean the method is not the shape expected, so nothing is
            // rewritten and Applied stays false.
            if (calls != 1)
            {
                FrameBudgetPlugin.Log.LogError($"[portal] expected one FindFloor call in UpdateTeleport, found {calls}; arrival floor check disabled");
                return codes;
            }

            foreach (CodeInstruction code in codes)
            {
                if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) &&
                    code.operand as MethodInfo == findFloor)
                {
                    // FloorReady is static and takes the instance already on the stack as its
                    // first argument, so the call becomes a plain Call with the same stack layout.
                    code.opcode = OpCodes.Call;
                    code.operand = floorReady;
                    break;
                }
            }

            ArrivalFloor.Applied = true;
            return codes;
        }
    }
}
