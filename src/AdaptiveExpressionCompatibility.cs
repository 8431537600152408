/*
 * Gives humanlike pawns of five lineages an adaptive gene from another mod, and does so only while
 * that mod is running. ApplyPotentialCap chooses an allele range from the xenotype defName and
 * finds or adds the gene. It then reads and writes the gene's alleleA, alleleB and maxSeverity
 * fields by name through Traverse. Out-of-range alleles are redrawn at random, so values that
 * already fit survive repeated calls. Last, a condition of the matching def whose severity is
 * above the alleles' sum is lowered to that sum.
 */
using System;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Viltrumites
{
    public static class AdaptiveExpressionCompatibility
    {
        /// <summary>
        /// Matched case-insensitively against each running mod's package id; Active re-scans the
        /// list on every read, so on every call of ApplyPotentialCap.
        /// </summary>
        private const string AdaptiveExpressionPackageId = "SampleModder.CombatEvolution.2005";
        private const string AdaptiveLiteGeneDefName = "Omni-Adaptive Lite";
        private const string AdaptiveLiteHediffDefName = "Adaptive-ExpressionLite";
        private const string WeakXenotypeDefName = "WeakViltrumite";
        private const string EliteXenotypeDefName = "EliteViltrumite";
        private const string BloodXenotypeDefName = "BloodOfArgall";
        private const string LegendaryXenotypeDefName = "LegendaryViltrumite";
        private const string BattleBeastXenotypeDefName = "BattleBeast";
        /// <summary>
        /// Bounds are inclusive and apply to both alleles alike; the cap is their sum, so a weak
        /// pawn's cap lands between 0.2 and 0.6.
        /// </summary>
        private const float WeakAlleleMin = 0.1f;
        private const float WeakAlleleMax = 0.3f;
        private const float EliteAlleleMin = 0.25f;
        private const float EliteAlleleMax = 0.4f;
        private const float BattleBeastAlleleMin = 0.25f;
        private const float BattleBeastAlleleMax = 0.4f;
        /// <summary>
        /// Used as both minimum and maximum, so each legendary allele ends at 0.4 and the cap at
        /// 0.8.
        /// </summary>
        private const float LegendaryAlleleValue = 0.4f;
        private const float BloodAlleleMin = 0.4f;
        private const float BloodAlleleMax = 0.5f;

        public static bool Active
        {
            get
            {
                return LoadedModManager.RunningModsListForReading.Any(m => string.Equals(m.PackageId, AdaptiveExpressionPackageId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Returns without changes when the other mod is absent, the pawn has no gene tracker or
        /// race, is not humanlike, or has a xenotype outside the five handled ones, so no other
        /// pawn receives the gene.
        /// </summary>
        public static void ApplyPotentialCap(Pawn pawn)
        {
            // def.race is tested before RaceProps so that the humanlike check reads non-null race
            // properties.
            if (!Active || pawn == null || pawn.genes == null || pawn.def == null || pawn.def.race == null || !pawn.RaceProps.Humanlike)
            {
                return;
            }

            AlleleRange alleleRange;
            if (!TryGetAlleleRangeForPawn(pawn, out alleleRange))
            {
                return;
            }

            // Can add the gene to the pawn as a side effect; null means it was neither present nor
            // addable.
            Gene adaptiveGene = EnsureAdaptiveGene(pawn);
            if (adaptiveGene == null)
            {
                return;
            }

            // Fields are found by name at runtime, so they must exist on the gene's actual type
            // and hold floats.
            Traverse adaptiveTraverse = Traverse.Create(adaptiveGene);
            Traverse alleleATraverse = adaptiveTraverse.Field("alleleA");
            Traverse alleleBTraverse = adaptiveTraverse.Field("alleleB");
            Traverse maxSeverityTraverse = adaptiveTraverse.Field("maxSeverity");
            if (alleleATraverse == null || alleleBTraverse == null || maxSeverityTraverse == null)
            {
                return;
            }

            float desiredA = alleleATraverse.GetValue<float>();
            float desiredB = alleleBTraverse.GetValue<float>();
            // In-range values are kept, which keeps rare-tick calls stable. One allele out of
            // range, such as 0.5 on a weak pawn whose maximum is 0.3, redraws both alleles.
            if (ShouldReassignAlleles(desiredA, desiredB, alleleRange))
            {
                desiredA = RandomAllele(alleleRange.MinA, alleleRange.MaxA, alleleRange.BiasLow);
                desiredB = RandomAllele(alleleRange.MinB, alleleRange.MaxB, alleleRange.BiasLow);
            }

            // For example, elite alleles 0.3 and 0.35 give a maxSeverity of 0.65; all three fields
            // are written even when nothing changed.
            float desiredMax = desiredA + desiredB;
            alleleATraverse.SetValue(desiredA);
            alleleBTraverse.SetValue(desiredB);
            maxSeverityTraverse.SetValue(desiredMax);

            // Without this def the gene stays updated and only the severity clamp is skipped.
            HediffDef adaptiveHediffDef = DefDatabase<HediffDef>.GetNamedSilentFail(AdaptiveLiteHediffDefName);
            if (adaptiveHediffDef == null)
            {
                return;
            }

            Hediff adaptiveHediff = null;
            if (pawn.health != null && pawn.health.hediffSet != null)
            {
                adaptiveHediff = pawn.health.hediffSet.GetFirstHediffOfDef(adaptiveHediffDef);
            }

            // Severity is only lowered. An absent condition, or one already below the cap, is left
            // alone, and only the first condition of this def is clamped.
            if (adaptiveHediff != null && adaptiveHediff.Severity > desiredMax)
            {
                adaptiveHediff.Severity = desiredMax;
            }
        }

        /// <summary>
        /// Compares the xenotype defName exactly and case-sensitively. A missing xenotype leaves
        /// the name null, which matches nothing, so the method returns false with a default range.
        /// </summary>
        private static bool TryGetAlleleRangeForPawn(Pawn pawn, out AlleleRange alleleRange)
        {
            alleleRange = default(AlleleRange);
            string xenotypeDefName = null;
            if (pawn != null && pawn.genes != null && pawn.genes.Xenotype != null)
            {
                xenotypeDefName = pawn.genes.Xenotype.defName;
            }

            if (xenotypeDefName == WeakXenotypeDefName)
            {
                // Only the weak lineage skews its draws toward the minimum.
                alleleRange = new AlleleRange(WeakAlleleMin, WeakAlleleMax, WeakAlleleMin, WeakAlleleMax, true);
                return true;
            }

            if (xenotypeDefName == EliteXenotypeDefName)
            {
                alleleRange = new AlleleRange(EliteAlleleMin, EliteAlleleMax, EliteAlleleMin, EliteAlleleMax, false);
                return true;
            }

            if (xenotypeDefName == BattleBeastXenotypeDefName)
            {
                alleleRange = new AlleleRange(BattleBeastAlleleMin, BattleBeastAlleleMax, BattleBeastAlleleMin, BattleBeastAlleleMax, false);
                return true;
            }

            if (xenotypeDefName == LegendaryXenotypeDefName)
            {
                alleleRange = new AlleleRange(LegendaryAlleleValue, LegendaryAlleleValue, LegendaryAlleleValue, LegendaryAlleleValue, false);
                return true;
            }

            if (xenotypeDefName == BloodXenotypeDefName)
            {
                alleleRange = new AlleleRange(BloodAlleleMin, BloodAlleleMax, BloodAlleleMin, BloodAlleleMax, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Because the comparisons are strict, a value exactly at a bound, such as 0.25 or 0.4 for
        /// elite, counts as valid.
        /// </summary>
        private static bool ShouldReassignAlleles(float alleleA, float alleleB, AlleleRange alleleRange)
        {
            if (alleleA < alleleRange.MinA || alleleA > alleleRange.MaxA)
            {
                return true;
            }

            if (alleleB < alleleRange.MinB || alleleB > alleleRange.MaxB)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Squaring Rand.Value in [0,1] keeps it in [0,1] but skews it low. With r = 0.5, the
        /// squared value is 0.25, so a weak allele becomes 0.1 + 0.2 × 0.25 = 0.15 rather than 0.2.
        /// The result is rounded to four decimals.
        /// </summary>
        private static float RandomAllele(float min, float max, bool biasLow)
        {
            float random = Rand.Value;
            if (biasLow)
            {
                random *= random;
            }

            return (float)Math.Round(Mathf.Lerp(min, max, random), 4);
        }

        /// <summary>
        /// Returns the pawn's existing gene found by defName; otherwise adds it through AddGene
        /// with the xenogene flag false.
        /// </summary>
        private static Gene EnsureAdaptiveGene(Pawn pawn)
        {
            Gene adaptiveGene = pawn.genes.GenesListForReading.FirstOrDefault(g => g != null && g.def != null && g.def.defName == AdaptiveLiteGeneDefName);
            if (adaptiveGene != null)
            {
                return adaptiveGene;
            }

            GeneDef adaptiveGeneDef = DefDatabase<GeneDef>.GetNamedSilentFail(AdaptiveLiteGeneDefName);
            if (adaptiveGeneDef == null)
            {
                return null;
            }

            try
            {
                adaptiveGene = pawn.genes.AddGene(adaptiveGeneDef, false);
            }
            catch
            {
                adaptiveGene = pawn.genes.GenesListForReading.FirstOrDefault(g => g != null && g.def != null && g.def.defName == AdaptiveLiteGeneDefName);
            }

            return adaptiveGene;
        }

        /// <summary>
        /// Per-allele inclusive bounds plus the low-skew flag, set only by the constructor.
        /// </summary>
        private struct AlleleRange
        {
            public readonly float MinA;
            public readonly float MaxA;
            public readonly float MinB;
            public readonly float MaxB;
            public readonly bool BiasLow;

            public AlleleRange(float minA, float maxA, float minB, float maxB, bool biasLow)
            {
                MinA = minA;
                MaxA = maxA;
                MinB = minB;
                MaxB = maxB;
                BiasLow = biasLow;
            }
        }
    }
}
