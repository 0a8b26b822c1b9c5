// Stand-in for the game: moving a body to a place at once.
using UnityEngine;

namespace RoR2
{
    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false) => body.transform.position = targetFootPosition;
    }
}
