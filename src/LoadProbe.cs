/*
 * Measures each portal load when the command-line switch is present. Tick runs once per frame from
 * the plugin: it starts a run when LoadMode reports a new launch, samples frame times and
 * readiness milestones during the load, then samples frames for a fixed window after it and prints
 * a report. The Harmony patches below time the methods they wrap and pass the ticks to recorder
 * methods, which add them into two-slot arrays indexed by the current phase. Most recorders run on
 * the main thread, but Built runs on the terrain builder thread, so its counters use Interlocked
 * operations and a lock. Every recorder returns at once while the phase is Idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget;

// Load measurement, compiled in and off by default. Every patch below only
// adds Stopwatch reads around the method it wraps.
//
// Enable with the -fastloading-probe command-line switch. It writes one report
// per teleport to the BepInEx log.
internal static class LoadProbe {
    /// <summary>
    /// Read once when the type initialises, so it cannot change during a session; each recorder and
    /// each patch's Prepare checks it.
    /// </summary>
    internal static readonly bool Enabled = Array.IndexOf(Environment.GetCommandLineArgs(), "-fastloading-probe") >= 0;

    // Stopwatch ticks to milliseconds.
    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

    // A launch is two consecutive windows: 0 = while the load runs, 1 = after
    // it, for FrameWindow seconds. When a second launch begins the first report
    // is forced out even if its window has not elapsed, so one log never mixes
    // runs.
    private const int During = 0;
    /// <summary>
    /// During and After double as indexes into every two-slot array, and Idle is always tested
    /// before any indexing.
    /// </summary>
    private const int After = 1;
    private const int Idle = -1;
    /// <summary>
    /// Seconds of unscaled time sampled after a load finishes before the report is printed.
    /// </summary>
    private const float FrameWindow = 5f;

    // Written from the main thread, which is where most patched methods run.
    private static volatile int _phase = Idle;
    /// <summary>
    /// Stopwatch timestamp taken in Begin; every millisecond figure in the report is measured from
    /// it.
    /// </summary>
    private static long _startedAt;
    private static double _totalMs;
    /// <summary>
    /// -1 means the milestone has not been reached yet; SampleTimeline sets each value only once,
    /// and Report prints a negative value as "never".
    /// </summary>
    private static double _zoneReadyMs = -1;
    private static double _areaReadyMs = -1;

    // _buildTicks/_repeatTicks and the count are also written by the builder
    // thread's Build postfix, while _spawnTicks etc. are written by the main
    // thread, so the two halves stay apart and each group stays whole.
    private static readonly long[] _buildTicks = new long[2];
    private static readonly long[] _repeatTicks = new long[2];
    private static readonly int[] _buildCount = new int[2];
    private static readonly int[] _buildDistant = new int[2];
    private static readonly int[] _buildRepeat = new int[2];
    // Heights are pure of position and LOD, so a built zone at the same origin
    // means the same area is being rebuilt.
    private static readonly HashSet<long> _builtZones = new HashSet<long>();
    /// <summary>
    /// Guards _builtZones, which is a plain HashSet that the builder thread adds to.
    /// </summary>
    private static readonly object _builtLock = new object();
    private static readonly long[] _spawnTicks = new long[2];
    private static readonly int[] _spawnOk = new int[2];
    private static readonly int[] _spawnBlocked = new int[2];
    private static readonly long[] _regenTicks = new long[2];
    private static readonly int[] _regenCount = new int[2];
    private static readonly long[] _regenLodTicks = new long[2];
    private static readonly int[] _regenLodCount = new int[2];
    private static readonly long[] _colliderTicks = new long[2];
    private static readonly int[] _colliderCount = new int[2];
    private static readonly long[] _objectTicks = new long[2];
    private static readonly int[] _objectCount = new int[2];
    private static readonly int[] _objectCalls = new int[2];
    private static readonly int[] _objectPeak = new int[2];
    private static readonly long[] _createTicks = new long[2];
    private static readonly long[] _removeTicks = new long[2];
    private static readonly int[] _removed = new int[2];
    /// <summary>
    /// Peaks are kept for the whole run rather than per phase, so only the During lines of the
    /// report print them.
    /// </summary>
    private static int _peakQueue;
    private static int _peakInstances;
    private static int _peakCap;
    // What CreateObject produced in each phase, inside the 3x3 gate around the
    // target zone and outside it.
    private static readonly int[] _createdInGate = new int[2];
    private static readonly int[] _createdOutside = new int[2];
    /// <summary>
    /// Zone of the load target, captured in CountZdos, around which ObjectCreated classifies every
    /// new instance.
    /// </summary>
    private static Vector2s _gateZone;
    private static int _gateZdos;
    private static int _areaZdos;
    private static readonly List<ZDO> _scratch = new List<ZDO>();
    // Sampled on the main thread and reported there; float because that is what
    // Time.unscaledDeltaTime already returns.
    private static readonly List<float> _framesDuring = new List<float>(1024);
    private static readonly List<float> _framesAfter = new List<float>(1024);
    // Names outside the curated list, so a report says which updater is
    // swamped rather than just that something is hitching.
    private static readonly Dictionary<string, long>[] _extra =
    {
        new Dictionary<string, long>(),
        new Dictionary<string, long>(),
    };
    private static readonly Dictionary<string, int>[] _extraCalls =
    {
        new Dictionary<string, int>(),
        new Dictionary<string, int>(),
    };
    /// <summary>
    /// Unscaled time at which the after-window closes, set when the load finishes.
    /// </summary>
    private static float _sampleUntil;

    private static long Now => Stopwatch.GetTimestamp();

    /// <summary>
    /// With a stopwatch frequency of 10,000,000 Hz, TicksToMs is 0.0001, so 25,000 ticks give 2.5
    /// ms.
    /// </summary>
    private static double MsSince(long from) => (Now - from) * TicksToMs;

    public static void Tick()
    {
        if (!Enabled)
        {
            // Enabled is fixed for the process; this branch only drops any phase and frame samples
            // left behind.
            if (_phase != Idle) ResetAll();
            return;
        }
        // A new launch started before the previous one's after-window elapsed;
        // print it before the next run overwrites it.
        if (LoadMode.JustStarted && _phase == After) Report();
        // A launch that arrives while still During resets the counters with Begin and prints
        // nothing for the unfinished run.
        if (LoadMode.JustStarted) Begin();

        if (_phase == During)
        {
            // Frame times are stored in milliseconds: an unscaled delta of 0.016 s is stored as
            // 16.
            _framesDuring.Add(Time.unscaledDeltaTime * 1000f);
            SampleTimeline();
        }
        // The frame on which the load finishes has already been sampled as During above; the
        // return keeps it out of the after samples.
        if (LoadMode.JustFinished && _phase == During)
        {
            _totalMs = MsSince(_startedAt);
            _phase = After;
            _framesAfter.Clear();
            _sampleUntil = Time.unscaledTime + FrameWindow;
            return;
        }
        // Only the After phase continues past this point; Idle frames are not sampled.
        if (_phase != After) return;

        _framesAfter.Add(Time.unscaledDeltaTime * 1000f);
        // Once the window has elapsed Report sets the phase back to Idle, so this line fires once
        // per run.
        if (Time.unscaledTime >= _sampleUntil) Report();
    }

    private static void Begin()
    {
        _startedAt = Now;
        _zoneReadyMs = -1;
        _areaReadyMs = -1;
        _totalMs = 0;
        _peakQueue = 0;
        _framesDuring.Clear();
        _framesAfter.Clear();
        // The builder-thread counters are zeroed with Interlocked so a Build postfix that is
        // running concurrently cannot lose the reset halfway through.
        for (var p = 0; p < 2; p++)
        {
            Interlocked.Exchange(ref _buildTicks[p], 0);
            Interlocked.Exchange(ref _repeatTicks[p], 0);
            Interlocked.Exchange(ref _buildCount[p], 0);
            Interlocked.Exchange(ref _buildDistant[p], 0);
            Interlocked.Exchange(ref _buildRepeat[p], 0);
            _spawnTicks[p] = 0; _spawnOk[p] = 0; _spawnBlocked[p] = 0;
            _regenTicks[p] = 0; _regenCount[p] = 0;
            _regenLodTicks[p] = 0; _regenLodCount[p] = 0;
            _colliderTicks[p] = 0; _colliderCount[p] = 0;
            _objectTicks[p] = 0; _objectCount[p] = 0; _objectCalls[p] = 0; _objectPeak[p] = 0;
            _createdInGate[p] = 0; _createdOutside[p] = 0;
            _createTicks[p] = 0; _removeTicks[p] = 0; _removed[p] = 0;
            _extra[p].Clear(); _extraCalls[p].Clear();
        }
        _peakInstances = 0;
        _peakCap = 0;
        // A skip decided on a previous launch's zone does not carry over.
        TerrainRebuild.ResetRun();
        // Counts are taken before the phase becomes During, so the gate numbers describe the world
        // as it stood at launch.
        CountZdos();
        // Set last, so no recorder adds into the arrays while they are still being cleared.
        _phase = During;
    }

    // How large the 3x3 prefetch is against what the synced area holds here.
    // The zdo list is built once per launch.
    private static void CountZdos()
    {
        _gateZdos = 0; _areaZdos = 0; _gateZone = default;
        // Without both managers the counts stay at zero and the report's share prints 0%.
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        _gateZone = ZoneSystem.GetZone(LoadMode.Target);
        _scratch.Clear();
        // The first query uses a fixed distance of one around the target zone and the second uses
        // the synced distance; the shared scratch list is cleared before each query and emptied
        // afterwards.
        ZDOMan.instance.FindSectorObjects(_gateZone, new SimulationDistance(1, 0, false), _scratch, null);
        _gateZdos = _scratch.Count;
        _scratch.Clear();
        ZDOMan.instance.FindSectorObjects(_gateZone, ZNet.instance.GetSyncedSimulationDistance(), _scratch, null);
        _areaZdos = _scratch.Count;
        _scratch.Clear();
    }

    // Main thread: CreateObject produced an instance for this zdo.
    public static void ObjectCreated(ZDO zdo)
    {
        // The phase is read once into p, so the test and the array index agree even if the main
        // thread moves the phase.
        var p = _phase;
        if (!Enabled || p == Idle || zdo == null) return;
        var sector = zdo.GetSector();
        // A sector is in the gate when it lies within one zone of the target on both axes. For a
        // gate at (10, -4), sector (11, -3) counts as inside and (12, -4) counts as outside.
        if (Math.Abs(sector.x - _gateZone.x) <= 1 && Math.Abs(sector.y - _gateZone.y) <= 1)
            _createdInGate[p]++;
        else
            _createdOutside[p]++;
    }

    private static void SampleTimeline()
    {
        var t = LoadMode.Target;
        // Each milestone records only the first frame on which it is reached; the following frames
        // skip the test because the value is no longer negative.
        if (_zoneReadyMs < 0 && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(t))
            _zoneReadyMs = MsSince(_startedAt);
        if (_areaReadyMs < 0 && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(t))
            _areaReadyMs = MsSince(_startedAt);
        // The queue depth is sampled once per During frame, so the peak is the deepest queue seen
        // at a frame boundary.
        var q = TerrainPriority.QueueDepth;
        if (q > _peakQueue) _peakQueue = q;
    }

    // Builder thread: Build returned a finished height grid.
    public static void Built(Vector3 center, bool distantLod, long ticks)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        // The key combines rounded x, shifted left 21 bits, with rounded z by XOR. For center (64,
        // 0, 128) this gives 134217728 ^ 128 = 134217856.
        var key = ((long)Math.Round(center.x) << 21) ^ (long)Math.Round(center.z);
        // Flipping every bit keeps a distant-LOD grid apart from a near grid at the same origin:
        // 134217856 becomes -134217857.
        if (distantLod) key = ~key;
        bool repeat;
        // HashSet.Add returns false when the key is already present, which marks this build as a
        // repeat of an area built earlier.
        lock (_builtLock) repeat = !_builtZones.Add(key);
        // Interlocked adds are used because the main thread zeroes and reads these counters while
        // the builder thread writes them.
        Interlocked.Add(ref _buildTicks[p], ticks);
        Interlocked.Increment(ref _buildCount[p]);
        if (distantLod) Interlocked.Increment(ref _buildDistant[p]);
        // Every build counts toward the totals; only a repeat also adds its ticks to the repeat
        // figures.
        if (!repeat) return;
        Interlocked.Increment(ref _buildRepeat[p]);
        Interlocked.Add(ref _repeatTicks[p], ticks);
    }

    // Main thread: SpawnZone returned. False is a beaten rebuild.
    public static void Spawned(bool created, long ticks)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        _spawnTicks[p] += ticks;
        // SpawnZone's boolean result decides the bucket: true counts as created and false as
        // blocked.
        if (created) _spawnOk[p]++; else _spawnBlocked[p]++;
    }

    // Heightmap.Regenerate: the remesh of a zone already holding terrain.
    public static void Regenerated(long ticks, bool distantLod)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        _regenTicks[p] += ticks;
        _regenCount[p]++;
        // Every regeneration counts toward the total; distant-LOD passes are also counted in their
        // own pair.
        if (!distantLod) return;
        _regenLodTicks[p] += ticks;
        _regenLodCount[p]++;
    }

    // Heightmap.RebuildCollisionMesh.
    public static void ColliderRebuilt(long ticks)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        _colliderTicks[p] += ticks;
        _colliderCount[p]++;
    }

    public static void ObjectsCreated(int count, double ms)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        // The caller passes milliseconds, which are converted back to ticks so every total shares
        // one unit. At 0.0001 ms per tick, 2.5 ms becomes 25,000 ticks.
        _objectTicks[p] += (long)(ms / TicksToMs);
        _objectCount[p] += count;
        _objectCalls[p]++;
        // The peak is the largest count seen in a single call within this phase.
        if (count > _objectPeak[p]) _objectPeak[p] = count;
    }

    public static void Created(long ticks, int live)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        _createTicks[p] += ticks;
        // The live count and SpawnRush's loading limit are tracked as maxima across the whole run.
        if (live > _peakInstances) _peakInstances = live;
        if (SpawnRush.LastLoadingLimit > _peakCap) _peakCap = SpawnRush.LastLoadingLimit;
    }

    public static void Removed(long ticks, int gone)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        _removeTicks[p] += ticks;
        _removed[p] += gone;
    }

    // Time spent in an uncategorised method, summed by name.
    public static void Extra(string name, long ticks)
    {
        var p = _phase;
        if (!Enabled || p == Idle) return;
        long t;
        // TryGetValue leaves 0 for a new name, so the first call stores that call's ticks and a
        // call count of 1.
        _extra[p].TryGetValue(name, out t);
        _extra[p][name] = t + ticks;
        int c;
        _extraCalls[p].TryGetValue(name, out c);
        _extraCalls[p][name] = c + 1;
    }

    private static void ReportExtra(string label, int phase)
    {
        // A phase in which no suspect method ran prints no line at all.
        if (_extra[phase].Count == 0) return;
        var s = new StringBuilder("[probe] ").Append(label).Append(" suspects:");
        foreach (var kv in _extra[phase])
        {
            int c;
            _extraCalls[phase].TryGetValue(kv.Key, out c);
            s.Append(' ').Append(kv.Key).Append(' ')
                .Append((kv.Value * TicksToMs).ToString("0.0")).Append("ms x").Append(c);
        }
        FrameBudgetPlugin.Log.LogWarning(s.ToString());
    }

    private static void Report()
    {
        // The phase goes Idle before anything is printed, so recorders on either thread stop
        // adding to the arrays being reported.
        _phase = Idle;
        var zone = _zoneReadyMs < 0 ? "never" : (_zoneReadyMs / 1000).ToString("0.00") + "s";
        var area = _areaReadyMs < 0 ? "never" : (_areaReadyMs / 1000).ToString("0.00") + "s";
        // The cap prints "not patched" when SpawnRush never applied its limit, "vanilla" for any
        // peak of 100 or less, and the peak number otherwise.
        var cap = !SpawnRush.LimitApplied ? "not patched" : _peakCap <= 100 ? "vanilla" : _peakCap.ToString();
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] teleport {_totalMs / 1000:0.00}s | terrain-ready {zone} | area-ready {area} | spawn cap {cap}");
        // Integer percentage that guards against an empty area: 120 gate ZDOs of 480 gives 25, and
        // an area of 0 gives 0.
        var share = _areaZdos > 0 ? _gateZdos * 100 / _areaZdos : 0;
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] gate: 3x3 holds {_gateZdos} zdos of {_areaZdos} in the active area ({share}%); " +
            $"created during {_createdInGate[During]} in gate, {_createdOutside[During]} outside; " +
            $"after {_createdInGate[After]} in gate, {_createdOutside[After]} outside; " +
            $"{ViewPriority.Deferred} nature weights deferred since launch");
        ReportWork("during", During);
        ReportExtra("during", During);
        ReportWork("after", After);
        ReportExtra("after", After);
        ReportFrames("during", _framesDuring);
        ReportFrames("after", _framesAfter);
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] since launch: {TerrainPriority.Requested} terrain requests, {TerrainPriority.Promoted} promoted, " +
            $"{ZoneRush.ZonesCreated} zones rushed, {PortalWarm.Warms} destinations warmed, prefetch {PortalInterest.Served} peers / {PortalInterest.Queued} zdos; " +
            $"terrain cache {TerrainCache.Hits} hits / {TerrainCache.Misses} misses, {TerrainCache.Count} zones held; " +
            $"rebuilds {TerrainRebuild.Deferred} deferred, {TerrainRebuild.Flushed} flushed " +
            $"(this run: {TerrainRebuild.AllowedNow} allowed, {TerrainRebuild.DeferredNow} deferred); " +
            $"ghost zones held {GhostZones.Held}, range narrowed {LoadRange.Narrowed}, near-jump skips {LoadRange.Skipped}; " +
            $"arrival {ArrivalFloor.Holds} floor holds, {ArrivalGround.Lifts} ground lifts");
    }

    private static void ReportWork(string label, int phase)
    {
        // Interlocked.Read returns the whole 64-bit value even on a platform where a plain long
        // read is not atomic.
        var build = Interlocked.Read(ref _buildTicks[phase]) * TicksToMs;
        var repeat = Interlocked.Read(ref _repeatTicks[phase]) * TicksToMs;
        var builds = _buildCount[phase];
        // Queue depth and peak live are sampled only during the load, so the after line leaves
        // them out.
        var queue = phase == During ? $", peak queue {_peakQueue}" : string.Empty;
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] {label} builder: {builds} builds ({_buildDistant[phase]} distant lod), {build:0.0}ms, " +
            $"{(builds > 0 ? build / builds : 0):0.0}ms each, {_buildRepeat[phase]} repeats worth {repeat:0.0}ms{queue}");
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] {label} main: spawnZone {_spawnTicks[phase] * TicksToMs:0.0}ms ({_spawnOk[phase]} created, {_spawnBlocked[phase]} blocked), " +
            $"regenerate {_regenTicks[phase] * TicksToMs:0.0}ms x{_regenCount[phase]} " +
            $"(lod {_regenLodTicks[phase] * TicksToMs:0.0}ms x{_regenLodCount[phase]}, collider {_colliderTicks[phase] * TicksToMs:0.0}ms x{_colliderCount[phase]}), " +
            $"objects {_objectTicks[phase] * TicksToMs:0.0}ms x{_objectCount[phase]} in {_objectCalls[phase]} passes, peak {_objectPeak[phase]}/pass");
        var live = phase == During ? $", peak live {_peakInstances}" : string.Empty;
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] {label} split: create {_createTicks[phase] * TicksToMs:0.0}ms, " +
            $"remove {_removeTicks[phase] * TicksToMs:0.0}ms destroying {_removed[phase]}{live}");
    }

    // Reported rather than only averaged, so a single long frame stays visible.
    private static void ReportFrames(string label, List<float> frames)
    {
        // A phase without samples still prints a line, so the report always has the same shape.
        if (frames.Count == 0)
        {
            FrameBudgetPlugin.Log.LogWarning($"[probe] {label} frames: no samples");
            return;
        }
        // The sort happens in place; worst is then the last element and the slowest hundredth is
        // the tail. Begin clears the list before it is reused.
        frames.Sort();
        double sum = 0;
        foreach (var f in frames) sum += f;
        var worst = frames[frames.Count - 1];
        var avg = sum / frames.Count;
        // 1% low: the mean of the slowest hundredth.
        var take = Mathf.Max(1, frames.Count / 100);
        double slow = 0;
        // The slowest hundredth always holds at least one frame. With 250 samples, take is 2, and
        // low is the mean of the two longest frames.
        for (var i = frames.Count - take; i < frames.Count; i++) slow += frames[i];
        var low = slow / take;
        // The two thresholds are counted independently, so a 120 ms frame adds to both counts.
        int over33 = 0, over100 = 0;
        foreach (var f in frames)
        {
            if (f > 33) over33++;
            if (f > 100) over100++;
        }
        FrameBudgetPlugin.Log.LogWarning(
            $"[probe] {label} frames: {frames.Count} samples, avg {avg:0.0}ms, " +
            $"1% low {low:0.0}ms ({1000 / Math.Max(0.001, low):0} fps), worst {worst:0.0}ms, " +
            $">33ms x{over33}, >100ms x{over100}");
    }

    private static void ResetAll()
    {
        // Only the phase and frame samples are cleared; the counters are zeroed by the next Begin.
        _phase = Idle;
        _framesDuring.Clear(); _framesAfter.Clear();
    }
}

/// <summary>
/// These patch classes name no target in their attribute: TargetMethod supplies the method, and
/// when Prepare returns false Harmony skips the class, so nothing is patched unless the probe
/// switch is present and the method exists.
/// </summary>
[HarmonyPatch]
internal static class Patch_HeightmapBuilder_Build_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(HeightmapBuilder), "Build");

    /// <summary>
    /// Harmony passes the __state set by the prefix to the postfix of the same call, so each call
    /// measures its own elapsed ticks.
    /// </summary>
    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(HeightmapBuilder.HMBuildData data, long __state)
    {
        // A null build result has no center to key on, so the call is not recorded.
        if (data == null) return;
        LoadProbe.Built(data.m_center, data.m_distantLod, Stopwatch.GetTimestamp() - __state);
    }
}

[HarmonyPatch]
internal static class Patch_ZNetScene_CreateObject_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(ZNetScene), "CreateObject");

    private static void Postfix(ZDO zdo, GameObject __result)
    {
        // Only a call that produced an instance is counted, inside or outside the gate.
        if (__result != null) LoadProbe.ObjectCreated(zdo);
    }
}

// Per-frame updaters whose cost scales with instance count; their totals are
// reported as suspects.
[HarmonyPatch]
internal static class Patch_WearNTearUpdater_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(WearNTearUpdater), "UpdateWearNTear");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(long __state)
    {
        LoadProbe.Extra("wearntear", Stopwatch.GetTimestamp() - __state);
    }
}

[HarmonyPatch]
internal static class Patch_ZDOMan_Update_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(ZDOMan), "Update");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(long __state)
    {
        LoadProbe.Extra("zdoman", Stopwatch.GetTimestamp() - __state);
    }
}

[HarmonyPatch]
internal static class Patch_ClutterSystem_Update_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(ClutterSystem), "Update");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(long __state)
    {
        LoadProbe.Extra("clutter", Stopwatch.GetTimestamp() - __state);
    }
}

[HarmonyPatch]
internal static class Patch_ZNetScene_CreateObjects_Split
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(ZNetScene), "CreateObjects");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(ZNetScene __instance, long __state)
    {
        // The live count passed in is taken after the pass returns, so the peak reflects instances
        // that exist once creation has run.
        LoadProbe.Created(Stopwatch.GetTimestamp() - __state, SpawnCost.Count(__instance));
    }
}

[HarmonyPatch]
internal static class Patch_ZNetScene_RemoveObjects_Split
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(ZNetScene), "RemoveObjects");

    private static void Prefix(ZNetScene __instance, out long[] __state)
    {
        // The prefix saves the start timestamp together with the instance count before removal,
        // packed into one long array.
        __state = new[] { Stopwatch.GetTimestamp(), SpawnCost.Count(__instance) };
    }

    private static void Postfix(ZNetScene __instance, long[] __state)
    {
        // The destroyed count is the count before minus the count after, clamped at zero: 500
        // before and 480 after gives 20, and net growth gives 0.
        var gone = Mathf.Max(0, (int)__state[1] - SpawnCost.Count(__instance));
        LoadProbe.Removed(Stopwatch.GetTimestamp() - __state[0], gone);
    }
}

[HarmonyPatch]
internal static class Patch_ZoneSystem_SpawnZone_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(ZoneSystem), "SpawnZone");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(bool __result, long __state)
    {
        LoadProbe.Spawned(__result, Stopwatch.GetTimestamp() - __state);
    }
}

[HarmonyPatch]
internal static class Patch_Heightmap_Regenerate_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Heightmap), "Regenerate");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(Heightmap __instance, long __state)
    {
        // A skipped pass returns before the mesh and paint work; counting its
        // near-zero ticks as a rebuild would make it look free rather than saved.
        if (TerrainRebuild.Skipped) return;
        // A Heightmap instance that is null is recorded as a near, not distant-LOD, regeneration.
        LoadProbe.Regenerated(
            Stopwatch.GetTimestamp() - __state,
            __instance != null && __instance.IsDistantLod);
    }
}

[HarmonyPatch]
internal static class Patch_Heightmap_RebuildCollisionMesh_Probe
{
    private static bool Prepare() => LoadProbe.Enabled && TargetMethod() != null;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh");

    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void Postfix(long __state)
    {
        LoadProbe.ColliderRebuilt(Stopwatch.GetTimestamp() - __state);
    }
}
