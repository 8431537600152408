/*
 * Gene that keeps the elite strength condition on its pawn, adding it with the gene and removing
 * it when the gene goes.
 */
using RimWorld;
using Verse;

namespace Viltrumites {
	public class Gene_EliteViltrumiteStrength : Gene {
		public override void PostRemove() {
			Hediff hediff = this.GetHediff();
			if (hediff != null)
			{
				this.pawn.health.RemoveHediff(hediff);
			}
			base.PostRemove();
		}

		public override void PostAdd() {
			base.PostAdd();

			ApplyHediff();
		}

		public override void Tick() {
			base.Tick();
			// Every 2000 ticks, offset per pawn, a missing strength condition is restored with no
			// chance roll and no inner-ear check.
			if(pawn.Spawned && pawn.IsHashIntervalTick(2000))
			{
				if (GetHediff() is null)
				{
					ApplyHediff();
				}
			}
		}

		public Hediff GetHediff()
		{
			return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_EliteViltrumiteStrength);
		}

		public void ApplyHediff()
		{
			if (GetHediff() == null)
			{
				Hediff hediff = HediffMaker.MakeHediff(Definitions.V_EliteViltrumiteStrength, pawn);
				pawn.health.AddHediff(hediff);
			}
		}

		public void RemoveHediff()
		{
			Hediff hediff = GetHediff();
			if (hediff != null)
			{
				pawn.health.RemoveHediff(hediff);
			}
		}
	}
}
