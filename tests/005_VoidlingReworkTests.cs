/*
 * Tests for a reworked Voidling boss fight. Start gives the buffs distinct indexes, loads the
 * plugin with an optional config, loads content, adds a director, a projectile manager and a
 * player 100 m away, then spawns a Void master's body whose name carries the phase into a combat
 * squad and steps two frames so the controller attaches. The tests read the fight's progress as
 * StageBuff stacks, tens for the phase and units for the step, such as 10, 21 or 46. Time only
 * moves through Step and Until in 0.02 s frames. Dispose clears the global body hook, the
 * checkpoint flags and all Harmony patches.
 */
using System;
using System.Linq;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using VoidlingRework;
using Xunit;
using static VoidlingRework.VoidlingReworkPlugin;

public class VoidlingReworkTests : PartTest
{
    /// <summary>
    /// Rebuilt by every Start; the fight's tests read and drive these directly.
    /// </summary>
    CharacterBody boss, player;
    VLController ctrl;
    EntityStateMachine weapon, bodyEsm;
    CombatSquad squad;
    /// <summary>
    /// An inactive parent for prefabs, so bodies and masters parked under it stay dormant until
    /// spawned.
    /// </summary>
    static GameObject holder;
    /// <summary>
    /// Static because the Harmony postfix Seeded is static and can reach only static state.
    /// </summary>
    static int seedCalls;
    static VLController seedCtrl;

    static Transform Holder()
    {
        // Unity's null check also rebuilds the holder if it was destroyed; it is made inactive
        // before anything is parented to it.
        if (!holder) { holder = new GameObject("TestPrefabs"); holder.SetActive(false); }
        return holder.transform;
    }

    // A body on its team, with the model parts, state machines and motor the fight uses.
    static GameObject BodyObject(string name, TeamIndex team, Vector3 at, float health, Transform parent = null)
    {
        var go = new GameObject(name);
        // Parented before positioning, with worldPositionStays false, so the position is applied
        // within the parent.
        if (parent) go.transform.SetParent(parent, false);
        go.transform.position = at;
        var body = go.AddComponent<CharacterBody>();
        body.baseMaxHealth = health;
        go.AddComponent<HealthComponent>();
        go.AddComponent<TeamComponent>().teamIndex = team;
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        var renderer = model.AddComponent<MeshRenderer>();
        // One renderer info with a fresh material, so the recolour tests can read its colour.
        model.AddComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = new Material() } };
        model.AddComponent<HurtBoxGroup>();
        model.AddComponent<ChildLocator>();
        model.AddComponent<Animator>();
        new GameObject("EyeProjectileCenter").transform.SetParent(model.transform, false);
        go.AddComponent<ModelLocator>().modelTransform = model.transform;
        // The tests find these two machines by these exact names.
        go.AddComponent<EntityStateMachine>().customName = "Body";
        go.AddComponent<EntityStateMachine>().customName = "Weapon";
        go.AddComponent<RigidbodyMotor>();
        go.AddComponent<Rigidbody>();
        return go;
    }

    // A spawn card whose master brings a living body of the given health.
    static void Card(SpawnCard card, float health = 100f)
    {
        var master = new GameObject("Master");
        master.transform.SetParent(Holder(), false);
        // The body prefab sits under the inactive holder, so only the card's spawn brings it to
        // life.
        master.AddComponent<CharacterMaster>().bodyPrefab = BodyObject(card.name + "Body", TeamIndex.Monster, Vector3.zero, health, Holder());
        master.AddComponent<Inventory>();
        card.prefab = master;
    }

    void Start(int phase, string cfg = null)
    {
        // Distinct buff indexes let HasBuff tell invincibility and the two fog buffs apart.
        RoR2Content.Buffs.HiddenInvincibility.buffIndex = (BuffIndex)1000;
        RoR2Content.Buffs.VoidFogMild.buffIndex = (BuffIndex)1001;
        RoR2Content.Buffs.VoidFogStrong.buffIndex = (BuffIndex)1002;
        Load<VoidlingReworkPlugin>(cfg);
        OobItem.itemIndex = (ItemIndex)50;
        ContentManager.LoadContent();
        // Invoked after content loads so load-time hooks see the loaded content.
        RoR2Application.onLoad?.Invoke();
        new GameObject("Director").AddComponent<DirectorCore>();
        new GameObject("Projectiles").AddComponent<ProjectileManager>();
        player = BodyObject("Player", TeamIndex.Player, new Vector3(0f, 0f, 100f), 100f).GetComponent<CharacterBody>();
        var master = new GameObject("VoidlingMaster").AddComponent<CharacterMaster>();
        master.teamIndex = TeamIndex.Void;
        // The phase comes from the body name, so Start(1) to Start(3) begin at phases 1, 2 and 3.
        master.bodyPrefab = BodyObject("MiniVoidRaidCrabBodyPhase" + phase, TeamIndex.Void, Vector3.zero, 1000f, Holder());
        boss = master.SpawnBody(Vector3.zero, Quaternion.identity);
        GameObject go = boss.gameObject;
        squad = new GameObject("Squad").AddComponent<CombatSquad>();
        squad.AddMember(master);
        weapon = EntityStateMachine.FindByCustomName(go, "Weapon");
        bodyEsm = EntityStateMachine.FindByCustomName(go, "Body");
        // Two frames, enough for the controller to attach before it is read.
        Step(0.04f);
        ctrl = boss.GetComponent<VLController>();
    }

    static void Step(float seconds)
    {
        // The 1e-4 slack keeps float drift from adding a frame: for 0.04 s, t reaches about 0.04
        // after two frames, which is not below 0.0399, so exactly two frames run.
        for (float t = 0f; t < seconds - 1e-4f; t += 0.02f) EngineLoop.Frame(0.02f);
    }

    // Steps until the condition holds, for at most the given seconds.
    static bool Until(Func<bool> done, float seconds)
    {
        // The condition is checked before each frame and once more at the end, so it returns false
        // only if it never held within seconds / 0.02 frames.
        for (float t = 0f; t < seconds; t += 0.02f) { if (done()) return true; EngineLoop.Frame(0.02f); }
        return done();
    }

    int Stage => boss.GetBuffCount(StageBuff);
    HealthComponent Hc => boss.healthComponent;
    /// <summary>
    /// FindObjectsOfType sees only active objects, so prefabs under the inactive holder are not
    /// counted; a null filter counts them all.
    /// </summary>
    static int Count<T>(Func<T, bool> which = null) where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().Count(which ?? (x => true));
    static int Fx(int kind) => Count<VLFx>(f => f.kind == kind);
    bool Logged(string text) => Log.Any(e => e.Data.ToString().Contains(text));

    public override void Dispose()
    {
        CharacterBody.onBodyStartGlobal = null;
        CheckpointStartPhase9 = CheckpointStartPhase12 = false;
        new Harmony("custom.VoidlingRework").UnpatchAll("custom.VoidlingRework");
        base.Dispose();
    }

    [Fact]
    public void PhaseOneOpensWithDisillusionThenATransposeHop()
    {
        Start(1);
        // Set after Start; the opener waits 1 s, Disillusion must begin within 3 s, and ending it
        // early lets the Transpose hop follow.
        StartDelay.Value = 1f; AttackGap.Value = 2f;
        Assert.Equal(1, ctrl.phase);
        Assert.Equal(10, Stage);
        Assert.True(StageBuff.canStack && StageBuff.name == "bdVoidlingReworkStage" && AddBuff.canStack && AddBuff.name == "bdVoidlingReworkAdd");
        Assert.True(Logged("Voidling fight: phase 1."));
        Assert.True(Until(() => weapon.state is VLDisillusion, 3f));
        weapon.SetNextStateToMain();
        Assert.True(Until(() => bodyEsm.state is VLTranspose, 5f));
        Assert.True(boss.GetComponent<VLHazards>());
    }

    [Fact]
    public void PhaseOneSummonsReaversAtEachThresholdPassedUpToTheCount()
    {
        Start(1);
        Card(SummonCard);
        SummonCount.Value = 2f;
        // At 40% health the 75% and 50% thresholds are both passed, so two Reaver summons are
        // made, within SummonCount 2, each on the Void team.
        Hc.health = Hc.fullHealth * 0.4f;
        ctrl.CheckThresholds();
        Assert.Equal(2, ctrl.summons.Count);
        Assert.True(Logged("Summoned Void Reavers (75% health)."));
        Assert.True(Logged("Summoned Void Reavers (50% health)."));
        Assert.All(ctrl.summons, m => Assert.Equal(TeamIndex.Void, m.teamIndex));
    }

    [Fact]
    public void PhaseTwoRunsTheUltimateThenTheAddsThenComesBackUnprotected()
    {
        Start(2);
        Card(HalcyoniteCard, 500f); Card(AlloyHunterCard, 500f);
        // The body's base 1000 health is 2000 full in phase 2.
        Assert.Equal(2000f, Hc.fullHealth);
        Assert.Equal(20, Stage);
        Assert.Equal(CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.ImmuneToVoidDeath, boss.bodyFlags);
        // A killing blow is held at 1 health and only moves the fight on.
        Hc.TakeDamage(new DamageInfo { damage = 5000f, attacker = player.gameObject });
        Assert.True(Hc.alive);
        Assert.Equal(21, Stage);
        // After the blow the health is set to two thirds of full, about 1333.3 of 2000, and the
        // attacker is kept.
        Assert.Equal(2000f * 2f / 3f, Hc.health, 1);
        Assert.True(ctrl.ultimate);
        Assert.Same(player.gameObject, ctrl.lastAttacker);
        Step(UltIntroDelay.Value * 3f);
        Assert.True(Fx(1) > 0, "the ultimate's maze lasers");
        // At 20% the fight moves to step 22: the boss hides and the two cards' adds arrive with
        // 100 AddBuff stacks and 100 health, not their cards' 500, inside the boss's squad.
        Hc.health = Hc.fullHealth * 0.2f;
        Step(0.04f);
        Assert.Equal(22, Stage);
        Assert.True(Until(() => bodyEsm.state is VLHidden, 1f));
        Assert.True(Until(() => CharacterMaster.readOnlyInstancesList.Count(m => m.GetBody() && m.GetBody().GetComponent<VLAddInit>()) == 2, 2f));
        var adds = CharacterMaster.readOnlyInstancesList.Select(m => m.GetBody()).Where(b => b && b.GetComponent<VLAddInit>()).ToList();
        Assert.All(adds, a => Assert.Equal(100, a.GetBuffCount(AddBuff)));
        Assert.All(adds, a => Assert.Equal(100f, a.healthComponent.health));
        Assert.True(squad.ContainsMember(adds[0].master) && squad.ContainsMember(adds[1].master));
        // With both adds dead the fight reaches 23, drops its protective flags and blinks back in.
        foreach (var a in adds) a.healthComponent.health = 0f;
        Assert.True(Until(() => Stage == 23, 4f));
        Assert.Equal(CharacterBody.BodyFlags.None, boss.bodyFlags);
        Assert.True(Until(() => bodyEsm.state is VLBlinkIn, 1f));
        Assert.True(Until(() => !ctrl.hidden, 1f));
    }

    [Fact]
    public void PhaseThreeRunsTheMazePizzaThenTheWavesAndBarrageThenLeaves()
    {
        Start(3);
        Card(DevastatorCard); Card(JailerCard); Card(SummonCard);
        Assert.Equal(30, Stage);
        // At 60% the maze starts (step 31, laser effects of kind 1); at 30% the barrage follows
        // (32, rain markers of kind 0).
        Hc.health = Hc.fullHealth * 0.6f;
        Step(0.1f);
        Assert.Equal(31, Stage);
        Assert.True(Fx(1) > 0, "the maze lasers");
        Hc.health = Hc.fullHealth * 0.3f;
        Step(0.1f);
        Assert.Equal(32, Stage);
        Assert.True(Fx(0) > 0, "the barrage's rain markers");
        // A fatal hit is held at 1 health and moves to 40, where the boss leaves and every other
        // Void body is killed.
        Hc.TakeDamage(new DamageInfo { damage = 1e6f });
        Assert.Equal(1f, Hc.health);
        Assert.Equal(40, Stage);
        Step(0.04f);
        Assert.IsType<VLLeave>(bodyEsm.state);
        Assert.All(CharacterMaster.readOnlyInstancesList.Where(m => m.teamIndex == TeamIndex.Void && m.GetBody() && m != boss.master), m => Assert.False(m.GetBody().healthComponent.alive));
    }

    // Phase 9 from its checkpoint start, with short timings.
    void PhaseNine()
    {
        CheckpointStartPhase9 = true;
        // The checkpoint flag is read once at start and cleared; zero delays and short times let
        // the tests walk phases 9 to 11 in seconds.
        Start(3, "[Phases 9 and 10]\nP4BlackoutDelay = 0\nP4FadeIn = 0\nP4MessageDelay = 0\nP4MessageTime = 0.5\nP4FadeOut = 0\nP4MeteorDelay = 0\nSurviveTime = 2\nP4MeteorTime = 0.5\nP4Meteors = 2\nP4MazeTime = 1\n[Summons and Adds]\nP10Delay = 0\nP11Delay = 0\n");
        Card(HalcyoniteCard); Card(AlloyHunterCard);
    }

    [Fact]
    public void PhaseNineLeavesShowsTheMessageAndRunsTheSurviveTimer()
    {
        PhaseNine();
        Assert.False(CheckpointStartPhase9);
        Assert.Equal(0, Stage);
        // From stage 0 the fight jumps to 40, hides invincible, shows the message and shields the
        // player, then 41 brings one effect of kind 3 and the survive timer ends at 42.
        Assert.True(Until(() => Stage == 40, 3f));
        Assert.True(Until(() => bodyEsm.state is VLHidden, 5f));
        Assert.True(boss.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        Assert.True(Until(() => GameObject.Find("VLScreenMessage"), 1f));
        Assert.True(player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        Assert.True(Until(() => Stage == 41, 2f));
        Assert.Equal(1, Count<VLFx>(f => f.kind == 3));
        Assert.True(Until(() => Stage == 42, 2.5f));
        Assert.True(Logged("Phase 9's timer has run out."));
    }

    [Fact]
    public void PhasesTenAndElevenEndInTheFakeDeath()
    {
        PhaseNine();
        Assert.True(Until(() => Stage == 42, 12f));
        // The two cards give four adds here; killing them reaches 43 with the boss fully healed,
        // and a fatal hit after it reappears gives 44 and the fake death.
        Assert.True(Until(() => CharacterMaster.readOnlyInstancesList.Count(m => m.GetBody() && m.GetBody().GetComponent<VLAddInit>()) == 4, 1f));
        foreach (var m in CharacterMaster.readOnlyInstancesList.Where(m => m.GetBody() && m.GetBody().GetComponent<VLAddInit>())) m.GetBody().healthComponent.health = 0f;
        Assert.True(Until(() => Stage == 43, 4f));
        Assert.Equal(Hc.fullHealth, Hc.health);
        Assert.True(Until(() => !ctrl.hidden, 6f));
        Hc.TakeDamage(new DamageInfo { damage = 1e6f });
        Assert.Equal(44, Stage);
        Assert.True(Hc.alive);
        Assert.True(Until(() => bodyEsm.state is VLFakeDeath, 0.1f));
        Assert.True(Until(() => bodyEsm.state is VLHidden, 5f));
    }

    [Fact]
    public void TheFinalBattleWithTheHalcyonSeedDoublesHealthAndCallsAurelioniteOnce()
    {
        seedCalls = 0;
        // A player master holding the Halcyon Seed item, spawned before Start so the final battle
        // finds it.
        RoR2Content.Items.TitanGoldDuringTP.itemIndex = (ItemIndex)3;
        var seeder = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
        seeder.teamIndex = TeamIndex.Player;
        seeder.gameObject.AddComponent<Inventory>().GiveItem((ItemIndex)3);
        seeder.bodyPrefab = BodyObject("Seeder", TeamIndex.Player, Vector3.zero, 100f, Holder());
        seeder.SpawnBody(new Vector3(0f, 0f, 50f), Quaternion.identity);
        CheckpointStartPhase12 = true;
        Start(3, "[Phases 11 and 12]\nP12CheckpointDelay = 0\nP12FadeIn = 0\nP12MessageDelay = 0\nP12MessageTime = 0.5\nP12FadeOut = 0.05\nP12ReturnDelay = 0\n");
        seedCtrl = ctrl;
        // Patched after Start and counted only for this test's controller, so Seeded tallies just
        // this fight's calls.
        new Harmony("tests").Patch(AccessTools.Method(AccessTools.TypeByName("VoidlingRework.VLController"), "SeedAurelionite"),
            postfix: new HarmonyMethod(typeof(VoidlingReworkTests), nameof(Seeded)));
        Assert.False(CheckpointStartPhase12);
        Assert.Equal(44, Stage);
        Assert.True(Until(() => bodyEsm.state is VLHidden, 3.5f));
        Assert.True(Until(() => Stage == 46, 3f));
        // The final battle's full health is 6000, with the doubling logged.
        Assert.Equal(6000f, Hc.fullHealth);
        Assert.Equal(6000f, Hc.health);
        Assert.True(Logged("(Halcyon Seed: doubled)"));
        Assert.True(Until(() => !ctrl.hidden, 6f));
        // 2400 is 40% of 6000; crossing it calls SeedAurelionite exactly once and logs its line
        // once.
        Hc.health = 2400f;
        Step(0.1f);
        Assert.Equal(1, seedCalls);
        Assert.Single(Log, e => e.Data.ToString() == "The Halcyon Seed is used: Aurelionite answers.");
    }

    // As AurelioniteRework's postfix on SeedAurelionite takes it.
    static void Seeded(MonoBehaviour __instance) { if (__instance == seedCtrl) seedCalls++; }

    [Fact]
    public void TransposeMarksTheHopsTeleportsHiddenAndFiresThePizzas()
    {
        Start(3);
        // Disabled so the controller does not drive states while the test sets them.
        ctrl.enabled = false;
        THopTelegraph.Value = 1.5f; THopInterval.Value = 0.6f; TPizzaDelay.Value = 0.5f; TPizzaInterval.Value = 0.5f;
        CharacterModel model = boss.modelLocator.modelTransform.GetComponent<CharacterModel>();
        // Three hops put three markers of kind 0 down at once.
        bodyEsm.SetState(new VLTranspose { hops = 3, pizzas = 2 });
        Assert.Equal(3, Fx(0));
        Vector3 before = boss.transform.position;
        // After 1.44 s the boss is invisible but not yet moved; by 2.74 s it has teleported and
        // becomes visible again.
        Step(1.44f);
        Assert.Equal(1, model.invisibilityCount);
        Assert.Equal(before, boss.transform.position);
        Step(1.3f);
        Assert.NotEqual(before, boss.transform.position);
        Assert.True(Until(() => model.invisibilityCount == 0, 0.5f));
        Step(1.1f);
        // Projectile clones keep their prefab's address as a name prefix; two pizzas of eight
        // projectiles make 16.
        Assert.Equal(2 * 8, Count<Transform>(t => t.name.StartsWith("RoR2/Base/Brother/BrotherUltLineProjectileRotate")));
        Assert.True(Until(() => bodyEsm.IsInMainState(), 0.5f));
        // The teleport to the centre takes the boss back to its arena's centre.
        Teleport(boss, new Vector3(100f, 0f, 0f));
        bodyEsm.SetState(new VLTeleportCenter());
        Assert.True(Until(() => bodyEsm.IsInMainState(), 1.1f));
        Assert.Equal(ctrl.arena.CenterAt(ctrl.arena.groundY), boss.footPosition);
    }

    [Fact]
    public void DisillusionFiresItsMissileWavesAndPredictedBombs()
    {
        Start(1);
        ctrl.enabled = false;
        DisBaseDuration.Value = 4f; DisWaves.Value = 4f; DisMissiles.Value = 3f; DisBombInterval.Value = 1f;
        weapon.SetState(new VLDisillusion());
        // Three missiles from the first wave at once; four waves make 12, and a bomb every 1 s
        // over 4 s gives 3 or 4 depending on where the frames fall.
        Assert.Equal(3, Count<Transform>(t => t.name.StartsWith(MissilePrefab.name)));
        Assert.True(Until(() => weapon.IsInMainState(), 4.2f));
        Assert.Equal(12, Count<Transform>(t => t.name.StartsWith(MissilePrefab.name)));
        Assert.InRange(Count<Transform>(t => t.name.StartsWith(BombPrefab.name)), 3, 4);
    }

    [Fact]
    public void BlinkOutHidesTheBossInvincibleAndBlinkInBringsItBack()
    {
        Start(1);
        ctrl.enabled = false;
        CharacterModel model = boss.modelLocator.modelTransform.GetComponent<CharacterModel>();
        HurtBoxGroup hurt = boss.modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
        // After 0.36 s the blink-out has ended in VLHidden, with the model hidden, hurt boxes off
        // and invincibility on; one frame of VLBlinkIn undoes all three.
        bodyEsm.SetState(new VLBlinkOut());
        Step(0.36f);
        Assert.IsType<VLHidden>(bodyEsm.state);
        Assert.Equal(1, model.invisibilityCount);
        Assert.Equal(1, hurt.hurtBoxesDeactivatorCounter);
        Assert.True(boss.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        bodyEsm.SetNextState(new VLBlinkIn());
        Step(0.02f);
        Assert.Equal(0, model.invisibilityCount);
        Assert.Equal(0, hurt.hurtBoxesDeactivatorCounter);
        Assert.False(boss.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
    }

    [Fact]
    public void ALaserEffectWarnsThenFiresAlongItsSegmentAndEnds()
    {
        Start(1);
        ctrl.enabled = false;
        FxLaser(0, new Vector3(0f, 0f, 50f), Vector3.zero, 3f, 1.5f, 1f, true);
        Step(0.04f);
        Assert.NotNull(GameObject.Find("VLBeamWarn"));
        Step(1.5f);
        Assert.Null(GameObject.Find("VLBeamWarn"));
        GameObject beam = GameObject.Find("VLBeam");
        // The beam's z scale of 50 equals the segment length from (0, 0, 50) to the origin; the
        // warning ends after 1.5 s and the beam after 1 s more.
        Assert.Equal(new Vector3(6f, 6f, 50f), beam.transform.localScale);
        Step(1f);
        Assert.Equal(0, Fx(1));
        Assert.Null(GameObject.Find("VLBeam"));
    }

    [Fact]
    public void AScreenMessageFadesItsTextInAndOutAndGoes()
    {
        Start(1);
        ctrl.enabled = false;
        FxScreen(1);
        // Set after FxScreen and read on later frames; the text starts transparent and is gone by
        // 6.5 s, 1 + 0.5 + 4 + 1.
        P4FadeIn.Value = 1f; P4MessageDelay.Value = 0.5f; P4MessageTime.Value = 4f; P4FadeOut.Value = 1f; P4Message.Value = "x";
        Step(0.04f);
        var label = GameObject.Find("VLScreenMessage").GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("x", label.text);
        Assert.Equal(0f, label.color.a);
        Step(3f);
        Assert.True(label.color.a > 0f);
        Assert.Equal(0.69f, label.color.r, 2);
        Step(3.6f);
        Assert.Null(GameObject.Find("VLScreenMessage"));
    }

    [Fact]
    public void BossBarsHideWhileAnyHiderHoldsThemAndTintInTheFinalBattle()
    {
        Start(3);
        var bar = new GameObject("Bar").AddComponent<HUDBossHealthBarController>();
        bar.container = new GameObject("Container");
        bar.currentBossGroup = new GameObject("BossGroup").AddComponent<BossGroup>();
        bar.currentBossGroup.combatSquad = squad;
        bar.bossNameLabel = new GameObject("Name").AddComponent<HGTextMeshProUGUI>();
        // Ten releases before any hold leave no debt: two holds and one release keep the bar
        // hidden, and one more release shows it, so the count does not go below zero.
        for (int i = 0; i < 10; i++) HideBossBars(false);
        HideBossBars(true); HideBossBars(true); HideBossBars(false);
        Step(0.02f);
        Assert.False(bar.container.activeSelf);
        HideBossBars(false);
        Step(0.02f);
        Assert.True(bar.container.activeSelf);
        // Step 45 tints the boss name with FinalColor; back at 43 it is white.
        boss.SetBuffCount(StageBuff.buffIndex, 45);
        Step(0.02f);
        Assert.Equal(ParseColor(FinalColor.Value, Color.white).g, bar.bossNameLabel.color.g, 3);
        boss.SetBuffCount(StageBuff.buffIndex, 43);
        Step(0.02f);
        Assert.Equal(Color.white.g, bar.bossNameLabel.color.g, 3);
    }

    [Fact]
    public void TheFinalFormRenamesAndDarkensTheBoss()
    {
        Start(3);
        // At step 45 the boss takes the final name token and its material is darkened in red and
        // blue.
        boss.SetBuffCount(StageBuff.buffIndex, 45);
        Step(0.12f);
        Assert.Equal("VOIDLINGREWORK_FINAL_NAME", boss.baseNameToken);
        Assert.Equal("Voidling, Final Form", Language.english.GetLocalizedStringByToken(boss.baseNameToken));
        Renderer r = boss.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos[0].renderer;
        Assert.True(r.material.color.r < 0.5f && r.material.color.b < 0.5f);
    }

    [Fact]
    public void PizzaProjectilesAndTheirGhostsTakeThePizzaColour()
    {
        Start(1);
        ctrl.enabled = false;
        var ghost = new GameObject("Ghost");
        ghost.transform.SetParent(Holder(), false);
        ghost.AddComponent<ProjectileGhostController>();
        ghost.AddComponent<MeshRenderer>();
        // UltStatic gets a projectile controller, a renderer and a ghost, so the recolour has both
        // parts to tint green; the VLRecolor component is gone afterwards.
        UltStatic.AddComponent<ProjectileController>().ghostPrefab = ghost;
        UltStatic.AddComponent<MeshRenderer>();
        PizzaColor.Value = "#00FF00";
        ProjectileManager.instance.FireProjectile(UltStatic, Vector3.zero, Quaternion.identity, boss.gameObject, 1f, 0f, false);
        Step(0.1f);
        var pc = UnityEngine.Object.FindObjectsOfType<ProjectileController>().Single();
        Assert.Equal(Color.green.g, pc.GetComponent<Renderer>().material.color.g);
        Assert.Equal(Color.green.g, pc.ghost.GetComponent<Renderer>().material.color.g);
        Assert.Null(pc.GetComponent<VLRecolor>());
    }

    [Fact]
    public void PhaseThreeClearsTheVoidFogInsideItsArena()
    {
        Start(3);
        var fog = new GameObject("Fog").AddComponent<FogDamageController>();
        player.AddTimedBuff(RoR2Content.Buffs.VoidFogMild, 30f);
        // Inside the phase 3 arena the fog buff is removed, and the arena counts as a fog safe
        // zone.
        Step(1.1f);
        Assert.False(player.HasBuff(RoR2Content.Buffs.VoidFogMild));
        Assert.True(fog.IsInSafeZone(player.footPosition));
        Assert.True(InP3Arena(player));
    }

    [Fact]
    public void TheVoidEndingRunsTheOutroStates()
    {
        Start(1);
        var outro = ScriptableObject.CreateInstance<SceneDef>();
        outro.cachedName = "voidoutro";
        SceneCatalog.SetSceneDefs(new[] { outro });
        new GameObject("Run").AddComponent<Run>();
        // The void ending's game-over state sets the outro as the next scene, reaches VLEndPlay
        // without a fade, and once the cutscene is finished jumps its director to the 30 s end and
        // returns to main.
        var ending = Addressables.LoadAssetAsync<GameEndingDef>("RoR2/DLC1/GameModes/EndingDefs/VoidEnding.asset").WaitForCompletion();
        var esm = new GameObject("GameOver").AddComponent<EntityStateMachine>();
        esm.initialStateType = ending.gameOverControllerState;
        int fade = FadeToBlackManager.fadeCount;
        Step(3.1f);
        Assert.Same(outro, Run.instance.nextStageScene);
        Assert.True(Until(() => esm.state is VLEndPlay, 0.1f));
        Assert.Equal(fade, FadeToBlackManager.fadeCount);
        var cut = new GameObject("Outro").AddComponent<OutroCutsceneController>();
        cut.playableDirector = cut.gameObject.AddComponent<UnityEngine.Playables.PlayableDirector>();
        cut.playableDirector.duration = 30.0;
        cut.cutsceneIsFinished = true;
        Step(0.04f);
        Assert.True(esm.IsInMainState());
        Assert.Equal(30.0, cut.playableDirector.time);
        // The scene list is static and is emptied so later tests do not find the outro.
        SceneCatalog.SetSceneDefs(new SceneDef[0]);
    }

    [Fact]
    public void TheSingularityJoinsItsVoidlingAndBurstsUntilItExpires()
    {
        var grav = new GameObject("Grav");
        grav.transform.SetParent(Holder(), false);
        grav.AddComponent<ProjectileController>();
        // Registered before Start so the plugin finds the gravity sphere at this address when it
        // loads.
        Addressables.Register("RoR2/Base/Grandparent/GrandparentGravSphere.prefab", grav);
        Start(1);
        SingDuration.Value = 2f; SingCoreRadius.Value = 10f;
        player.transform.position = boss.transform.position + new Vector3(0f, 0f, 20f);
        weapon.SetState(new VLAttack { kind = (int)Atk.Singularity });
        Step(0.06f);
        Assert.NotNull(ctrl.singularity);
        Assert.True(ctrl.singularity.GetComponent<VLSingularityTag>());
        // The player 20 m away has taken damage; after the 2 s duration the singularity is gone,
        // and VLAttack is registered in the state catalog.
        Assert.True(player.healthComponent.health < 100f);
        Step(2.1f);
        Assert.False(ctrl.singularity);
        Assert.True(EntityStateCatalog.IsRegistered(typeof(VLAttack)));
    }
}
