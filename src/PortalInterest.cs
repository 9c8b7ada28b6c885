using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
// Multiplayer portal readiness needs the server to feed the destination's objects to the
// client before it arrives. The client asks with one small RPC a second while it has a
// warm target; the server copies the neighbourhood's ZDO ids into the per-peer force-send
// set and opens a send boost for that peer. The server must also run FastLoading:
// unpatched it never reads this RPC. Private field names of the ZDO peer are resolved
// once: if they change, the feature stays off.
internal static class PortalInterest
{
    private const string RpcName = "VFB_PortalInterest";
    /// <summary>
    /// Seconds. The client sends once a second, so this mainly drops bursts or repeated requests
    /// from a single peer.
    /// </summary>
    private const float MinInterval = 0.5f;
    /// <summary>
    /// Keyed by peer uid. Only the newest target per peer is kept until the next ServerTick.
    /// </summary>
    private static readonly Dictionary<long, Vector3> _interest = new Dictionary<long, Vector3>();
    private static readonly Dictionary<long, float> _heardAt = new Dictionary<long, float>();
    private static readonly List<ZDO> _temp = new List<ZDO>();
    private static FieldInfo _peersField, _forceSendField, _peerRefField;
    private static bool _resolved;
    private static ZRoutedRpc _registeredOn;
    private static Vector3 _lastSent = Vector3.zero;
    private static float _nextSendAt;
    public static int Served { get; private set; }
    public static int Queued { get; private set; }

    private static void EnsureRegistered()
    {
        ZRoutedRpc routed = ZRoutedRpc.instance;
        if (routed == null || routed == _registeredOn)
        {
            return;
        }
        // A new ZRoutedRpc means a new session; the handler has to be registered again and the
        // state of the previous session must not suppress the first request.
        _registeredOn = routed;
        _lastSent = Vector3.zero;
        _heardAt.Clear();
        routed.Register<Vector3>(RpcName, RPC_Interest);
    }

    // Client: ask while at or near a portal that has a warm target.
    public static void Tick()
    {
        if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value ||
            !FrameBudgetPlugin.Cfg.PortalInterestEnabled.Value)
        {
            return;
        }
        EnsureRegistered();
        if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
            !PortalWarm.HasTarget)
        {
            return;
        }
        if (Time.realtimeSinceStartup < _nextSendAt)
        {
            return;
        }
        // Resends only when the target has moved at least one metre (sqrMagnitude 1), so standing
        // at one portal costs a single request.
        if ((PortalWarm.LastTarget - _lastSent).sqrMagnitude < 1f)
        {
            return;
        }
        // At most one request a second, on the real-time clock so that game time scale does not
        // affect it.
        _nextSendAt = Time.realtimeSinceStartup + 1f;
        _lastSent = PortalWarm.LastTarget;
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcName, PortalWarm.LastTarget);
    }

    // Server: one record per peer, replaced by later requests and dropped when the sweep
    // consumes it. Requests closer together than MinInterval are ignored.
    private static void RPC_Interest(long sender, Vector3 target)
    {
        // Clients also register the handler, so a request routed to them is ignored here.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        float now = Time.realtimeSinceStartup;
        if (_heardAt.TryGetValue(sender, out float heard) && now - heard < MinInterval)
        {
            return;
        }
        _heardAt[sender] = now;
        _interest[sender] = target;
    }

    /// <summary>
    /// Reflection runs only once. On failure _peersField is set to null, which makes every later
    /// call return false without logging again.
    /// </summary>
    private static bool Resolve()
    {
        if (_resolved)
        {
            return _peersField != null;
        }
        _resolved = true;
        _peersField = AccessTools.Field(typeof(ZDOMan), "m_peers");
        Type peerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        _forceSendField = peerType != null ? AccessTools.Field(peerType, "m_forceSend") : null;
        _peerRefField = peerType != null ? AccessTools.Field(peerType, "m_peer") : null;
        if (_peersField == null || _forceSendField == null || _peerRefField == null)
        {
            FrameBudgetPlugin.Log.LogError("[portal] ZDOMan.ZDOPeer layout not recognized; " +
                "multiplayer destination prefetch disabled");
            _peersField = null;
            return false;
        }
        return true;
    }

    // Server: apply pending interest to the live peer list. Cleared even when nobody is
    // connected, so stale requests never wait around.
    public static void ServerTick()
    {
        if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value ||
            !FrameBudgetPlugin.Cfg.PortalInterestEnabled.Value)
        {
            return;
        }
        if (_interest.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZDOMan.instance == null || !Resolve())
        {
            return;
        }
        // The peer list is read through reflection, so anything that is not an IList drops the
        // pending requests instead of keeping them.
        if (!(_peersField.GetValue(ZDOMan.instance) is System.Collections.IList peers))
        {
            _interest.Clear();
            return;
        }
        foreach (object raw in peers)
        {
            // Requests from uids with no live ZDO peer are skipped and then cleared below along
            // with the rest.
            if (!(_peerRefField.GetValue(raw) is ZNetPeer peer) ||
                !_interest.TryGetValue(peer.m_uid, out Vector3 position) ||
                !(_forceSendField.GetValue(raw) is HashSet<ZDOID> forceSend))
            {
                continue;
            }
            _temp.Clear();
            SectorObjects.FindNeighbourhood(ZoneSystem.GetZone(position), _temp);
            foreach (ZDO zdo in _temp)
            {
                // Add returns false for ids that are already queued, so Queued counts only new
                // ids.
                if (forceSend.Add(zdo.m_uid))
                {
                    Queued++;
                }
            }
            Served++;
            // Opens the faster send window for this peer while its destination objects are still
            // queued.
            SendBoost.Open(peer.m_uid);
        }
        _interest.Clear();
    }
}
}
