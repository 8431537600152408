/*
 * Keeps a pawn's flight and inner-ear balance hediffs in line with its active genes and any
 * inner-ear disruption. RefreshViltrumiteAbilities runs the equilibrium step before the flight
 * step, because flight needs the equilibrium hediff present and no disruption hediff. Flight has
 * four tiers: the highest tier whose gene is active decides which flight hediff is kept, and
 * hediffs of the other tiers are removed. The gene checks return false for a null pawn or a pawn
 * without genes.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Viltrumites
{
    public static class ViltrumiteUtility
    {
        public static bool HasWeakFlightGene(Pawn pawn)
        {
            return pawn != null && pawn.genes != null && pawn.genes.HasActiveGene(Definitions.Flight);
        }

        public static bool HasEliteFlightGene(Pawn pawn)
        {
            return pawn != null && pawn.genes != null && pawn.genes.HasActiveGene(Definitions.EliteViltrumiteFlight);
        }

        public static bool HasArgallFlightGene(Pawn pawn)
        {
            return pawn != null && pawn.genes != null && pawn.genes.HasActiveGene(Definitions.BloodOfArgallFlight);
        }

        public static bool HasLegendaryFlightGene(Pawn pawn)
        {
            return pawn != null && pawn.genes != null && pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteFlight);
        }

        public static bool HasAnyFlightGene(Pawn pawn)
        {
            return HasWeakFlightGene(pawn) ||
                   HasEliteFlightGene(pawn) ||
                   HasArgallFlightGene(pawn) ||
                   HasLegendaryFlightGene(pawn);
        }

        /// <summary>
        /// Unlike the other checks, this one looks at every gene in the list, active or not, and
        /// matches by defName. Four words match as substrings and two names must match exactly. For
        /// example, any defName containing "Superhuman" matches, while "FlightBoost" does not,
        /// since Flight must match exactly.
        /// </summary>
        public static bool HasAnyViltrumiteGene(Pawn pawn)
        {
            if (pawn == null || pawn.genes == null)
            {
                return false;
            }

            List<Gene> genes = pawn.genes.GenesListForReading;
            for (int i = 0; i < genes.Count; i++)
            {
                GeneDef geneDef = genes[i].def;
                if (geneDef == null || geneDef.defName.NullOrEmpty())
                {
                    continue;
                }

                string defName = geneDef.defName;
                if (defName.Contains("Viltrumite") ||
                    defName.Contains("BloodOfArgall") ||
                    defName.Contains("BattleBeast") ||
                    defName.Contains("Superhuman") ||
                    defName == "Flight" ||
                    defName == "SensitiveInnerEars")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any one of the four equilibrium genes, if active, is enough.
        /// </summary>
        public static bool HasAnyEquilibriumGene(Pawn pawn)
        {
            if (pawn == null || pawn.genes == null)
            {
                return false;
            }

            return pawn.genes.HasActiveGene(Definitions.SensitiveInnerEars) ||
                   pawn.genes.HasActiveGene(Definitions.EliteViltrumiteEquilibrium) ||
                   pawn.genes.HasActiveGene(Definitions.BloodOfArgallEquilibrium) ||
                   pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteEquilibrium);
        }

        /// <summary>
        /// Checks the disruption hediffs from the legendary tier down to the base one and returns
        /// the first found, or null. It expects pawn.health and its hediff set to exist;
        /// RefreshViltrumiteAbilities checks this before its steps call here.
        /// </summary>
        public static Hediff GetHediffDisrupted(this Pawn pawn)
        {
            Hediff target = pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarDisruptedLegendary);
            if (target != null)
            {
                return target;
            }

            target = pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarDisruptedArgall);
            if (target != null)
            {
                return target;
            }

            target = pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarDisruptedElite);
            if (target != null)
            {
                return target;
            }

            return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarDisrupted);
        }

        public static Hediff GetHediffEquilibrium(this Pawn pawn)
        {
            return pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarEquilibrium);
        }

        /// <summary>
        /// The highest tier wins. A pawn with both the elite and the legendary flight genes needs
        /// V_FlightLegendary, and its elite flight hediff is then removed as unexpected. Null means
        /// no flight gene is active.
        /// </summary>
        public static HediffDef GetRequiredFlightHediffDef(Pawn pawn)
        {
            if (HasLegendaryFlightGene(pawn))
            {
                return Definitions.V_FlightLegendary;
            }

            if (HasArgallFlightGene(pawn))
            {
                return Definitions.V_FlightArgall;
            }

            if (HasEliteFlightGene(pawn))
            {
                return Definitions.V_FlightElite;
            }

            if (HasWeakFlightGene(pawn))
            {
                return Definitions.V_Flight;
            }

            return null;
        }

        /// <summary>
        /// Returns without changes for a null or destroyed pawn, or one lacking health, hediff set
        /// or genes. Equilibrium runs first so the flight step sees the equilibrium hediff that was
        /// just added or removed.
        /// </summary>
        public static void RefreshViltrumiteAbilities(Pawn pawn)
        {
            if (pawn == null || pawn.Destroyed || pawn.health == null || pawn.health.hediffSet == null || pawn.genes == null)
            {
                return;
            }

            RefreshEquilibrium(pawn);
            RefreshFlight(pawn);
        }

        /// <summary>
        /// Equilibrium is held exactly when an equilibrium gene is active and no disruption hediff
        /// exists. It is added without a body part, and only when absent, so it is never
        /// duplicated.
        /// </summary>
        private static void RefreshEquilibrium(Pawn pawn)
        {
            Hediff currentEquilibrium = GetHediffEquilibrium(pawn);
            bool shouldHaveEquilibrium = HasAnyEquilibriumGene(pawn) && GetHediffDisrupted(pawn) == null;

            if (!shouldHaveEquilibrium)
            {
                if (currentEquilibrium != null)
                {
                    pawn.health.RemoveHediff(currentEquilibrium);
                }

                return;
            }

            if (currentEquilibrium == null)
            {
                pawn.health.AddHediff(HediffMaker.MakeHediff(Definitions.V_InnerEarEquilibrium, pawn));
            }
        }

        /// <summary>
        /// Flight hediffs of the wrong tier are removed first. The required one is added only when
        /// a flight gene is active, no disruption is present and equilibrium is held, and removed
        /// otherwise.
        /// </summary>
        private static void RefreshFlight(Pawn pawn)
        {
            RemoveUnexpectedFlightHediffs(pawn);

            HediffDef requiredFlight = GetRequiredFlightHediffDef(pawn);
            bool shouldHaveFlight = requiredFlight != null && GetHediffDisrupted(pawn) == null && GetHediffEquilibrium(pawn) != null;

            if (!shouldHaveFlight)
            {
                RemoveFlightHediffIfWrong(pawn, requiredFlight, null);
                return;
            }

            if (pawn.health.hediffSet.GetFirstHediffOfDef(requiredFlight) == null)
            {
                pawn.health.AddHediff(HediffMaker.MakeHediff(requiredFlight, pawn));
            }
        }

        private static void RemoveUnexpectedFlightHediffs(Pawn pawn)
        {
            HediffDef requiredFlight = GetRequiredFlightHediffDef(pawn);
            RemoveFlightHediffIfWrong(pawn, Definitions.V_Flight, requiredFlight);
            RemoveFlightHediffIfWrong(pawn, Definitions.V_FlightElite, requiredFlight);
            RemoveFlightHediffIfWrong(pawn, Definitions.V_FlightArgall, requiredFlight);
            RemoveFlightHediffIfWrong(pawn, Definitions.V_FlightLegendary, requiredFlight);
        }

        /// <summary>
        /// Removes the first hediff of candidate when candidate differs from the required def; a
        /// null candidate is skipped. When requiredFlight is null, every flight hediff found is
        /// removed.
        /// </summary>
        private static void RemoveFlightHediffIfWrong(Pawn pawn, HediffDef candidate, HediffDef requiredFlight)
        {
            if (candidate == null)
            {
                return;
            }

            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(candidate);
            if (hediff != null && candidate != requiredFlight)
            {
                pawn.health.RemoveHediff(hediff);
            }
        }
    }
}
