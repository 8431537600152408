/*
 * Re-runs the ability refresh for a pawn at four points: after generation, on spawning, on every
 * rare tick, and after its genes change. The refresh is therefore called repeatedly for the same
 * pawn and for pawns of any race. The gene hook names its target through TargetMethod.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Viltrumites
{
    [HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), typeof(PawnGenerationRequest))]
    public static class ViltrumiteAbilityGeneratePawnPatch
    {
        public static void Postfix(Pawn __result)
        {
            ViltrumiteUtility.RefreshViltrumiteAbilities(__result);
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.SpawnSetup))]
    public static class ViltrumiteAbilitySpawnSetupPatch
    {
        public static void Postfix(Pawn __instance)
        {
            ViltrumiteUtility.RefreshViltrumiteAbilities(__instance);
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.TickRare))]
    public static class ViltrumiteAbilityTickRarePatch
    {
        public static void Postfix(Pawn __instance)
        {
            ViltrumiteUtility.RefreshViltrumiteAbilities(__instance);
        }
    }

    [HarmonyPatch]
    public static class ViltrumiteAbilityNotifyGenesChangedPatch
    {
        public static MethodBase TargetMethod()
        {
            // Tries the short type name first, then the namespaced one; if neither resolves, no
            // target method is returned.
            Type geneTrackerType = AccessTools.TypeByName("Pawn_GeneTracker") ?? AccessTools.TypeByName("Verse.Pawn_GeneTracker");
            return geneTrackerType == null ? null : AccessTools.Method(geneTrackerType, "Notify_GenesChanged");
        }

        public static void Postfix(object __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The postfix receives the gene tracker, not the pawn, so the pawn is read from the
            // tracker's "pawn" field by reflection.
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            ViltrumiteUtility.RefreshViltrumiteAbilities(pawn);
        }
    }
}
