/*
 * Tests that drive a game session through script commands such as "portal", "goto" and "wait",
 * then check terrain and spawn behaviour. Results come from static counters on the mod's types and
 * from Harmony hooks that write into this class's static lists and counters. Most checks read a
 * counter before an action and compare it afterwards, so they do not depend on absolute values.
 * Each test clears the shared static lists it uses before hooking, because those lists outlive a
 * single session.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimFrameBudget;
using Xunit;

public class TerrainTests
{
    /// <summary>
    /// Config text in section/key form passed to Session; the first test appends another key to it
    /// for its second session.
    /// </summary>
    private const string NarrowOff = "[2 - Transitions]\nNarrow range while loading = false\n";
    private static Player P => Session.Player;
    /// <summary>
    /// Maps a position to the centre of its zone, which matches the m_center values that OnBuild
    /// records.
    /// </summary>
    private static Vector3 Center(Vector3 p) => ZoneSystem.GetZonePos(ZoneSystem.GetZone(p));

    [Fact]
    public void DistantNatureWaitsForEverythingTheArrivalNeeds()
    {
        using (var s = new Session(NarrowOff))
        {
            int deferred = ViewPriority.Deferred;
            List<ZDO> created = Session.TripHome(s);
            // The first created object that is neither a piece nor inside the 3x3 around the
            // origin.
            int firstDeferred = created.FindIndex(z => !Session.IsPiece(z) && !Session.Near3x3(z, Vector3.zero));
            int lastNeeded = created.FindLastIndex(z => Session.IsPiece(z) || Session.Near3x3(z, Vector3.zero));
            // The deferred object must come after every needed one. For example, if the last
            // needed index is 40, the first deferred index must lie between 41 and Count-1. A
            // result of -1, meaning no such object was found, also fails.
            Assert.InRange(firstDeferred, lastNeeded + 1, created.Count - 1);
            Assert.True(ViewPriority.Deferred > deferred);
            // Nothing is skipped.
            s.Run("wait 10");
            var area = new List<ZDO>();
            // Collects objects in sectors around sector (0,0). Every one must be created by now,
            // which shows deferral only delays objects and does not drop them.
            ZDOMan.instance.FindSectorObjects(new Vector2s(0, 0), new SimulationDistance(2, 0, false), area, null);
            Assert.All(area, z => Assert.True(z.Created));
        }
        using (var s = new Session(NarrowOff + "Defer distant nature = false\n"))
        {
            List<ZDO> created = Session.TripHome(s);
            int firstNature = created.FindIndex(z => !Session.IsPiece(z) && !Session.Near3x3(z, Vector3.zero));
            // With deferral off, some nature is created at or before the last piece, so the two
            // are interleaved.
            Assert.InRange(firstNature, 0, created.FindLastIndex(Session.IsPiece));
        }
    }

    private static readonly List<(Vector3, bool, bool)> Builds = new List<(Vector3, bool, bool)>();
    /// <summary>
    /// Runs after each HeightmapBuilder.Build. It records the zone centre, the distant-LOD flag and
    /// whether the player was teleporting at that moment.
    /// </summary>
    private static void OnBuild(HeightmapBuilder.HMBuildData data) => Builds.Add((data.m_center, data.m_distantLod, P != null && P.IsTeleporting()));

    private static void RecordBuilds(Session s)
    {
        Builds.Clear();
        s.Hook(typeof(HeightmapBuilder), "Build", typeof(TerrainTests), nameof(OnBuild));
    }

    [Fact]
    public void WalkingUpToAPortalBuildsItsDestinationFirst()
    {
        using var s = new Session();
        RecordBuilds(s);
        int warms = PortalWarm.Warms, requested = TerrainPriority.Requested;
        s.Run("portal");
        Assert.True(P.IsTeleporting());
        Assert.True(PortalWarm.Warms > warms);
        Assert.True(TerrainPriority.Requested > requested);
        // A full-detail build at the far base's zone, recorded while the player was not yet
        // teleporting, shows the destination was built before the jump.
        Assert.Contains((Center(World.FarBase), false, false), Builds);
    }

    [Fact]
    public void WarmTargetIsForgottenOutOfRangeAndDroppedWithThePlayer()
    {
        using var s = new Session();
        s.Run("wait 3");
        Assert.True(PortalWarm.HasTarget);
        // Moving 60 units away should make the warm target be forgotten, and returning should set
        // it again.
        s.Run("goto 60 0");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 1");
        Assert.False(PortalWarm.HasTarget);
        int warms = PortalWarm.Warms;
        s.Run("wait 1", "goto 0 0");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 1");
        Assert.True(PortalWarm.HasTarget);
        Assert.True(PortalWarm.Warms > warms);
        // Destroying the player must clear the target within one frame.
        Object.Destroy(P.gameObject);
        Session.Frames(1);
        Assert.False(PortalWarm.HasTarget);
    }

    [Fact]
    public void TargetTerrainIsBuiltAheadOfWhatWasQueued()
    {
        using var s = new Session();
        RecordBuilds(s);
        s.Run("wait 0.05");
        int promoted = TerrainPriority.Promoted;
        s.Run("goto 600 -300");
        Assert.True(Session.Until(() => ZoneSystem.instance.IsZoneLoaded(World.OnGround(600f, -300f))));
        Assert.True(TerrainPriority.Promoted > promoted);
        // Home's zones, queued first, are still waiting.
        Assert.True(Builds.Count(b => !b.Item2 && System.Math.Abs(b.Item1.x) < 200f) < 25);
    }

    /// <summary>
    /// Makes three portal trips and returns only the builds from the third, which revisits the
    /// first trip's destination.
    /// </summary>
    private static List<(Vector3, bool, bool)> ThirdArrival(Session s)
    {
        RecordBuilds(s);
        s.Run("portal");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 3", "portal");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 3");
        int before = Builds.Count;
        s.Run("portal");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 3");
        return Builds.Skip(before).ToList();
    }

    [Fact]
    public void ZonesBuiltOnceAreAnsweredFromTheCache()
    {
        using (var s = new Session())
        {
            int hits = TerrainCache.Hits;
            List<(Vector3, bool, bool)> again = ThirdArrival(s);
            Assert.True(TerrainCache.Hits > hits);
            Assert.DoesNotContain(again, b => (b.Item1 - Center(World.FarBase)).magnitude < 100f);
            // One cache entry per distinct (centre, LOD) pair built, so repeated builds add no
            // entries.
            Assert.Equal(Builds.Select(b => (b.Item1, b.Item2)).Distinct().Count(), TerrainCache.Count);
        }
        using (var s = new Session("[1 - General]\nEnabled = false\n"))
        {
            int held = TerrainCache.Count;
            // With the mod disabled, the far base is rebuilt and the cache neither grows nor is
            // used.
            Assert.Contains((Center(World.FarBase), false), ThirdArrival(s).Select(b => (b.Item1, b.Item2)));
            Assert.Equal(held, TerrainCache.Count);
        }
        // The next world in the same game builds its own ground.
        using (var s = new Session())
        {
            RecordBuilds(s);
            s.Run("wait 1");
            // A new session builds the origin zone again, so cached ground does not carry into the
            // next world.
            Assert.Contains((Vector3.zero, false), Builds.Select(b => (b.Item1, b.Item2)));
        }
    }

    private static readonly List<(int, int, int)> Passes = new List<(int, int, int)>();
    /// <summary>
    /// __result is Harmony's name for the patched method's return value. Calls are recorded only
    /// during catch-up.
    /// </summary>
    private static void OnPassLimit(int adaptive, int cap, int __result)
    {
        if (TerrainRebuild.CatchingUp)
            Passes.Add((adaptive, cap, __result));
    }

    [Fact]
    public void CatchUpHoldsPassesForItsSecondsAfterALoad()
    {
        using var s = new Session();
        s.Hook(typeof(SpawnRush), nameof(SpawnRush.PassLimit), typeof(TerrainTests), nameof(OnPassLimit));
        s.Run("wait 5");
        Passes.Clear();
        s.Run("goto 600 -300");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        Session.Frames(1);
        Assert.True(TerrainRebuild.CatchingUp);
        // Catch-up must still be running after 5.8 s and over by 6.1 s.
        s.Run("wait 5.8");
        Assert.True(TerrainRebuild.CatchingUp);
        s.Run("wait 0.3");
        Assert.False(TerrainRebuild.CatchingUp);
        Assert.NotEmpty(Passes);
        // budget is the catch-up time budget converted to an object count.
        int budget = (int)(Tuning.CatchUpBudgetMs / SpawnCost.MsPerObject);
        // Each limit lies between cap and max(adaptive, cap). It must also equal cap, be at most
        // budget+1, or equal that max. With cap 2, adaptive 10 and budget 5, only 2 to 6 or 10
        // pass.
        Assert.All(Passes, p => Assert.InRange(p.Item3, p.Item2, Mathf.Max(p.Item1, p.Item2)));
        Assert.All(Passes, p => Assert.True(p.Item3 == p.Item2 || p.Item3 <= budget + 1 || p.Item3 == Mathf.Max(p.Item1, p.Item2)));
    }

    private static int Regenerated, Rebuilt;
    private static void OnRegenerate() => Regenerated++;
    private static void OnRebuilt() => Rebuilt++;

    [Fact]
    public void WithoutDeferralEveryRebuildRuns()
    {
        using var s = new Session();
        // The prefix counts Regenerate calls as they begin, and the collision rebuild is counted
        // after it runs.
        s.Hook(typeof(Heightmap), nameof(Heightmap.Regenerate), typeof(TerrainTests), nameof(OnRegenerate), prefix: true);
        s.Hook(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh), typeof(TerrainTests), nameof(OnRebuilt));
        Regenerated = Rebuilt = 0;
        s.Run("wait 3", "goto 600 -300");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run("wait 7");
        Assert.True(Regenerated > 0);
        Assert.Equal(Regenerated, Rebuilt);
        // Every regeneration is matched by a collision rebuild, and none was deferred, flushed or
        // deferred immediately.
        Assert.Equal(0, TerrainRebuild.Deferred + TerrainRebuild.Flushed + TerrainRebuild.DeferredNow);
    }
}
