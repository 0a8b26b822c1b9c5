// Stand-in for the game: the Defense Matrix item's state, whose tracer effect shows a shot-down projectile.
using UnityEngine;

namespace EntityStates.CaptainDefenseMatrixItem
{
    public class DefenseMatrixOn : EntityState
    {
        public static GameObject tracerEffectPrefab;
    }
}
