/*
 * Holds the state of one checkpoint restore: the checkpoint and stage, a done flag, a spawn count,
 * void encounter settings and the set of masters spawned for it. The type has no behavior of its
 * own.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using ProperSave;
using RoR2;
using RoR2.Artifacts;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SaveSlots
{
    internal class Restore
    {
        public Checkpoint cp;
        public Stage stage;
        public bool done;
        public int spawnCount;
        public bool voidOpened;
        public int voidGauntletTarget;
        public int voidEncounterIndex;
        public Vector3 voidSpawn;
        public Vector3 voidFace;
        public readonly HashSet<CharacterMaster> spawned = new HashSet<CharacterMaster>();
    }
}
