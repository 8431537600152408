/*
 * Hooks a third-party close-combat ability component through Harmony, finding it by type name at
 * runtime, and adds rules for Viltrumite pawns (those with any of eight flight, ear or equilibrium
 * genes). Apply installs the patches. The HasAbility and gizmo postfixes limit the three V_H2H
 * abilities to drafted Viltrumites and replace the stock V_H2H_GolpePiso button with a custom one.
 * The UseOn hooks block listed close-combat moves against Viltrumites and add area stuns and ear
 * debuffs, while the AddHediff hook removes or scales knockdowns. Ability damage is a base value
 * times a settings percentage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Viltrumites
{
    public static class HandToHandCompatibility
    {
        /// <summary>
        /// Base damage at 100 percent; each is multiplied by its settings percentage over 100, so
        /// 150 percent turns the 30 hand-chop base into 45.
        /// </summary>
        private const float BaseHandChopDamage = 30f;
        private const float BaseGroundStrikeDamage = 4f;
        private const float BaseEarStrikeDamage = 2f;

        /// <summary>
        /// Installs every patch only when CPAbilities.CompCPAbilities and its HasAbility method are
        /// found; otherwise it returns before patching anything, including the
        /// Pawn_HealthTracker.AddHediff hook, so knockdown handling also depends on that type being
        /// loaded. UseOn and CompGetGizmosExtra are patched only if they exist.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Type compType = AccessTools.TypeByName("CPAbilities.CompCPAbilities");
            if (compType == null)
            {
                return;
            }

            MethodInfo hasAbility = AccessTools.Method(compType, "HasAbility");
            if (hasAbility == null)
            {
                return;
            }

            harmony.Patch(
                hasAbility,
                postfix: new HarmonyMethod(typeof(HandToHandCompatibility), nameof(HasAbilityPostfix))
            );

            MethodInfo useOn = AccessTools.Method(compType, "UseOn");
            if (useOn != null)
            {
                harmony.Patch(
                    useOn,
                    prefix: new HarmonyMethod(typeof(HandToHandCompatibility), nameof(UseOnPrefix)),
                    postfix: new HarmonyMethod(typeof(HandToHandCompatibility), nameof(UseOnPostfix))
                );
            }

            MethodInfo compGetGizmosExtra = AccessTools.Method(compType, "CompGetGizmosExtra");
            if (compGetGizmosExtra != null)
            {
                harmony.Patch(
                    compGetGizmosExtra,
                    postfix: new HarmonyMethod(
                        typeof(HandToHandCompatibility),
                        nameof(CompGetGizmosExtraPostfix)
                    )
                );
            }

            // Picks the four-parameter AddHediff overload by exact argument types; if they do not
            // match, Method returns null and the knockdown postfix is not installed.
            MethodInfo addHediff = AccessTools.Method(
                typeof(Pawn_HealthTracker),
                "AddHediff",
                new[]
                {
                    typeof(Hediff),
                    typeof(BodyPartRecord),
                    typeof(DamageInfo?),
                    typeof(DamageWorker.DamageResult),
                }
            );
            if (addHediff != null)
            {
                harmony.Patch(
                    addHediff,
                    postfix: new HarmonyMethod(
                        typeof(HandToHandCompatibility),
                        nameof(AddHediffPostfix)
                    )
                );
            }
        }

        /// <summary>
        /// Writes scaled damage into the three ability defs' effect objects. GetCPAbilityDef
        /// returns null until the defs exist, and then each SetAbilityDamage call does nothing. The
        /// values are written once, so this must run again for changed percentages to reach the
        /// defs.
        /// </summary>
        public static void ApplyDamageSettingsToDefs()
        {
            SetAbilityDamage(
                "V_H2H_ViltrumiteHandChop",
                BaseHandChopDamage * DamageScale(GetHandChopDamagePercent())
            );
            SetAbilityDamage(
                "V_H2H_GolpePiso",
                BaseGroundStrikeDamage * DamageScale(GetGroundStrikeDamagePercent())
            );
            SetAbilityDamage(
                "V_H2H_GolpeOido",
                BaseEarStrikeDamage * DamageScale(GetEarStrikeDamagePercent())
            );
        }

        /// <summary>
        /// Can only turn a true result into false, never grant an ability: for the three V_H2H
        /// abilities the result becomes false unless the component's pawn is a drafted Viltrumite.
        /// Other defs pass through. The custom ground-strike command also calls HasAbility by
        /// reflection, so the same rule disables it.
        /// </summary>
        public static void HasAbilityPostfix(object __instance, object abilityDef, ref bool __result)
        {
            Def def = abilityDef as Def;
            if (def == null || !IsViltrumiteOnlyAbility(def.defName))
            {
                return;
            }

            // Reads the component's Pawn property by name; a null pawn counts as not allowed.
            Pawn pawn = Traverse
                .Create(__instance)
                .Property("Pawn")
                .GetValue<Pawn>();

            if (pawn == null || !IsViltrumite(pawn) || !pawn.Drafted)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Skips the original UseOn and reports failure only when blocking is on (or settings are
        /// absent), the target is a Viltrumite and the ability is one of the listed ordinary
        /// close-combat moves. If any of these conditions fails, the original runs.
        /// </summary>
        public static bool UseOnPrefix(
            object __instance,
            object abilityDef,
            Pawn target,
            ref bool __result
        )
        {
            Def def = abilityDef as Def;
            if (
                !ShouldBlockHumanCqcAgainstViltrumites()
                || def == null
                || target == null
                || !IsViltrumite(target)
                || !IsHumanCqcAbility(def.defName)
            )
            {
                return true;
            }

            // The false result matters because Harmony still runs UseOnPostfix after a skipped
            // original; the postfix sees false and returns at once.
            __result = false;
            return false;
        }

        /// <summary>
        /// Adds effects only after a successful UseOn. For V_H2H_GolpePiso, every living pawn in
        /// and around the target's cells, other than the target and the user, takes 10 stun. For
        /// V_H2H_GolpeOido, the target gets the ear debuff. Other abilities get nothing extra.
        /// </summary>
        public static void UseOnPostfix(object __instance, object abilityDef, Pawn target, bool __result)
        {
            if (!__result)
            {
                return;
            }

            Def def = abilityDef as Def;
            if (def == null)
            {
                return;
            }

            Pawn pawn = Traverse
                .Create(__instance)
                .Property("Pawn")
                .GetValue<Pawn>();

            if (pawn == null || target == null || target.Map == null)
            {
                return;
            }

            if (def.defName == "V_H2H_GolpePiso")
            {
                // CellsAdjacent8WayAndInside covers the target's own cells plus the ring around
                // them, a 3x3 block for a one-cell pawn; cells past the map edge are skipped.
                foreach (IntVec3 cell in GenAdj.CellsAdjacent8WayAndInside(target))
                {
                    if (!cell.InBounds(target.Map))
                    {
                        continue;
                    }

                    List<Thing> things = GridsUtility.GetThingList(cell, target.Map);
                    for (int i = 0; i < things.Count; i++)
                    {
                        Pawn nearby = things[i] as Pawn;
                        if (nearby == null || nearby == target || nearby == pawn || nearby.Dead)
                        {
                            continue;
                        }

                        // No faction check is made, so allies standing beside the target are
                        // stunned as well.
                        nearby.TakeDamage(
                            new DamageInfo(
                                DamageDefOf.Stun,
                                10f,
                                0f,
                                -1f,
                                pawn,
                                null,
                                null,
                                DamageInfo.SourceCategory.ThingOrUnknown,
                                null
                            )
                        );
                    }
                }
            }
            else if (def.defName == "V_H2H_GolpeOido")
            {
                ApplyEarStrike(target);
            }
        }

        /// <summary>
        /// Copies the gizmo list, drops every stock Command_CPAbility for V_H2H_GolpePiso and, for
        /// a drafted Viltrumite while the world view is not in planet mode, appends a custom
        /// command in its place. In every other case the filtered list is returned, so the stock
        /// button never shows.
        /// </summary>
        public static void CompGetGizmosExtraPostfix(
            object __instance,
            ref IEnumerable<Gizmo> __result
        )
        {
            Pawn pawn = Traverse
                .Create(__instance)
                .Property("Pawn")
                .GetValue<Pawn>();
            List<Gizmo> gizmos = __result.ToList();

            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = gizmos.Count - 1; i >= 0; i--)
            {
                // The gizmo type is matched by class name and its abilityDef field is read by
                // name, because the type is reached only through reflection.
                if (gizmos[i].GetType().Name == "Command_CPAbility")
                {
                    Def ability = Traverse
                        .Create(gizmos[i])
                        .Field("abilityDef")
                        .GetValue<Def>();
                    if (ability != null && ability.defName == "V_H2H_GolpePiso")
                    {
                        gizmos.RemoveAt(i);
                    }
                }
            }

            if (pawn == null || !IsViltrumite(pawn) || !ShouldShowDraftedAbilities(pawn))
            {
                __result = gizmos;
                return;
            }

            // If the def is not loaded, no custom button is added.
            object golpePisoDef = GetCPAbilityDef("V_H2H_GolpePiso");
            if (golpePisoDef == null)
            {
                __result = gizmos;
                return;
            }

            gizmos.Add(MakeGolpePisoCommand(__instance, pawn, golpePisoDef));
            __result = gizmos;
        }

        /// <summary>
        /// Handles knockdown hediffs from the listed moves on Viltrumites and on pawns with any
        /// battle-beast gene. With blocking on, a Viltrumite loses the hediff right after it is
        /// added. Otherwise severity is scaled: an elite pawn hit for 0.8 keeps 0.4, and a
        /// legendary one keeps 0.008.
        /// </summary>
        public static void AddHediffPostfix(Pawn_HealthTracker __instance, Hediff hediff)
        {
            // Reads the tracker's pawn field by name.
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (
                pawn == null
                || hediff == null
                || !IsKnockdownResistantPawn(pawn)
                || !IsHandToHandKnockdown(hediff.def)
            )
            {
                return;
            }

            // Battle-beast pawns without any Viltrumite gene never lose the hediff here; they
            // always reach the scaling step.
            if (ShouldBlockHumanCqcAgainstViltrumites() && IsViltrumite(pawn))
            {
                pawn.health.RemoveHediff(hediff);
                return;
            }

            float multiplier = GetKnockdownSeverityMultiplier(pawn);

            // A multiplier of 1 leaves the severity as it was added.
            if (multiplier >= 1f)
            {
                return;
            }

            hediff.Severity *= multiplier;
        }

        /// <summary>
        /// Builds a plain Command_Action in place of the stock gizmo. Whether it is enabled is
        /// decided once, at build time, by invoking the component's HasAbility (also filtered by
        /// HasAbilityPostfix) and then CanUse; CanUse runs only when HasAbility is true.
        /// </summary>
        private static Gizmo MakeGolpePisoCommand(object compInstance, Pawn pawn, object abilityDefObj)
        {
            Def ability = abilityDefObj as Def;
            Texture2D icon = ContentFinder<Texture2D>.Get("UI/Golpe_Piso", true);
            bool canUse =
                (bool)compInstance.GetType().GetMethod("HasAbility").Invoke(compInstance, new[] { abilityDefObj })
                && (bool)compInstance.GetType().GetMethod("CanUse").Invoke(compInstance, new[] { abilityDefObj });

            Command_Action command = new Command_Action();
            command.defaultLabel = ability.LabelCap;
            command.defaultDesc = ability.description;
            command.icon = icon;
            // The click calls ExecuteGolpePiso directly rather than UseOn, so UseOnPrefix and
            // UseOnPostfix never run for this button.
            command.action = delegate()
            {
                ExecuteGolpePiso(compInstance, pawn, abilityDefObj);
            };

            if (!canUse)
            {
                command.Disable();
            }

            return command;
        }

        /// <summary>
        /// Plays a sound if its def exists and starts the ability's cooldown in the component's own
        /// dictionaries. It then shows floating text and hits every living pawn in and around the
        /// user's cells, except the user, with scaled V_H2H_Damage_GolpePiso damage and then 18
        /// stun. Allies are not excluded.
        /// </summary>
        private static void ExecuteGolpePiso(object compInstance, Pawn pawn, object abilityDefObj)
        {
            if (pawn.Map == null || pawn.Dead)
            {
                return;
            }

            Def ability = abilityDefObj as Def;
            if (ability == null)
            {
                return;
            }

            SoundDef sound = DefDatabase<SoundDef>.GetNamedSilentFail("CP_H2H_Roundhouse");
            if (sound != null)
            {
                sound.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map));
            }

            // Writes cooldown state straight into the component's dictionaries, both keyed by the
            // ability def object: the current absolute tick and the def's abilityCooldownTicks
            // value.
            IDictionary lastTickUsed = Traverse
                .Create(compInstance)
                .Field("abilitiesLastTickUsed")
                .GetValue<IDictionary>();
            IDictionary cooldownTicks = Traverse
                .Create(compInstance)
                .Field("abilitiesCountDownTicks")
                .GetValue<IDictionary>();
            int abilityCooldown = (int)abilityDefObj
                .GetType()
                .GetField("abilityCooldownTicks")
                .GetValue(abilityDefObj);
            lastTickUsed[abilityDefObj] = Find.TickManager.TicksAbs;
            cooldownTicks[abilityDefObj] = abilityCooldown;

            MoteMaker.ThrowText(pawn.TrueCenter(), pawn.Map, "Ground strike!", -1f);

            foreach (IntVec3 cell in GenAdj.CellsAdjacent8WayAndInside(pawn))
            {
                if (!cell.InBounds(pawn.Map))
                {
                    continue;
                }

                List<Thing> things = new List<Thing>(GridsUtility.GetThingList(cell, pawn.Map));
                for (int i = 0; i < things.Count; i++)
                {
                    Pawn nearbyPawn = things[i] as Pawn;
                    if (nearbyPawn == null || nearbyPawn.Dead || nearbyPawn == pawn)
                    {
                        continue;
                    }

                    // Damage is recomputed from settings on every use, not read from the def, so a
                    // changed percentage applies at once.
                    nearbyPawn.TakeDamage(
                        new DamageInfo(
                            DefDatabase<DamageDef>.GetNamed("V_H2H_Damage_GolpePiso"),
                            GroundStrikeDamage(),
                            0f,
                            -1f,
                            pawn,
                            null,
                            null,
                            DamageInfo.SourceCategory.ThingOrUnknown,
                            null
                        )
                    );

                    nearbyPawn.TakeDamage(
                        new DamageInfo(
                            DamageDefOf.Stun,
                            18f,
                            0f,
                            -1f,
                            pawn,
                            null,
                            null,
                            DamageInfo.SourceCategory.ThingOrUnknown,
                            null
                        )
                    );
                }
            }
        }

        /// <summary>
        /// For example, a base of 4 at 250 percent gives 10.
        /// </summary>
        private static float GroundStrikeDamage()
        {
            return BaseGroundStrikeDamage * DamageScale(GetGroundStrikeDamagePercent());
        }

        /// <summary>
        /// Turns a whole percentage into a factor: 100 gives 1, 50 gives 0.5, 0 gives 0.
        /// </summary>
        private static float DamageScale(int percent)
        {
            return percent / 100f;
        }

        /// <summary>
        /// Each of these getters falls back to 100 percent while settings are null.
        /// </summary>
        private static int GetHandChopDamagePercent()
        {
            return Mod.Settings == null ? ViltrumitesSettings.DefaultHandToHandDamagePercent : Mod.Settings.HandChopDamagePercent;
        }

        private static int GetGroundStrikeDamagePercent()
        {
            return Mod.Settings == null ? ViltrumitesSettings.DefaultHandToHandDamagePercent : Mod.Settings.GroundStrikeDamagePercent;
        }

        private static int GetEarStrikeDamagePercent()
        {
            return Mod.Settings == null ? ViltrumitesSettings.DefaultHandToHandDamagePercent : Mod.Settings.EarStrikeDamagePercent;
        }

        /// <summary>
        /// Finds the def's abilityEffect object and sets its damageAmount field in the field's own
        /// numeric type; a missing step or any other field type leaves the def unchanged.
        /// </summary>
        private static void SetAbilityDamage(string defName, float damage)
        {
            object abilityDef = GetCPAbilityDef(defName);
            if (abilityDef == null)
            {
                return;
            }

            object abilityEffect = Traverse.Create(abilityDef).Field("abilityEffect").GetValue();
            if (abilityEffect == null)
            {
                return;
            }

            FieldInfo damageField = AccessTools.Field(abilityEffect.GetType(), "damageAmount");
            if (damageField == null)
            {
                return;
            }

            if (damageField.FieldType == typeof(int))
            {
                // Integer fields use Mathf.RoundToInt, which rounds halves to the even number: a
                // base of 2 at 125 percent is 2.5 and becomes 2, while 37.5 becomes 38.
                damageField.SetValue(abilityEffect, Mathf.RoundToInt(damage));
            }
            else if (damageField.FieldType == typeof(float))
            {
                damageField.SetValue(abilityEffect, damage);
            }
            else if (damageField.FieldType == typeof(double))
            {
                damageField.SetValue(abilityEffect, (double)damage);
            }
        }

        /// <summary>
        /// Looks the def up in DefDatabase&lt;CPAbilityDef&gt; through a generic type built at
        /// runtime; returns null if either the type or the def is missing.
        /// </summary>
        private static object GetCPAbilityDef(string defName)
        {
            Type cpAbilityDefType = AccessTools.TypeByName("CPAbilities.CPAbilityDef");
            if (cpAbilityDefType == null)
            {
                return null;
            }

            Type defDatabaseType = typeof(DefDatabase<>).MakeGenericType(cpAbilityDefType);
            return AccessTools
                .Method(defDatabaseType, "GetNamedSilentFail", new[] { typeof(string) })
                .Invoke(null, new object[] { defName });
        }

        private static bool IsViltrumiteOnlyAbility(string defName)
        {
            return defName == "V_H2H_ViltrumiteHandChop"
                || defName == "V_H2H_GolpePiso"
                || defName == "V_H2H_GolpeOido";
        }

        /// <summary>
        /// The three own abilities are excluded first, so they are never blocked; after that, a
        /// name matches if it starts with CP_CQC_ or equals one of the eight listed names.
        /// </summary>
        private static bool IsHumanCqcAbility(string defName)
        {
            if (defName.NullOrEmpty() || IsViltrumiteOnlyAbility(defName))
            {
                return false;
            }

            return
                defName.StartsWith("CP_CQC_")
                || defName == "CP_H2H_RKO"
                || defName == "CP_H2H_LegSweep"
                || defName == "CP_H2H_PhantomPunch"
                || defName == "CP_H2H_Roundhouse"
                || defName == "CP_RKO"
                || defName == "CP_LegSweep"
                || defName == "CP_PhantomPunch"
                || defName == "CP_Roundhouse";
        }

        /// <summary>
        /// Blocking is treated as on when settings are null.
        /// </summary>
        private static bool ShouldBlockHumanCqcAgainstViltrumites()
        {
            return Mod.Settings == null || Mod.Settings.BlockHumanCqcAgainstViltrumites;
        }

        /// <summary>
        /// Picks one ear hediff and severity step from the first matching gene, in the order
        /// legendary, Argall, elite, then sensitive ears. Pawns with none of these genes, or with
        /// no genes, are left untouched. The equilibrium hediff is removed before the ear hediff is
        /// added or stacked.
        /// </summary>
        private static void ApplyEarStrike(Pawn target)
        {
            if (target == null || target.genes == null)
            {
                return;
            }

            HediffDef ear = null;
            float severity = 0f;
            if (target.genes.HasActiveGene(Definitions.LegendaryViltrumiteEquilibrium))
            {
                ear = Definitions.V_InnerEarDisruptedLegendary;
                severity = 0.2f;
            }
            else if (target.genes.HasActiveGene(Definitions.BloodOfArgallEquilibrium))
            {
                ear = Definitions.V_InnerEarDisruptedArgall;
                severity = 0.2f;
            }
            else if (target.genes.HasActiveGene(Definitions.EliteViltrumiteEquilibrium))
            {
                ear = Definitions.V_InnerEarDisruptedElite;
                severity = 0.4f;
            }
            else if (target.genes.HasActiveGene(Definitions.SensitiveInnerEars))
            {
                ear = Definitions.V_InnerEarDisrupted;
                severity = 2.24f;
            }

            if (ear == null)
            {
                return;
            }

            Hediff equilibrium = ViltrumiteUtility.GetHediffEquilibrium(target);
            if (equilibrium != null)
            {
                target.health.RemoveHediff(equilibrium);
            }

            Hediff existingEar = target.health.hediffSet.GetFirstHediffOfDef(ear);
            // A new hediff takes the step as its severity once added. An existing one grows by the
            // step up to the def's maxSeverity, so two hits on sensitive ears give 4.48 unless the
            // cap is lower.
            if (existingEar == null)
            {
                existingEar = HediffMaker.MakeHediff(ear, target);
                target.health.AddHediff(existingEar);
                existingEar.Severity = severity;
            }
            else
            {
                existingEar.Severity = Math.Min(
                    existingEar.Severity + severity,
                    existingEar.def.maxSeverity
                );
            }
        }

        private static bool IsHandToHandKnockdown(Def def)
        {
            if (def == null)
            {
                return false;
            }

            string defName = def.defName;
            return defName == "CP_CQC_TakeDown"
                || defName == "CP_Hediff_RKO"
                || defName == "CP_Hediff_LegSweep"
                || defName == "CP_Hediff_PhantomPunch"
                || defName == "CP_Hediff_Roundhouse";
        }

        /// <summary>
        /// Returns 0.01 for any Argall, legendary or battle-beast gene and 0.5 for elite genes. The
        /// first group is tested first, so a pawn with both legendary and elite genes gets 0.01.
        /// Any other pawn with genes gets 0.75; a pawn without genes gets 1.
        /// </summary>
        private static float GetKnockdownSeverityMultiplier(Pawn pawn)
        {
            if (pawn.genes == null)
            {
                return 1f;
            }

            if (
                pawn.genes.HasActiveGene(Definitions.BloodOfArgallFlight)
                || pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteFlight)
                || pawn.genes.HasActiveGene(Definitions.BloodOfArgallEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastSpeed)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastStrength)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastResilience)
            )
            {
                return 0.01f;
            }

            if (
                pawn.genes.HasActiveGene(Definitions.EliteViltrumiteFlight)
                || pawn.genes.HasActiveGene(Definitions.EliteViltrumiteEquilibrium)
            )
            {
                return 0.5f;
            }

            return 0.75f;
        }

        private static bool IsKnockdownResistantPawn(Pawn pawn)
        {
            if (pawn.genes == null)
            {
                return false;
            }

            return IsViltrumite(pawn)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastSpeed)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastStrength)
                || pawn.genes.HasActiveGene(Definitions.BattleBeastResilience);
        }

        /// <summary>
        /// True only when the pawn is drafted, the world renderer exists and it is not set to
        /// planet mode.
        /// </summary>
        private static bool ShouldShowDraftedAbilities(Pawn pawn)
        {
            return pawn.Drafted
                && Find.World != null
                && Find.World.renderer != null
                && Find.World.renderer.wantedMode != WorldRenderMode.Planet;
        }

        /// <summary>
        /// A pawn counts as Viltrumite if any one of these eight genes is active; a null gene
        /// tracker means it does not.
        /// </summary>
        private static bool IsViltrumite(Pawn pawn)
        {
            if (pawn.genes == null)
            {
                return false;
            }

            return pawn.genes.HasActiveGene(Definitions.Flight)
                || pawn.genes.HasActiveGene(Definitions.EliteViltrumiteFlight)
                || pawn.genes.HasActiveGene(Definitions.BloodOfArgallFlight)
                || pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteFlight)
                || pawn.genes.HasActiveGene(Definitions.SensitiveInnerEars)
                || pawn.genes.HasActiveGene(Definitions.EliteViltrumiteEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.BloodOfArgallEquilibrium)
                || pawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteEquilibrium);
        }
    }
}
