// Stand-in for the game: projectiles (their controller, flight, blast and overlap attack) and the projectile catalog.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public float procCoefficient = 1f;
        public GameObject owner;
        public GameObject ghostPrefab;
        public ProjectileGhostController ghost;
        public float damage;


        public bool cannotBeDeleted;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        public void OnEnable() => InstanceTracker.Add(this);
        public void OnDisable() => InstanceTracker.Remove(this);

        // The ghost follows from the projectile's first frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (ghostPrefab && !ghost) ghost = Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
        }
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float lifetime;
        public float desiredForwardSpeed;
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient;
    }

    // Empty until SetProjectilePrefabs fills it; a projectile's index is its place in it.
    public static class ProjectileCatalog
    {
        static GameObject[] projectilePrefabs = new GameObject[0];

        public static int projectilePrefabCount => projectilePrefabs.Length;

        /// <summary>
        /// The array is kept as given, not copied or sorted, and no controller is given its catalog
        /// index; the game's catalog sorts the prefabs by name and sets each controller's index.
        /// </summary>
        public static void SetProjectilePrefabs(GameObject[] newProjectilePrefabs) => projectilePrefabs = newProjectilePrefabs;

        public static int FindProjectileIndex(string projectileName) => Array.FindIndex(projectilePrefabs, p => p.name == projectileName);

        public static GameObject GetProjectilePrefab(int projectileIndex) => projectileIndex >= 0 && projectileIndex < projectilePrefabs.Length ? projectilePrefabs[projectileIndex] : null;
    }
}
