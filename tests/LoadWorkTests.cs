/*
 * Covers work the plug-in does while a teleport loads. Tests hook game methods with static
 * recorders through `Session.Hook` and note whether the player was teleporting at each call. They
 * then compare plug-in counters such as `ZoneRush.ZonesCreated`, `GhostZones.Held`,
 * `LoadRange.Narrowed` and `StructureGuard.Held` before and after `goto 600 -300`. The recorder
 * lists are static and shared, so each test clears its list before the part it measures.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimFrameBudget;
using Xunit;

public class LoadWorkTests
{
    private static Player P => Session.Player;

    [Fact]
    public void ZonesAreRushedOnlyWhileLoading()
    {
        using var s = new Session();
        int most = 0, zones = 0;
        // The increment stores `LoadedZones` after each step, so the body measures how many zones
        // one frame added.
        for (int i = 0; i < 300; i++, zones = ZoneSystem.instance.LoadedZones)
        {
            Session.Frames(1);
            most = Mathf.Max(most, ZoneSystem.instance.LoadedZones - zones);
        }
        // Idle, no frame may add more than one zone.
        Assert.Equal(1, most);
        int rushed = ZoneRush.ZonesCreated;
        s.Run("goto 600 -300");
        most = 0;
        // During the teleport at least one frame must add several zones.
        while (P.IsTeleporting())
        {
            zones = ZoneSystem.instance.LoadedZones;
            Session.Frames(1);
            most = Mathf.Max(most, ZoneSystem.instance.LoadedZones - zones);
        }
        Assert.True(most > 1);
        Assert.True(ZoneRush.ZonesCreated > rushed);
    }

    private static readonly List<bool> DistantRequests = new List<bool>();
    /// <summary>
    /// An entry is true only for a distant-LOD request made while teleporting, which the test
    /// forbids.
    /// </summary>
    private static void OnRequest(bool distantLod) => DistantRequests.Add(distantLod && P.IsTeleporting());

    [Fact]
    public void GhostZonesWaitForTheLoadToEnd()
    {
        using var s = new Session();
        // A prefix sees every call; Harmony fills the `distantLod` parameter by matching the
        // argument's name.
        s.Hook(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrain), typeof(LoadWorkTests), nameof(OnRequest), prefix: true);
        s.Run("wait 2");
        int held = GhostZones.Held;
        DistantRequests.Clear();
        s.Run("goto 600 -300");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        Assert.DoesNotContain(true, DistantRequests);
        Assert.True(GhostZones.Held > held);
        // After arrival, new requests must come again, so held work resumes once loading ends.
        int asked = DistantRequests.Count;
        s.Run("wait 2");
        Assert.True(DistantRequests.Count > asked);
    }

    [Fact]
    public void NarrowRangeStreamsTheThreeByThreeUntilArrival()
    {
        using (var s = new Session("[2 - Transitions]\nDungeon fade = 1\n"))
        {
            int narrowed = LoadRange.Narrowed;
            // `TripHome` records each object created while returning home from far away.
            List<ZDO> created = Session.TripHome(s);
            Assert.NotEmpty(created);
            // `Near3x3` allows one zone of difference on each axis: sector (1,-1) passes for
            // target zone (0,0), (2,0) does not.
            Assert.All(created, z => Assert.True(Session.Near3x3(z, Vector3.zero)));
            Assert.True(LoadRange.Narrowed > narrowed);
            s.Run("wait 10");
            // Recording continues, so after arrival objects beyond the 3×3 are created as well.
            Assert.Contains(created, z => !Session.Near3x3(z, Vector3.zero));

            // A jump inside the loaded area keeps the synced range, counted once however long it
            // loads.
            int skipped = LoadRange.Skipped;
            s.Run("dungeon", "wait 2");
            // Exactly one more skip, though the dungeon load spans many frames.
            Assert.Equal(skipped + 1, LoadRange.Skipped);
        }
        using (var s = new Session("[2 - Transitions]\nNarrow range while loading = false\n"))
            Assert.Contains(Session.TripHome(s), z => !Session.Near3x3(z, Vector3.zero));
    }

    private static readonly List<(int, bool)> Limits = new List<(int, bool)>();
    private static void OnSorted(int maxCreatedPerFrame) => Limits.Add((maxCreatedPerFrame, P.IsTeleporting()));

    /// <summary>
    /// Collects every per-frame creation limit from just before the trip until one second after
    /// arrival.
    /// </summary>
    private static List<(int, bool)> LimitsOfATrip(string cfg)
    {
        using var s = new Session(cfg);
        s.Hook(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted), typeof(LoadWorkTests), nameof(OnSorted), prefix: true);
        s.Run("wait 5");
        Limits.Clear();
        s.Run("goto 600 -300");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 1");
        return new List<(int, bool)>(Limits);
    }

    [Fact]
    public void LoadingLimitFollowsTheMeasuredCost()
    {
        List<(int, bool)> limits = LimitsOfATrip(null);
        // While teleporting, the limit lies between 100 and 20000 and rises above 100 at least
        // once.
        Assert.All(limits.Where(l => l.Item2), l => Assert.InRange(l.Item1, 100, 20000));
        Assert.Contains(limits, l => l.Item2 && l.Item1 > 100);
        // Outside a teleport, the game's own limit of 10 applies.
        Assert.All(limits.Where(l => !l.Item2), l => Assert.Equal(10, l.Item1));
        // With the plug-in disabled, a teleport keeps a flat 100.
        Assert.All(LimitsOfATrip("[1 - General]\nEnabled = false\n").Where(l => l.Item2), l => Assert.Equal(100, l.Item1));
    }

    private static readonly List<(ZDO, bool, bool)> Gates = new List<(ZDO, bool, bool)>();
    /// <summary>
    /// Notes whether the whole active area was loaded, and whether the object's own zone was
    /// loaded, when it was created.
    /// </summary>
    private static void OnGate(ZDO zdo, GameObject __result) =>
        Gates.Add((zdo, ZoneSystem.instance.IsActiveAreaLoaded(), ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())));

    [Fact]
    public void AreaGateOpensZoneByZoneWhileLoading()
    {
        using var s = new Session();
        s.Hook(typeof(ZNetScene), nameof(ZNetScene.CreateObject), typeof(LoadWorkTests), nameof(OnGate));
        Gates.Clear();
        s.Run("wait 5");
        Assert.All(Gates, g => Assert.True(g.Item2));
        Gates.Clear();
        s.Run("goto 600 -300");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        // Some objects were created before the area finished, yet each `Default`-type object only
        // once its own zone was loaded.
        Assert.Contains(Gates, g => !g.Item2);
        Assert.All(Gates.Where(g => g.Item1.Type == ZDO.ObjectType.Default), g => Assert.True(g.Item3));
    }

    // Ten walls nearest the player, then the platform, then the posts under its far corners:
    // the game creates ten a frame, so the platform comes a frame before its posts.
    private static ZDO BuildPlatform()
    {
        float x = 24f, z = -24f, level = World.BaseHeight(x, z);
        for (int i = 0; i < 10; i++)
            Session.Add("wood_wall", 16f + i * 0.5f, World.BaseHeight(16f + i * 0.5f, -16f), -16f);
        // The deck rests 3 m above the ground at (24, -24); the posts stand on the ground at
        // offsets of 1.8 m.
        ZDO deck = Session.Add("wood_floor", x, level + 3f, z);
        foreach ((float dx, float dz) in new[] { (1.8f, -1.8f), (1.8f, 0f), (0f, -1.8f) })
            Session.Add("wood_pole", x + dx, level, z + dz);
        return deck;
    }

    [Fact]
    public void PlatformCreatedBeforeItsPostsDoesNotBreak()
    {
        using (var s = new Session())
        {
            s.Run("wait 8");
            int held = StructureGuard.Held;
            ZDO deck = BuildPlatform();
            s.Run("wait 3");
            // A rise in `Held` shows the guard held the deck at least once until its posts came.
            Assert.True(StructureGuard.Held > held);
            Assert.NotNull(ZDOMan.instance.GetZDO(deck.m_uid));
            Assert.DoesNotContain("broke", s.Log);
        }
        using (var s = new Session("[1 - General]\nEnabled = false\n"))
        {
            s.Run("wait 8");
            ZDO deck = BuildPlatform();
            s.Run("wait 3");
            // With the plug-in disabled, the deck no longer exists once its posts have arrived.
            Assert.Null(ZDOMan.instance.GetZDO(deck.m_uid));
        }
    }
}
