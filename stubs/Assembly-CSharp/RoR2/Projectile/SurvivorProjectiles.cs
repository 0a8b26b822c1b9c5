// Stand-in for the game: survivors' own projectile parts (Seeker's Palm Blast, Railgunner's Polar Field, False Son's Lunar Stakes).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class PalmBlastProjectileController : MonoBehaviour
    {
        public float healRadius, healingToApply, projectileSize, bonusProjectileSizePerStack, finalProjectileSpeed;
        public ProjectileOverlapAttack projectileOverlap;
        public ProjectileSimple projectileSimple;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init() { }
    }

    public class SlowDownProjectiles : MonoBehaviour
    {
        public TeamFilter teamFilter;

        /// <summary>
        /// Empty in this stub, so a projectile that enters the field is not slowed, unlike the
        /// game's Polar Field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate() { }
    }

    public class LunarStakesLightningController : MonoBehaviour
    {
        public float childDamageCoefficient;
    }
}
