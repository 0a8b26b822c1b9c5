// Stand-in for the game: the Shrine of Halcyon, with its state machine and its two directors.
using UnityEngine;

namespace RoR2
{
    public class HalcyoniteShrineInteractable : MonoBehaviour
    {
        public EntityStateMachine stateMachine;
        public CombatDirector combatDirector;
        public CombatDirector activationDirector;

        public void Start() { }
    }
}
