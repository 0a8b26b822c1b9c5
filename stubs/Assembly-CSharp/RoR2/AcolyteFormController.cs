// Stand-in for the game: Acolyte's form; a kill while it is on grants an extra Conviction.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class AcolyteFormController : MonoBehaviour
    {
        public GameObject sacrificeKillEffectPrefab;
        public int convictions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnKilledOtherServer(DamageReport damageReport) => convictions++;
    }
}
