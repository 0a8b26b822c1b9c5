/*
 * Tests for a part that keeps the teleporter locked behind the Access Node mission on the third
 * stage. Begin loads the part from a config text, loads content, makes a run with two stages
 * cleared, sets the map's scene and a fresh teleporter, then starts a stage. Mission builds the
 * controller the part watches, and Locked reads the teleporter's interactability with a null
 * interactor. Dispose resets every static the part and game share, including two private static
 * fields cleared by reflection, so no test's state reaches the next one.
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using LOP;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.PointOfInterest;
using Stage3AccessNodes;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class Stage3AccessNodesTests : PartTest
{
    // The node states, as the part tells them apart: by their class name.
    class Idle : EntityState { }
    class Complete : EntityState { }

    /// <summary>
    /// Made anew by every Begin; all lock and prompt asserts query this instance.
    /// </summary>
    TeleporterInteraction tp;

    // The part loaded with the game's content, a run on its third stage, and the stage started on
    // the given map.
    void Begin(string cfg = null, string scene = "golemplains", params Assembly[] others)
    {
        // The flag is static, so it is cleared before loading; otherwise a value left over could
        // satisfy the first assert of the guarantee test by itself.
        AccessCodesMissionController.forceAccessNode = false;
        Load<Stage3AccessNodesPlugin>(cfg, others);
        ContentManager.LoadContent();
        // Two clears mean the third stage; TheLockFollowsItsSwitchAndTheLoops raises this to 4 or
        // 5 after Begin to test later loops.
        new GameObject("Run").AddComponent<Run>().stageClearCount = 2;
        var def = ScriptableObject.CreateInstance<SceneDef>();
        def.cachedName = scene;
        def.sceneType = SceneType.Stage;
        // Set before NextStage so the stage start already sees the map name, which picks the
        // guarantee list ("HabitatFall") or the node placement path ("habitat").
        SceneCatalog.mostRecentSceneDef = def;
        tp = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        NextStage();
    }

    static void NextStage()
    {
        // A new Stage plus one frame counts as a stage start;
        // TheFinalActivatedCodeUnlocksUntilTheNextStage calls this again to check that an unlock
        // is dropped on the next stage.
        new GameObject("Stage").AddComponent<Stage>();
        EngineLoop.Frame();
    }

    // The map's mission: code 2 of 5, with one node in the given state.
    static AccessCodesMissionController Mission(EntityState state)
    {
        var node = new GameObject("Node");
        // The part reads only the state's class name, so the empty nested Idle and Complete
        // classes are enough.
        node.AddComponent<EntityStateMachine>().SetState(state);
        var mc = new GameObject("Mission").AddComponent<AccessCodesMissionController>();
        // At 2 of 5 the code is unfinished; setting _currentCode to 5 is what the tests use to
        // complete it.
        mc._finalCode = 5;
        mc._currentCode = 2;
        mc.nodes = new[] { new AccessCodesNodeData { node = node } };
        return mc;
    }

    // A Newt Altar at the origin, facing +z: the first node goes 6 m in front of it.
    static void Altar() => new GameObject("Altar").AddComponent<PortalStatueBehavior>().portalType = PortalStatueBehavior.PortalType.Shop;

    /// <summary>
    /// Only ConditionsNotMet counts as locked; Available or any other value reads as unlocked.
    /// </summary>
    bool Locked() => tp.GetInteractability(null) == Interactability.ConditionsNotMet;

    public override void Dispose()
    {
        AccessCodesMissionController.forceAccessNode = false;
        SceneCatalog.mostRecentSceneDef = null;
        SetupDLC3AccessNode.accessNodeMissionController = null;
        PointOfInterestManager.Singleton = null;
        EffectCatalog.SetEntries(new EffectDef[0]);
        Chat.log.Clear();
        // Turned back on because the client test sets it to false.
        NetworkServer.active = true;
        // Static events and delegates outlive the test class, so they are nulled by reflection
        // before the base cleanup.
        typeof(Stage).GetField("onStageStartGlobal", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(ContentManager).GetField("collectContentPackProviders", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        base.Dispose();
    }

    [Theory]
    [InlineData(true, "golemplains", true)]
    [InlineData(false, "HabitatFall", true)]
    [InlineData(false, "golemplains", false)]
    public void TheMissionIsGuaranteedOnAllMapsOrOnTheListedScenes(bool allMaps, string scene, bool forced)
    {
        // bool.ToString gives "True" or "False", so the first row builds
        // "[Spawn]\nGuaranteeOnAllMaps = True\n".
        Begin("[Spawn]\nGuaranteeOnAllMaps = " + allMaps + "\n", scene);
        Assert.Equal(allMaps, AccessCodesMissionController.forceAccessNode);
        Mission(new Idle());
        // Rows: with all maps the flag is set at load already; on "HabitatFall" it is set only
        // once a mission controller exists; on golemplains without the switch it stays false.
        Assert.Equal(forced, AccessCodesMissionController.forceAccessNode);
    }

    [Fact]
    public void TheTeleporterStaysLockedWithItsPromptUntilTheCodeIsComplete()
    {
        Begin("[Teleporter]\nLockedPrompt = Nodes first\n");
        var mc = Mission(new Idle());
        Assert.Equal(Interactability.ConditionsNotMet, tp.GetInteractability(null));
        // The configured LockedPrompt replaces the context string while locked; at code 5 the
        // default token comes back.
        Assert.Equal("Nodes first", tp.GetContextString(null));
        mc._currentCode = 5;
        Assert.Equal(Interactability.Available, tp.GetInteractability(null));
        Assert.Equal("TELEPORTER_BEGIN_CONTEXT", tp.GetContextString(null));
    }

    [Theory]
    [InlineData("", 5, true)]
    [InlineData("[Teleporter]\nApplyOnLoops = false\n", 4, true)]
    [InlineData("[Teleporter]\nApplyOnLoops = false\n", 5, false)]
    [InlineData("[Teleporter]\nLockUntilNodesComplete = false\n", 2, false)]
    public void TheLockFollowsItsSwitchAndTheLoops(string cfg, int stagesCleared, bool locked)
    {
        Begin(cfg);
        Run.instance.stageClearCount = stagesCleared;
        Mission(new Idle());
        Assert.Equal(locked, Locked());
    }

    [Fact]
    public void NothingLocksWhenTheRunLacksTheMissionsExpansion()
    {
        Begin();
        // A new ExpansionDef the run does not have, so the part leaves the teleporter alone.
        Mission(new Idle()).requiredExpansion = ScriptableObject.CreateInstance<ExpansionDef>();
        Assert.False(Locked());
    }

    [Fact]
    public void TheFinalActivatedCodeUnlocksUntilTheNextStage()
    {
        Begin();
        // Two nodes, only the first one hit: neither its code nor its state unlocks.
        var mc = Mission(new Complete());
        mc.nodes = new[] { mc.nodes[0], new AccessCodesNodeData { node = new GameObject("Node") } };
        mc.ActivateCode();
        Assert.True(Locked());
        // Only an activation while the code is final unlocks; resetting the code to 2 afterwards
        // shows the unlock is latched until NextStage.
        mc._currentCode = 5;
        mc.ActivateCode();
        Assert.Contains("Access code activated - teleporter unlocked.", Lines(BepInEx.Logging.LogLevel.Info));
        mc._currentCode = 2;
        Assert.False(Locked());
        NextStage();
        Assert.True(Locked());
    }

    [Fact]
    public void ProgressIsLoggedOnChangeAndACompleteNodeLatches()
    {
        Begin();
        var mc = Mission(new Idle());
        // The state is read over these frames; the assert expects a single Idle line, so an
        // unchanged state is not logged again.
        EngineLoop.Run(2, 0.25f);
        mc.nodes[0].node.GetComponent<EntityStateMachine>().SetState(new Complete());
        EngineLoop.Run(2, 0.25f);
        Assert.Equal(new[] { "Access nodes: code 2/5 nodes: Idle", "Access nodes: code 2/5 nodes: Complete [complete]" },
            Lines(BepInEx.Logging.LogLevel.Info).Where(l => l.StartsWith("Access nodes:")));
        // Back to Idle after a Complete, yet still unlocked: a complete node latches.
        mc.nodes[0].node.GetComponent<EntityStateMachine>().SetState(new Idle());
        Assert.False(Locked());
    }

    [Fact]
    public void TheAlternateFightUnlocksTheTeleporter()
    {
        Begin();
        var mc = Mission(new Idle());
        Assert.True(Locked());
        // The alternate-fight event alone unlocks, with no node or code progress.
        mc.onTriggerAlternateFightServer.Invoke();
        Assert.Contains("Access nodes completed - teleporter unlocked.", Lines(BepInEx.Logging.LogLevel.Info));
        Assert.False(Locked());
    }

    [Fact]
    public void ALivingPlayerWithinRangeActivatesTheWalkUpNode()
    {
        Begin(scene: "habitat");
        Altar();
        EngineLoop.Run(4, 1f);
        // One altar gives one custom node 6 m in front of it, at (0, 0, 6).
        Assert.Contains("Placed 1 custom Access Node(s) (1 at Newt Altars).", Lines(BepInEx.Logging.LogLevel.Info));
        Assert.True(Locked());

        var body = new GameObject("Body");
        body.AddComponent<CharacterBody>();
        var health = body.AddComponent<HealthComponent>();
        // 12.5 m from the altar is 6.5 m from the node, which stays out of range.
        body.transform.position = new Vector3(0f, 0f, 12.5f);
        health.health = 100f;
        var player = new GameObject("Player");
        player.AddComponent<CharacterMaster>().body = body.GetComponent<CharacterBody>();
        player.AddComponent<PlayerCharacterMasterController>();
        EngineLoop.Frame(0.3f);
        Assert.True(Locked());

        body.transform.position = new Vector3(0f, 0f, 6f);
        // On the node but with zero health, so a dead player does not count.
        health.health = 0f;
        EngineLoop.Frame(0.3f);
        Assert.True(Locked());

        health.health = 100f;
        EngineLoop.Frame(0.3f);
        // Alive on the node: one activation line and one all-done line go to chat, and the lock
        // lifts.
        Assert.Equal(new[] { "<color=#8fd4ff>Access Node activated (1/1)</color>", "<color=#8fd4ff>All Access Nodes activated - the teleporter is unlocked.</color>" }, Chat.log);
        Assert.False(Locked());
    }

    [Fact]
    public void ClientsShowEachNodeFromTheRegisteredEffect()
    {
        Begin(scene: "habitat");
        // As a client the teleporter starts unlocked; only a received node effect brings the lock.
        NetworkServer.active = false;
        var fx = Resources.FindObjectsOfTypeAll<S3NodeFx>().Single().gameObject;
        Assert.Equal(Interactability.Available, tp.GetInteractability(null));

        // The two spawns differ only in genericUInt: the first shows the off model at the origin,
        // the second swaps it for the on model and the success effect.
        EffectManager.SpawnEffect(fx, new EffectData { origin = new Vector3(1f, 2f, 3f), genericUInt = 0x10000 }, true);
        EngineLoop.Frame();
        var off = GameObject.Find("S3NodeOff(Clone)");
        Assert.Equal(new Vector3(1f, 2f, 3f), off.transform.position);
        // The spawned effect leaves no second S3NodeFx behind.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<S3NodeFx>(), f => f.gameObject != fx);
        Assert.True(Locked());

        EffectManager.SpawnEffect(fx, new EffectData { origin = new Vector3(1f, 2f, 3f), genericUInt = 0x10100 }, true);
        EngineLoop.Frame();
        Assert.False(off);
        Assert.NotNull(GameObject.Find("S3NodeOn(Clone)"));
        Assert.NotNull(GameObject.Find("RoR2/DLC3/AccessCodesNode/NodeSuccessVFX.prefab(Clone)"));
        Assert.False(Locked());
    }

    [Fact]
    public void WithLocationsOfPrecipitationARealMissionIsAdded()
    {
        // Loading SetupDLC3AccessNode's assembly beside the part makes it add a real mission node
        // at the altar spot, registered as a point of interest, instead of its own placed nodes.
        Begin(null, "habitat", typeof(SetupDLC3AccessNode).Assembly);
        Altar();
        EngineLoop.Run(4, 1f);
        Assert.Contains("Added a real Access Node mission to this map.", Lines(BepInEx.Logging.LogLevel.Info));
        var data = Assert.Single(AccessCodesMissionController.instance.nodes);
        Assert.Equal(0, data.id);
        Assert.Equal(new Vector3(0f, 0f, 6f), data.node.transform.position);
        Assert.Equal(new Vector3(0f, 0f, 6f), PointOfInterestManager.Singleton.PointsOfInterest.Single().transform.position);
        Assert.DoesNotContain(Lines(BepInEx.Logging.LogLevel.Info), l => l.StartsWith("Placed"));
        Assert.True(Locked());
    }

    [Fact]
    public void DisabledThePartPatchesAndForcesNothing()
    {
        // When disabled, no node effect is registered, nothing is forced and the teleporter stays
        // usable.
        Begin("[General]\nEnabled = false\n");
        Mission(new Idle());
        Assert.False(AccessCodesMissionController.forceAccessNode);
        Assert.Empty(Resources.FindObjectsOfTypeAll<S3NodeFx>());
        Assert.False(Locked());
    }
}
