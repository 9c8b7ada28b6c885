/*
 * Holds fixed tuning values as static readonly fields, alongside a small attribute class whose
 * nullable Order field can carry a display order for a config entry. No value here is read within
 * this file; the names suffixed Ms are millisecond budgets, and the two values after the "Off by
 * default" comment are false and zero.
 */
namespace ValheimFrameBudget;

sealed class ConfigurationManagerAttributes
{
    public int? Order;
}

// Fixed tuning values.
static class Tuning
{
    internal static readonly float FloorGrace = 0.5f;

    internal static readonly float LoadBudgetMs = 50f;
    internal static readonly float SpawnBudgetMs = 100f;
    internal static readonly float WarmRadius = 30f;

    internal static readonly int SendBoostFactor = 4;
    internal static readonly float SendBoostSeconds = 8f;

    internal static readonly float ArrivalMaxDrop = 1.5f;
    internal static readonly float ArrivalFloorWait = 10f;
    internal static readonly float ArrivalQuiet = 0.75f;
    internal static readonly float ArrivalFirstWait = 3f;
    internal static readonly float ArrivalGroundWatch = 5f;

    // The catch-up's own frame budget for the upgrades that run on the main
    // thread.
    internal static readonly float CatchUpBudgetMs = 6f;
    internal static readonly float CatchUpSeconds = 6f;

    // Off by default.
    internal static readonly bool DeferTerrainRebuilds = false;
    internal static readonly int CatchUpRebuilds = 0;
}
