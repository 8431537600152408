// The start: does the game's part (loads defs, creates the mod, makes a world with a home map) and
// then, by typed commands, plays the player and the clock. Each command prints what the mod made.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

public static class Host
{
    public static Viltrumites.Mod Mod;
    public static int DefsBound;

    /// <summary>Finds the mod's folder: the first parent of the program that holds About/About.xml.</summary>
    public static string ModRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    /// <summary>The two other mods that the mod works with, as stand-ins in stubs/: folder and assembly.</summary>
    public static readonly string[] OtherMods = { "HandToHand", "CombatEvolution" };

    /// <summary>What the game does at start: load defs and language, create the mod, run deferred work, bind DefOfs.</summary>
    public static void Start(bool withOtherMods = false)
    {
        if (Mod != null) return;
        _ = typeof(Viltrumites.Mod).Assembly;
        GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "ViltrumitesStart", Guid.NewGuid().ToString("N"));
        DirectXmlLoader.LoadDefsFromFolder(Path.Combine(AppContext.BaseDirectory, "GameDefs"));
        foreach (string other in withOtherMods ? OtherMods : new string[0])
        {
            System.Reflection.Assembly.Load(other + "StandIn");
            ModContentPack pack = new ModContentPack(Path.Combine(ModRoot(), "stubs", other));
            LoadedModManager.RunningModsListForReading.Add(pack);
            pack.LoadDefsAndLanguage();
        }
        ModContentPack content = new ModContentPack(ModRoot());
        LoadedModManager.RunningModsListForReading.Add(content);
        content.LoadDefsAndLanguage();
        Mod = new Viltrumites.Mod(content);
        LongEventHandler.ExecuteToExecuteWhenFinished();
        DefsBound = DefOfHelper.RebindAllDefOfs();
    }

    /// <summary>A new game: a world, the player's colony with a home map, and the Viltrumite faction.</summary>
    public static Map NewGame()
    {
        Start();
        new Game().World = new World(10, 10, 4, 4);
        Find.FactionManager.Add(new Faction(FactionDefOf.PlayerColony, "Colony"));
        FactionGenerator.NewGeneratedFaction(Find.WorldGrid.Surface, new FactionGeneratorParms(Viltrumites.Definitions.ImperioViltrumita));
        return MapGenerator.GenerateMap(MapGenerator.DefaultMapSize, Place<Settlement>(WorldObjectDefOf.Settlement, new PlanetTile(0), Faction.OfPlayer), null);
    }

    public static Faction Empire => Find.FactionManager.FirstFactionOfDef(Viltrumites.Definitions.ImperioViltrumita);

    /// <summary>Puts a world object of the def on the tile for the faction, as world generation does.</summary>
    public static T Place<T>(WorldObjectDef def, PlanetTile tile, Faction faction) where T : WorldObject
    {
        T worldObject = (T)WorldObjectMaker.MakeWorldObject(def);
        worldObject.Tile = tile;
        worldObject.SetFaction(faction);
        Find.WorldObjects.Add(worldObject);
        return worldObject;
    }

    /// <summary>Forms a player caravan of the kinds on the surface's first tile and sends it four tiles along.</summary>
    public static Caravan FormCaravan(params string[] kinds)
    {
        PlanetLayer surface = Find.WorldGrid.Surface;
        Caravan caravan = Place<Caravan>(WorldObjectDefOf.Caravan, surface.TileAt(0, 0), Faction.OfPlayer);
        foreach (string kind in kinds) caravan.AddPawn(PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), Faction.OfPlayer));
        caravan.pather.StartPath(surface.TileAt(4, 0));
        return caravan;
    }

    /// <summary>Makes the surface's third column impassable but for its last tile.</summary>
    public static void WallOffSurface()
    {
        PlanetLayer surface = Find.WorldGrid.Surface;
        for (int z = 0; z < surface.height - 1; z++) surface.impassable[surface.TileAt(2, z).tileId] = true;
    }

    /// <summary>Gives the pawn a scar, a lost left eye and a lost left arm; returns the scar.</summary>
    public static Hediff_Injury Wound(Pawn pawn)
    {
        var scar = (Hediff_Injury)HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Crush"), pawn);
        scar.permanent = true;
        pawn.health.AddHediff(scar);
        foreach (BodyPartRecord part in pawn.RaceProps.body.AllParts.Where(p => p.customLabel == "left eye" || p.customLabel == "left arm"))
            pawn.health.AddHediff(HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, part), part);
        return scar;
    }

    public static void MakeEmpireHostile() => Empire.TryAffectGoodwillWith(Faction.OfPlayer, Empire.GoodwillToMakeHostile(Faction.OfPlayer));

    /// <summary>Presses "View letter" in the quests tab with the quest selected; returns the dialog on top.</summary>
    public static Dialog_NodeTree PressViewLetter(Quest quest)
    {
        var journal = new MainTabWindow_Quests();
        journal.Select(quest);
        Widgets.Clicks.Add("ViltrumiteQuest.ViewLetter".Translate());
        journal.DoWindowContents(new Rect(0f, 0f, 400f, 600f));
        return TopDialog;
    }

    public static Dialog_NodeTree TopDialog => Find.WindowStack.Windows.OfType<Dialog_NodeTree>().Last();

    public static Viltrumites.ViltrumitesSettings LoadSettings(string path)
    {
        var settings = new Viltrumites.ViltrumitesSettings();
        Scribe.LoadFromFile(settings, path);
        return settings;
    }

    public static Pawn Spawn(string kind, Map map, Faction faction = null)
    {
        Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), faction ?? Faction.OfPlayer);
        return (Pawn)GenSpawn.Spawn(pawn, map.Center, map);
    }

    public static string Hediffs(Pawn pawn) => string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => h.def.defName));
}

public static class Program
{
    private const string WithOtherMods = "--with-other-mods";

    public static void Main(string[] args)
    {
        var commands = args.Length > 0 ? args : Console.In.ReadToEnd().Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        Host.Start(commands.Contains(WithOtherMods));
        Console.WriteLine($"running mods: {string.Join(", ", LoadedModManager.RunningModsListForReading.Select(m => m.PackageId))}");
        Console.WriteLine($"settings: {Settings()}");
        Console.WriteLine($"harmony patches: {Harmony.GetAllPatchedMethods().Count()} methods; defs bound: {Host.DefsBound}");
        foreach (string command in commands.Where(c => c != WithOtherMods))
        {
            Console.WriteLine("> " + command);
            Messages.Shown.Clear();
            Map map = Host.NewGame();
            switch (command)
            {
                case "settings": DoSettings(); break;
                case "genes": DoGenes(map); break;
                case "fly": DoFly(map); break;
                case "ultimatum": DoUltimatum(map); break;
                case "conquest": DoConquest(map); break;
                case "debug": DoDebug(map); break;
                case "pawn": DoPawn(map); break;
                case "emp": DoEmp(map); break;
                case "regen": DoRegen(map); break;
                case "empire": DoEmpire(); break;
                case "log": DoLog(); break;
                case "caravan": DoCaravan(); break;
                case "world": DoWorld(); break;
                case "compat": DoCompat(map); break;
                default: Console.WriteLine("unknown command"); break;
            }
        }
    }

    private static string Settings(Viltrumites.ViltrumitesSettings settings = null) => string.Join(", ", typeof(Viltrumites.ViltrumitesSettings).GetFields()
        .Where(f => !f.IsStatic).Select(f => f.Name + "=" + f.GetValue(settings ?? Viltrumites.Mod.Settings)));

    private static void DoSettings()
    {
        Widgets.Drawn.Clear();
        Widgets.Clicks.Add("Allow cross layer flight label");
        Widgets.Clicks.Add("Rename weak label");
        Widgets.SliderInput[0] = 85f;
        Host.Mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 800f));
        Console.WriteLine(string.Join("\n", Widgets.Drawn));
        Console.WriteLine("rename ticked: " + WeakLabels());
        Widgets.Clicks.Add("Rename weak label");
        Host.Mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 800f));
        Console.WriteLine("rename unticked: " + WeakLabels());
        Viltrumites.Mod.Settings.Write();
        string path = Host.Mod.SettingsFilePath(typeof(Viltrumites.ViltrumitesSettings));
        Console.WriteLine("saved: " + File.ReadAllText(path));
        Console.WriteLine("reloaded: " + Settings(Host.LoadSettings(path)));
        File.WriteAllText(path, "<SettingsBlock><WeakenViltrumiteCombat>True</WeakenViltrumiteCombat><WorldFlightTicksPerTile>500</WorldFlightTicksPerTile><HandChopDamagePercent>-20</HandChopDamagePercent></SettingsBlock>");
        Console.WriteLine("legacy file loaded: " + Settings(Host.LoadSettings(path)));
    }

    private static string WeakLabels() => $"weak xenotype labelled {DefDatabase<XenotypeDef>.GetNamed("WeakViltrumite").label}, pawn kind labelled {DefDatabase<PawnKindDef>.GetNamed("WeakViltrumitePawn").label}";

    private static void DoGenes(Map map)
    {
        Pawn pawn = Host.Spawn("WeakViltrumitePawn", map);
        Console.WriteLine("weak viltrumite: " + Host.Hediffs(pawn));
        pawn.genes.AddGene(Viltrumites.Definitions.EliteViltrumiteEquilibrium, true);
        Gene flight = pawn.genes.AddGene(Viltrumites.Definitions.EliteViltrumiteFlight, true);
        Console.WriteLine("with elite equilibrium and flight genes: " + Host.Hediffs(pawn));
        pawn.genes.RemoveGene(flight);
        Console.WriteLine("elite flight gene removed: " + Host.Hediffs(pawn));
    }

    private static void DoFly(Map map)
    {
        var outpost = Host.Place<Viltrumites.ViltrumiteOrbitalOutpost>(DefDatabase<WorldObjectDef>.GetNamed("ViltrumiteOrbitalOutpost"), new PlanetTile(3, 1), Host.Empire);
        var settlement = Host.Place<Settlement>(WorldObjectDefOf.Settlement, new PlanetTile(7), null);
        foreach (var (tile, crossLayer) in new[] { (new PlanetTile(5), false), (new PlanetTile(2, 1), false), (new PlanetTile(2, 1), true), (outpost.Tile, true), (settlement.Tile, false) })
        {
            Viltrumites.Mod.Settings.AllowCrossLayerFlight = crossLayer;
            Pawn pawn = Host.Spawn("EliteViltrumitePawn", map);
            Ability ability = pawn.abilities.GetAbility(Viltrumites.Definitions.V_FlightWorld);
            bool cast = ability.Activate(new GlobalTargetInfo(tile));
            Console.WriteLine($"fly to {tile} (cross-layer flight {(crossLayer ? "on" : "off")}): cast={cast} {string.Join("; ", Messages.Shown)}");
            Messages.Shown.Clear();
            Find.TickManager.DoTicks(2000);
            Console.WriteLine($"  {pawn.LabelShort} now at {(pawn.Spawned ? pawn.Map.Tile + " cell " + pawn.Position : "nowhere")}; {string.Join("; ", Messages.Shown)}");
            Messages.Shown.Clear();
        }
    }

    private static void DoUltimatum(Map map)
    {
        foreach (int stack in new[] { 600, 300 }) GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Silver), map.Center, map).stackCount = stack;
        Quest quest = null;
        foreach (int answer in new[] { 0, 1, 2, 3 })
        {
            Viltrumites.ViltrumiteUltimatumQuestUtility.GenerateFromDebug();
            quest = Find.QuestManager.QuestsListForReading.Last();
            Console.WriteLine($"quest: {quest.name}; letters: {Letters()}");
            ChoiceLetter letter = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter>().Last();
            letter.OpenLetter();
            if (answer == 0)
            {
                Console.WriteLine("  with 900 silver: " + Options(Host.TopDialog));
                GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Silver), map.Center, map).stackCount = 500;
                letter.OpenLetter();
            }
            Dialog_NodeTree dialog = Host.TopDialog;
            DiaOption option = dialog.curNode.options[answer];
            option.Activate(dialog);
            Console.WriteLine($"  answered '{option.text}': {quest.State}, {quest.description}; silver {Viltrumites.ViltrumiteUltimatumQuestUtility.CountSilver(map)}; letters: {Letters()}; pawns: {Pawns(map)}");
        }
        ShowViewLetter(quest);
        Find.TickManager.DoTicks(600001);
        Console.WriteLine($"after 10 days: {quest.State}, {quest.description}; pawns: {Pawns(map)}");
    }

    private static void DoConquest(Map map)
    {
        Viltrumites.ViltrumiteConquestQuestUtility.GenerateFromDebug();
        Console.WriteLine($"while not hostile: quests {Find.QuestManager.QuestsListForReading.Count}; {string.Join("; ", Messages.Shown)}");
        Host.MakeEmpireHostile();
        Viltrumites.ViltrumiteConquestQuestUtility.GenerateFromDebug();
        Quest quest = Find.QuestManager.QuestsListForReading.Last();
        Console.WriteLine($"quest: {quest.name}; letters: {Letters()}");
        ShowViewLetter(quest);
        Find.TickManager.DoTicks(Viltrumites.ViltrumiteConquestQuestUtility.ArrivalTicks + 1);
        Console.WriteLine($"after 14 days: {quest.description}; letters: {Letters()}; pawns: {Pawns(map)}");
        map.mapPawns.AllPawnsSpawned.Last().Kill(null);
        Find.TickManager.DoTicks(1);
        Console.WriteLine($"conquest killed: {quest.State}, {quest.description}");
    }

    private static void ShowViewLetter(Quest quest)
    {
        var dialog = Host.PressViewLetter(quest);
        Console.WriteLine($"journal opened letter: {dialog.curNode.text} {Options(dialog)}");
    }

    private static string Options(Dialog_NodeTree dialog) =>
        "[" + string.Join(" | ", dialog.curNode.options.Select(o => o.text + (o.disabled ? " (disabled: " + o.disabledReason + ")" : ""))) + "]";

    private static string Letters() => string.Join(", ", Find.LetterStack.LettersListForReading.Select(l => l.Label.RawText));

    private static string Pawns(Map map) => string.Join(", ", map.mapPawns.AllPawnsSpawned.Select(p => p.Faction + ":" + p.kindDef.defName));

    private static void DoDebug(Map map)
    {
        foreach (var method in typeof(Viltrumites.Mod).Assembly.GetTypes().SelectMany(t => t.GetMethods(AccessTools.all)))
        {
            var attr = method.GetCustomAttributes(typeof(DebugActionAttribute), false).Cast<DebugActionAttribute>().FirstOrDefault();
            if (attr == null) continue;
            method.Invoke(null, null);
            Console.WriteLine($"{attr.category}/{attr.name}: pawns {string.Join(", ", map.mapPawns.AllPawnsSpawned.Select(p => p.LabelShort))}; quests {Find.QuestManager.QuestsListForReading.Count}; messages {string.Join("; ", Messages.Shown)}");
        }
    }

    private static void DoPawn(Map map)
    {
        Viltrumites.Mod.Settings.EliteStrengthPercent = 150;
        Viltrumites.Mod.Settings.ConquestStrengthPercent = 200;
        foreach (string kind in new[] { "ViltrumiteEmpire_Elite", "ConquestPawn", "LegendaryViltrumitePawn" })
        {
            Pawn pawn = Host.Spawn(kind, map, Host.Empire);
            Console.WriteLine($"{kind}: {pawn.Name.ToStringFull} of {pawn.Faction}, xenotype {pawn.genes.Xenotype?.defName}");
            Console.WriteLine("  genes: " + string.Join(", ", pawn.genes.GenesListForReading.Select(g => g.def.defName)));
            Console.WriteLine("  hediffs: " + Host.Hediffs(pawn));
            Console.WriteLine($"  backstories: {pawn.story.Childhood?.defName}, {pawn.story.Adulthood?.defName}");
            Console.WriteLine("  stats: " + string.Join(", ", typeof(StatDefOf).GetFields().Select(f => f.Name + "=" + pawn.GetStatValue((StatDef)f.GetValue(null)))));
            Console.WriteLine("  gear: " + string.Join(", ", pawn.apparel.WornApparel.Concat<Thing>(pawn.equipment.AllEquipmentListForReading).Select(t => t.def.defName)));
        }
    }

    private static void DoEmp(Map map)
    {
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", map);
        Console.WriteLine("elite viltrumite: " + Host.Hediffs(pawn));
        pawn.TakeDamage(new DamageInfo(DamageDefOf.EMP, 10f));
        Find.TickManager.DoTicks(250);
        Console.WriteLine("after EMP and a rare tick: " + Host.Hediffs(pawn));
    }

    private static void DoRegen(Map map)
    {
        Viltrumites.Mod.Settings.RegenerateOrgansAndScars = true;
        Pawn pawn = Host.Spawn("EliteViltrumitePawn", map);
        Host.Wound(pawn);
        string Wounds() => string.Join(", ", pawn.health.hediffSet.hediffs.Where(h => h is Hediff_Injury || h.def == HediffDefOf.MissingBodyPart).Select(h => h.def.defName + (h.Part != null ? " " + h.Part.Label : "")));
        Console.WriteLine("wounded: " + Wounds());
        for (int hour = 1; hour <= 3; hour++)
        {
            Find.TickManager.DoTicks(2500);
            Console.WriteLine($"after {hour} h: {Wounds()}");
        }
    }

    private static void DoEmpire()
    {
        Ideo ideo = Host.Empire.ideos.PrimaryIdeo;
        Console.WriteLine($"faction: {Host.Empire.Name}; ideology: {ideo.name} ({ideo.adjective}, {ideo.memberName}), leader {ideo.leaderTitleMale}, worship room {ideo.WorshipRoomLabel}");
        Console.WriteLine("precepts: " + string.Join(", ", ideo.PreceptsListForReading.Select(p => p.def.defName + (p is Precept_Role ? " \"" + p.Name + "\"" : ""))));
    }

    private static void DoLog()
    {
        Log.ErrorOnce("Thing Human123 is associated with invalid map index 0", 1);
        Log.ErrorOnce("Thing Human123 is missing its graphic", 2);
        Console.WriteLine("logged: " + string.Join(" | ", Log.Messages));
    }

    private static void DoCaravan()
    {
        Host.WallOffSurface();
        foreach (string[] kinds in new[] { new[] { "EliteViltrumitePawn", "LegendaryViltrumitePawn" }, new[] { "EliteViltrumitePawn", "Colonist" } })
        {
            Caravan caravan = Host.FormCaravan(kinds);
            Console.WriteLine($"caravan of {string.Join(", ", kinds)}: path {string.Join(" ", caravan.pather.curPath.NodesForReading)}, cost {caravan.pather.curPath.TotalCost}; {caravan.TicksPerMoveExplanation}");
            int ticks = 0;
            for (; caravan.pather.moving; ticks++) Find.TickManager.DoTicks(1);
            Console.WriteLine($"  arrived at {caravan.Tile} after {ticks} ticks");
        }
    }

    private static void DoWorld()
    {
        foreach (int tile in new[] { 44, 47 }) Host.Place<Settlement>(WorldObjectDefOf.Settlement, new PlanetTile(tile), Host.Empire);
        Find.TickManager.DoTicks(600);
        foreach (Settlement settlement in Find.WorldObjects.Settlements.Where(s => s.Faction == Host.Empire))
            Console.WriteLine($"{settlement.Tile}: {settlement.Label} ({settlement.GetType().Name})");
        var outpost = Find.WorldObjects.AllWorldObjects.OfType<Viltrumites.ViltrumiteOrbitalOutpost>().First();
        Map map = GetOrGenerateMapUtility.GetOrGenerateMap(outpost.Tile);
        Console.WriteLine($"{outpost.Label} map defenders: {Pawns(map)}; {outpost.GetInspectString()}");
    }

    private static void DoCompat(Map map)
    {
        Pawn elite = Host.Spawn("EliteViltrumitePawn", map);
        Console.WriteLine($"elite viltrumite genes: {string.Join(", ", elite.genes.GenesListForReading.Select(g => g.def.defName))}; hediffs: {Host.Hediffs(elite)}");
        Console.WriteLine($"ground strike damage def loaded: {DefDatabase<DamageDef>.GetNamedSilentFail("V_H2H_Damage_GolpePiso") != null}");
        if (LoadedModManager.RunningModsListForReading.Count > 1) DoCompatWithOtherMods(map, elite);
    }

    private static void DoCompatWithOtherMods(Map map, Pawn elite)
    {
        var gene = elite.genes.GenesListForReading.OfType<CombatEvolution.Gene_AdaptiveExpression>().Single();
        Console.WriteLine($"adaptive gene: alleles {gene.alleleA} + {gene.alleleB}, max severity {gene.maxSeverity}; expression {elite.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("Adaptive-ExpressionLite")).Severity}");
        CPAbilities.CPAbilityDef Ability(string name) => DefDatabase<CPAbilities.CPAbilityDef>.GetNamed(name);
        CPAbilities.CPAbilityDef chop = Ability("V_H2H_ViltrumiteHandChop"), strike = Ability("V_H2H_GolpePiso"), ear = Ability("V_H2H_GolpeOido"), takedown = Ability("CP_H2H_RKO");
        Console.WriteLine($"ability damage: hand chop {chop.abilityEffect.damageAmount}, ground strike {strike.abilityEffect.damageAmount}, ear strike {ear.abilityEffect.damageAmount}");
        Pawn human = Host.Spawn("Colonist", map), target = Host.Spawn("EliteViltrumitePawn", map);
        var humanAbilities = new CPAbilities.CompCPAbilities(human, takedown);
        var eliteAbilities = new CPAbilities.CompCPAbilities(elite, chop, strike, ear);
        Console.WriteLine($"human takedown on a viltrumite, blocked: {!humanAbilities.UseOn(takedown, target)}");
        Viltrumites.Mod.Settings.BlockHumanCqcAgainstViltrumites = false;
        Console.WriteLine($"with blocking off: used {humanAbilities.UseOn(takedown, target)}; target: {string.Join(", ", target.health.hediffSet.hediffs)}");
        Console.WriteLine($"undrafted viltrumite has ear strike: {eliteAbilities.HasAbility(ear)}");
        elite.drafter.Drafted = true;
        Console.WriteLine($"drafted: {eliteAbilities.HasAbility(ear)}; ear strike used {eliteAbilities.UseOn(ear, target)}; target: {string.Join(", ", target.health.hediffSet.hediffs)}");
        var gizmos = eliteAbilities.CompGetGizmosExtra().ToList();
        Console.WriteLine("buttons: " + string.Join(", ", gizmos.Select(g => g.GetType().Name + " " + ((Command)g).defaultLabel)));
        ((Command_Action)gizmos.Last()).action();
        Console.WriteLine($"ground strike: human {string.Join(", ", human.health.hediffSet.hediffs)}, stunned {human.stunTicksLeft} ticks");
    }
}
