/*
 * Bootstraps the plugin and drives its per-frame work. On load it stores the logger and a
 * BudgetConfig built from the plugin config in statics, then applies the assembly's Harmony patch
 * classes one at a time. Each frame it ticks load tracking and the probe first; the terrain,
 * arrival and portal helpers run only while the config's Enabled flag is on. When a load finishes,
 * deferred terrain rebuilds are flushed before their catch-up begins. On destroy it removes only
 * the patches registered under its own id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace ValheimFrameBudget;

[BepInPlugin(Guid, Name, Version)]
public class FrameBudgetPlugin : BaseUnityPlugin
{
    public const string Guid = "ru.renvitia.valheimframebudget";
    public const string Name = "FastLoading";
    public const string Version = "0.6.3";

    internal static ManualLogSource Log;
    internal static BudgetConfig Cfg;
    Harmony _harmony;

    void Awake()
    {
        // Log and Cfg are assigned before patching because patched code reads Cfg and the
        // transpiler's error paths write to Log while patches are being applied.
        Log = Logger;
        Cfg = new BudgetConfig(Config);
        _harmony = new Harmony(Guid);
        PatchEach(typeof(FrameBudgetPlugin).Assembly);
        Log.LogWarning(
            "FastLoading is now part of SteadyFrame, which also makes play around large bases smoother. " +
            "This is the last FastLoading release: install SteadyFrame and remove FastLoading.dll; your settings carry over.");
    }

    // Patch class by class: a class that no longer matches the game only
    // disables itself instead of all of them.
    void PatchEach(System.Reflection.Assembly assembly)
    {
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // A class that throws here is logged and skipped; classes already patched stay patched
            // and the loop continues with the next type.
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e)
            {
                Log.LogError($"[portal] {type.Name} could not be applied and is disabled: {e.GetBaseException().Message}");
            }
        }
    }

    void Update()
    {
        // Runs before LoadProbe.Tick, which reads LoadMode's JustStarted and JustFinished flags as
        // this tick leaves them.
        LoadMode.Tick();
        LoadProbe.Tick();
        // These three calls sit above the Enabled check, so measurement and the bench still run
        // when the feature is switched off.
        if (InstantiateBench.Pending) StartCoroutine(InstantiateBench.Run());
        if (Cfg == null || !Cfg.Enabled.Value) return;
        if (LoadMode.JustFinished)
        {
            // Flush runs before BeginCatchUp, so the catch-up starts from the rebuilds that were
            // deferred during the load.
            TerrainRebuild.Flush();
            TerrainRebuild.BeginCatchUp();
        }
        TerrainRebuild.PumpCatchUp();
        ArrivalGround.Tick();
        PortalInterest.Tick();
        PortalInterest.ServerTick();
        if (PortalWarm.HasTarget && Player.m_localPlayer == null)
            PortalWarm.Clear();
    }

    void OnDestroy()
    {
        // UnpatchAll with this id removes only patches registered under this plugin's Harmony id,
        // leaving other plugins' patches on the same methods in place.
        _harmony?.UnpatchAll(Guid);
    }
}
