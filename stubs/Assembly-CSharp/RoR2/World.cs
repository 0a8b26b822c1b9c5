// Stand-in for the game: the outro and the endings, the screen fade, the network users, zones and the void fog.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;
using UnityEngine.Playables;

namespace RoR2
{
    public class GameEndingDef : ScriptableObject
    {
        public SerializableEntityStateType gameOverControllerState;
    }

    public static class FadeToBlackManager
    {
        public static int fadeCount;
        public static float alpha;

        public static void ForceFullBlack() => alpha = 1f;
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        public bool isParticipating = true;
        public bool isReady;
        public string userName = "";
        public bool isLocalPlayer;
        public NetworkUserId id;

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);

        public static bool AllParticipatingNetworkUsersReady()
        {
            foreach (NetworkUser u in instancesList)
                if (u.isParticipating && !u.isReady) return false;
            return true;
        }
    }

    public class OutroCutsceneController : MonoBehaviour
    {
        public static OutroCutsceneController instance;

        public PlayableDirector playableDirector;
        public bool cutsceneIsFinished;

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }
    }

    public interface IZone
    {
        bool IsInBounds(Vector3 position);
    }

    public class SphereZone : MonoBehaviour, IZone
    {
        public float radius;
        public Transform rangeIndicator;

        public bool IsInBounds(Vector3 position) => (position - transform.position).sqrMagnitude <= radius * radius;
    }

    // Hurts bodies outside all of its safe zones.
    public class FogDamageController : MonoBehaviour
    {
        /// <summary>
        /// This stub deals no damage; it keeps only the zone list and the in-bounds test.
        /// </summary>
        public readonly List<IZone> safeZones = new List<IZone>();

        public void AddSafeZone(IZone zone) => safeZones.Add(zone);

        public bool IsInSafeZone(Vector3 position) => safeZones.Exists(z => z.IsInBounds(position));
    }
}
