using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Shortens the screen fade of a teleport that is not distant. While such
    /// a teleport runs, the fade lasts a fraction of the configured time, and
    /// for the configured time after it the fade lasts that time. Distant
    /// teleports, death and sleep keep the game's own duration.
    /// </summary>
    internal static class DungeonFade
    {
        private static float _fadeOutUntil;

        internal static float Seconds
        {
            get
            {
                BudgetConfig c = FrameBudgetPlugin.Cfg;
                if (c == null || !c.Enabled.Value)
                    return 0f;
                // Held to 0 to 2 seconds; zero means the game's duration stands.
                return Mathf.Clamp(c.PortalDungeonFade.Value, 0f, 2f);
            }
        }

        /// <summary>The duration to use instead of the game's, or null where
        /// the game's duration stands: the setting off, no player, a dead or
        /// sleeping player, or a distant teleport.</summary>
        internal static float? Duration(Player player)
        {
            float shorter = Seconds;
            if (shorter <= 0f || player == null || player.IsDead() || player.IsSleeping())
                return null;
            if (player.IsTeleporting() && !LoadMode.ReadDistantNow())
            {
                // Each call during the teleport extends the window, so the shortened fade also
                // covers the fade back in after it ends.
                _fadeOutUntil = UnityEngine.Time.time + shorter;
                // During the teleport the fade is 80% of the setting: 0.5 seconds gives 0.4.
                return shorter * 0.8f;
            }
            return UnityEngine.Time.time < _fadeOutUntil ? shorter : (float?)null;
        }
    }

    [HarmonyPatch(typeof(Hud), "GetFadeDuration")]
    internal static class Patch_Hud_GetFadeDuration_Dungeon
    {
        private static void Postfix(Player player, ref float __result)
        {
            float? shorter = DungeonFade.Duration(player);
            if (shorter.HasValue)
                __result = shorter.Value;
        }
    }
}
