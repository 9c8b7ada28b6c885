using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValheimFrameBudget
{
    /// <summary>
    /// Debug measurement only. Reports what is loaded, then measures the CPU
    /// cost of instantiating copies of the most common loaded prefab under an
    /// inactive host.
    ///
    /// Three timings are taken over the same N copies:
    ///
    ///   - "sync loop":  one synchronous Object.Instantiate loop.
    ///   - "async + WaitForCompletion": InstantiateAsync, then
    ///                  WaitForCompletion immediately, blocking.
    ///   - "async across frames": InstantiateAsync allowed to spread across
    ///                  frames, polled until done.
    ///
    /// Runs once, only when the game is started with -fastloading-bench.
    /// Inert otherwise.
    /// </summary>
    internal static class InstantiateBench
    {
        /// <summary>
        /// Read once at type load; the bench cannot be switched on later in the session.
        /// </summary>
        private static readonly bool Enabled =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fastloading-bench") >= 0;

        // Enough to dirty the caches and reach steady allocator state before
        // anything is measured.
        private const int WarmUp = 64;
        private const int Count = 1000;

        private static bool _done;

        // ZNetScene's private instance table, resolved once; a failure reads
        // as nothing loaded.
        private static readonly FieldInfo Instances =
            AccessTools.Field(typeof(ZNetScene), "m_instances");

        /// <summary>
        /// Waits 20 seconds after level load with a player present, so the census sees a settled
        /// world.
        /// </summary>
        public static bool Pending =>
            Enabled &&
            !_done &&
            Player.m_localPlayer != null &&
            ZNetScene.instance != null &&
            Time.timeSinceLevelLoad > 20f;

        public static IEnumerator Run()
        {
            // Set before any yield, so the bench never starts twice even if Run is interrupted.
            _done = true;

            List<KeyValuePair<GameObject, int>> ranked = Census(out int total);
            if (ranked.Count == 0)
            {
                FrameBudgetPlugin.Log.LogWarning("[bench] nothing loaded to measure");
                yield break;
            }
            ReportCensus(ranked, total);
            PrefabSurvey.Report(ranked, 20);

            GameObject prefab = ranked[0].Key;
            int living = ranked[0].Value;
            int count = Count;

            GameObject host = new GameObject("FastLoadingBench");
            // An inactive host keeps its copies inactive, so their Awake does not run and they do
            // not join ZNetScene.
            host.SetActive(false);
            Transform parent = host.transform;

            FrameBudgetPlugin.Log.LogWarning(
                $"[bench] prefab {prefab.name} ({living} live instances), {count} copies, " +
                "Awake suppressed");

            Warm(prefab, parent);
            // A frame passes between phases so destruction and frame work of one phase are not
            // timed in the next.
            yield return null;

            var sw = Stopwatch.StartNew();

            // synchronous loop
            for (int i = 0; i < count; i++)
                Object.Instantiate(prefab, parent);
            double sync = sw.Elapsed.TotalMilliseconds;
            // DestroyImmediate empties the host before the next phase, so each phase starts from
            // zero children.
            Clear(parent);
            yield return null;

            // async, WaitForCompletion immediately
            sw.Restart();
            var op = Object.InstantiateAsync(prefab, count, parent);
            op.WaitForCompletion();
            double blocked = sw.Elapsed.TotalMilliseconds;
            Clear(parent);
            yield return null;

            // async, spread across frames
            sw.Restart();
            var op2 = Object.InstantiateAsync(prefab, count, parent);
            int frames = 0;
            // isDone is polled once per frame, so the frame count and wall time include whole
            // frames of other game work.
            while (!op2.isDone)
            {
                frames++;
                yield return null;
            }
            double spread = sw.Elapsed.TotalMilliseconds;
            Clear(parent);

            Object.Destroy(host);

            FrameBudgetPlugin.Log.LogWarning(
                $"[bench] sync loop: {sync:0.0}ms total, {sync / count:0.000}ms each");
            FrameBudgetPlugin.Log.LogWarning(
                $"[bench] async + WaitForCompletion: {blocked:0.0}ms total, " +
                $"{blocked / count:0.000}ms each, " +
                $"{(blocked > 0 ? sync / blocked : 0):0.00}x versus the loop");
            FrameBudgetPlugin.Log.LogWarning(
                $"[bench] async across frames: {spread:0.0}ms wall over {frames} frames, " +
                $"{spread / count:0.000}ms each");
        }

        private static void Warm(GameObject prefab, Transform parent)
        {
            for (int i = 0; i < WarmUp; i++)
                Object.Instantiate(prefab, parent);
            Clear(parent);
        }

        private static void Clear(Transform parent)
        {
            // Children are destroyed from the end so the indices still to visit stay valid.
            for (int i = parent.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// Every instance ZNetScene is holding, counted per prefab hash, with
        /// the most common first. The bench host is inactive and unregistered,
        /// so its copies are not in this table.
        /// </summary>
        private static List<KeyValuePair<GameObject, int>> Census(out int total)
        {
            total = 0;
            var ranked = new List<KeyValuePair<GameObject, int>>();
            if (Instances == null || ZNetScene.instance == null)
                return ranked;                         // field removed: report nothing, not wrong
            if (!(Instances.GetValue(ZNetScene.instance) is System.Collections.IDictionary table))
                return ranked;                         // not the shape this was written against

            var counts = new Dictionary<int, int>();
            foreach (object value in table.Values)
            {
                var view = value as ZNetView;
                var zdo = view != null ? view.GetZDO() : null;
                if (zdo == null)
                    continue;                          // a view without a ZDO
                int hash = zdo.GetPrefab();
                // A missing hash leaves n at 0, so the first instance stores 1.
                counts.TryGetValue(hash, out int n);
                counts[hash] = n + 1;
                total++;
            }

            foreach (var pair in counts)
            {
                // Hashes with no prefab are dropped from the ranking but still counted in total.
                GameObject p = ZNetScene.instance.GetPrefab(pair.Key);
                if (p != null)
                    ranked.Add(new KeyValuePair<GameObject, int>(p, pair.Value));
            }
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            return ranked;
        }

        private static void ReportCensus(List<KeyValuePair<GameObject, int>> ranked, int total)
        {
            int pieces = 0;
            foreach (var pair in ranked)
                if (pair.Key.GetComponent<Piece>() != null)
                    pieces += pair.Value;
            // Integer percentage rounded down: 7 pieces of 30 objects gives 23.
            int share = total > 0 ? pieces * 100 / total : 0;
            FrameBudgetPlugin.Log.LogWarning(
                $"[bench] loaded: {total} objects of {ranked.Count} kinds; " +
                $"{pieces} are built pieces ({share}%)");
            var top = new System.Text.StringBuilder("[bench] top:");
            // At most the 15 most common prefabs are listed.
            for (int i = 0; i < ranked.Count && i < 15; i++)
                top.Append(' ').Append(ranked[i].Key.name).Append('=').Append(ranked[i].Value);
            FrameBudgetPlugin.Log.LogWarning(top.ToString());
        }
    }
}
