/*
 * Exercises the Viltrumites mod end to end through Host, which starts the game, builds games,
 * spawns pawns and forms caravans. Each fact then drives ticks, abilities, letters, settings or
 * world objects and checks the outcome. All tests share global state (Find, DefDatabase, Harmony
 * patches and Viltrumites.Mod.Settings), and that is why the assembly attribute turns off parallel
 * runs. Most tests begin with Host.NewGame() for a fresh map. Most tests that change a setting put
 * it back in a finally block, so later tests see it unchanged.
 */
using System;
using System.IO;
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
    // The game is started once for all tests, with the two other mods' stand-ins running beside it.
    static ModTests() => Host.Start(withOtherMods: true);

    /// <summary>
    /// Grows by 100 on each NewUltimatum call (100 for the first, 200 for the second, and so on)
    /// and is never reset between tests.
    /// </summary>
    private static int questIds;

    /// <summary>
    /// Answered ultimatum ids are kept for the whole session, as in the game, while each new game
    /// counts quest ids from 0; so each test's ultimatum gets an id no other test used.
    /// </summary>
    private static Quest NewUltimatum()
    {
        // Traverse writes the manager's private field by reflection, and it must run before
        // generation so the new quest draws its id from the offset.
        Traverse.Create(Find.UniqueIDsManager).Field("nextQuestID").SetValue(questIds += 100);
        ViltrumiteUltimatumQuestUtility.GenerateFromDebug();
        // Single() also fails the test if the debug generator made no quest, or more than one, in
        // this game.
        return Find.QuestManager.QuestsListForReading.Single();
    }

    [Fact]
    public void StartAppliesThePatches()
    {
        Host.Start();
        // Each entry is the declaring type's short name joined to the method name, the form the
        // three Contains checks below expect.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Quest.End", patched);
        Assert.Contains("Pawn_GeneTracker.Notify_GenesChanged", patched);
        Assert.Contains("MainTabWindow_Quests.DoSelectedQuestInfo", patched);
    }

    [Fact]
    public void GeneChangeRefreshesHediffsAtOnce()
    {
        Pawn pawn = Host.Spawn("WeakViltrumitePawn", Host.NewGame());
        // No ticks run between these calls, so each hediff must be added or removed inside the
        // gene change itself.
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
        // This map is generated before the flight, so the landing must reuse it; Assert.Same below
        // checks that it is the same object, not just a map on the same tile.
        Map target = GetOrGenerateMapUtility.GetOrGenerateMap(new PlanetTile(5));
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", home);
        Assert.True(pawn.abilities.GetAbility(Definitions.V_FlightWorld).Activate(new GlobalTargetInfo(new PlanetTile(5))));
        // The flight is checked in two stages: by 510 ticks the pawn is off its map inside exactly
        // one traveling world object, and 2000 ticks later it has landed.
        Find.TickManager.DoTicks(510);
        Assert.False(pawn.Spawned);
        Assert.Single(Find.WorldObjects.AllWorldObjects.OfType<TravelingViltrumite>());
        Find.TickManager.DoTicks(2000);
        Assert.Same(target, pawn.Map);
    }

    [Fact]
    public void WorldFlightOntoAnUnvisitedSettlementLandsOnItsNewMap()
    {
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", Host.NewGame());
        // Placed with no faction and no map, so arrival must generate the settlement's map and put
        // the pawn on it.
        Settlement settlement = Host.Place<Settlement>(WorldObjectDefOf.Settlement, new PlanetTile(7), null);
        Assert.True(pawn.abilities.GetAbility(Definitions.V_FlightWorld).Activate(new GlobalTargetInfo(settlement.Tile)));
        Find.TickManager.DoTicks(2000);
        Assert.Same(settlement.Map, pawn.Map);
    }

    [Fact]
    public void CrossLayerFlightFollowsTheSetting()
    {
        Map home = Host.NewGame();
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", home);
        Ability flight = pawn.abilities.GetAbility(Definitions.V_FlightWorld);
        Viltrumites.Mod.Settings.AllowCrossLayerFlight = false;
        // Tile 2 on layer 1 is on the orbit layer that World's constructor adds; with the setting
        // off, Activate must refuse and leave the pawn spawned where it was.
        Assert.False(flight.Activate(new GlobalTargetInfo(new PlanetTile(2, 1))));
        Assert.True(pawn.Spawned);
        Viltrumites.Mod.Settings.AllowCrossLayerFlight = true;
        // The ability and target are the same as above, so the setting is the only thing that
        // differs between the two Activate results.
        Assert.True(flight.Activate(new GlobalTargetInfo(new PlanetTile(2, 1))));
    }

    [Fact]
    public void UnansweredUltimatumEndsWithTheRaid()
    {
        Map map = Host.NewGame();
        Quest quest = NewUltimatum();
        // The two tick counts bracket the deadline: the quest must still be open after 599990
        // ticks, and by 600010 it must have failed with a weak empire pawn spawned.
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
        var dialog = Host.PressViewLetter(NewUltimatum());
        Assert.Single(Find.WindowStack.Windows.OfType<Dialog_NodeTree>());
        // The letter must show a demand of 1000 silver, the amount
        // PayNeedsTheWholeDemandAndTakesIt relies on.
        Assert.Contains("1000", dialog.curNode.text);
    }

    [Fact]
    public void CombatBalanceFollowsThePawnsTier()
    {
        Map map = Host.NewGame();
        Faction empire = Host.Empire;
        // These percentages must show as melee damage factors of 1.5 for the elite and 2 for the
        // conquest pawn, while a colonist stays at 1; the finally block puts both back to 100.
        Viltrumites.Mod.Settings.EliteStrengthPercent = 150;
        Viltrumites.Mod.Settings.ConquestStrengthPercent = 200;
        try
        {
            Pawn elite = Host.Spawn("ViltrumiteEmpire_Elite", map, empire);
            Assert.Equal(1.5f, elite.GetStatValue(StatDefOf.MeleeDamageFactor));
            // The elite's childhood backstory defName must start with "viltumite".
            Assert.StartsWith("viltumite", elite.story.Childhood.defName);
            Assert.Equal(2f, Host.Spawn("ConquestPawn", map, empire).GetStatValue(StatDefOf.MeleeDamageFactor));
            Assert.Equal(1f, Host.Spawn("Colonist", map).GetStatValue(StatDefOf.MeleeDamageFactor));
        }
        finally
        {
            Viltrumites.Mod.Settings.EliteStrengthPercent = Viltrumites.Mod.Settings.ConquestStrengthPercent = 100;
        }
    }

    [Fact]
    public void EmpDisruptsTheInnerEarAndGroundsTheFlier()
    {
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", Host.NewGame());
        // After 10 EMP damage and an explicit refresh, flight must be gone at once; 250 ticks
        // later the disruption hediff must be present while flight stays off.
        pawn.TakeDamage(new DamageInfo(DamageDefOf.EMP, 10f));
        ViltrumiteUtility.RefreshViltrumiteAbilities(pawn);
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_FlightElite));
        Find.TickManager.DoTicks(250);
        Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarDisruptedElite));
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(Definitions.V_FlightElite));
    }

    [Fact]
    public void RegenerationHealsScarsThenInnerOrgansButNeverLimbs()
    {
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", Host.NewGame());
        Hediff_Injury scar = Host.Wound(pawn);
        Find.TickManager.DoTicks(2500);
        // With the setting off, 2500 ticks must leave the wounds as they are: the count of 3 is
        // the scar plus two missing-part hediffs.
        Assert.Equal(3, pawn.health.hediffSet.hediffs.Count(h => h == scar || h.def == HediffDefOf.MissingBodyPart));
        Viltrumites.Mod.Settings.RegenerateOrgansAndScars = true;
        try
        {
            // With the setting on, one tick is enough to remove the scar; after 5000 more, one
            // missing part has regrown, and the one left must be on the left arm.
            Find.TickManager.DoTicks(1);
            Assert.DoesNotContain(scar, pawn.health.hediffSet.hediffs);
            Find.TickManager.DoTicks(5000);
            Assert.Equal("left arm", pawn.health.hediffSet.hediffs.Single(h => h.def == HediffDefOf.MissingBodyPart).Part.Label);
        }
        finally
        {
            Viltrumites.Mod.Settings.RegenerateOrgansAndScars = false;
        }
    }

    [Fact]
    public void OnlyAllFlierCaravansFlyOverImpassableTiles()
    {
        Host.NewGame();
        Host.WallOffSurface();
        PlanetLayer surface = Find.WorldGrid.Surface;
        Caravan fliers = Host.FormCaravan("EliteViltrumitePawn", "LegendaryViltrumitePawn"), mixed = Host.FormCaravan("EliteViltrumitePawn", "Colonist");
        Assert.Equal(5, fliers.pather.curPath.NodesForReading.Count);
        Assert.Equal(300f, fliers.pather.curPath.TotalCost);
        Assert.Equal(60, fliers.TicksPerMove);
        // A single walking pawn keeps the mixed caravan at the 300-tick walking pace, and its path
        // must route around tile (2, 0).
        Assert.Equal(300, mixed.TicksPerMove);
        // Caravan_PathFollower pays one cost unit per tick, so at the fliers' 60 ticks per tile,
        // 240 ticks move them four tiles along their five-node path.
        Find.TickManager.DoTicks(240);
        Assert.Equal(surface.TileAt(4, 0), fliers.Tile);
        Assert.DoesNotContain(mixed.pather.curPath.NodesForReading, t => t == surface.TileAt(2, 0));
    }

    [Fact]
    public void PayNeedsTheWholeDemandAndTakesIt()
    {
        Map map = Host.NewGame();
        // 600 silver falls short of the 1000 demand, so the pay choice is disabled; adding 500
        // makes 1100, and paying takes 1000, leaving the 100 checked below.
        GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Silver), map.Center, map).stackCount = 600;
        Quest quest = NewUltimatum();
        var letter = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_ViltrumiteUltimatum>().Single();
        Assert.True(letter.Choices.First().disabled);
        GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Silver), map.Center, map).stackCount = 500;
        letter.Choices.First().action();
        Assert.Equal(QuestState.EndedSuccess, quest.State);
        Assert.Equal(100, ViltrumiteUltimatumQuestUtility.CountSilver(map));
        // Running past the deadline must bring no non-player pawns, since the paid quest ended in
        // success.
        Find.TickManager.DoTicks(600001);
        Assert.DoesNotContain(map.mapPawns.AllPawnsSpawned, p => p.Faction != Faction.OfPlayer);
    }

    [Fact]
    public void RefusingTheUltimatumSendsOneRaid()
    {
        Map map = Host.NewGame();
        NewUltimatum();
        // ElementAt(1) is the letter's second choice, the refusal; in the pay test, First() is the
        // payment.
        Find.LetterStack.LettersListForReading.OfType<ChoiceLetter_ViltrumiteUltimatum>().Single().Choices.ElementAt(1).action();
        Find.TickManager.DoTicks(600001);
        // Single rather than Contains: refusing and then letting the deadline pass must spawn
        // exactly one weak empire pawn in all.
        Assert.Single(map.mapPawns.AllPawnsSpawned, p => p.kindDef.defName == "ViltrumiteEmpire_Weak");
    }

    [Fact]
    public void ConquestArrivesAfterTheWarningOnlyWhenHostile()
    {
        Map map = Host.NewGame();
        // While the empire is not hostile, the generator must add no quest at all.
        ViltrumiteConquestQuestUtility.GenerateFromDebug();
        Assert.Empty(Find.QuestManager.QuestsListForReading);
        Host.MakeEmpireHostile();
        ViltrumiteConquestQuestUtility.GenerateFromDebug();
        Quest quest = Find.QuestManager.QuestsListForReading.Single();
        // ArrivalTicks minus 10, then 20 more ticks, bracket the arrival, which must bring exactly
        // one ConquestPawn.
        Find.TickManager.DoTicks(ViltrumiteConquestQuestUtility.ArrivalTicks - 10);
        Assert.DoesNotContain(map.mapPawns.AllPawnsSpawned, p => p.kindDef.defName == "ConquestPawn");
        Find.TickManager.DoTicks(20);
        Pawn conquest = map.mapPawns.AllPawnsSpawned.Single(p => p.kindDef.defName == "ConquestPawn");
        // Carried on the map, as to a prison bed, the champion has not escaped.
        conquest.DeSpawn();
        // The quest must stay open while the champion is held in a colonist's inventory; it ends
        // only once he is killed, and then in success, one tick later.
        Host.Spawn("Colonist", map).inventory.innerContainer.TryAdd(conquest);
        Find.TickManager.DoTicks(1);
        Assert.False(quest.Historical);
        conquest.Kill(null);
        Find.TickManager.DoTicks(1);
        Assert.Equal(QuestState.EndedSuccess, quest.State);
    }

    [Fact]
    public void EmpireSettlementsGetNumbersAndGuardedOrbitalOutposts()
    {
        Host.NewGame();
        // The empire settlement goes on surface tile 44; within 600 ticks exactly one orbital
        // outpost must appear on layer 1.
        Settlement settlement = Host.Place<Settlement>(WorldObjectDefOf.Settlement, new PlanetTile(44), Host.Empire);
        Find.TickManager.DoTicks(600);
        var outpost = Find.WorldObjects.AllWorldObjects.OfType<ViltrumiteOrbitalOutpost>().Single();
        Assert.Equal(1, outpost.Tile.layerId);
        // The outpost number is written with three digits (7 becomes "007"), and the settlement's
        // name must end with it.
        Assert.EndsWith(outpost.outpostNumber.ToString("000"), settlement.Name);
        Map map = GetOrGenerateMapUtility.GetOrGenerateMap(outpost.Tile);
        // Generating the outpost's map must spawn exactly ten pawns of the settlement's faction.
        Assert.Equal(10, map.mapPawns.AllPawnsSpawned.Count(p => p.Faction == settlement.Faction));
    }

    [Fact]
    public void EmpireFactionGetsTheImperialIdeology()
    {
        Host.NewGame();
        Faction empire = Host.Empire;
        // The faction name and the leader role title come from translation keys and are compared
        // as strings after Translate().
        Assert.Equal("ViltrumiteFaction.Name".Translate().ToString(), empire.Name);
        var precepts = empire.ideos.PrimaryIdeo.PreceptsListForReading;
        // Exactly one precept may concern the Raiding issue.
        Assert.Single(precepts, p => p.def.issue?.defName == "Raiding");
        Assert.Equal("ViltrumiteIdeo.LeaderRole".Translate().ToString(), precepts.OfType<Precept_Role>().First(p => p.def.defName == "IdeoRole_Leader").Name);
    }

    [Fact]
    public void HandToHandRulesShieldViltrumites()
    {
        Map map = Host.NewGame();
        var takedown = DefDatabase<CPAbilities.CPAbilityDef>.GetNamed("CP_H2H_RKO");
        var ear = DefDatabase<CPAbilities.CPAbilityDef>.GetNamed("V_H2H_GolpeOido");
        Pawn human = Host.Spawn("Colonist", map), elite = Host.Spawn("EliteViltrumitePawn", map), target = Host.Spawn("EliteViltrumitePawn", map);
        Assert.Equal(30f, DefDatabase<CPAbilities.CPAbilityDef>.GetNamed("V_H2H_ViltrumiteHandChop").abilityEffect.damageAmount);
        // The stub's UseOn refuses only when the comp lacks the ability or it is cooling down, and
        // neither holds for this fresh comp; so the refusal must come from a patch while
        // BlockHumanCqcAgainstViltrumites is on.
        Assert.False(new CPAbilities.CompCPAbilities(human, takedown).UseOn(takedown, target));
        Viltrumites.Mod.Settings.BlockHumanCqcAgainstViltrumites = false;
        try
        {
            Assert.True(new CPAbilities.CompCPAbilities(human, takedown).UseOn(takedown, target));
            // The takedown's own hediff must land at severity 0.4, compared to three decimal
            // places.
            Assert.Equal(0.4f, target.health.hediffSet.GetFirstHediffOfDef(takedown.abilityEffect.hediff).Severity, 3);
        }
        finally
        {
            Viltrumites.Mod.Settings.BlockHumanCqcAgainstViltrumites = true;
        }
        var abilities = new CPAbilities.CompCPAbilities(elite, ear);
        // HasAbility answers false for this undrafted elite even though the comp was built with
        // the ear strike. After drafting, UseOn succeeds, and UseOn checks HasAbility first, so
        // that answer must depend on the drafted state.
        Assert.False(abilities.HasAbility(ear));
        elite.drafter.Drafted = true;
        Assert.True(abilities.UseOn(ear, target));
        // The ear strike must leave the elite inner-ear disruption hediff at severity 0.4.
        Assert.Equal(0.4f, target.health.hediffSet.GetFirstHediffOfDef(Definitions.V_InnerEarDisruptedElite).Severity, 3);
    }

    [Fact]
    public void AdaptiveGeneIsCappedByTheLineage()
    {
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", Host.NewGame());
        var gene = pawn.genes.GenesListForReading.OfType<CombatEvolution.Gene_AdaptiveExpression>().Single();
        // Allele A must lie between 0.25 and 0.4, and the severity cap must equal the sum of the
        // two alleles.
        Assert.InRange(gene.alleleA, 0.25f, 0.4f);
        Assert.Equal(gene.alleleA + gene.alleleB, gene.maxSeverity);
        Hediff expression = pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("Adaptive-ExpressionLite"));
        // Forcing the severity to 2 and then ticking 250 times checks that the hediff is brought
        // back to exactly that cap.
        expression.Severity = 2f;
        Find.TickManager.DoTicks(250);
        Assert.Equal(gene.maxSeverity, expression.Severity);
        Assert.Empty(Host.Spawn("Colonist", Find.CurrentMap).genes.GenesListForReading);
    }

    [Fact]
    public void LogFilterDropsOnlyInvalidMapIndexErrors()
    {
        Log.Messages.Clear();
        // The two errors differ only in map index: the one for index 0 must be dropped and the one
        // for index 1 kept. Distinct keys stop ErrorOnce from merging them.
        Log.ErrorOnce("Thing Human42 is associated with invalid map index 0", 42);
        Log.ErrorOnce("Thing Human42 is associated with invalid map index 1", 43);
        Assert.Equal(new[] { "Error: Thing Human42 is associated with invalid map index 1" }, Log.Messages);
    }

    [Fact]
    public void RenameCheckboxRenamesTheWeakXenotypeAndPawnKindAndRestoresThem()
    {
        XenotypeDef xenotype = DefDatabase<XenotypeDef>.GetNamed("WeakViltrumite");
        PawnKindDef kind = DefDatabase<PawnKindDef>.GetNamed("WeakViltrumitePawn");
        // Each pass queues one click on the "Rename weak label" checkbox and draws the settings
        // window once. The first click renames to Viltrumite and viltrumite, and the second
        // restores weak viltrumite, leaving the defs as they started.
        foreach (var expected in new[] { ("Viltrumite", "viltrumite"), ("weak viltrumite", "weak viltrumite") })
        {
            Widgets.Clicks.Add("Rename weak label");
            Host.Mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 800f));
            Assert.Equal(expected, (xenotype.label, kind.label));
        }
    }

    [Fact]
    public void LegacySettingsFileIsMigratedAndClamped()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        // This file has old keys only. StrengthenViltrumiteCombat must become a
        // LegendaryResistancePercent of 150 and then be cleared, while 5 is raised to 15 and 900
        // is cut to 200.
        File.WriteAllText(path, "<SettingsBlock><StrengthenViltrumiteCombat>True</StrengthenViltrumiteCombat><WorldFlightTicksPerTile>5</WorldFlightTicksPerTile><EarStrikeDamagePercent>900</EarStrikeDamagePercent></SettingsBlock>");
        var settings = Host.LoadSettings(path);
        Assert.Equal(150, settings.LegendaryResistancePercent);
        Assert.False(settings.StrengthenViltrumiteCombat);
        Assert.Equal(15, settings.WorldFlightTicksPerTile);
        Assert.Equal(200, settings.EarStrikeDamagePercent);
        // With CombatPercentSettingsMigrated already true, the old WeakenViltrumiteCombat flag
        // must not be migrated, so WeakStrengthPercent stays 100.
        File.WriteAllText(path, "<SettingsBlock><CombatPercentSettingsMigrated>True</CombatPercentSettingsMigrated><WeakenViltrumiteCombat>True</WeakenViltrumiteCombat></SettingsBlock>");
        settings = Host.LoadSettings(path);
        Assert.Equal(100, settings.WeakStrengthPercent);
    }

    [Fact]
    public void DebugActionBuildsConquestFromTheTemplate()
    {
        Map map = Host.NewGame();
        // SpawnImperialTemplate is looked up by name and invoked as a static method with no
        // arguments.
        AccessTools.Method(typeof(ViltrumiteDebugActions), "SpawnImperialTemplate").Invoke(null, null);
        // Single() requires the debug action's pawn to be the only spawned pawn on this map.
        Pawn conquest = map.mapPawns.AllPawnsSpawned.Single();
        Assert.Equal("CONQUEST", conquest.LabelShort);
        Assert.Contains(conquest.health.hediffSet.hediffs, h => h.def == HediffDefOf.MissingBodyPart);
    }
}
