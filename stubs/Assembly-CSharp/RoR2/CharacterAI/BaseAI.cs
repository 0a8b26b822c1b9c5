// Stand-in for the game: a master's AI, its state machine and the enemy it targets.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public EntityStateMachine stateMachine;
        public Target currentEnemy = new Target();

        public class Target
        {
            public GameObject gameObject;

            public void Reset() => gameObject = null;
        }
    }
}
