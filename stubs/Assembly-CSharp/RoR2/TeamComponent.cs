// Stand-in for the game: the team an object belongs to (TeamComponent on bodies, TeamFilter on other objects).
using UnityEngine;

namespace RoR2
{
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;

        public CharacterBody body => GetComponent<CharacterBody>();

        public static System.Collections.Generic.IEnumerable<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
            => System.Array.FindAll(FindObjectsOfType<TeamComponent>(), t => t.teamIndex == teamIndex);

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
