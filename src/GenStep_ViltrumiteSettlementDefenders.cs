/*
 * Spawns a garrison on orbital outpost maps and puts it under one lord defending the map centre.
 * Generate tries ten pawn kinds by name: six weak, three elite and one blood. Each kind that
 * exists and generates is spawned and added to a shared defenders list. Later spawn-cell choices
 * read that list, so pawns spread over beds and seats before doubling up.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI.Group;

namespace Viltrumites {
	public class GenStep_ViltrumiteSettlementDefenders : GenStep {
		/// <summary>
		/// Fixed value mixed into the map seed for this step's random calls.
		/// </summary>
		public override int SeedPart {
			get { return 873421119; }
		}

		public override void Generate(Map map, GenStepParams parms) {
			if (map == null || map.Parent is not ViltrumiteOrbitalOutpost) {
				return;
			}

			Faction faction = map.ParentFaction;
			// Without a parent faction, the first faction of the ImperioViltrumita def is used;
			// with neither, nothing spawns.
			if (faction == null && Find.FactionManager != null) {
				faction = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
			}

			if (faction == null) {
				return;
			}

			List<Pawn> defenders = new List<Pawn>();

			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Weak", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Weak", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Weak", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Weak", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Weak", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Weak", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Elite", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Elite", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Elite", defenders);
			TrySpawnPawn(map, faction, "ViltrumiteEmpire_Blood", defenders);

			// The list stays empty when no kind def is found, and then no lord is made.
			if (defenders.Count > 0) {
				LordMaker.MakeNewLord(faction, new LordJob_DefendPoint(map.Center), map, defenders);
			}
		}

		private static void TrySpawnPawn(Map map, Faction faction, string pawnKindDefName, List<Pawn> defenders) {
			PawnKindDef pawnKind = DefDatabase<PawnKindDef>.GetNamedSilentFail(pawnKindDefName);

			if (pawnKind == null) {
				return;
			}

			Pawn pawn = PawnGenerator.GeneratePawn(pawnKind, faction);
			if (pawn == null) {
				return;
			}

			// Falls back in order: a furniture cell, then a standable cell inside a room within 10
			// cells of the centre, then a close walkable cell near the centre.
			if (!TryFindFurnitureSpawnCell(map, defenders, out IntVec3 spawnCell) && !CellFinder.TryFindRandomCellNear(map.Center, map, 10, cell => cell.Standable(map) && cell.GetRoom(map) is not null, out spawnCell)) {
				spawnCell = CellFinder.RandomClosewalkCellNear(map.Center, map, 10);
			}

			GenSpawn.Spawn(pawn, spawnCell, map);
			defenders.Add(pawn);
		}

		/// <summary>
		/// Rebuilt for each pawn from every thing on the map: each bed or seat adds its own cell
		/// and its 8 neighbours.
		/// </summary>
		private static bool TryFindFurnitureSpawnCell(Map map, List<Pawn> defenders, out IntVec3 spawnCell) {
			List<IntVec3> candidateCells = new List<IntVec3>();
			List<Thing> allThings = map.listerThings.AllThings;

			for (int i = 0; i < allThings.Count; i++) {
				Thing thing = allThings[i];
				if (!IsPreferredSpawnFurniture(thing)) {
					continue;
				}

				AddCandidateCell(map, thing.Position, candidateCells);

				for (int adjIndex = 0; adjIndex < GenAdj.AdjacentCells.Length; adjIndex++) {
					AddCandidateCell(map, thing.Position + GenAdj.AdjacentCells[adjIndex], candidateCells);
				}
			}

			if (candidateCells.Count == 0) {
				spawnCell = IntVec3.Invalid;
				return false;
			}

			// Cells where an earlier defender stands are skipped; if all are taken, the full list
			// is used and pawns may share a cell.
			IEnumerable<IntVec3> openCandidates = candidateCells.Where(cell => !defenders.Any(pawn => pawn.Position == cell));
			List<IntVec3> pickPool = openCandidates.Any() ? openCandidates.ToList() : candidateCells;
			spawnCell = pickPool.RandomElement();
			return true;
		}

		private static void AddCandidateCell(Map map, IntVec3 cell, List<IntVec3> candidateCells) {
			// The duplicate check keeps a cell next to two seats from being weighted twice in the
			// random pick.
			if (cell.InBounds(map) && cell.Standable(map) && cell.GetRoom(map) is not null && !candidateCells.Contains(cell)) {
				candidateCells.Add(cell);
			}
		}

		private static bool IsPreferredSpawnFurniture(Thing thing) {
			if (thing is null || thing.def is null) {
				return false;
			}

			if (thing is Building_Bed) {
				return true;
			}

			// Non-beds match on lowercase defName plus label; e.g. DiningChair with label dining
			// chair gives "diningchair dining chair", which contains chair.
			string defName = thing.def.defName ?? string.Empty;
			string label = thing.def.label ?? string.Empty;
			string searchText = (defName + " " + label).ToLowerInvariant();

			return searchText.Contains("chair") || searchText.Contains("stool") || searchText.Contains("armchair") || searchText.Contains("throne");
		}
	}
}
