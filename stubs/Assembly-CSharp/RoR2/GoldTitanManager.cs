// Stand-in for the game: the manager of the Halcyon Seed's titans (Aurelionite), channeled by the teleporter or against a boss's squad.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static class GoldTitanManager
    {
        public static object currentChanneler;
        public static readonly List<CharacterMaster> currentTitans = new List<CharacterMaster>();
        static Action currentChannelEndCallback;

        // One channel at a time, and only while a living player holds a seed: the titan card's
        // master comes with its body at the spot.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryStartChannelingTitansServer(object channeler, Vector3 approximatePosition, Vector3? lookAtPosition = null, Action channelEndCallback = null)
        {
            if (currentChanneler != null) return false;
            int seeds = Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs(RoR2Content.Items.TitanGoldDuringTP.itemIndex) { requiredTeam = TeamIndex.Player, requiresAlive = true });
            CharacterSpawnCard card = LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/cscTitanGold");
            if (seeds <= 0 || !card.prefab) return false;
            currentChanneler = channeler;
            currentChannelEndCallback = channelEndCallback;
            CharacterMaster titan = UnityEngine.Object.Instantiate(card.prefab, approximatePosition, Quaternion.identity).GetComponent<CharacterMaster>();
            if (titan.bodyPrefab) titan.SpawnBody(approximatePosition, Quaternion.identity);
            currentTitans.Add(titan);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryStartChannelingAgainstCombatSquadServer(CombatSquad combatSquad)
            => TryStartChannelingTitansServer(combatSquad, combatSquad.transform.position);

        // The titans leave and the channel ends.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndChannelingTitansServer(object channeler)
        {
            if (channeler != currentChanneler) return;
            KillTitansInList(currentTitans);
            currentTitans.Clear();
            currentChanneler = null;
            currentChannelEndCallback?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void KillTitansInList(List<CharacterMaster> titans)
        {
            foreach (CharacterMaster titan in titans)
            {
                CharacterBody body = titan ? titan.GetBody() : null;
                if (body && body.healthComponent) body.healthComponent.Suicide();
            }
        }
    }
}
