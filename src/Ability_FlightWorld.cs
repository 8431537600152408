/*
 * The world-flight ability of V_FlightWorld and V_FlightWorldLegendary. Cast on a world tile, it
 * puts the caster into a transporter and spawns a ViltrumiteLeaving skyfaller at its cell, which
 * turns into a TravelingViltrumite once it leaves the map. A target on another world layer is
 * refused unless the AllowCrossLayerFlight setting is on.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Viltrumites;

public class Ability_FlightWorld : Ability
{
    public Ability_FlightWorld(Pawn pawn, AbilityDef def) : base(pawn, def)
    {
    }

    /// <summary>
    /// True when both tiles are valid and lie on different world layers.
    /// </summary>
    public static bool IsCrossLayerFlight(PlanetTile from, PlanetTile to)
    {
        return from.Valid && to.Valid && from.Layer != to.Layer;
    }

    public override bool Activate(GlobalTargetInfo target)
    {
        Map map = pawn.Map;
        if (IsCrossLayerFlight(map.Tile, target.Tile) && !Mod.Settings.AllowCrossLayerFlight)
        {
            Messages.Message("Viltrumites.CrossLayerFlightDisabled".Translate(), pawn, MessageTypeDefOf.RejectInput, false);
            return false;
        }

        // An outpost on the target tile is attacked from its map edge; any other map parent there
        // with a loaded map is landed on. Otherwise the traveler picks its own fallback on arrival,
        // generating the map when there is none yet.
        TransportersArrivalAction arrivalAction = null;
        ViltrumiteOrbitalOutpost outpost = Find.WorldObjects.WorldObjectAt<ViltrumiteOrbitalOutpost>(target.Tile);
        MapParent mapParent = Find.WorldObjects.WorldObjectAt<MapParent>(target.Tile);
        if (outpost != null)
        {
            arrivalAction = new ViltrumiteArrivalAction_AttackOutpostEdge(outpost);
        }
        else if (mapParent != null && mapParent.HasMap)
        {
            arrivalAction = new ViltrumiteArrivalAction_LandInSpecificCell(mapParent, pawn);
        }

        IntVec3 cell = pawn.Position;
        ActiveTransporterInfo contents = new ActiveTransporterInfo();
        contents.innerContainer.TryAdd(pawn);
        ViltrumiteLeaving leaving = (ViltrumiteLeaving)ThingMaker.MakeThing(Definitions.V_ViltrumiteLeaving);
        leaving.pawn = pawn;
        leaving.groupID = Find.UniqueIDsManager.GetNextTransporterGroupID();
        leaving.destinationTile = target.Tile;
        leaving.arrivalAction = arrivalAction;
        leaving.worldObjectDef = Definitions.V_TravelingViltrumite;
        leaving.createWorldObject = true;
        leaving.Contents = contents;
        GenSpawn.Spawn(leaving, cell, map);
        return true;
    }
}
