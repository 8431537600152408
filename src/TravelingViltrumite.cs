/*
 * Shows a flying pawn on the world map as its own portrait and takes over how such travelers
 * arrive. A Harmony prefix on the base Arrived sends these travelers to ArrivedOverride and skips
 * the original, while other traveling transporters run unchanged. The override reads the base
 * class's private arrived flag and transporter list by reflection. When the stored landing action
 * is missing or no longer valid, it picks a fallback. It then runs the base's private
 * DoArrivalAction, inside a long event when the action asks for one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LudeonTK;
using UnityEngine;
using Verse;
using RimWorld.Planet;
using RimWorld;

namespace Viltrumites;

public class TravelingViltrumite : TravellingTransporters
{
    public Pawn pawn;

    /// <summary>
    /// Height of the portrait along the globe's outward normal, editable as a debug tweak value
    /// between 0 and 1.
    /// </summary>
    [TweakValue("00", 0f, 1f)]
    public static float drawTest = 0.083f;

    /// <summary>
    /// The world-map material is built from a 50 by 50, south-facing portrait of the pawn.
    /// </summary>
    public override Material Material => MaterialPool.MatFrom(new MaterialRequest(PortraitsCache.Get(pawn, new Vector2(50, 50), Rot4.South, default(Vector3), 1)));

    public override string Label => pawn.Label;

    public override string LabelShort => pawn.LabelShort;

    public override string LabelShortCap => pawn.LabelShortCap;

    /// <summary>
    /// Draws a flat quad 0.7 average tile widths across, lifted drawTest units outward from the
    /// draw position and oriented by the surface normal; with an average tile size of 1, the quad
    /// is 0.7 by 0.7.
    /// </summary>
    public override void Draw()
    {
        float averageTileSize = Find.WorldGrid.AverageTileSize;
        Vector3 drawPos = DrawPos;
        float size = 0.7f * averageTileSize;
        Material material = Material;
        Vector3 normalized = drawPos.normalized;
        Quaternion rotation = Quaternion.LookRotation(Vector3.up, normalized);
        Vector3 scale = new Vector3(size, 1f, size);
        Matrix4x4 matrix = default(Matrix4x4);
        matrix.SetTRS(drawPos + normalized * drawTest, rotation, scale);
        int worldLayer = WorldCameraManager.WorldLayer;

        Graphics.DrawMesh(MeshPool.plane10, matrix, material, worldLayer);
    }


    [HarmonyPatch(typeof(TravellingTransporters), "Arrived")]
    public static class TravelingTransportPods_Arrived
    {
        /// <summary>
        /// Returning false skips the original Arrived only for this subclass; all other
        /// transporters fall through to the base method.
        /// </summary>
        public static bool Prefix(TravellingTransporters __instance)
        {
            if (__instance is TravelingViltrumite travelingViltrumite)
            {
                travelingViltrumite.ArrivedOverride();
                return false;
            }

            return true;
        }
    }

    public void ArrivedOverride()
    {
        Traverse arrived = Traverse.Create(this).Field("arrived");
        var transporters = Traverse.Create(this).Field<List<ActiveTransporterInfo>>("transporters").Value;
        // The arrived flag is checked and then set before any action runs, so a second call
        // returns at once.
        if (arrived.GetValue<bool>())
        {
            return;
        }

        arrived.SetValue(true);
        // Fallback landing: a loaded map on the destination tile is used first; failing that, the
        // map of the MapParent there is used, or a new map is generated for the tile.
        if (arrivalAction == null || !arrivalAction.StillValid(transporters, destinationTile))
        {
            arrivalAction = null;
            List<Map> maps = Find.Maps;
            for (int i = 0; i < maps.Count; i++)
            {
                if (maps[i].Tile == destinationTile)
                {
                    arrivalAction = new ViltrumiteArrivalAction_LandInSpecificCell(maps[i].Parent, pawn);
                    break;
                }
            }

            if (arrivalAction == null)
            {
                MapParent mapParent = Find.WorldObjects.WorldObjectAt<MapParent>(destinationTile);
                Map orGenerateMap = mapParent != null && mapParent.HasMap
                    ? mapParent.Map
                    : GetOrGenerateMapUtility.GetOrGenerateMap(destinationTile);
                arrivalAction = new ViltrumiteArrivalAction_LandInSpecificCell(orGenerateMap.Parent, pawn);
            }
        }

        // An action that may generate a map runs as a queued, synchronous long event.
        // DoArrivalAction is private in the base, so both branches invoke it by reflection.
        if (arrivalAction != null && arrivalAction.ShouldUseLongEvent(transporters, destinationTile))
        {
            Action action = delegate
            {
                AccessTools.Method(typeof(TravellingTransporters), "DoArrivalAction").Invoke(this, null);
            };
            LongEventHandler.QueueLongEvent(action, "GeneratingMapForNewEncounter", doAsynchronously: false, null);
        }
        else
        {
            AccessTools.Method(typeof(TravellingTransporters), "DoArrivalAction").Invoke(this, null);
        }
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref pawn, "pawn");
    }
}
