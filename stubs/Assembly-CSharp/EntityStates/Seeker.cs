// Stand-in for the game: Seeker's Unseen Hand (aimed while the key is held, fired on release) and Soul Spiral states.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Seeker
{
    public class UnseenHand : EntityState
    {
        public static float fistDamageCoefficient;
        public bool skillReleased, goodPlacement;
        public GameObject areaIndicatorInstance;

        // On the first step with the key up and a good placement, the hand is released.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            if (!skillReleased && goodPlacement && inputBank && !inputBank.skill2.down) skillReleased = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() { }
    }

    public class SoulSpiral : EntityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }
}
