/*
 * Tests that loading the growth plugin stops False Son from growing. Each case loads the plugin
 * with a config string and builds a fresh controller whose values are all small and finite. The
 * cases check that the growth costs are pushed to 1e30 from every entry point, that the growth
 * level, dirty flag and laser bonus stay at zero, and that the Tampered Heart bonus is removed
 * only when that is asked for and the plugin is enabled. With Enabled = false, every value must
 * stay as the test set it.
 */
using System.Collections.Generic;
using NoFalseSonGrowth;
using RoR2;
using UnityEngine;
using Xunit;

public class NoFalseSonGrowthTests : PartTest
{
    /// <summary>
    /// Every value here is finite and nonzero, and the shown level is 2, so any change the plugin
    /// makes can be seen against what the test set.
    /// </summary>
    static FalseSonController Controller()
    {
        var c = new GameObject("FalseSon").AddComponent<FalseSonController>();
        c.growthStartCost = 100f;
        c.defaultGrowthLevelCostIncrease = 50f;
        c.growthLevelTotalCosts = new List<float> { 100f, 150f, 200f };
        c.growthLaserBonusDuration = 3f;
        c.shownGrowthLevel = 2;
        return c;
    }

    [Fact]
    public void GrowthCostsArePushedOutOfReach()
    {
        Load<NoFalseSonGrowthPlugin>();
        // Each of the three entry points runs on its own fresh controller, so a patch that hooked
        // only one of them fails for the other two.
        foreach (System.Action<FalseSonController> call in new System.Action<FalseSonController>[] { c => c.Start(), c => c.OnEnable(), c => c.ExpandGrowthLevelTotalCosts() })
        {
            FalseSonController c = Controller();
            call(c);
            Assert.Equal(1e30f, c.growthStartCost);
            Assert.Equal(1e30f, c.defaultGrowthLevelCostIncrease);
            // Every entry of the list is checked, not just the first, so a tier left at 150 or 200
            // would fail.
            Assert.All(c.growthLevelTotalCosts, cost => Assert.True(cost >= 1e30f));
        }
    }

    [Fact]
    public void LaserBonusLevelAndVisualsStayAtZero()
    {
        Load<NoFalseSonGrowthPlugin>();
        FalseSonController c = Controller();
        c.SetGrowthLevel(3);
        Assert.Equal(0, c.growthLevel);
        Assert.False(c.IsGrowthLevelDirty());
        Assert.Equal(0f, c.GetGrowthLaserBonusDuration());
    }

    /// <summary>
    /// Rows: with no settings the bonus stays at 5; with the removal setting on it becomes 0; with
    /// removal on but the plugin disabled it stays at 5.
    /// </summary>
    [Theory]
    [InlineData("", 5f)]
    [InlineData("AlsoRemoveTamperedHeartBonuses = true", 0f)]
    [InlineData("AlsoRemoveTamperedHeartBonuses = true\nEnabled = false", 5f)]
    public void TamperedHeartBonusIsRemovedOnlyWhenAskedAndEnabled(string settings, float bonus)
    {
        // The row's settings are appended under the General header, so keys such as Enabled and
        // AlsoRemoveTamperedHeartBonuses are read from that section.
        Load<NoFalseSonGrowthPlugin>("[General]\n" + settings + "\n");
        var body = new GameObject("Body").AddComponent<CharacterBody>();
        body.tamperedHeartBonus = 5f;
        Assert.Equal(bonus, body.ComputeTamperedHeartBonus());
    }

    [Fact]
    public void DisabledChangesNothing()
    {
        Load<NoFalseSonGrowthPlugin>("[General]\nEnabled = false\n");
        FalseSonController c = Controller();
        c.Start();
        // Start runs first so the cost patch has its chance before the level is set, and then both
        // results are checked.
        c.SetGrowthLevel(3);
        Assert.Equal(100f, c.growthStartCost);
        Assert.Equal(new List<float> { 100f, 150f, 200f }, c.growthLevelTotalCosts);
        Assert.Equal(3, c.growthLevel);
        Assert.Equal(3f, c.GetGrowthLaserBonusDuration());
    }
}
