// Stand-in for the adaptive-gene mod (package id SampleModder.CombatEvolution.2005): its adaptive
// gene, whose two alleles sum to the most its expression condition may grow to.
using Verse;

namespace CombatEvolution
{
    public class Gene_AdaptiveExpression : Gene
    {
        public float alleleA = 1f;
        public float alleleB = 1f;
        public float maxSeverity = 2f;

        /// <summary>The gene shows as its expression condition, at the full severity the alleles allow.</summary>
        public override void PostAdd()
        {
            base.PostAdd();
            pawn.health.AddHediff(DefDatabase<HediffDef>.GetNamed("Adaptive-ExpressionLite")).Severity = maxSeverity;
        }
    }
}
