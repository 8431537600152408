/*
 * Harmony patches that let flight-capable caravans cross the world map in straight lines at a
 * fixed cost per tile, add inner-ear conditions when pawns with certain genes take EMP damage, and
 * guard the flight tracker's job-start notice. All four caravan patches ask
 * ViltrumiteCaravanFlightUtility.CanCaravanFly. A caravan that passes gets a direct path from
 * FindPath, treats every tile as passable and pays FlyingCaravanTicksPerTile per step. Caravans
 * that fail the check, or whose direct path cannot be built, keep the game's own values.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Viltrumites {
	[HarmonyPatch]
	public static class WorldPathingViltrumiteFlight_Patch {
		/// <summary>
		/// Picks the FindPath overload whose first three parameters are start tile, destination
		/// tile and caravan, with any fourth parameter; FirstOrDefault gives null if none matches.
		/// </summary>
		private static MethodBase TargetMethod() {
			return typeof(WorldPathing).GetMethods(AccessTools.all).FirstOrDefault((MethodInfo method) => {
				if (method.Name != "FindPath") {
					return false;
				}
				ParameterInfo[] parameters = method.GetParameters();
				return parameters.Length == 4
					&& parameters[0].ParameterType == typeof(PlanetTile)
					&& parameters[1].ParameterType == typeof(PlanetTile)
					&& parameters[2].ParameterType == typeof(Caravan);
			});
		}

		/// <summary>
		/// Returning false skips the game's pathfinder and hands back the direct path; if
		/// TryMakeDirectFlightPath fails, the normal pathfinder still runs, so the caravan is not
		/// left without a path.
		/// </summary>
		private static bool Prefix(PlanetTile startTile, PlanetTile destTile, Caravan caravan, ref WorldPath __result) {
			if (ViltrumiteCaravanFlightUtility.CanCaravanFly(caravan) && ViltrumiteCaravanFlightUtility.TryMakeDirectFlightPath(startTile, destTile, out WorldPath flightPath)) {
				__result = flightPath;
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch]
	public static class CaravanPathViltrumite_Patch {
		private static MethodBase TargetMethod() {
			return AccessTools.Method(typeof(Caravan_PathFollower), "IsPassable");
		}

		/// <summary>
		/// The returned bool replaces IsPassable's result, and ___caravan reads the follower's
		/// private caravan field, so a flying caravan passes any tile, even ones the game marks
		/// impassable.
		/// </summary>
		private static bool Postfix(bool __result, PlanetTile tile, Caravan ___caravan) {
			if (ViltrumiteCaravanFlightUtility.CanCaravanFly(___caravan)) {
				return true;
			}
			return __result;
		}
	}

	[HarmonyPatch]
	public static class CaravanPathCostViltrumite_Patch {
		private static MethodBase TargetMethod() {
			return AccessTools.Method(typeof(Caravan_PathFollower), "CostToMove", new Type[] { typeof(PlanetTile), typeof(PlanetTile) });
		}

		/// <summary>
		/// Both CostToMove overloads are patched, this instance one and the static one below, so a
		/// flying caravan gets the same fixed per-tile cost whichever one is called.
		/// </summary>
		private static int Postfix(int result, Caravan ___caravan) {
			if (ViltrumiteCaravanFlightUtility.CanCaravanFly(___caravan)) {
				return ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile;
			}
			return result;
		}
	}

	[HarmonyPatch]
	public static class CaravanStaticPathCostViltrumite_Patch {
		private static MethodBase TargetMethod() {
			return AccessTools.Method(typeof(Caravan_PathFollower), "CostToMove", new Type[] { typeof(Caravan), typeof(PlanetTile), typeof(PlanetTile), typeof(int?) });
		}

		private static int Postfix(int result, Caravan caravan) {
			if (ViltrumiteCaravanFlightUtility.CanCaravanFly(caravan)) {
				return ViltrumiteCaravanFlightUtility.FlyingCaravanTicksPerTile;
			}
			return result;
		}
	}

	//Viltrumite and Sensitive Inner Ears Compatibility Patch//
	[HarmonyPatch]
	public static class ViltrumiteEMPDamage_Patch {
		private static MethodBase TargetMethod() {
			return AccessTools.Method(typeof(DamageWorker), "Apply");
		}
		/// <summary>
		/// Only one equilibrium condition is added per hit, checked in the order legendary, Argall,
		/// elite. The plain disruption is added only when none of those genes is active. Every path
		/// returns true, so the EMP damage itself still applies.
		/// </summary>
		private static bool Prefix(DamageInfo dinfo, Thing victim) {
			Pawn victimPawn = victim as Pawn;
			if (victimPawn != null && victimPawn.genes != null) {
				if (dinfo.Def == DamageDefOf.EMP) {
					//If they've all got Viltrumite Genes...//
					if (victimPawn.genes.HasActiveGene(Definitions.LegendaryViltrumiteEquilibrium)) {
						victimPawn.health.AddHediff(Definitions.V_InnerEarDisruptedLegendary);

						return true; // Continue even if they have Sensitive Inner Ears//
					} else {
						if (victimPawn.genes.HasActiveGene(Definitions.BloodOfArgallEquilibrium)) {
							victimPawn.health.AddHediff(Definitions.V_InnerEarDisruptedArgall);

							return true; // Continue even if they have Sensitive Inner Ears//
						} else {
							if (victimPawn.genes.HasActiveGene(Definitions.EliteViltrumiteEquilibrium)) {
								victimPawn.health.AddHediff(Definitions.V_InnerEarDisruptedElite);

								return true; // Continue even if they have Sensitive Inner Ears//
							} else {
								//If they only have Sensitive Inner Ears//
								if (victimPawn.genes.HasActiveGene(Definitions.SensitiveInnerEars)) {
									victimPawn.health.AddHediff(Definitions.V_InnerEarDisrupted);
								}
							}
						}
					}
				}
			}

			// Continue with the original Receive Damage (EMP) functionality
			return true;
		}
	}

	//VFE Flight System Patch//
	[HarmonyPatch(typeof(Pawn_FlightTracker), nameof(Pawn_FlightTracker.Notify_JobStarted))]
	public static class FlightTrackerPatch {
		/// <summary>
		/// Lets the original run only when the tracker and job exist, the private pawn field holds
		/// a living pawn with a job tracker, and the private playing animation field is set;
		/// otherwise the original is skipped.
		/// </summary>
		public static bool Prefix(Pawn_FlightTracker __instance, Job job) {
			if (__instance == null || job == null) {
				return false;
			}

			Traverse traverse = Traverse.Create(__instance);

			Pawn pawn = traverse.Field("pawn").GetValue<Pawn>();
			if (pawn == null || pawn.Destroyed || pawn.jobs == null) {
				return false;
			}

			AnimationDef currentAnimation = traverse.Field("playing").GetValue<AnimationDef>();
			if (currentAnimation == null) {
				return false;
			}

			return true;
		}
	}
}
