/*
 * Generates a warning quest when the ImperioViltrumita faction exists and is hostile to the
 * player, gives it a countdown part set 840000 ticks ahead, and shows a warning letter. A Harmony
 * postfix on Quest.QuestTick then drives the quest. Once the arrival tick passes, it flags the
 * countdown as started and begins the arrival. It plays a spawn sound once that sound's tick is
 * set and reached. If a tracker part holds a pawn, it ends the quest when that pawn dies, is
 * securely imprisoned or leaves. A second postfix draws a journal button that reopens the letter.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.QuestGen;
using UnityEngine;
using Verse;
using Verse.AI.Group;
using Verse.Grammar;
using HarmonyLib;

namespace Viltrumites
{
    public class QuestNode_Root_ViltrumiteConquestWarning : QuestNode
    {
        /// <summary>
        /// Passes only with a player home map and a hostile faction; the null-conditional on
        /// FactionManager turns a missing manager into a null faction, so the test returns false
        /// rather than throwing.
        /// </summary>
        protected override bool TestRunInt(Slate slate)
        {
            Faction viltrumites = Find.FactionManager?.FirstFactionOfDef(Definitions.ImperioViltrumita);
            return Find.AnyPlayerHomeMap != null && viltrumites != null && Faction.OfPlayer != null && viltrumites.HostileTo(Faction.OfPlayer);
        }

        protected override void RunInt()
        {
            Map map = Find.AnyPlayerHomeMap;
            Faction viltrumites = Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita);
            // The test conditions are checked again here; if any fails, the quest is left with no
            // countdown part and no letter.
            if (map == null || viltrumites == null || Faction.OfPlayer == null || !viltrumites.HostileTo(Faction.OfPlayer))
            {
                return;
            }

            // QuestGen holds the quest under construction in its static field quest; Traverse
            // reads it so parts and text can be set on it directly.
            Quest quest = Traverse.Create(typeof(QuestGen)).Field("quest").GetValue<Quest>();
            string questName = ViltrumiteConquestQuestUtility.NormalizeQuestText("ViltrumiteConquest.QuestName".Translate());
            string questDescription = ViltrumiteConquestQuestUtility.NormalizeQuestText("ViltrumiteConquest.QuestDescription".Translate());

            // The same normalized strings go both into QuestGen's grammar rules and straight onto
            // the quest's name and description fields.
            QuestGen.AddQuestNameRules(new List<Rule> { new Rule_String("questName", questName) });
            QuestGen.AddQuestDescriptionRules(new List<Rule> { new Rule_String("questDescription", questDescription) });
            quest.name = questName;
            quest.description = questDescription;
            quest.hidden = false;
            quest.hiddenInUI = false;
            // Accepted at generation and unhidden, so it shows in the journal without the player
            // accepting it.
            quest.SetInitiallyAccepted();

            QuestPart_ViltrumiteConquestCountdown countdown = new QuestPart_ViltrumiteConquestCountdown();
            // arrivalTick is absolute game time: 840000 ticks after now, which at 60000 ticks per
            // day is 14 days; the tick patch compares TicksGame against it.
            countdown.arrivalTick = Find.TickManager.TicksGame + ViltrumiteConquestQuestUtility.ArrivalTicks;
            quest.AddPart(countdown);

            ViltrumiteConquestQuestUtility.ShowWarningLetter(quest, map, viltrumites, false, true);
        }
    }

    /// <summary>
    /// Never opens itself on arrival and offers only Close and Postpone, so it carries information
    /// and no decision.
    /// </summary>
    public class ChoiceLetter_ViltrumiteConquest : ChoiceLetter
    {
        public override bool ShouldAutomaticallyOpenLetter => false;

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                return new List<DiaOption> { Option_Close, Option_Postpone };
            }
        }
    }

    public class QuestPart_ViltrumiteConquestCountdown : QuestPart
    {
        public int arrivalTick;
        /// <summary>
        /// spawnSoundTick stays 0 until set elsewhere; the tick patch treats 0 as no sound
        /// scheduled. The two flags persist through ExposeData so that neither event repeats after
        /// a load.
        /// </summary>
        public int spawnSoundTick;
        public bool started;
        public bool spawnSoundPlayed;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref arrivalTick, "arrivalTick", 0);
            Scribe_Values.Look(ref spawnSoundTick, "spawnSoundTick", 0);
            Scribe_Values.Look(ref started, "started", false);
            Scribe_Values.Look(ref spawnSoundPlayed, "spawnSoundPlayed", false);
        }
    }

    [HarmonyPatch(typeof(Quest), "QuestTick")]
    public static class ConquestWarningQuestTickPatch
    {
        /// <summary>
        /// Runs after every QuestTick of every quest, so quests that fail IsConquestQuest and ended
        /// quests return at once.
        /// </summary>
        public static void Postfix(Quest __instance)
        {
            if (!ViltrumiteConquestQuestUtility.IsConquestQuest(__instance) || __instance.Historical)
            {
                return;
            }

            QuestPart_ViltrumiteConquestCountdown countdown = __instance.GetFirstPartOfType<QuestPart_ViltrumiteConquestCountdown>();
            // The started flag makes arrival fire once: TicksGame stays at or past arrivalTick on
            // every later tick. For example, with arrivalTick 900000, the first tick at 900000
            // sets started and begins the arrival, and later ticks skip it.
            if (countdown != null && !countdown.started && Find.TickManager.TicksGame >= countdown.arrivalTick)
            {
                countdown.started = true;
                ViltrumiteConquestQuestUtility.BeginConquestArrival(__instance);
            }

            // The sound needs started, a positive spawnSoundTick and that tick reached;
            // spawnSoundPlayed then blocks repeats.
            if (countdown != null && countdown.started && !countdown.spawnSoundPlayed && countdown.spawnSoundTick > 0 && Find.TickManager.TicksGame >= countdown.spawnSoundTick)
            {
                countdown.spawnSoundPlayed = true;
                ViltrumiteConquestQuestUtility.PlaySpawnSound();
            }

            QuestPart_ViltrumiteUltimatumTracker tracker = __instance.GetFirstPartOfType<QuestPart_ViltrumiteUltimatumTracker>();
            if (tracker == null || tracker.resolved || tracker.trackedPawn == null)
            {
                return;
            }

            // Order matters: a dead pawn is despawned, so checking death after the map test
            // would report a killed warrior as escaped. Each branch sets resolved before ending,
            // so later ticks stop here.
            if (tracker.trackedPawn.Dead)
            {
                tracker.resolved = true;
                ViltrumiteConquestQuestUtility.SetQuestDescription(__instance, tracker.defeatedDescription);
                ViltrumiteConquestQuestUtility.EndQuestSafely(__instance, QuestEndOutcome.Success);
                return;
            }

            // A prisoner held securely by the player counts as defeated, the same as death.
            if (tracker.trackedPawn.guest != null && tracker.trackedPawn.guest.IsPrisoner && tracker.trackedPawn.guest.HostFaction == Faction.OfPlayer && tracker.trackedPawn.guest.PrisonerIsSecure)
            {
                tracker.resolved = true;
                ViltrumiteConquestQuestUtility.SetQuestDescription(__instance, tracker.defeatedDescription);
                ViltrumiteConquestQuestUtility.EndQuestSafely(__instance, QuestEndOutcome.Success);
                return;
            }

            // A pawn no longer held on trackedMap, spawned or carried, counts as escaped; one
            // carried on that map, as to a prison bed, does not. This still ends with Success,
            // only with the escaped description.
            if (tracker.trackedPawn.MapHeld != tracker.trackedMap)
            {
                tracker.resolved = true;
                ViltrumiteConquestQuestUtility.SetQuestDescription(__instance, tracker.escapedDescription);
                ViltrumiteConquestQuestUtility.EndQuestSafely(__instance, QuestEndOutcome.Success);
            }
        }
    }

    [HarmonyPatch(typeof(MainTabWindow_Quests), "DoSelectedQuestInfo")]
    public static class ConquestWarningQuestJournalButtonPatch
    {
        /// <summary>
        /// Resolved once by reflection from the window's selected field; if the field is not found,
        /// quest is null below.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SelectedQuestField = AccessTools.Field(typeof(MainTabWindow_Quests), "selected");

        public static void Postfix(MainTabWindow_Quests __instance, Rect rect)
        {
            Quest quest = SelectedQuestField != null ? SelectedQuestField.GetValue(__instance) as Quest : null;
            if (!ViltrumiteConquestQuestUtility.IsConquestQuest(quest) || quest.Historical)
            {
                return;
            }

            // Drawn 8 pixels in from the left and 38 up from the bottom of the info rect, 160 by
            // 30, on every frame a live conquest quest is selected; a click reopens the warning
            // letter.
            Rect buttonRect = new Rect(rect.x + 8f, rect.yMax - 38f, 160f, 30f);
            if (Widgets.ButtonText(buttonRect, "ViltrumiteQuest.ViewLetter".Translate()))
            {
                Faction viltrumites = Find.FactionManager?.FirstFactionOfDef(Definitions.ImperioViltrumita);
                ViltrumiteConquestQuestUtility.ShowWarningLetter(quest, Find.AnyPlayerHomeMap, viltrumites, true, false);
            }
        }
    }
}
