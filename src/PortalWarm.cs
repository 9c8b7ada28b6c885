using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
// Portal transitions do not measure as load time: the clock stops when the player
// appears, and distant rocks and buildings appear after. Knowing where each in-range
// portal leads lets the terrain jobs run for a likely target while the player is still
// walking up to that portal.
internal static class PortalWarm
{
    private static AccessTools.FieldRef<TeleportWorld, ZNetView> _nview;
    private static bool _resolved;
    private static readonly Dictionary<TeleportWorld, Vector3> _targets = new Dictionary<TeleportWorld, Vector3>();
    // Destroyed without OnDestroy, so prune by comparing Unity's null, never TryGetValue.
    private static readonly List<TeleportWorld> _stale = new List<TeleportWorld>();

    /// <summary>
    /// Runs on every Consider call; the cost grows with the number of portals that were in range.
    /// </summary>
    private static void PruneStale()
    {
        _stale.Clear();
        foreach (TeleportWorld key in _targets.Keys)
        {
            // key == null compares through Unity's overloaded operator, so destroyed portals are
            // caught even though the reference is still there.
            if (key == null || !key)
            {
                _stale.Add(key);
            }
        }
        foreach (TeleportWorld key in _stale)
        {
            _targets.Remove(key);
        }
    }
    private static TeleportWorld _chosen;
    private static float _chosenDist;

    // Two portals in range can be closest on alternate frames. The one already chosen
    // holds until another is closer by a clear margin.
    private const float SwitchMargin = 0.8f;
    public static Vector3 LastTarget { get; private set; }
    public static bool HasTarget { get; private set; }
    public static int Warms { get; private set; }

    // Called for each portal as it updates; the nearest one in range is what LastTarget holds.
    public static void Consider(TeleportWorld portal)
    {
        if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || portal == null)
        {
            return;
        }
        PruneStale();
        float radius = Tuning.WarmRadius;
        float dist = Vector3.Distance(player.transform.position, portal.transform.position);
        // Leaving range forgets the portal, so coming back requests its terrain again.
        if (dist > radius)
        {
            _targets.Remove(portal);
            if (_chosen == portal)
            {
                _chosen = null;
                HasTarget = false;
            }
            return;
        }
        // Reflection is tried only once. If it fails, warming stays off until restart.
        if (!_resolved)
        {
            _resolved = true;
            try
            {
                _nview = AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");
            }
            catch (Exception e)
            {
                FrameBudgetPlugin.Log.LogError("[portal] TeleportWorld.m_nview unavailable (" +
                    e.GetType().Name + "); destination warming disabled");
                _nview = null;
            }
        }
        if (_nview == null || ZDOMan.instance == null)
        {
            return;
        }
        ZNetView nview = _nview(portal);
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }
        ZDOID otherId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        if (otherId == ZDOID.None)
        {
            return;
        }
        ZDO other = ZDOMan.instance.GetZDO(otherId);
        // The destination object is not here yet. It is requested, and a later UpdatePortal
        // retries once it arrives.
        if (other == null)
        {
            ZDOMan.instance.RequestZDO(otherId);
            return;
        }
        Vector3 dest = other.GetPosition();
        bool newTarget = !_targets.ContainsKey(portal);
        _targets[portal] = dest;
        if (newTarget)
        {
            // Once per portal while it stays in range.
            TerrainPriority.Request(dest);
            Warms++;
        }
        // Example: chosen at 10 m, another portal at 8.5 m keeps the chosen one (8.5 is not below
        // 8.0); at 7.9 m the other portal takes over.
        if (_chosen == portal)
        {
            _chosenDist = dist;
        }
        else if (_chosen == null || !_chosen || dist < _chosenDist * SwitchMargin)
        {
            _chosen = portal;
            _chosenDist = dist;
        }
        if (_chosen == portal)
        {
            LastTarget = dest;
            HasTarget = true;
        }
    }

    /// <summary>
    /// Clears the chosen portal and all known targets; LastTarget keeps its old value, so HasTarget
    /// must be checked before reading it.
    /// </summary>
    public static void Clear()
    {
        HasTarget = false;
        _chosen = null;
        _targets.Clear();
    }
}

[HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
internal static class Patch_TeleportWorld_UpdatePortal
{
    private static void Postfix(TeleportWorld __instance)
    {
        PortalWarm.Consider(__instance);
    }
}
}
