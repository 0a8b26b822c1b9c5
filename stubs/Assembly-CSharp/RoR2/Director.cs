// Stand-in for the game: spawn cards, placement rules and the directors that spawn them (a master with its body, on the override
// team), director cards and the combat director's boss choice.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2.Navigation
{
    public class MapNodeGroup
    {
        public enum GraphType { Ground, Air, Rail }
    }
}

namespace RoR2
{
    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
        public MapNodeGroup.GraphType nodeGraphType;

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
        public enum PlacementMode { Direct, Approximate, Random, NearestNode }

        public float minDistance;
        public float maxDistance;
        public PlacementMode placementMode;
        public Vector3 position;
        public Transform spawnOnTarget;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class CharacterSpawnCard : SpawnCard
    {
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public int minimumStageCompletions;

        public SpawnCard GetSpawnCard() => spawnCard;

        // A card is locked until the run has cleared enough stages.
        public bool IsAvailable() => !Run.instance || Run.instance.stageClearCount >= minimumStageCompletions;
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        public readonly List<ChoiceInfo> choices = new List<ChoiceInfo>();

        public int Count => choices.Count;

        public WeightedSelection(int capacity = 8) => choices.Capacity = capacity;

        public void AddChoice(T value, float weight) => choices.Add(new ChoiceInfo { value = value, weight = weight });

        public void RemoveChoice(int choiceIndex) => choices.RemoveAt(choiceIndex);

        public float GetTotalWeight()
        {
            float total = 0f;
            foreach (ChoiceInfo c in choices) total += c.weight;
            return total;
        }

        // The choice at this fraction (0 to 1) of the summed weights.
        public T Evaluate(float normalizedIndex)
        {
            float total = 0f, at = 0f;
            foreach (ChoiceInfo c in choices) total += c.weight;
            foreach (ChoiceInfo c in choices)
                if (normalizedIndex * total < (at += c.weight)) return c.value;
            return choices[choices.Count - 1].value;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        // Raised on the server once the scene's interactables and monsters are placed.
        public static Action<SceneDirector> onPostPopulateSceneServer;
        // Raised with the interactables' card selection before the scene's interactables are placed.
        public static Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;
    }

    public class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);

        public class OnSpawnedServer : UnityEvent<GameObject> { }

        // Called with each master the director spawns.
        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();

        public float monsterCredit;
        public WeightedSelection<DirectorCard> monsterCardsSelection = new WeightedSelection<DirectorCard>();
        public DirectorCard currentMonsterCard;

        public WeightedSelection<DirectorCard> GetFinalMonsterCardSelection() => monsterCardsSelection;

        // The boss is a card drawn by weight.
        public void SetNextSpawnAsBoss()
        {
            WeightedSelection<DirectorCard> selection = GetFinalMonsterCardSelection();
            if (selection.Count > 0) currentMonsterCard = selection.Evaluate(UnityEngine.Random.value);
        }

        public void OverrideCurrentMonsterCard(DirectorCard overrideMonsterCard) => currentMonsterCard = overrideMonsterCard;

        // A Halcyon Shrine's director starts its wave; the stand-in spawns nothing by itself.
        public void HalcyoniteShrineActivation(float monsterCredit, DirectorCard chosenDirectorCard, int difficultyLevel, Transform shrineTransform)
        {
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

        // An Approximate placement finds no spot, a NearestNode one the scene's ground node nearest
        // to its target (or position) within its distances, if any; a Direct one finds its own and
        // a Random one the scene's origin. A master comes with its body, on the request's team.
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            DirectorPlacementRule rule = directorSpawnRequest.placementRule;
            Vector3 position = rule.placementMode == DirectorPlacementRule.PlacementMode.Direct ? rule.position : Vector3.zero;
            // NearestNode takes the ground node nearest its target within range, Approximate any node within range.
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.NearestNode || rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
            {
                Vector3 from = rule.spawnOnTarget ? rule.spawnOnTarget.position : rule.position;
                NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                var inRange = new List<Vector3>();
                float best = float.PositiveInfinity;
                foreach (NodeGraph.Node node in graph ? graph.nodes : new NodeGraph.Node[0])
                {
                    float d = Vector3.Distance(node.position, from);
                    if (d < rule.minDistance || d > rule.maxDistance) continue;
                    inRange.Add(node.position);
                    if (d < best) { best = d; position = node.position; }
                }
                if (inRange.Count == 0) return null;
                if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
                    position = inRange[directorSpawnRequest.rng?.RangeInt(0, inRange.Count) ?? UnityEngine.Random.Range(0, inRange.Count)];
            }
            GameObject spawned = directorSpawnRequest.spawnCard.DoSpawn(position, Quaternion.identity, directorSpawnRequest).spawnedInstance;
            CharacterMaster master = spawned ? spawned.GetComponent<CharacterMaster>() : null;
            if (master)
            {
                if (directorSpawnRequest.teamIndexOverride.HasValue) master.teamIndex = directorSpawnRequest.teamIndexOverride.Value;
                if (master.bodyPrefab) master.SpawnBody(position, Quaternion.identity);
            }
            return spawned;
        }
    }
}
