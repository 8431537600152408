/*
 * Gene that keeps the elite flight condition on its pawn. The condition is added with the gene and
 * removed with it, and on tick it is taken away or slowly restored depending on the pawn's
 * inner-ear conditions.
 */
using RimWorld;
using Verse;

namespace Viltrumites {
	public class Gene_EliteViltrumiteFlight : Gene {
		public Hediff GetHediff() {
			return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_FlightElite);
		}

		public void ApplyHediff() {
			if (GetHediff() == null)
			{
				Hediff hediff = HediffMaker.MakeHediff(Definitions.V_FlightElite, pawn, null);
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
					// A quarter of passes get past this roll and half of those re-add flight: 0.25
					// × 0.5 = 12.5% per 2000-tick interval.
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
