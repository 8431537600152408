/*
 * The transporter a landing flier rides in: ViltrumiteArrivalAction_LandInSpecificCell fills it
 * with the pawn and its contents and drops it inside a ViltrumiteIncoming skyfaller.
 */
using RimWorld;
using Verse;

namespace Viltrumites;

public class ActiveDropViltrumite : ActiveTransporter
{
    public Pawn pawn;

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_References.Look(ref pawn, "pawn");
    }
}
