/*
 * Falling skyfaller that draws the arriving pawn in place of a drop pod. On impact, it sets off an
 * explosion wherever the pawn ends up, sparing the pawn itself.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Viltrumites;

public class ViltrumiteIncoming : DropPodIncoming
{
    public override Graphic Graphic => pawn.Graphic;

    public Pawn pawn;

    /// <summary>
    /// Uses the same curve handling as the takeoff skyfaller: angle and x/z offsets come from the
    /// def at the current animation time before the pawn is rendered.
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

    /// <summary>
    /// The base impact runs first, so the pawn is placed before the blast. The blast is centered on
    /// the pawn's held position and map, with radius 15, Bomb damage of 15 and the pawn as
    /// instigator. The one-item list passed last is the ignored-things list, which keeps the pawn
    /// out of the blast.
    /// </summary>
    protected override void Impact()
    {
        base.Impact();
        GenExplosion.DoExplosion(
            pawn.PositionHeld,
            pawn.MapHeld,
            15,
            DamageDefOf.Bomb,
            pawn,
            15,
            -1f,
            null,
            null,
            null,
            null,
            null,
            0f,
            1,
            null,
            null,
            255,
            false,
            null,
            0f,
            1,
            0f,
            false,
            null,
            new Thing[] { pawn }.ToList()
        );
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref pawn, "pawn");
    }
}
