// Stand-in for the game: the scene catalog, the scene's info and the exits that lead to another scene.
using System;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;
    }

    public static class SceneCatalog
    {
        static SceneDef[] sceneDefs = new SceneDef[0];

        // The scene of the current stage.
        public static SceneDef mostRecentSceneDef { get; set; }

        public static void SetSceneDefs(SceneDef[] newSceneDefs) => sceneDefs = newSceneDefs;

        public static SceneDef FindSceneDef(string sceneName) => Array.Find(sceneDefs, d => d.cachedName == sceneName);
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
    }
}
