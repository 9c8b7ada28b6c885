using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
// Vanilla paces world-object sends per peer whatever the upload speed, and the seconds
// after a portal transition are exactly when a client needs them. While a peer's boost
// window is open, its per-send byte budget is multiplied, up to a ceiling.
internal static class SendBoost
{
    internal static bool Applied { get; set; }
    // Vanilla's per-send byte budget.
    internal const int Vanilla = 10 * 1024;
    /// <summary>
    /// Caps the configured factor, so a large setting cannot make the budget grow past sixteen
    /// times.
    /// </summary>
    private const int MaxFactor = 16;
    /// <summary>
    /// 256 KB per send. A window that is already above this stays as it is and is not reduced.
    /// </summary>
    private const int Ceiling = 256 * 1024;

    private static AccessTools.FieldRef<object, ZNetPeer> ResolvePeer()
    {
        System.Type peerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        try
        {
            return peerType != null ? AccessTools.FieldRefAccess<ZNetPeer>(peerType, "m_peer") : null;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static readonly Dictionary<long, float> _until = new Dictionary<long, float>();
    /// <summary>
    /// Null when the ZDOPeer layout is not recognised; Budget then returns the normal window.
    /// </summary>
    internal static readonly AccessTools.FieldRef<object, ZNetPeer> PeerOf = ResolvePeer();

    public static void Open(long uid)
    {
        if (FrameBudgetPlugin.Cfg == null)
        {
            return;
        }
        // A repeated request pushes the end time forward from now; a negative duration becomes
        // zero, which leaves the window open only until the current time passes.
        _until[uid] = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.SendBoostSeconds);
    }

    /// <summary>The byte budget for one send to this peer: extended while the peer's boost
    /// window is open, otherwise the normal budget handed in.</summary>
    public static int Budget(int window, object peer)
    {
        // A budget of 0 or less is returned as it is, so a send that vanilla has paused is never
        // turned on.
        if (window <= 0 || _until.Count == 0 || peer == null || PeerOf == null || FrameBudgetPlugin.Cfg == null ||
            !FrameBudgetPlugin.Cfg.Enabled.Value || !FrameBudgetPlugin.Cfg.PortalSendBoost.Value)
        {
            return window;
        }
        ZNetPeer znetPeer = PeerOf(peer);
        if (znetPeer == null || !_until.TryGetValue(znetPeer.m_uid, out float until))
        {
            return window;
        }
        // Expired windows are removed lazily, when the peer is next checked.
        if (Time.realtimeSinceStartup > until)
        {
            _until.Remove(znetPeer.m_uid);
            return window;
        }
        // Example: window 10 KB at factor 4 gives 40 KB; at factor 16 with a 20 KB window the
        // result is min(320 KB, 256 KB) = 256 KB.
        return (int)System.Math.Min((long)window * Mathf.Clamp(Tuning.SendBoostFactor, 1, MaxFactor),
            System.Math.Max(window, Ceiling));
    }
}
}
