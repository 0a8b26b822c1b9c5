// Stand-in for the game: a body's input, its skill keys up or down.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }

        public ButtonState skill2;
        public Vector3 aimDirection = Vector3.forward;
    }
}
