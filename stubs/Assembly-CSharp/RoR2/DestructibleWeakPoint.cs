// Stand-in for the game: a weak point's link to the body it belongs to.
using UnityEngine;

namespace RoR2
{
    public class DestructibleWeakPoint : MonoBehaviour
    {
        public CharacterBody referencedBody;
    }
}
