/*
 * Drives the key steps of the conquest storyline for quests whose root is
 * Viltrumite_ConquestWarning. A debug entry point generates the quest only when the faction exists
 * and is hostile. ShowWarningLetter shows a choice letter for the quest, reusing one already in
 * the letter stack. BeginConquestArrival spawns the enemy champion at a home map edge with an
 * assault lord and fills in the quest's tracker part and the countdown part's sound tick. Failures
 * end the quest through EndQuestSafely, and player-facing text passes through NormalizeQuestText.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;
using Verse.Sound;

namespace Viltrumites;

public static class ViltrumiteConquestQuestUtility
{
    public const int ArrivalTicks = 840000;
    /// <summary>
    /// Delay between the champion's spawn and its spawn sound; BeginConquestArrival adds it to the
    /// current tick, so an arrival at tick 1000 stores 1060.
    /// </summary>
    public const int SpawnSoundDelayTicks = 60;

    /// <summary>
    /// Each failure shows a rejection message and stops: first a missing quest script, then a
    /// missing or non-hostile faction, then a generation that returns null. The quest is generated
    /// with 100 points.
    /// </summary>
    public static void GenerateFromDebug()
    {
        var questScript = DefDatabase<QuestScriptDef>.GetNamedSilentFail("Viltrumite_ConquestWarning");
        if (questScript == null)
        {
            Messages.Message("ViltrumiteConquest.MissingQuestDef".Translate(), MessageTypeDefOf.RejectInput, false);
            return;
        }

        var viltrumites = Find.FactionManager != null ? Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita) : null;
        if (viltrumites == null || Faction.OfPlayer == null || !viltrumites.HostileTo(Faction.OfPlayer))
        {
            Messages.Message("ViltrumiteConquest.RequireHostile".Translate(), MessageTypeDefOf.RejectInput, false);
            return;
        }

        var quest = QuestUtility.GenerateQuestAndMakeAvailable(questScript, 100f);
        if (quest == null)
        {
            Messages.Message("ViltrumiteConquest.GenerateFailed".Translate(), MessageTypeDefOf.RejectInput, false);
        }
    }

    public static bool IsConquestQuest(Quest quest)
    {
        return quest != null && quest.root != null && quest.root.defName == "Viltrumite_ConquestWarning";
    }

    public static string NormalizeQuestText(string text)
    {
        // Turns the literal [LF] token in translated strings into line breaks; null stays null.
        return text?.Replace("[LF]", "\n");
    }

    public static void ShowWarningLetter(Quest quest, Map map, Faction faction, bool openImmediately = true, bool addToLetterStack = true)
    {
        if (!IsConquestQuest(quest) || quest.Historical)
        {
            return;
        }

        // Finding the letter by quest keeps repeated calls from stacking duplicate warnings; an
        // existing letter is only reopened, or left alone when openImmediately is false.
        var existing = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_ViltrumiteConquest>()
            .FirstOrDefault(l => l.quest == quest);

        if (existing != null)
        {
            if (openImmediately)
            {
                existing.OpenLetter();
            }
            return;
        }

        var letter = CreateWarningLetter(quest, map, faction);
        // With addToLetterStack false the letter is built only to be opened, and no sound plays.
        if (addToLetterStack)
        {
            Find.LetterStack.ReceiveLetter(letter, null, 0, true);
            PlaySoundIfExists("V_IAmConquest");
        }

        if (openImmediately)
        {
            letter.OpenLetter();
        }
    }

    public static void BeginConquestArrival(Quest quest)
    {
        if (quest == null || quest.Historical)
        {
            return;
        }

        // With no home map or no faction the arrival is skipped and the quest is left as it is.
        var map = Find.AnyPlayerHomeMap;
        var faction = Find.FactionManager != null ? Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita) : null;
        if (map == null || faction == null)
        {
            return;
        }

        // The description changes before generation, so it already reads as arrived even if
        // generation then fails and the quest ends.
        SetQuestDescription(quest, "ViltrumiteConquest.ArrivedDescription".Translate());

        var kind = DefDatabase<PawnKindDef>.GetNamedSilentFail("ConquestPawn");
        if (kind == null)
        {
            Log.Error("Viltrumites: missing ConquestPawn for conquest warning quest.");
            EndQuestSafely(quest, QuestEndOutcome.Unknown);
            return;
        }

        // The request ties the pawn to the faction and the map's tile and asks for an adult; the
        // other arguments are positional, so any change must be matched against the constructor's
        // parameter order.
        var request = new PawnGenerationRequest(
            kind,
            faction,
            PawnGenerationContext.NonPlayer,
            map.Tile,
            true,
            false,
            false,
            true,
            false,
            1f,
            false,
            true,
            false,
            true,
            true,
            false,
            false,
            false,
            false,
            0f,
            0f,
            null,
            1f,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            0f,
            DevelopmentalStage.Adult,
            null,
            null,
            null,
            false,
            false,
            false,
            -1,
            0,
            false);

        var pawn = PawnGenerator.GeneratePawn(request);
        if (pawn == null)
        {
            Log.Error("Viltrumites: failed to generate Conquest for conquest warning quest.");
            EndQuestSafely(quest, QuestEndOutcome.Unknown);
            return;
        }

        // If no road-biased entry cell is found, a random edge cell is used instead.
        if (!RCellFinder.TryFindRandomPawnEntryCell(out var spawnCell, map, CellFinder.EdgeRoadChance_Hostile))
        {
            spawnCell = CellFinder.RandomEdgeCell(map);
        }

        GenSpawn.Spawn(pawn, spawnCell, map);
        LordMaker.MakeNewLord(faction, new LordJob_AssaultColony(faction, true, true, false, true, false, false, false), map, new[] { pawn });
        Find.LetterStack.ReceiveLetter(
            NormalizeQuestText("ViltrumiteConquest.ArrivalLetterLabel".Translate()),
            NormalizeQuestText("ViltrumiteConquest.ArrivalLetterText".Translate()),
            LetterDefOf.ThreatBig,
            pawn);

        // An existing tracker part is reused rather than a second one added; either way it is
        // pointed at the new pawn and its map and marked unresolved.
        var tracker = quest.GetFirstPartOfType<QuestPart_ViltrumiteUltimatumTracker>();
        if (tracker == null)
        {
            tracker = new QuestPart_ViltrumiteUltimatumTracker();
            quest.AddPart(tracker);
        }

        tracker.trackedPawn = pawn;
        tracker.trackedMap = pawn.Map;
        tracker.defeatedDescription = NormalizeQuestText("ViltrumiteConquest.DefeatedDescription".Translate());
        tracker.escapedDescription = NormalizeQuestText("ViltrumiteConquest.EscapedDescription".Translate());
        tracker.resolved = false;

        var countdown = quest.GetFirstPartOfType<QuestPart_ViltrumiteConquestCountdown>();
        if (countdown != null)
        {
            // Set only when the quest has a countdown part; without one no spawn sound is
            // scheduled here.
            countdown.spawnSoundTick = Find.TickManager.TicksGame + SpawnSoundDelayTicks;
        }
    }

    public static void EndQuestSafely(Quest quest, QuestEndOutcome outcome)
    {
        // Null or already ended quests are ignored, so a second call does not end the quest again.
        if (quest == null || quest.Historical)
        {
            return;
        }

        quest.End(outcome, true, true);
    }

    public static void SetQuestDescription(Quest quest, string description)
    {
        if (quest != null && !description.NullOrEmpty())
        {
            quest.description = NormalizeQuestText(description);
        }
    }

    public static void PlaySpawnSound()
    {
        PlaySoundIfExists("V_ConquestPawnSpawn");
    }

    private static ChoiceLetter_ViltrumiteConquest CreateWarningLetter(Quest quest, Map map, Faction faction)
    {
        // A missing map or faction falls back to a home map and the conquest faction; if either is
        // still null, the letter has no faction or no look target.
        map ??= Find.AnyPlayerHomeMap;
        faction ??= Find.FactionManager != null ? Find.FactionManager.FirstFactionOfDef(Definitions.ImperioViltrumita) : null;

        var letter = new ChoiceLetter_ViltrumiteConquest();
        // Falls back to the stock big-threat letter def when the custom one is absent.
        letter.def = DefDatabase<LetterDef>.GetNamedSilentFail("ViltrumiteChoiceLetter") ?? LetterDefOf.ThreatBig;
        var labelText = NormalizeQuestText("ViltrumiteConquest.WarningLetterTitle".Translate());
        letter.title = labelText;
        letter.Label = labelText;
        letter.Text = NormalizeQuestText("ViltrumiteConquest.WarningLetterText".Translate());
        letter.relatedFaction = faction;
        if (map != null)
        {
            letter.lookTargets = new TargetInfo(map.Center, map);
        }
        letter.quest = quest;
        return letter;
    }

    private static void PlaySoundIfExists(string defName)
    {
        var sound = DefDatabase<SoundDef>.GetNamedSilentFail(defName);
        if (sound != null)
        {
            sound.PlayOneShotOnCamera();
        }
    }
}
