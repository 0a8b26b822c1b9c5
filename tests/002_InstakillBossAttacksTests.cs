/*
 * Tests that each boss attack the loaded plugin knows turns a hit into a kill while its config
 * switch is on, and that hits stay ordinary when the switch is off or the attack is out of scope.
 * Start builds a body catalog of three boss names and loads the plugin with a config text. On
 * writes that text one section and key at a time. Body and Player make bodies with 500 health, and
 * Hit lands a 10-damage hit. AssertKilled tells a kill, which leaves health at 500 minus Killing,
 * from a plain hit, which leaves 490.
 */
using System.Linq;
using EntityStates;
using EntityStates.ChampRushReaper;
using EntityStates.Missions.ChampRush;
using EntityStates.Missions.SolutionalHaunt.SolusWingBossEncounter.LaserGrid;
using EntityStates.PrimeMeridian;
using EntityStates.SolusWing;
using InstakillBossAttacks;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

public class InstakillBossAttacksTests : PartTest
{
    /// <summary>
    /// The health a killing hit removes in these tests, for example 500 - 1005000 = -1004500 for a
    /// killed victim.
    /// </summary>
    const float Killing = 1005000f;

    // Loads the part with the given config text over a catalog of the bosses it knows by name.
    void Start(string cfg = null)
    {
        // These are the only names in the catalog. Other bodies, such as CommandoBody or
        // SuperTitanGoldBody, are not in it.
        BodyCatalog.SetBodyPrefabs(new[] { "ReaperBossBody", "FalseSonBossBody", "TitanGoldBody" }.Select(n => new GameObject(n)).ToArray());
        Load<InstakillBossAttacksPlugin>(cfg);
        // onLoad is invoked by hand so that the plugin sees the catalog built just above.
        RoR2Application.onLoad();
    }

    /// <summary>
    /// For example, On("Mithrix", "PizzaLaserInstakill", true) gives
    /// "[Mithrix]\nPizzaLaserInstakill = true\n", the section-and-key layout of a BepInEx config
    /// file.
    /// </summary>
    static string On(string section, string key, bool on) => "[" + section + "]\n" + key + " = " + (on ? "true" : "false") + "\n";

    // A body with 500 health on the given team; its index is its place in the catalog.
    static CharacterBody Body(string name, TeamIndex team = TeamIndex.Player)
    {
        var go = new GameObject(name);
        go.AddComponent<TeamComponent>().teamIndex = team;
        var body = go.AddComponent<CharacterBody>();
        body.bodyIndex = BodyCatalog.FindBodyIndex(name);
        var hc = go.AddComponent<HealthComponent>();
        // Health and full combined health both start at 500. A 10-damage hit leaves 490, and a
        // kill leaves 500 - Killing.
        hc.fullCombinedHealth = hc.health = 500f;
        return body;
    }

    static HealthComponent Player() => Body("CommandoBody").GetComponent<HealthComponent>();

    // A 10 damage hit on a new player (or the given victim); returns it after the hit.
    static HealthComponent Hit(GameObject attacker, string inflictor = null, HealthComponent victim = null, float damage = 10f)
    {
        victim = victim ?? Player();
        // The inflictor is a new object named after the string, because most tests pick out an
        // attack by its inflictor's name.
        victim.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor == null ? null : new GameObject(inflictor), damage = damage });
        return victim;
    }

    static void AssertKilled(bool killed, HealthComponent victim)
    {
        // Exact equality checks that a kill removes exactly Killing, neither more nor less.
        if (killed) Assert.Equal(500f - Killing, victim.health);
        else Assert.Equal(490f, victim.health);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void LaserGridKillsWhatItHitsOnlyWhileFireLaserRunsEvenWhenItThrows(bool on)
    {
        Start(On("SolusWing", "LaserGridInstakill", on));
        var state = new FireLaserGridState { target = Player(), damage = 10f };
        // FireLaser with a target lands the hit, which kills only while the switch is on.
        state.FireLaser();
        AssertKilled(on, state.target);
        // With no target FireLaser throws. The plain hit that follows shows the killing window
        // closed despite the exception.
        state.target = null;
        Assert.Throws<System.NullReferenceException>(state.FireLaser);
        AssertKilled(false, Hit(null));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void EchoOfProvidenceVerticalLaserKills(bool on)
    {
        Start(On("EchoOfProvidence", "VerticalLaserInstakill", on));
        var laser = new GameObject("ProvidenceLaser").AddComponent<ProvidenceLaserController>();
        laser.target = Player();
        laser.damage = 10f;
        // The controller's own FireLaser lands the hit on its target.
        laser.FireLaser();
        AssertKilled(on, laser.target);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SolusWingGiantLaserKillsOnlyWhenItDealsDamage(bool on)
    {
        Start(On("SolusWing", "GiantLaserInstakill", on));
        var beam = new SolusWingOverheatBeam { target = Player(), damage = 10f };
        beam.FireBeamBulletAuthority();
        AssertKilled(on, beam.target);
        beam.target = Player();
        // A beam with zero damage must not kill. Health stays at 500 even with the switch on.
        beam.damage = 0f;
        beam.FireBeamBulletAuthority();
        Assert.Equal(500f, beam.target.health);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void FalseSonStatueLaserKillsThroughItsStatesAndThroughADirectHitInAGazeState(bool on)
    {
        Start(On("FalseSon", "StatueLaserInstakill", on));
        var gaze = new LunarGazeLaserFirePlus { target = Player(), damage = 10f };
        // The gaze state's hit lands in FixedUpdate.
        gaze.FixedUpdate();
        AssertKilled(on, gaze.target);

        var falseSon = Body("FalseSonBossBody", TeamIndex.Lunar);
        // While False Son's state machine is in LunarGazeLaserFire, a direct hit from his body
        // kills. A hit through the LunarGazeProjectile inflictor does not, and a zero-damage hit
        // leaves full health.
        falseSon.gameObject.AddComponent<EntityStateMachine>().SetState(new LunarGazeLaserFire());
        AssertKilled(on, Hit(falseSon.gameObject));
        AssertKilled(false, Hit(falseSon.gameObject, "LunarGazeProjectile"));
        Assert.Equal(500f, Hit(falseSon.gameObject, damage: 0f).health);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SolusWingBlueWallRingKillsButGlitchedWallsAreNotBlue(bool on)
    {
        // The red-wall key goes under the same section and is turned off. It is on by default, as
        // the default-config test shows, so this isolates the blue ring.
        Start(On("SolusWing", "BlueWallRingInstakill", on) + "RedWallInstakill = false\n");
        AssertKilled(on, Hit(null, "SolusWingGravPulseProjectile(Clone)"));
        // The glitched projectile shares the blue one's name up to "Glitched", yet it must not
        // count as a blue wall.
        AssertKilled(false, Hit(null, "SolusWingGravPulseProjectileGlitched(Clone)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SolusWingRedWallsKill(bool on)
    {
        Start(On("SolusWing", "RedWallInstakill", on));
        AssertKilled(on, Hit(null, "SolusWingGravPulseProjectileGlitched(Clone)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SolusHeartRedOrbsKillOnlyWhenTurnedOn(bool on)
    {
        // With no config the switch stays at its default, which is off for this key and for
        // Mithrix's shockwave key.
        Start(on ? On("SolusHeart", "RedOrbInstakill", true) : null);
        AssertKilled(on, Hit(null, "TeleportComboLaserProjectile(Clone)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void MithrixShockwavesKillOnlyWhenTurnedOn(bool on)
    {
        Start(on ? On("Mithrix", "ShockwaveInstakillV2", true) : null);
        AssertKilled(on, Hit(null, "BrotherSunderWave(Clone)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void MithrixPizzaLasersKillExceptStaticLinesAndHauntLines(bool on)
    {
        Start(On("Mithrix", "PizzaLaserInstakill", on));
        // A rotating line from BrotherBody kills. A static line, or a rotating line from
        // BrotherHauntBody, does not.
        AssertKilled(on, Hit(Body("BrotherBody", TeamIndex.Monster).gameObject, "BrotherUltLineProjectileRotate(Clone)"));
        AssertKilled(false, Hit(Body("BrotherBody", TeamIndex.Monster).gameObject, "BrotherUltLineProjectileStatic(Clone)"));
        AssertKilled(false, Hit(Body("BrotherHauntBody", TeamIndex.Monster).gameObject, "BrotherUltLineProjectileRotate(Clone)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void HarvesterLightningStormKillsDuringTheStormAndItsSpikesForTheGraceAfterIt(bool on)
    {
        Start(On("AnimaHarvester", "LightningStormInstakill", on));
        var reaper = Body("ReaperBossBody", TeamIndex.Monster);
        var esm = reaper.gameObject.AddComponent<EntityStateMachine>();
        // A hit before the storm is plain.
        AssertKilled(false, Hit(reaper.gameObject));
        esm.SetState(new BrambleStormCharge());
        AssertKilled(on, Hit(reaper.gameObject));
        // Leaving BrambleStormCharge ends the direct-hit kill at once, but spikes keep killing for
        // a grace time.
        esm.SetState(new EntityState());
        AssertKilled(false, Hit(reaper.gameObject));
        // A spike still kills after 3 seconds but not after 2 more, 5 in all, so the grace ends
        // between 3 and 5 seconds.
        EngineLoop.Frame(3f);
        AssertKilled(on, Hit(reaper.gameObject, "BrambleStormSpike(Clone)"));
        EngineLoop.Frame(2f);
        AssertKilled(false, Hit(reaper.gameObject, "BrambleStormSpike(Clone)"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void HarvesterPhase2KillsOnlyWhenTurnedOnAndUntilTheNextStage(bool on)
    {
        Start(on ? On("AnimaHarvester", "Phase2InstakillV2", true) : null);
        var reaper = Body("ReaperBossBody", TeamIndex.Monster);
        AssertKilled(false, Hit(reaper.gameObject));
        // The phase starts when any state machine, here one on a Mission object, enters
        // ReaperFightSecondPhase. It does not have to be the boss's own machine.
        new GameObject("Mission").AddComponent<EntityStateMachine>().SetState(new ReaperFightSecondPhase());
        AssertKilled(on, Hit(reaper.gameObject));
        // A new Stage and one frame end the phase, so later hits are plain again.
        new GameObject("Stage").AddComponent<Stage>();
        EngineLoop.Frame();
        AssertKilled(false, Hit(reaper.gameObject));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void Stage4TeleporterBossKillsOnStage4AndItsLoops(bool on)
    {
        Start(On("Stage4", "TeleporterBossInstakill", on));
        var run = new GameObject("Run").AddComponent<Run>();
        var tp = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        tp.bossGroup = tp.gameObject.AddComponent<BossGroup>();
        tp.bossGroup.combatSquad = tp.gameObject.AddComponent<CombatSquad>();
        var boss = Body("GolemBody", TeamIndex.Monster);
        boss.master = new GameObject("GolemMaster").AddComponent<CharacterMaster>();
        // The golem counts as the teleporter boss only through the squad's member list.
        tp.bossGroup.combatSquad.membersList.Add(boss.master);
        // The stage clear count starts at 0 on stage 1. A count of 8 is stage 9, the fourth stage
        // of the second loop, and kills. A count of 4 is stage 5 and does not.
        run.stageClearCount = 8;
        AssertKilled(on, Hit(boss.gameObject));
        run.stageClearCount = 4;
        AssertKilled(false, Hit(boss.gameObject));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void EnemyAurelioniteKillsButAnAllyOneDoesNot(bool on)
    {
        Start(On("Aurelionite", "AllAttacksInstakill", on));
        // An Aurelionite body on the Monster or Lunar team kills. The same body on the Player team
        // does not.
        AssertKilled(on, Hit(Body("TitanGoldBody", TeamIndex.Monster).gameObject));
        AssertKilled(on, Hit(Body("SuperTitanGoldBody", TeamIndex.Lunar).gameObject));
        AssertKilled(false, Hit(Body("TitanGoldBody", TeamIndex.Player).gameObject));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void AllyAurelioniteKillsTheEnemyItHitsUnlessItIsImmune(bool on)
    {
        Start(On("Aurelionite", "AllyAttacksKillEnemies", on));
        var ally = Body("TitanGoldBody", TeamIndex.Player).gameObject;
        var hit = new DamageInfo { attacker = ally, damage = 10f };
        var enemy = Body("LemurianBody", TeamIndex.Monster).GetComponent<HealthComponent>();
        enemy.TakeDamage(hit);
        // Against an enemy the ally's hit is rejected and the enemy's health is set to 0, so the
        // kill happens without the hit landing.
        Assert.Equal(on, hit.rejected);
        Assert.Equal(on ? 0f : 490f, enemy.health);

        // Immune gets an index so that its buff can be set. The immune enemy then just takes the
        // plain 10 damage.
        RoR2Content.Buffs.Immune.buffIndex = (BuffIndex)2;
        enemy = Body("LemurianBody", TeamIndex.Monster).GetComponent<HealthComponent>();
        enemy.body.SetBuffCount(RoR2Content.Buffs.Immune.buffIndex, 1);
        AssertKilled(false, Hit(ally, victim: enemy));
    }

    [Fact]
    public void TheKillSkipsOtherTeamsBypassesDefencesClearsVoidDeathKeepsTheCurseAndSparesTheImmune()
    {
        Start();
        RoR2Content.Buffs.PermanentCurse.buffIndex = (BuffIndex)1;
        RoR2Content.Buffs.Immune.buffIndex = (BuffIndex)2;
        new GameObject("Run").AddComponent<Run>().selectedDifficulty = DifficultyIndex.Eclipse8;
        const string wall = "SolusWingGravPulseProjectileGlitched(Clone)";
        // By default the glitched wall kills, but only players. A monster victim takes a plain
        // hit.
        AssertKilled(false, Hit(null, wall, Body("LemurianBody", TeamIndex.Monster).GetComponent<HealthComponent>()));

        var player = Player();
        // On Eclipse 8 a 100-damage hit on 500 health adds 8 curse stacks and leaves 400 health.
        Hit(null, "Rock", player, 100f);
        Assert.Equal(8, player.body.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
        var hit = new DamageInfo { inflictor = new GameObject(wall), damage = 10f, damageType = new DamageTypeCombo { damageType = DamageType.VoidDeath } };
        player.TakeDamage(hit);
        // The 400 health left becomes 400 - Killing. The hit loses VoidDeath, gains the three
        // bypass flags, and adds no curse, so the count stays at 8.
        Assert.Equal(400f - Killing, player.health);
        Assert.Equal(DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection, hit.damageType.damageType);
        Assert.Equal(8, player.body.GetBuffCount(RoR2Content.Buffs.PermanentCurse));

        var immune = Player();
        immune.body.SetBuffCount(RoR2Content.Buffs.Immune.buffIndex, 1);
        hit = new DamageInfo { inflictor = new GameObject(wall), damage = 10f };
        immune.TakeDamage(hit);
        // An immune player's killing hit is rejected outright, and health stays at 500.
        Assert.True(hit.rejected);
        Assert.Equal(500f, immune.health);
    }

    [Fact]
    public void WithoutTheTeamFilterOrTheBypassAnyTeamIsKilledAndTheHitKeepsItsFlags()
    {
        // Turning off PlayerTeamOnly lets the wall kill a monster. Turning off
        // BypassDefensiveItems leaves the hit's VoidDeath flag untouched.
        Start("[General]\nPlayerTeamOnly = false\nBypassDefensiveItems = false\n");
        var enemy = Body("LemurianBody", TeamIndex.Monster).GetComponent<HealthComponent>();
        var hit = new DamageInfo { inflictor = new GameObject("SolusWingGravPulseProjectileGlitched(Clone)"), damage = 10f, damageType = new DamageTypeCombo { damageType = DamageType.VoidDeath } };
        enemy.TakeDamage(hit);
        Assert.False(enemy.alive);
        Assert.Equal(DamageType.VoidDeath, hit.damageType.damageType);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void BossHitsAreLoggedOncePerAttackerInflictorAndStates(bool on)
    {
        Start(On("General", "LogBossHits", on));
        var wing = Body("SolusWingBody", TeamIndex.Monster);
        var esm = wing.gameObject.AddComponent<EntityStateMachine>();
        esm.customName = "Body";
        esm.SetState(new EntityState());
        // Two identical hits from the wing log one line, which carries the Body machine's name and
        // state. The Lemurian's hit logs nothing.
        Hit(wing.gameObject, "X");
        Hit(wing.gameObject, "X");
        Hit(Body("LemurianBody", TeamIndex.Monster).gameObject, "X");
        var lines = Lines(BepInEx.Logging.LogLevel.Info).Where(l => l.StartsWith("[BossHit]")).ToArray();
        Assert.Equal(on ? new[] { "[BossHit] attacker=SolusWingBody inflictor=X states: Body=EntityState " } : new string[0], lines);
    }

    public override void Dispose()
    {
        // Empties the body catalog so that the next test's Start rebuilds it.
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        base.Dispose();
    }
}
