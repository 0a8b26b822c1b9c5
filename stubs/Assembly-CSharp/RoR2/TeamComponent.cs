// Stand-in for the game: the team an object belongs to.
using UnityEngine;

namespace RoR2
{
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
