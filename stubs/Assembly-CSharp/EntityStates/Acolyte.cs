// Stand-in for the game: Acolyte's skill states (Blade Slice, Sacrifice) and the Anima Echo Litany.
using System.Runtime.CompilerServices;

namespace EntityStates.Acolyte.Weapon
{
    public class BaseBladeCombo : EntityState
    {
        public float damageCoefficient;

        /// <summary>
        /// OnEnter is empty here and skips EntityState's own OnEnter, so no swing starts, unlike
        /// the game's state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }

    public class BladeCombo : BaseBladeCombo { }

    public class BladeJumpStrike : BaseBladeCombo { }

    public class BladeSprintStrike : BaseBladeCombo { }

    public class Sacrifice : EntityState
    {
        public int soulValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireOrb() { }
    }
}

namespace EntityStates.Acolyte.Backpack
{
    public class BackpackActivate : EntityState
    {
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() { }
    }
}
