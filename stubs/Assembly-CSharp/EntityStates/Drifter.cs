// Stand-in for the game: Drifter's Tornado Slam states (the charge, the spin and the bag's slam).
using System.Runtime.CompilerServices;

namespace EntityStates.Drifter
{
    public class ChargeTornadoSlam : EntityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() { }
    }

    public class TornadoSlam : BasicMeleeAttack
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }

    public class BluntForceTornado : BasicMeleeAttack
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }
}
