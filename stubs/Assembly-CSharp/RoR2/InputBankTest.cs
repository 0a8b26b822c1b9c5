// Stand-in for the game: a body's input, its skill keys up or down.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;

            public void PushState(bool newState) => down = newState;
        }

        public ButtonState skill1, skill2, skill3, skill4;
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
    }
}
