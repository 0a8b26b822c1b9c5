// Stand-in for the game: a body's motor, grounded or not; a force impulse changes its velocity.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public struct PhysForceInfo
    {
        public Vector3 force;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded;
        public float mass = 100f;
        public Vector3 velocity;

        public CharacterBody body => GetComponent<CharacterBody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyForceImpulse(ref PhysForceInfo forceInfo) => velocity += forceInfo.force * (1f / mass);
    }
}
