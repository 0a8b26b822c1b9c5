// Stand-in for the game: False Son's Laser of the Father state.
using System.Runtime.CompilerServices;

namespace EntityStates.FalseSon
{
    public class LaserFatherCharged : EntityState
    {
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() { }
    }
}
