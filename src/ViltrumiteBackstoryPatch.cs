/*
 * Replaces the game's shuffled backstory pick for pawns of the listed Viltrumite pawn kinds.
 * Childhood and adulthood each get one of two fixed backstories. The prefix fills a slot only if
 * it is empty, then skips the original method for that slot, so a backstory already set is kept.
 * Other pawns and other slots run the original.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Viltrumites
{
    [HarmonyPatch(typeof(PawnBioAndNameGenerator), "FillBackstorySlotShuffled")]
    public static class ViltrumiteBackstoryPatch
    {
        /// <summary>
        /// Returning false skips FillBackstorySlotShuffled, so the category filters, faction type
        /// and compatibility argument are not used for these pawns.
        /// </summary>
        public static bool Prefix(Pawn pawn, BackstorySlot slot, List<BackstoryCategoryFilter> backstoryCategories,
            FactionDef factionType, BackstorySlot? mustBeCompatibleTo)
        {
            if (pawn == null || pawn.story == null || !IsViltrumitePawnKind(pawn))
            {
                return true;
            }

            if (slot == BackstorySlot.Childhood)
            {
                if (pawn.story.Childhood == null)
                {
                    // The lookups fail silently, so a missing def leaves the slot null while the
                    // original method is still skipped.
                    pawn.story.Childhood = RandomChildhood();
                }

                return false;
            }

            if (slot == BackstorySlot.Adulthood)
            {
                if (pawn.story.Adulthood == null)
                {
                    pawn.story.Adulthood = RandomAdulthood();
                }

                return false;
            }

            return true;
        }

        private static bool IsViltrumitePawnKind(Pawn pawn)
        {
            if (pawn.kindDef == null)
            {
                return false;
            }

            // Matched by defName, so any new Viltrumite pawn kind must be listed here to get these
            // backstories.
            switch (pawn.kindDef.defName)
            {
                case "WeakViltrumitePawn":
                case "EliteViltrumitePawn":
                case "BloodOfArgallPawn":
                case "LegendaryViltrumitePawn":
                case "BattleBeastPawn":
                case "EvilWeakViltrumitePawn":
                case "EvilEliteViltrumitePawn":
                case "EvilBloodOfArgallPawn":
                case "EvilBattleBeastPawn":
                case "ViltrumiteEmpire_Weak":
                case "ViltrumiteEmpire_Elite":
                case "ViltrumiteEmpire_Blood":
                case "ViltrumiteEmpire_Leader":
                case "ConquestPawn":
                    return true;
                default:
                    return false;
            }
        }

        private static BackstoryDef RandomChildhood()
        {
            // Rand.Bool gives each of the two backstories an even chance.
            return Rand.Bool
                ? DefDatabase<BackstoryDef>.GetNamedSilentFail("viltumiteChild1")
                : DefDatabase<BackstoryDef>.GetNamedSilentFail("viltumiteChild2");
        }

        private static BackstoryDef RandomAdulthood()
        {
            return Rand.Bool
                ? DefDatabase<BackstoryDef>.GetNamedSilentFail("viltumiteAdult1")
                : DefDatabase<BackstoryDef>.GetNamedSilentFail("viltumiteAdult2");
        }
    }
}
