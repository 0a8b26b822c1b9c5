// Stand-in for the game: the teleporter (and its gold portal), its charging zone, its boss group (its bar and objective) and squad.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public class HoldoutZoneController : MonoBehaviour
    {
        public delegate void CalcRadiusDelegate(ref float radius);

        // Each frame, the zone's radius is baseRadius as the handlers of calcRadius leave it.
        public event CalcRadiusDelegate calcRadius;

        public float baseRadius;
        public float currentRadius;
        public TeamIndex chargingTeam = TeamIndex.Player;

        public void OnEnable() { }

        public void Update()
        {
            float radius = baseRadius;
            calcRadius?.Invoke(ref radius);
            currentRadius = radius;
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        // Raised when a teleporter finishes charging; a test raises it.
        public static Action<TeleporterInteraction> onTeleporterChargedGlobal;
        // Raised when a teleporter starts charging; a test raises it.
        public static Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;

        public bool isCharging;
        public float chargeFraction;
        public BossGroup bossGroup;
        public bool monstersCleared;
        public CombatDirector bossDirector;
        public bool shouldAttemptToSpawnShopPortal;
        public bool shouldAttemptToSpawnGoldshoresPortal;
        public bool shouldAttemptToSpawnMSPortal;
        // Shrines of the Mountain hit this stage.
        public int shrineBonusStacks;

        public void OnEnable() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // An idle teleporter can be started; a charging one can't.
        public Interactability GetInteractability(Interactor activator) => isCharging ? Interactability.Disabled : Interactability.Available;

        public string GetContextString(Interactor activator) => "TELEPORTER_BEGIN_CONTEXT";

        // Tries once to place the gold portal near the teleporter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptToSpawnGoldshoresPortal()
        {
            if (!shouldAttemptToSpawnGoldshoresPortal) return;
            shouldAttemptToSpawnGoldshoresPortal = false;
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscGoldshoresPortal"),
                new DirectorPlacementRule { minDistance = 10f, maxDistance = 40f, placementMode = DirectorPlacementRule.PlacementMode.NearestNode, position = transform.position }, Run.instance.stageRng));
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;
        public int bonusRewardCount;
        public bool scaleRewardsByPlayerCount = true;
        public Transform dropPosition;
        public string bestObservedSubtitle = "";

        public struct BossMemory
        {
            public CharacterMaster cachedMaster;
            public CharacterBody cachedBody;
        }

        // The objective "defeat the boss" while the group is alive.
        public class DefeatBossObjectiveTracker : ObjectivePanelController.ObjectiveTracker
        {
            public DefeatBossObjectiveTracker() { baseToken = "OBJECTIVE_DEFEAT_BOSS"; }
        }

        // The bar shows the subtitle of the member's body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateObservations(ref BossMemory memory)
        {
            memory.cachedBody = memory.cachedMaster ? memory.cachedMaster.GetBody() : null;
            if (memory.cachedBody) bestObservedSubtitle = memory.cachedBody.GetSubtitle();
        }

        // The group whose squad holds the body's master.
        public static BossGroup FindBossGroup(CharacterBody body)
            => body && body.master ? FindObjectsOfType<BossGroup>().FirstOrDefault(g => g.combatSquad && g.combatSquad.membersList.Contains(body.master)) : null;

        // Each player (or the team once, unscaled) gets 1 + bonusRewardCount drops from the run's green items.
        public void DropRewards()
        {
            List<PickupIndex> drops = Run.instance ? Run.instance.availableTier2DropList : null;
            if (drops == null || drops.Count == 0) return;
            int count = (scaleRewardsByPlayerCount ? Run.instance.participatingPlayerCount : 1) * (1 + bonusRewardCount);
            Vector3 position = dropPosition ? dropPosition.position : transform.position;
            for (int i = 0; i < count; i++)
                PickupDropletController.CreatePickupDroplet(new UniquePickup(drops[UnityEngine.Random.Range(0, drops.Count)]), position, Vector3.up * 20f, false, false);
        }
    }

    public class CombatSquad : MonoBehaviour
    {
        public readonly List<CharacterMaster> membersList = new List<CharacterMaster>();
        public bool defeatedServer;

        public int memberCount => membersList.Count;
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => membersList.AsReadOnly();

        public void OnEnable() => InstanceTracker.Add(this);
        public void OnDisable() => InstanceTracker.Remove(this);

        public bool ContainsMember(CharacterMaster master) => membersList.Contains(master);

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!ContainsMember(memberMaster)) membersList.Add(memberMaster);
        }
    }
}
