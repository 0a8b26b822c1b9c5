// Stand-in for the game: the base of every entity state, run by its state machine (outer).
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        // The host plays as the server and the local player: it has authority over every body.
        public bool isAuthority => true;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        public InputBankTest inputBank => outer ? outer.GetComponent<InputBankTest>() : null;

        public virtual void OnEnter() { }

        public static void Destroy(Object obj) => Object.Destroy(obj);
    }
}
