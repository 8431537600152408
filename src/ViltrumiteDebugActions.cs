/*
 * Developer-menu actions spawn one pawn of each of four kinds for the player, build a fixed elder
 * warlord named Conquest, and start two quests. For the warlord, an adult male of a fixed xenotype
 * is generated, then ApplyImperialTemplate overwrites his faction, ideology, looks, traits,
 * skills, body parts and apparel before he is spawned near the mouse. A Harmony postfix on
 * PawnGenerator.GeneratePawn applies the same template to every generated pawn of the ConquestPawn
 * kind. A second postfix adds the two quest actions to the quest-generation debug list when they
 * are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Viltrumites
{
    public static class ViltrumiteDebugActions
    {
        [DebugAction("Viltrumites", "Spawn Viltrumites", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void SpawnViltrumites()
        {
            // Without a current map there is nowhere to spawn, so the action does nothing.
            Map map = Find.CurrentMap;
            if (map == null)
            {
                return;
            }

            // Spawns cluster around the cell under the cursor; when the cursor is outside the map,
            // the map's center is used instead.
            IntVec3 anchor = UI.MouseCell();
            if (!anchor.InBounds(map))
            {
                anchor = map.Center;
            }

            // Each call looks up its own kind and picks its own cell, so the four pawns land in
            // separate random cells within radius 6 of one anchor. A missing kind only logs an
            // error, and the remaining kinds still spawn.
            SpawnPawnKind(map, anchor, "WeakViltrumitePawn");
            SpawnPawnKind(map, anchor, "EliteViltrumitePawn");
            SpawnPawnKind(map, anchor, "BloodOfArgallPawn");
            SpawnPawnKind(map, anchor, "LegendaryViltrumitePawn");
        }

        [DebugAction("Viltrumites", "Spawn Conquest", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void SpawnImperialTemplate()
        {
            Map map = Find.CurrentMap;
            if (map == null)
            {
                return;
            }

            // The faction falls back from the first faction of the ImperioViltrumita def to the
            // player's faction, so it is never null past this point.
            Faction faction = null;
            if (Find.FactionManager != null)
            {
                faction = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            }
            if (faction == null)
            {
                faction = Faction.OfPlayer;
            }

            // Both defs are looked up by name without throwing; the action stops with an error if
            // either one is absent.
            PawnKindDef pawnKindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail("ViltrumiteEmpire_Elite");
            XenotypeDef xenotypeDef = DefDatabase<XenotypeDef>.GetNamedSilentFail("LegendaryViltrumite");
            if (pawnKindDef == null || xenotypeDef == null)
            {
                Log.Error("Viltrumites: missing pawn template defs.");
                return;
            }

            // The request fixes gender, ideology (the faction's primary one when present),
            // xenotype, adult stage and both ages. forceGenerateNewPawn keeps the generator from
            // reusing an existing world pawn.
            PawnGenerationRequest request = new PawnGenerationRequest(
                pawnKindDef,
                faction,
                PawnGenerationContext.NonPlayer,
                map.Tile,
                forceGenerateNewPawn: true,
                fixedBiologicalAge: 2499f,
                fixedChronologicalAge: 84800f,
                fixedGender: Gender.Male,
                fixedIdeo: faction != null && faction.ideos != null ? faction.ideos.PrimaryIdeo : null,
                forcedXenotype: xenotypeDef,
                developmentalStages: DevelopmentalStage.Adult);

            Pawn pawn = PawnGenerator.GeneratePawn(request);
            if (pawn == null)
            {
                Log.Error("Viltrumites: failed to generate imperial template pawn.");
                return;
            }

            // The template is applied here explicitly because the generator postfix only reacts to
            // the ConquestPawn kind, and this request uses a different kind.
            ApplyImperialTemplate(pawn, faction);
            SpawnPawnNearMouse(map, pawn);
        }

        [DebugAction("Generate quest", "Viltrumite_Ultimatum", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void GenerateViltrumiteUltimatum()
        {
            ViltrumiteUltimatumQuestUtility.GenerateFromDebug();
        }

        [DebugAction("Generate quest", "Viltrumite_ConquestWarning", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void GenerateViltrumiteConquestWarning()
        {
            ViltrumiteConquestQuestUtility.GenerateFromDebug();
        }

        /// <summary>
        /// Generates one pawn of the named kind for the player faction and spawns it near the
        /// anchor. A random spawn cell within radius 6 is tried first; if none is found, a random
        /// walkable cell within the same radius is used.
        /// </summary>
        private static void SpawnPawnKind(Map map, IntVec3 anchor, string pawnKindDefName)
        {
            PawnKindDef pawnKindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail(pawnKindDefName);
            if (pawnKindDef == null)
            {
                Log.Error("Viltrumites: missing PawnKindDef " + pawnKindDefName);
                return;
            }

            Pawn pawn = PawnGenerator.GeneratePawn(pawnKindDef, Faction.OfPlayer);
            if (pawn == null)
            {
                Log.Error("Viltrumites: failed to generate pawn for " + pawnKindDefName);
                return;
            }

            IntVec3 spawnCell;
            if (!CellFinder.TryFindRandomSpawnCellForPawnNear(anchor, map, out spawnCell, 6))
            {
                spawnCell = CellFinder.RandomClosewalkCellNear(anchor, map, 6);
            }

            GenSpawn.Spawn(pawn, spawnCell, map);
        }

        /// <summary>
        /// Overwrites a generated pawn with the fixed Conquest identity; a null faction keeps the
        /// pawn's current faction and ideology. The closing steps must come last. Work settings are
        /// initialized and the disabled-work and skill-disable notifications are sent, so work
        /// types match the new traits and skills. Render and portrait caches are then marked dirty
        /// so the new hair, head, body and skin are drawn. The method is public so the generator
        /// postfix can reuse it.
        /// </summary>
        public static void ApplyImperialTemplate(Pawn pawn, Faction faction)
        {
            pawn.gender = Gender.Male;

            // One fixed skin tone is written both through the public property and into the private
            // fields below.
            Color skinTone = new Color32(253, 219, 186, 255);
            if (faction != null)
            {
                pawn.SetFactionDirect(faction);
                // The ideology only changes when the pawn tracks one and the faction has a primary
                // ideology.
                if (pawn.ideo != null && faction.ideos != null && faction.ideos.PrimaryIdeo != null)
                {
                    pawn.ideo.SetIdeo(faction.ideos.PrimaryIdeo);
                }
            }
            if (pawn.story != null)
            {
                pawn.story.Childhood = DefDatabase<BackstoryDef>.GetNamedSilentFail("viltumiteChild1");
                pawn.story.Adulthood = DefDatabase<BackstoryDef>.GetNamedSilentFail("viltumiteAdult1");

                HairDef elderHair = DefDatabase<HairDef>.GetNamedSilentFail("Elder");
                if (elderHair != null)
                {
                    pawn.story.hairDef = elderHair;
                }

                pawn.story.bodyType = BodyTypeDefOf.Hulk;

                HeadTypeDef averageWideHead = DefDatabase<HeadTypeDef>.GetNamedSilentFail("Male_AverageWide");
                if (averageWideHead != null)
                {
                    pawn.story.headType = averageWideHead;
                }

                pawn.story.HairColor = Color.white;
                pawn.story.SkinColorBase = skinTone;
                // Besides the SkinColorBase property, the private melanin, skinColorBase and
                // skinColorOverride fields are written through Traverse reflection. Any existing
                // skin override is therefore replaced by the same fixed tone.
                Traverse.Create(pawn.story).Field("melanin").SetValue(0f);
                Traverse.Create(pawn.story).Field("skinColorBase").SetValue(skinTone);
                Traverse.Create(pawn.story).Field("skinColorOverride").SetValue(skinTone);
            }

            if (pawn.style != null)
            {
                BeardDef moustache = DefDatabase<BeardDef>.GetNamedSilentFail("Moustache");
                if (moustache != null)
                {
                    pawn.style.beardDef = moustache;
                }

                TattooDef noFaceTattoo = DefDatabase<TattooDef>.GetNamedSilentFail("NoTattoo_Face");
                if (noFaceTattoo != null)
                {
                    pawn.style.FaceTattoo = noFaceTattoo;
                }

                TattooDef noBodyTattoo = DefDatabase<TattooDef>.GetNamedSilentFail("NoTattoo_Body");
                if (noBodyTattoo != null)
                {
                    pawn.style.BodyTattoo = noBodyTattoo;
                }
            }

            // First name, nickname and last name are all set to the same word.
            pawn.Name = new NameTriple("Conquest", "CONQUEST", "Conquest");

            // All existing traits are replaced by these three; a name with no matching def is
            // skipped.
            ReplaceTraits(pawn, new[] { "Brawler", "Psychopath", "Bloodlust" });
            // Skill levels run from 0 to 20. SetSkillLevel leaves totally disabled skills
            // unchanged.
            SetSkillLevel(pawn, SkillDefOf.Shooting, 0);
            SetSkillLevel(pawn, SkillDefOf.Melee, 20);
            SetSkillLevel(pawn, SkillDefOf.Construction, 6);
            SetSkillLevel(pawn, SkillDefOf.Mining, 9);
            SetSkillLevel(pawn, SkillDefOf.Cooking, 6);
            SetSkillLevel(pawn, SkillDefOf.Plants, 1);
            SetSkillLevel(pawn, SkillDefOf.Animals, 4);
            SetSkillLevel(pawn, SkillDefOf.Crafting, 3);
            SetSkillLevel(pawn, SkillDefOf.Medicine, 0);
            SetSkillLevel(pawn, SkillDefOf.Intellectual, 11);
            // The right eye is removed and the right arm replaced by an archotech arm; each step
            // does nothing if that change is already in place.
            EnsureMissingRightEye(pawn);
            EnsureArchotechRightArm(pawn);
            // All worn apparel is destroyed and replaced by this single item.
            ForceApparel(pawn, "ViltrumitGeneralsuitc");

            if (pawn.workSettings != null)
            {
                pawn.workSettings.EnableAndInitialize();
            }

            pawn.Notify_DisabledWorkTypesChanged();
            if (pawn.skills != null)
            {
                pawn.skills.Notify_SkillDisablesChanged();
            }

            if (pawn.Drawer != null && pawn.Drawer.renderer != null)
            {
                pawn.Drawer.renderer.SetAllGraphicsDirty();
            }

            PortraitsCache.SetDirty(pawn);
        }

        /// <summary>
        /// Recognizes the ConquestPawn kind by its def name; the generator postfix uses this to
        /// decide whether to apply the template.
        /// </summary>
        public static bool IsConquestPawn(Pawn pawn)
        {
            return pawn != null && pawn.kindDef != null && pawn.kindDef.defName == "ConquestPawn";
        }

        /// <summary>
        /// The trait list is copied before removal so RemoveTrait does not change the collection
        /// being walked. New traits get degree 0. Names with no matching def are dropped without an
        /// error, so the pawn can end up with fewer traits than listed.
        /// </summary>
        private static void ReplaceTraits(Pawn pawn, IEnumerable<string> traitDefNames)
        {
            if (pawn.story == null || pawn.story.traits == null)
            {
                return;
            }

            List<Trait> removeTraits = new List<Trait>(pawn.story.traits.allTraits);
            for (int i = 0; i < removeTraits.Count; i++)
            {
                pawn.story.traits.RemoveTrait(removeTraits[i]);
            }

            foreach (string traitDefName in traitDefNames)
            {
                TraitDef traitDef = DefDatabase<TraitDef>.GetNamedSilentFail(traitDefName);
                if (traitDef != null)
                {
                    pawn.story.traits.GainTrait(new Trait(traitDef, 0, false));
                }
            }
        }

        /// <summary>
        /// Skips a missing record or a totally disabled skill. Otherwise it sets the level, clears
        /// passion and zeroes both experience counters, so the skill sits exactly at the given
        /// level with no progress toward the next.
        /// </summary>
        private static void SetSkillLevel(Pawn pawn, SkillDef skillDef, int level)
        {
            if (pawn.skills == null || skillDef == null)
            {
                return;
            }

            SkillRecord skill = pawn.skills.GetSkill(skillDef);
            if (skill == null || skill.TotallyDisabled)
            {
                return;
            }

            skill.Level = level;
            skill.passion = Passion.None;
            skill.xpSinceLastLevel = 0f;
            skill.xpSinceMidnight = 0f;
        }

        /// <summary>
        /// Strips and destroys every worn item, then creates and wears the named apparel. The list
        /// is copied first because Remove changes WornApparel. Removal happens before the def
        /// lookup, so an unknown name leaves the pawn wearing nothing.
        /// </summary>
        private static void ForceApparel(Pawn pawn, string apparelDefName)
        {
            if (pawn.apparel == null)
            {
                return;
            }

            List<Apparel> current = new List<Apparel>(pawn.apparel.WornApparel);
            for (int i = 0; i < current.Count; i++)
            {
                Apparel existing = current[i];
                pawn.apparel.Remove(existing);
                existing.Destroy(DestroyMode.Vanish);
            }

            ThingDef apparelDef = DefDatabase<ThingDef>.GetNamedSilentFail(apparelDefName);
            if (apparelDef == null)
            {
                return;
            }

            Apparel forcedApparel = ThingMaker.MakeThing(apparelDef) as Apparel;
            if (forcedApparel != null)
            {
                pawn.apparel.Wear(forcedApparel, true, false);
            }
        }

        /// <summary>
        /// Adds a missing-part hediff to the right eye unless the body has no eye or it is already
        /// missing, so repeated calls do not stack.
        /// </summary>
        private static void EnsureMissingRightEye(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.RaceProps == null || pawn.RaceProps.body == null)
            {
                return;
            }

            BodyPartRecord rightEye = FindRightBodyPart(pawn, "Eye");
            if (rightEye == null)
            {
                return;
            }

            if (pawn.health.hediffSet.PartIsMissing(rightEye))
            {
                return;
            }

            Hediff missingEye = HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, rightEye);
            pawn.health.AddHediff(missingEye, rightEye, null);
        }

        private static void EnsureArchotechRightArm(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.RaceProps == null || pawn.RaceProps.body == null)
            {
                return;
            }

            BodyPartRecord rightArm = FindRightBodyPart(pawn, "Arm");
            if (rightArm == null)
            {
                return;
            }

            HediffDef archotechArm = DefDatabase<HediffDef>.GetNamedSilentFail("ArchotechArm");
            if (archotechArm == null)
            {
                return;
            }

            // Only hediffs attached to the arm record itself are considered. ToList makes a copy
            // so RemoveHediff can run inside the loop.
            List<Hediff> currentHediffs = pawn.health.hediffSet.hediffs.Where(hediff => hediff.Part == rightArm).ToList();
            for (int i = currentHediffs.Count - 1; i >= 0; i--)
            {
                Hediff hediff = currentHediffs[i];
                // An archotech arm already on the part ends the method, so no second one is added.
                if (hediff.def == archotechArm)
                {
                    return;
                }

                // Missing-part markers and other added parts on the arm are removed so the
                // archotech arm can be attached to the part.
                if (hediff.def == HediffDefOf.MissingBodyPart || hediff is Hediff_AddedPart)
                {
                    pawn.health.RemoveHediff(hediff);
                }
            }

            Hediff archotech = HediffMaker.MakeHediff(archotechArm, pawn, rightArm);
            pawn.health.AddHediff(archotech, rightArm, null);
        }

        /// <summary>
        /// Returns the part of the given def whose label contains "right" or "derech", ignoring
        /// case. With no such label, it takes the last match when there are several and the single
        /// match otherwise; it returns null when the body has no part of that def. Example: for
        /// eyes labelled "left eye" and "right eye", the label test returns the second. For two
        /// eyes with unmatched labels, the last one is taken.
        /// </summary>
        private static BodyPartRecord FindRightBodyPart(Pawn pawn, string bodyPartDefName)
        {
            if (pawn == null || pawn.RaceProps == null || pawn.RaceProps.body == null)
            {
                return null;
            }

            List<BodyPartRecord> bodyParts = pawn.RaceProps.body.AllParts.Where(part => part.def != null && part.def.defName == bodyPartDefName).ToList();
            if (bodyParts.Count == 0)
            {
                return null;
            }

            for (int i = 0; i < bodyParts.Count; i++)
            {
                string label = bodyParts[i].Label ?? string.Empty;
                if (label.IndexOf("right", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("derech", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return bodyParts[i];
                }
            }

            return bodyParts.Count >= 2 ? bodyParts[bodyParts.Count - 1] : bodyParts[0];
        }

        /// <summary>
        /// Uses the same anchor and cell search as SpawnPawnKind, for a pawn that was already
        /// generated.
        /// </summary>
        private static void SpawnPawnNearMouse(Map map, Pawn pawn)
        {
            IntVec3 anchor = UI.MouseCell();
            if (!anchor.InBounds(map))
            {
                anchor = map.Center;
            }

            IntVec3 spawnCell;
            if (!CellFinder.TryFindRandomSpawnCellForPawnNear(anchor, map, out spawnCell, 6))
            {
                spawnCell = CellFinder.RandomClosewalkCellNear(anchor, map, 6);
            }

            GenSpawn.Spawn(pawn, spawnCell, map);
        }
    }

    /// <summary>
    /// Runs after every GeneratePawn(request) call, including those made by the debug actions
    /// above; only pawns of the ConquestPawn kind are changed.
    /// </summary>
    [HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), new[] { typeof(PawnGenerationRequest) })]
    public static class ConquestPawnGeneratorPatch
    {
        public static void Postfix(PawnGenerationRequest request, Pawn __result)
        {
            if (__result == null || !ViltrumiteDebugActions.IsConquestPawn(__result))
            {
                return;
            }

            // The faction comes from the request, then from the ImperioViltrumita faction, then
            // from the player, so the template never receives null.
            Faction faction = request.Faction;
            if (faction == null && Find.FactionManager != null)
            {
                faction = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            }
            if (faction == null)
            {
                faction = Faction.OfPlayer;
            }

            ViltrumiteDebugActions.ApplyImperialTemplate(__result, faction);
        }
    }

    /// <summary>
    /// Postfix on the quest debug menu builder: for each of the two quests, appends an action when
    /// no node carries its label.
    /// </summary>
    [HarmonyPatch(typeof(DebugActionsQuests), "GenerateQuest")]
    public static class DebugActionsQuestsGenerateQuestPatch
    {
        public static void Postfix(List<DebugActionNode> __result)
        {
            if (__result == null)
            {
                return;
            }

            // Returns early only when both labels are already listed. Example: a list holding just
            // Viltrumite_Ultimatum passes this loop, and only Viltrumite_ConquestWarning is added
            // below.
            for (int i = 0; i < __result.Count; i++)
            {
                DebugActionNode node = __result[i];
                if (node != null &&
                    (node.label == "Viltrumite_Ultimatum" || node.label == "Viltrumite_ConquestWarning"))
                {
                    if (__result.Any(existing => existing != null && existing.label == "Viltrumite_Ultimatum") &&
                        __result.Any(existing => existing != null && existing.label == "Viltrumite_ConquestWarning"))
                    {
                        return;
                    }
                }
            }

            // Each label is checked on its own, so only the missing entries are added.
            if (!__result.Any(node => node != null && node.label == "Viltrumite_Ultimatum"))
            {
                __result.Add(new DebugActionNode(
                    "Viltrumite_Ultimatum",
                    DebugActionType.Action,
                    delegate
                    {
                        ViltrumiteUltimatumQuestUtility.GenerateFromDebug();
                    }));
            }

            if (!__result.Any(node => node != null && node.label == "Viltrumite_ConquestWarning"))
            {
                __result.Add(new DebugActionNode(
                    "Viltrumite_ConquestWarning",
                    DebugActionType.Action,
                    delegate
                    {
                        ViltrumiteConquestQuestUtility.GenerateFromDebug();
                    }));
            }
        }
    }
}
