// Stand-in for the game: the entry points that stun, freeze, shock, hurt or hold a body; a stun is kept.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class SetStateOnHurt : MonoBehaviour
    {
        public float stunDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTakeDamageServer(DamageReport damageReport) { }

        /// <summary>
        /// This stub only records the duration; the game's SetStun puts the body into a stun state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStun(float duration) => stunDuration = duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFrozen(float duration) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetShock(float duration) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPain() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMidasTouchFrozen(float duration) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideStun(float duration) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetImmobilize(GameObject attacker, GameObject inflictor) { }
    }
}
