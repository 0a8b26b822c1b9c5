// Stand-in for the game: the run's Karma, which Mithrix's super armor asks for.
using UnityEngine;

namespace RoR2
{
    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance;

        public bool karmaEnabled;
        public int effectiveKarma;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public bool IsKarmaEnabled() => karmaEnabled;

        public int GetEffectiveKarma() => effectiveKarma;
    }
}
