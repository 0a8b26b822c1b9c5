// Stand-in for the game: the pause menu, whose main panel holds its column of buttons.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class PauseScreenController : MonoBehaviour
    {
        public GameObject mainPanel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }
}
