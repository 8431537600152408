/*
 * Lets caravans made only of fliers cross world tiles the path grid marks impassable, at a fixed,
 * configurable number of ticks per tile. A pawn can fly if it is alive, not downed and has any of
 * four flight genes active, and a caravan qualifies only when it has pawns and all of them can
 * fly. The passability postfixes get no caravan, so the SetupMoveIntoNextTile prefix stores the
 * flying caravan in a shared static field that they read during that call; a finalizer then clears
 * it. Further patches replace the tile cost, the per-tick payment, ticks-per-move and its
 * explanation, and TryMakeDirectFlightPath builds a greedy path costed at the same speed.
 */
using System;
using System.Collections.Generic;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace Viltrumites;

public static class ViltrumiteCaravanFlightUtility
{
    /// <summary>
    /// Set only while SetupMoveIntoNextTile runs for a flying caravan, and null otherwise, so
    /// passability elsewhere is unchanged.
    /// </summary>
    public static Caravan PassabilityOverrideCaravan;

    /// <summary>
    /// Falls back to 60 ticks per tile when the mod settings are not loaded.
    /// </summary>
    public static int FlyingCaravanTicksPerTile => Mod.Settings != null ? Mod.Settings.WorldFlightTicksPerTile : ViltrumitesSettings.DefaultWorldFlightTicksPerTile;

    /// <summary>
    /// A null or empty caravan cannot fly, and a single pawn that cannot fly grounds the whole
    /// caravan.
    /// </summary>
    public static bool CanCaravanFly(Caravan caravan)
    {
        if (caravan == null || caravan.PawnsListForReading.NullOrEmpty())
        {
            return false;
        }

        for (int i = 0; i < caravan.PawnsListForReading.Count; i++)
        {
            Pawn pawn = caravan.PawnsListForReading[i];
            if (!CanPawnFlyOnWorldMap(pawn))
            {
                return false;
            }
        }

        return true;
    }

    public static bool CanPawnFlyOnWorldMap(Pawn pawn)
    {
        if (pawn == null || pawn.Dead || pawn.Downed || pawn.genes == null)
        {
            return false;
        }

        return pawn.genes.HasActiveGene(Definitions.Flight) ||
               pawn.genes.HasActiveGene(Definitions.EliteViltrumiteFlight) ||
               pawn.genes.HasActiveGene(Definitions.BloodOfArgallFlight) ||
               pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteFlight);
    }

    /// <summary>
    /// Walks greedily: at each step it moves to the unvisited neighbor with the smallest traversal
    /// distance to the destination, and on a tie the first neighbor found is kept. Start and
    /// destination on different layers fail at once. The walk also fails if it runs out of steps or
    /// reaches a tile with no unvisited neighbors.
    /// </summary>
    public static bool TryMakeDirectFlightPath(PlanetTile startTile, PlanetTile destTile, out WorldPath path)
    {
        path = null;
        if (!startTile.Valid || !destTile.Valid || startTile.Layer != destTile.Layer)
        {
            return false;
        }

        var result = new List<PlanetTile>();
        var current = startTile;
        result.Add(current);

        // Step budget is the start's traversal distance plus 100; for example, a distance of 12
        // allows 112 steps.
        int maxSteps = Find.WorldGrid.TraversalDistanceBetween(startTile, destTile, true, 100000) + 100;
        for (int step = 0; step < maxSteps; step++)
        {
            if (current == destTile)
            {
                break;
            }

            PlanetTile next = PlanetTile.Invalid;
            int bestDistance = int.MaxValue;
            int neighborCount = Find.WorldGrid.GetTileNeighborCount(current);
            for (int i = 0; i < neighborCount; i++)
            {
                PlanetTile neighbor = Find.WorldGrid.GetTileNeighbor(current, i);
                if (!neighbor.Valid || result.Contains(neighbor))
                {
                    continue;
                }

                int distance = Find.WorldGrid.TraversalDistanceBetween(neighbor, destTile, true, 100000);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    next = neighbor;
                }
            }

            if (!next.Valid)
            {
                return false;
            }

            current = next;
            result.Add(current);
        }

        if (current != destTile)
        {
            return false;
        }

        // The tiles are added at the start from last to first, so the start tile ends up in front.
        // The cost counts every tile, start included: 5 tiles at 60 ticks per tile gives 300.
        path = Find.WorldPathPool.GetEmptyWorldPath();
        for (int i = result.Count - 1; i >= 0; i--)
        {
            path.AddNodeAtStart(result[i]);
        }

        path.SetupFound(result.Count * FlyingCaravanTicksPerTile, startTile.Layer);
        return true;
    }
}

[HarmonyPatch]
public static class WorldPathGridPassableViltrumiteFlight_Patch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(WorldPathGrid), nameof(WorldPathGrid.Passable),
            new[] { typeof(PlanetTile) });
    }

    /// <summary>
    /// Flips an impassable result only while a flying caravan is stored; with the field null,
    /// CanCaravanFly returns false and the original result passes through.
    /// </summary>
    private static bool Postfix(bool result)
    {
        if (!result && ViltrumiteCaravanFlightUtility.CanCaravanFly(ViltrumiteCaravanFlightUtility.PassabilityOverrideCaravan))
        {
            return true;
        }

        return result;
    }
}

[HarmonyPatch]
public static class WorldPathGridPassableFastViltrumiteFlight_Patch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(WorldPathGrid), nameof(WorldPathGrid.PassableFast),
            new[] { typeof(PlanetTile) });
    }

    private static bool Postfix(bool result)
    {
        if (!result && ViltrumiteCaravanFlightUtility.CanCaravanFly(ViltrumiteCaravanFlightUtility.PassabilityOverrideCaravan))
        {
            return true;
        }

        return result;
    }
}

[HarmonyPatch]
public static class CaravanSetupMoveIntoNextTileViltrumiteFlight_Patch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Caravan_PathFollower), "SetupMoveIntoNextTile");
    }

    private static void Prefix(Caravan ___caravan)
    {
        if (ViltrumiteCaravanFlightUtility.CanCaravanFly(___caravan))
        {
            ViltrumiteCaravanFlightUtility.PassabilityOverrideCaravan = ___caravan;
        }
    }

    /// <summary>
    /// Replaces the computed cost of entering the next tile with the flight speed, so terrain does
    /// not change a flying caravan's speed.
    /// </summary>
    private static void Postfix(Caravan ___caravan, ref float ___nextTileCostLeft, ref float ___nextTileCostTotal)
    {
        if (ViltrumiteCaravanFlightUtility.CanCaravanFly(___caravan))
        {
            ___nextTileCostLeft = ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile;
            ___nextTileCostTotal = ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile;
        }
    }

    /// <summary>
    /// Runs whether or not the method threw, so the stored caravan is always cleared before other
    /// path checks.
    /// </summary>
    private static void Finalizer()
    {
        ViltrumiteCaravanFlightUtility.PassabilityOverrideCaravan = null;
    }
}

[HarmonyPatch]
public static class CaravanPatherTickViltrumiteFlightSpeedPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Caravan_PathFollower), "PatherTickInterval");
    }

    /// <summary>
    /// Rescales a move already in progress when the flight speed setting differs from its total,
    /// keeping the fraction already done.
    /// </summary>
    private static void Prefix(Caravan ___caravan, ref float ___nextTileCostLeft, ref float ___nextTileCostTotal)
    {
        if (!ViltrumiteCaravanFlightUtility.CanCaravanFly(___caravan) || ___nextTileCostTotal <= 0f)
        {
            return;
        }

        float targetNextTileCostTotal = ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile;
        if (Mathf.Approximately(___nextTileCostTotal, targetNextTileCostTotal))
        {
            return;
        }

        // For example, a total of 300 with 150 left is 50% done; at 60 ticks per tile this becomes
        // 60 total and 30 left. At least 1 is always left.
        float progress = Mathf.Clamp01(1f - ___nextTileCostLeft / ___nextTileCostTotal);
        ___nextTileCostTotal = targetNextTileCostTotal;
        ___nextTileCostLeft = Mathf.Max(1f, targetNextTileCostTotal * (1f - progress));
    }
}

[HarmonyPatch]
public static class CaravanCostToPayThisTickViltrumiteFlightPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Caravan_PathFollower), "CostToPayThisTick");
    }

    /// <summary>
    /// A flying caravan pays a flat 1 toward the tile cost in place of the normal computed amount.
    /// </summary>
    private static float Postfix(float result, Caravan ___caravan)
    {
        if (ViltrumiteCaravanFlightUtility.CanCaravanFly(___caravan))
        {
            return 1f;
        }

        return result;
    }
}

[HarmonyPatch]
public static class CaravanTicksPerMoveViltrumiteFlightPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.PropertyGetter(typeof(Caravan), nameof(Caravan.TicksPerMove));
    }

    /// <summary>
    /// Reports the flight speed as the caravan's ticks per move, so anything reading this property
    /// sees it.
    /// </summary>
    private static int Postfix(int result, Caravan __instance)
    {
        if (ViltrumiteCaravanFlightUtility.CanCaravanFly(__instance))
        {
            return ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile;
        }

        return result;
    }
}

[HarmonyPatch]
public static class CaravanTicksPerMoveExplanationViltrumiteFlightPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.PropertyGetter(typeof(Caravan), nameof(Caravan.TicksPerMoveExplanation));
    }

    /// <summary>
    /// Replaces the speed breakdown text for flying caravans with a single line naming the flight
    /// speed.
    /// </summary>
    private static string Postfix(string result, Caravan __instance)
    {
        if (ViltrumiteCaravanFlightUtility.CanCaravanFly(__instance))
        {
            return $"Viltrumite world flight speed: {ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile} ticks per tile.";
        }

        return result;
    }
}
