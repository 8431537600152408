// Stand-in for the game's RimWorld-layer types: pawn story, gear, abilities, stats, factions,
// ideoligions and the game's own DefOf classes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld.Planet;

namespace RimWorld
{
    /// <summary>
    /// Imitates pawn trackers, abilities, stats, factions and ideoligions as plain lists and fields
    /// with few rules, so that code reading or changing a pawn's story, gear and skills, or a
    /// faction's goodwill and ideoligion, has something to act on. FactionGenerator builds each new
    /// faction, gives it a primary ideoligion through FactionIdeosTracker and registers it with
    /// Find.FactionManager.
    /// </summary>
    public class GeneDef : Def
    {
        public Type geneClass = typeof(Gene);
        public List<AbilityDef> abilities = new List<AbilityDef>();
    }

    public class XenotypeDef : Def
    {
        public bool inheritable;
        public List<GeneDef> genes = new List<GeneDef>();
    }

    public enum BackstorySlot { Childhood, Adulthood }

    public class BackstoryCategoryFilter { public List<string> categories = new List<string>(); }

    public class BackstoryDef : Def
    {
        public BackstorySlot slot;
        public string title;
    }

    public class HairDef : Def { }
    public class BeardDef : Def { }
    public class TattooDef : Def { }
    public class HeadTypeDef : Def { }
    public class BodyTypeDef : Def { }
    public class TraitDef : Def { }
    public class SkillDef : Def { }
    public class SoundDefHolder { }

    public class Trait
    {
        public TraitDef def;
        public int degree;
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; }
        public override string ToString() => def.defName;
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        /// <summary>
        /// Adds the trait with no checks, so the same def can be held twice, whereas the game
        /// refuses a trait whose def the pawn already has.
        /// </summary>
        public void GainTrait(Trait trait, bool suppressConflicts = false) => allTraits.Add(trait);
        public void RemoveTrait(Trait trait, bool unsuppressConflicts = false) => allTraits.Remove(trait);
    }

    public class Pawn_StoryTracker
    {
        private Pawn pawn;
        private BackstoryDef childhood, adulthood;
        public TraitSet traits = new TraitSet();
        public HairDef hairDef;
        public BodyTypeDef bodyType;
        public HeadTypeDef headType;
        private Color hairColor;
        private float melanin;
        private Color skinColorBase;
        private Color? skinColorOverride;

        public Pawn_StoryTracker(Pawn pawn) { this.pawn = pawn; }
        public BackstoryDef Childhood { get => childhood; set => childhood = value; }
        public BackstoryDef Adulthood { get => adulthood; set => adulthood = value; }
        public Color HairColor { get => hairColor; set => hairColor = value; }
        public Color SkinColorBase { get => skinColorBase; set => skinColorBase = value; }
        public Color SkinColor => skinColorOverride ?? skinColorBase;
    }

    /// <summary>Fills backstories and a name for a new pawn.</summary>
    public static class PawnBioAndNameGenerator
    {
        /// <summary>
        /// Ignores the faction and any backstory categories. It picks a random backstory for each
        /// slot from all defs of that slot, skipping those whose defName starts with the given
        /// prefix, and gives a fixed first and last name with the kind label and thing id as
        /// nickname. The game picks backstories by faction and category and generates the name from
        /// the faction's name maker.
        /// </summary>
        public static void GiveAppropriateBioAndNameTo(Pawn pawn, FactionDef factionType)
        {
            FillBackstorySlotShuffled(pawn, BackstorySlot.Childhood, new List<BackstoryCategoryFilter>(), factionType, null);
            FillBackstorySlotShuffled(pawn, BackstorySlot.Adulthood, new List<BackstoryCategoryFilter>(), factionType, BackstorySlot.Childhood);
            pawn.Name = new NameTriple("Pawn", (pawn.kindDef.label ?? "pawn") + " " + pawn.thingIDNumber, "Doe");
        }

        private static void FillBackstorySlotShuffled(Pawn pawn, BackstorySlot slot, List<BackstoryCategoryFilter> backstoryCategories, FactionDef factionType, BackstorySlot? mustBeCompatibleTo = null)
        {
            BackstoryDef backstory = DefDatabase<BackstoryDef>.AllDefs.Where(b => b.slot == slot && !b.defName.StartsWith("viltumite")).RandomElement();
            if (slot == BackstorySlot.Childhood) pawn.story.Childhood = backstory;
            else pawn.story.Adulthood = backstory;
        }
    }

    public enum Passion { None, Minor, Major }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;
        public Passion passion;
        public float xpSinceLastLevel, xpSinceMidnight;
        public bool TotallyDisabled;
        public int Level { get => levelInt; set => levelInt = Mathf.Clamp(value, 0, 20); }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills;
        /// <summary>
        /// Skills start at random levels here, whereas the game's tracker starts each skill at
        /// level zero and leaves the levels to pawn generation.
        /// </summary>
        public Pawn_SkillTracker(Pawn pawn) { skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d, levelInt = Rand.Range(0, 8) }).ToList(); }
        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
        public void Notify_SkillDisablesChanged() { }
    }

    public class Apparel : ThingWithComps { }

    public class Pawn_ApparelTracker
    {
        private Pawn pawn;
        private readonly List<Apparel> wornApparel = new List<Apparel>();
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }
        public List<Apparel> WornApparel => wornApparel;
        /// <summary>
        /// Only appends the new piece and takes nothing off, unlike the game, which removes or
        /// drops worn apparel that conflicts with the new piece.
        /// </summary>
        public void Wear(Apparel newApparel, bool dropReplacedApparel = true, bool locked = false) => wornApparel.Add(newApparel);
        public void Remove(Apparel ap) => wornApparel.Remove(ap);
    }

    public class Pawn_EquipmentTracker
    {
        private Pawn pawn;
        private readonly List<ThingWithComps> equipment = new List<ThingWithComps>();
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public List<ThingWithComps> AllEquipmentListForReading => equipment;
        public void AddEquipment(ThingWithComps newEq) => equipment.Add(newEq);
        public void Remove(ThingWithComps eq) => equipment.Remove(eq);
    }

    public class Pawn_InventoryTracker : IThingHolder
    {
        public Pawn pawn;
        public ThingOwner innerContainer;
        public Pawn_InventoryTracker(Pawn pawn) { this.pawn = pawn; innerContainer = new ThingOwner(this); }
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
    }

    public class Pawn_GuestTracker
    {
        private Pawn pawn;
        public bool Recruitable = true;
        public float resistance;
        public bool IsPrisoner;
        public Faction HostFaction;
        public bool PrisonerIsSecure => IsPrisoner;
        public Pawn_GuestTracker(Pawn pawn) { this.pawn = pawn; }
    }

    public class Pawn_IdeoTracker
    {
        private Pawn pawn;
        private Ideo ideo;
        public Pawn_IdeoTracker(Pawn pawn) { this.pawn = pawn; }
        public Ideo Ideo => ideo;
        public void SetIdeo(Ideo ideo) => this.ideo = ideo;
    }

    public class Pawn_StyleTracker
    {
        private Pawn pawn;
        public BeardDef beardDef;
        public TattooDef FaceTattoo, BodyTattoo;
        public Pawn_StyleTracker(Pawn pawn) { this.pawn = pawn; }
    }

    public class Pawn_WorkSettings
    {
        private Pawn pawn;
        public bool initialized;
        public Pawn_WorkSettings(Pawn pawn) { this.pawn = pawn; }
        public void EnableAndInitialize() => initialized = true;
    }

    public class Pawn_PsychicEntropyTracker
    {
        public float CurrentPsyfocus;
        public Pawn_PsychicEntropyTracker(Pawn pawn) { }
        public void SetInitialPsyfocusLevel() => CurrentPsyfocus = 0.75f;
    }

    public class AbilityDef : Def
    {
        public Type abilityClass = typeof(Ability);
    }

    public class Ability : IExposable
    {
        public Pawn pawn;
        public AbilityDef def;

        public Ability() { }
        public Ability(Pawn pawn, AbilityDef def) { this.pawn = pawn; this.def = def; }

        /// <summary>
        /// Both Activate overloads report success and have no effect, whereas the game's abilities
        /// apply their effects to the target.
        /// </summary>
        public virtual bool Activate(LocalTargetInfo target, LocalTargetInfo dest) => true;
        public virtual bool Activate(GlobalTargetInfo target) => true;
        public virtual void ExposeData() { }
    }

    public struct LocalTargetInfo
    {
        public IntVec3 Cell;
        public LocalTargetInfo(IntVec3 cell) { Cell = cell; }
    }

    public class Pawn_AbilityTracker
    {
        public Pawn pawn;
        public List<Ability> abilities = new List<Ability>();
        public Pawn_AbilityTracker(Pawn pawn) { this.pawn = pawn; }

        public void GainAbility(AbilityDef def)
        {
            if (GetAbility(def) == null)
            {
                abilities.Add((Ability)Activator.CreateInstance(def.abilityClass, pawn, def));
            }
        }

        public void RemoveAbility(AbilityDef def) => abilities.RemoveAll(a => a.def == def);
        public Ability GetAbility(AbilityDef def) => abilities.FirstOrDefault(a => a.def == def);
    }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
        private StatWorker workerInt;
        public StatWorker Worker => workerInt ??= new StatWorker(this);
    }

    /// <summary>A stat's value is its def's base value.</summary>
    public class StatWorker
    {
        protected StatDef stat;
        public StatWorker(StatDef stat) { this.stat = stat; }
        /// <summary>
        /// Thing and pawn are ignored here, while the game's worker adds equipment, health and
        /// stat-part modifiers to the base value.
        /// </summary>
        public float GetValue(Thing thing, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) => stat.defaultBaseValue;
        public float GetValue(Thing thing, Pawn pawn, bool applyPostProcess = true) => stat.defaultBaseValue;
    }

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) =>
            stat.Worker.GetValue(thing, applyPostProcess, cacheStaleAfterTicks);
    }

    [DefOf] public static class StatDefOf { public static StatDef IncomingDamageFactor, MeleeDamageFactor, MeleeHitChance, MeleeDodgeChance, ShootingAccuracyPawn, ArmorRating_Sharp, ArmorRating_Blunt, ArmorRating_Heat; }
    [DefOf] public static class DamageDefOf { public static DamageDef EMP, Bomb, Stun; }
    [DefOf] public static class HediffDefOf { public static HediffDef MissingBodyPart; }
    [DefOf] public static class SkillDefOf { public static SkillDef Shooting, Melee, Construction, Mining, Cooking, Plants, Animals, Crafting, Medicine, Intellectual; }
    [DefOf] public static class BodyTypeDefOf { public static BodyTypeDef Hulk; }
    [DefOf] public static class ThingDefOf { public static ThingDef Silver; }
    [DefOf] public static class LetterDefOf { public static LetterDef PositiveEvent, ThreatSmall, ThreatBig, NeutralEvent; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput, TaskCompletion, NeutralEvent; }
    [DefOf] public static class WorldObjectDefOf { public static WorldObjectDef Settlement, Camp, Caravan; }
    [DefOf] public static class FactionDefOf { public static FactionDef PlayerColony; }

    public class Building_Bed : ThingWithComps { }

    public class PortraitsCache
    {
        public static readonly HashSet<Pawn> Dirty = new HashSet<Pawn>();
        /// <summary>
        /// Makes a new texture on every call and draws no portrait, whereas the game caches one
        /// texture per pawn until it is set dirty.
        /// </summary>
        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default(Vector3), float cameraZoom = 1f) => new RenderTexture { name = pawn.LabelShort };
        public static void SetDirty(Pawn pawn) => Dirty.Add(pawn);
    }

    public static class MoteMaker
    {
        public static readonly List<string> Texts = new List<string>();
        public static void ThrowText(Vector3 loc, Map map, string text, float timeBeforeStartFadeout = -1f) => Texts.Add(text);
    }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool permanentEnemy;
        public string fixedName;
    }

    public class Faction : ILoadReferenceable
    {
        private static int nextID;
        public int loadID = nextID++;
        public FactionDef def;
        private string name;
        public FactionIdeosTracker ideos;
        private readonly Dictionary<Faction, int> goodwill = new Dictionary<Faction, int>();

        public string Name => name;
        public bool IsPlayer => def.isPlayer;
        public static Faction OfPlayer => Find.FactionManager?.AllFactionsListForReading.FirstOrDefault(f => f.IsPlayer);

        public Faction(FactionDef def, string name) { this.def = def; this.name = name; }

        public int GoodwillWith(Faction other) => goodwill.TryGetValue(other, out int value) ? value : 0;
        public bool HostileTo(Faction other) => other != null && other != this && (def.permanentEnemy || GoodwillWith(other) <= -75);
        public int GoodwillToMakeHostile(Faction other) => HostileTo(other) ? 0 : -75 - GoodwillWith(other);

        /// <summary>
        /// Always applies the clamped change to both sides, sends no message or letter and returns
        /// true, even for a permanent enemy. The game refuses goodwill changes that cannot apply.
        /// </summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true)
        {
            int value = Mathf.Clamp(GoodwillWith(other) + goodwillChange, -100, 100);
            goodwill[other] = value;
            other.goodwill[this] = value;
            return true;
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => name;
    }

    public class FactionManager
    {
        private readonly List<Faction> allFactions = new List<Faction>();
        public List<Faction> AllFactionsListForReading => allFactions;
        public void Add(Faction faction) => allFactions.Add(faction);
        public Faction FirstFactionOfDef(FactionDef facDef) => allFactions.FirstOrDefault(f => f.def == facDef);
    }

    public class FactionGeneratorParms
    {
        public FactionDef factionDef;
        public FactionGeneratorParms(FactionDef factionDef) { this.factionDef = factionDef; }
    }

    public static class FactionGenerator
    {
        /// <summary>Makes a faction named after its def with a primary ideoligion, and adds it to the world.</summary>
        public static Faction NewGeneratedFaction(RimWorld.Planet.PlanetLayer layer, FactionGeneratorParms parms)
        {
            // The name is the def's fixed name or its label, and no relations are set up. The game
            // generates the name from the faction def's name maker.
            Faction faction = new Faction(parms.factionDef, parms.factionDef.fixedName ?? parms.factionDef.label);
            faction.ideos = new FactionIdeosTracker(faction);
            faction.ideos.ChooseOrGenerateIdeo(new IdeoGenerationParms(parms.factionDef));
            Find.FactionManager.Add(faction);
            return faction;
        }
    }

    public class IdeoGenerationParms
    {
        public FactionDef forFaction;
        public IdeoGenerationParms(FactionDef forFaction) { this.forFaction = forFaction; }
    }

    public class FactionIdeosTracker
    {
        private readonly Faction faction;
        private Ideo primaryIdeo;
        public FactionIdeosTracker(Faction faction) { this.faction = faction; }
        public Ideo PrimaryIdeo => primaryIdeo;

        /// <summary>Makes a fresh ideoligion with a deity foundation.</summary>
        public void ChooseOrGenerateIdeo(IdeoGenerationParms parms)
        {
            // Always makes a new ideoligion with no memes, no precepts and an empty deity list.
            // The game may reuse an existing ideoligion or generate memes, precepts and deities.
            primaryIdeo = new Ideo { name = faction.Name + " faith", foundation = new IdeoFoundation_Deity() };
        }
    }

    public class MemeDef : Def { }
    public class IssueDef : Def { }
    public class ColorDef : Def { public Color color; }
    public class IdeoIconDef : Def { public string iconPath; }

    public class PreceptDef : Def
    {
        public IssueDef issue;
        public Type preceptClass = typeof(Precept);
    }

    public class Precept
    {
        public PreceptDef def;
        protected string name;
        public bool nameLocked;
        public string Name => name ?? def.label;
    }

    public class PreceptApparelRequirement { }

    public class Precept_Role : Precept
    {
        public List<PreceptApparelRequirement> apparelRequirements = new List<PreceptApparelRequirement>();
    }

    public static class PreceptMaker
    {
        public static Precept MakePrecept(PreceptDef def)
        {
            Precept precept = (Precept)Activator.CreateInstance(def.preceptClass);
            precept.def = def;
            return precept;
        }
    }

    public abstract class IdeoFoundation { }

    public class IdeoFoundation_Deity : IdeoFoundation
    {
        public class Deity
        {
            public string name, type, iconPath;
            public Gender gender;
        }

        private List<Deity> deities = new List<Deity>();
        public List<Deity> DeitiesListForReading => deities;
    }

    public class Ideo
    {
        public string name, adjective, memberName, description, leaderTitleMale, leaderTitleFemale;
        public bool descriptionLocked;
        public ColorDef colorDef;
        public Color primaryFactionColor;
        private string overriddenWorshipRoomLabel;
        public IdeoFoundation foundation;
        public List<MemeDef> memes = new List<MemeDef>();
        private readonly List<Precept> precepts = new List<Precept>();
        public IdeoIconDef iconDef;

        public List<Precept> PreceptsListForReading => precepts;
        public string WorshipRoomLabel => overriddenWorshipRoomLabel;
        public void AddPrecept(Precept precept, bool init = false, FactionDef generatingFor = null, Def fillWith = null) => precepts.Add(precept);
        public void RemovePrecept(Precept precept, bool replacing = false) => precepts.Remove(precept);
        public void RecachePrecepts() { }
        public void RecachePossibleBuildings() { }
        public void RecachePossibleRoles() { }
        public void SetIcon(IdeoIconDef iconDef, ColorDef colorDef, bool clearStyles = true) { this.iconDef = iconDef; this.colorDef = colorDef; }
    }

    public class LordJob_DefendPoint : Verse.AI.Group.LordJob
    {
        public IntVec3 point;
        public LordJob_DefendPoint(IntVec3 point) { this.point = point; }
    }

    public class LordJob_AssaultColony : Verse.AI.Group.LordJob
    {
        public Faction assaulterFaction;
        public LordJob_AssaultColony(Faction assaulterFaction, bool canKidnap = true, bool canTimeoutOrFlee = true, bool sappers = false, bool useAvoidGridSmart = false,
            bool canSteal = true, bool breachers = false, bool canPickUpOpportunisticWeapons = false)
        {
            this.assaulterFaction = assaulterFaction;
        }
    }

    public static class RCellFinder
    {
        /// <summary>
        /// Always succeeds with a random edge cell and ignores roadChance, fog and the validator.
        /// The game's search can fail when no cell fits.
        /// </summary>
        public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance, bool allowFogged = false, Predicate<IntVec3> extraValidator = null)
        {
            result = CellFinder.RandomEdgeCell(map);
            return true;
        }
    }

    public static class DropCellFinder
    {
        public static bool TryFindDropSpotNear(IntVec3 center, Map map, out IntVec3 result, bool allowFogged, bool canRoofPunch, bool allowIndoors = true) =>
            CellFinder.TryFindRandomCellNear(center, map, 5, c => c.Standable(map), out result);
    }
}
