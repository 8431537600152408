// Stand-in for the game's world map: a flat grid of tiles per layer, world objects, caravans and
// their pathing, traveling transporters, and the skyfallers that carry things off and onto maps.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace RimWorld.Planet
{
    public struct PlanetTile : IEquatable<PlanetTile>
    {
        public int tileId;
        public int layerId;
        public PlanetTile(int tileId, int layerId = 0) { this.tileId = tileId; this.layerId = layerId; }
        public static PlanetTile Invalid => new PlanetTile(-1);
        public bool Valid => tileId >= 0;
        public PlanetLayer Layer => Valid ? Find.WorldGrid.layers[layerId] : null;
        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public static bool operator ==(PlanetTile a, PlanetTile b) => a.tileId == b.tileId && (a.layerId == b.layerId || a.tileId < 0);
        public static bool operator !=(PlanetTile a, PlanetTile b) => !(a == b);
        public bool Equals(PlanetTile other) => this == other;
        public override bool Equals(object obj) => obj is PlanetTile other && this == other;
        public override int GetHashCode() => tileId * 31 + layerId;
        public override string ToString() => Valid ? $"{tileId}@{layerId}" : "Invalid";
    }

    /// <summary>A layer is a width × height grid; neighbours are the four tiles beside a tile.</summary>
    public class PlanetLayer
    {
        public int layerId;
        public string tag;
        public int width, height;
        public bool[] impassable;

        public PlanetLayer(int layerId, string tag, int width, int height)
        {
            this.layerId = layerId;
            this.tag = tag;
            this.width = width;
            this.height = height;
            impassable = new bool[width * height];
        }

        public int TilesCount => width * height;
        public PlanetTile TileAt(int x, int z) => new PlanetTile(z * width + x, layerId);

        public PlanetTile GetClosestTile(PlanetTile tile)
        {
            PlanetLayer other = tile.Layer;
            int x = (tile.tileId % other.width) * width / other.width;
            int z = (tile.tileId / other.width) * height / other.height;
            return TileAt(x, z);
        }

        public void GetTileNeighbors(PlanetTile tile, List<PlanetTile> outNeighbors)
        {
            outNeighbors.Clear();
            int x = tile.tileId % width, z = tile.tileId / width;
            if (z + 1 < height) outNeighbors.Add(TileAt(x, z + 1));
            if (x + 1 < width) outNeighbors.Add(TileAt(x + 1, z));
            if (z > 0) outNeighbors.Add(TileAt(x, z - 1));
            if (x > 0) outNeighbors.Add(TileAt(x - 1, z));
        }

        public int Distance(PlanetTile a, PlanetTile b) => Math.Abs(a.tileId % width - b.tileId % width) + Math.Abs(a.tileId / width - b.tileId / width);
    }

    public class WorldGrid
    {
        public List<PlanetLayer> layers = new List<PlanetLayer>();
        /// <summary>
        /// Fixed at one in this stub; the game derives the average from the planet's generated
        /// tiles.
        /// </summary>
        public float AverageTileSize => 1f;
        public PlanetLayer Surface => layers[0];
        public PlanetLayer Orbit => layers.FirstOrDefault(l => l.tag == "Orbit");

        public bool TryGetLayerByTag(string tag, out PlanetLayer layer)
        {
            layer = layers.FirstOrDefault(l => l.tag == tag);
            return layer != null;
        }

        /// <summary>
        /// In this stub passImpassable is ignored and the result is a plain grid count between the
        /// two tiles; the game walks the tiles themselves and honours passImpassable.
        /// </summary>
        public int TraversalDistanceBetween(PlanetTile start, PlanetTile end, bool passImpassable = true, int maxDist = int.MaxValue) =>
            start.layerId != end.layerId ? maxDist : Math.Min(maxDist, start.Layer.Distance(start, end));

        public int GetTileNeighborCount(PlanetTile tile) => Neighbors(tile).Count;
        public PlanetTile GetTileNeighbor(PlanetTile tile, int index) => Neighbors(tile)[index];

        private static List<PlanetTile> Neighbors(PlanetTile tile)
        {
            List<PlanetTile> list = new List<PlanetTile>();
            tile.Layer.GetTileNeighbors(tile, list);
            return list;
        }
    }

    public enum WorldRenderMode { None, Planet }

    public class WorldRenderer { public WorldRenderMode wantedMode = WorldRenderMode.None; }

    public static class WorldCameraManager { public const int WorldLayer = 7; }

    public class World
    {
        public WorldGrid grid = new WorldGrid();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public WorldPawns worldPawns = new WorldPawns();
        public FactionManager factionManager = new FactionManager();
        public WorldPathPool pathPool = new WorldPathPool();
        public WorldPathGrid pathGrid = new WorldPathGrid();
        public WorldRenderer renderer = new WorldRenderer();

        /// <summary>A surface layer and an orbit layer tagged "Orbit".</summary>
        public World(int width, int height, int orbitWidth, int orbitHeight)
        {
            grid.layers.Add(new PlanetLayer(0, "Surface", width, height));
            grid.layers.Add(new PlanetLayer(1, "Orbit", orbitWidth, orbitHeight));
        }
    }

    public class WorldPawns
    {
        private readonly HashSet<Pawn> pawns = new HashSet<Pawn>();
        public IEnumerable<Pawn> AllPawnsAlive => pawns.Where(p => !p.Dead);
        public bool Contains(Pawn p) => pawns.Contains(p);
        public void PassToWorld(Pawn pawn) => pawns.Add(pawn);
        public void RemovePawn(Pawn p) => pawns.Remove(p);
    }

    public static class WorldPawnsUtility
    {
        public static bool IsWorldPawn(this Pawn p) => Find.WorldPawns.Contains(p);
    }

    public class WorldObject : IExposable, ILoadReferenceable
    {
        private static int nextID;
        public WorldObjectDef def;
        public int ID = nextID++;
        private PlanetTile tileInt = PlanetTile.Invalid;
        private Faction factionInt;
        private bool destroyed;

        public PlanetTile Tile { get => tileInt; set => tileInt = value; }
        public Faction Faction => factionInt;
        public bool Destroyed => destroyed;
        public virtual string Label => def.label ?? def.defName;
        public virtual string LabelShort => Label;
        public virtual string LabelShortCap => LabelShort.CapitalizeFirst();
        public virtual Material Material => new Material();
        public virtual Vector3 DrawPos => new Vector3(tileInt.tileId % Math.Max(1, Tile.Layer?.width ?? 1), 0f, tileInt.tileId / Math.Max(1, Tile.Layer?.width ?? 1));

        public void SetFaction(Faction newFaction) => factionInt = newFaction;
        public virtual void SpawnSetup() { }
        public virtual void Tick() { }
        public virtual void Draw() { }
        public virtual string GetInspectString() => Faction != null ? "Faction: " + Faction.Name : "";
        public virtual void ExposeData() { }
        public string GetUniqueLoadID() => "WorldObject_" + ID;

        public virtual void Destroy()
        {
            destroyed = true;
            Find.WorldObjects.Remove(this);
        }
    }

    public class MapParent : WorldObject
    {
        public Map Map;
        public bool HasMap => Map != null;
    }

    public class Settlement : MapParent
    {
        private string nameInt;
        public string Name { get => nameInt; set => nameInt = value; }
        public override string Label => nameInt ?? base.Label;
    }

    public class WorldObjectsHolder
    {
        private readonly List<WorldObject> worldObjects = new List<WorldObject>();
        public List<WorldObject> AllWorldObjects => worldObjects;
        public List<Settlement> Settlements => worldObjects.OfType<Settlement>().ToList();
        public List<Caravan> Caravans => worldObjects.OfType<Caravan>().ToList();

        public void Add(WorldObject o)
        {
            worldObjects.Add(o);
            o.SpawnSetup();
        }

        public void Remove(WorldObject o) => worldObjects.Remove(o);
        public T WorldObjectAt<T>(PlanetTile tile) where T : WorldObject => worldObjects.OfType<T>().FirstOrDefault(o => o.Tile == tile);
    }

    public static class WorldObjectMaker
    {
        public static WorldObject MakeWorldObject(WorldObjectDef def)
        {
            WorldObject worldObject = (WorldObject)Activator.CreateInstance(def.worldObjectClass);
            worldObject.def = def;
            return worldObject;
        }
    }

    public class Caravan : WorldObject, IThingHolder
    {
        public ThingOwner pawns;
        public Caravan_PathFollower pather;
        public const int WalkingTicksPerMove = 300;

        public Caravan()
        {
            pawns = new ThingOwner(this);
            pather = new Caravan_PathFollower(this);
        }

        public List<Pawn> PawnsListForReading => pawns.OfType<Pawn>().ToList();
        /// <summary>
        /// A fixed walking pace in this stub; the game works the pace out from the caravan's pawns
        /// and the mass they carry.
        /// </summary>
        public int TicksPerMove => WalkingTicksPerMove;
        public string TicksPerMoveExplanation => "Walking: " + WalkingTicksPerMove + " ticks per tile.";
        public ThingOwner GetDirectlyHeldThings() => pawns;
        public void AddPawn(Pawn p) => pawns.TryAdd(p);
        public override void Tick() => pather.PatherTick();
    }

    /// <summary>Walks a caravan along its path: each tile costs CostToMove, paid CostToPayThisTick per tick.</summary>
    public class Caravan_PathFollower
    {
        private Caravan caravan;
        public bool moving;
        public PlanetTile nextTile = PlanetTile.Invalid;
        public PlanetTile destTile = PlanetTile.Invalid;
        public WorldPath curPath;
        public float nextTileCostLeft;
        public float nextTileCostTotal;

        public Caravan_PathFollower(Caravan caravan) { this.caravan = caravan; }

        public bool StartPath(PlanetTile destTile)
        {
            this.destTile = destTile;
            curPath = WorldPathing.FindPath(caravan.Tile, destTile, caravan, null);
            if (curPath == null || !curPath.Found)
            {
                moving = false;
                return false;
            }
            curPath.ConsumeNextNode();
            moving = true;
            SetupMoveIntoNextTile();
            return moving;
        }

        public void PatherTick()
        {
            if (moving)
            {
                PatherTickInterval(1);
            }
        }

        private void PatherTickInterval(int delta)
        {
            nextTileCostLeft -= CostToPayThisTick() * delta;
            if (nextTileCostLeft > 0f)
            {
                return;
            }
            caravan.Tile = nextTile;
            if (caravan.Tile == destTile || curPath.NodesLeftCount == 0)
            {
                moving = false;
                return;
            }
            SetupMoveIntoNextTile();
        }

        private void SetupMoveIntoNextTile()
        {
            nextTile = curPath.ConsumeNextNode();
            if (!IsPassable(nextTile))
            {
                moving = false;
                return;
            }
            nextTileCostTotal = CostToMove(caravan.Tile, nextTile);
            nextTileCostLeft = nextTileCostTotal;
        }

        private bool IsPassable(PlanetTile tile) => Find.World.pathGrid.Passable(tile);
        private int CostToMove(PlanetTile start, PlanetTile end) => CostToMove(caravan, start, end, null);
        /// <summary>
        /// In this stub every step costs the caravan's TicksPerMove; the game also adds the
        /// movement difficulty of the tiles and any road on them.
        /// </summary>
        public static int CostToMove(Caravan caravan, PlanetTile start, PlanetTile end, int? ticksAbs = null) => caravan.TicksPerMove;
        private float CostToPayThisTick() => 1f;
    }

    public class WorldPath
    {
        private readonly List<PlanetTile> nodes = new List<PlanetTile>();
        private int curNodeIndex;
        private float totalCostInt;
        private bool found;
        public PlanetLayer layer;

        public bool Found => found;
        public float TotalCost => totalCostInt;
        public int NodesLeftCount => nodes.Count - curNodeIndex;
        public List<PlanetTile> NodesForReading => nodes;
        public void AddNodeAtStart(PlanetTile tile) => nodes.Insert(0, tile);

        public void SetupFound(float totalCost, PlanetLayer layer)
        {
            found = true;
            totalCostInt = totalCost;
            this.layer = layer;
        }

        public PlanetTile ConsumeNextNode() => nodes[curNodeIndex++];
    }

    public class WorldPathPool
    {
        /// <summary>
        /// In this stub each call makes a new path; the game hands out reusable paths from a pool.
        /// </summary>
        public WorldPath GetEmptyWorldPath() => new WorldPath();
    }

    public class WorldPathGrid
    {
        public bool Passable(PlanetTile tile) => tile.Valid && !tile.Layer.impassable[tile.tileId];
        public bool PassableFast(PlanetTile tile) => Passable(tile);
    }

    /// <summary>Breadth-first search over passable tiles of one layer.</summary>
    public static class WorldPathing
    {
        public static WorldPath FindPath(PlanetTile startTile, PlanetTile destTile, Caravan caravan, Func<float, bool> terminator)
        {
            if (!startTile.Valid || !destTile.Valid || startTile.layerId != destTile.layerId)
            {
                return null;
            }
            Dictionary<PlanetTile, PlanetTile> cameFrom = new Dictionary<PlanetTile, PlanetTile> { [startTile] = PlanetTile.Invalid };
            Queue<PlanetTile> open = new Queue<PlanetTile>();
            open.Enqueue(startTile);
            List<PlanetTile> neighbors = new List<PlanetTile>();
            while (open.Count > 0 && !cameFrom.ContainsKey(destTile))
            {
                PlanetTile current = open.Dequeue();
                current.Layer.GetTileNeighbors(current, neighbors);
                foreach (PlanetTile n in neighbors.Where(n => !cameFrom.ContainsKey(n) && Find.World.pathGrid.Passable(n)))
                {
                    cameFrom[n] = current;
                    open.Enqueue(n);
                }
            }
            if (!cameFrom.ContainsKey(destTile))
            {
                return null;
            }
            WorldPath path = Find.WorldPathPool.GetEmptyWorldPath();
            float cost = 0f;
            for (PlanetTile t = destTile; t.Valid; t = cameFrom[t])
            {
                path.AddNodeAtStart(t);
                if (cameFrom[t].Valid)
                {
                    cost += Caravan_PathFollower.CostToMove(caravan, cameFrom[t], t);
                }
            }
            path.SetupFound(cost, startTile.Layer);
            return path;
        }
    }

    public struct FloatMenuAcceptanceReport
    {
        public bool accepted;
        public static implicit operator FloatMenuAcceptanceReport(bool value) => new FloatMenuAcceptanceReport { accepted = value };
        public static implicit operator bool(FloatMenuAcceptanceReport report) => report.accepted;
    }

    public class ActiveTransporterInfo : IThingHolder, IExposable
    {
        public ThingOwner innerContainer;
        public ActiveTransporterInfo() { innerContainer = new ThingOwner(this); }
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public void ExposeData() { }
    }

    public abstract class TransportersArrivalAction : IExposable
    {
        public virtual bool GeneratesMap => false;
        public virtual FloatMenuAcceptanceReport StillValid(IEnumerable<IThingHolder> pods, PlanetTile destinationTile) => true;
        public virtual bool ShouldUseLongEvent(List<ActiveTransporterInfo> transporters, PlanetTile tile) => false;
        public abstract void Arrived(List<ActiveTransporterInfo> transporters, PlanetTile tile);
        public virtual void ExposeData() { }
    }

    public abstract class TransportersArrivalAction_LandInSpecificCell : TransportersArrivalAction { }

    public static class TransportersArrivalActionUtility
    {
        public static Thing GetLookTarget(List<ActiveTransporterInfo> transporters) => transporters.SelectMany(t => t.innerContainer).FirstOrDefault();

        public static void RemovePawnsFromWorldPawns(List<ActiveTransporterInfo> transporters)
        {
            foreach (Pawn pawn in transporters.SelectMany(t => t.innerContainer).OfType<Pawn>().Where(p => p.IsWorldPawn()))
            {
                Find.WorldPawns.RemovePawn(pawn);
            }
        }
    }

    /// <summary>
    /// Carries transporters from its start tile to the destination at a fixed pace of
    /// TicksPerTile per tile (at least one tile), then runs the arrival action.
    /// </summary>
    public class TravellingTransporters : WorldObject
    {
        public const int TicksPerTile = 30;
        public PlanetTile destinationTile = PlanetTile.Invalid;
        public PlanetTile initialTile = PlanetTile.Invalid;
        public TransportersArrivalAction arrivalAction;
        private List<ActiveTransporterInfo> transporters = new List<ActiveTransporterInfo>();
        private bool arrived;
        private float traveledPct;

        public IEnumerable<Pawn> Pawns => transporters.SelectMany(t => t.innerContainer).OfType<Pawn>();
        public float TraveledPct => traveledPct;

        public override void SpawnSetup() => initialTile = Tile;

        public void AddTransporter(ActiveTransporterInfo contents, bool justLeftTheMap) => transporters.Add(contents);

        public override void Tick()
        {
            int tiles = Math.Max(1, Find.WorldGrid.TraversalDistanceBetween(initialTile, destinationTile, true, 0) );
            traveledPct += 1f / (tiles * TicksPerTile);
            if (traveledPct >= 1f)
            {
                Tile = destinationTile;
                Arrived();
            }
        }

        private void Arrived()
        {
            if (arrived)
            {
                return;
            }
            arrived = true;
            if (arrivalAction != null && !arrivalAction.StillValid(transporters, destinationTile))
            {
                arrivalAction = null;
            }
            DoArrivalAction();
        }

        private void DoArrivalAction()
        {
            if (arrivalAction != null)
            {
                arrivalAction.Arrived(transporters, destinationTile);
            }
            else
            {
                foreach (Pawn pawn in Pawns.ToList())
                {
                    Find.WorldPawns.PassToWorld(pawn);
                }
            }
            transporters.Clear();
            Destroy();
        }
    }
}

namespace RimWorld
{
    using RimWorld.Planet;

    public class WorldObjectDef : Def
    {
        public Type worldObjectClass = typeof(WorldObject);
        public MapGeneratorDef mapGenerator;
    }

    public interface IActiveTransporter
    {
        ActiveTransporterInfo Contents { get; }
    }

    public class ActiveTransporter : Thing, IActiveTransporter
    {
        private ActiveTransporterInfo contents;
        public ActiveTransporterInfo Contents { get => contents; set => contents = value; }
    }

    public static class TransporterUtility
    {
        /// <summary>The lord of any pawn loaded in a leaving transporter of the group.</summary>
        public static Lord FindLord(int transportersGroup, Map map)
        {
            List<Pawn> pawns = map.listerThings.AllThings.OfType<FlyShipLeaving>().Where(f => f.groupID == transportersGroup && f.Contents != null)
                .SelectMany(f => f.Contents.innerContainer).OfType<Pawn>().ToList();
            return map.lordManager.lords.FirstOrDefault(l => l.ownedPawns.Any(pawns.Contains));
        }
    }

    /// <summary>Falls for ticksToImpact ticks after spawning, then impacts.</summary>
    public class Skyfaller : ThingWithComps, IThingHolder
    {
        public ThingOwner innerContainer;
        public int ticksToImpact = 60;
        public float angle;
        private int ticksToImpactMax = 60;

        public Skyfaller() { innerContainer = new ThingOwner(this); }

        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        protected float TimeInAnimation => 1f - (float)ticksToImpact / ticksToImpactMax;
        public int dropSpotShadowsDrawn;
        protected void DrawDropSpotShadow() => dropSpotShadowsDrawn++;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            ticksToImpact = ticksToImpactMax = def.skyfaller?.ticksToImpact ?? 60;
        }

        public override void Tick()
        {
            ticksToImpact--;
            if (ticksToImpact <= 0)
            {
                Impact();
            }
        }

        protected virtual void Impact()
        {
            Map map = Map;
            foreach (Thing thing in innerContainer)
            {
                GenSpawn.Spawn(thing, Position, map);
            }
            Destroy();
        }
    }

    /// <summary>Rises for ticksToDiscard ticks after spawning, then leaves the map.</summary>
    public class FlyShipLeaving : Skyfaller, IActiveTransporter
    {
        public int groupID = -1;
        public PlanetTile destinationTile = PlanetTile.Invalid;
        public TransportersArrivalAction arrivalAction;
        public WorldObjectDef worldObjectDef;
        public bool createWorldObject = true;
        protected int ticksToDiscard;
        private bool alreadyLeft;
        private ActiveTransporterInfo contents;

        public ActiveTransporterInfo Contents { get => contents; set => contents = value; }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            ticksToDiscard = def.skyfaller?.ticksToDiscard ?? 220;
        }

        public override void Tick()
        {
            ticksToDiscard--;
            if (ticksToDiscard <= 0 && !Destroyed)
            {
                LeaveMap();
            }
        }

        /// <summary>
        /// Only destroys the ship in this stub; the game's LeaveMap also gathers the group's
        /// transporters into a traveling world object headed for destinationTile.
        /// </summary>
        protected virtual void LeaveMap()
        {
            alreadyLeft = true;
            Destroy();
        }
    }

    /// <summary>On impact, opens any transporter it carries and puts its contents on the ground.</summary>
    public class DropPodIncoming : Skyfaller
    {
        protected override void Impact()
        {
            Map map = Map;
            foreach (Thing thing in innerContainer)
            {
                IEnumerable<Thing> things = thing is IActiveTransporter transporter ? transporter.Contents.innerContainer : new[] { thing };
                foreach (Thing item in things)
                {
                    GenSpawn.Spawn(item, Position, map);
                }
            }
            Destroy();
        }
    }

    public static class SkyfallerMaker
    {
        public static Skyfaller MakeSkyfaller(ThingDef skyfaller, Thing innerThing)
        {
            Skyfaller thing = (Skyfaller)ThingMaker.MakeThing(skyfaller);
            if (innerThing != null)
            {
                thing.innerContainer.TryAdd(innerThing);
            }
            return thing;
        }

        public static Skyfaller SpawnSkyfaller(ThingDef skyfaller, Thing innerThing, IntVec3 pos, Map map) =>
            (Skyfaller)GenSpawn.Spawn(MakeSkyfaller(skyfaller, innerThing), pos, map);
    }
}
