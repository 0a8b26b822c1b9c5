/*
 * Tests the plugin that makes sure stage 1 has a Shrine of Halcyon, removes shrines and refuses
 * their card on stage 3, locks the teleporter until the shrine's gilded Halcyonite dies, and
 * strengthens that Halcyonite. StartStage clears static hooks, gives the buffs, item and equipment
 * fixed indices, and registers the shrine prefab and card with Addressables. It then loads the
 * plugin, starts a run at the given stage clear count, and enters a stage. Tests fire the populate
 * hook, the directors' spawn events and death events by hand. They then check shrines, the
 * teleporter, the tags on spawned masters, and the log.
 */
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using EntityStates.ShrineHalcyonite;
using GuaranteedHalcyonShrine;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class GuaranteedHalcyonShrineTests : PartTest
{
    InteractableSpawnCard card;

    // A run on the given stage (0 is stage 1) of a Stage scene, with a director and the shrine's
    // spawn card registered, and the part loaded after the game has loaded its bodies.
    void StartStage(int stageClearCount, string cfg = null)
    {
        // Static hooks and catalogs are cleared before loading, so the plugin subscribes to empty
        // events.
        ResetGame();
        // Each index is distinct, so buffs, the BoostHp item and the elite equipment are never
        // mistaken for one another.
        RoR2Content.Items.BoostHp.itemIndex = (ItemIndex)11;
        RoR2Content.Buffs.PermanentCurse.buffIndex = (BuffIndex)1;
        RoR2Content.Buffs.HiddenInvincibility.buffIndex = (BuffIndex)2;
        RoR2Content.Buffs.Immune.buffIndex = (BuffIndex)3;
        DLC2Content.Buffs.EliteAurelionite.buffIndex = (BuffIndex)4;
        DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex = (EquipmentIndex)5;
        card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        card.name = "iscShrineHalcyonite";
        card.prefab = new GameObject("ShrineHalcyonite");
        // The prefab and card are registered under asset paths, so they can be loaded by address.
        Addressables.Register("RoR2/DLC2/ShrineHalcyonite.prefab", card.prefab);
        card.prefab.AddComponent<HalcyoniteShrineInteractable>();
        Addressables.Register("RoR2/DLC2/iscShrineHalcyonite.asset", card);
        // HalcyoniteBody is in the catalog so that Halcyonite can give its body a real index.
        BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), new GameObject("HalcyoniteBody") });

        Load<GuaranteedHalcyonShrinePlugin>(cfg);
        RoR2Application.onLoad();
        new GameObject("Run").AddComponent<Run>().stageClearCount = stageClearCount;
        new GameObject("Director").AddComponent<DirectorCore>();
        SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        SceneCatalog.mostRecentSceneDef.sceneType = SceneType.Stage;
        // A stage is entered only after the run and director exist, so the stage-start handling
        // sees them. The teleporter test relocks through the same step.
        NextStage();
    }

    static void ResetGame()
    {
        SceneDirector.onPostPopulateSceneServer = null;
        GlobalEventManager.onCharacterDeathGlobal = null;
        SceneCatalog.mostRecentSceneDef = null;
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        BodyCatalog.availability = default;
    }

    public override void Dispose()
    {
        ResetGame();
        base.Dispose();
    }

    static void NextStage()
    {
        new GameObject("Stage").AddComponent<Stage>();
        // One frame lets anything that reacts to the new Stage run before the test goes on.
        EngineLoop.Frame();
    }

    static HalcyoniteShrineInteractable[] Shrines() => Object.FindObjectsOfType<HalcyoniteShrineInteractable>();

    /// <summary>
    /// Fires the post-populate hook as the scene director would, passing a fresh SceneDirector.
    /// </summary>
    static void Populate() => SceneDirector.onPostPopulateSceneServer(new GameObject("SceneDirector").AddComponent<SceneDirector>());

    // A shrine in the scene, whose state machine is in a state other than finished.
    static HalcyoniteShrineInteractable Shrine()
    {
        var shrine = new GameObject("Shrine").AddComponent<HalcyoniteShrineInteractable>();
        shrine.stateMachine = shrine.gameObject.AddComponent<EntityStateMachine>();
        // Any state other than ShrineHalcyoniteFinished counts as unfinished.
        shrine.stateMachine.state = new EntityState();
        return shrine;
    }

    static TeleporterInteraction Teleporter() => new GameObject("Teleporter").AddComponent<TeleporterInteraction>();

    // A Halcyonite master and body on the monster team, Gilded when asked.
    static CharacterMaster Halcyonite(bool gilded)
    {
        var master = new GameObject("HalcyoniteMaster").AddComponent<CharacterMaster>();
        master.gameObject.AddComponent<Inventory>();
        var body = new GameObject("HalcyoniteBody(Clone)").AddComponent<CharacterBody>();
        body.gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        body.master = master;
        body.bodyIndex = BodyCatalog.FindBodyIndex("HalcyoniteBody");
        // Base values of 1000 health and 12 damage give the buff test its numbers: 2000 max health
        // after +100%, and 36 damage after x3.
        body.baseMaxHealth = 1000f;
        body.baseDamage = 12f;
        if (gilded) body.SetBuffCount(DLC2Content.Buffs.EliteAurelionite.buffIndex, 1);
        body.RecalculateStats();
        master.body = body;
        return master;
    }

    [Fact]
    public void AShrineIsSpawnedFromTheCardWhenStage1HasNone()
    {
        StartStage(0);
        Populate();
        Assert.Single(Shrines());
        Assert.Single(Lines(LogLevel.Info), "Spawned guaranteed Shrine of Halcyon.");
        // A second populate finds the spawned shrine and adds no other.
        Populate();
        Assert.Single(Shrines());
    }

    [Fact]
    public void OnStage3ShrinesAreRemovedAndTheirCardIsRefused()
    {
        StartStage(2);
        Shrine();
        Populate();
        // The frame lets the existing shrine's removal take effect.
        EngineLoop.Frame();
        Assert.Empty(Shrines());
        // A spawn from the shrine's card is refused on stage 3. At a clear count of 1, which is
        // stage 2, the same request is allowed.
        Assert.Null(DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule(), null)));
        Assert.Empty(Shrines());
        Run.instance.stageClearCount = 1;
        Assert.NotNull(DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule(), null)));
    }

    [Fact]
    public void TheTeleporterIsLockedUntilTheShrineFinishesAndAgainOnTheNextStage()
    {
        StartStage(4);
        var tp = Teleporter();
        Assert.Equal(Interactability.Available, tp.GetInteractability(null));
        var shrine = Shrine();
        // An unfinished shrine locks the teleporter, which shows its own context text.
        Assert.Equal(Interactability.ConditionsNotMet, tp.GetInteractability(null));
        Assert.Equal("Defeat the Halcyonite first", tp.GetContextString(null));

        shrine.stateMachine.state = new ShrineHalcyoniteFinished();
        Assert.Equal(Interactability.Available, tp.GetInteractability(null));
        // Returning to an unfinished state after finishing does not relock the teleporter, so it
        // shows the normal context text.
        shrine.stateMachine.state = new EntityState();
        Assert.Equal("TELEPORTER_BEGIN_CONTEXT", tp.GetContextString(null));

        // Entering a new stage locks it again, with the same shrine still present.
        NextStage();
        Assert.Equal(Interactability.ConditionsNotMet, tp.GetInteractability(null));
    }

    [Fact]
    public void OnlyTheDeathOfTheShrinesGildedHalcyoniteUnlocksTheTeleporter()
    {
        StartStage(1);
        var tp = Teleporter();
        Shrine();
        var plain = Halcyonite(false);
        plain.gameObject.AddComponent<HalcyonShrineSpawn>();
        // A plain tagged Halcyonite dies, then a gilded untagged one. Neither unlocks the
        // teleporter, because only the tag's gilded flag counts and the elite buff alone does not.
        GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = plain.GetBody(), victimMaster = plain });
        var unmarked = Halcyonite(true);
        GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = unmarked.GetBody(), victimMaster = unmarked });
        Assert.Equal(Interactability.ConditionsNotMet, tp.GetInteractability(null));

        var gilded = Halcyonite(false);
        gilded.gameObject.AddComponent<HalcyonShrineSpawn>().gilded = true;
        GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = gilded.GetBody(), victimMaster = gilded });
        Assert.Equal(Interactability.Available, tp.GetInteractability(null));
        Assert.Single(Lines(LogLevel.Info), "Shrine Halcyonite defeated; teleporter unlocked.");
    }

    [Fact]
    public void TheShrinesSpawnsAreTaggedAndItsGildedHalcyoniteIsBuffedOnce()
    {
        StartStage(4);
        var shrine = Shrine();
        shrine.activationDirector = shrine.gameObject.AddComponent<CombatDirector>();
        var other = new GameObject("OtherDirector").AddComponent<CombatDirector>();
        EngineLoop.Frame();
        var master = Halcyonite(true);
        var stranger = Halcyonite(true);
        // Only spawns from the shrine's own director get the tag. A spawn from another director
        // stays untagged.
        shrine.activationDirector.onSpawnedServer.Invoke(master.gameObject);
        other.onSpawnedServer.Invoke(stranger.gameObject);
        // A clear count of 4 is stage 5, so the tag is marked stage5.
        Assert.True(master.GetComponent<HalcyonShrineSpawn>().stage5);
        Assert.Null(stranger.GetComponent<HalcyonShrineSpawn>());

        EngineLoop.Frame(0.5f);
        // The same master spawned a second time, half a second later, is buffed only once. It gets
        // 10 BoostHp stacks for the +100% health, 1000 * 2 = 2000, and damage 12 * 3 = 36.
        shrine.activationDirector.onSpawnedServer.Invoke(master.gameObject);
        EngineLoop.Frame(0.5f);
        Assert.Equal(10, master.inventory.GetItemCount(RoR2Content.Items.BoostHp.itemIndex));
        Assert.Equal(2000f, master.GetBody().maxHealth);
        Assert.Equal(36f, master.GetBody().damage);
        // The tag's gilded flag comes from the elite buff on the body.
        Assert.True(master.GetComponent<HalcyonShrineSpawn>().gilded);
        Assert.Equal(0, stranger.inventory.GetItemCount(RoR2Content.Items.BoostHp.itemIndex));
        Assert.Single(Lines(LogLevel.Info), "Buffed shrine Halcyonite: +100% HP, damage 12 -> 36 (x3).");
    }

    [Theory]
    [InlineData("", 12f)]
    [InlineData("[Halcyonite]\nGildedOnly = false\n", 36f)]
    public void APlainHalcyoniteIsBuffedOnlyWhenGildedOnlyIsOff(string cfg, float damage)
    {
        // By default only gilded Halcyonites are buffed, so the plain one keeps 12 damage. With
        // GildedOnly off it gets 12 * 3 = 36. Spawns through the shrine's combatDirector are
        // tagged too, and stage 1 leaves stage5 false.
        StartStage(0, cfg);
        var shrine = Shrine();
        shrine.combatDirector = shrine.gameObject.AddComponent<CombatDirector>();
        EngineLoop.Frame();
        var master = Halcyonite(false);
        shrine.combatDirector.onSpawnedServer.Invoke(master.gameObject);
        EngineLoop.Frame(0.5f);
        Assert.False(master.GetComponent<HalcyonShrineSpawn>().stage5);
        Assert.Equal(damage, master.GetBody().damage);
    }

    [Theory]
    [InlineData(true, false, 0f)]
    [InlineData(false, false, 495f)]
    [InlineData(true, true, 500f)]
    public void TheStage5ShrineHalcyoniteKillsPlayersOutrightWithoutAddingCurse(bool stage5, bool immune, float healthLeft)
    {
        StartStage(4);
        // The run is on Eclipse 8, where hits can add curse. Every row checks that the curse count
        // stays at 2.
        Run.instance.selectedDifficulty = DifficultyIndex.Eclipse8;
        var attacker = Halcyonite(true);
        attacker.gameObject.AddComponent<HalcyonShrineSpawn>().stage5 = stage5;
        var player = new GameObject("CommandoBody(Clone)").AddComponent<CharacterBody>();
        player.gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        player.baseMaxHealth = 500f;
        player.RecalculateStats();
        player.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, 2);
        // Rows: a stage-5 Halcyonite kills a player outright; one that is not stage 5 deals its 5
        // damage, leaving 500 - 5 = 495; HiddenInvincibility leaves the player at 500.
        if (immune) player.SetBuffCount(RoR2Content.Buffs.HiddenInvincibility.buffIndex, 1);
        var health = player.gameObject.AddComponent<HealthComponent>();
        health.health = health.fullCombinedHealth = 500f;

        var hit = new DamageInfo { attacker = attacker.body.gameObject, damage = 5f };
        // VoidDeath is set so the stage-5 kill can be seen replacing it with the three bypass
        // flags.
        hit.damageType.damageType = DamageType.VoidDeath;
        health.TakeDamage(hit);

        // A dead player counts as 0 health left, whatever negative health the kill leaves.
        Assert.Equal(healthLeft, health.alive ? health.health : 0f);
        Assert.Equal(2, player.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
        if (stage5 && !immune)
        {
            Assert.True(hit.damage >= 1005000f);
            Assert.Equal(DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection, hit.damageType.damageType);
        }
    }
}
