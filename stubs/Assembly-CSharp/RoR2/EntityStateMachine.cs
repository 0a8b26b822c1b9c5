// Stand-in for the game: a named state machine on an object, holding its current entity state.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state;

        public void SetState(EntityState newState) => state = newState;
    }
}
