/*
 * Applies the imperial ideology to the Viltrumite empire's primary ideology at two points. The
 * first is after the faction's ideology is chosen or generated. The second is after the faction is
 * fully generated, where the faction name is also set. Both hooks return at once for any faction
 * whose def is not ImperioViltrumita.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Viltrumites
{
    [HarmonyPatch(typeof(FactionIdeosTracker), "ChooseOrGenerateIdeo")]
    public static class ViltrumiteEmpireIdeologyChoosePatch
    {
        public static void Postfix(FactionIdeosTracker __instance, IdeoGenerationParms parms)
        {
            // forFaction is the def of the faction being generated, compared with the empire def.
            if (parms.forFaction != Definitions.ImperioViltrumita)
            {
                return;
            }

            Ideo primaryIdeo = __instance.PrimaryIdeo;
            if (primaryIdeo == null)
            {
                return;
            }

            ViltrumiteEmpireIdeologyHelper.ApplyImperialIdeology(primaryIdeo, parms.forFaction);
        }
    }

    [HarmonyPatch(typeof(FactionGenerator), "NewGeneratedFaction", typeof(PlanetLayer), typeof(FactionGeneratorParms))]
    public static class ViltrumiteEmpireFactionIdeologyFinalizePatch
    {
        /// <summary>
        /// Runs after the faction exists, so ApplyImperialIdeology can run a second time on the
        /// same primary ideology after the choose hook.
        /// </summary>
        public static void Postfix(ref Faction __result)
        {
            if (__result == null || __result.def != Definitions.ImperioViltrumita)
            {
                return;
            }

            ViltrumiteEmpireIdeologyHelper.ApplyFactionName(__result);
            // Without ideologies or a primary ideology, only the name is applied.
            if (__result.ideos != null && __result.ideos.PrimaryIdeo != null)
            {
                ViltrumiteEmpireIdeologyHelper.ApplyImperialIdeology(__result.ideos.PrimaryIdeo, __result.def);
            }
        }
    }
}
