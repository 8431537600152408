// Stand-in for the game's things, maps, cells, ticking and the Find/Current access points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using RimWorld.QuestGen;
using UnityEngine;
using Verse.AI.Group;
using Verse.Sound;

namespace Verse
{
    /// <summary>
    /// Things live on a map by being listed in its ListerThings: spawning sets the map and adds the
    /// thing, and despawning removes it. Pawn lookups, cell contents and explosions all read that
    /// list. ThingOwner keeps each held thing's holdingOwner in step and despawns what it takes in.
    /// Find reads everything from the static Current.Game, which the Game constructor sets, so a
    /// Game must exist before maps are generated or ticks run.
    /// </summary>
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct, QuestLogic }

    public enum Gender { None, Male, Female }

    public class GraphicData { public string texPath; }

    public class SimpleCurve
    {
        public List<Vector2> points = new List<Vector2>();
        /// <summary>
        /// Returns the y of the point whose x is nearest, with no interpolation, and 0 for an empty
        /// curve. The game's SimpleCurve interpolates between neighbouring points: for points (0,0)
        /// and (10,10), Evaluate(4) gives 0 here but 4 in the game.
        /// </summary>
        public float Evaluate(float x) => points.Count == 0 ? 0f : points.OrderBy(p => Math.Abs(p.x - x)).First().y;
    }

    public class SkyfallerProperties
    {
        public bool rotateGraphicTowardsDirection;
        public SimpleCurve angleCurve, rotationCurve, xPositionCurve, zPositionCurve;
        public int ticksToImpact = 60;
        public int ticksToDiscard = 220;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public RaceProperties race;
        public SkyfallerProperties skyfaller;
        public bool isWeapon;
        public int stackLimit = 1;
        public bool IsWeapon => isWeapon;
    }

    public class Graphic
    {
        public Thing owner;
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        public ThingOwner holdingOwner;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapIndexOrState;
        private Faction factionInt;
        private bool destroyed;
        private Rot4 rotationInt = Rot4.South;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Rot4 Rotation { get => rotationInt; set => rotationInt = value; }
        public Map Map => mapIndexOrState;
        public bool Spawned => mapIndexOrState != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public string ThingID => def.defName + thingIDNumber;
        public virtual string Label => def.label ?? def.defName;
        public virtual string LabelShort => Label;
        public string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelShortCap => LabelShort.CapitalizeFirst();
        public virtual Graphic Graphic => new Graphic { owner = this };

        public Thing ParentThing => holdingOwner?.Owner as Thing ?? (holdingOwner?.Owner as Pawn_InventoryTracker)?.pawn;
        public Map MapHeld => Spawned ? Map : ParentThing?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? Position : ParentThing?.PositionHeld ?? IntVec3.Invalid;

        public void SetFactionDirect(Faction newFaction) => factionInt = newFaction;
        public virtual void SetFaction(Faction newFaction, Pawn recruiter = null) => factionInt = newFaction;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapIndexOrState = map;
            map.listerThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapIndexOrState?.listerThings.Remove(this);
            mapIndexOrState = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy returns silently here, while the game logs an error for destroying
            // an already destroyed thing.
            if (destroyed)
            {
                return;
            }
            if (Spawned)
            {
                DeSpawn(mode);
            }
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        public virtual void Tick() { }
        public virtual void TickRare() { }
        public virtual void ExposeData() { }
        public virtual string GetUniqueLoadID() => "Thing_" + ThingID;

        public virtual void Draw() => DrawAt(new Vector3(Position.x, 0f, Position.z));
        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false) { }

        public Vector3 TrueCenter() => new Vector3(Position.x + 0.5f, 0f, Position.z + 0.5f);

        public Thing SplitOff(int count)
        {
            // Taking the whole stack only despawns here and leaves holdingOwner set, whereas the
            // game's SplitOff also removes the thing from its holder.
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }

        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo) => dinfo.Def.Worker.Apply(dinfo, this);

        public override string ToString() => ThingID;
    }

    public class ThingWithComps : Thing { }

    public interface IThingHolder
    {
        ThingOwner GetDirectlyHeldThings();
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        private readonly List<Thing> innerList = new List<Thing>();
        public IThingHolder Owner;

        public ThingOwner() { }
        public ThingOwner(IThingHolder owner) { Owner = owner; }

        public int Count => innerList.Count;
        public Thing this[int index] => innerList[index];
        public bool Any => innerList.Count > 0;

        public bool TryAdd(Thing item)
        {
            if (item.Spawned)
            {
                item.DeSpawn();
            }
            item.holdingOwner?.Remove(item);
            item.holdingOwner = this;
            innerList.Add(item);
            // Always succeeds and never merges stacks, unlike the game's ThingOwner, which can
            // refuse an item or absorb it into a matching stack.
            return true;
        }

        public bool Remove(Thing item)
        {
            if (!innerList.Remove(item))
            {
                return false;
            }
            item.holdingOwner = null;
            return true;
        }

        public void ClearAndDestroyContentsOrPassToWorld(DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (Thing thing in innerList.ToList())
            {
                Remove(thing);
                if (thing is Pawn pawn)
                {
                    Find.WorldPawns.PassToWorld(pawn);
                }
                else
                {
                    thing.Destroy(mode);
                }
            }
        }

        public IEnumerator<Thing> GetEnumerator() => innerList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            // The stuff argument is ignored here, while the game sets it on the new thing.
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            // The wipeMode argument is ignored and nothing already at loc is cleared, unlike the
            // game's GenSpawn, which wipes what the new thing would overlap.
            newThing.holdingOwner?.Remove(newThing);
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }
    }

    public enum WipeMode { Vanish }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => (x * 397 + y) * 397 + z;
        public override string ToString() => $"({x}, {y}, {z})";
        public int DistanceToSquared(IntVec3 other) => (x - other.x) * (x - other.x) + (z - other.z) * (z - other.z);
    }

    public struct Rot4
    {
        public byte rotInt;
        public static Rot4 North => new Rot4 { rotInt = 0 };
        public static Rot4 South => new Rot4 { rotInt = 2 };
        public static Rot4 Invalid => new Rot4 { rotInt = 200 };
    }

    public class Room { }

    /// <summary>A map here is open ground: every cell in bounds is standable and lies in one room.</summary>
    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map);
        public static Room GetRoom(this IntVec3 c, Map map) => c.InBounds(map) ? map.room : null;
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.listerThings.AllThings.Where(t => t.Position == c).ToList();
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] AdjacentCells =
        {
            new IntVec3(0, 0, 1), new IntVec3(1, 0, 1), new IntVec3(1, 0, 0), new IntVec3(1, 0, -1),
            new IntVec3(0, 0, -1), new IntVec3(-1, 0, -1), new IntVec3(-1, 0, 0), new IntVec3(-1, 0, 1),
        };

        public static IEnumerable<IntVec3> CellsAdjacent8WayAndInside(this Thing thing)
        {
            yield return thing.Position;
            foreach (IntVec3 offset in AdjacentCells)
            {
                yield return thing.Position + offset;
            }
        }
    }

    public static class CellFinder
    {
        public const float EdgeRoadChance_Hostile = 0.2f;

        private static List<IntVec3> CellsNear(IntVec3 root, Map map, int radius) =>
            Enumerable.Range(-radius, radius * 2 + 1).SelectMany(dx => Enumerable.Range(-radius, radius * 2 + 1).Select(dz => new IntVec3(root.x + dx, 0, root.z + dz)))
                .Where(c => c.InBounds(map) && c.DistanceToSquared(root) <= radius * radius).ToList();

        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result, int maxTries = -1)
        {
            List<IntVec3> cells = CellsNear(root, map, squareRadius).Where(c => validator == null || validator(c)).ToList();
            result = cells.Count > 0 ? cells.RandomElement() : IntVec3.Invalid;
            return cells.Count > 0;
        }

        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null) =>
            TryFindRandomCellNear(root, map, radius, c => c.Standable(map) && (extraValidator == null || extraValidator(c)), out IntVec3 cell) ? cell : root;

        public static bool TryFindRandomSpawnCellForPawnNear(IntVec3 root, Map map, out IntVec3 result, int firstTryWithRadius = 4) =>
            TryFindRandomCellNear(root, map, firstTryWithRadius, c => c.Standable(map) && !c.GetThingList(map).Any(t => t is Pawn), out result);

        public static IntVec3 RandomEdgeCell(Map map)
        {
            int side = Rand.Range(0, 4);
            return side switch
            {
                0 => new IntVec3(Rand.Range(0, map.Size.x), 0, 0),
                1 => new IntVec3(Rand.Range(0, map.Size.x), 0, map.Size.z - 1),
                2 => new IntVec3(0, 0, Rand.Range(0, map.Size.z)),
                _ => new IntVec3(map.Size.x - 1, 0, Rand.Range(0, map.Size.z)),
            };
        }
    }

    public enum ThingRequestGroup { Everything, Pawn, ActiveDropPod }

    public class ListerThings
    {
        private readonly List<Thing> allThings = new List<Thing>();
        public List<Thing> AllThings => allThings;
        public void Add(Thing t) { if (!allThings.Contains(t)) allThings.Add(t); }
        public void Remove(Thing t) => allThings.Remove(t);
        public List<Thing> ThingsOfDef(ThingDef def) => allThings.Where(t => t.def == def).ToList();

        public List<Thing> ThingsInGroup(ThingRequestGroup group) => group switch
        {
            ThingRequestGroup.Pawn => allThings.Where(t => t is Pawn).ToList(),
            ThingRequestGroup.ActiveDropPod => allThings.Where(t => t is IActiveTransporter).ToList(),
            _ => allThings.ToList(),
        };
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public IReadOnlyList<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
    }

    public class Map : ILoadReferenceable
    {
        private static int nextID;
        public int uniqueID = nextID++;
        public MapParent info;
        public IntVec3 Size;
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns;
        public LordManager lordManager = new LordManager();
        internal Room room = new Room();

        public Map(IntVec3 size, MapParent parent)
        {
            Size = size;
            info = parent;
            mapPawns = new MapPawns(this);
        }

        public MapParent Parent => info;
        public PlanetTile Tile => info.Tile;
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public Faction ParentFaction => info?.Faction;
        public bool IsPlayerHome => info != null && info.Faction != null && info.Faction.IsPlayer;

        /// <summary>Runs once the map is generated and added.</summary>
        public void FinalizeInit() { }

        public void MapPreTick() { }

        public string GetUniqueLoadID() => "Map_" + uniqueID;
    }

    public class MapGeneratorDef : Def
    {
        public List<GenStepDef> genSteps = new List<GenStepDef>();
    }

    public class GenStepDef : Def
    {
        public GenStep genStep;
    }

    public struct GenStepParams { }

    public abstract class GenStep
    {
        public abstract int SeedPart { get; }
        public abstract void Generate(Map map, GenStepParams parms);
    }

    public static class MapGenerator
    {
        public static readonly IntVec3 DefaultMapSize = new IntVec3(50, 1, 50);

        public static Map GenerateMap(IntVec3 size, MapParent parent, MapGeneratorDef generatorDef)
        {
            Map map = new Map(size, parent);
            parent.Map = map;
            Current.Game.Maps.Add(map);
            if (Current.Game.CurrentMap == null)
            {
                Current.Game.CurrentMap = map;
            }
            foreach (GenStepDef step in generatorDef?.genSteps ?? new List<GenStepDef>())
            {
                // Each step gets default parameters and no per-step seeding, while the game seeds
                // the random state from each step's SeedPart before it calls Generate.
                step.genStep.Generate(map, default(GenStepParams));
            }
            map.FinalizeInit();
            return map;
        }
    }

    public static class GetOrGenerateMapUtility
    {
        public static Map GetOrGenerateMap(PlanetTile tile, WorldObjectDef suggestedMapParentWorldObjectDef = null)
        {
            Map map = Current.Game.Maps.FirstOrDefault(m => m.Tile == tile);
            if (map != null)
            {
                return map;
            }
            MapParent parent = Find.WorldObjects.WorldObjectAt<MapParent>(tile);
            if (parent == null)
            {
                parent = (MapParent)WorldObjectMaker.MakeWorldObject(suggestedMapParentWorldObjectDef ?? WorldObjectDefOf.Camp);
                parent.Tile = tile;
                Find.WorldObjects.Add(parent);
            }
            return MapGenerator.GenerateMap(MapGenerator.DefaultMapSize, parent, parent.def.mapGenerator);
        }
    }

    public class TickManager
    {
        private int ticksGameInt;
        public int TicksGame => ticksGameInt;
        /// <summary>
        /// Here TicksAbs adds a fixed offset, while the game adds the tick its world started at.
        /// </summary>
        public int TicksAbs => ticksGameInt + 3600000;

        /// <summary>
        /// One game tick: every spawned thing ticks (and rare-ticks every 250), then world objects,
        /// quests and game components, then any queued long events run.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            foreach (Map map in Current.Game.Maps.ToList())
            {
                foreach (Thing thing in map.listerThings.AllThings.ToList())
                {
                    if (!thing.Spawned) continue;
                    thing.Tick();
                    if (thing.Spawned && ticksGameInt % 250 == 0) thing.TickRare();
                }
            }
            foreach (WorldObject worldObject in Find.WorldObjects?.AllWorldObjects.ToList() ?? new List<WorldObject>())
            {
                worldObject.Tick();
            }
            foreach (Quest quest in Find.QuestManager.QuestsListForReading.ToList())
            {
                quest.QuestTick();
            }
            foreach (GameComponent component in Current.Game.components)
            {
                component.GameComponentTick();
            }
            LongEventHandler.ExecuteToExecuteWhenFinished();
        }

        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++) DoSingleTick();
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class Game
    {
        public TickManager tickManager = new TickManager();
        public List<Map> Maps = new List<Map>();
        public Map CurrentMap;
        public World World;
        public LetterStack letterStack = new LetterStack();
        public QuestManager questManager = new QuestManager();
        public SignalManager signalManager = new SignalManager();
        public WindowStack windowStack = new WindowStack();
        public UniqueIDsManager uniqueIDsManager = new UniqueIDsManager();
        public List<GameComponent> components = new List<GameComponent>();

        /// <summary>Makes one of every game component class, as the game does for a new game.</summary>
        public Game()
        {
            Current.Game = this;
            foreach (Type type in GenTypes.AllTypes.Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
    }

    public class UniqueIDsManager
    {
        private int nextTransporterGroupID, nextQuestID, nextLetterID;
        public int GetNextTransporterGroupID() => nextTransporterGroupID++;
        public int GetNextQuestID() => nextQuestID++;
        public int GetNextLetterID() => nextLetterID++;
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static List<Map> Maps => Current.Game?.Maps;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static Map AnyPlayerHomeMap => Current.Game?.Maps.FirstOrDefault(m => m.IsPlayerHome);
        public static World World => Current.Game?.World;
        public static WorldObjectsHolder WorldObjects => World?.worldObjects;
        public static WorldGrid WorldGrid => World?.grid;
        public static WorldPawns WorldPawns => World?.worldPawns;
        public static WorldPathPool WorldPathPool => World?.pathPool;
        public static FactionManager FactionManager => World?.factionManager;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static QuestManager QuestManager => Current.Game?.questManager;
        public static SignalManager SignalManager => Current.Game?.signalManager;
        public static WindowStack WindowStack => Current.Game?.windowStack;
        public static UniqueIDsManager UniqueIDsManager => Current.Game?.uniqueIDsManager;
    }

    public static class GenTicks
    {
        public static bool IsHashIntervalTick(this Thing thing, int interval) => (Find.TickManager.TicksGame + thing.thingIDNumber * 7) % interval == 0;
    }

    public class MaterialRequest
    {
        public Texture mainTex;
        public MaterialRequest(Texture tex) { mainTex = tex; }
    }

    public static class MaterialPool
    {
        public static Material MatFrom(MaterialRequest req) => new Material { mainTexture = req.mainTex };
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh();
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// Always returns null and ignores reportFailure, while the game returns the loaded asset
        /// and logs an error for a missing one when reportFailure is true.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true) => null;
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(Thing thing) { Thing = thing; Cell = thing.Position; Map = thing.Map; }
        public TargetInfo(IntVec3 cell, Map map) { Thing = null; Cell = cell; Map = map; }
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }

    public struct GlobalTargetInfo
    {
        public PlanetTile Tile;
        public WorldObject WorldObject;
        public GlobalTargetInfo(PlanetTile tile) { Tile = tile; WorldObject = null; }
        public GlobalTargetInfo(WorldObject worldObject) { Tile = worldObject.Tile; WorldObject = worldObject; }
    }

    public class LookTargets
    {
        public List<TargetInfo> targets = new List<TargetInfo>();
        public LookTargets(TargetInfo target) { targets.Add(target); }
        public static implicit operator LookTargets(Thing t) => t == null ? null : new LookTargets(t);
        public static implicit operator LookTargets(TargetInfo t) => new LookTargets(t);
    }

    /// <summary>Explosions hurt every pawn within the radius, except the ignored ones.</summary>
    public static class GenExplosion
    {
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount = -1, float armorPenetration = -1f,
            SoundDef explosionSound = null, ThingDef weapon = null, ThingDef projectile = null, Thing intendedTarget = null, ThingDef postExplosionSpawnThingDef = null,
            float postExplosionSpawnChance = 0f, int postExplosionSpawnThingCount = 1, object postExplosionGasType = null, float? postExplosionGasRadiusOverride = null,
            int postExplosionGasAmount = 255, bool applyDamageToExplosionCellsNeighbors = false, ThingDef preExplosionSpawnThingDef = null,
            float preExplosionSpawnChance = 0f, int preExplosionSpawnThingCount = 1, float chanceToStartFire = 0f, bool damageFalloff = false,
            float? direction = null, List<Thing> ignoredThings = null)
        {
            if (map == null)
            {
                return;
            }
            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
            {
                if (pawn.Position.DistanceToSquared(center) <= radius * radius && (ignoredThings == null || !ignoredThings.Contains(pawn)))
                {
                    pawn.TakeDamage(new DamageInfo(damType, damAmount, armorPenetration, -1f, instigator));
                }
            }
        }
    }

    public static class UI
    {
        /// <summary>There is no mouse here, so no cell lies under it.</summary>
        public static IntVec3 MouseCell() => IntVec3.Invalid;
    }

    /// <summary>There is no camera here, so a jump only notes its target.</summary>
    public static class CameraJumper
    {
        public static TargetInfo LastTarget;
        public static void TryJumpAndSelect(TargetInfo target) => LastTarget = target;
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public List<Pawn> ownedPawns = new List<Pawn>();
        public int loadID;
    }

    public class LordManager
    {
        public List<Lord> lords = new List<Lord>();
        public void RemoveLord(Lord lord) => lords.Remove(lord);
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            Lord lord = new Lord { faction = faction, LordJob = lordJob };
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            map.lordManager.lords.Add(lord);
            return lord;
        }
    }
}
