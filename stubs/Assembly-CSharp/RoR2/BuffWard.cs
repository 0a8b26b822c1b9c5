// Stand-in for the game: an area that buffs or debuffs the bodies within its radius.
using UnityEngine;

namespace RoR2
{
    public class BuffWard : MonoBehaviour
    {
        public float radius;
    }
}
