using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimFrameBudget
{
    // Holds back the support check of a recently created piece while objects in its
    // sector or a neighbouring one are still waiting to be created, for at most two
    // minutes after the piece was created.
    internal static class StructureGuard
    {
        const float MaxHold = 120f;

        // WearNTear.m_createTime and ZNetScene.m_tempCurrentObjects2 are private; if
        // either is missing the guard is unavailable.
        static readonly AccessTools.FieldRef<WearNTear, float> CreateTime = Field<WearNTear, float>("m_createTime");
        static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Pending = Field<ZNetScene, List<ZDO>>("m_tempCurrentObjects2");
        static readonly HashSet<int> PendingSectors = new HashSet<int>();
        static int _collectedFrame = -1;

        // Null rather than a throw, so a missing field degrades to "Available = false"
        // instead of taking the whole type down with a TypeInitializationException.
        static AccessTools.FieldRef<TObject, TField> Field<TObject, TField>(string name)
        {
            try { return AccessTools.FieldRefAccess<TObject, TField>(name); }
            catch (Exception) { return null; }
        }

        internal static bool Available { get { return CreateTime != null && Pending != null; } }
        public static int Held { get; private set; }

        // Neighbouring sectors count: a support standing in the next sector over and
        // pending as well still belongs to a build that has not finished.
        internal static bool MayCheck(WearNTear piece, float time)
        {
            if (FrameBudgetPlugin.Cfg == null || !FrameBudgetPlugin.Cfg.Enabled.Value || ZNetScene.instance == null)
                return true;
            // A negative creation time is treated as unknown and never holds the check.
            float created = CreateTime(piece);
            if (created < 0f)
                return true;
            // Beyond MaxHold seconds the check always runs, so a piece cannot be held indefinitely
            // by a sector that never finishes loading.
            if (time - created > MaxHold)
                return true;
            Collect();
            // Collect runs at most once per frame, so all pieces checked in the same frame share
            // one pass over the pending list.
            if (PendingSectors.Count == 0)
                return true;
            Vector2s sector = ZoneSystem.GetZone(piece.transform.position);
            // The 3 by 3 block around the piece's sector is tested.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (PendingSectors.Contains(Key(sector.x + dx, sector.y + dy)))
                    {
                        Held++;
                        return false;
                    }
            return true;
        }

        static int Key(int x, int y)
        {
            // The x is shifted into the high bits and y masked to 16 bits, so sectors with
            // coordinates inside the signed 16-bit range get distinct keys. Example: (1, -1) gives
            // 0x1FFFF.
            return (x << 16) ^ (y & 0xffff);
        }

        static void Collect()
        {
            if (_collectedFrame == Time.frameCount)
                return;
            _collectedFrame = Time.frameCount;
            PendingSectors.Clear();
            ZNetScene scene = ZNetScene.instance;
            List<ZDO> pending = Pending(scene);
            if (pending == null)
                return;
            foreach (ZDO zdo in pending)
            {
                // Already-created objects and those with no known prefab do not hold a sector
                // back.
                if (zdo == null || zdo.Created || scene.GetPrefab(zdo.GetPrefab()) == null)
                    continue;
                Vector2s sector = zdo.GetSector();
                PendingSectors.Add(Key(sector.x, sector.y));
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "ShouldUpdate")]
    internal static class Patch_WearNTear_ShouldUpdate_Guard
    {
        static bool Prepare()
        {
            if (!StructureGuard.Available)
                FrameBudgetPlugin.Log.LogError("[portal] WearNTear.m_createTime or ZNetScene.m_tempCurrentObjects2 unavailable; structure guard disabled");
            return StructureGuard.Available;
        }

        static void Postfix(WearNTear __instance, float __0, ref bool __result)
        {
            // The postfix only turns a true into false; it never lets an update run that vanilla
            // skipped.
            if (__result && !StructureGuard.MayCheck(__instance, __0))
                __result = false;
        }
    }
}
