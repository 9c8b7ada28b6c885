using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// After a distant teleport ends, watches the player for a limited time
    /// around the exit point. If the ground at the exit point has risen since
    /// the teleport ended, and the player is below the ground at their own
    /// position, the player is put back on top of it.
    ///
    /// Nothing is done for an ordinary teleport, after the watch time, or
    /// once the player has moved away from the exit point.
    /// </summary>
    internal static class ArrivalGround
    {
        /// <summary>
        /// The exit ground must rise at least 0.25 above its height at arrival before anyone is
        /// lifted.
        /// </summary>
        private const float RiseMargin = 0.25f;
        /// <summary>
        /// A player less than 0.05 below the ground counts as standing on it.
        /// </summary>
        private const float SinkMargin = 0.05f;
        /// <summary>
        /// Measured flat in x and z, so falling straight down keeps the watch armed.
        /// </summary>
        private const float StrayRadius = 4f;

        public static int Lifts { get; private set; }

        private static BudgetConfig Cfg => FrameBudgetPlugin.Cfg;
        private static bool Enabled => Cfg != null && Cfg.Enabled.Value;

        // Private Character fields, resolved once on first use. A field that
        // cannot be resolved stays null and is skipped.
        private static AccessTools.FieldRef<Character, Rigidbody> _body;
        private static AccessTools.FieldRef<Character, float> _maxAir;
        private static bool _resolved;

        private static bool _armed;
        private static Vector3 _point;
        private static float _baseGround;
        private static float _until;

        /// <summary>Called once per frame.</summary>
        public static void Tick()
        {
            if (!Enabled)
            {
                _armed = false;
                return;
            }
            if (LoadMode.JustFinished)
                Arm();
            if (!_armed)
                return;

            Player player = Player.m_localPlayer;
            if (player == null || Time.realtimeSinceStartup > _until)
            {
                _armed = false;
                return;
            }

            Vector3 p = player.transform.position;
            Vector2 flat = new Vector2(p.x - _point.x, p.z - _point.z);
            if (flat.sqrMagnitude > StrayRadius * StrayRadius)
            {
                _armed = false;
                return;
            }
            // Returns without disarming, so the watch continues on the next frame.
            if (ZoneSystem.instance == null)
                return;

            // Only once the ground at the exit point has risen above what it
            // was when the teleport ended; until then the watch stays armed.
            if (!ZoneSystem.instance.GetGroundHeight(_point, out float baseGround))
                return;
            if (baseGround < _baseGround + RiseMargin)
                return;

            if (!ZoneSystem.instance.GetGroundHeight(p, out float height))
                return;
            // The player is on or above the ground, so the watch ends without a lift.
            if (p.y >= height - SinkMargin)
            {
                _armed = false;
                return;
            }

            Lift(player, height);
        }

        private static void Arm()
        {
            // Cleared first, so a teleport that is not distant or has no readable ground leaves
            // the watch off.
            _armed = false;
            if (!LoadMode.IsDistant || ZoneSystem.instance == null)
                return;
            _point = LoadMode.Target;
            if (!ZoneSystem.instance.GetGroundHeight(_point, out _baseGround))
                return;
            _armed = true;
            // A negative watch time is treated as zero, which ends the watch on the next frame.
            _until = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.ArrivalGroundWatch);
        }

        private static void Lift(Player player, float ground)
        {
            // Disarmed before lifting, so each watch lifts at most once.
            _armed = false;
            Resolve();

            // Just above the ground, at rest, with the highest airborne
            // altitude set to the new height.
            Vector3 p = player.transform.position;
            p.y = ground + 0.1f;
            player.transform.position = p;
            if (_body != null)
            {
                Rigidbody body = _body(player);
                if (body != null)
                    body.linearVelocity = Vector3.zero;
            }
            // Without resetting this, the drop from the old airborne altitude could be treated as
            // a fall.
            if (_maxAir != null)
                _maxAir(player) = p.y;
            Lifts++;
        }

        private static void Resolve()
        {
            if (_resolved)
                return;
            // Set before resolving, so a field that fails is reported once and not retried.
            _resolved = true;
            _body = TryField<Rigidbody>("m_body");
            _maxAir = TryField<float>("m_maxAirAltitude");
        }

        private static AccessTools.FieldRef<Character, T> TryField<T>(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<Character, T>(name);
            }
            catch (System.Exception ex)
            {
                FrameBudgetPlugin.Log.LogError($"[portal] Character.{name} unavailable: {ex.GetType().Name}");
                return null;
            }
        }
    }
}
