using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace ValheimFrameBudget
{
// While the local player shows the teleport animation, keep the loading screen fully
// opaque after Hud.UpdateBlackScreen has run. The rest of the fade logic is left to vanilla.
[HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
internal static class Patch_Hud_UpdateBlackScreen_Portal
{
    private static void Postfix(Hud __instance, Player player)
    {
        BudgetConfig cfg = FrameBudgetPlugin.Cfg;
        // Runs after vanilla has set its own alpha, so this value is the one that takes effect for
        // that frame.
        if (cfg == null || !cfg.Enabled.Value || player == null || !player.ShowTeleportAnimation() ||
            __instance.m_loadingScreen == null)
        {
            return;
        }
        __instance.m_loadingScreen.alpha = 1f;
    }
}
}
