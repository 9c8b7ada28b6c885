using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Shared read-only view of the local player's teleport, refreshed once
    /// per frame by Tick. Nothing here changes the teleport itself.
    /// </summary>
    internal static class LoadMode
    {
        public static bool Teleporting { get; private set; }

        /// <summary>A teleport is running and the setting is on.</summary>
        public static bool Active { get; private set; }
        public static bool IsDistant { get; private set; }

        /// <summary><see cref="IsDistant"/>, read now rather than as of the
        /// last Tick. False where the field could not be resolved or there is
        /// no local player.</summary>
        public static bool ReadDistantNow()
        {
            Player player = Player.m_localPlayer;
            return _distant != null && player != null && _distant(player);
        }

        /// <summary>Player.m_teleportTimer now, rather than as of the last
        /// Tick; -1 where it cannot be read.</summary>
        public static float ReadTimerNow(Player player)
        {
            if (_timer == null || player == null)
                return -1f;
            return _timer(player);
        }

        /// <summary>Where the teleport is sending the player.</summary>
        public static Vector3 Target { get; private set; }

        /// <summary>Where the teleport left from, when it is readable.</summary>
        public static Vector3 From { get; private set; }
        public static bool HasFrom { get; private set; }

        /// <summary>The teleport began this frame (setting on or off).</summary>
        public static bool JustStarted { get; private set; }

        /// <summary>The teleport ended this frame, one way or another.</summary>
        public static bool JustFinished { get; private set; }

        // AccessTools caches, which is what makes this safe to call every
        // frame. A failure is reported once and reads as "not teleporting",
        // which disables the features that depend on it without touching the
        // game.
        private static AccessTools.FieldRef<Player, Vector3> _targetPos;
        private static AccessTools.FieldRef<Player, Vector3> _fromPos;
        private static AccessTools.FieldRef<Player, bool> _distant;
        private static AccessTools.FieldRef<Player, float> _timer;
        private static bool _resolved;

        private static AccessTools.FieldRef<Player, T> TryField<T>(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<Player, T>(name);
            }
            catch (System.Exception ex)
            {
                FrameBudgetPlugin.Log.LogError($"[portal] Player.{name} unavailable: {ex.GetType().Name}");
                return null;
            }
        }

        public static void Tick()
        {
            if (!_resolved)
            {
                _resolved = true;
                _targetPos = TryField<Vector3>("m_teleportTargetPos");
                _fromPos = TryField<Vector3>("m_teleportFromPos");
                _distant = TryField<bool>("m_distantTeleport");
                _timer = TryField<float>("m_teleportTimer");
                if (_targetPos == null)
                    FrameBudgetPlugin.Log.LogError("[portal] Player.m_teleportTargetPos unavailable; portal acceleration disabled");
                if (_distant == null)
                    FrameBudgetPlugin.Log.LogError("[portal] Player.m_distantTeleport unavailable; floor grace applies to all teleports");
            }

            bool wasTeleporting = Teleporting;
            Player player = Player.m_localPlayer;
            // Without the target field, no teleport is ever seen, which disables every dependent
            // feature.
            bool now = player != null && _targetPos != null && player.IsTeleporting();

            JustStarted = now && !wasTeleporting;
            // Also fires when the player disappears mid-teleport, since that reads as not
            // teleporting.
            JustFinished = wasTeleporting && !now;
            Teleporting = now;
            Active = now && FrameBudgetPlugin.Cfg != null && FrameBudgetPlugin.Cfg.Enabled.Value;

            // Target, From and IsDistant keep the last teleport's values after it ends, which
            // ArrivalGround reads on the finishing frame.
            if (!now)
                return;

            Target = _targetPos(player);
            HasFrom = _fromPos != null;
            if (HasFrom)
                From = _fromPos(player);
            // Without the distant field every teleport reads as near here, while the floor hold is
            // also never applied.
            IsDistant = _distant != null && _distant(player);

            // Terrain priority is only steered toward the target while the
            // setting is on.
            if (JustStarted && Active)
                TerrainPriority.Request(Target);
            if (Active)
                TerrainPriority.Prioritize(Target);
        }
    }
}
