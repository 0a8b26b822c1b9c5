// Stand-in for the game: projectiles (a copy of the prefab where it is fired, owned by the firer) and their ghosts.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
    }

    public class ProjectileGhostController : MonoBehaviour
    {
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// Force, crit and target are dropped here, while the game passes them on to the fired
        /// projectile.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            GameObject go = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController pc = go.GetComponent<ProjectileController>();
            if (pc) { pc.owner = fireProjectileInfo.owner; pc.damage = fireProjectileInfo.damage; }
        }

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null)
            => FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit, target = target });
    }
}
