// Stand-in for the game: a projectile's controller.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public float procCoefficient = 1f;
    }
}
