/*
 * Tests the Aurelionite plug-in by raising the game's own entry points in turn. Game clears the
 * content providers and item indices, loads the plug-in with any other mod assemblies, and builds
 * the item and pickup catalogs. It also parks the titan's master prefab under an inactive parent,
 * registers its spawn card, runs onLoad and makes a living player holding one seed. Tests then
 * open fights through GoldTitanManager, move time with Tick and EngineLoop, and read health after
 * a fixed 100-damage hit. Much of the plug-in's state is static, so Dispose resets the game
 * catalogs and, by reflection, every private static field of the plug-in.
 */
using System;
using System.Linq;
using System.Reflection;
using AurelioniteRework;
using EntityStates;
using EntityStates.Missions.Goldshores;
using ItemQualities;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Items;
using RoR2.Navigation;
using StormboundFalseSon;
using UnityEngine;
using UnityEngine.AddressableAssets;
using VoidlingRework;
using Xunit;

public class AurelioniteReworkTests : PartTest
{
    /// <summary>
    /// The Halcyon Seed item; Game gives it item and pickup index 0.
    /// </summary>
    static ItemDef Seed => RoR2Content.Items.TitanGoldDuringTP;
    CharacterBody player;
    GameObject prefabs;
    /// <summary>
    /// Items appended to the item catalog after the game's own; a test sets them before calling
    /// Game.
    /// </summary>
    ItemDef[] extraItems = new ItemDef[0];

    // The plug-in after the game's load: the seed (item and pickup 0), PercentMaxHealth and the
    // items of the other mods loaded; the titan's card; a living player holding a seed.
    void Game(string cfg = null, params Assembly[] others)
    {
        ClearContentProviders();
        // Every RoR2Content item index is reset, so the catalog built below assigns fresh ones.
        foreach (FieldInfo f in typeof(RoR2Content.Items).GetFields()) ((ItemDef)f.GetValue(null)).itemIndex = ItemIndex.None;
        Load<AurelioniteReworkPlugin>(cfg, others);
        ContentManager.LoadContent();
        // The order sets the indices: the seed is 0, PercentMaxHealth is 1, then come the loaded
        // items, then extraItems.
        ItemCatalog.SetItemDefs(new[] { Seed, RoR2Content.Items.PercentMaxHealth }.Concat(ItemCatalog.allItemDefs).Concat(extraItems).ToArray());
        // One pickup per item, in the same order, so each pickup index equals its item's index.
        PickupCatalog.SetEntries(ItemCatalog.allItemDefs.Select(d => new PickupDef { itemIndex = d.itemIndex }).ToArray());
        prefabs = new GameObject("Prefabs");
        // The parent is inactive, so the titan prefab's components don't start as live scene
        // objects.
        prefabs.SetActive(false);
        var titan = new GameObject("TitanGoldMaster");
        titan.transform.SetParent(prefabs.transform, false);
        titan.AddComponent<CharacterMaster>().bodyPrefab = Body("TitanGoldBody", TeamIndex.Player, prefabs.transform).gameObject;
        titan.AddComponent<BaseAI>().stateMachine = titan.AddComponent<EntityStateMachine>();
        var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
        card.prefab = titan;
        Addressables.Register("SpawnCards/CharacterSpawnCards/cscTitanGold", card);
        // The titan body is the only catalog entry, so BodyIndex 0 is TitanGoldBody; tests set
        // that index on a body to make it count as the titan.
        BodyCatalog.SetBodyPrefabs(new[] { titan.GetComponent<CharacterMaster>().bodyPrefab });
        RoR2Application.onLoad?.Invoke();
        player = Master("Player", TeamIndex.Player).GetBody();
        player.master.gameObject.AddComponent<PlayerCharacterMasterController>();
        player.master.inventory.GiveItem(Seed.itemIndex);
    }

    static CharacterBody Body(string name, TeamIndex team, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        var body = go.AddComponent<CharacterBody>();
        body.baseMaxHealth = 1000f;
        body.RecalculateStats();
        go.AddComponent<HealthComponent>().health = 1000f;
        go.AddComponent<TeamComponent>().teamIndex = team;
        go.AddComponent<InputBankTest>();
        return body;
    }

    static CharacterMaster Master(string name, TeamIndex team)
    {
        var master = new GameObject(name).AddComponent<CharacterMaster>();
        master.teamIndex = team;
        master.gameObject.AddComponent<Inventory>();
        master.body = Body(name + "Body", team);
        master.body.master = master;
        return master;
    }

    static CombatSquad Squad(string memberName)
    {
        var squad = new GameObject("Squad").AddComponent<CombatSquad>();
        squad.AddMember(Master(memberName, TeamIndex.Monster));
        return squad;
    }

    /// <summary>
    /// The body of the most recently summoned titan.
    /// </summary>
    static CharacterBody Titan => GoldTitanManager.currentTitans.Last().GetBody();

    /// <summary>
    /// Deals a fixed 100 damage and returns the health left: 900 when the hit lands, 1000 when it
    /// is blocked.
    /// </summary>
    static float Hit(CharacterBody body, GameObject attacker = null)
    {
        var info = new DamageInfo { damage = 100f, attacker = attacker };
        body.healthComponent.TakeDamage(info);
        return body.healthComponent.health;
    }

    /// <summary>
    /// Runs the game's fixed-update callbacks once, without a frame.
    /// </summary>
    static void Tick() => RoR2Application.onFixedUpdate?.Invoke();

    /// <summary>
    /// Sets the current scene by name only, which is all the scene checks in these tests rely on.
    /// </summary>
    static void Scene(string name) => SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = name };

    bool Logged(string text) => Lines(BepInEx.Logging.LogLevel.Info).Any(l => l.Contains(text));

    public override void Dispose()
    {
        GoldTitanManager.currentChanneler = null;
        GoldTitanManager.currentTitans.Clear();
        SceneCatalog.mostRecentSceneDef = null;
        SceneCatalog.SetSceneDefs(new SceneDef[0]);
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        PickupCatalog.SetEntries(new PickupDef[0]);
        RoR2Application.onFixedUpdate = null;
        // Nulling this private static event keeps handlers added to stage start from surviving
        // into the next test.
        typeof(Stage).GetField("onServerStageBegin", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        SceneDirector.onGenerateInteractableCardSelection = null;
        ClearContentProviders();
        Chat.log.Clear();
        QualityCatalog.Availability = default;
        // Both indices go back to None, so the next Game starts from unassigned items.
        Seed.itemIndex = RoR2Content.Items.PercentMaxHealth.itemIndex = ItemIndex.None;
        // The plug-in's own state, as a fresh start has it: collections emptied, the rest as declared.
        var fresh = new System.Collections.Generic.Dictionary<string, object>
        {
            ["seedIndex"] = ItemIndex.None, ["seedPickup"] = PickupIndex.none, ["eyePickup"] = PickupIndex.none,
            ["fightOverSince"] = -1f, ["goddessCheckTime"] = -100f, ["lastBlockLog"] = -100f, ["nextPortalSweep"] = 0f,
            ["goldPortalPrefabName"] = "PortalGoldshores",
        };
        // Each private static field is put back: a listed field to its start value, a collection
        // through its parameterless Clear, and any other writable value, object or Unity object
        // field to its default. Read-only fields without Clear are left as they are.
        foreach (FieldInfo f in typeof(AurelioniteReworkPlugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
        {
            object value = f.GetValue(null);
            if (fresh.TryGetValue(f.Name, out object v)) f.SetValue(null, v);
            else if (value != null && f.FieldType.GetMethod("Clear", Type.EmptyTypes) is MethodInfo clear) clear.Invoke(value, null);
            else if (!f.IsInitOnly && (f.FieldType.IsValueType || f.FieldType == typeof(object) || typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
        base.Dispose();
    }

    static void ClearContentProviders()
        => typeof(ContentManager).GetField("collectContentPackProviders", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    [Fact]
    public void StartupInstallsEveryHook()
    {
        Game();
        // The hook count is fixed, so adding or dropping a hook changes this number. The next line
        // rejects any Error or Fatal entry; BepInEx gives more severe levels smaller values.
        Assert.Contains("Installed 26 hooks.", Lines(BepInEx.Logging.LogLevel.Info));
        Assert.DoesNotContain(Log, e => e.Level <= BepInEx.Logging.LogLevel.Error);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TeleporterTitanIsInvulnerableUntilTheGameSendsHerAway(bool invulnerable)
    {
        Game("[Teleporter Aurelionite]\nInvulnerable = " + invulnerable + "\n");
        var tp = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        Assert.True(GoldTitanManager.TryStartChannelingTitansServer(tp, Vector3.zero));
        CharacterBody titan = Titan;
        // When invulnerable, the 100-damage hit leaves 1000; otherwise it leaves 900.
        Assert.Equal(invulnerable ? 1000f : 900f, Hit(titan));
        titan.healthComponent.Suicide();
        Assert.Equal(!invulnerable, !titan.healthComponent.alive);
        // Health is restored so both cases reach EndChanneling with a living titan, which it then
        // kills either way.
        titan.healthComponent.health = 1000f;
        GoldTitanManager.EndChannelingTitansServer(tp);
        Assert.False(titan.healthComponent.alive);
        Assert.True(Logged("Aurelionite summoned (Teleporter)" + (invulnerable ? ", invulnerable" : "") + ", protecting the players."));
    }

    [Fact]
    public void PlayersAreProtectedWhileTheTeleporterTitanLives()
    {
        Game();
        GoldTitanManager.TryStartChannelingTitansServer(new GameObject("Teleporter").AddComponent<TeleporterInteraction>(), Vector3.zero);
        // The player takes no damage while the teleporter titan is alive.
        Assert.Equal(1000f, Hit(player));
        Titan.healthComponent.health = 0f;
        // With the titan at 0 health, one tick ends the protection.
        Tick();
        Assert.True(Logged("Aurelionite's protection has ended."));
        Assert.Equal(900f, Hit(player));
    }

    [Fact]
    public void ProtectedPlayerIsRescuedFromAVoidDeath()
    {
        Game();
        new GameObject("Run").AddComponent<Run>();
        GoldTitanManager.TryStartChannelingTitansServer(new GameObject("Teleporter").AddComponent<TeleporterInteraction>(), Vector3.zero);
        player.transform.position = new Vector3(0f, -500f, 0f);
        // Placed far below at y -500 and killed with this damage type, the protected player stays
        // alive and is moved back to the origin.
        player.healthComponent.Suicide(null, null, new DamageTypeCombo { damageType = (DamageType)0x80000000 });
        Assert.True(player.healthComponent.alive);
        Assert.Equal(Vector3.zero, player.transform.position);
        Assert.True(Logged("Blocked an instant kill on a protected player."));
    }

    [Fact]
    public void MithrixTitanIsInvulnerable()
    {
        Game();
        // A squad member named like Mithrix's clone makes the summon count as Mithrix's.
        GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(Squad("BrotherHurtMaster(Clone)"));
        Assert.Equal(1000f, Hit(Titan));
        Assert.True(Logged("Aurelionite summoned (Mithrix), invulnerable, protecting the players."));
    }

    // Phase 4 of Mithrix's fight, current in its state machine, with a squad of one.
    CombatSquad Phase4()
    {
        var encounter = new GameObject("Phase4Encounter").AddComponent<ScriptedCombatEncounter>();
        encounter.combatSquad = Squad("BrotherHurtMaster");
        var esm = new GameObject("Mission").AddComponent<EntityStateMachine>();
        // Setting the state makes Phase 4 the machine's current state, which later ticks pick up.
        esm.SetState(new EntityStates.Missions.BrotherEncounter.Phase4 { phaseScriptedCombatEncounter = encounter });
        return encounter.combatSquad;
    }

    [Fact]
    public void PlayersAreProtectedFromTheStartOfPhase4()
    {
        Game();
        Phase4();
        Tick();
        // Protection starts at once in phase 4, before any titan exists.
        Assert.Empty(GoldTitanManager.currentTitans);
        Assert.Equal(1000f, Hit(player));
    }

    [Fact]
    public void Phase4WithoutAurelioniteSummonsHerAfterTheDelay()
    {
        Game();
        CombatSquad squad = Phase4();
        Tick();
        Assert.Null(GoldTitanManager.currentChanneler);
        // No summon happens on the first tick; after 6.1 s and another tick, she is channeled
        // against the phase's squad.
        EngineLoop.Frame(6.1f);
        Tick();
        Assert.Same(squad, GoldTitanManager.currentChanneler);
        Assert.True(Logged("Summoned Aurelionite for Mithrix."));
        Assert.Equal(1000f, Hit(Titan));
    }

    // Voidling's final stage reaches half health: VoidlingRework uses the seed.
    CombatSquad VoidlingSeed(string cfg = null)
    {
        Game(cfg, typeof(VoidlingReworkPlugin).Assembly);
        CombatSquad squad = Squad("MiniVoidRaidCrabMasterPhase3");
        CharacterBody voidling = squad.readOnlyMembersList[0].GetBody();
        // The controller is disabled so that only the direct SeedAurelionite call below acts.
        voidling.gameObject.AddComponent<VLController>().enabled = false;
        voidling.GetComponent<VLController>().SeedAurelionite();
        return squad;
    }

    [Fact]
    public void VoidlingFinalBattleSummonsAPassiveTitanThatStays()
    {
        CombatSquad squad = VoidlingSeed();
        Assert.Same(squad, GoldTitanManager.currentChanneler);
        Assert.True(Logged("Aurelionite summoned (Voidling), invulnerable, protecting the players."));
        CharacterBody titan = Titan;
        // She is passive: her AI is off, and her hit on Voidling's squad member deals no damage.
        Assert.False(titan.master.GetComponent<BaseAI>().enabled);
        CharacterBody enemy = squad.readOnlyMembersList[0].GetBody();
        Assert.Equal(1000f, Hit(enemy, titan.gameObject));
        squad.defeatedServer = true;
        // By default she stays alive after the squad is defeated and the channel ends, and she
        // remains the channeler.
        GoldTitanManager.EndChannelingTitansServer(squad);
        Assert.True(titan.healthComponent.alive);
        Assert.Same(squad, GoldTitanManager.currentChanneler);
    }

    [Fact]
    public void VoidlingTitanLeavesWithVoidlingWhenSetSo()
    {
        CombatSquad squad = VoidlingSeed("[Boss Phase Aurelionite]\nStayAfterVoidlingDefeated = false\nPassiveInVoidlingFinalBattle = false\n");
        CharacterBody titan = Titan;
        // With both options off, her AI runs and ending the channel sends her away.
        Assert.True(titan.master.GetComponent<BaseAI>().enabled);
        GoldTitanManager.EndChannelingTitansServer(squad);
        Assert.False(titan.healthComponent.alive);
    }

    [Fact]
    public void FalseSonTitanIsInvulnerableAndHeGainsHealth()
    {
        Game();
        Scene("meridian");
        CombatSquad squad = Squad("FalseSonBossLunarShardBrokenMaster(Clone)");
        CharacterBody son = squad.readOnlyMembersList[0].GetBody();
        // Worked example: 400 of 1000 health is 40%. 300 stacks of PercentMaxHealth give 1000 × (1
        // + 300%) = 4000 full health, and keeping 40% gives 1600.
        son.healthComponent.health = 400f;
        GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(squad);
        Assert.Equal(1000f, Hit(Titan));
        // While she fights for False Son, the player gets no protection: the hit lands.
        Assert.Equal(900f, Hit(player));
        Assert.Equal(300, son.master.inventory.GetItemCount(RoR2Content.Items.PercentMaxHealth.itemIndex));
        Assert.Equal(4000f, son.healthComponent.fullHealth);
        Assert.Equal(1600f, son.healthComponent.health);
        Assert.True(Logged("False Son's phase 3 health x3 now that Aurelionite fights for him (4000 HP)."));
    }

    [Fact]
    public void EyeOfTheStormDropsOnlyIfAurelioniteFoughtForFalseSon()
    {
        Game(null, typeof(StormboundFalseSonPlugin).Assembly);
        Scene("meridian");
        var eye = new UniquePickup(PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("EyeOfTheStorm_Stormbound")));
        PickupDropletController.CreatePickupDroplet(eye, Vector3.zero, Vector3.up);
        // Before Aurelionite has fought for him, no droplet is made for the Eye; afterwards, the
        // same call creates one.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PickupDropletController>());
        Assert.True(Logged("no Eye of the Storm."));
        GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(Squad("FalseSonBossLunarShardBrokenMaster"));
        PickupDropletController.CreatePickupDroplet(eye, Vector3.zero, Vector3.up);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<PickupDropletController>());
    }

    [Fact]
    public void FalseSonObjectiveSaysTheGoddessIsAgainstYou()
    {
        Game();
        Scene("meridian");
        // A monster-team body with the titan's catalog index makes the objective say the goddess
        // is against the players.
        Body("TitanGoldBody", TeamIndex.Monster).bodyIndex = (BodyIndex)0;
        var tracker = new BossGroup.DefeatBossObjectiveTracker();
        tracker.cachedString = tracker.GenerateString();
        Assert.Equal("The Goddess is not on your side...", tracker.cachedString);
        Assert.True(tracker.IsDirty());
    }

    [Fact]
    public void FightThatEndedWithAurelioniteOutSendsHerAway()
    {
        Game();
        CombatSquad squad = Squad("BeetleQueenMaster");
        GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(squad);
        CharacterBody titan = Titan;
        squad.defeatedServer = true;
        Tick();
        // After the squad is defeated, a tick, 0.6 s and another tick pass before she is sent away
        // and the channeler is cleared.
        EngineLoop.Frame(0.6f);
        Tick();
        Assert.Null(GoldTitanManager.currentChanneler);
        Assert.False(titan.healthComponent.alive);
    }

    [Fact]
    public void TitansOfADestroyedSquadAreSentAway()
    {
        Game();
        CombatSquad squad = Squad("BeetleQueenMaster");
        GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(squad);
        // Destroying the squad object counts as the fight ending.
        UnityEngine.Object.DestroyImmediate(squad.gameObject);
        Tick();
        EngineLoop.Frame(0.6f);
        Tick();
        Assert.Null(GoldTitanManager.currentChanneler);
        Assert.True(Logged("sending her away and returning the seeds."));
    }

    [Theory]
    [InlineData("empty")]
    [InlineData("defeated")]
    [InlineData("busy")]
    public void ChannelIsRefusedAgainstAnEmptyDefeatedOrBusySquad(string why)
    {
        Game();
        CombatSquad squad = why == "empty" ? new GameObject("Squad").AddComponent<CombatSquad>() : Squad("BeetleQueenMaster");
        // Each case closes one gate: no members, already defeated, or this squad already
        // channeled.
        squad.defeatedServer = why == "defeated";
        if (why == "busy") GoldTitanManager.currentChanneler = squad;
        Assert.False(GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(squad));
        Assert.Empty(GoldTitanManager.currentTitans);
    }

    /// <summary>
    /// The two filters differ only in method name; only the one named GoldTitanItemFilter can steal
    /// the seed.
    /// </summary>
    static bool GoldTitanItemFilter(ItemIndex itemIndex) => true;

    static bool OtherFilter(ItemIndex itemIndex) => true;

    [Fact]
    public void HalcyonSeedCannotBeRemoved()
    {
        // Tag 30 is dropped from the seed and tag 3 is kept.
        Seed.tags = new[] { (ItemTag)30, (ItemTag)3 };
        Game();
        Assert.False(Seed.canRemove);
        Assert.Equal(new[] { (ItemTag)3 }, Seed.tags);
        Inventory inv = player.master.inventory;
        // Taking away a permanent seed still leaves the count at 1.
        inv.GiveItemPermanent(Seed.itemIndex, -1);
        // Transformations, contagious infection and theft under the other filter all refuse to
        // take the seed.
        Assert.False(new Inventory.ItemTransformation { originalItemIndex = Seed.itemIndex }.CanTake(inv, out _));
        Assert.False(ContagiousItemManager.StepInventoryInfection(inv, Seed.itemIndex, 1, false));
        var thief = new GameObject("Thief").AddComponent<ItemStealController>();
        thief.itemStealFilter = OtherFilter;
        var stolen = new ItemStealController.StolenInventoryInfo { owner = thief, victimInventory = inv };
        Assert.Equal(0, stolen.StealItem(Seed.itemIndex, 1));
        Assert.Equal(1, inv.GetItemCount(Seed.itemIndex));
        thief.itemStealFilter = GoldTitanItemFilter;
        Assert.Equal(1, stolen.StealItem(Seed.itemIndex, 1));
        Assert.Equal(0, inv.GetItemCount(Seed.itemIndex));
    }

    [Theory]
    [InlineData("Halcyon text", "Halcyon text")]
    [InlineData("", "Seed desc Aurelionite is <style=cIsUtility>invulnerable</style>")]
    public void HalcyonSeedTextIsTheConfiguredOneOrTheGamesWithNotes(string text, string expected)
    {
        Seed.descriptionToken = "SEED_DESC";
        var language = new Language();
        language.SetStringByToken("SEED_DESC", "Seed desc");
        Game("[Halcyon Seed]\nDescription = " + text + "\n");
        string shown = language.GetLocalizedStringByToken("SEED_DESC");
        Assert.StartsWith(expected, shown);
        // The game's text gets notes that include Can never be lost exactly once; a configured
        // text replaces it and gets no notes.
        Assert.Equal(text == "" ? 1 : 0, shown.Split("Can never be lost").Length - 1);
    }

    [Fact]
    public void AurelioniteIsGoddessOfLightInTheGildedCoast()
    {
        Game();
        Scene("goldshores");
        // Named as the titan master and given body index 0, the Gilded Coast boss gets the new
        // subtitle, wrapped in cloud sprites in the boss bar.
        CharacterMaster master = Master("TitanGoldMaster", TeamIndex.Monster);
        master.body.bodyIndex = (BodyIndex)0;
        var group = new GameObject("Boss").AddComponent<BossGroup>();
        group.combatSquad = new GameObject("Squad").AddComponent<CombatSquad>();
        group.combatSquad.AddMember(master);
        var memory = new BossGroup.BossMemory { cachedMaster = master };
        group.UpdateObservations(ref memory);
        Assert.Equal("Goddess of Light", master.body.GetSubtitle());
        Assert.Equal("<sprite name=\"CloudLeft\" tint=1> Goddess of Light<sprite name=\"CloudRight\" tint=1>", group.bestObservedSubtitle);
    }

    [Fact]
    public void GildedCoastBossDropsASingleSeed()
    {
        Game();
        Scene("goldshores");
        var spawn = new GameObject("BossSpawn").transform;
        new GameObject("Mission").AddComponent<GoldshoresMissionController>().bossSpawnPosition = spawn;
        var run = new GameObject("Run").AddComponent<Run>();
        // A tier-2 pickup and three players are present, yet only one droplet drops, and it is the
        // seed.
        run.availableTier2DropList.Add(new PickupIndex(1));
        for (int i = 0; i < 3; i++) new GameObject("P" + i).AddComponent<PlayerCharacterMasterController>();
        var group = new GameObject("Boss").AddComponent<BossGroup>();
        group.dropPosition = spawn;
        group.DropRewards();
        var drop = Assert.Single(UnityEngine.Object.FindObjectsOfType<PickupDropletController>());
        Assert.Equal(PickupCatalog.FindPickupIndex(Seed.itemIndex), drop.pickup.pickupIndex);
    }

    // Cards for both portals, and the scene's ground nodes 20 and 25 away.
    static void Portals()
    {
        foreach (string name in new[] { "iscGoldshoresPortal", "iscColossusPortal" })
        {
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.prefab = new GameObject(name == "iscGoldshoresPortal" ? "PortalGoldshores" : "PortalColossus");
            card.prefab.AddComponent<SceneExitController>();
            Addressables.Register("SpawnCards/InteractableSpawnCard/" + name, card);
        }
        var graph = ScriptableObject.CreateInstance<NodeGraph>();
        // Two ground nodes, 20 and 25 from the origin.
        graph.nodes = new[] { new NodeGraph.Node { position = new Vector3(20f, 0f, 0f) }, new NodeGraph.Node { position = new Vector3(0f, 0f, 25f) } };
        new GameObject("SceneInfo").AddComponent<SceneInfo>().groundNodes = graph;
        new GameObject("Director").AddComponent<DirectorCore>();
    }

    [Fact]
    public void PortalsOpenWhenAurelioniteSpawnsAndExitOnlyEndsTheFight()
    {
        Portals();
        Game();
        Scene("goldshores");
        var run = new GameObject("Run").AddComponent<Run>();
        run.nextStageScene = new SceneDef { stageOrder = 2 };
        var director = new GameObject("Combat").AddComponent<CombatDirector>();
        var esm = new GameObject("Mission").AddComponent<EntityStateMachine>();
        var fight = new GoldshoresBossfight { scriptedCombatEncounter = new GameObject("Encounter").AddComponent<ScriptedCombatEncounter>() };
        esm.SetState(fight);
        fight.SpawnBoss();
        // Spawning the boss opens both portals at once, each with a chat message.
        Assert.Equal(new[] { "PORTAL_GOLDSHORES_OPEN", "PORTAL_STORM_OPEN" }, Chat.log);
        // The gold portal leads to the run's next stage.
        Assert.True(UnityEngine.Object.FindObjectsOfType<SceneExitController>().Single(e => e.name.StartsWith("PortalGoldshores(")).useRunNextStageScene);
        // Exit ends the fight: the event flag is set and the combat director is turned off, with
        // no further chat message.
        esm.SetState(new Exit());
        Assert.True(run.GetEventFlag("TitanGoldBossComplete"));
        Assert.False(director.enabled);
        Assert.Equal(2, Chat.log.Count);
    }

    [Fact]
    public void GoldPortalOnlyAppearsInTheGildedCoast()
    {
        Portals();
        Game();
        Scene("golemplains");
        var card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscGoldshoresPortal");
        // Outside goldshores, the gold portal card spawns nothing, and a portal clone already in
        // the scene is destroyed after a tick and a frame.
        Assert.Null(DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct }, null)));
        var portal = new GameObject("PortalGoldshores(Clone)").AddComponent<SceneExitController>();
        Tick();
        EngineLoop.Frame();
        Assert.False(portal);
    }

    // A run with stages cleared, the next stage of order 2, and a Bazaar with two seers.
    static SeerStationController[] Bazaar(int cleared, params string[] shown)
    {
        // goldshores is scene index 0; every scene is stage 1 except foggyswamp, which is stage 3.
        var scenes = new[] { "goldshores", "golemplains", "blackbeach", "foggyswamp" }.Select((n, i) => new SceneDef { cachedName = n, stageOrder = i == 3 ? 3 : 1 }).ToArray();
        SceneCatalog.SetSceneDefs(scenes);
        var run = new GameObject("Run").AddComponent<Run>();
        run.stageClearCount = cleared;
        run.nextStageScene = scenes[1];
        var bazaar = new GameObject("Bazaar").AddComponent<BazaarController>();
        bazaar.seerStations = shown.Select(n => new GameObject("Seer").AddComponent<SeerStationController>()).ToArray();
        for (int i = 0; i < shown.Length; i++) bazaar.seerStations[i].SetTargetScene(SceneCatalog.FindSceneDef(shown[i]));
        bazaar.SetUpSeerStations();
        return bazaar.seerStations;
    }

    [Fact]
    public void SeerShowsTheGildedCoastAfterTheChosenStagesOnly()
    {
        Game();
        SeerStationController[] seers = Bazaar(2, "golemplains", "blackbeach");
        // After 2 clears, the second seer shows goldshores; after 5 clears, no seer does, not even
        // the one set to it.
        Assert.Equal(0, seers[1].ReturnTargetSceneDefIndex());
        EngineLoop.Clear();
        seers = Bazaar(5, "goldshores", "golemplains");
        Assert.DoesNotContain(seers, s => s.ReturnTargetSceneDefIndex() == 0);
    }

    [Fact]
    public void ShrinesOfGoldAreRemoved()
    {
        Game();
        var shrine = new GameObject("ShrineGold");
        shrine.AddComponent<PortalStatueBehavior>().portalType = PortalStatueBehavior.PortalType.Goldshores;
        var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        card.prefab = shrine;
        var other = new DirectorCard { spawnCard = ScriptableObject.CreateInstance<InteractableSpawnCard>() };
        var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        selection.categories = new[] { new DirectorCardCategorySelection.Category { cards = new[] { new DirectorCard { spawnCard = card }, other } } };
        // The shrine of gold's card is dropped from the selection; a shrine already in the scene
        // goes once a stage starts and a frame runs.
        SceneDirector.onGenerateInteractableCardSelection(null, selection);
        Assert.Equal(new[] { other }, selection.categories[0].cards);
        new GameObject("Stage").AddComponent<Stage>();
        EngineLoop.Frame();
        Assert.False(shrine);
        Assert.True(Logged("Removed a Shrine of Gold."));
    }

    [Fact]
    public void TricornSkipsAurelioniteForAnotherBoss()
    {
        Game();
        // Tricorn is given equipment index 4 so that UpdateTargets can be called with it.
        DLC1Content.Equipment.BossHunter.equipmentIndex = (EquipmentIndex)4;
        CharacterBody titan = Body("TitanGoldBody", TeamIndex.Monster);
        titan.bodyIndex = (BodyIndex)0;
        CharacterBody boss = Body("BeetleQueenBody", TeamIndex.Monster);
        boss.gameObject.AddComponent<DeathRewards>().bossDropTable = ScriptableObject.CreateInstance<PickupDropTable>();
        boss.transform.position = new Vector3(0f, 0f, 50f);
        foreach (CharacterBody b in new[] { titan, boss }) b.gameObject.AddComponent<HurtBox>().healthComponent = b.healthComponent;
        var slot = new GameObject("Slot").AddComponent<EquipmentSlot>();
        // The titan at the origin is skipped; the boss 50 away becomes the target, and the
        // indicator follows it.
        slot.UpdateTargets((EquipmentIndex)4, false);
        Assert.Same(boss.GetComponent<HurtBox>(), slot.currentTarget.hurtBox);
        Assert.Same(boss.transform, slot.targetIndicator.targetTransform);
    }

    [Fact]
    public void QualityVersionsOfTheSeedBecomeThePlainSeed()
    {
        // Three items named as the seed's quality versions, placed after the catalog's own items.
        var versions = new[] { "Uncommon", "Rare", "Epic" }.Select(t => { var d = ScriptableObject.CreateInstance<ItemDef>(); d.name = "TitanGoldDuringTP" + t; return d; }).ToArray();
        extraItems = versions;
        Game(null, typeof(ItemQualitiesPlugin).Assembly);
        EngineLoop.Run(40);
        Assert.True(Logged("Removed 3 quality versions of the Halcyon Seed."));
        // No item is left in any quality group.
        Assert.All(QualityCatalog._itemIndexToQualityGroupIndex, g => Assert.Equal(ItemQualityGroupIndex.Invalid, g));
        player.master.inventory.GiveItemPermanent(versions[1].itemIndex, 1);
        // Giving one of the removed versions gives a plain seed instead, so the player's count
        // goes from 1 to 2.
        Assert.Equal(2, player.master.inventory.GetItemCount(Seed.itemIndex));
    }
}
