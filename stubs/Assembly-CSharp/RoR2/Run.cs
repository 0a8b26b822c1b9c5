// Stand-in for the game: the current run, its fixed-time clock and its pick of the next stage.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        // Raised when a run starts.
        public static Action<Run> onRunStartGlobal;

        public int stageClearCount;
        public int stageClearCountInCurrentLoop;
        public int loopClearCount;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public GameModeIndex gameModeIndex;
        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        public Xoroshiro128Plus stageRng;
        public Xoroshiro128Plus nextStageRng = new Xoroshiro128Plus(0);
        public SceneDef nextStageScene;
        public SceneDef[] blacklistedScenesForFirstScene = new SceneDef[0];
        public readonly List<ExpansionDef> enabledExpansions = new List<ExpansionDef>();
        public float fixedTime;

        // A moment of the run's fixed-time clock.
        public struct FixedTimeStamp
        {
            public readonly float t;

            public FixedTimeStamp(float t) { this.t = t; }

            public static readonly FixedTimeStamp zero = new FixedTimeStamp(0f);
            public static readonly FixedTimeStamp positiveInfinity = new FixedTimeStamp(float.PositiveInfinity);
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);
            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : 0f);
            public float timeSince => now.t - t;
        }

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);
        public ItemMask availableItems = new ItemMask();
        /// <summary>
        /// Nothing in this stub fills these lists, because BuildDropTable has an empty body; the
        /// game's Run rebuilds them there from the run's available items and equipment.
        /// </summary>
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidBossDropList = new List<PickupIndex>();

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        // Normal order draws from the choices by weight; Random order takes any stage that leads on.
        public void PickNextStageScene(WeightedSelection<SceneDef> choices)
        {
            if (ruleBook.stageOrder == StageOrder.Normal)
            {
                nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
                return;
            }
            SceneDef[] stages = SceneCatalog.allStageSceneDefs.Where(s => s.hasAnyDestinations && s.validForRandomSelection).ToArray();
            nextStageScene = stages[nextStageRng.RangeInt(0, stages.Length)];
        }

        // The drop lists are kept as the run fills them.
        public void BuildDropTable() { }

        readonly HashSet<string> eventFlags = new HashSet<string>();

        public bool GetEventFlag(string name) => eventFlags.Contains(name);
        public void SetEventFlag(string name) => eventFlags.Add(name);

        // The stand-in has no node graph to search: the destination, or the scene's origin.
        public Vector3 FindSafeTeleportPosition(CharacterBody characterBody, Transform targetDestination)
            => targetDestination ? targetDestination.position : Vector3.zero;

        // The scene loads at once.
        public void AdvanceStage(SceneDef nextScene)
        {
            // No scene is loaded here. Only nextStageScene and the catalog's most recent scene
            // change, whereas the game's Run changes the networked scene.
            nextStageScene = nextScene;
            SceneCatalog.mostRecentSceneDef = nextScene;
        }

        float stopwatchStart;

        public float GetRunStopwatch() => Time.time - stopwatchStart;

        public void SetRunStopwatch(float t) => stopwatchStart = Time.time - t;

        public void Awake() => stopwatchStart = Time.time;

        public void Start() => onRunStartGlobal?.Invoke(this);

        public void OnEnable() => instance = this;

        public void FixedUpdate() => fixedTime += Time.fixedDeltaTime;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
