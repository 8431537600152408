/*
 * General flight gene that picks its flight condition from its own def: the legendary, Argall or
 * elite condition for those gene defs, and the plain flight condition for any other. It then adds,
 * removes and restores that condition on tick, following the pawn's inner-ear conditions.
 */
using RimWorld;
using Verse;

namespace Viltrumites {
	public class Gene_Flight : Gene {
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
				if (pawn.Spawned && pawn.IsHashIntervalTick(2000)) {
					// Flight comes back on 0.25 × 0.5 = 12.5% of 2000-tick intervals.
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

		public Hediff GetHediff() {
			HediffDef flightHediffDef = GetFlightHediffDef();
			if (flightHediffDef == null) {
				return null;
			}

			return pawn.health.hediffSet.GetFirstHediffOfDef(flightHediffDef);
		}

		public void ApplyHediff() {
			HediffDef flightHediffDef = GetFlightHediffDef();
			if (flightHediffDef != null && GetHediff() == null)
			{
				Hediff hediff = HediffMaker.MakeHediff(flightHediffDef, pawn);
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

		/// <summary>
		/// Each path returns a Definitions field, so the callers' null checks matter only when such
		/// a field is unset.
		/// </summary>
		private HediffDef GetFlightHediffDef() {
			if (def == Definitions.LegendaryViltrumiteFlight) {
				return Definitions.V_FlightLegendary;
			}
			if (def == Definitions.BloodOfArgallFlight) {
				return Definitions.V_FlightArgall;
			}
			if (def == Definitions.EliteViltrumiteFlight) {
				return Definitions.V_FlightElite;
			}

			return Definitions.V_Flight;
		}
	}
}
