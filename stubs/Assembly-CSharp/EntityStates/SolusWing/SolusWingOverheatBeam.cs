// Stand-in for the game: Solus Wing's giant overheat laser state; each beam bullet hits the body in the beam.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.SolusWing
{
    public class SolusWingOverheatBeam : EntityState
    {
        public HealthComponent target;
        public float damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBeamBulletAuthority() => target.TakeDamage(new DamageInfo { damage = damage });
    }
}
