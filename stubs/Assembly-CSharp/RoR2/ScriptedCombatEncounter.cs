// Stand-in for the game: a scripted boss encounter and its squad.
using UnityEngine;

namespace RoR2
{
    public class ScriptedCombatEncounter : MonoBehaviour
    {
        public CombatSquad combatSquad;

        public void Awake() => combatSquad = GetComponent<CombatSquad>();
    }
}
