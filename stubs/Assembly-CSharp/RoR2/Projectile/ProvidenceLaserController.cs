// Stand-in for the game: Echo of Providence's vertical laser; FireLaser hits the body in its path.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProvidenceLaserController : MonoBehaviour
    {
        public HealthComponent target;
        public float damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireLaser() => target.TakeDamage(new DamageInfo { inflictor = gameObject, damage = damage });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate() { }
    }
}
