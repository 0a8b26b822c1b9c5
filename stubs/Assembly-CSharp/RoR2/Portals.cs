// Stand-in for the game: the spawner of a portal (the Commencement frog's, the Void Fields' void
// portal) and the Void Fields' mission.
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public class PortalSpawner : MonoBehaviour
    {
        public InteractableSpawnCard portalSpawnCard;
        public ExpansionDef requiredExpansion;
        public string spawnPreviewMessageToken;
        public string spawnMessageToken;

        public bool WillSpawn { get; set; }

        public void Start() { }
    }

    public class ArenaMissionController : MonoBehaviour
    {
        public static ArenaMissionController instance;

        public GameObject clearedEffect;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public class MissionCompleted : EntityState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnEnter() { }
        }
    }
}
