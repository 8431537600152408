/*
 * Runs a tribute demand from the ImperioViltrumita faction as a quest. The root node builds the
 * quest with a 600000-tick delay part and files a choice letter. The letter offers to pay 1000
 * silver from its map, refuse, bluff at even odds, or postpone. Refusing, a failed bluff, or a
 * Quest.End prefix for quests that end unhandled and without Success, as when the delay runs out
 * with no answer, all call BeginWarningRaid, which spawns one hostile pawn and records it in a
 * tracker part. A QuestTick postfix then ends the quest when that pawn dies, is securely
 * imprisoned or leaves its map. A static set of handled quest ids keeps one quest from raising
 * two raids.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using RimWorld.Planet;
using RimWorld.QuestGen;
using Verse;
using Verse.AI.Group;
using Verse.Grammar;
using HarmonyLib;

namespace Viltrumites
{
    public static class ViltrumiteUltimatumQuestUtility
    {
        /// <summary>
        /// Ids of ultimatum quests already answered or already turned into a raid. It is static and
        /// written by no ExposeData, so it starts empty after loading a save and keeps ids from any
        /// game loaded in the same session.
        /// </summary>
        private static readonly HashSet<int> HandledQuestIds = new HashSet<int>();

        /// <summary>
        /// The script is looked up without logging if absent, then generated at 100 threat points;
        /// only a missing def or a null quest produces a message.
        /// </summary>
        public static void GenerateFromDebug()
        {
            QuestScriptDef questDef = DefDatabase<QuestScriptDef>.GetNamedSilentFail("Viltrumite_Ultimatum");
            if (questDef == null)
            {
                Messages.Message("ViltrumiteUltimatum.MissingQuestDef".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            Quest quest = QuestUtility.GenerateQuestAndMakeAvailable(questDef, 100f);
            if (quest != null)
            {
                return;
            }

            Messages.Message("ViltrumiteUltimatum.GenerateFailed".Translate(), MessageTypeDefOf.RejectInput, false);
        }

        public static bool IsUltimatumQuest(Quest quest)
        {
            // Matches by the root script's defName, so every quest generated from
            // Viltrumite_Ultimatum counts, whatever its name.
            return quest != null && quest.root != null && quest.root.defName == "Viltrumite_Ultimatum";
        }

        public static bool IsHandled(Quest quest)
        {
            return quest != null && HandledQuestIds.Contains(quest.id);
        }

        public static void MarkHandled(Quest quest)
        {
            if (quest != null)
            {
                HandledQuestIds.Add(quest.id);
            }
        }

        /// <summary>
        /// Null and already historical quests are skipped, so the tick checks and letter actions
        /// that call this cannot end a quest twice. Every caller passing Success is ignored by
        /// UltimatumQuestEndPatch, whose prefix returns on that outcome.
        /// </summary>
        public static void EndQuestSafely(Quest quest, QuestEndOutcome outcome)
        {
            if (quest != null && !quest.Historical)
            {
                quest.End(outcome, true, true);
            }
        }

        /// <summary>
        /// A null or empty description leaves the current one in place.
        /// </summary>
        public static void SetQuestDescription(Quest quest, string description)
        {
            if (quest != null && !description.NullOrEmpty())
            {
                quest.description = ViltrumiteConquestQuestUtility.NormalizeQuestText(description);
            }
        }

        /// <summary>
        /// The active description is set before spawning. If spawning fails, the quest ends with
        /// Unknown outcome and no tracker is made. Every caller marks the quest handled first, so
        /// the End prefix does not answer that Unknown ending with a second raid. On success, an
        /// existing tracker is reused and reset to unresolved, otherwise one is added.
        /// </summary>
        public static void BeginWarningRaid(Quest quest, string letterLabel, string letterText, string activeDescription, string defeatedDescription, string escapedDescription)
        {
            if (quest == null || quest.Historical)
            {
                return;
            }

            SetQuestDescription(quest, activeDescription);
            Pawn pawn = SpawnWarningRaid(letterLabel, letterText);
            if (pawn == null)
            {
                EndQuestSafely(quest, QuestEndOutcome.Unknown);
                return;
            }

            QuestPart_ViltrumiteUltimatumTracker tracker = quest.GetFirstPartOfType<QuestPart_ViltrumiteUltimatumTracker>();
            if (tracker == null)
            {
                tracker = new QuestPart_ViltrumiteUltimatumTracker();
                quest.AddPart(tracker);
            }

            tracker.trackedPawn = pawn;
            // trackedMap comes from the spawned pawn itself, so the escape check compares against
            // the map it actually arrived on.
            tracker.trackedMap = pawn.Map;
            tracker.defeatedDescription = ViltrumiteConquestQuestUtility.NormalizeQuestText(defeatedDescription);
            tracker.escapedDescription = ViltrumiteConquestQuestUtility.NormalizeQuestText(escapedDescription);
            tracker.resolved = false;
        }

        /// <summary>
        /// An unresolved letter for the same quest already in the stack is reused, and opened if
        /// asked, rather than duplicated. Otherwise, a new letter is built and then filed and
        /// opened according to the two flags. The root node passes false and true, so the new
        /// letter only waits in the stack.
        /// </summary>
        public static void ShowUltimatumLetter(Quest quest, Map map, Faction faction, int silverDemand, bool openImmediately = true, bool addToLetterStack = true)
        {
            if (!IsUltimatumQuest(quest) || quest.Historical)
            {
                return;
            }

            ChoiceLetter_ViltrumiteUltimatum existing = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_ViltrumiteUltimatum>().FirstOrDefault(l => !l.resolved && l.quest == quest);
            if (existing != null)
            {
                if (openImmediately)
                {
                    existing.OpenLetter();
                }
                return;
            }

            ChoiceLetter_ViltrumiteUltimatum letter = CreateUltimatumLetter(quest, map, faction, silverDemand);
            if (addToLetterStack)
            {
                Find.LetterStack.ReceiveLetter(letter);
            }

            if (openImmediately)
            {
                letter.OpenLetter();
            }
        }

        /// <summary>
        /// A null map falls back to any player home map and a null faction to the first
        /// ImperioViltrumita faction. The def falls back to PositiveEvent when
        /// ViltrumiteChoiceLetter is not defined. silverDemand is both formatted into the text and
        /// stored for the Pay option.
        /// </summary>
        private static ChoiceLetter_ViltrumiteUltimatum CreateUltimatumLetter(Quest quest, Map map, Faction faction, int silverDemand)
        {
            if (map == null)
            {
                map = Find.AnyPlayerHomeMap;
            }
            if (faction == null && Find.FactionManager != null)
            {
                faction = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            }

            ChoiceLetter_ViltrumiteUltimatum letter = new ChoiceLetter_ViltrumiteUltimatum();
            letter.def = DefDatabase<LetterDef>.GetNamedSilentFail("ViltrumiteChoiceLetter") ?? LetterDefOf.PositiveEvent;
            string label = ViltrumiteConquestQuestUtility.NormalizeQuestText("ViltrumiteUltimatum.WarningLetterTitle".Translate());
            letter.title = label;
            letter.Label = label;
            letter.Text = ViltrumiteConquestQuestUtility.NormalizeQuestText("ViltrumiteUltimatum.WarningLetterText".Translate(silverDemand));
            letter.relatedFaction = faction;
            if (map != null)
            {
                // Look targets are set only when a map was found, pointing at the map's center.
                letter.lookTargets = new TargetInfo(map.Center, map);
            }
            letter.quest = quest;
            letter.map = map;
            letter.faction = faction;
            letter.silverDemand = silverDemand;
            return letter;
        }

        /// <summary>
        /// Sums stackCount over every silver thing the map's lister records, or returns 0 for a
        /// null map; for example, stacks of 600 and 500 give 1100.
        /// </summary>
        public static int CountSilver(Map map)
        {
            if (map == null)
            {
                return 0;
            }

            int total = 0;
            List<Thing> things = map.listerThings.ThingsOfDef(ThingDefOf.Silver);
            for (int i = 0; i < things.Count; i++)
            {
                total += things[i].stackCount;
            }
            return total;
        }

        /// <summary>
        /// The total is checked first, so a shortfall removes nothing and returns false.
        /// </summary>
        public static bool ConsumeSilver(Map map, int amount)
        {
            if (map == null || CountSilver(map) < amount)
            {
                return false;
            }

            int remaining = amount;
            // Copied because destroying a thing removes it from the lister, which would shift the
            // list while it is being walked.
            List<Thing> things = new List<Thing>(map.listerThings.ThingsOfDef(ThingDefOf.Silver));
            for (int i = 0; i < things.Count && remaining > 0; i++)
            {
                Thing thing = things[i];
                int take = Mathf.Min(remaining, thing.stackCount);
                // Whole stacks are destroyed and only the last stack is split. For example, taking
                // 1000 from stacks of 600 and 500 destroys the 600 stack, leaving 400 to take. It
                // then splits 400 off the 500 stack, which keeps 100.
                if (take >= thing.stackCount)
                {
                    remaining -= thing.stackCount;
                    thing.Destroy(DestroyMode.Vanish);
                    continue;
                }

                thing.SplitOff(take).Destroy(DestroyMode.Vanish);
                remaining -= take;
            }

            return remaining <= 0;
        }

        /// <summary>
        /// Always targets any player home map, not the letter's map. It returns null, and sends no
        /// letter, when the map, faction or pawn kind is missing or generation fails.
        /// </summary>
        public static Pawn SpawnWarningRaid(string letterLabel, string letterText)
        {
            Map map = Find.AnyPlayerHomeMap;
            Faction viltrumites = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            if (map == null || viltrumites == null)
            {
                return null;
            }

            if (Faction.OfPlayer != null)
            {
                // Goodwill is shifted by the amount GoodwillToMakeHostile returns for the player
                // before the pawn arrives.
                int goodwillPenalty = viltrumites.GoodwillToMakeHostile(Faction.OfPlayer);
                viltrumites.TryAffectGoodwillWith(Faction.OfPlayer, goodwillPenalty);
            }

            PawnKindDef pawnKind = DefDatabase<PawnKindDef>.GetNamedSilentFail("ViltrumiteEmpire_Weak");
            if (pawnKind == null)
            {
                Log.Error("Viltrumites: missing ViltrumiteEmpire_Weak for ultimatum raid.");
                return null;
            }

            // One pawn is generated: forced new, not downed, with no pregnancy, for the faction at
            // the map's tile.
            PawnGenerationRequest request = new PawnGenerationRequest(
                pawnKind,
                viltrumites,
                PawnGenerationContext.NonPlayer,
                map.Tile,
                forceGenerateNewPawn: true,
                allowDowned: false,
                canGeneratePawnRelations: true,
                mustBeCapableOfViolence: false,
                colonistRelationChanceFactor: 1f,
                forceAddFreeWarmLayerIfNeeded: false,
                allowGay: true,
                allowPregnant: false,
                allowFood: true,
                allowAddictions: true
            );
            Pawn pawn = PawnGenerator.GeneratePawn(request);
            if (pawn == null)
            {
                Log.Error("Viltrumites: failed to generate ultimatum raid pawn.");
                return null;
            }

            // Tries an ordinary hostile entry cell, with the hostile road-edge chance; if none is
            // found, any random edge cell is used.
            if (!RCellFinder.TryFindRandomPawnEntryCell(out IntVec3 spawnCell, map, CellFinder.EdgeRoadChance_Hostile))
            {
                spawnCell = CellFinder.RandomEdgeCell(map);
            }

            GenSpawn.Spawn(pawn, spawnCell, map);
            // A new lord with an assault-colony job makes the single pawn attack. The ThreatSmall
            // letter targets the pawn, so the player can jump to it.
            LordMaker.MakeNewLord(viltrumites, new LordJob_AssaultColony(viltrumites, true, true, false, true, false, false, false), map, new Pawn[] { pawn });
            Find.LetterStack.ReceiveLetter(letterLabel, letterText, LetterDefOf.ThreatSmall, pawn);

            return pawn;
        }
    }

    public class QuestNode_Root_ViltrumiteUltimatum : QuestNode
    {
        /// <summary>
        /// The tribute asked, also the amount the Pay option checks and removes.
        /// </summary>
        public const int SilverDemand = 1000;
        /// <summary>
        /// 600000 ticks, 10 days at 60000 per day, used as the delay part's length.
        /// </summary>
        private const int ExpireTicks = 600000;

        /// <summary>
        /// Unlike the conquest warning, this needs only the faction to exist, not to be hostile.
        /// </summary>
        protected override bool TestRunInt(Slate slate)
        {
            return Find.AnyPlayerHomeMap != null && Find.FactionManager != null && Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita) != null;
        }

        protected override void RunInt()
        {
            Map map = Find.AnyPlayerHomeMap;
            Faction viltrumites = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            if (map == null || viltrumites == null)
            {
                return;
            }

            Quest quest = Traverse.Create(typeof(QuestGen)).Field("quest").GetValue<Quest>();
            string questName = ViltrumiteConquestQuestUtility.NormalizeQuestText("ViltrumiteUltimatum.QuestName".Translate());
            string questDescription = ViltrumiteConquestQuestUtility.NormalizeQuestText("ViltrumiteUltimatum.QuestDescription".Translate());

            QuestGen.AddQuestNameRules(new List<Rule> { new Rule_String("questName", questName) });
            QuestGen.AddQuestDescriptionRules(new List<Rule> { new Rule_String("questDescription", questDescription) });
            quest.name = questName;
            quest.description = questDescription;
            quest.hidden = false;
            quest.hiddenInUI = false;
            quest.SetInitiallyAccepted();

            // Gives the quest its visible expiry countdown, tooltip and inspect text, flagged as
            // bad.
            QuestPart_Delay delay = new QuestPart_Delay();
            delay.delayTicks = ExpireTicks;
            delay.expiryInfoPart = "ViltrumiteUltimatum.ExpiryInfo".Translate();
            delay.expiryInfoPartTip = "ViltrumiteUltimatum.ExpiryInfoTip".Translate();
            delay.inspectString = "ViltrumiteUltimatum.InspectString".Translate();
            delay.isBad = true;
            string expiredSignal = QuestGen.GenerateNewSignal("UltimatumExpired");
            delay.outSignalsCompleted.Add(expiredSignal);
            quest.AddPart(delay);
            // With no answer by then, the quest fails and the End prefix sends the no-response raid.
            quest.AddPart(new QuestPart_QuestEnd { inSignal = expiredSignal, outcome = QuestEndOutcome.Fail });

            ViltrumiteUltimatumQuestUtility.ShowUltimatumLetter(quest, map, viltrumites, SilverDemand, false, true);
        }
    }

    public class ChoiceLetter_ViltrumiteUltimatum : ChoiceLetter
    {
        public Map map;
        public Faction faction;
        public int silverDemand;
        public bool resolved;

        public override bool ShouldAutomaticallyOpenLetter => false;

        /// <summary>
        /// Rebuilt each time the dialog asks, so Pay reflects the silver present now: it is
        /// disabled with a reason when the map is null or holds less than silverDemand. A resolved
        /// letter, or one whose quest is gone or ended, offers only Close.
        /// </summary>
        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                List<DiaOption> result = new List<DiaOption>();

                if (resolved || quest == null || quest.Historical)
                {
                    result.Add(Option_Close);
                    return result;
                }

                DiaOption pay = new DiaOption("ViltrumiteUltimatum.Pay".Translate(silverDemand));
                pay.resolveTree = true;
                if (map == null || ViltrumiteUltimatumQuestUtility.CountSilver(map) < silverDemand)
                {
                    pay.Disable("ViltrumiteUltimatum.NotEnoughSilver".Translate());
                }
                else
                {
                    // The state is checked again on click, as it may differ from when the options
                    // were built. Silver is taken before anything is marked, so a failed consume
                    // leaves the demand open. After payment, the quest is marked handled,
                    // described, has its letter removed, is ended with Success and gets a
                    // confirmation letter.
                    pay.action = () =>
                    {
                        if (resolved || quest == null || quest.Historical)
                        {
                            return;
                        }

                        if (!ViltrumiteUltimatumQuestUtility.ConsumeSilver(map, silverDemand))
                        {
                            Messages.Message("ViltrumiteUltimatum.ConsumeSilverFailed".Translate(), MessageTypeDefOf.RejectInput, false);
                            return;
                        }

                        ViltrumiteUltimatumQuestUtility.MarkHandled(quest);
                        ViltrumiteUltimatumQuestUtility.SetQuestDescription(quest, "ViltrumiteUltimatum.SubmittedDescription".Translate());
                        ResolveLetter();
                        ViltrumiteUltimatumQuestUtility.EndQuestSafely(quest, QuestEndOutcome.Success);
                        Find.LetterStack.ReceiveLetter(
                            "ViltrumiteUltimatum.TributeAcceptedLabel".Translate(),
                            "ViltrumiteUltimatum.TributeAcceptedText".Translate(),
                            LetterDefOf.PositiveEvent
                        );
                    };
                }
                result.Add(pay);

                DiaOption refuse = new DiaOption("ViltrumiteUltimatum.Reject".Translate());
                refuse.resolveTree = true;
                // Marking handled and removing the letter come before the raid. If spawning then
                // fails and ends the quest with Unknown, the End prefix finds the id handled and
                // raises no second raid.
                refuse.action = () =>
                {
                    if (resolved || quest == null || quest.Historical)
                    {
                        return;
                    }

                    ViltrumiteUltimatumQuestUtility.MarkHandled(quest);
                    ResolveLetter();
                    ViltrumiteUltimatumQuestUtility.BeginWarningRaid(
                        quest,
                        "ViltrumiteUltimatum.ReprisalLabel".Translate(),
                        "ViltrumiteUltimatum.ReprisalText".Translate(),
                        "ViltrumiteUltimatum.ReprisalActiveDescription".Translate(),
                        "ViltrumiteUltimatum.ReprisalDefeatedDescription".Translate(),
                        "ViltrumiteUltimatum.ReprisalEscapedDescription".Translate()
                    );
                };
                result.Add(refuse);

                DiaOption bluff = new DiaOption("ViltrumiteUltimatum.Deceive".Translate());
                bluff.resolveTree = true;
                bluff.action = () =>
                {
                    if (resolved || quest == null || quest.Historical)
                    {
                        return;
                    }

                    ViltrumiteUltimatumQuestUtility.MarkHandled(quest);
                    ResolveLetter();

                    // Succeeds half the time. Success ends the quest with Success after a positive
                    // letter. Failure sends the same one-pawn raid with bluff-specific texts.
                    if (Rand.Chance(0.5f))
                    {
                        ViltrumiteUltimatumQuestUtility.SetQuestDescription(quest, "ViltrumiteUltimatum.DeceiveSuccessDescription".Translate());
                        Find.LetterStack.ReceiveLetter(
                            "ViltrumiteUltimatum.DeceiveSuccessLabel".Translate(),
                            "ViltrumiteUltimatum.DeceiveSuccessText".Translate(),
                            LetterDefOf.PositiveEvent
                        );
                        ViltrumiteUltimatumQuestUtility.EndQuestSafely(quest, QuestEndOutcome.Success);
                    }
                    else
                    {
                        ViltrumiteUltimatumQuestUtility.BeginWarningRaid(
                            quest,
                            "ViltrumiteUltimatum.DeceiveFailedLabel".Translate(),
                            "ViltrumiteUltimatum.DeceiveFailedText".Translate(),
                            "ViltrumiteUltimatum.DeceiveFailedActiveDescription".Translate(),
                            "ViltrumiteUltimatum.DeceiveFailedDefeatedDescription".Translate(),
                            "ViltrumiteUltimatum.DeceiveFailedEscapedDescription".Translate()
                        );
                    }
                };
                result.Add(bluff);

                // Postpone takes no decision and leaves the letter for later.
                result.Add(Option_Postpone);
                return result;
            }
        }

        /// <summary>
        /// map and faction are saved as references so they reattach to the loaded objects; resolved
        /// keeps a finished letter to Close only after a load.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref map, "map");
            Scribe_References.Look(ref faction, "faction");
            Scribe_Values.Look(ref silverDemand, "silverDemand", 0);
            Scribe_Values.Look(ref resolved, "resolved", false);
        }

        /// <summary>
        /// resolved is set before removal, so the same letter object offers only Close if it is
        /// shown again.
        /// </summary>
        private void ResolveLetter()
        {
            resolved = true;
            Find.LetterStack.RemoveLetter(this);
        }
    }

    [HarmonyPatch(typeof(Quest), "End")]
    public static class UltimatumQuestEndPatch
    {
        /// <summary>
        /// Runs before every Quest.End. The raid is skipped when the quest is handled or ends
        /// with Success. The id is marked before BeginWarningRaid, so a
        /// nested End from its failure path returns here at once.
        /// </summary>
        public static void Prefix(Quest __instance, QuestEndOutcome outcome)
        {
            if (__instance == null || __instance.root == null || __instance.root.defName != "Viltrumite_Ultimatum")
            {
                return;
            }

            if (ViltrumiteUltimatumQuestUtility.IsHandled(__instance) || outcome == QuestEndOutcome.Success)
            {
                return;
            }

            ViltrumiteUltimatumQuestUtility.MarkHandled(__instance);
            ViltrumiteUltimatumQuestUtility.BeginWarningRaid(
                __instance,
                "ViltrumiteUltimatum.NoResponseLabel".Translate(),
                "ViltrumiteUltimatum.NoResponseText".Translate(),
                "ViltrumiteUltimatum.NoResponseActiveDescription".Translate(),
                "ViltrumiteUltimatum.NoResponseDefeatedDescription".Translate(),
                "ViltrumiteUltimatum.NoResponseEscapedDescription".Translate()
            );
        }
    }

    /// <summary>
    /// Links the quest to its raid pawn and map. Both descriptions are stored already normalized,
    /// and resolved stops the tick patch after the first outcome.
    /// </summary>
    public class QuestPart_ViltrumiteUltimatumTracker : QuestPart
    {
        public Pawn trackedPawn;
        public Map trackedMap;
        public string defeatedDescription;
        public string escapedDescription;
        public bool resolved;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref trackedPawn, "trackedPawn");
            Scribe_References.Look(ref trackedMap, "trackedMap");
            Scribe_Values.Look(ref defeatedDescription, "defeatedDescription", null);
            Scribe_Values.Look(ref escapedDescription, "escapedDescription", null);
            Scribe_Values.Look(ref resolved, "resolved", false);
        }
    }

    [HarmonyPatch(typeof(Quest), "QuestTick")]
    public static class UltimatumQuestTickPatch
    {
        /// <summary>
        /// Same ordered checks as the conquest tick patch, death before the map test. All three
        /// outcomes end with Success, and only the description differs.
        /// </summary>
        public static void Postfix(Quest __instance)
        {
            if (!ViltrumiteUltimatumQuestUtility.IsUltimatumQuest(__instance) || __instance.Historical)
            {
                return;
            }

            QuestPart_ViltrumiteUltimatumTracker tracker = __instance.GetFirstPartOfType<QuestPart_ViltrumiteUltimatumTracker>();
            if (tracker == null || tracker.resolved || tracker.trackedPawn == null)
            {
                return;
            }

            if (tracker.trackedPawn.Dead)
            {
                tracker.resolved = true;
                ViltrumiteUltimatumQuestUtility.SetQuestDescription(__instance, tracker.defeatedDescription);
                ViltrumiteUltimatumQuestUtility.EndQuestSafely(__instance, QuestEndOutcome.Success);
                return;
            }

            if (tracker.trackedPawn.guest != null && tracker.trackedPawn.guest.IsPrisoner && tracker.trackedPawn.guest.HostFaction == Faction.OfPlayer && tracker.trackedPawn.guest.PrisonerIsSecure)
            {
                tracker.resolved = true;
                ViltrumiteUltimatumQuestUtility.SetQuestDescription(__instance, tracker.defeatedDescription);
                ViltrumiteUltimatumQuestUtility.EndQuestSafely(__instance, QuestEndOutcome.Success);
                return;
            }

            // A pawn leaving by the map edge or carried off it is no longer held on trackedMap
            // and lands here with the escaped description.
            if (tracker.trackedPawn.MapHeld != tracker.trackedMap)
            {
                tracker.resolved = true;
                ViltrumiteUltimatumQuestUtility.SetQuestDescription(__instance, tracker.escapedDescription);
                ViltrumiteUltimatumQuestUtility.EndQuestSafely(__instance, QuestEndOutcome.Success);
            }
        }
    }
}
