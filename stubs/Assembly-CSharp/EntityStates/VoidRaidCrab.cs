// Stand-in for the game: the Voidling's own states whose settings the parts read, and the game-over controller's state.
using RoR2;
using UnityEngine;

namespace EntityStates.VoidRaidCrab
{
    /// <summary>
    /// Holds settings only here, unlike the game's state, which plays its animation and sound on
    /// entering.
    /// </summary>
    public class EscapeDeath : BaseState
    {
        public float duration;
        public string animationLayerName;
        public string animationStateName;
        public string animationPlaybackRateParam;
        public string enterSoundString;
        public bool addPrintController;
        public float printDuration;
        public float startingPrintHeight;
        public float maxPrintHeight;
    }

    public class SpawnState : BaseState
    {
        public float duration;
        public string animationLayerName;
        public string animationStateName;
        public string animationPlaybackRateParam;
        public string spawnSoundString;
        public GameObject spawnEffectPrefab;
        public string spawnMuzzleName;
    }

    public class DeathState : BaseState
    {
        public float duration;
        public string animationLayerName;
        public string animationStateName;
        public string animationPlaybackRateParam;
        public bool addPrintController;
        public GameObject initialEffectPrefab;
        public string initialEffectMuzzle;
        public float printDuration;
        public float startingPrintBias;
        public float maxPrintBias;
        public GameObject explosionEffectPrefab;
        public string explosionEffectMuzzle;
    }
}

namespace EntityStates.GameOver
{
    public class BaseGameOverControllerState : EntityState
    {
    }
}
