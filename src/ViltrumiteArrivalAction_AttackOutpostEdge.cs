/*
 * Lands arriving fliers on random standable cells along the edge of an outpost's map, drafted and
 * ready to fight. The only saved state is the outpost. The action stays valid while the outpost
 * sits on the destination tile, and it asks for a long event when the outpost has no map yet. On
 * arrival, each carried thing is taken out of its transporter and spawned on its own edge cell,
 * and the camera jumps to the first one spawned.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Viltrumites;

public class ViltrumiteArrivalAction_AttackOutpostEdge : TransportersArrivalAction
{
    private ViltrumiteOrbitalOutpost outpost;

    /// <summary>
    /// Parameterless constructor for Scribe to use when loading a save; outpost is then filled in
    /// by ExposeData.
    /// </summary>
    public ViltrumiteArrivalAction_AttackOutpostEdge()
    {
    }

    public ViltrumiteArrivalAction_AttackOutpostEdge(ViltrumiteOrbitalOutpost outpost)
    {
        this.outpost = outpost;
    }

    public override bool GeneratesMap => true;

    public override FloatMenuAcceptanceReport StillValid(IEnumerable<IThingHolder> pods,
        PlanetTile destinationTile)
    {
        // Valid only while the outpost exists and its tile equals the destination.
        return outpost != null && outpost.Tile == destinationTile;
    }

    public override bool ShouldUseLongEvent(List<ActiveTransporterInfo> transporters, PlanetTile tile)
    {
        return outpost == null || !outpost.HasMap;
    }

    public override void Arrived(List<ActiveTransporterInfo> transporters, PlanetTile tile)
    {
        // Uses the outpost's loaded map; otherwise it gets or generates a map for the arrival
        // tile.
        Map map = outpost != null && outpost.HasMap ? outpost.Map : GetOrGenerateMapUtility.GetOrGenerateMap(tile);
        TransportersArrivalActionUtility.RemovePawnsFromWorldPawns(transporters);
        Thing firstSpawned = null;
        for (int i = 0; i < transporters.Count; i++)
        {
            ActiveTransporterInfo activeTransporterInfo = transporters[i];
            // Index 0 is always taken and removed, so the loop drains the container, and every
            // item searches for its own edge cell.
            while (activeTransporterInfo.innerContainer.Count > 0)
            {
                Thing item = activeTransporterInfo.innerContainer[0];
                IntVec3 cell = FindEdgeCell(map);
                activeTransporterInfo.innerContainer.Remove(item);
                Thing spawned = GenSpawn.Spawn(item, cell, map);
                if (firstSpawned == null)
                {
                    firstSpawned = spawned;
                }

                // Player pawns that have a drafter arrive drafted.
                if (spawned is Pawn pawn && pawn.Faction == Faction.OfPlayer && pawn.drafter != null)
                {
                    pawn.drafter.Drafted = true;
                }
            }
        }

        if (firstSpawned != null)
        {
            CameraJumper.TryJumpAndSelect(firstSpawned);
        }
    }

    /// <summary>
    /// Tries 200 random edge cells first. It then scans the top and bottom rows left to right, then
    /// the right and left columns bottom to top. If no edge cell is standable, it returns the map
    /// center, which is not itself checked.
    /// </summary>
    private static IntVec3 FindEdgeCell(Map map)
    {
        for (int i = 0; i < 200; i++)
        {
            IntVec3 candidate = RandomEdgeCell(map);
            if (candidate.InBounds(map) && candidate.Standable(map))
            {
                return candidate;
            }
        }

        for (int i = 0; i < map.Size.x; i++)
        {
            IntVec3 top = new IntVec3(i, 0, map.Size.z - 1);
            if (top.InBounds(map) && top.Standable(map))
            {
                return top;
            }

            IntVec3 bottom = new IntVec3(i, 0, 0);
            if (bottom.InBounds(map) && bottom.Standable(map))
            {
                return bottom;
            }
        }

        for (int i = 0; i < map.Size.z; i++)
        {
            IntVec3 right = new IntVec3(map.Size.x - 1, 0, i);
            if (right.InBounds(map) && right.Standable(map))
            {
                return right;
            }

            IntVec3 left = new IntVec3(0, 0, i);
            if (left.InBounds(map) && left.Standable(map))
            {
                return left;
            }
        }

        return map.Center;
    }

    /// <summary>
    /// Picks one of four sides with equal chance: 0 is the bottom row, 1 the top row, 2 the left
    /// column, 3 the right column. The int Rand.Range excludes its upper bound, so x runs from 0 to
    /// Size.x - 1.
    /// </summary>
    private static IntVec3 RandomEdgeCell(Map map)
    {
        int side = Rand.Range(0, 4);
        if (side == 0)
        {
            return new IntVec3(Rand.Range(0, map.Size.x), 0, 0);
        }

        if (side == 1)
        {
            return new IntVec3(Rand.Range(0, map.Size.x), 0, map.Size.z - 1);
        }

        if (side == 2)
        {
            return new IntVec3(0, 0, Rand.Range(0, map.Size.z));
        }

        return new IntVec3(map.Size.x - 1, 0, Rand.Range(0, map.Size.z));
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref outpost, "outpost");
    }
}
