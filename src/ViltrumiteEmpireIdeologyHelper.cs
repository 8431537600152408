/*
 * Renames the imperial faction and rebuilds its primary ideoligion each time a map finishes
 * initialising, and it outfits every pawn generated for that faction. The Map.FinalizeInit postfix
 * walks the faction manager and runs three steps in order: ApplyFactionName, then
 * ApplyImperialIdeology, then the icon. ApplyImperialIdeology swaps issue precepts, optionally
 * adds the Blood Court meme, fixes two roles, drops two specialist roles, writes two deities and
 * recaches. Because the rebuild reruns on every map, each step removes or reuses an entry before
 * it adds one. The GeneratePawn postfix works on its own: it destroys weapons and apparel, puts on
 * one uniform and then sets the recruitment rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Viltrumites
{
    /// <summary>
    /// Holds the reflection lookups and precept edits that the map-init patch drives; every member
    /// is static, and the only state kept is the cached field handle.
    /// </summary>
    public static class ViltrumiteEmpireIdeologyHelper
    {
        /// <summary>
        /// Looked up once, when the class is first used. It stays null if the field is absent, and
        /// then ApplyFactionName does nothing.
        /// </summary>
        private static readonly FieldInfo FactionNameField = AccessTools.Field(typeof(Faction), "name");

        /// <summary>
        /// Writes the translated name straight into the private field, overwriting any earlier name
        /// on every call; factions of any other def are left alone.
        /// </summary>
        public static void ApplyFactionName(Faction faction)
        {
            if (faction == null || faction.def != Definitions.ImperioViltrumita || FactionNameField == null)
            {
                return;
            }

            FactionNameField.SetValue(faction, "ViltrumiteFaction.Name".Translate().ToString());
        }

        /// <summary>
        /// Rerunning this on the same ideo still leaves one precept per listed issue, because each
        /// replacement first removes every precept of that issue.
        /// </summary>
        public static void ApplyImperialIdeology(Ideo ideo, FactionDef factionDef)
        {
            ideo.name = "ViltrumiteIdeo.Name".Translate().ToString();
            ideo.adjective = "ViltrumiteIdeo.Adjective".Translate().ToString();
            ideo.memberName = "ViltrumiteIdeo.MemberName".Translate().ToString();
            ideo.description = "ViltrumiteIdeo.Description".Translate().ToString();
            ideo.leaderTitleMale = "ViltrumiteIdeo.LeaderTitle".Translate().ToString();
            ideo.leaderTitleFemale = "ViltrumiteIdeo.LeaderTitle".Translate().ToString();
            ideo.descriptionLocked = true;

            // GetNamedSilentFail returns null instead of raising an error when the def is missing,
            // so colorDef can end up null here.
            ideo.colorDef = DefDatabase<ColorDef>.GetNamedSilentFail("LightGrey");
            ideo.primaryFactionColor = new Color(0.96f, 0.96f, 0.96f);

            Traverse.Create(ideo).Field("overriddenWorshipRoomLabel").SetValue("ViltrumiteIdeo.WorshipRoomLabel".Translate().ToString());

            // Each call removes every precept tied to the issue, then adds the named precept. If
            // that precept def is not loaded, the issue is left with no precept at all. Example:
            // on a rerun, Raiding_Respected is removed and then added again, so Raiding still has
            // exactly one.
            ReplaceSingleIssuePrecept(ideo, "Raiding", "Raiding_Respected", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Research", "Research_VeryFast", factionDef);
            ReplaceSingleIssuePrecept(ideo, "IdeoDiversity", "IdeoDiversity_Abhorrent", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Execution", "Execution_RespectedIfGuilty", factionDef);
            ReplaceSingleIssuePrecept(ideo, "OrganUse", "OrganUse_HorribleNoSell", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Cannibalism", "Cannibalism_Horrible", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Biosculpting", "BioSculpting_Despised", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Blindness", "Blinding_Horrible", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Corpses", "Corpses_DontCare", factionDef);
            ReplaceSingleIssuePrecept(ideo, "FungusEating", "FungusEating_Despised", factionDef);
            ReplaceSingleIssuePrecept(ideo, "InsectMeat", "InsectMeatEating_Despised_Classic", factionDef);
            ReplaceSingleIssuePrecept(ideo, "MarriageName", "MarriageName_UsuallyMans", factionDef);
            ReplaceSingleIssuePrecept(ideo, "NutrientPasteEating", "NutrientPasteEating_DontMind", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Scarification", "Scarification_Horrible", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Skullspike", "Skullspike_Desired", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Slavery", "Slavery_Acceptable", factionDef);
            ReplaceSingleIssuePrecept(ideo, "Lovin", "Lovin_FreeApproved", factionDef);
            ReplaceSingleIssuePrecept(ideo, "SpouseCount_Male", "SpouseCount_Male_MaxOne", factionDef);
            ReplaceSingleIssuePrecept(ideo, "SpouseCount_Female", "SpouseCount_Female_MaxOne", factionDef);
            // Runs before role handling. Precepts added by its meme refresh are therefore already
            // present when the roles are ensured and the specialists removed.
            ApplyBloodCourtCompatibility(ideo, factionDef);

            // EnsureRole reuses an existing leader role, so reruns rename the same precept instead
            // of adding a second one.
            var leader = EnsureRole(ideo, "IdeoRole_Leader", factionDef);
            if (leader != null)
            {
                SetPreceptName(leader, "ViltrumiteIdeo.LeaderRole".Translate().ToString());
                leader.nameLocked = true;
                // Clearing leaves the role with no apparel demands; a null list is left as it is.
                if (leader.apparelRequirements != null) leader.apparelRequirements.Clear();
            }

            var moralist = EnsureRole(ideo, "IdeoRole_Moralist", factionDef);
            if (moralist != null)
            {
                SetPreceptName(moralist, "ViltrumiteIdeo.MoralistRole".Translate().ToString());
                moralist.nameLocked = true;
                if (moralist.apparelRequirements != null) moralist.apparelRequirements.Clear();
            }

            // These run after the meme refresh, so specialist roles that the refresh adds are
            // removed too. Each call does nothing if its def is not loaded.
            RemovePreceptByDefName(ideo, "IdeoRole_ShootingSpecialist");
            RemovePreceptByDefName(ideo, "IdeoRole_MeleeSpecialist");

            ApplyDeities(ideo);
            // Recaching comes last so the cached precept, building and role lists reflect every
            // removal and addition above.
            ideo.RecachePrecepts();
            ideo.RecachePossibleBuildings();
            ideo.RecachePossibleRoles();
        }


        /// <summary>
        /// Only ideos with a deity foundation get gods; any other foundation returns untouched.
        /// </summary>
        private static void ApplyDeities(Ideo ideo)
        {
            var deityFoundation = ideo.foundation as IdeoFoundation_Deity;
            if (deityFoundation == null)
            {
                return;
            }

            // The list is read by field name; when it is null, a new list is written back, so the
            // edits below land in the foundation's own list.
            var deities = Traverse.Create(deityFoundation).Field("deities").GetValue<List<IdeoFoundation_Deity.Deity>>();
            if (deities == null)
            {
                deities = new List<IdeoFoundation_Deity.Deity>();
                Traverse.Create(deityFoundation).Field("deities").SetValue(deities);
            }

            // Pads the list to two entries and overwrites only the first two. Example: with one
            // existing deity, one blank deity is added and both are then rewritten; a list of
            // three keeps its third unchanged.
            while (deities.Count < 2)
            {
                deities.Add(new IdeoFoundation_Deity.Deity());
            }

            deities[0].name = "ViltrumiteIdeo.DeityArgallName".Translate().ToString();
            deities[0].type = "ViltrumiteIdeo.DeityArgallType".Translate().ToString();
            deities[0].gender = Gender.Male;
            deities[0].iconPath = "UI/Ideoligions/ReligionViltrumita";

            deities[1].name = "ViltrumiteIdeo.DeityViltrumName".Translate().ToString();
            deities[1].type = "ViltrumiteIdeo.DeityViltrumType".Translate().ToString();
            deities[1].gender = Gender.None;
            deities[1].iconPath = "UI/Ideoligions/ReligionViltrumita";
        }

        /// <summary>
        /// Removing before adding is what keeps one precept per issue across reruns.
        /// </summary>
        private static void ReplaceSingleIssuePrecept(Ideo ideo, string issueDefName, string preceptDefName, FactionDef factionDef)
        {
            RemoveIssuePrecepts(ideo, issueDefName);
            AddPreceptByDefName(ideo, preceptDefName, factionDef);
        }

        /// <summary>
        /// Gated on TryAddMemeByDefName. If the meme def or the memes list is missing, nothing
        /// below runs and no VME precepts are touched.
        /// </summary>
        private static void ApplyBloodCourtCompatibility(Ideo ideo, FactionDef factionDef)
        {
            if (!TryAddMemeByDefName(ideo, "VME_BloodCourt"))
            {
                return;
            }

            ReplaceSingleIssuePrecept(ideo, "VME_Leader", "VME_Leader_BestFighter", factionDef);
            ReplaceSingleIssuePrecept(ideo, "VME_Death", "VME_Death_DontCare", factionDef);
            ReplaceSingleIssuePrecept(ideo, "VME_Scars", "VME_Scars_Honorable", factionDef);

            // Both refresh methods are looked up by name at runtime and skipped if absent. Each
            // gets the faction def and meme list when its signature asks for them.
            InvokeIdeoMemeRefresh(ideo, factionDef, "AddRequiredPreceptsForMemes");
            InvokeIdeoMemeRefresh(ideo, factionDef, "AddRitualsForMemes");
            // Removed after both refreshes, so a RoleChange precept added by them does not stay.
            RemovePreceptByDefName(ideo, "RoleChange");
        }

        /// <summary>
        /// Returns true whenever the def and the list exist, even if the meme was already present.
        /// The Contains check stops a duplicate entry on reruns.
        /// </summary>
        private static bool TryAddMemeByDefName(Ideo ideo, string memeDefName)
        {
            var def = DefDatabase<MemeDef>.GetNamedSilentFail(memeDefName);
            if (def == null)
            {
                return false;
            }

            var memes = ideo.memes;
            if (memes == null)
            {
                return false;
            }

            if (!memes.Contains(def))
            {
                memes.Add(def);
            }

            return true;
        }

        /// <summary>
        /// Builds arguments by parameter type: a FactionDef gets the faction def, a
        /// List&lt;MemeDef&gt; gets the ideo's memes, a bool gets false, and anything else gets
        /// null. Example: a signature (FactionDef, bool) is called with {factionDef, false}.
        /// </summary>
        private static void InvokeIdeoMemeRefresh(Ideo ideo, FactionDef factionDef, string methodName)
        {
            var method = AccessTools.Method(ideo.GetType(), methodName);
            if (method == null)
            {
                return;
            }

            var parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type p = parameters[i].ParameterType;
                if (p == typeof(FactionDef))
                {
                    args[i] = factionDef;
                }
                else if (p == typeof(List<MemeDef>))
                {
                    args[i] = ideo.memes;
                }
                else if (p == typeof(bool))
                {
                    args[i] = false;
                }
                else
                {
                    args[i] = null;
                }
            }

            // A failure inside the invoked method is logged as a warning with the innermost
            // exception's message, and the rest of the ideology setup still runs.
            try
            {
                method.Invoke(ideo, args);
            }
            catch (Exception ex)
            {
                Log.Warning($"Viltrumites: could not run {methodName} for Blood Court compatibility: {ex.GetBaseException().Message}");
            }
        }

        private static void RemoveIssuePrecepts(Ideo ideo, string issueDefName)
        {
            // ToList copies the matches first, because RemovePrecept changes the list being
            // enumerated. Precepts with no def or no issue are skipped.
            foreach (var precept in ideo.PreceptsListForReading.Where(p => p != null && p.def != null && p.def.issue != null && p.def.issue.defName == issueDefName).ToList())
            {
                ideo.RemovePrecept(precept, false);
            }
        }

        /// <summary>
        /// Returns null when the def is not loaded, and EnsureRole passes that on as no role.
        /// </summary>
        private static Precept AddPreceptByDefName(Ideo ideo, string preceptDefName, FactionDef factionDef)
        {
            var def = DefDatabase<PreceptDef>.GetNamedSilentFail(preceptDefName);
            if (def == null)
            {
                return null;
            }

            var precept = PreceptMaker.MakePrecept(def);
            ideo.AddPrecept(precept, true, factionDef, null);
            return precept;
        }

        private static void RemovePreceptByDefName(Ideo ideo, string preceptDefName)
        {
            var def = DefDatabase<PreceptDef>.GetNamedSilentFail(preceptDefName);
            if (def == null)
            {
                return;
            }

            // Matches by def reference rather than by name and removes every copy; ToList again
            // avoids editing the list during iteration.
            foreach (var precept in ideo.PreceptsListForReading.Where(p => p != null && p.def == def).ToList())
            {
                ideo.RemovePrecept(precept, false);
            }
        }

        /// <summary>
        /// Returns the first role of that def already on the ideo, or else creates one. The 'as'
        /// cast yields null if the new precept is not a role.
        /// </summary>
        private static Precept_Role EnsureRole(Ideo ideo, string preceptDefName, FactionDef factionDef)
        {
            var def = DefDatabase<PreceptDef>.GetNamedSilentFail(preceptDefName);
            if (def == null)
            {
                return null;
            }

            var existing = ideo.PreceptsListForReading.OfType<Precept_Role>().FirstOrDefault(p => p.def == def);
            if (existing != null)
            {
                return existing;
            }

            return AddPreceptByDefName(ideo, preceptDefName, factionDef) as Precept_Role;
        }

        /// <summary>
        /// Writes the name field by reflection; callers then set nameLocked.
        /// </summary>
        private static void SetPreceptName(Precept precept, string name)
        {
            Traverse.Create(precept).Field("name").SetValue(name);
        }
    }

    /// <summary>
    /// Harmony postfix on Map.FinalizeInit. It fires once per map that finishes initialising and
    /// reapplies everything each time.
    /// </summary>
    [HarmonyPatch(typeof(Map), "FinalizeInit")]
    public static class ViltrumiteEmpireIdeologyMainThreadPatch
    {
        public static void Postfix()
        {
            if (Find.FactionManager == null)
            {
                return;
            }

            // Every faction of the imperial def gets the name. Only factions that also have a
            // primary ideo get the ideology and the icon.
            foreach (var faction in Find.FactionManager.AllFactionsListForReading)
            {
                if (faction == null || faction.def != Definitions.ImperioViltrumita)
                {
                    continue;
                }

                ViltrumiteEmpireIdeologyHelper.ApplyFactionName(faction);

                if (faction.ideos != null && faction.ideos.PrimaryIdeo != null)
                {
                    ViltrumiteEmpireIdeologyHelper.ApplyImperialIdeology(faction.ideos.PrimaryIdeo, faction.def);
                    ApplyMainThreadIcon(faction.ideos.PrimaryIdeo);
                }
            }
        }

        /// <summary>
        /// Does nothing if the icon def is missing, which leaves the colours that
        /// ApplyImperialIdeology set.
        /// </summary>
        private static void ApplyMainThreadIcon(Ideo ideo)
        {
            var iconDef = DefDatabase<IdeoIconDef>.GetNamedSilentFail("ReligionViltrumita");
            if (iconDef == null)
            {
                return;
            }

            ideo.colorDef = DefDatabase<ColorDef>.GetNamedSilentFail("LightGrey");
            ideo.primaryFactionColor = new Color(0.96f, 0.96f, 0.96f);
            // The icon is tinted with the colour def just assigned, which is null if LightGrey is
            // not loaded.
            ideo.SetIcon(iconDef, ideo.colorDef, false);
        }
    }

    /// <summary>
    /// Targets only the GeneratePawn overload that takes a single PawnGenerationRequest.
    /// </summary>
    [HarmonyPatch(typeof(PawnGenerator), "GeneratePawn", new Type[] { typeof(PawnGenerationRequest) })]
    public static class ViltrumiteEmpireGearPatch
    {
        // __result is Harmony's handle on the generated pawn. Apparel is stripped before the
        // uniform goes on, so the uniform is not destroyed along with the rest, and the capture
        // rules are set last.
        public static void Postfix(PawnGenerationRequest request, Pawn __result)
        {
            if (__result == null || !IsViltrumiteEmpirePawn(request, __result))
            {
                return;
            }

            StripWeapons(__result);
            StripApparel(__result);
            EquipRequiredUniform(__result);
            ApplyCaptureRules(__result);
        }

        // A pawn counts as imperial if the request's faction, the pawn's own faction or its kind
        // def name prefix matches; any one of them is enough. A pawn with no kind def never
        // matches. Example: a factionless pawn of kind ViltrumiteEmpire_Blood still matches
        // through the prefix.
        private static bool IsViltrumiteEmpirePawn(PawnGenerationRequest request, Pawn pawn)
        {
            if (pawn == null || pawn.kindDef == null)
            {
                return false;
            }

            if (request.Faction != null && request.Faction.def == Definitions.ImperioViltrumita)
            {
                return true;
            }

            if (pawn.Faction != null && pawn.Faction.def == Definitions.ImperioViltrumita)
            {
                return true;
            }

            return pawn.kindDef.defName != null && pawn.kindDef.defName.StartsWith("ViltrumiteEmpire_");
        }

        private static void StripWeapons(Pawn pawn)
        {
            if (pawn.equipment != null)
            {
                // Copied to a new list before removal, because Remove edits the collection being
                // read. Each item is destroyed rather than dropped.
                var equipment = new List<ThingWithComps>(pawn.equipment.AllEquipmentListForReading);
                for (int i = 0; i < equipment.Count; i++)
                {
                    var item = equipment[i];
                    pawn.equipment.Remove(item);
                    item.Destroy(DestroyMode.Vanish);
                }
            }

            if (pawn.inventory != null)
            {
                // Only inventory items whose def is a weapon are removed; every other carried
                // thing stays.
                var inventory = new List<Thing>(pawn.inventory.innerContainer);
                for (int i = 0; i < inventory.Count; i++)
                {
                    var item = inventory[i];
                    if (item.def != null && item.def.IsWeapon)
                    {
                        pawn.inventory.innerContainer.Remove(item);
                        item.Destroy(DestroyMode.Vanish);
                    }
                }
            }
        }

        // Every worn item is destroyed, which leaves the pawn bare until EquipRequiredUniform
        // runs.
        private static void StripApparel(Pawn pawn)
        {
            if (pawn.apparel == null)
            {
                return;
            }

            var worn = new List<Apparel>(pawn.apparel.WornApparel);
            for (int i = 0; i < worn.Count; i++)
            {
                var item = worn[i];
                pawn.apparel.Remove(item);
                item.Destroy(DestroyMode.Vanish);
            }
        }

        // Skipped for pawns with no apparel tracker. If the uniform def is null or the made thing
        // is not Apparel, the pawn stays unclothed.
        private static void EquipRequiredUniform(Pawn pawn)
        {
            if (pawn.apparel == null)
            {
                return;
            }

            var def = GetUniformFor(pawn);
            if (def == null)
            {
                return;
            }

            var apparel = ThingMaker.MakeThing(def, null) as Apparel;
            if (apparel == null)
            {
                return;
            }

            pawn.apparel.Wear(apparel, false, false);
        }

        // Uses an exact string comparison. Example: kind ViltrumiteEmpire_Leader gets
        // ViltrumiteLordcc, while any other kind, including a pawn matched only by faction, gets
        // Viltrumitesuitc.
        private static ThingDef GetUniformFor(Pawn pawn)
        {
            if (pawn.kindDef == null)
            {
                return null;
            }

            string kind = pawn.kindDef.defName;
            if (kind == "ViltrumiteEmpire_Blood" || kind == "ViltrumiteEmpire_Leader")
            {
                return Definitions.ViltrumiteLordcc;
            }

            return Definitions.Viltrumitesuitc;
        }

        // Pawns without a guest tracker are skipped.
        private static void ApplyCaptureRules(Pawn pawn)
        {
            if (pawn == null || pawn.guest == null)
            {
                return;
            }

            // About half the pawns become unrecruitable. The rest stay recruitable but start at
            // resistance 100, which overwrites whatever value generation assigned.
            if (Rand.Chance(0.5f))
            {
                pawn.guest.Recruitable = false;
            }
            else
            {
                pawn.guest.Recruitable = true;
                pawn.guest.resistance = 100f;
            }
        }
    }
}
