using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimFrameBudget;
using Xunit;

public class MultiplayerTests
{
    private const string Interest = "[wire] VFB_PortalInterest -> server (1280.00, 39.89, 896.00)";

    [Fact]
    public void ClientAsksForAPortalsFarEndOnceWhileStandingAtIt()
    {
        using (var s = new Session(client: true))
        {
            int warms = PortalWarm.Warms;
            s.Run("wait 3");
            // The far end was not known at first: it was asked for, and warmed once it came.
            Assert.NotNull(ZDOMan.instance.GetZDO(Session.Find("portal_wood").GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)));
            Assert.True(PortalWarm.Warms > warms);
            s.Run("wait 3");
            Assert.Single(s.Log.Split('\n'), l => l.Trim() == Interest);
        }
        using (var s = new Session("[3 - Multiplayer]\nEarly object delivery = false\n", client: true))
        {
            s.Run("wait 3");
            Assert.DoesNotContain("[wire]", s.Log);
        }
    }

    private static ZDOMan.ZDOPeer Peer(long uid) => ZDOMan.instance.Peers.First(p => p.m_peer.m_uid == uid);

    [Fact]
    public void HostSendsTheDestinationFirstToThePeerThatAsked()
    {
        using var s = new Session();
        s.Run("wait 5", "peer 7 600 -300");
        int served = PortalInterest.Served, queued = PortalInterest.Queued;
        s.Run("rpc 7 VFB_PortalInterest 10 35 6");
        Session.Frames(1);
        var destination = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(new Vector2s(0, 0), new SimulationDistance(1, 0, false), destination, null);
        Assert.Equal(served + 1, PortalInterest.Served);
        Assert.Equal(queued + destination.Count, PortalInterest.Queued);
        // A second call within half a second is dropped.
        s.Run("rpc 7 VFB_PortalInterest 10 35 6");
        Session.Frames(1);
        Assert.Equal(served + 1, PortalInterest.Served);
        s.Run("wait 0.3");
        Assert.All(destination, z => Assert.Contains(z.m_uid, Peer(7).m_known));
    }

    // Bytes the first send round gives a peer whose boost was opened, and one without.
    private static (long, long) FirstRound(string cfg)
    {
        using var s = new Session(cfg);
        s.Run("wait 5", "peer 7 0 0", "peer 8 0 0", "rpc 7 VFB_PortalInterest 600 30 -300");
        Assert.True(Session.Until(() => Peer(8).m_peer.m_sentBytes > 0, 1f));
        return (Peer(7).m_peer.m_sentBytes, Peer(8).m_peer.m_sentBytes);
    }

    [Fact]
    public void BoostedPeerGetsFourTimesTheBudgetForEightSeconds()
    {
        (long boosted, long plain) = FirstRound(null);
        Assert.InRange(plain, 10240, 10240 + 300);
        Assert.InRange(boosted, 4 * 10240, 4 * 10240 + 300);
        (boosted, plain) = FirstRound("[3 - Multiplayer]\nSend boost = false\n");
        Assert.Equal(plain, boosted);
        // Late in its window the boost still holds; after 8 s the game's budget is back.
        using var s = new Session();
        s.Run("wait 5", "peer 9 0 0", "rpc 9 VFB_PortalInterest 600 30 -300", "wait 7.5");
        Assert.InRange(NextRound(9), 4 * 10240, 4 * 10240 + 300);
        s.Run("wait 1");
        Assert.InRange(NextRound(9), 10240, 10240 + 300);
    }

    // Bytes of the next send round to a peer at 0 0, once 400 new rocks stand beside it.
    private static long NextRound(long uid)
    {
        for (int i = 0; i < 400; i++)
            Session.Add("rock", i % 20, 34, i / 20);
        long before = Peer(uid).m_peer.m_sentBytes;
        Assert.True(Session.Until(() => Peer(uid).m_peer.m_sentBytes > before, 1f));
        return Peer(uid).m_peer.m_sentBytes - before;
    }
}
