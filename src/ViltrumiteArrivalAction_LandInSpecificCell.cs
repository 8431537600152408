/*
 * Lands carried fliers near the center of a chosen map as crash-landing skyfallers and posts a
 * message naming the arrival. The map parent and the flying pawn are given at construction and
 * saved by reference. For each transporter, a drop spot near the center is found, and a
 * ViltrumiteIncoming skyfaller is spawned there holding an ActiveDropViltrumite with that
 * transporter's contents.
 */
using RimWorld;
using RimWorld.Planet;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace Viltrumites;

public class ViltrumiteArrivalAction_LandInSpecificCell : TransportersArrivalAction_LandInSpecificCell
{
    private MapParent mapParent;

    private Pawn pawn;

    public ViltrumiteArrivalAction_LandInSpecificCell()
    {
    }

    public ViltrumiteArrivalAction_LandInSpecificCell(MapParent mapParent, Pawn pawn)
    {
        this.mapParent = mapParent;
        this.pawn = pawn;
    }

    public override void Arrived(List<ActiveTransporterInfo> transporters, PlanetTile tile)
    {
        Thing lookTarget = TransportersArrivalActionUtility.GetLookTarget(transporters);

        // Landing uses mapParent's map, so mapParent must have a loaded map by the time Arrived
        // runs.
        DropTravelingPawns(transporters, mapParent.Map.Center, mapParent.Map);

        Messages.Message("V_ViltrumiteArrived".Translate(lookTarget.Named("PAWN")), lookTarget, MessageTypeDefOf.TaskCompletion);
    }

    public void DropTravelingPawns(List<ActiveTransporterInfo> dropPods, IntVec3 near, Map map)
    {
        TransportersArrivalActionUtility.RemovePawnsFromWorldPawns(dropPods);
        for (int i = 0; i < dropPods.Count; i++)
        {
            // Each transporter gets its own unfogged spot near the given cell, or the cell itself
            // when none is found.
            if (!DropCellFinder.TryFindDropSpotNear(near, map, out var spot, allowFogged: false, true))
            {
                spot = near;
            }
            MakePawnDropAt(spot, map, dropPods[i]);
        }
    }

    public void MakePawnDropAt(IntVec3 c, Map map, ActiveTransporterInfo info)
    {
        ActiveDropViltrumite dropPod = (ActiveDropViltrumite)ThingMaker.MakeThing(Definitions.V_ActiveDropViltrumite);
        dropPod.pawn = pawn;
        dropPod.Contents = info;
        ViltrumiteIncoming viltrumiteIncoming = SkyfallerMaker.SpawnSkyfaller(Definitions.V_ViltrumiteIncoming, dropPod, c, map) as ViltrumiteIncoming;
        // The skyfaller draws the first thing in the contents, cast to a pawn, while the pawn
        // stored on this action goes to the inner pod.
        viltrumiteIncoming.pawn = dropPod.Contents.innerContainer.First() as Pawn;
        // Pawns in the contents that are still world pawns are taken out of the world pawn list
        // and given their initial psyfocus level.
        foreach (Thing item in dropPod.Contents.innerContainer)
        {
            if (item is Pawn passenger && passenger.IsWorldPawn())
            {
                Find.WorldPawns.RemovePawn(passenger);
                passenger.psychicEntropy?.SetInitialPsyfocusLevel();
            }
        }
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref pawn, "pawn");
        Scribe_References.Look(ref mapParent, "mapParent");
    }
}
