// Stand-in for the game: spawn cards, placement rules and the director that spawns them.
using UnityEngine;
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
        public enum PlacementMode { Direct, Approximate }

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

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // The stand-in has no node graph to search, so only a Direct placement finds its spot.
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            DirectorPlacementRule rule = directorSpawnRequest.placementRule;
            if (rule.placementMode != DirectorPlacementRule.PlacementMode.Direct) return null;
            return directorSpawnRequest.spawnCard.DoSpawn(rule.position, Quaternion.identity, directorSpawnRequest).spawnedInstance;
        }
    }
}
