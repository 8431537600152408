/*
 * Turns a flier's takeoff from a map into a traveling world object, drawing the pawn itself
 * instead of a pod graphic. On leaving, it either sends its passengers off the map and disposes of
 * the contents, or builds a TravelingViltrumite that carries the pawn, the destination and the
 * arrival action, then merges every leaving pod of the same group into it. The base class's
 * private alreadyLeft flag is read and written by reflection, and once set, later calls take the
 * plain exit path.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace Viltrumites;

public class ViltrumiteLeaving : FlyShipLeaving
{
    /// <summary>
    /// The carried pawn's graphic is used, so pawn must be set before this skyfaller is drawn.
    /// </summary>
    public override Graphic Graphic => pawn.Graphic;

    public Pawn pawn;

    /// <summary>
    /// Scratch list shared by all instances because it is static; it is cleared before each fill in
    /// LeaveMap.
    /// </summary>
    private static readonly List<Thing> tmpActiveDropPods = [];

    public override void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        base.SpawnSetup(map, respawningAfterLoad);
        // Assigned after base.SpawnSetup, so this 500-tick value is the one that stands when setup
        // finishes.
        ticksToDiscard = 500;
    }

    /// <summary>
    /// Applies the def's angle and x/z position curves at the current animation time, then renders
    /// the pawn at the shifted spot and draws the landing-spot shadow.
    /// </summary>
    protected override void DrawAt(Vector3 drawLoc, bool flip = false)
    {
        float rotation = 0f;
        if (def.skyfaller.rotateGraphicTowardsDirection)
            rotation = angle;
        if (def.skyfaller.angleCurve != null)
            angle = def.skyfaller.angleCurve.Evaluate(base.TimeInAnimation);
        if (def.skyfaller.rotationCurve != null)
            rotation += def.skyfaller.rotationCurve.Evaluate(base.TimeInAnimation);
        if (def.skyfaller.xPositionCurve != null)
            drawLoc.x += def.skyfaller.xPositionCurve.Evaluate(base.TimeInAnimation);
        if (def.skyfaller.zPositionCurve != null)
            drawLoc.z += def.skyfaller.zPositionCurve.Evaluate(base.TimeInAnimation);
        pawn.Drawer.renderer.RenderPawnAt(drawLoc, pawn.Rotation, neverAimWeapon: false);
        DrawDropSpotShadow();
    }

    protected override void LeaveMap()
    {
        // alreadyLeft is private in the base class, so it is reached through Harmony's Traverse.
        Traverse<bool> alreadyLeft = Traverse.Create(this).Field<bool>("alreadyLeft");
        // Plain exit: each pawn passenger leaves the map without joining or forming a caravan, and
        // the rest of the contents are destroyed or passed to the world before the base logic
        // runs.
        if (alreadyLeft.Value || !createWorldObject)
        {
            if (Contents != null)
            {
                foreach (Thing item in Contents.innerContainer)
                {
                    if (item is Pawn passenger)
                    {
                        passenger.ExitMap(allowedToJoinOrCreateCaravan: false, Rot4.Invalid);
                    }
                }

                Contents.innerContainer.ClearAndDestroyContentsOrPassToWorld(DestroyMode.QuestLogic);
            }

            base.LeaveMap();
            return;
        }

        // A negative group ID or destination tile means the takeoff was set up incompletely, so
        // the skyfaller logs an error and destroys itself.
        if (groupID < 0)
        {
            Log.Error("Drop pod left the map, but its group ID is " + groupID);
            Destroy();
            return;
        }

        if (destinationTile < 0)
        {
            Log.Error("Drop pod left the map, but its destination tile is " + destinationTile);
            Destroy();
            return;
        }

        Lord lord = TransporterUtility.FindLord(groupID, base.Map);

        if (lord != null)
        {
            base.Map.lordManager.RemoveLord(lord);
        }

        TravelingViltrumite travelingViltrumite = (TravelingViltrumite)WorldObjectMaker.MakeWorldObject(worldObjectDef);
        travelingViltrumite.pawn = pawn;
        // A flight between layers starts the traveler at the destination tile; any other flight
        // starts it at this map's tile.
        travelingViltrumite.Tile = Ability_FlightWorld.IsCrossLayerFlight(Map.Tile, destinationTile) ? destinationTile : Map.Tile;
        travelingViltrumite.SetFaction(Faction.OfPlayer);
        travelingViltrumite.destinationTile = destinationTile;
        travelingViltrumite.arrivalAction = arrivalAction;
        Find.WorldObjects.Add(travelingViltrumite);
        // Each pod in this group, this one included, hands its contents to the traveler and has
        // Contents nulled before it vanishes, so destroying the pod does not take the passengers
        // with it.
        tmpActiveDropPods.Clear();
        tmpActiveDropPods.AddRange(base.Map.listerThings.ThingsInGroup(ThingRequestGroup.ActiveDropPod));
        for (int i = 0; i < tmpActiveDropPods.Count; i++)
        {
            if (tmpActiveDropPods[i] is FlyShipLeaving flyShipLeaving && flyShipLeaving.groupID == groupID)
            {
                Traverse.Create(flyShipLeaving).Field("alreadyLeft").SetValue(true);
                travelingViltrumite.AddTransporter(flyShipLeaving.Contents, true);
                flyShipLeaving.Contents = null;
                flyShipLeaving.Destroy(DestroyMode.Vanish);
            }
        }
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref pawn, "pawn");
    }
}
