// Stand-in for the game: the current run.
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }

    public class Run : MonoBehaviour
    {
        public static Run instance;

        public int stageClearCount;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public Xoroshiro128Plus stageRng;
        public readonly List<ExpansionDef> enabledExpansions = new List<ExpansionDef>();

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);
        public ItemMask availableItems = new ItemMask();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
