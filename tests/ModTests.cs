using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Viltrumites;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModTests
{
    [Fact]
    public void StartAppliesThePatches()
    {
        Host.Start();
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Quest.End", patched);
        Assert.Contains("Pawn_GeneTracker.Notify_GenesChanged", patched);
        Assert.Contains("MainTabWindow_Quests.DoSelectedQuestInfo", patched);
    }

    [Fact]
    public void GeneChangeRefreshesHediffsAtOnce()
    {
        Pawn pawn = Host.Spawn("WeakViltrumitePawn", Host.NewGame());
        pawn.genes.AddGene(Definitions.EliteViltrumiteEquilibrium, true);
        Gene flight = pawn.genes.AddGene(Definitions.EliteViltrumiteFlight, true);
        Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarEquilibrium));
        Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_FlightElite));
        pawn.genes.RemoveGene(flight);
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_FlightElite));
    }

    [Fact]
    public void WorldFlightLandsOnTheTargetMap()
    {
        Map home = Host.NewGame();
        Map target = GetOrGenerateMapUtility.GetOrGenerateMap(new PlanetTile(5));
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", home);
        Assert.True(pawn.abilities.GetAbility(Definitions.V_FlightWorld).Activate(new GlobalTargetInfo(new PlanetTile(5))));
        Find.TickManager.DoTicks(510);
        Assert.False(pawn.Spawned);
        Assert.Single(Find.WorldObjects.AllWorldObjects.OfType<TravelingViltrumite>());
        Find.TickManager.DoTicks(2000);
        Assert.Same(target, pawn.Map);
    }

    [Fact]
    public void CrossLayerFlightFollowsTheSetting()
    {
        Map home = Host.NewGame();
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", home);
        Ability flight = pawn.abilities.GetAbility(Definitions.V_FlightWorld);
        Viltrumites.Mod.Settings.AllowCrossLayerFlight = false;
        Assert.False(flight.Activate(new GlobalTargetInfo(new PlanetTile(2, 1))));
        Assert.True(pawn.Spawned);
        Viltrumites.Mod.Settings.AllowCrossLayerFlight = true;
        Assert.True(flight.Activate(new GlobalTargetInfo(new PlanetTile(2, 1))));
    }

    [Fact]
    public void UnansweredUltimatumEndsWithTheRaid()
    {
        Map map = Host.NewGame();
        ViltrumiteUltimatumQuestUtility.GenerateFromDebug();
        Quest quest = Find.QuestManager.QuestsListForReading.Single();
        Find.TickManager.DoTicks(599990);
        Assert.False(quest.Historical);
        Find.TickManager.DoTicks(20);
        Assert.Equal(QuestState.EndedFailed, quest.State);
        Assert.Contains(map.mapPawns.AllPawnsSpawned, p => p.kindDef.defName == "ViltrumiteEmpire_Weak");
    }

    [Fact]
    public void JournalButtonReopensTheUltimatumLetter()
    {
        Host.NewGame();
        ViltrumiteUltimatumQuestUtility.GenerateFromDebug();
        var journal = new MainTabWindow_Quests();
        journal.Select(Find.QuestManager.QuestsListForReading.Single());
        Widgets.Clicks.Add("ViltrumiteQuest.ViewLetter".Translate());
        journal.DoWindowContents(new Rect(0f, 0f, 400f, 600f));
        var dialog = Find.WindowStack.Windows.OfType<Dialog_NodeTree>().Single();
        Assert.Contains("1000", dialog.curNode.text);
    }
}
