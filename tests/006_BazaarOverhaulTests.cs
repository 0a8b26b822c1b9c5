/*
 * Checks the BazaarOverhaul plug-in by building small scenes in code, loading the plug-in,
 * stepping the engine loop and asserting on the objects, fields and log lines that result. Card
 * registers the printer and scrapper prefabs under addressable keys. Stage registers those cards
 * before it loads the plug-in, then builds the run and the scene definition and, for the bazaar,
 * its floor and cauldrons. Only after that does it add the Stage component and run the frames.
 * Dispose clears every static event, catalog, log and content field these tests touch, so one
 * test's hooks and catalogs do not carry into the next.
 */
using System.Linq;
using System.Reflection;
using BazaarOverhaul;
using BepInEx.Logging;
using EntityStates.NewtMonster;
using EntityStates.SolusVendor;
using ItemQualities;
using RoR2;
using RoR2.CharacterSpeech;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class BazaarOverhaulTests : PartTest
{
    /// <summary>
    /// The only entry the run's tier-2 drop list holds, so refilled green terminals and the green
    /// Command Essence are both expected to show exactly this pickup.
    /// </summary>
    static readonly PickupIndex Green = new PickupIndex(7);

    // A prefab (an asset, out of the scene) for a card of this name, with these components.
    static InteractableSpawnCard Card(string name, string key, params System.Type[] components)
    {
        // The prefab is always registered under key + "/prefab". The card itself is registered
        // only when the key ends in ".asset", so the quality cards, made with the key "test", are
        // reachable only through the ItemQualitiesContent fields they are stored in.
        var prefab = new GameObject(name);
        foreach (System.Type t in components) prefab.AddComponent(t);
        Addressables.Register(key + "/prefab", prefab);
        var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        card.name = "isc" + name;
        card.prefab = prefab;
        if (key.EndsWith(".asset")) Addressables.Register(key, card);
        return card;
    }

    // A level floor of the world layer whose top is at this height, 200 m wide around (x, z).
    static void Floor(float x, float top, float z)
    {
        // The box is 2 m tall and centred 1 m below the given top, so its upper face sits exactly
        // at top: Floor(-100, -24.5, -20) spans -26.5 to -24.5, the height the tests expect
        // spawned printers and scrappers to stand at.
        var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
        floor.transform.position = new Vector3(x, top - 1f, z);
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 2f, 200f);
    }

    // The part loaded with the game's printer and scrapper cards, a run after this many stages, and
    // the stage of this scene begun on the server (the Bazaar's floor and cauldrons with it).
    void Stage(string scene, int stagesCleared = 0, string cfg = null, params Assembly[] others)
    {
        // Index i pairs each printer name with the tier at the same position: Duplicator with
        // Tier1, DuplicatorLarge with Tier2, DuplicatorMilitary with Tier3 and DuplicatorWild with
        // Boss.
        string[] tiers = { "Duplicator", "DuplicatorLarge", "DuplicatorMilitary", "DuplicatorWild" };
        for (int i = 0; i < 4; i++)
            Card(tiers[i], $"RoR2/Base/{tiers[i]}/isc{tiers[i]}.asset", typeof(PurchaseInteraction), typeof(ShopTerminalBehavior))
                .prefab.GetComponent<ShopTerminalBehavior>().itemTier = new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss }[i];
        Card("Scrapper", "RoR2/Base/Scrapper/iscScrapper.asset", typeof(PurchaseInteraction));
        // The cards are registered before this call, so they already exist when the plug-in loads.
        Load<BazaarOverhaulPlugin>(cfg, others);
        var run = new GameObject("Run").AddComponent<Run>();
        // A fixed seed makes the tier picks and positions repeat from run to run, which the exact
        // position asserts depend on.
        run.stageRng = new Xoroshiro128Plus(42);
        run.seed = 42;
        // The essence tests rest on this count: 2 cleared stages give an essence, 5 give none.
        run.stageClearCount = stagesCleared;
        run.availableTier2DropList.Add(Green);
        SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        // The scene name is what separates the bazaar setup from the Commencement ("moon2") setup.
        SceneCatalog.mostRecentSceneDef.cachedName = scene;
        if (scene == "bazaar")
        {
            Floor(-100f, -24.5f, -20f);
            // Two cauldrons at x -90 and -70, both at z -50, so their midpoint is (-80, -50).
            foreach (float x in new[] { -90f, -70f })
            {
                var cauldron = new GameObject("LunarCauldron, GreenToRed Variant").AddComponent<PurchaseInteraction>();
                cauldron.transform.position = new Vector3(x, -24f, -50f);
            }
        }
        new GameObject("Stage").AddComponent<Stage>();
        // 30 frames of 0.1 s each, 3 s of game time, for the stage start and the spawns it
        // triggers to finish.
        EngineLoop.Run(30, 0.1f);
    }

    /// <summary>
    /// Matches only names ending in "(Clone)", so the source prefabs made by Card are never
    /// counted, only the spawned copies.
    /// </summary>
    static GameObject[] Spawned(string name) => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name + "(Clone)").ToArray();

    // The scene's object that kicks the players out of a shop when it is turned on.
    static GameObject KickOutOfShop()
    {
        var kickOut = new GameObject("KickOutOfShop");
        kickOut.SetActive(false);
        // The kick-out object starts inactive under a SceneInfo; the tests read its activeSelf to
        // see whether anything turned it on.
        kickOut.transform.SetParent(new GameObject("SceneInfo").AddComponent<SceneInfo>().transform);
        return kickOut;
    }

    /// <summary>
    /// Horizontal distance only, ignoring y, because the spawn height depends on the floor rather
    /// than on the point being compared.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    public override void Dispose()
    {
        // The event's backing field is private, so it is cleared by reflection, which drops every
        // handler the plug-in added.
        typeof(Stage).GetField("onServerStageBegin", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        TeleporterInteraction.onTeleporterBeginChargingGlobal = null;
        CharacterBody.onBodyStartGlobal = null;
        SceneCatalog.mostRecentSceneDef = null;
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        BodyCatalog.availability = default;
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        // The Newt test places BoostHp in the item catalog, which gives it an index; that index is
        // reset here with the catalog.
        RoR2Content.Items.BoostHp.itemIndex = ItemIndex.None;
        Util.karmaEvents.Clear();
        Chat.log.Clear();
        ItemQualitiesContent.SpawnCards.QualityDuplicatorLarge = null;
        ItemQualitiesContent.SpawnCards.AllSpawnCards.Clear();
        base.Dispose();
    }

    [Fact]
    public void TheBazaarPortalIsGuaranteedWhenTheTeleporterStartsAndCharges()
    {
        Load<BazaarOverhaulPlugin>();
        var tp = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        EngineLoop.Frame();
        // One frame after the teleporter appears the flag is already set; it is then cleared by
        // hand to show that the charging event sets it again.
        Assert.True(tp.shouldAttemptToSpawnShopPortal);
        tp.shouldAttemptToSpawnShopPortal = false;
        TeleporterInteraction.onTeleporterBeginChargingGlobal(tp);
        Assert.True(tp.shouldAttemptToSpawnShopPortal);
    }

    [Fact]
    public void LunarCoinPurchasesAreFreeAndTheLunarRecyclerIsDisabled()
    {
        Load<BazaarOverhaulPlugin>();
        // Each shop object is built inactive and switched on only after its cost type and cost are
        // set, so anything that runs when it is enabled already sees cost 2.
        PurchaseInteraction Shop(string name, CostTypeIndex costType)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var purchase = go.AddComponent<PurchaseInteraction>();
            purchase.costType = costType;
            purchase.cost = 2;
            go.SetActive(true);
            return purchase;
        }
        PurchaseInteraction pod = Shop("LunarChest", CostTypeIndex.LunarCoin), chest = Shop("Chest1", CostTypeIndex.Money);
        // The recycler is matched both with the "(Clone)" suffix here and without it in the next
        // test.
        PurchaseInteraction recycler = Shop("LunarRecycler(Clone)", CostTypeIndex.Money);
        EngineLoop.Frame();
        Assert.Equal(0, pod.cost);
        Assert.Equal(2, chest.cost);
        Assert.False(recycler.available);
        recycler.SetAvailable(true);
        // Even after being made available again, the recycler still reports Disabled, while an
        // ordinary chest stays Available.
        Assert.Equal(Interactability.Disabled, recycler.GetInteractability(null));
        Assert.Equal(Interactability.Available, chest.GetInteractability(null));
    }

    [Fact]
    public void TheRecyclerStaysOnWhenItsSettingIsOff()
    {
        Load<BazaarOverhaulPlugin>("[General]\nDisableLunarRecycler = false\n");
        var recycler = new GameObject("LunarRecycler").AddComponent<PurchaseInteraction>();
        EngineLoop.Frame();
        Assert.True(recycler.available);
        Assert.Equal(Interactability.Available, recycler.GetInteractability(null));
    }

    [Fact]
    public void TheBazaarGetsItsPrintersByCountTierWeightsAndPositionsAndItsScrappers()
    {
        // With only the green weight above zero, all three printers are DuplicatorLarge. The 7
        // logged interactables are these 3 printers plus the 4 scrappers.
        Stage("bazaar", cfg: "[Printers]\nCount = 3\nWhiteWeight = 0\nGreenWeight = 1\nRedWeight = 0\nBossWeight = 0\n");
        GameObject[] printers = Spawned("DuplicatorLarge");
        Assert.Equal(3, printers.Length);
        Assert.Empty(Spawned("Duplicator").Concat(Spawned("DuplicatorMilitary")).Concat(Spawned("DuplicatorWild")));
        Vector3 first = printers.Select(p => p.transform.position).OrderBy(p => Flat(p, new Vector3(-133.3f, 0f, -17.9f))).First();
        // The printer nearest (-133.3, -17.9) stands exactly there, at the floor's height of
        // -24.5.
        Assert.True(first == new Vector3(-133.3f, -24.5f, -17.9f), first.ToString());
        Assert.Contains(printers, p => Mathf.Abs(p.transform.eulerAngles.y - 61f) < 0.01f);
        Assert.Equal(4, Spawned("Scrapper").Length);
        Assert.Contains(Spawned("Scrapper"), s => s.transform.position == new Vector3(-71.3f, -24.5f, -29.2f));
        Assert.Contains("Bazaar: spawned 7 interactables.", Lines(LogLevel.Info));
    }

    [Fact]
    public void EmptyShopTerminalsOnTheSpawnedPrintersAreRefilled()
    {
        // With no Count set, four printers spawn. Green is the only tier-2 drop, so every empty
        // terminal is refilled with it.
        Stage("bazaar", cfg: "[Printers]\nWhiteWeight = 0\nRedWeight = 0\nBossWeight = 0\n");
        ShopTerminalBehavior[] terminals = Object.FindObjectsOfType<ShopTerminalBehavior>();
        Assert.Equal(4, terminals.Length);
        Assert.All(terminals, t => Assert.Equal(Green, t.CurrentPickupIndex()));
    }

    [Fact]
    public void TheCommandEssenceStandsInFrontOfTheCauldronsAfterTheConfiguredStages()
    {
        Stage("bazaar", stagesCleared: 2);
        var essence = Object.FindObjectOfType<PickupDropletController>();
        Assert.Equal(GenericPickupController.PickupArtifactFlag.COMMAND, essence.createPickupInfo.artifactFlag);
        Assert.Equal(Green, essence.pickup.pickupIndex);
        // The cauldrons face +z, so the essence is 15 m in front of their midpoint, 1 m over the floor.
        Assert.True(essence.transform.position == new Vector3(-80f, -23.5f, -35f), essence.transform.position.ToString());
        Assert.Contains("Spawned green Command Essence at (-80.00, -23.50, -35.00)", Lines(LogLevel.Info));
    }

    [Fact]
    public void NoEssenceAfterTheStagesTheListNames()
    {
        Stage("bazaar", stagesCleared: 5);
        // Five cleared stages yield no essence, unlike the two in the previous test.
        Assert.Null(Object.FindObjectOfType<PickupDropletController>());
    }

    [Fact]
    public void TheNewtNeverKicksThePlayersOut()
    {
        Load<BazaarOverhaulPlugin>();
        GameObject kickOut = KickOutOfShop();
        var newt = new GameObject("Newt").AddComponent<EntityStateMachine>();
        // The Newt's kick-out state is left straight away: the machine returns to its main state
        // and the kick-out object stays off.
        newt.SetState(new KickFromShop());
        EngineLoop.Frame();
        Assert.False(kickOut.activeSelf);
        Assert.True(newt.IsInMainState());
    }

    [Fact]
    public void TheNewtGetsItsHealthMultiplierAndArmor()
    {
        var prefab = new GameObject("ShopkeeperBody");
        // The prefab is kept inactive so the catalog holds it unstarted. After onLoad, its armor
        // is 20 and its per-level armor is 0.
        prefab.SetActive(false);
        var body = prefab.AddComponent<CharacterBody>();
        body.baseArmor = 100f;
        body.levelArmor = 5f;
        body.baseMaxHealth = 1000f;
        BodyCatalog.SetBodyPrefabs(new[] { prefab });
        ItemCatalog.SetItemDefs(new[] { RoR2Content.Items.BoostHp });
        Load<BazaarOverhaulPlugin>("[Newt]\nHealthMultiplier = 3\nArmor = 20\n");
        RoR2Application.onLoad();
        Assert.Equal(20f, body.baseArmor);
        Assert.Equal(0f, body.levelArmor);

        var master = new GameObject("ShopkeeperMaster").AddComponent<CharacterMaster>();
        master.gameObject.AddComponent<Inventory>();
        var newt = Object.Instantiate(body);
        newt.master = master;
        // The instance's armor is put back to 100 before it starts, yet it ends at 20, so the
        // armor is also set on the live body and not only on the prefab.
        newt.baseArmor = 100f;
        newt.gameObject.SetActive(true);
        EngineLoop.Frame();
        newt.RecalculateStats();
        // A base of 1000 with HealthMultiplier 3 gives 3000.
        Assert.Equal(3000f, newt.maxHealth, 2);
        Assert.Equal(20f, newt.armor);
        // A later body of the same master is not boosted again.
        Object.Instantiate(newt).master = master;
        EngineLoop.Frame();
        newt.RecalculateStats();
        Assert.Equal(3000f, newt.maxHealth, 2);
    }

    // The vendor's machine leaves the steal: with DisableKickOut on (the default), no kick-out, Karma or speech.
    [Theory]
    [InlineData(null, false)]
    [InlineData("[Computational Exchange]\nDisableKickOut = false\n", true)]
    public void TheComputationalExchangesExtractorKicksOutOnlyWithDisableKickOutOff(string cfg, bool kicked)
    {
        // A null config means the defaults, under which DisableKickOut is on.
        Load<BazaarOverhaulPlugin>(cfg);
        GameObject kickOut = KickOutOfShop();
        var machine = new GameObject("SolusVendor").AddComponent<EntityStateMachine>();
        machine.gameObject.AddComponent<SolusVendorShrineSpeechDriver>();
        machine.SetState(new StealItem());
        machine.SetNextStateToMain();
        EngineLoop.Frame();
        Assert.True(machine.IsInMainState());
        Assert.Equal(kicked, kickOut.activeSelf);
        Assert.Equal("KickOutOfShop", kickOut.name);
        Assert.Equal(kicked, Util.karmaEvents.Any());
        Assert.Equal(kicked, Chat.log.Any());
        // Outside the steal, the same Karma event counts.
        Assert.True(Util.KarmaEventTrigger("KickedOutOfCompExchange"));
        Assert.Equal(kicked ? 2 : 1, Util.karmaEvents.Count);
    }

    [Fact]
    public void ANormalScrapperStandsOnCommencement()
    {
        // The floor is laid before Stage so it already stands at the Commencement point when the
        // scrapper is placed.
        Floor(-208.6f, -145f, -335.9f);
        Stage("moon2");
        GameObject scrapper = Assert.Single(Spawned("Scrapper"));
        float d = Flat(scrapper.transform.position, new Vector3(-208.6049f, 0f, -335.8936f));
        // The scrapper stands between 3.5 m and 16 m, horizontally, from the given point.
        Assert.InRange(d, 3.5f, 16f);
        Assert.Contains(Lines(LogLevel.Info), l => l.StartsWith("Moon: spawned a normal scrapper at") && l.EndsWith(")."));
    }

    [Fact]
    public void WithItemQualitiesTheBazaarGetsQualityPrintersAndItsQualityScrapper()
    {
        // Both quality cards use the key "test" rather than an ".asset" key, so they are found
        // only through these fields.
        ItemQualitiesContent.SpawnCards.QualityDuplicatorLarge = Card("QualityDuplicatorLarge", "test", typeof(PurchaseInteraction));
        ItemQualitiesContent.SpawnCards.AllSpawnCards.Add(Card("QualityScrapper", "test", typeof(PurchaseInteraction)));
        Stage("bazaar", cfg: "[QualityPrinters]\nWhiteWeight = 0\nRedWeight = 0\nBossWeight = 0\n", others: new[] { typeof(ItemQualitiesPlugin).Assembly });
        // With only the green weight above zero, two quality printers spawn, at x -138.5 and
        // -121.4.
        Assert.Equal(new[] { -138.5f, -121.4f }, Spawned("QualityDuplicatorLarge").Select(p => p.transform.position.x).OrderBy(x => x));
        Vector3 quality = Assert.Single(Spawned("QualityScrapper")).transform.position;
        Assert.InRange(Flat(quality, new Vector3(-84.6f, 0f, -6.2f)), 0f, 10f);
        // No normal scrapper stands within 3.5 m of the quality scrapper.
        Assert.All(Spawned("Scrapper"), s => Assert.True(Flat(s.transform.position, quality) >= 3.5f));
    }

    [Fact]
    public void WithItemQualitiesTheCommencementScrapperStandsBesideItsQualityScrapper()
    {
        Floor(10f, 0f, 10f);
        // The quality scrapper is placed at (10, 0, 10) before the stage begins, on a floor whose
        // top is 0; the normal scrapper must then land 3.5 to 16 m from it.
        new GameObject("QualityScrapper").AddComponent<QualityScrapperController>().transform.position = new Vector3(10f, 0f, 10f);
        Stage("moon2", others: new[] { typeof(ItemQualitiesPlugin).Assembly });
        GameObject scrapper = Assert.Single(Spawned("Scrapper"));
        Assert.InRange(Flat(scrapper.transform.position, new Vector3(10f, 0f, 10f)), 3.5f, 16f);
        Assert.Contains(Lines(LogLevel.Info), l => l.EndsWith(" beside the Quality Scrapper."));
    }
}
