// Stand-in for the game: False Son's growth, bought with levels whose total costs rise.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class FalseSonController : MonoBehaviour
    {
        public float growthStartCost;
        public float defaultGrowthLevelCostIncrease;
        public List<float> growthLevelTotalCosts = new List<float>();
        public int growthLevel;
        public int shownGrowthLevel;
        public float growthLaserBonusDuration;

        public void OnEnable() { }

        public void Start() { }

        // Adds the next level's total cost.
        public void ExpandGrowthLevelTotalCosts()
        {
            int n = growthLevelTotalCosts.Count;
            growthLevelTotalCosts.Add(n == 0 ? growthStartCost : growthLevelTotalCosts[n - 1] + defaultGrowthLevelCostIncrease);
        }

        public void SetGrowthLevel(int newGrowthLevel) => growthLevel = newGrowthLevel;

        // True while the growth visuals lag behind the level.
        public bool IsGrowthLevelDirty() => shownGrowthLevel != growthLevel;

        public float GetGrowthLaserBonusDuration() => growthLaserBonusDuration;
    }
}
