// Stand-in for the game: False Son's statue laser states (Lunar Gaze); each FixedUpdate hits the body in the beam.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.PrimeMeridian
{
    public class LunarGazeLaserFire : EntityState
    {
        public HealthComponent target;
        public float damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => target.TakeDamage(new DamageInfo { damage = damage });
    }

    public class LunarGazeLaserFirePlus : LunarGazeLaserFire
    {
    }
}
