/*
 * Gives each settlement of the Viltrumite empire faction a three-digit number and renames it from
 * a translated surface-name template. It also keeps one numbered orbital outpost linked to each
 * settlement on the orbit layer. Every 600 ticks the component walks all settlements, then looks
 * up or draws a number keyed by the settlement's unique load ID. It applies the name and calls
 * EnsureOrbitalOutpost, which updates the linked outpost or places a new one on a free orbit tile
 * near the settlement. The number map is saved with the game; each outpost stores its own link and
 * number.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Viltrumites
{
    public class ViltrumiteOrbitalOutpost : Settlement
    {
        /// <summary>
        /// Unique load ID of the settlement this outpost belongs to; EnsureOrbitalOutpost uses it
        /// to find the outpost again.
        /// </summary>
        public string linkedSettlementId;

        /// <summary>
        /// -1 means unnumbered and selects the plain label; otherwise the label shows three digits,
        /// e.g. 7 shows as 007.
        /// </summary>
        public int outpostNumber = -1;

        public override string Label => outpostNumber < 0
            ? "ViltrumiteOrbitalOutpost.Label".Translate()
            : "ViltrumiteOrbitalOutpost.LabelNumbered".Translate(outpostNumber.ToString("000"));

        public override string GetInspectString()
        {
            string baseText = base.GetInspectString();
            string inspectText = "ViltrumiteOrbitalOutpost.Inspect".Translate();
            if (baseText.NullOrEmpty())
            {
                return inspectText;
            }

            // Each base line is trimmed and blank lines are dropped; the translated outpost text
            // is placed first.
            List<string> lines = baseText.Split('\n')
                .Select(line => line.Trim())
                .Where(line => !line.NullOrEmpty())
                .ToList();
            return inspectText + "\n" + string.Join("\n", lines);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref linkedSettlementId, nameof(linkedSettlementId));
            Scribe_Values.Look(ref outpostNumber, nameof(outpostNumber), -1);
        }
    }

    public class ViltrumiteSettlementNamingComponent : GameComponent
    {
        private const int CheckIntervalTicks = 600;
        private const int SearchRadius = 5;

        /// <summary>
        /// Maps settlement load ID to number. This component never removes entries, so a number
        /// stays taken after its settlement is gone.
        /// </summary>
        private Dictionary<string, int> assignedNumbersBySettlement = new Dictionary<string, int>();

        public ViltrumiteSettlementNamingComponent(Game game)
        {
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref assignedNumbersBySettlement, nameof(assignedNumbersBySettlement), LookMode.Value, LookMode.Value);
            // Loading a save without this key leaves the field null, so it is replaced before
            // later lookups use it.
            if (assignedNumbersBySettlement == null)
            {
                assignedNumbersBySettlement = new Dictionary<string, int>();
            }
        }

        public override void GameComponentTick()
        {
            if (Find.TickManager == null)
            {
                return;
            }

            // Runs only on ticks that are exact multiples of 600.
            if (Find.TickManager.TicksGame % CheckIntervalTicks != 0 || Find.WorldObjects == null)
            {
                return;
            }

            for (int i = 0; i < Find.WorldObjects.Settlements.Count; i++)
            {
                Settlement settlement = Find.WorldObjects.Settlements[i];
                // Outposts are Settlements too, so they are skipped to keep them from getting
                // numbers and outposts of their own.
                if (settlement == null || settlement.Faction == null
                    || settlement.Faction.def != Definitions.ImperioViltrumita
                    || settlement is ViltrumiteOrbitalOutpost)
                {
                    continue;
                }

                string settlementId = settlement.GetUniqueLoadID();
                if (!assignedNumbersBySettlement.TryGetValue(settlementId, out int number))
                {
                    // The number is drawn once and then reused on every later check, so the name
                    // and outpost number stay stable.
                    number = GetNextAvailableNumber();
                    assignedNumbersBySettlement[settlementId] = number;
                }

                string surfaceName = "ViltrumiteSettlement.SurfaceName".Translate(number.ToString("000"));
                if (settlement.Name != surfaceName)
                {
                    settlement.Name = surfaceName;
                }

                EnsureOrbitalOutpost(settlement, number);
            }
        }

        private void EnsureOrbitalOutpost(Settlement settlement, int assignedNumber)
        {
            if (settlement == null || Find.WorldObjects == null)
            {
                return;
            }

            WorldObjectDef outpostDef = DefDatabase<WorldObjectDef>.GetNamedSilentFail("ViltrumiteOrbitalOutpost");
            if (outpostDef == null)
            {
                return;
            }

            // If the outpost def or the orbit layer is missing, nothing is created or updated.
            PlanetLayer orbitLayer = GetOrbitLayer();
            if (orbitLayer == null)
            {
                return;
            }

            string settlementId = settlement.GetUniqueLoadID();
            ViltrumiteOrbitalOutpost existing = Find.WorldObjects.AllWorldObjects
                .OfType<ViltrumiteOrbitalOutpost>()
                .FirstOrDefault(outpost => outpost != null && outpost.linkedSettlementId == settlementId);

            // The free tile is sought before the existing outpost is handled. If no tile is free,
            // even an existing outpost keeps its old number and faction this pass. The existing
            // outpost's own tile counts as occupied, so the result always differs from it.
            PlanetTile outpostTile = FindOrbitalOutpostTile(orbitLayer, settlement.Tile);
            if (!outpostTile.Valid)
            {
                return;
            }

            if (existing != null)
            {
                existing.outpostNumber = assignedNumber;
                if (existing.Faction != settlement.Faction)
                {
                    existing.SetFaction(settlement.Faction);
                }

                // An existing outpost moves only when its tile is invalid or lies on another
                // layer.
                if (!existing.Tile.Valid || existing.Tile.Layer != orbitLayer)
                {
                    existing.Tile = outpostTile;
                }

                return;
            }

            // The def must create this class, or the cast throws.
            ViltrumiteOrbitalOutpost newOutpost = (ViltrumiteOrbitalOutpost)WorldObjectMaker.MakeWorldObject(outpostDef);
            newOutpost.Tile = outpostTile;
            newOutpost.SetFaction(settlement.Faction);
            newOutpost.linkedSettlementId = settlementId;
            newOutpost.outpostNumber = assignedNumber;
            Find.WorldObjects.Add(newOutpost);
        }

        private PlanetLayer GetOrbitLayer()
        {
            if (Find.WorldGrid == null)
            {
                return null;
            }

            // Prefers the layer tagged "Orbit" and falls back to WorldGrid.Orbit. If that is null
            // too, the caller returns.
            if (Find.WorldGrid.TryGetLayerByTag("Orbit", out PlanetLayer layer))
            {
                return layer;
            }

            return Find.WorldGrid.Orbit;
        }

        /// <summary>
        /// Search order: the orbit tile closest to the settlement, then its direct neighbours, then
        /// breadth-first rings around that tile up to SearchRadius steps.
        /// </summary>
        private PlanetTile FindOrbitalOutpostTile(PlanetLayer orbitLayer, PlanetTile anchorTile)
        {
            if (orbitLayer == null || !anchorTile.Valid)
            {
                return PlanetTile.Invalid;
            }

            PlanetTile closestTile = orbitLayer.GetClosestTile(anchorTile);
            if (TileSuitableForOutpost(orbitLayer, closestTile))
            {
                return closestTile;
            }

            List<PlanetTile> neighbors = new List<PlanetTile>();
            orbitLayer.GetTileNeighbors(closestTile, neighbors);
            for (int i = 0; i < neighbors.Count; i++)
            {
                if (TileSuitableForOutpost(orbitLayer, neighbors[i]))
                {
                    return neighbors[i];
                }
            }

            // Only the closest tile is marked visited, so the first ring tests the direct
            // neighbours again; rings 0 to 4 reach tiles 1 to 5 steps away.
            HashSet<PlanetTile> visited = new HashSet<PlanetTile>();
            Queue<PlanetTile> frontier = new Queue<PlanetTile>();
            visited.Add(closestTile);
            frontier.Enqueue(closestTile);

            for (int ring = 0; ring < SearchRadius && frontier.Count > 0; ring++)
            {
                int ringSize = frontier.Count;
                for (int i = 0; i < ringSize; i++)
                {
                    PlanetTile current = frontier.Dequeue();
                    List<PlanetTile> currentNeighbors = new List<PlanetTile>();
                    orbitLayer.GetTileNeighbors(current, currentNeighbors);
                    for (int j = 0; j < currentNeighbors.Count; j++)
                    {
                        PlanetTile candidate = currentNeighbors[j];
                        // HashSet.Add returns false for a tile already seen, which keeps each tile
                        // from being queued twice.
                        if (!visited.Add(candidate))
                        {
                            continue;
                        }

                        if (TileSuitableForOutpost(orbitLayer, candidate))
                        {
                            return candidate;
                        }

                        frontier.Enqueue(candidate);
                    }
                }
            }

            return PlanetTile.Invalid;
        }

        private bool TileSuitableForOutpost(PlanetLayer orbitLayer, PlanetTile tile)
        {
            // A tile qualifies only if it is on the orbit layer and holds no world object at all,
            // outposts included.
            if (orbitLayer == null || !tile.Valid || tile.Layer != orbitLayer)
            {
                return false;
            }

            List<WorldObject> worldObjects = Find.WorldObjects.AllWorldObjects;
            for (int i = 0; i < worldObjects.Count; i++)
            {
                WorldObject worldObject = worldObjects[i];
                if (worldObject != null && worldObject.Tile == tile)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Draws up to 1000 random numbers from 0 to 999, then scans upward from 0 for a gap. If
        /// all 1000 are taken, it returns a random number that duplicates one in use.
        /// </summary>
        private int GetNextAvailableNumber()
        {
            HashSet<int> usedNumbers = new HashSet<int>(assignedNumbersBySettlement.Values);

            for (int attempt = 0; attempt < 1000; attempt++)
            {
                int candidate = Rand.RangeInclusive(0, 999);
                if (!usedNumbers.Contains(candidate))
                {
                    return candidate;
                }
            }

            for (int candidate = 0; candidate <= 999; candidate++)
            {
                if (!usedNumbers.Contains(candidate))
                {
                    return candidate;
                }
            }

            return Rand.RangeInclusive(0, 999);
        }
    }
}
