/*
 * Two Harmony postfixes run the adaptive-gene cap on each pawn that PawnGenerator.GeneratePawn
 * returns and again on every rare tick of any pawn, so values a pawn gains later are pulled back
 * into range.
 */
using HarmonyLib;
using RimWorld;
using System;
using Verse;

namespace Viltrumites
{
    [HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), new Type[] { typeof(PawnGenerationRequest) })]
    public static class AdaptiveExpressionGeneratePawnPatch
    {
        public static void Postfix(Pawn __result)
        {
            AdaptiveExpressionCompatibility.ApplyPotentialCap(__result);
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.TickRare))]
    public static class AdaptiveExpressionTickRarePatch
    {
        public static void Postfix(Pawn __instance)
        {
            AdaptiveExpressionCompatibility.ApplyPotentialCap(__instance);
        }
    }
}
