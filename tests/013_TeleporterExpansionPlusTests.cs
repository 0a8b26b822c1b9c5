/*
 * Checks the teleporter-zone growth plug-in. Stage loads it with a config, then makes a run and a
 * charging teleporter at 10% charge, with its boss cleared and a zone radius of 10. Grown advances
 * one frame and then 42.857 s before reading the radius. By default the zone reaches 80; with
 * MaxMultiplier 4 it reaches 40; and it stays at 10 whenever a gate is closed.
 */
using System;
using RoR2;
using TeleporterExpansionPlus;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class TeleporterExpansionPlusTests : PartTest
{
    HoldoutZoneController zone;
    TeleporterInteraction tp;

    // A run and a charging teleporter whose boss is dead, with its zone at radius 10.
    void Stage(string cfg = null)
    {
        Load<TeleporterExpansionPlusPlugin>(cfg);
        new GameObject("Run").AddComponent<Run>();
        var go = new GameObject("Teleporter");
        // Components are added while the object is inactive, so their enabling runs only after
        // charge, boss state and radius are set.
        go.SetActive(false);
        zone = go.AddComponent<HoldoutZoneController>();
        zone.baseRadius = 10f;
        tp = go.AddComponent<TeleporterInteraction>();
        tp.isCharging = true;
        tp.chargeFraction = 0.1f;
        tp.monstersCleared = true;
        go.SetActive(true);
    }

    // The radius after a first frame and then 42.857 s, the default time to 8x.
    float Grown()
    {
        EngineLoop.Frame();
        // A first frame starts the zone, then a single frame of 42.857 s passes; with the
        // defaults, the radius grows from 10 to 80 over that span.
        EngineLoop.Frame(42.857143f);
        return zone.currentRadius;
    }

    [Fact]
    public void ZoneGrowsEightfoldInSecondsTo8xOnceTheBossIsCleared()
    {
        Stage();
        Assert.Single(zone.GetComponents<ZoneExpander>());
        // Enabling the zone a second time must not add a second expander.
        zone.OnEnable();
        Assert.Single(zone.GetComponents<ZoneExpander>());
        Assert.Equal(80f, Grown(), 1);
    }

    [Fact]
    public void MaxMultiplierCapsTheGrowth()
    {
        Stage("[General]\nMaxMultiplier = 4\n");
        Assert.Equal(40f, Grown(), 1);
    }

    [Theory]
    [InlineData("charge")]
    [InlineData("boss")]
    [InlineData("stage")]
    [InlineData("eclipse")]
    [InlineData("focus")]
    public void ZoneDoesNotGrowWhileAGateIsClosed(string gate)
    {
        Stage();
        switch (gate)
        {
            // Each case closes one gate: 5% charge, a living boss, six stages cleared, an Eclipse
            // difficulty, or a player master holding Focused Convergence under item index 7.
            case "charge": tp.chargeFraction = 0.05f; break;
            case "boss": tp.monstersCleared = false; break;
            case "stage": Run.instance.stageClearCount = 6; break;
            case "eclipse": Run.instance.selectedDifficulty = DifficultyIndex.Eclipse1; break;
            case "focus":
                RoR2Content.Items.FocusConvergence.itemIndex = (ItemIndex)7;
                var master = new GameObject("Master").AddComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                master.gameObject.AddComponent<Inventory>().GiveItem((ItemIndex)7);
                break;
        }
        Assert.Equal(10f, Grown(), 1);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public void ClientsReadTheBossSquad(int bossesLeft, bool grows)
    {
        Stage();
        // As a client with monstersCleared false, growth follows the boss squad: with no members
        // left, the zone grows. The finally restores server mode for later tests.
        NetworkServer.active = false;
        tp.monstersCleared = false;
        tp.bossGroup = tp.gameObject.AddComponent<BossGroup>();
        tp.bossGroup.combatSquad = tp.gameObject.AddComponent<CombatSquad>();
        for (int i = 0; i < bossesLeft; i++) tp.bossGroup.combatSquad.membersList.Add(null);
        try { Assert.Equal(grows ? 80f : 10f, Grown(), 1); }
        finally { NetworkServer.active = true; }
    }

    [Fact]
    public void DisabledStagesEclipseAndFocusCanBeAllowed()
    {
        Stage("[General]\nDisabledStages = \nAllowInEclipse = true\nDisableWithFocusedConvergence = false\n");
        // With an empty stage list and both switches flipped, a clear count of 1 under Eclipse8
        // still grows the zone to 80.
        Run.instance.stageClearCount = 1;
        Run.instance.selectedDifficulty = DifficultyIndex.Eclipse8;
        Assert.Equal(80f, Grown(), 1);
    }
}
