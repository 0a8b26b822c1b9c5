// Stand-in for the game: Railgunner's snipe states (HH44 Marksman, Supercharge, Cryocharge).
using System.Runtime.CompilerServices;

namespace EntityStates.Railgunner.Weapon
{
    public class BaseFireSnipe : EntityState
    {
        public float damageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }

    public class FireSnipeLight : BaseFireSnipe { }

    public class FireSnipeSuper : BaseFireSnipe { }

    public class FireSnipeCryo : BaseFireSnipe { }
}
