// Stand-in for the game: a named state machine on an object, running its current entity state and switching states.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    // Runs its state; a next state takes over at the next FixedUpdate.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(EntityState));
        public EntityState state;
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine esm in gameObject.GetComponents<EntityStateMachine>())
                if (esm.customName == customName) return esm;
            return null;
        }

        // A next state set before Start is kept, and entered at the next FixedUpdate.
        public void Start()
        {
            EntityState queued = nextState;
            if (state == null) SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType ?? mainStateType.stateType));
            nextState = queued;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        public void Update() => state?.Update();
    }
}
