/*
 * Two genes, strength and speed, keep a matching hediff on their pawn with the same logic. The
 * hediff is added when the gene is added and removed when the gene is removed. While the gene
 * stays, a periodic check restores the hediff if something else takes it away.
 */
using RimWorld;
using Verse;

namespace Viltrumites
{
    // ---- Superhuman Strength ----
    public class Gene_SuperhumanStrength : Gene
    {
        public override void PostRemove()
        {
            Hediff superhumanStrength = GetHediff();
            if (superhumanStrength != null)
            {
                pawn.health.RemoveHediff(superhumanStrength);
            }
            base.PostRemove();
        }

        public override void PostAdd()
        {
            base.PostAdd();
            ApplyHediff();
        }

        /// <summary>
        /// Every 2000 ticks, staggered per pawn by IsHashIntervalTick, a spawned pawn that has lost
        /// the hediff gets it back; unspawned pawns are skipped until they spawn.
        /// </summary>
        public override void Tick()
        {
            base.Tick();
            if (pawn.Spawned && pawn.IsHashIntervalTick(2000) && GetHediff() == null)
            {
                ApplyHediff();
            }
        }

        public Hediff GetHediff()
        {
            return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_SuperhumanStrength);
        }

        /// <summary>
        /// Adds the hediff only when none exists, so repeated calls from PostAdd and Tick never
        /// stack it.
        /// </summary>
        public void ApplyHediff()
        {
            if (GetHediff() == null)
            {
                Hediff superhumanStrength = HediffMaker.MakeHediff(
                    Definitions.V_SuperhumanStrength,
                    pawn
                );
                pawn.health.AddHediff(superhumanStrength);
            }
        }

        /// <summary>
        /// Removes only the first hediff of this def, without calling the base PostRemove.
        /// </summary>
        public void RemoveHediff()
        {
            Hediff superhumanStrength = GetHediff();
            if (superhumanStrength != null)
            {
                pawn.health.RemoveHediff(superhumanStrength);
            }
        }
    }

    // ---- Superhuman Speed ----
    public class Gene_SuperhumanSpeed : Gene
    {
        public override void PostRemove()
        {
            Hediff superhumanSpeed = GetHediff();
            if (superhumanSpeed != null)
            {
                pawn.health.RemoveHediff(superhumanSpeed);
            }
            base.PostRemove();
        }

        public override void PostAdd()
        {
            base.PostAdd();
            ApplyHediff();
        }

        public override void Tick()
        {
            base.Tick();
            // Same 2000-tick restore check as the strength gene, here for the speed hediff.
            if (pawn.Spawned && pawn.IsHashIntervalTick(2000) && GetHediff() == null)
            {
                ApplyHediff();
            }
        }

        public Hediff GetHediff()
        {
            return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_SuperhumanSpeed);
        }

        /// <summary>
        /// A second call finds the existing hediff and adds nothing.
        /// </summary>
        public void ApplyHediff()
        {
            if (GetHediff() == null)
            {
                Hediff superhumanSpeed = HediffMaker.MakeHediff(
                    Definitions.V_SuperhumanSpeed,
                    pawn
                );
                pawn.health.AddHediff(superhumanSpeed);
            }
        }

        public void RemoveHediff()
        {
            Hediff superhumanSpeed = GetHediff();
            if (superhumanSpeed != null)
            {
                pawn.health.RemoveHediff(superhumanSpeed);
            }
        }
    }
}
