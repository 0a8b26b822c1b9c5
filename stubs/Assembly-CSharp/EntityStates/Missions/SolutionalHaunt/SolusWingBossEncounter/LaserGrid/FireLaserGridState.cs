// Stand-in for the game: the Solus Wing fight's laser grid state; FireLaser hits the body in the grid.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Missions.SolutionalHaunt.SolusWingBossEncounter.LaserGrid
{
    public class FireLaserGridState : EntityState
    {
        public HealthComponent target;
        public float damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireLaser() => target.TakeDamage(new DamageInfo { damage = damage });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() { }
    }
}
