/*
 * When the regeneration setting is on, scans every spawned pawn on every map once per interval. It
 * heals one injury per Viltrumite-gene pawn per scan: the first permanent injury if there is one,
 * otherwise the first missing internal part or listed face part. The next scan tick is saved, so
 * the schedule carries over a reload.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Viltrumites
{
    public class ViltrumiteRegenerationGameComponent : GameComponent
    {
        /// <summary>
        /// 2500 ticks is one in-game hour.
        /// </summary>
        private const int RegenerationIntervalTicks = 2500;

        private int nextRegenerationTick;

        public ViltrumiteRegenerationGameComponent(Game game) : base()
        {
        }

        public override void GameComponentTick()
        {
            if (Mod.Settings == null || !Mod.Settings.RegenerateOrgansAndScars)
            {
                return;
            }

            // nextRegenerationTick starts at 0, so the first scan runs on the first tick. While
            // the setting is off the schedule does not advance, so a scan runs at once when the
            // setting is turned back on.
            if (Find.TickManager.TicksGame < nextRegenerationTick)
            {
                return;
            }

            nextRegenerationTick = Find.TickManager.TicksGame + RegenerationIntervalTicks;

            foreach (Map map in Find.Maps)
            {
                IReadOnlyList<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
                for (int i = 0; i < pawns.Count; i++)
                {
                    TryRegenerate(pawns[i]);
                }
            }
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref nextRegenerationTick, nameof(nextRegenerationTick), 0);
        }

        private static void TryRegenerate(Pawn pawn)
        {
            if (pawn == null || pawn.Destroyed || pawn.Dead || pawn.health == null || pawn.health.hediffSet == null)
            {
                return;
            }

            if (!ViltrumiteUtility.HasAnyViltrumiteGene(pawn))
            {
                return;
            }

            // One injury per pass: scars first, then missing organs.
            if (TryRegenerateScar(pawn))
            {
                return;
            }

            TryRegenerateOrgan(pawn);
        }

        private static bool TryRegenerateScar(Pawn pawn)
        {
            // The whole permanent injury is removed rather than reduced, so a scar vanishes in one
            // pass.
            Hediff scar = pawn.health.hediffSet.hediffs.FirstOrDefault(IsRegenerableScar);
            if (scar == null)
            {
                return false;
            }

            pawn.health.RemoveHediff(scar);
            return true;
        }

        private static bool TryRegenerateOrgan(Pawn pawn)
        {
            // Conquest pawns still lose scars, but never regrow parts.
            if (ViltrumiteDebugActions.IsConquestPawn(pawn))
            {
                return false;
            }

            // Removing a MissingBodyPart hediff restores that part; only the first match in hediff
            // order is healed per pass.
            Hediff organ = pawn.health.hediffSet.hediffs.FirstOrDefault(hediff =>
                hediff.def == HediffDefOf.MissingBodyPart && IsRegenerableOrgan(hediff.Part));
            if (organ == null)
            {
                return false;
            }

            pawn.health.RemoveHediff(organ);
            return true;
        }

        private static bool IsRegenerableScar(Hediff hediff)
        {
            return hediff is Hediff_Injury injury && injury.IsPermanent();
        }

        private static bool IsRegenerableOrgan(BodyPartRecord part)
        {
            if (part == null || part.def == null)
            {
                return false;
            }

            // Any internal part qualifies whatever its type. External parts qualify only if their
            // def is one of the five names below, so limbs never regrow here.
            if (part.depth == BodyPartDepth.Inside)
            {
                return true;
            }

            switch (part.def.defName)
            {
                case "Eye":
                case "Ear":
                case "Nose":
                case "Jaw":
                case "Tongue":
                    return true;
                default:
                    return false;
            }
        }
    }
}
