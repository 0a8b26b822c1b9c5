/*
 * Exercises the stage-pool plug-in against hand-built SceneCollections registered at the game's
 * addressable keys. The constructor builds five normal and five looped pools, fills stage 1 and
 * registers four DLC stages. Each test loads the plug-in with a config and reads back the pools,
 * exits, rule catalog or run hooks. StartRun adds the rule catalog and a run whose rule book bans
 * stages by choosing Off on their rules. Dispose empties the catalogs, the language and StageBans'
 * private list of extra scenes, so tests don't see each other's stages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using StageFilter;
using UnifiedStagePool;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;

public class UnifiedStagePoolTests : PartTest
{
    /// <summary>
    /// Indexed by stage number 1 to 5; slot 0 stays null.
    /// </summary>
    readonly SceneCollection[] normal = new SceneCollection[6];
    readonly SceneCollection[] looped = new SceneCollection[6];
    readonly SceneDef golemplains = Stage("golemplains", 1, "MAP_GOLEMPLAINS_TITLE");
    readonly SceneDef golemplains2 = Stage("golemplains2", 1, "MAP_GOLEMPLAINS_TITLE");
    readonly SceneDef blackbeach = Stage("blackbeach", 1, "MAP_BLACKBEACH_TITLE");
    /// <summary>
    /// Assigned in the constructor, after Dlc has registered each one under its addressable key.
    /// </summary>
    readonly SceneDef lemuriantemple, habitat, habitatfall, conduitcanyon;

    // The ten stage pools and the four DLC stages at their keys; the first pools hold Titanic Plains
    // (both variants) and Distant Roost.
    public UnifiedStagePoolTests()
    {
        for (int i = 1; i <= 5; i++)
        {
            normal[i] = Registered<SceneCollection>("RoR2/Base/SceneGroups/sgStage" + i + ".asset");
            looped[i] = Registered<SceneCollection>("RoR2/Base/SceneGroups/loopSgStage" + i + ".asset");
        }
        normal[1].SetSceneEntries(new[] { Entry(golemplains), Entry(blackbeach) });
        looped[1].SetSceneEntries(new[] { Entry(golemplains2), Entry(blackbeach) });
        lemuriantemple = Dlc("DLC2", "lemuriantemple", 2);
        habitat = Dlc("DLC2", "habitat", 3);
        habitatfall = Dlc("DLC2", "habitatfall", 3);
        conduitcanyon = Dlc("DLC3", "conduitcanyon", 4);
        // Only these three are in the scene catalog; the DLC stages are reachable only through
        // their addressable keys.
        SceneCatalog.SetSceneDefs(new[] { golemplains, golemplains2, blackbeach });
        // Game mode index 0 is ClassicRun and index 1 is InfiniteTowerRun; the lobby test relies
        // on this order.
        GameModeCatalog.SetGameModes(new[] { "ClassicRun", "InfiniteTowerRun" });
        Language.currentLanguage = new Language();
        Language.currentLanguage.SetStringByToken("MAP_GOLEMPLAINS_TITLE", "Titanic Plains");
    }

    public override void Dispose()
    {
        SceneCatalog.SetSceneDefs(new SceneDef[0]);
        GameModeCatalog.SetGameModes(new string[0]);
        Language.currentLanguage = null;
        RuleCatalog.allCategoryDefs.Clear();
        RuleCatalog.allRuleDefs.Clear();
        ((List<KeyValuePair<SceneDef, int>>)typeof(StageBans).GetField("extraScenes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        base.Dispose();
    }

    /// <summary>
    /// Creates the asset and registers it under the key, so the plug-in's addressable loads get
    /// these exact instances.
    /// </summary>
    static T Registered<T>(string key) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        Addressables.Register(key, asset);
        return asset;
    }

    static SceneDef Stage(string name, int stageOrder, string nameToken)
    {
        var scene = ScriptableObject.CreateInstance<SceneDef>();
        scene.name = scene.cachedName = scene.baseSceneName = name;
        scene.nameToken = nameToken;
        scene.stageOrder = stageOrder;
        scene.sceneType = SceneType.Stage;
        scene.hasAnyDestinations = scene.validForRandomSelection = true;
        return scene;
    }

    static SceneDef Dlc(string folder, string name, int stageOrder)
    {
        // Name tokens follow the pattern MAP_<NAME>_TITLE; none of them is given a string, so they
        // show raw.
        SceneDef scene = Stage(name, stageOrder, "MAP_" + name.ToUpperInvariant() + "_TITLE");
        Addressables.Register("RoR2/" + folder + "/" + name + "/" + name + ".asset", scene);
        return scene;
    }

    static SceneCollection.SceneEntry Entry(SceneDef scene, float weight = 1f)
        => new SceneCollection.SceneEntry { sceneDef = scene, weight = weight };

    static string Pool(SceneCollection collection)
        => string.Join(", ", collection.sceneEntries.Select(e => e.sceneDef.name + " " + e.weight));

    /// <summary>
    /// For stage rules, choice 0 is On and choice 1 is Off, so index 1 bans.
    /// </summary>
    static RuleChoiceDef Choice(string ruleName, int index) => RuleCatalog.allRuleDefs.Single(r => r.globalName == ruleName).choices[index];

    // The plug-in loaded, the catalog built, and a Classic run with the given stages voted off.
    Run StartRun(params string[] banned)
    {
        Load<UnifiedStagePoolPlugin>();
        RuleCatalog.Init();
        var run = new GameObject("Run").AddComponent<Run>();
        // Each listed key bans its stage group by applying that rule's Off choice.
        foreach (string key in banned) run.ruleBook.ApplyChoice(Choice("USP.Stage." + key, 1));
        return run;
    }

    [Fact]
    public void EveryPoolGetsTheOtherVariantsEntriesAndZeroWeightsTakeTheAddedWeight()
    {
        // A zero-weight entry in the looped stage 2 pool shows that merged entries take
        // AddedStageWeight: normal stage 2 gets golemplains2 at weight 2.
        looped[2].SetSceneEntries(new[] { Entry(golemplains2, 0f) });
        Load<UnifiedStagePoolPlugin>("[Stages]\nReformedAltar = false\nAddedStageWeight = 2\n");
        // Merging appends the other variant's entries that are not already present, so blackbeach
        // is not added twice. With ReformedAltar off, lemuriantemple stays out of the stage 2
        // pool.
        Assert.Equal("golemplains 1, blackbeach 1, golemplains2 1", Pool(normal[1]));
        Assert.Equal("golemplains2 1, blackbeach 1, golemplains 1", Pool(looped[1]));
        Assert.Equal("golemplains2 2", Pool(normal[2]));
    }

    [Fact]
    public void WithMergeAndRoutesOffThePoolsKeepTheirOwnVariantsAndTheAddedStagesTheirExits()
    {
        Load<UnifiedStagePoolPlugin>("[Loops]\nMergeLoopVariants = false\n[Routes]\nRouteStagesUseNormalExit = false\n");
        Assert.Equal("golemplains 1, blackbeach 1", Pool(normal[1]));
        Assert.Equal("golemplains2 1, blackbeach 1", Pool(looped[1]));
        // With routes off, the added stage keeps its own exits, which are unset here.
        Assert.Null(lemuriantemple.destinationsGroup);
        Assert.Null(lemuriantemple.loopedDestinationsGroup);
    }

    [Fact]
    public void DlcStagesJoinTheirTiersAndExtraStagesAreAddedByNameAndStage()
    {
        // A stage registered under the Base folder and named in ExtraStages with its stage number.
        Dlc("Base", "mymap", 3);
        // Of these entries, only mymap:3 changes a pool: lemuriantemple stays in stage 2, and bad
        // adds nothing anywhere.
        Load<UnifiedStagePoolPlugin>("[Stages]\nAddedStageWeight = 0.5\nExtraStages = mymap:3, bad, lemuriantemple:9\n");
        Assert.Equal("lemuriantemple 0.5", Pool(normal[2]));
        Assert.Equal("lemuriantemple 0.5", Pool(looped[2]));
        // Every added stage takes AddedStageWeight 0.5, in both the normal and the looped pool of
        // its tier.
        Assert.Equal("habitat 0.5, habitatfall 0.5, mymap 0.5", Pool(normal[3]));
        Assert.Equal("habitat 0.5, habitatfall 0.5, mymap 0.5", Pool(looped[3]));
        Assert.Equal("conduitcanyon 0.5", Pool(normal[4]));
        Assert.Equal("conduitcanyon 0.5", Pool(looped[4]));
    }

    [Fact]
    public void AddedStagesExitIntoTheNextNormalPoolsAndThePoolsAreLogged()
    {
        Load<UnifiedStagePoolPlugin>();
        // An added stage of tier n exits into the pools of tier n + 1: lemuriantemple at 2 leads
        // to 3, and conduitcanyon at 4 leads to looped 5.
        Assert.Same(normal[3], lemuriantemple.destinationsGroup);
        Assert.Same(looped[3], lemuriantemple.loopedDestinationsGroup);
        Assert.Same(normal[4], habitatfall.destinationsGroup);
        Assert.Same(looped[5], conduitcanyon.loopedDestinationsGroup);
        Assert.Contains("sgStage1: golemplains, blackbeach, golemplains2", Lines(LogLevel.Info));
        Assert.Contains("loopSgStage3: habitat, habitatfall", Lines(LogLevel.Info));
        // One log line per pool: five normal and five looped, and every one contains gStage.
        Assert.Equal(10, Lines(LogLevel.Info).Count(l => l.Contains("gStage")));
    }

    [Fact]
    public void TheRuleCatalogGetsAStagesCategoryWithAnOnOffRulePerStageGroup()
    {
        Load<UnifiedStagePoolPlugin>();
        RuleCatalog.Init();
        RuleCategoryDef stages = RuleCatalog.allCategoryDefs.Last();
        // The Stages category is added after the catalog's other category, so it is the last of
        // two.
        Assert.Equal(2, RuleCatalog.allCategoryDefs.Count);
        Assert.Equal("USP_RULE_HEADER_STAGES", stages.displayToken);
        Assert.Equal(RuleCatalog.RuleCategoryType.StripVote, stages.ruleCategoryType);
        Assert.Equal(new[] { "USP.Stage.blackbeach", "USP.Stage.golemplains", "USP.Stage.lemuriantemple", "USP.Stage.habitat",
            "USP.Stage.habitatfall", "USP.Stage.conduitcanyon" }, stages.children.Select(r => r.globalName));
        // Child 1 is the golemplains rule; its Off choice carries both golemplains and
        // golemplains2, so one vote bans both variants.
        RuleDef plains = stages.children[1];
        Assert.Equal(new[] { "On", "Off" }, plains.choices.Select(c => c.localName));
        Assert.Equal(0, plains.defaultChoiceIndex);
        Assert.Equal(new[] { golemplains, golemplains2 }, ((StageBans.StageGroup)plains.choices[1].extraData).scenes);

        Assert.Equal("Stages", Language.GetString("USP_RULE_HEADER_STAGES"));
        // A rule's text is the stage's localized name plus its stage number; a token with no
        // string stays as it is.
        Assert.Equal("Titanic Plains - Stage 1", Language.GetString("USP_STAGE_golemplains"));
        Assert.Equal("MAP_LEMURIANTEMPLE_TITLE - Stage 2", Language.GetString("USP_STAGE_lemuriantemple"));
        // Shown in a lobby for a Classic run, hidden for another mode.
        var lobby = new GameObject("Lobby").AddComponent<PreGameController>();
        Assert.False(stages.hiddenTest());
        // Index 1 is InfiniteTowerRun in the mode catalog the constructor set up.
        lobby.gameModeIndex = (GameModeIndex)1;
        Assert.True(stages.hiddenTest());
    }

    [Fact]
    public void TheStagesCategoryGetsCroppedPreviewsAndNoRandomButton()
    {
        // A 256 by 128 preview is cropped to a 128 square for the rule's icons.
        golemplains.previewTexture = new Texture2D(256, 128, TextureFormat.RGBA32, false);
        Run run = StartRun();
        var controller = new GameObject("Category").AddComponent<RuleCategoryController>();
        controller.popoutRandomButtonContainer = new GameObject("Random");
        controller.SetData(RuleCatalog.allCategoryDefs.Last(), new RuleChoiceMask(), run.ruleBook);
        Assert.False(controller.popoutRandomButtonContainer.activeSelf);
        // Icon element 2 is golemplains' On choice, after blackbeach's On and Off.
        Sprite on = controller.popoutButtonIconAllocator.elements[2].choiceDef.sprite;
        Assert.Equal(128, on.texture.width);
        Assert.Equal(128, on.texture.height);
        // The Off choice gets its own sprite instead of reusing the On sprite.
        Assert.NotSame(on, Choice("USP.Stage.golemplains", 1).sprite);
        // A stage with no preview texture still gets an 8-pixel-wide sprite.
        Assert.Equal(8, Choice("USP.Stage.blackbeach", 0).sprite.texture.width);
    }

    [Fact]
    public void BannedStagesAreTakenOutOfTheNormalPickUnlessEveryChoiceIsBanned()
    {
        Run run = StartRun("golemplains");
        var choices = new WeightedSelection<SceneDef>();
        choices.AddChoice(golemplains, 1f);
        choices.AddChoice(blackbeach, 1f);
        // The banned stage is removed from the caller's selection itself, leaving one entry.
        run.PickNextStageScene(choices);
        Assert.Same(blackbeach, run.nextStageScene);
        Assert.Equal(1, choices.Count);

        run.ruleBook.ApplyChoice(Choice("USP.Stage.blackbeach", 1));
        choices.AddChoice(golemplains, 1f);
        run.PickNextStageScene(choices);
        // When every candidate is banned, the selection is left whole and the warning is logged
        // once.
        Assert.Equal(2, choices.Count);
        Assert.Single(Lines(LogLevel.Warning), "Stage filter: every stage that could come next is banned; ignoring the bans for this pick.");
    }

    [Fact]
    public void RandomStageOrderSwapsABannedPickForAnAllowedStage()
    {
        Run run = StartRun("golemplains");
        run.ruleBook.ApplyChoice(Choice("Misc.StageOrder", 1));
        var choices = new WeightedSelection<SceneDef>();
        choices.AddChoice(golemplains, 1f);
        // Each pass clears nextStageScene so the pick runs anew; eight passes make a chance match
        // unlikely.
        for (int i = 0; i < 8; i++)
        {
            run.nextStageScene = null;
            run.PickNextStageScene(choices);
            // golemplains2 is banned with golemplains as one group, so blackbeach is the only
            // allowed stage in the catalog.
            Assert.Same(blackbeach, run.nextStageScene);
        }
        Assert.Contains(Lines(LogLevel.Info), l => l.StartsWith("Stage filter: Random stage order picked banned golemplains"));
    }

    [Fact]
    public void ALunarSeerShowingABannedStageShowsAnotherOrTurnsOff()
    {
        SceneDef snowyforest = Stage("snowyforest", 1, "MAP_SNOWYFOREST_TITLE");
        SceneCatalog.SetSceneDefs(new[] { golemplains, golemplains2, blackbeach, snowyforest });
        Run run = StartRun("golemplains");
        run.nextStageScene = blackbeach;
        var bazaar = new GameObject("Bazaar").AddComponent<BazaarController>();
        bazaar.seerStations = new[] { blackbeach, golemplains }.Select(target =>
        {
            var seer = new GameObject("Seer").AddComponent<SeerStationController>();
            seer.gameObject.AddComponent<PurchaseInteraction>();
            seer.SetTargetScene(target);
            return seer;
        }).ToArray();
        bazaar.SetUpSeerStations();
        // The second seer's banned golemplains is replaced with snowyforest, the remaining stage-1
        // scene that the first seer isn't showing.
        Assert.Equal((int)snowyforest.sceneDefIndex, bazaar.seerStations[1].targetSceneDefIndex);

        // With Siphoned Forest gone, the only other stage is shown by the first seer.
        SceneCatalog.SetSceneDefs(new[] { golemplains, golemplains2, blackbeach });
        bazaar.seerStations[1].SetTargetScene(golemplains2);
        bazaar.SetUpSeerStations();
        // No allowed stage is left to show, so the seer's purchase interaction is turned off.
        Assert.False(bazaar.seerStations[1].GetComponent<PurchaseInteraction>().available);
    }

    [Fact]
    public void ReincarnationRerollsABannedStageFromItsCollection()
    {
        Run run = StartRun("golemplains");
        var zone = new GameObject("Zone").AddComponent<CursedBookSacrificeZone>();
        zone.sceneCollection = normal[1];
        // The merged stage 1 pool holds golemplains, blackbeach and golemplains2; with the plains
        // group banned, every reroll lands on blackbeach.
        for (int i = 0; i < 8; i++) Assert.Same(blackbeach, zone.GetNextScene());
    }

    [Fact]
    public void ThePauseMenuGetsABannedStagesButtonThatListsTheBans()
    {
        StartRun("golemplains", "blackbeach");
        var panel = new GameObject("MainPanel");
        var column = new GameObject("Buttons");
        column.transform.SetParent(panel.transform);
        foreach (string name in new[] { "Resume", "Settings", "Stats", "Menu", "Quit" })
        {
            var button = new GameObject(name);
            button.AddComponent<Button>();
            new GameObject("Label").AddComponent<LanguageTextMeshController>().transform.SetParent(button.transform);
            button.transform.SetParent(column.transform);
        }
        var pause = new GameObject("Pause");
        pause.SetActive(false);
        pause.AddComponent<PauseScreenController>().mainPanel = panel;
        pause.SetActive(true);

        // The new button is placed at child index 3, just before the fourth of the five existing
        // buttons.
        Transform added = column.transform.GetChild(3);
        Assert.Equal("USP_BannedStagesButton", added.name);
        Assert.Equal("USP_PAUSE_BANNED_STAGES", added.GetComponentInChildren<LanguageTextMeshController>().token);
        added.GetComponent<Button>().onClick.Invoke();
        var dialog = Object.FindObjectOfType<SimpleDialogBox>();
        Assert.Equal("USP_BANLIST_HEADER", dialog.headerToken.token);
        // Bans are listed under their stage number, with names localized where a string exists.
        Assert.Equal("<style=cIsUtility>Stage 1:</style> MAP_BLACKBEACH_TITLE, Titanic Plains", dialog.descriptionToken.token);
    }

    [Fact]
    public void WithTheStageFilterOffTheCategoryIsHiddenAndBansAreIgnored()
    {
        Load<UnifiedStagePoolPlugin>("[Stage Filter]\nEnabled = false\n");
        RuleCatalog.Init();
        new GameObject("Lobby").AddComponent<PreGameController>();
        // With the filter disabled, the category is hidden even in a Classic lobby, and Off votes
        // no longer filter picks.
        Assert.True(RuleCatalog.allCategoryDefs.Last().hiddenTest());
        var run = new GameObject("Run").AddComponent<Run>();
        run.ruleBook.ApplyChoice(Choice("USP.Stage.golemplains", 1));
        var choices = new WeightedSelection<SceneDef>();
        choices.AddChoice(golemplains, 1f);
        choices.AddChoice(blackbeach, 1f);
        run.PickNextStageScene(choices);
        Assert.Equal(2, choices.Count);
    }

    [Fact]
    public void WithStageFilterInstalledNoLobbyHookIsAddedAndItSaysSo()
    {
        // The StageFilter plug-in's assembly is loaded alongside this one; the plug-in then adds
        // no Stages category but still registers its language strings.
        Load<UnifiedStagePoolPlugin>(null, typeof(StageFilterPlugin).Assembly);
        RuleCatalog.Init();
        Assert.Single(RuleCatalog.allCategoryDefs);
        Assert.Equal("USP_RULE_HEADER_STAGES", Language.GetString("USP_RULE_HEADER_STAGES"));
        Assert.StartsWith("StageFilter is installed, so UnifiedStagePool's own Stages lobby category is not added.", Assert.Single(Lines(LogLevel.Warning)));
    }
}
