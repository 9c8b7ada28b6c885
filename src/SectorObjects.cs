using System.Collections.Generic;
using HarmonyLib;

namespace ValheimFrameBudget
{
// Objects of a sector and the sectors right around it.
internal static class SectorObjects
{
    /// <summary>
    /// The arguments select the target sector and a one-sector ring around it, so a 3×3 block of
    /// sectors.
    /// </summary>
    private static readonly SimulationDistance Neighbourhood = new SimulationDistance(1, 0, true);

    public static void FindNeighbourhood(Vector2s sector, List<ZDO> results)
    {
        ZDOMan.instance.FindSectorObjects(sector, Neighbourhood, results, null);
    }
}
}
