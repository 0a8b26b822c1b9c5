/*
 * Checks the StageBosses plugin against a small game setup. Each test builds a run, players and a
 * teleporter with Stage. It then fills the item and pickup catalogs with Items, or the boss
 * director's card selection with Card. Then it calls the game's own SetNextSpawnAsBoss or
 * DropRewards and asserts on the chosen card, the director's credit, the droplets left in the
 * scene and the log. Items replaces the catalogs whole, so a test calls it once. Dispose empties
 * the plugin's static rule list and the global catalogs and hooks, so no test sees another's
 * state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ItemQualities;
using RoR2;
using StageBosses;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class StageBossesTests : PartTest
{
    /// <summary>
    /// Set by Stage; every test reads its boss director or its boss group.
    /// </summary>
    TeleporterInteraction tp;

    // A run with its players on the scene, and the teleporter with its boss director and boss group.
    void Stage(string scene, int players = 1, string cfg = null, params Assembly[] others)
    {
        // Loading comes first so the plugin is hooked in before the run and teleporter exist; cfg
        // is config text and others are extra assemblies the plugin sees as loaded.
        Load<StageBossesPlugin>(cfg, others);
        new GameObject("Run").AddComponent<Run>();
        for (int i = 0; i < players; i++) new GameObject("Player").AddComponent<PlayerCharacterMasterController>();
        // Stage rules follow the current scene's cachedName, so this is how each test picks a
        // stage.
        SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        SceneCatalog.mostRecentSceneDef.cachedName = scene;
        tp = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        tp.bossDirector = tp.gameObject.AddComponent<CombatDirector>();
        tp.bossGroup = tp.gameObject.AddComponent<BossGroup>();
    }

    // Items of these names (and tier) in the catalogs; returns their pickups.
    static PickupIndex[] Items(ItemTier tier, params string[] names)
    {
        ItemDef[] defs = names.Select(n => ScriptableObject.CreateInstance<ItemDef>()).ToArray();
        for (int i = 0; i < defs.Length; i++) { defs[i].name = names[i]; defs[i].nameToken = names[i] + "_NAME"; defs[i].tier = tier; }
        // SetItemDefs replaces the whole catalog, so indices follow the order of names: the first
        // name gets index 0, which the food-tier test uses directly.
        ItemCatalog.SetItemDefs(defs);
        PickupCatalog.SetEntries(defs.Select(d => new PickupDef { itemIndex = d.itemIndex }).ToArray());
        return defs.Select(d => PickupCatalog.FindPickupIndex(d.itemIndex)).ToArray();
    }

    /// <summary>
    /// Collects every droplet in the scene, so a second DropRewards call shows the earlier drops
    /// too.
    /// </summary>
    static PickupIndex[] Drops() => Object.FindObjectsOfType<PickupDropletController>().Select(d => d.pickup.pickupIndex).ToArray();

    // A card whose master's body is a champion or not.
    static DirectorCard Card(string name, bool champion, float weight, WeightedSelection<DirectorCard> into)
    {
        var body = new GameObject(name + "Body");
        // Body and master stay inactive, as templates the director reads rather than live
        // characters.
        body.SetActive(false);
        body.AddComponent<CharacterBody>().isChampion = champion;
        var master = new GameObject(name + "Master");
        master.SetActive(false);
        master.AddComponent<CharacterMaster>().bodyPrefab = body;
        var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
        card.name = "csc" + name;
        card.prefab = master;
        card.directorCreditCost = 600;
        var dc = new DirectorCard { spawnCard = card, selectionWeight = 1 };
        into.AddChoice(dc, weight);
        return dc;
    }

    public override void Dispose()
    {
        ((IList)typeof(StageBossesPlugin).GetField("rules", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        // Drops the global body-start subscribers the plugin added, which the sanctum test relies
        // on.
        CharacterBody.onBodyStartGlobal = null;
        SceneCatalog.mostRecentSceneDef = null;
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        PickupCatalog.SetEntries(new PickupDef[0]);
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        base.Dispose();
    }

    [Fact]
    public void TheStagesBossIsForcedOnTheTeleportersDirectorAndMadeAffordable()
    {
        var worm = ScriptableObject.CreateInstance<CharacterSpawnCard>();
        worm.name = "cscMagmaWorm";
        worm.directorCreditCost = 800;
        Addressables.Register("RoR2/Base/MagmaWorm/cscMagmaWorm.asset", worm);
        Stage("dampcavesimple");
        tp.bossDirector.monsterCredit = 100;
        var other = new GameObject("Director").AddComponent<CombatDirector>();

        // The same call is made on a second director, which must be left without a card, so only
        // the teleporter's director is changed.
        tp.bossDirector.SetNextSpawnAsBoss();
        other.SetNextSpawnAsBoss();

        Assert.Same(worm, tp.bossDirector.currentMonsterCard.spawnCard);
        // Credit goes from 100 to 880, 1.1 times the worm's 800 cost; the horde test shows the
        // same ratio, 600 giving 660.
        Assert.Equal(880f, tp.bossDirector.monsterCredit, 1);
        Assert.Null(other.currentMonsterCard);
        Assert.Contains("Teleporter boss forced to cscMagmaWorm", Lines(LogLevel.Info));
    }

    [Fact]
    public void AHordeOfManyBecomesAnAvailableChampion()
    {
        Stage("golemplains");
        WeightedSelection<DirectorCard> cards = tp.bossDirector.monsterCardsSelection;
        Card("Beetle", false, 1, cards);
        // This champion needs three stage completions, which the fresh run lacks, so it is not a
        // candidate.
        Card("LockedVagrant", true, 0, cards).minimumStageCompletions = 3;
        // Weight 0 does not stop Titan from being the replacement; Beetle's weight 1 is what makes
        // the roll a non-champion horde.
        DirectorCard titan = Card("Titan", true, 0, cards);

        tp.bossDirector.SetNextSpawnAsBoss();

        Assert.Same(titan, tp.bossDirector.currentMonsterCard);
        Assert.Equal(660f, tp.bossDirector.monsterCredit, 1);
        Assert.Contains("Horde of Many replaced with cscTitan", Lines(LogLevel.Info));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AHordeStaysWhenNoChampionIsAvailableOrTheSettingIsOff(bool settingOn)
    {
        // With settingOn true the setting is enabled but no champion exists, so the warning is
        // logged; with false a champion exists but the horde is kept and nothing is warned.
        Stage("golemplains", cfg: "[General]\nDisableHordeOfMany = " + settingOn + "\n");
        DirectorCard beetle = Card("Beetle", false, 1, tp.bossDirector.monsterCardsSelection);
        if (!settingOn) Card("Titan", true, 0, tp.bossDirector.monsterCardsSelection);
        tp.bossDirector.SetNextSpawnAsBoss();
        Assert.Same(beetle, tp.bossDirector.currentMonsterCard);
        Assert.Equal(settingOn, Lines(LogLevel.Warning).Contains("Horde of Many could not be replaced: no champion available on this stage."));
    }

    [Fact]
    public void TheTeleporterDropsTheStagesItemsForEachPlayerInsteadOfItsOwn()
    {
        PickupIndex[] p = Items(ItemTier.Tier2, "FireballsOnHit", "Hoof");
        Stage("dampcavesimple", players: 2);
        // The game's tier-2 list holds only Hoof, yet every drop is FireballsOnHit, so the stage's
        // item replaces the game's pick.
        Run.instance.availableTier2DropList.Add(p[1]);
        tp.bossGroup.bonusRewardCount = 1;

        tp.bossGroup.DropRewards();

        // 2 players × (1 base drop + bonusRewardCount 1) = 4 drops.
        Assert.Equal(Enumerable.Repeat(p[0], 4), Drops());
        Assert.Contains("Teleporter dropped 4 guaranteed item(s) on dampcavesimple", Lines(LogLevel.Info));
    }

    [Fact]
    public void ATierStageDropsItsTiersItemsOfTheRun()
    {
        PickupIndex[] p = Items(ItemTier.FoodTier, "Meal", "OtherMeal");
        Stage("shipgraveyard");
        // Index 0 is Meal, the first name given to Items; OtherMeal is not added to the run, so
        // only Meal may drop.
        Run.instance.availableItems.Add((ItemIndex)0);
        tp.bossGroup.DropRewards();
        Assert.Equal(new[] { p[0] }, Drops());
    }

    [Fact]
    public void AnUnknownTierKeepsTheGamesDrops()
    {
        PickupIndex[] p = Items(ItemTier.Tier2, "Hoof");
        // An unreadable DropTier leaves the stage without a rule, so the game's Hoof drops and an
        // error is logged.
        Stage("shipgraveyard", cfg: "[SirensCall]\nDropTier = Bogus\n");
        Run.instance.availableTier2DropList.Add(p[0]);
        tp.bossGroup.DropRewards();
        Assert.Equal(new[] { p[0] }, Drops());
        Assert.Contains("Unknown item tier: Bogus", Lines(LogLevel.Error));
    }

    [Fact]
    public void RepurposedCraterAlternatesItsTwoItems()
    {
        PickupIndex[] p = Items(ItemTier.Tier2, "ExtraEquipment", "RoboBallBuddy");
        Stage("repurposedcrater");
        tp.bossGroup.bonusRewardCount = 3;

        tp.bossGroup.DropRewards();

        PickupIndex[] drops = Drops();
        // One player with three bonus rewards gives 4 drops, and they must be the two items taking
        // turns.
        Assert.Equal(4, drops.Length);
        Assert.Equal(2, drops.Distinct().Count());
        Assert.Equal(drops[0], drops[2]);
        Assert.Equal(drops[1], drops[3]);
    }

    [Fact]
    public void TheLuridBasilicaScavengersGroupDropsTwiceOnce()
    {
        PickupIndex[] p = Items(ItemTier.Tier3, "Behemoth");
        Stage("sanctum");
        Run.instance.availableTier2DropList.Add(p[0]);
        var master = new GameObject("ScavMaster").AddComponent<CharacterMaster>();
        var group = new GameObject("Group").AddComponent<BossGroup>();
        group.combatSquad = group.gameObject.AddComponent<CombatSquad>();
        group.combatSquad.membersList.Add(master);
        var body = new GameObject("ScavSanctum1Body").AddComponent<CharacterBody>();
        body.master = master;
        // The group is linked to the scavenger only through the body's master being a member of
        // its combat squad.
        BodyCatalog.SetBodyPrefabs(new[] { body.gameObject });

        EngineLoop.Frame();
        // Two frames, the second advancing 0.5, pass before the marker is expected on the group.
        EngineLoop.Frame(0.5f);
        Assert.NotNull(group.GetComponent<SanctumBossMarker>());
        group.DropRewards();
        // The first call sets bonusRewardCount to 1 and gives two droplets; the second call gives
        // two more, for 4 in all.
        Assert.Equal(1, group.bonusRewardCount);
        Assert.Equal(2, Drops().Length);
        group.DropRewards();
        Assert.Equal(4, Drops().Length);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithItemQualitiesTheDropsAreOfTheStagesQuality(bool installed)
    {
        PickupIndex[] p = Items(ItemTier.Tier2, "NovaOnLowHealth", "NovaOnLowHealthUncommon");
        Stage("rootjungle", others: installed ? new[] { typeof(QualityCatalog).Assembly } : new Assembly[0]);
        tp.bossGroup.DropRewards();
        // With the ItemQualities assembly loaded the drop is NovaOnLowHealthUncommon instead of
        // NovaOnLowHealth.
        Assert.Equal(new[] { p[installed ? 1 : 0] }, Drops());
    }
}
