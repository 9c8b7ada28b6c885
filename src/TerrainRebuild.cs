using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    /// <summary>
    /// The catch-up after a load: for Tuning.CatchUpSeconds after each load
    /// SpawnRush.PassLimit holds each creation pass to the catch-up budget.
    ///
    /// With Tuning.DeferTerrainRebuilds on, a heightmap rebuild asked for
    /// while a load runs or during the catch-up is held back; the catch-up
    /// runs up to Tuning.CatchUpRebuilds of them a frame, and Flush runs the
    /// rest when the load finishes and when the catch-up ends.
    /// </summary>
    internal static class TerrainRebuild
    {
        private static readonly List<Heightmap> _held = new List<Heightmap>();
        private static float _catchUpUntil;
        // Set while a held rebuild is run here, so the prefix lets it through.
        private static bool _running;

        public static bool CatchingUp { get; private set; }

        /// <summary>True when the Regenerate call now finishing was held back
        /// instead of run.</summary>
        public static bool Skipped { get; private set; }

        /// <summary>Rebuilds held back since launch.</summary>
        public static int Deferred { get; private set; }

        /// <summary>Held rebuilds run by Flush since launch.</summary>
        public static int Flushed { get; private set; }

        /// <summary>Held rebuilds run by the catch-up in this run.</summary>
        public static int AllowedNow { get; private set; }

        /// <summary>Rebuilds held back in this run.</summary>
        public static int DeferredNow { get; private set; }

        private static bool Enabled => FrameBudgetPlugin.Cfg != null && FrameBudgetPlugin.Cfg.Enabled.Value;

        public static void BeginCatchUp()
        {
            CatchingUp = true;
            _catchUpUntil = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.CatchUpSeconds);
        }

        public static void PumpCatchUp()
        {
            if (!CatchingUp)
                return;
            if (Time.realtimeSinceStartup >= _catchUpUntil)
            {
                CatchingUp = false;
                Flush();
                return;
            }
            // Without deferral nothing is ever held, so this runs nothing.
            for (int i = 0; i < Tuning.CatchUpRebuilds && _held.Count > 0; i++)
            {
                Heightmap heightmap = _held[0];
                _held.RemoveAt(0);
                if (Run(heightmap))
                    AllowedNow++;
            }
        }

        public static void Flush()
        {
            // The list is copied first, since a rebuild may be asked for again while it runs.
            List<Heightmap> held = new List<Heightmap>(_held);
            _held.Clear();
            foreach (Heightmap heightmap in held)
                if (Run(heightmap))
                    Flushed++;
        }

        public static void ResetRun()
        {
            AllowedNow = 0;
            DeferredNow = 0;
            Skipped = false;
        }

        // Runs a held rebuild unless its heightmap is gone.
        private static bool Run(Heightmap heightmap)
        {
            if (heightmap == null)
                return false;
            _running = true;
            try { heightmap.Regenerate(); }
            finally { _running = false; }
            return true;
        }

        internal static bool Hold(Heightmap heightmap)
        {
            Skipped = false;
            if (!Tuning.DeferTerrainRebuilds || !Enabled || _running || !(LoadMode.Active || CatchingUp))
                return false;
            // A heightmap already waiting is rebuilt once, with the terrain as it is then.
            if (!_held.Contains(heightmap))
                _held.Add(heightmap);
            Skipped = true;
            Deferred++;
            DeferredNow++;
            return true;
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    internal static class Patch_Heightmap_Regenerate_Defer
    {
        private static bool Prepare()
        {
            // Only installed where deferral is switched on.
            return Tuning.DeferTerrainRebuilds;
        }

        private static bool Prefix(Heightmap __instance)
        {
            return !TerrainRebuild.Hold(__instance);
        }
    }
}
