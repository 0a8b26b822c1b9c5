/*
 * Tests of the boss defenses plugin on a hand-built RoR2 world: super armor granted at health
 * thresholds, the Karma gate, extra bodies resolved late, per-phase rules for Mithrix and
 * Voidling, timed adaptive armor, a soft damage cap, the Solus Wing weak-point pool, shrine
 * Halcyonites, health boosts and Shared Suffering. The constructor registers the catalogs and a
 * Brother prefab whose super armor controller supplies the buff, effect and Karma the plugin
 * copies, then clears the plugin's static caches. Start loads the plugin, raises onLoad and runs
 * one frame before any body exists. Dispose clears the global hooks and catalogs so that no test
 * leaks into the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BossSuperArmor;
using EntityStates.Missions.BrotherEncounter;
using EntityStates.Missions.ChampRush;
using FathomlessVoidling.Controllers;
using RoR2;
using RoR2.SolusWing;
using StormboundFalseSon;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class BossSuperArmorTests : PartTest
{
    // Super armor alone: no soft cap, no adaptive armor, no Karma needed.
    const string ArmorOnly = "[Super Armor]\nRequireKarma = false\n[Soft Damage Cap]\nEnabled = false\n[Adaptive Armor]\nEnabled = false\n";
    /// <summary>
    /// This config leaves the Super Armor section at its defaults, and the Karma test shows those
    /// defaults require Karma.
    /// </summary>
    const string NoArmorNoCap = "[Soft Damage Cap]\nEnabled = false\n";

    /// <summary>
    /// Body uses these names to get a catalogued body index; the late-resolve test appends a name
    /// that is not in this list.
    /// </summary>
    static readonly string[] BodyNames =
    {
        "SolusHeartBody", "BrotherBody", "HalcyoniteBody", "ProvBody", "ReaperBossBody", "MiniVoidRaidCrabBodyBase",
        "MiniVoidRaidCrabBodyPhase2", "SolusWingBody", "SolusWingWeakPointBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard"
    };

    // Mithrix's own super armor: its buff, effect and Karma, read by the part.
    readonly BuffDef mithrixBuff = ScriptableObject.CreateInstance<BuffDef>();
    /// <summary>
    /// The Voidling rework test puts these buffs on bodies by count; they are named in the
    /// constructor.
    /// </summary>
    readonly BuffDef stageBuff = ScriptableObject.CreateInstance<BuffDef>(), addBuff = ScriptableObject.CreateInstance<BuffDef>();

    public BossSuperArmorTests()
    {
        stageBuff.name = "bdVoidlingReworkStage";
        addBuff.name = "bdVoidlingReworkAdd";
        BuffCatalog.SetBuffDefs(new[] { mithrixBuff, stageBuff, addBuff });
        ItemCatalog.SetItemDefs(new[] { RoR2Content.Items.AdaptiveArmor, RoR2Content.Items.BoostHp });
        Catalog(BodyNames);
        var effect = new GameObject("MithrixArmorEffect");
        Addressables.Register("MithrixArmorEffect", effect);
        EffectCatalog.SetEntries(new[] { new EffectDef(effect) });
        var brother = new GameObject("BrotherBody");
        Addressables.Register("RoR2/Base/Brother/BrotherBody.prefab", brother);
        var controller = brother.AddComponent<BrotherSuperArmorController>();
        controller.buffToApply = mithrixBuff;
        // requiredKarma 2 is why Karma(1) still gives no buff in the Karma test.
        controller.requiredKarma = 2;
        controller.applicationEffectPrefab = effect;
        // The part's caches of body and buff indices, and the fight's phases, start afresh.
        foreach (FieldInfo f in typeof(BossSuperArmorPlugin).Assembly.GetType("BossSuperArmor.Stormbound").GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.FieldType == typeof(bool)) f.SetValue(null, false);
            else if (f.GetValue(null) is HashSet<BodyIndex> set) set.Clear();
            else if (f.GetValue(null) is Dictionary<BodyIndex, BepInEx.Configuration.ConfigEntry<bool>> map) map.Clear();
        // Run, RoR2Application and Stage are added once per test, so every case runs inside a live
        // run and stage.
        var game = new GameObject("Game");
        game.AddComponent<Run>();
        game.AddComponent<RoR2Application>();
        game.AddComponent<Stage>();
    }

    public override void Dispose()
    {
        // Both static events are set to null so that handlers the plugin added cannot fire in a
        // later test.
        CharacterBody.onBodyStartGlobal = null;
        RoR2Application.onFixedUpdate = null;
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        BuffCatalog.SetBuffDefs(new BuffDef[0]);
        EffectCatalog.SetEntries(new EffectDef[0]);
        // Karma() creates a manager, and the Karma test reads it through instance, so it is
        // cleared here.
        KarmaManager.instance = null;
        base.Dispose();
    }

    // Body prefabs are assets, out of the scene.
    static void Catalog(string[] names)
    {
        // The whole prefab set is replaced, so the late-resolve test calls this again with its
        // extra name added after the plugin has loaded.
        BodyCatalog.SetBodyPrefabs(names.Select(n =>
        {
            var prefab = new GameObject(n);
            Addressables.Register("Bodies/" + n, prefab);
            prefab.AddComponent<CharacterBody>();
            return prefab;
        }).ToArray());
    }

    BossSuperArmorPlugin Start(string cfg, params Assembly[] others)
    {
        var plugin = Load<BossSuperArmorPlugin>(cfg, others);
        // onLoad is raised by hand and a frame is run so that the plugin's load-time work is done
        // before a test makes its bodies.
        RoR2Application.onLoad?.Invoke();
        EngineLoop.Frame();
        return plugin;
    }

    /// <summary>
    /// A new master with an Inventory is made unless one is given, so two bodies can share a
    /// master. hp becomes both health and full combined health, and the percentage thresholds below
    /// are taken of it.
    /// </summary>
    static CharacterBody Body(string name, float hp, CharacterMaster master = null)
    {
        if (!master)
        {
            var m = new GameObject(name + "Master");
            m.AddComponent<Inventory>();
            master = m.AddComponent<CharacterMaster>();
        }
        var go = new GameObject(name);
        go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        var body = go.AddComponent<CharacterBody>();
        body.bodyIndex = BodyCatalog.FindBodyIndex(name);
        body.master = master;
        master.body = body;
        var hc = go.AddComponent<HealthComponent>();
        hc.health = hc.fullCombinedHealth = hp;
        return body;
    }

    static void Hit(CharacterBody body, float damage) => body.healthComponent.TakeDamage(new DamageInfo { damage = damage });

    /// <summary>
    /// Reads the tracker the plugin attaches, so the call fails on a body the plugin never picked
    /// up.
    /// </summary>
    static float Tracked(CharacterBody body) => body.GetComponent<SuperArmorTracker>().damageAccumulated;

    static int Stacks(CharacterBody body, ItemDef item) => body.inventory.GetItemCountPermanent(item);

    static void SetState(EntityStates.EntityState state) => new GameObject("Machine").AddComponent<EntityStateMachine>().SetState(state);

    static void Karma(int karma)
    {
        var k = new GameObject("Karma").AddComponent<KarmaManager>();
        k.karmaEnabled = true;
        k.effectiveKarma = karma;
    }

    /// <summary>
    /// Trace at 10000 hp: 1500 is tracked with no buff. The next 1000 would bring the total to 2500
    /// but is cut to 500, leaving 8000 and giving the buff, so the threshold is 2000. The 500 hit
    /// while buffed is not tracked. After 51 frames the buff is gone, and the 9000 hit is held at
    /// 2000, so 7500 becomes 5500.
    /// </summary>
    [Fact]
    public void EachThresholdOfHealthLostGivesMithrixsBuffForItsDurationAndALethalHitIsHeldAtTheThreshold()
    {
        Start(ArmorOnly);
        CharacterBody heart = Body("SolusHeartBody", 10000f);
        EngineLoop.Frame();
        Hit(heart, 1500f);
        Assert.Equal(8500f, heart.healthComponent.health);
        Assert.Equal(1500f, Tracked(heart));
        Assert.False(heart.HasBuff(mithrixBuff));
        Hit(heart, 1000f);
        Assert.Equal(8000f, heart.healthComponent.health);
        Assert.True(heart.HasBuff(mithrixBuff));
        Assert.Equal(0f, Tracked(heart));
        Assert.NotNull(GameObject.Find("MithrixArmorEffect(Clone)"));
        Hit(heart, 500f);
        Assert.Equal(0f, Tracked(heart));
        EngineLoop.Run(51);
        Assert.False(heart.HasBuff(mithrixBuff));
        Hit(heart, 9000f);
        Assert.Equal(5500f, heart.healthComponent.health);
        Assert.True(heart.HasBuff(mithrixBuff));
    }

    [Fact]
    public void APlayersBodyNeverGetsSuperArmor()
    {
        Start(ArmorOnly);
        CharacterBody heart = Body("SolusHeartBody", 10000f);
        heart.teamComponent.teamIndex = TeamIndex.Player;
        // On the Player team the whole 2500 is taken and no buff is given, even though 2500 passes
        // the 2000 threshold.
        Hit(heart, 2500f);
        Assert.Equal(7500f, heart.healthComponent.health);
        Assert.False(heart.HasBuff(mithrixBuff));
    }

    [Fact]
    public void WithRequireKarmaSuperArmorNeedsMithrixsKarma()
    {
        // Adaptive armor and the cap are off, so only the Karma gate decides. Each 2500 hit passes
        // the threshold: no manager gives no buff, Karma 1 gives none, and Karma 2 does.
        Start(NoArmorNoCap + "[Adaptive Armor]\nEnabled = false\n");
        CharacterBody heart = Body("SolusHeartBody", 10000f);
        EngineLoop.Frame();
        Hit(heart, 2500f);
        Assert.False(heart.HasBuff(mithrixBuff));
        Karma(1);
        Hit(heart, 2500f);
        Assert.False(heart.HasBuff(mithrixBuff));
        KarmaManager.instance.effectiveKarma = 2;
        Hit(heart, 2500f);
        Assert.True(heart.HasBuff(mithrixBuff));
    }

    [Fact]
    public void AnExtraBodyIsFoundWhenItsCatalogEntryAppearsAfterLoad()
    {
        // The list holds an empty entry and a name that is already a target, and the late body
        // must still resolve. The 1200 hit is held at 1000, so this rule uses a 10% threshold.
        Start(ArmorOnly + "[Super Armor - Extra Bodies]\nBodyNames = BeetleQueen2Body, ,SolusHeartBody\n");
        Catalog(BodyNames.Append("BeetleQueen2Body").ToArray());
        CharacterBody queen = Body("BeetleQueen2Body", 10000f);
        Hit(queen, 1200f);
        Assert.Equal(9000f, queen.healthComponent.health);
        Assert.True(queen.HasBuff(mithrixBuff));
        Assert.Contains("Late-resolved super armor target: BeetleQueen2Body", Lines(BepInEx.Logging.LogLevel.Info));
    }

    [Fact]
    public void MithrixsEncounterPhaseChoosesItsRule()
    {
        Start(ArmorOnly);
        CharacterBody mithrix = Body("BrotherBody", 10000f);
        // A Phase3 state on any machine picks Mithrix's phase rule: the 1500 hit is held at 1000,
        // not at the 2000 seen on the heart.
        SetState(new Phase3());
        Hit(mithrix, 1500f);
        Assert.Equal(9000f, mithrix.healthComponent.health);
        Assert.True(mithrix.HasBuff(mithrixBuff));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("[Super Armor - Mithrix Phase 1]\nEnabled = false\n", true)]
    public void MithrixsOwnSuperArmorIsSkippedWhileThePartsRuleIsOn(string settings, bool vanilla)
    {
        Start(ArmorOnly + settings);
        Karma(2);
        CharacterBody mithrix = Body("BrotherBody", 10000f);
        var own = mithrix.gameObject.AddComponent<BrotherSuperArmorController>();
        own.body = mithrix;
        own.buffToApply = mithrixBuff;
        // Brother's own controller runs with Karma 2. It gives no buff while the plugin's Phase 1
        // rule is enabled, and gives its vanilla buff when that rule is disabled.
        own.OnDamageDealtServer();
        Assert.Equal(vanilla, mithrix.HasBuff(mithrixBuff));
    }

    [Fact]
    public void AdaptiveArmorIsRemovedAfterAPhaseLastsItsTimeAndGivenBackOnANewPhase()
    {
        Start(NoArmorNoCap + "[Adaptive Armor]\nRemovedAfterSeconds = 1\n");
        CharacterBody mithrix = Body("BrotherBody", 10000f);
        EngineLoop.Frame();
        // Two adaptive armor stacks are given on the first frame. The 50 frames cover the one
        // second, and then both the stacks and the armor value built up by the 200 hit are gone.
        Assert.Equal(2, Stacks(mithrix, RoR2Content.Items.AdaptiveArmor));
        Hit(mithrix, 200f);
        Assert.Equal(120f, mithrix.healthComponent.adaptiveArmorValue);
        EngineLoop.Run(50);
        Assert.Equal(0, Stacks(mithrix, RoR2Content.Items.AdaptiveArmor));
        Assert.Equal(0f, mithrix.healthComponent.adaptiveArmorValue);
        // A new phase state gives the stacks back.
        SetState(new Phase3());
        EngineLoop.Frame();
        Assert.Equal(2, Stacks(mithrix, RoR2Content.Items.AdaptiveArmor));
    }

    [Fact]
    public void TheSoftCapHalvesTheDamageAboveFivePercentOfMaxHealth()
    {
        // Super armor keeps its Karma default, so only the cap acts: 5% of 10000 is 500, and the
        // 1000 above it is halved to 500, so the 1500 hit removes 1000.
        Start("[Adaptive Armor]\nEnabled = false\n");
        CharacterBody heart = Body("SolusHeartBody", 10000f);
        Hit(heart, 1500f);
        Assert.Equal(9000f, heart.healthComponent.health);
    }

    [Fact]
    public void SolusWingsWeakPointsShareOneArmorPoolAndTheSoftCapOnTheirCombinedHealth()
    {
        // Four weak points of 1000 each give a combined 4000, so the cap is 200, and the 600 hit
        // becomes 200 + 400/2 = 400, leaving 600. The armor value is held once on the core and
        // read by every weak point.
        Start("[Adaptive Armor]\nSolusWingWeakPoints = true\n");
        CharacterBody core = Body("SolusWingBody", 50000f);
        var controller = core.gameObject.AddComponent<SolusWingWeakPointsController>();
        controller.totalWeakPoints = 4;
        for (int i = 0; i < 4; i++)
        {
            CharacterBody weakPoint = Body("SolusWingWeakPointBody", 1000f);
            weakPoint.gameObject.AddComponent<DestructibleWeakPoint>().referencedBody = core;
            controller.WeakpointBodies.Add(weakPoint);
        }
        EngineLoop.Frame();
        Hit(controller.WeakpointBodies[0], 600f);
        Assert.Equal(600f, controller.WeakpointBodies[0].healthComponent.health);
        Assert.Equal(500f, core.GetComponent<WeakPointArmorPool>().value);
        Assert.All(controller.WeakpointBodies, w => Assert.Equal(500f, w.armor));
    }

    [Fact]
    public void HalcyonShrineHalcyonitesGetTheBossDefensesAndOrdinaryOnesDont()
    {
        // Super Armor with RequireKarma = false is placed before the Soft Damage Cap header, so
        // the cap stays disabled and Karma is not needed.
        Start(NoArmorNoCap.Replace("[Soft", "[Super Armor]\nRequireKarma = false\n[Soft"));
        CharacterBody ordinary = Body("HalcyoniteBody", 10000f), shrine = Body("HalcyoniteBody", 10000f);
        EngineLoop.Frame();
        var director = new GameObject("ShrineDirector").AddComponent<CombatDirector>();
        director.HalcyoniteShrineActivation(0f, new DirectorCard(), 0, director.transform);
        // Only the master spawned after the shrine activation is marked, so the Halcyonite made
        // earlier gets neither the stacks nor the buff.
        director.onSpawnedServer.Invoke(shrine.master.gameObject);
        Assert.Contains("Halcyon Shrine Halcyonite spawned: gets the boss defenses.", Lines(BepInEx.Logging.LogLevel.Info));
        Assert.Equal(2, Stacks(shrine, RoR2Content.Items.AdaptiveArmor));
        Assert.Equal(0, Stacks(ordinary, RoR2Content.Items.AdaptiveArmor));
        Hit(shrine, 2500f);
        Hit(ordinary, 2500f);
        Assert.True(shrine.HasBuff(mithrixBuff));
        Assert.False(ordinary.HasBuff(mithrixBuff));
    }

    [Fact]
    public void EchoOfProvidenceGetsItsHealthMultiplierOncePerMaster()
    {
        Start(null);
        CharacterBody prov = Body("ProvBody", 10000f);
        EngineLoop.Frame();
        // A second body on the same master adds no more, so the total stays at 70 stacks.
        Body("ProvBody", 10000f, prov.master);
        EngineLoop.Frame();
        Assert.Equal(70, Stacks(prov, RoR2Content.Items.BoostHp));
    }

    [Fact]
    public void AnimaHarvestersSecondPhaseGetsExtraHealthAndCantHealAfterASecond()
    {
        Start(null);
        CharacterBody reaper = Body("ReaperBossBody", 10000f);
        reaper.healthComponent.health = 5000f;
        EngineLoop.Frame();
        SetState(new ReaperFightSecondPhase());
        Assert.Equal(70, Stacks(reaper, RoR2Content.Items.BoostHp));
        // Healing works right after the second phase starts. After 51 frames it returns 0, so
        // health stays at 5000 + 100.
        Assert.Equal(100f, reaper.healthComponent.Heal(100f, default));
        EngineLoop.Run(51);
        Assert.Equal(0f, reaper.healthComponent.Heal(100f, default));
        Assert.Equal(5100f, reaper.healthComponent.health);
    }

    [Fact]
    public void SharedSufferingDealsEachPoolOncePerTick()
    {
        Start(null);
        CharacterBody a = Body("BeetleBody", 1000f), b = Body("BeetleBody", 1000f);
        int dealt = 0;
        var manager = new GameObject("SharedSuffering").AddComponent<SharedSufferingManager>();
        manager.damagePools = new[] { 100f, 50f };
        manager.afflictedBodyPools = new[] { new List<CharacterBody> { a, b }, new List<CharacterBody>() };
        manager.onDamageDealt = () => dealt++;
        // Each afflicted body takes the whole pool of 100, not a share, so both end at 900. The
        // second call finds the pools at zero and deals nothing, while onDamageDealt still counts
        // once per call.
        manager.DealDamage();
        manager.DealDamage();
        Assert.Equal(900f, a.healthComponent.health);
        Assert.Equal(900f, b.healthComponent.health);
        Assert.Equal(2, dealt);
        // A pool with no one afflicted is emptied too, not kept for a later tick.
        Assert.Equal(new[] { 0f, 0f }, manager.damagePools);
    }

    [Fact]
    public void WithStormboundFalseSonItsPhaseThreeStatsMoveFromTheShardToTheBrokenShard()
    {
        (Configs.fsBaseHP2, Configs.fsLevelHP2, Configs.fsBaseHP3, Configs.fsLevelHP3, Configs.fsBaseArmor, Configs.fsLevelArmor) = (1000f, 300f, 2000f, 600f, 50f, 0f);
        CharacterBody shard = BodyCatalog.FindBodyPrefab("FalseSonBossBodyLunarShard").GetComponent<CharacterBody>();
        CharacterBody broken = BodyCatalog.FindBodyPrefab("FalseSonBossBodyBrokenLunarShard").GetComponent<CharacterBody>();
        (shard.baseMaxHealth, shard.levelMaxHealth, shard.baseMoveSpeed) = (2000f, 600f, 11.5f);
        (broken.baseMaxHealth, broken.levelMaxHealth, broken.baseArmor, broken.baseMoveSpeed) = (1500f, 400f, 20f, 10f);
        // The config fields and both prefabs are set before Start, because the swap happens at
        // load. The shard takes the phase 2 config and the broken shard's speed; the broken shard
        // takes the phase 3 config, the armor config and the shard's 11.5 speed. Speeds are
        // rounded to three decimals before they are compared.
        Start(null, typeof(StormboundFalseSonPlugin).Assembly);
        Assert.Equal((1000f, 300f, 10f), (shard.baseMaxHealth, shard.levelMaxHealth, Mathf.Round(shard.baseMoveSpeed * 1000f) / 1000f));
        Assert.Equal((2000f, 600f, 50f, 0f, 11.5f), (broken.baseMaxHealth, broken.levelMaxHealth, broken.baseArmor, broken.levelArmor, Mathf.Round(broken.baseMoveSpeed * 1000f) / 1000f));
    }

    [Fact]
    public void WithFathomlessVoidlingItsPhaseChoosesTheVoidlingRule()
    {
        // The mission phase is set before Start, which is passed the Voidling assembly. A 5%
        // threshold is 500, so the 600 hit is held at 500, leaving 9500.
        new GameObject("Mission").AddComponent<FathomlessMissionController>().currentPhase = 2;
        Start(ArmorOnly + "[Super Armor - Voidling Phase 3]\nHealthThresholdPercent = 5\n", typeof(FathomlessMissionController).Assembly);
        CharacterBody voidling = Body("MiniVoidRaidCrabBodyBase", 10000f);
        Hit(voidling, 600f);
        Assert.Equal(9500f, voidling.healthComponent.health);
        Assert.True(voidling.HasBuff(mithrixBuff));
    }

    [Fact]
    public void VoidlingReworkStagesCountAsPartsAndItsAddsGetTheVoidlingAddsRule()
    {
        Start(NoArmorNoCap.Replace("[Soft", "[Super Armor]\nRequireKarma = false\n[Soft"));
        CharacterBody voidling = Body("MiniVoidRaidCrabBodyPhase2", 90000f), add = Body("HalcyoniteBody", 10000f);
        voidling.SetBuffCount(stageBuff.buffIndex, 21);
        add.SetBuffCount(addBuff.buffIndex, 1);
        EngineLoop.Frame();
        // After the first 3000 hit the stage count changes from 21 to 23, which resets tracking,
        // so only the 4000 hit is tracked. The next 3000 is cut to 2000, leaving 90000 - 9000 =
        // 81000.
        Hit(voidling, 3000f);
        voidling.SetBuffCount(stageBuff.buffIndex, 23);
        Hit(voidling, 4000f);
        Assert.Equal(4000f, Tracked(voidling));
        Hit(voidling, 3000f);
        Assert.Equal(81000f, voidling.healthComponent.health);
        Assert.True(voidling.HasBuff(mithrixBuff));
        // The add buff alone makes an ordinary Halcyonite take the Voidling adds rule, giving it
        // stacks and a buff after the 2500 hit.
        Assert.Equal(2, Stacks(add, RoR2Content.Items.AdaptiveArmor));
        Hit(add, 2500f);
        Assert.True(add.HasBuff(mithrixBuff));
    }
}
