// Stand-in for the game: the teleporter, its charging zone and its boss group.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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

        public bool isCharging;
        public float chargeFraction;
        public BossGroup bossGroup;
        public bool monstersCleared;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // An idle teleporter can be started; a charging one can't.
        public Interactability GetInteractability(Interactor activator) => isCharging ? Interactability.Disabled : Interactability.Available;

        public string GetContextString(Interactor activator) => "TELEPORTER_BEGIN_CONTEXT";
    }

    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;
    }

    public class CombatSquad : MonoBehaviour
    {
        public readonly List<CharacterMaster> membersList = new List<CharacterMaster>();

        public int memberCount => membersList.Count;
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => membersList.AsReadOnly();
    }
}
