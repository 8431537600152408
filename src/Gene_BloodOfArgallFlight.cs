/*
 * Gene that keeps the Argall flight condition on its pawn. The condition is added with the gene
 * and removed with it, and each tick the pawn's inner-ear conditions decide whether flight is
 * removed or may come back.
 */
using RimWorld;
using Verse;

namespace Viltrumites {
	public class Gene_BloodOfArgallFlight : Gene {
		public Hediff GetHediff() {
			return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_FlightArgall);
		}

		public void ApplyHediff() {
			if (GetHediff() == null)
			{
				Hediff hediff = HediffMaker.MakeHediff(Definitions.V_FlightArgall, pawn, null);
				pawn.health.AddHediff(hediff);
			}
		}

		public void RemoveHediff() {
			Hediff hediff = GetHediff();
			if (hediff != null)
			{
				pawn.health.RemoveHediff(hediff);
			}
		}

		public override void PostRemove() {
			Hediff hediff = GetHediff();
			if (hediff != null)
			{
				pawn.health.RemoveHediff(hediff);
			}
			base.PostRemove();
		}

		public override void PostAdd() {
			base.PostAdd();
			ApplyHediff();
		}

		public override void Tick() {
			base.Tick();
			//Weakness that is delayed//
			if (pawn.Spawned && pawn.GetHediffDisrupted() is not null && GetHediff() is not null || pawn.GetHediffEquilibrium() is null) {
				RemoveHediff();
			}
			else
			{
				//Flight Hediff applied every so often if EIE damage taken//
				//Don't apply if pawn has severe EIE damage//
				if (pawn.Spawned && pawn.IsHashIntervalTick(2000))
				{
					// Three times in four the interval ends here; a missing condition is then
					// re-added on half of the rest, 12.5% per 2000 ticks.
					if (Rand.Chance(0.75f))
					{
						return;
					}
					if (GetHediff() is null && Rand.Chance(0.5f)) {
						ApplyHediff();
					}
				}
			}
		}
	}
}
