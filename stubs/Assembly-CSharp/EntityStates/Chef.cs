// Stand-in for the game: CHEF's Glaze state.
using System.Runtime.CompilerServices;

namespace EntityStates.Chef
{
    public class Glaze : EntityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() { }
    }
}
