// Stand-in for the game: a weighted pool of scenes (a stage tier's candidates) and a set of such
// pools by tier.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class SceneCollection : ScriptableObject
    {
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
            public SceneDef fallbackSceneDef;
        }

        private SceneEntry[] _sceneEntries = new SceneEntry[0];

        public SceneEntry[] sceneEntries => _sceneEntries;

        public void SetSceneEntries(IList<SceneEntry> newSceneEntries) => _sceneEntries = newSceneEntries.ToArray();

        // Each scene that canAdd accepts (every scene when it is null), at its weight.
        public void AddToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd = null)
        {
            foreach (SceneEntry entry in _sceneEntries)
                if (entry.sceneDef && (canAdd == null || canAdd(entry.sceneDef))) dest.AddChoice(entry.sceneDef, entry.weight);
        }
    }

    // Tier 1 is the first collection.
    public class SceneTierCollection : ScriptableObject
    {
        public SceneCollection[] sceneCollections = new SceneCollection[0];

        public SceneCollection GetSceneCollection(int tier)
            => tier >= 1 && tier <= sceneCollections.Length ? sceneCollections[tier - 1] : null;
    }
}
