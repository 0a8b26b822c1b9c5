/*
 * Tests that the plugin strips barrier, and optionally shield, from player bodies but never from
 * monsters after boss-fight events. During the Echo of Providence fight, a rise in curse penalty
 * is acted on one frame later. When Mithrix's item-steal state ends, barrier is stripped at once
 * and then twice more on a timer. Each test loads the plugin with a config section, builds bodies
 * with helpers, drives entity states and advances frames through EngineLoop.
 */
using BossDefenseStrip;
using EntityStates.BrotherMonster;
using EntityStates.Missions.ProvidenceBossEncounter;
using RoR2;
using UnityEngine;
using Xunit;

public class BossDefenseStripTests : PartTest
{
    static CharacterBody Body(string name, TeamIndex team, float barrier, float shield)
    {
        var go = new GameObject(name);
        go.AddComponent<TeamComponent>().teamIndex = team;
        var hc = go.AddComponent<HealthComponent>();
        // Health is fixed at 100 so the assertions only ever track barrier and shield.
        hc.health = 100f;
        hc.barrier = barrier;
        hc.shield = shield;
        return go.AddComponent<CharacterBody>();
    }

    /// <summary>
    /// Entering a state on a fresh machine is how the tests signal fight events to the plugin.
    /// </summary>
    static void SetState(EntityStates.EntityState state) => new GameObject("Machine").AddComponent<EntityStateMachine>().SetState(state);

    static void Curse(CharacterBody body, float penalty)
    {
        body.cursePenalty = penalty;
        // RecalculateStats is what exposes the new penalty, so a bare field write would go unseen.
        body.RecalculateStats();
    }

    static void NewStage()
    {
        new GameObject("Stage").AddComponent<Stage>();
        EngineLoop.Frame();
    }

    [Theory]
    [InlineData("", 0f, 0f)]
    [InlineData("RemoveShield = false", 0f, 30f)]
    [InlineData("StripOnCurse = false", 50f, 30f)]
    public void PlayersCursedDuringTheEchoFightLoseTheirDefensesTheNextFrame(string settings, float barrier, float shield)
    {
        Load<BossDefenseStripPlugin>("[EchoOfProvidence]\n" + settings + "\n");
        CharacterBody player = Body("Player", TeamIndex.Player, 50f, 30f), monster = Body("Monster", TeamIndex.Monster, 50f, 30f);
        // A penalty set before Phase1 is only a baseline; the rise to 1.5 during the fight is what
        // triggers stripping.
        Curse(player, 1f);
        Curse(monster, 1f);
        SetState(new Phase1());
        Curse(player, 1.5f);
        Curse(monster, 1.5f);
        // Stripping is deferred, so defenses are still intact in the same frame.
        Assert.Equal(50f, player.healthComponent.barrier);
        EngineLoop.Frame();
        Assert.Equal(barrier, player.healthComponent.barrier);
        Assert.Equal(shield, player.healthComponent.shield);
        Assert.Equal(50f, monster.healthComponent.barrier);
        Assert.Equal(30f, monster.healthComponent.shield);
    }

    [Theory]
    [InlineData("", 0f, 20f)]
    [InlineData("AlsoRemoveShield = true", 0f, 0f)]
    [InlineData("StripBarrierAfterItemSteal = false", 40f, 20f)]
    public void PlayersLoseBarrierWhenTheItemStealEndsAndAgainAfter0_3And1Second(string settings, float barrier, float shield)
    {
        Load<BossDefenseStripPlugin>("[Mithrix]\n" + settings + "\n");
        HealthComponent player = Body("Player", TeamIndex.Player, 40f, 20f).healthComponent;
        HealthComponent monster = Body("Monster", TeamIndex.Monster, 40f, 20f).healthComponent;
        SetState(new SpellChannelExitState());
        Assert.Equal(barrier, player.barrier);
        Assert.Equal(shield, player.shield);
        foreach (float wait in new[] { 0.3f, 0.7f })
        {
            player.barrier = 25f;
            // Barrier reset to 25 must survive a frame ending 0.05 short of the next timed strip,
            // and be cleared by the frame after it unless barrier stripping is off.
            EngineLoop.Frame(wait - 0.05f);
            Assert.Equal(25f, player.barrier);
            EngineLoop.Frame(0.1f);
            Assert.Equal(barrier == 0f ? 0f : 25f, player.barrier);
        }
        Assert.Equal(40f, monster.barrier);
        Assert.Equal(20f, monster.shield);
    }

    [Fact]
    public void ANewStageEndsTheFightAndForgetsTheCurseUnlessProvidenceIsAlive()
    {
        Load<BossDefenseStripPlugin>();
        CharacterBody player = Body("Player", TeamIndex.Player, 50f, 30f);
        SetState(new Phase1());
        Curse(player, 1f);
        // The new stage ends the fight, so the later rises to 1.5 and 2 strip nothing.
        NewStage();
        Curse(player, 1.5f);
        Curse(player, 2f);
        EngineLoop.Frame();
        Assert.Equal(50f, player.healthComponent.barrier);

        BodyCatalog.SetBodyPrefabs(new[] { new GameObject("ProvidenceBody") });
        // A live body at the catalog index of the Providence prefab keeps the fight running across
        // the next stage.
        Body("Providence", TeamIndex.Monster, 0f, 0f).bodyIndex = 0;
        NewStage();
        // The curse was forgotten at the stage change, so 3 becomes the new baseline and only the
        // rise to 4 strips.
        Curse(player, 3f);
        EngineLoop.Frame();
        Assert.Equal(50f, player.healthComponent.barrier);
        Curse(player, 4f);
        EngineLoop.Frame();
        Assert.Equal(0f, player.healthComponent.barrier);
    }

    public override void Dispose()
    {
        // A fresh stage and an empty catalog keep fight state and the Providence lookup from
        // leaking into the next test.
        NewStage();
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        base.Dispose();
    }
}
