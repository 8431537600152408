// Stand-in for the game's pawns: trackers, genes, hediffs, bodies, damage, stats, abilities and
// pawn generation, each in its plainest working form.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Imitates the game's pawns well enough to build, damage and tick them without the game.
    /// PawnGenerator makes a pawn, creates its trackers, applies a xenotype whose genes grant
    /// abilities, then adds gear. DamageWorker turns damage into an injury hediff or stun ticks.
    /// Pawn_HealthTracker downs or kills the pawn from the summed severity of its injuries.
    /// </summary>
    public enum BodyPartDepth { Undefined, Inside, Outside }

    public class BodyPartDef : Def { }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string customLabel;
        public BodyPartDepth depth = BodyPartDepth.Outside;
        public string Label => customLabel ?? def?.label;
    }

    public class BodyDef : Def
    {
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public List<BodyPartRecord> AllParts => parts;
    }

    public enum Intelligence { Animal, ToolUser, Humanlike }

    public class RaceProperties
    {
        public Intelligence intelligence = Intelligence.Humanlike;
        public BodyDef body;
        public bool Humanlike => intelligence == Intelligence.Humanlike;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public XenotypeDef xenotype;
        public FactionDef defaultFactionDef;
        public List<ThingDef> apparelRequired = new List<ThingDef>();
        public List<ThingDef> weapons = new List<ThingDef>();
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class HediffComp
    {
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 1f;
        public float maxSeverity = float.MaxValue;
        public bool lethal;
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        private BodyPartRecord part;
        protected float severityInt;

        public BodyPartRecord Part { get => part; set => part = value; }
        public virtual float Severity { get => severityInt; set => severityInt = Math.Min(value, def.maxSeverity); }
        public virtual string Label => def.label ?? def.defName;
        public virtual void PostAdd(DamageInfo? dinfo) { }
        public virtual void ExposeData() { }
        public override string ToString() => def.defName + (Part != null ? " (" + Part.Label + ")" : "") + " " + Severity.ToString("0.##");
    }

    public class Hediff_Injury : Hediff
    {
        public bool permanent;
    }

    public class Hediff_MissingPart : Hediff { }

    public class Hediff_AddedPart : Hediff { }

    public static class HediffUtility
    {
        public static bool IsPermanent(this Hediff hd) => hd is Hediff_Injury injury && injury.permanent;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.Severity = def.initialSeverity;
            return hediff;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();
        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// mustBeVisible is ignored in this stub, whereas the game skips hediffs that are not
        /// visible when it is true.
        /// </summary>
        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);
        public bool PartIsMissing(BodyPartRecord part) => hediffs.Any(h => h is Hediff_MissingPart && h.Part == part);
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet;
        private bool dead;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
        }

        public bool Dead => dead;
        /// <summary>
        /// In this stub a pawn is downed once its injuries total at least 60 severity, unlike the
        /// game, which decides downed from pain and from capacities such as consciousness and
        /// moving.
        /// </summary>
        public bool Downed => !dead && hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity) >= 60f;

        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            if (part != null)
            {
                hediff.Part = part;
            }
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
            // Here death comes only from a def marked lethal or from injury severity totalling
            // 100, not from the game's checks on vital parts, blood loss and capacities.
            if (hediff.def.lethal || hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity) >= 100f)
            {
                pawn.Kill(dinfo);
            }
        }

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff, part, dinfo, result);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        internal void SetDead() => dead = true;
    }

    public class DamageDef : Def
    {
        public Type workerClass = typeof(DamageWorker);
        public HediffDef hediff;
        public bool isStun;
        private DamageWorker workerInt;

        public DamageWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (DamageWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private DamageDef defInt;
        private float amountInt;
        private Thing instigatorInt;

        /// <summary>
        /// Only def, amount and instigator are kept; armor penetration, angle, hit part, weapon,
        /// category and the rest are dropped, while the game's DamageInfo stores them.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, BodyPartRecord hitPart = null,
            ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null, bool instigatorGuilty = true, bool spawnFilth = true)
        {
            defInt = def;
            amountInt = amount;
            instigatorInt = instigator;
        }

        public DamageDef Def => defInt;
        public float Amount => amountInt;
        public Thing Instigator => instigatorInt;
    }

    /// <summary>Damage makes an injury of the def's hediff with the damage as severity; stun damage stuns.</summary>
    public class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
        }

        public DamageDef def;

        /// <summary>
        /// This stub's base worker injures pawns directly, with no armor and no body part, so the
        /// injury's Part stays null; damage to anything that is not a pawn does nothing.
        /// </summary>
        public virtual DamageResult Apply(DamageInfo dinfo, Thing victim)
        {
            DamageResult result = new DamageResult();
            if (victim is Pawn pawn && !pawn.Dead)
            {
                if (dinfo.Def.isStun)
                {
                    pawn.stunTicksLeft += (int)dinfo.Amount * 30;
                }
                else if (dinfo.Def.hediff != null && dinfo.Amount > 0f)
                {
                    Hediff injury = HediffMaker.MakeHediff(dinfo.Def.hediff, pawn);
                    injury.Severity = dinfo.Amount;
                    pawn.health.AddHediff(injury, null, dinfo, result);
                }
                result.totalDamageDealt = dinfo.Amount;
            }
            return result;
        }
    }

    public class Gene : IExposable
    {
        public GeneDef def;
        public Pawn pawn;

        public virtual bool Active => true;
        public string Label => def.label ?? def.defName;

        /// <summary>Grants the gene's abilities.</summary>
        public virtual void PostAdd()
        {
            foreach (AbilityDef ability in def.abilities)
            {
                pawn.abilities?.GainAbility(ability);
            }
        }

        public virtual void PostRemove()
        {
            foreach (AbilityDef ability in def.abilities)
            {
                pawn.abilities?.RemoveAbility(ability);
            }
        }

        public virtual void Tick() { }
        public virtual void ExposeData() { }
    }

    public class Pawn_GeneTracker
    {
        private readonly Pawn pawn;
        private XenotypeDef xenotype;
        public List<Gene> endogenes = new List<Gene>();
        public List<Gene> xenogenes = new List<Gene>();

        public Pawn_GeneTracker(Pawn pawn) { this.pawn = pawn; }

        public XenotypeDef Xenotype => xenotype;
        public List<Gene> GenesListForReading => xenogenes.Concat(endogenes).ToList();

        public bool HasActiveGene(GeneDef geneDef) => geneDef != null && GenesListForReading.Any(g => g.def == geneDef && g.Active);

        public void SetXenotype(XenotypeDef xenotypeDef)
        {
            xenotype = xenotypeDef;
            foreach (GeneDef gene in xenotypeDef.genes)
            {
                AddGene(gene, !xenotypeDef.inheritable);
            }
        }

        public Gene AddGene(GeneDef geneDef, bool xenogene)
        {
            Gene gene = (Gene)Activator.CreateInstance(geneDef.geneClass);
            gene.def = geneDef;
            gene.pawn = pawn;
            (xenogene ? xenogenes : endogenes).Add(gene);
            gene.PostAdd();
            Notify_GenesChanged(geneDef);
            return gene;
        }

        public void RemoveGene(Gene gene)
        {
            if (!xenogenes.Remove(gene) && !endogenes.Remove(gene))
            {
                return;
            }
            gene.PostRemove();
            Notify_GenesChanged(gene.def);
        }

        /// <summary>
        /// Empty in this stub, so adding or removing a gene triggers nothing beyond the gene's own
        /// PostAdd or PostRemove.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Notify_GenesChanged(GeneDef addedOrRemovedGene) { }

        public void GeneTrackerTick()
        {
            foreach (Gene gene in GenesListForReading)
            {
                gene.Tick();
            }
        }
    }

    public class Pawn_DraftController
    {
        public Pawn pawn;
        public bool Drafted;
        public Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }
    }

    public class PawnRenderer
    {
        public Pawn pawn;
        public int renderCount;
        public bool graphicsDirty;
        /// <summary>
        /// Counts calls instead of drawing.
        /// </summary>
        public void RenderPawnAt(Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false) => renderCount++;
        public void SetAllGraphicsDirty() => graphicsDirty = true;
    }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer = new PawnRenderer();
    }

    public class AnimationDef : Def { }

    public class Pawn_FlightTracker
    {
        private Pawn pawn;
        private AnimationDef playing;
        public int jobsStarted;
        public Pawn_FlightTracker(Pawn pawn) { this.pawn = pawn; }
        public void Notify_JobStarted(Job job) => jobsStarted++;
    }

    public abstract class Name
    {
        public abstract string ToStringShort { get; }
        public abstract string ToStringFull { get; }
    }

    public class NameTriple : Name
    {
        public string First, Nick, Last;
        public NameTriple(string first, string nick, string last) { First = first; Nick = nick; Last = last; }
        public override string ToStringShort => Nick ?? First;
        public override string ToStringFull => First + " '" + Nick + "' " + Last;
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        private Name nameInt;
        public Pawn_HealthTracker health;
        public Pawn_GeneTracker genes;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public Pawn_InventoryTracker inventory;
        public Pawn_GuestTracker guest;
        public Pawn_DraftController drafter;
        public Pawn_IdeoTracker ideo;
        public Pawn_StyleTracker style;
        public Pawn_WorkSettings workSettings;
        public Pawn_JobTracker jobs;
        public Pawn_AbilityTracker abilities;
        public Pawn_PsychicEntropyTracker psychicEntropy;
        public Pawn_FlightTracker flight;
        public int stunTicksLeft;
        private readonly Pawn_DrawTracker drawer = new Pawn_DrawTracker();

        public Name Name { get => nameInt; set => nameInt = value; }
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool Drafted => drafter != null && drafter.Drafted;
        public RaceProperties RaceProps => def.race;
        public Pawn_DrawTracker Drawer => drawer;
        public override string Label => nameInt?.ToStringShort ?? kindDef?.label ?? base.Label;
        public bool IsColonist => Faction != null && Faction.IsPlayer;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
        }

        public override void Tick()
        {
            if (stunTicksLeft > 0) stunTicksLeft--;
            genes?.GeneTrackerTick();
        }

        public override void TickRare() { }

        /// <summary>
        /// Kill only marks the pawn dead and despawns it; unlike the game, no corpse is made and no
        /// death notifications run.
        /// </summary>
        public void Kill(DamageInfo? dinfo)
        {
            if (Dead) return;
            health.SetDead();
            if (Spawned) DeSpawn();
        }

        /// <summary>
        /// Both arguments are ignored; the pawn is always passed to world pawns and never joins or
        /// forms a caravan.
        /// </summary>
        public void ExitMap(bool allowedToJoinOrCreateCaravan, Rot4 exitDir)
        {
            if (Spawned) DeSpawn();
            holdingOwner?.Remove(this);
            Find.WorldPawns.PassToWorld(this);
        }

        public void Notify_DisabledWorkTypesChanged() => workSettings?.EnableAndInitialize();

        public override string GetUniqueLoadID() => "Thing_" + ThingID;
    }

    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }

    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationContext Context;
        public PlanetTile? Tile;
        public bool ForceGenerateNewPawn;
        public float? FixedBiologicalAge, FixedChronologicalAge;
        public Gender? FixedGender;
        public Ideo FixedIdeo;
        public XenotypeDef ForcedXenotype;
        public DevelopmentalStage AllowedDevelopmentalStages;

        /// <summary>
        /// Only the fields assigned below keep their values; every other argument is ignored,
        /// unlike the game's request, which stores them.
        /// </summary>
        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, PlanetTile? tile = null,
            bool forceGenerateNewPawn = false, bool allowDead = false, bool allowDowned = false, bool canGeneratePawnRelations = true, bool mustBeCapableOfViolence = false,
            float colonistRelationChanceFactor = 1f, bool forceAddFreeWarmLayerIfNeeded = false, bool allowGay = true, bool allowPregnant = false, bool allowFood = true,
            bool allowAddictions = true, bool inhabitant = false, bool certainlyBeenInCryptosleep = false, bool forceRedressWorldPawnIfFormerColonist = false,
            bool worldPawnFactionDoesntMatter = false, float biocodeWeaponChance = 0f, float biocodeApparelChance = 0f, Pawn extraPawnForExtraRelationChance = null,
            float relationWithExtraPawnChanceFactor = 1f, Predicate<Pawn> validatorPreGear = null, Predicate<Pawn> validatorPostGear = null,
            IEnumerable<TraitDef> forcedTraits = null, IEnumerable<TraitDef> prohibitedTraits = null, float? minChanceToRedressWorldPawn = null,
            float? fixedBiologicalAge = null, float? fixedChronologicalAge = null, Gender? fixedGender = null, string fixedLastName = null, string fixedBirthName = null,
            Def fixedTitle = null, Ideo fixedIdeo = null, bool forceNoIdeo = false, bool forceNoBackstory = false, bool forbidAnyTitle = false, bool forceDead = false,
            List<GeneDef> forcedXenogenes = null, List<GeneDef> forcedEndogenes = null, XenotypeDef forcedXenotype = null, object forcedCustomXenotype = null,
            List<XenotypeDef> allowedXenotypes = null, float forceBaselinerChance = 0f, DevelopmentalStage developmentalStages = DevelopmentalStage.Adult,
            Func<XenotypeDef, PawnKindDef> pawnKindDefGetter = null, object excludeBiologicalAgeRange = null, object biologicalAgeRange = null,
            bool forceRecruitable = false, bool dontGiveWeapon = false, bool onlyUseForcedBackstories = false, int maximumAgeTraits = -1, int minimumAgeTraits = 0,
            bool forceNoGear = false)
        {
            KindDef = kind;
            Faction = faction;
            Context = context;
            Tile = tile;
            ForceGenerateNewPawn = forceGenerateNewPawn;
            FixedBiologicalAge = fixedBiologicalAge;
            FixedChronologicalAge = fixedChronologicalAge;
            FixedGender = fixedGender;
            FixedIdeo = fixedIdeo;
            ForcedXenotype = forcedXenotype;
            AllowedDevelopmentalStages = developmentalStages;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null) => GeneratePawn(new PawnGenerationRequest(kindDef, faction));

        /// <summary>
        /// Makes a pawn of the kind's race with every tracker, the forced or kind's xenotype and its
        /// genes, backstories, a name, and the kind's apparel and weapons.
        /// </summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            PawnKindDef kind = request.KindDef;
            Pawn pawn = (Pawn)ThingMaker.MakeThing(kind.race);
            pawn.kindDef = kind;
            pawn.SetFactionDirect(request.Faction);
            pawn.gender = request.FixedGender ?? (Rand.Bool ? Gender.Male : Gender.Female);
            pawn.health = new Pawn_HealthTracker(pawn);
            pawn.genes = new Pawn_GeneTracker(pawn);
            pawn.story = new Pawn_StoryTracker(pawn);
            pawn.skills = new Pawn_SkillTracker(pawn);
            pawn.apparel = new Pawn_ApparelTracker(pawn);
            pawn.equipment = new Pawn_EquipmentTracker(pawn);
            pawn.inventory = new Pawn_InventoryTracker(pawn);
            pawn.guest = new Pawn_GuestTracker(pawn);
            pawn.drafter = new Pawn_DraftController(pawn);
            pawn.ideo = new Pawn_IdeoTracker(pawn);
            pawn.style = new Pawn_StyleTracker(pawn);
            pawn.workSettings = new Pawn_WorkSettings(pawn);
            pawn.jobs = new Pawn_JobTracker(pawn);
            pawn.abilities = new Pawn_AbilityTracker(pawn);
            pawn.psychicEntropy = new Pawn_PsychicEntropyTracker(pawn);
            pawn.flight = new Pawn_FlightTracker(pawn);
            pawn.ideo.SetIdeo(request.FixedIdeo ?? request.Faction?.ideos?.PrimaryIdeo);
            XenotypeDef xenotype = request.ForcedXenotype ?? kind.xenotype;
            if (xenotype != null)
            {
                pawn.genes.SetXenotype(xenotype);
            }
            PawnBioAndNameGenerator.GiveAppropriateBioAndNameTo(pawn, request.Faction?.def);
            foreach (ThingDef apparelDef in kind.apparelRequired)
            {
                pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(apparelDef));
            }
            foreach (ThingDef weaponDef in kind.weapons)
            {
                pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(weaponDef));
            }
            return pawn;
        }
    }

    public static class UIRoot { }

    public class Command_Action : Command
    {
        public Action action;
    }

    public abstract class Gizmo
    {
        public bool disabled;
        /// <summary>
        /// The reason is dropped in this stub; the game's Gizmo keeps it to show why the gizmo is
        /// disabled.
        /// </summary>
        public void Disable(string reason = null) => disabled = true;
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel, defaultDesc;
        public Texture2D icon;
    }
}

namespace Verse.AI
{
    public class Job { }

    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }
    }
}
