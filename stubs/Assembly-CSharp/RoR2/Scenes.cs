// Stand-in for the game: the scene catalog, the scene's info and the exits that lead to another scene.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission }

    public enum SceneIndex { Invalid = -1 }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public string baseSceneName;
        public int stageOrder;
        public SceneType sceneType;
        public ExpansionDef requiredExpansion;
        public bool isLockedBeforeLooping;
        public bool hasAnyDestinations;
        public bool validForRandomSelection;
        public bool filterOutOfBazaar;
        public SceneDef loopedSceneDef;
        public SceneCollection destinationsGroup;
        public SceneCollection loopedDestinationsGroup;
        public Texture previewTexture;
        public AssetReferenceTexture previewTextureReference;
        public Material portalMaterial;

        // Set by the catalog.
        public SceneIndex sceneDefIndex { get; set; } = SceneIndex.Invalid;
    }

    public static class SceneCatalog
    {
        /// <summary>
        /// Nothing here sets mostRecentSceneDef when a scene loads, as the game's catalog does; it
        /// changes only when assigned.
        /// </summary>
        static SceneDef[] sceneDefs = new SceneDef[0];

        // The scene of the current stage.
        public static SceneDef mostRecentSceneDef { get; set; }

        public static IEnumerable<SceneDef> allSceneDefs => sceneDefs;

        public static IEnumerable<SceneDef> allStageSceneDefs => sceneDefs.Where(d => d.sceneType == SceneType.Stage);

        public static int sceneDefCount => sceneDefs.Length;

        // Each scene's index is its place in the catalog.
        public static void SetSceneDefs(SceneDef[] newSceneDefs)
        {
            sceneDefs = newSceneDefs;
            for (int i = 0; i < sceneDefs.Length; i++) sceneDefs[i].sceneDefIndex = (SceneIndex)i;
        }

        public static SceneDef GetSceneDef(SceneIndex sceneIndex)
            => sceneIndex >= 0 && (int)sceneIndex < sceneDefs.Length ? sceneDefs[(int)sceneIndex] : null;

        public static SceneDef FindSceneDef(string sceneName) => Array.Find(sceneDefs, d => d.cachedName == sceneName);

        public static SceneDef GetSceneDefFromSceneName(string sceneName) => FindSceneDef(sceneName);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;

        public NodeGraph groundNodes;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public class SceneExitController : MonoBehaviour
    {
        public bool useRunNextStageScene;
        public SceneDef destinationScene;

        public void OnEnable() => InstanceTracker.Add(this);
        public void OnDisable() => InstanceTracker.Remove(this);
    }
}
