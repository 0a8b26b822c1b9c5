/*
 * Tests a plugin that changes which hexes a champion rush mission gives when it calls
 * TryGiveHexes. Each test creates player masters, loads the plugin with optional config text,
 * builds a mission whose hex list holds one stock hex, and triggers the giving. It then runs the
 * engine loop and counts items in each inventory. The three hex item definitions are shared static
 * content that one test clears, so the constructor and Dispose set them up and put them back.
 */
using BepInEx.Logging;
using HarvesterHexes;
using RoR2;
using UnityEngine;
using Xunit;

public class HarvesterHexesTests : PartTest
{
    /// <summary>
    /// Taken from the shared content fields, which the third test sets to null; Dispose restores
    /// them from these copies.
    /// </summary>
    readonly ItemDef blindness = DLC4Content.Items.Blindness, famine = DLC4Content.Items.LowerHealing;
    readonly ItemDef vanillaHex = ScriptableObject.CreateInstance<ItemDef>();
    ChampRushMissionController mission;

    public HarvesterHexesTests()
    {
        // Distinct fixed indices let GetItemCount tell the three hexes apart; they are reassigned
        // on the shared objects for every test instance.
        blindness.itemIndex = (ItemIndex)1;
        famine.itemIndex = (ItemIndex)2;
        vanillaHex.itemIndex = (ItemIndex)3;
    }

    Inventory Player(string name)
    {
        // Each player master gets an inventory, a body and a player controller, and the tests
        // expect every such master to receive the hexes.
        var go = new GameObject(name);
        var inventory = go.AddComponent<Inventory>();
        go.AddComponent<CharacterMaster>().body = new GameObject(name + "Body").AddComponent<CharacterBody>();
        go.AddComponent<PlayerCharacterMasterController>();
        return inventory;
    }

    void GiveHexes(string cfg = null)
    {
        // A null cfg loads the default configuration; the disabled test passes INI text instead.
        Load<HarvesterHexesPlugin>(cfg);
        mission = new GameObject("Mission").AddComponent<ChampRushMissionController>();
        // The mission's own list holds one stock hex, so each test can check whether the game's
        // hexes were given or replaced.
        mission.hexes.Add(vanillaHex);
        mission.TryGiveHexes(new GameObject("Reaper").AddComponent<CharacterBody>());
    }

    [Fact]
    public void EachPlayerGetsTheConfiguredHexesInsteadOverTimeOncePerFight()
    {
        Inventory p1 = Player("P1"), p2 = Player("P2");
        GiveHexes();
        Assert.Equal(1, p1.GetItemCount(blindness.itemIndex));
        Assert.Equal(0, p2.GetItemCount(blindness.itemIndex));
        // 20 frames of 0.25 s each add up to 5 simulated seconds, enough for the hexes given over
        // time to reach both players.
        EngineLoop.Run(20, 0.25f);
        // A second trigger in the same fight must add nothing: the counts stay at 1 and 6 below.
        mission.TryGiveHexes(null);
        EngineLoop.Run(20, 0.25f);
        foreach (Inventory p in new[] { p1, p2 })
        {
            Assert.Equal(1, p.GetItemCount(blindness.itemIndex));
            Assert.Equal(6, p.GetItemCount(famine.itemIndex));
            Assert.Equal(0, p.GetItemCount(vanillaHex.itemIndex));
        }
        Assert.Single(Lines(LogLevel.Info), "Anima Harvester phase 2: giving each player 1x Hex of Blindness and 6x Hex of Famine.");
    }

    [Fact]
    public void DisabledLeavesTheGamesHexes()
    {
        Inventory p = Player("P");
        GiveHexes("[General]\nEnabled = false\n");
        EngineLoop.Run(20, 0.25f);
        // When disabled, the mission gives its stock hex as usual, ending with 3 of it.
        Assert.Equal(3, p.GetItemCount(vanillaHex.itemIndex));
        Assert.Equal(0, p.GetItemCount(blindness.itemIndex) + p.GetItemCount(famine.itemIndex));
    }

    [Fact]
    public void AHexMissingFromTheContentIsFoundByNameOrSkippedWithAWarning()
    {
        // With both content fields null, the plugin has to search the item catalog by name. Only
        // "LowerHealing" is registered there, so Famine is still given and Blindness is skipped
        // with a warning.
        DLC4Content.Items.Blindness = DLC4Content.Items.LowerHealing = null;
        var lowerHealing = ScriptableObject.CreateInstance<ItemDef>();
        lowerHealing.name = "LowerHealing";
        ItemCatalog.SetItemDefs(new[] { lowerHealing });
        Inventory p = Player("P");
        GiveHexes();
        EngineLoop.Run(20, 0.25f);
        Assert.Equal(6, p.GetItemCount(lowerHealing.itemIndex));
        Assert.Equal(0, p.GetItemCount(vanillaHex.itemIndex));
        Assert.Single(Lines(LogLevel.Warning), "Could not find item Blindness.");
    }

    public override void Dispose()
    {
        // Puts back the shared static state changed here, so later tests see the original
        // definitions and an empty catalog.
        DLC4Content.Items.Blindness = blindness;
        DLC4Content.Items.LowerHealing = famine;
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        base.Dispose();
    }
}
