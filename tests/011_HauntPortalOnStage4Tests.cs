/*
 * Checks the HauntPortalOnStage4 plugin in three areas: it opens an encrypted portal when the
 * teleporter charges, it replaces the Commencement frog's portal, and it handles portals in the
 * Void Fields. Prefab registers named assets with Addressables so the plugin can load them. Frog
 * sets up the frog and the assets its portal choices need. ChargeTeleporter builds a director, run
 * and teleporter and raises the global charged event. Most tests pass the Vanilla config so the
 * frog's portal stays as it is.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HauntPortalOnStage4;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using VoidLocusAfterMithrix;
using Xunit;

public class HauntPortalOnStage4Tests : PartTest
{
    const string Vanilla = "[Commencement Frog]\nPortal = Vanilla\n";
    /// <summary>
    /// The Void Fields scene the Null Portal must lead to, and the only entry in the scene catalog.
    /// </summary>
    readonly SceneDef arena = ScriptableObject.CreateInstance<SceneDef>();

    public HauntPortalOnStage4Tests()
    {
        arena.cachedName = "arena";
        // xUnit builds a new instance per test, so each test starts with a catalog holding only
        // this arena.
        SceneCatalog.SetSceneDefs(new[] { arena });
    }

    // A prefab asset registered under its key, named after the key's file.
    static GameObject Prefab(string key, params Type[] components)
    {
        // A key ending in PortalArena.prefab gives an object named PortalArena, which the frog
        // test compares with the card's prefab name.
        var go = new GameObject(key.Split('/').Last().Replace(".prefab", ""));
        foreach (Type t in components) go.AddComponent(t);
        Addressables.Register(key, go);
        return go;
    }

    static InteractableSpawnCard Card(string name, GameObject prefab = null)
    {
        var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        card.name = name;
        card.prefab = prefab;
        return card;
    }

    // The frog with its usual card, the void portal's card and the Null Portal prefab.
    static PortalSpawner Frog()
    {
        // The frog is reached through its registered prefab asset, so the plugin must change that
        // prefab's PortalSpawner.
        var frog = Prefab("RoR2/Base/moon/FrogInteractable.prefab", typeof(PortalSpawner)).GetComponent<PortalSpawner>();
        frog.portalSpawnCard = Card("iscShopPortal");
        Addressables.Register("RoR2/DLC1/PortalVoid/iscVoidPortal.asset", Card("iscVoidPortal", Prefab("RoR2/DLC1/PortalVoid/PortalVoid.prefab")));
        Prefab("RoR2/Base/PortalArena/PortalArena.prefab", typeof(SceneExitController), typeof(NetworkIdentity))
            .GetComponent<SceneExitController>().useRunNextStageScene = true;
        return frog;
    }

    static TeleporterInteraction ChargeTeleporter(int stageClearCount)
    {
        new GameObject("Director").AddComponent<DirectorCore>();
        // stageClearCount 3 means the teleporter charges on the fourth stage.
        new GameObject("Run").AddComponent<Run>().stageClearCount = stageClearCount;
        var tp = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        tp.transform.position = new Vector3(10, 0, 0);
        // Invokes the global event directly, so every handler the plugin added runs before the
        // asserts.
        TeleporterInteraction.onTeleporterChargedGlobal(tp);
        return tp;
    }

    static PortalSpawner Spawner(string cardName, ExpansionDef requiredExpansion)
    {
        var spawner = new GameObject("PortalSpawner").AddComponent<PortalSpawner>();
        spawner.portalSpawnCard = Card(cardName);
        spawner.requiredExpansion = requiredExpansion;
        spawner.spawnPreviewMessageToken = "PORTAL_VOID_WILL_OPEN";
        return spawner;
    }

    [Fact]
    public void EncryptedPortalOpensOnStage4WhereTheTeleporterFaces()
    {
        Addressables.Register("RoR2/DLC3/iscHardwareProgPortal_Haunt.asset", Card("iscHaunt", Prefab("RoR2/DLC3/HauntPortal.prefab")));
        Load<HauntPortalPlugin>(Vanilla);
        ChargeTeleporter(3);
        // No spot is found around the teleporter, so it is placed 12 ahead, 5 up.
        Assert.Equal(new Vector3(10, 5, 12), GameObject.Find("HauntPortal(Clone)").transform.position);
        Assert.Equal("<style=cIsUtility>An Encrypted Portal has opened...</style>", Assert.Single(Chat.log));
        Assert.Single(Lines(LogLevel.Info), "Spawned Solutional Haunt portal at (10.00, 5.00, 12.00)");
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("[General]\nApplyOnLoops = true\n", true)]
    public void OnLaterLoopsItOpensOnlyWithApplyOnLoops(string cfg, bool opens)
    {
        Addressables.Register("RoR2/DLC3/iscHardwareProgPortal_Haunt.asset", Card("iscHaunt", Prefab("RoR2/DLC3/HauntPortal.prefab")));
        Load<HauntPortalPlugin>(Vanilla + cfg);
        // A later clear count, where the portal opens only when ApplyOnLoops is set.
        ChargeTeleporter(8);
        // The bool conversion tests whether Find returned an object.
        Assert.Equal(opens, (bool)GameObject.Find("HauntPortal(Clone)"));
    }

    [Fact]
    public void FrogOpensANullPortal()
    {
        PortalSpawner frog = Frog();
        Load<HauntPortalPlugin>();
        // The plugin swaps the frog's card for a NullPortalSpawnCard built on the PortalArena
        // prefab.
        var card = Assert.IsType<NullPortalSpawnCard>(frog.portalSpawnCard);
        Assert.Equal("iscNullPortalFrog", card.name);
        Assert.Equal("PortalArena", card.prefab.name);
        Assert.Equal("<style=cIsUtility>A Null Portal has opened...</style>", frog.spawnMessageToken);
        // The prefab must be registered as a network prefab so clients can spawn it.
        Assert.Contains(card.prefab, ClientScene.prefabs);
    }

    [Theory]
    [InlineData("VoidLocus", "iscVoidPortal")]
    [InlineData("Vanilla", "iscShopPortal")]
    public void FrogCanOpenTheVoidLocusOrItsUsualPortal(string portal, string card)
    {
        PortalSpawner frog = Frog();
        Load<HauntPortalPlugin>("[Commencement Frog]\nPortal = " + portal + "\n");
        Assert.Equal(card, frog.portalSpawnCard.name);
    }

    [Fact]
    public void FrogsNullPortalLeadsToTheVoidFields()
    {
        PortalSpawner frog = Frog();
        Load<HauntPortalPlugin>();
        new GameObject("Director").AddComponent<DirectorCore>();
        var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct };
        // Spawning through DirectorCore exercises the card's own spawn logic, not just its fields.
        GameObject portal = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(frog.portalSpawnCard, rule, null));
        var exit = portal.GetComponent<SceneExitController>();
        Assert.False(exit.useRunNextStageScene);
        // The spawned exit goes to the catalog's arena scene instead of the run's next stage.
        Assert.Same(arena, exit.destinationScene);
    }

    [Fact]
    public void NullPortalClosesInTheVoidFieldsAtStageStartAndAfterTheArenaIsCompleted()
    {
        GameObject prefab = Prefab("RoR2/Base/PortalArena/PortalArena.prefab", typeof(SceneExitController));
        Load<HauntPortalPlugin>(Vanilla);
        // With the current scene set to arena, the plugin acts on the Null Portal it finds at
        // stage start.
        SceneCatalog.mostRecentSceneDef = arena;
        var portal = new GameObject("PortalArena").AddComponent<SceneExitController>();
        new GameObject("Stage").AddComponent<Stage>();
        EngineLoop.Frame();
        // The portal in the scene is deactivated while the registered prefab stays active.
        Assert.False(portal.gameObject.activeSelf);
        Assert.True(prefab.activeSelf);
        Assert.Contains("Closed the Void Fields' Null Portal.", Lines(LogLevel.Info));

        var mission = new GameObject("ArenaMissionController").AddComponent<ArenaMissionController>();
        mission.clearedEffect = new GameObject("ClearedEffect");
        var next = new GameObject("Exit").AddComponent<SceneExitController>();
        var fixedExit = new GameObject("FixedExit").AddComponent<SceneExitController>();
        next.useRunNextStageScene = true;
        // Both exits sit under the cleared effect; only the one using the run's next stage is
        // expected to be disabled.
        next.transform.SetParent(mission.clearedEffect.transform);
        fixedExit.transform.SetParent(mission.clearedEffect.transform);
        next.gameObject.SetActive(false);
        mission.clearedEffect.SetActive(false);
        // Entering MissionCompleted is what makes the plugin act on the exits on the next frame.
        mission.gameObject.AddComponent<EntityStateMachine>().SetNextState(new ArenaMissionController.MissionCompleted());
        EngineLoop.Frame();
        Assert.False(next.enabled);
        Assert.True(fixedExit.enabled);
    }

    [Fact]
    public void VoidPortalAlwaysOpensInTheVoidFields()
    {
        Load<HauntPortalPlugin>(Vanilla);
        SceneCatalog.mostRecentSceneDef = arena;
        var dlc1 = ScriptableObject.CreateInstance<ExpansionDef>();
        new GameObject("Run").AddComponent<Run>().enabledExpansions.Add(dlc1);
        PortalSpawner spawner = Spawner("iscVoidPortal", dlc1);
        EngineLoop.Frame();
        // In the Void Fields, with its expansion enabled, the void portal spawner is made to spawn
        // and posts its preview message.
        Assert.True(spawner.WillSpawn);
        Assert.Equal("PORTAL_VOID_WILL_OPEN", Assert.Single(Chat.log));
    }

    [Theory]
    [InlineData("iscShopPortal", true, "arena")]
    [InlineData("iscVoidPortal", false, "arena")]
    [InlineData("iscVoidPortal", true, "moon")]
    public void OtherPortalsAndDisabledExpansionsAreLeftAlone(string card, bool expansionEnabled, string scene)
    {
        Load<HauntPortalPlugin>(Vanilla);
        SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        SceneCatalog.mostRecentSceneDef.cachedName = scene;
        var dlc1 = ScriptableObject.CreateInstance<ExpansionDef>();
        var run = new GameObject("Run").AddComponent<Run>();
        if (expansionEnabled) run.enabledExpansions.Add(dlc1);
        PortalSpawner spawner = Spawner(card, dlc1);
        EngineLoop.Frame();
        // Each row breaks one condition (another card, a disabled expansion or another scene), and
        // then nothing spawns or is announced.
        Assert.False(spawner.WillSpawn);
        Assert.Empty(Chat.log);
    }

    [Fact]
    public void WarnsWhenVoidLocusAfterMithrixIsInstalled()
    {
        Load<HauntPortalPlugin>(null, typeof(VoidLocusAfterMithrixPlugin).Assembly);
        // Passing the assembly makes the other mod count as installed.
        Assert.Contains(Lines(LogLevel.Warning), l => l.StartsWith("The VoidLocusAfterMithrix mod is still installed."));
    }

    public override void Dispose()
    {
        // The chat log, network prefabs and scene catalog are static, so they are reset before the
        // base cleanup.
        Chat.log.Clear();
        ClientScene.prefabs.Clear();
        SceneCatalog.mostRecentSceneDef = null;
        SceneCatalog.SetSceneDefs(new SceneDef[0]);
        base.Dispose();
    }
}
