/*
 * Scales the combat stats of pawns with any Viltrumite gene by per-tier percentages from the mod
 * settings. Two postfixes on StatWorker.GetValue overloads pass each computed stat to
 * ApplyCombatBalance. It picks the tier in GetCombatPercents, then multiplies a resistance or
 * strength stat by percent / 100. Incoming damage factor is handled on its own so that resistance
 * scales the damage reduction rather than the factor. Pawns without the genes, or with no settings
 * loaded, get a factor of 1.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Viltrumites
{
    public static class ViltrumiteCombatBalanceUtility
    {
        /// <summary>
        /// Pair of whole percentages where 100 leaves a stat unchanged.
        /// </summary>
        private struct CombatPercents
        {
            public readonly int strength;
            public readonly int resistance;

            public CombatPercents(int strength, int resistance)
            {
                this.strength = strength;
                this.resistance = resistance;
            }

            /// <summary>
            /// Neutral tier, used for a pawn with no gene tracker.
            /// </summary>
            public static readonly CombatPercents Default = new CombatPercents(ViltrumitesSettings.DefaultCombatPercent, ViltrumitesSettings.DefaultCombatPercent);
        }

        /// <summary>
        /// Converts the tier's strength percent to a factor, e.g. 150 gives 1.5.
        /// </summary>
        public static float StrengthMultiplier(Pawn pawn)
        {
            if (Mod.Settings == null || !ViltrumiteUtility.HasAnyViltrumiteGene(pawn))
            {
                return 1f;
            }

            CombatPercents percents = GetCombatPercents(pawn);
            return percents.strength / 100f;
        }

        public static float ResistanceMultiplier(Pawn pawn)
        {
            if (Mod.Settings == null || !ViltrumiteUtility.HasAnyViltrumiteGene(pawn))
            {
                return 1f;
            }

            CombatPercents percents = GetCombatPercents(pawn);
            return percents.resistance / 100f;
        }

        /// <summary>
        /// value is the stat the game already computed; it is rewritten in place, and stats in
        /// neither list are left alone.
        /// </summary>
        public static void ApplyCombatBalance(Pawn pawn, StatDef stat, ref float value)
        {
            if (pawn == null || stat == null)
            {
                return;
            }

            if (stat == StatDefOf.IncomingDamageFactor)
            {
                float resistanceMultiplier = ResistanceMultiplier(pawn);

                // Only a reduction below 1 is scaled: the reduction (1 - value) is multiplied by
                // resistance and taken back from 1. Factors of 1 or more pass unchanged.
                if (value < 1f)
                {
                    // Example: value 0.6 at 150% gives 1 - 0.4 * 1.5 = 0.4, while 0.2 at 150%
                    // would give -0.2 and is clamped to 0.01. A resistance of 0% gives 1, so there
                    // is no reduction at all.
                    value = Math.Max(0.01f, 1f - ((1f - value) * resistanceMultiplier));
                }

                return;
            }

            if (IsResistanceStat(stat))
            {
                value *= ResistanceMultiplier(pawn);
            }
            else if (IsStrengthStat(stat))
            {
                value *= StrengthMultiplier(pawn);
            }
        }

        /// <summary>
        /// Chance stats are multiplied like damage, so 150% turns a 0.8 hit chance into 1.2 here.
        /// </summary>
        private static bool IsStrengthStat(StatDef stat)
        {
            return stat == StatDefOf.MeleeDamageFactor
                || stat == StatDefOf.MeleeHitChance
                || stat == StatDefOf.MeleeDodgeChance
                || stat == StatDefOf.ShootingAccuracyPawn;
        }

        private static bool IsResistanceStat(StatDef stat)
        {
            return stat == StatDefOf.ArmorRating_Sharp
                || stat == StatDefOf.ArmorRating_Blunt
                || stat == StatDefOf.ArmorRating_Heat;
        }

        /// <summary>
        /// Tier order: the ConquestPawn kind wins over genes, then battle beast, legendary, blood
        /// of Argall and elite genes. A pawn matching none gets the weak percentages. The checks
        /// run top down, so a pawn with genes from two tiers gets the first tier listed.
        /// </summary>
        private static CombatPercents GetCombatPercents(Pawn pawn)
        {
            // The kind check comes before the gene tracker check, so a conquest pawn uses its
            // settings even with no gene tracker.
            if (pawn.kindDef != null && pawn.kindDef.defName == "ConquestPawn")
            {
                return new CombatPercents(
                    Mod.Settings.ConquestStrengthPercent,
                    Mod.Settings.ConquestResistancePercent);
            }

            if (pawn.genes == null)
            {
                return CombatPercents.Default;
            }

            if (pawn.genes.HasActiveGene(Definitions.BattleBeastStrength)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastResilience)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastSpeed))
            {
                return new CombatPercents(
                    Mod.Settings.BattleBeastStrengthPercent,
                    Mod.Settings.BattleBeastResistancePercent);
            }

            if (pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteFlight))
            {
                return new CombatPercents(
                    Mod.Settings.LegendaryStrengthPercent,
                    Mod.Settings.LegendaryResistancePercent);
            }

            if (pawn.genes.HasActiveGene(Definitions.BloodOfArgallEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.BloodOfArgallFlight))
            {
                return new CombatPercents(
                    Mod.Settings.BloodStrengthPercent,
                    Mod.Settings.BloodResistancePercent);
            }

            if (pawn.genes.HasActiveGene(Definitions.EliteViltrumiteEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.EliteViltrumiteFlight))
            {
                return new CombatPercents(
                    Mod.Settings.EliteStrengthPercent,
                    Mod.Settings.EliteResistancePercent);
            }

            return new CombatPercents(
                Mod.Settings.WeakStrengthPercent,
                Mod.Settings.WeakResistancePercent);
        }
    }

    [HarmonyPatch]
    public static class StatWorkerGetValueThingViltrumiteCombatBalancePatch
    {
        /// <summary>
        /// Targets GetValue(Thing, bool, int) by its exact parameter types; ___stat is the worker's
        /// private stat field, injected by Harmony.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(StatWorker), "GetValue",
                new Type[] { typeof(Thing), typeof(bool), typeof(int) });
        }

        private static void Postfix(Thing thing, StatDef ___stat, ref float __result)
        {
            // A thing that is not a pawn becomes null, and ApplyCombatBalance returns at once.
            ViltrumiteCombatBalanceUtility.ApplyCombatBalance(thing as Pawn, ___stat, ref __result);
        }
    }

    [HarmonyPatch]
    public static class StatWorkerGetValuePawnViltrumiteCombatBalancePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(StatWorker), "GetValue",
                new Type[] { typeof(Thing), typeof(Pawn), typeof(bool) });
        }

        private static void Postfix(Thing thing, Pawn pawn, StatDef ___stat, ref float __result)
        {
            // Prefers the explicit pawn argument and falls back to the thing when it is a pawn.
            ViltrumiteCombatBalanceUtility.ApplyCombatBalance(pawn ?? thing as Pawn, ___stat, ref __result);
        }
    }
}
