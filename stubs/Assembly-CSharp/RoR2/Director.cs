// Stand-in for the game: spawn cards, placement rules and the directors that spawn them.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;

        public struct SpawnResult
        {
            public GameObject spawnedInstance;
        }

        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            var result = new SpawnResult();
            Spawn(position, rotation, directorSpawnRequest, ref result);
            return result;
        }

        // Creates the prefab's instance at the spot, on the server.
        protected virtual void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest, ref SpawnResult result)
        {
            result.spawnedInstance = Instantiate(prefab, position, rotation);
            NetworkServer.Spawn(result.spawnedInstance);
        }
    }

    public class InteractableSpawnCard : SpawnCard
    {
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, Random }

        public float minDistance;
        public float maxDistance;
        public PlacementMode placementMode;
        public Vector3 position;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        // Raised on the server once the scene's interactables and monsters are placed.
        public static Action<SceneDirector> onPostPopulateSceneServer;
    }

    public class CombatDirector : MonoBehaviour
    {
        public class OnSpawnedServer : UnityEvent<GameObject> { }

        // Called with each master the director spawns.
        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // The stand-in has no node graph to search, so an Approximate placement finds no spot, a
        // Direct one finds its own and a Random one the scene's origin.
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            DirectorPlacementRule rule = directorSpawnRequest.placementRule;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate) return null;
            Vector3 position = rule.placementMode == DirectorPlacementRule.PlacementMode.Direct ? rule.position : Vector3.zero;
            return directorSpawnRequest.spawnCard.DoSpawn(position, Quaternion.identity, directorSpawnRequest).spawnedInstance;
        }
    }
}
