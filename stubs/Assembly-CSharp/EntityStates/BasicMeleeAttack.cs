// Stand-in for the game: the melee attack state that many skills derive from.
using System.Runtime.CompilerServices;

namespace EntityStates
{
    public class BasicMeleeAttack : EntityState
    {
        public float damageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() { }
    }
}
