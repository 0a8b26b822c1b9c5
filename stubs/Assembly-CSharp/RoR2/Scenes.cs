// Stand-in for the game: the scene catalog and the exits that lead to another scene.
using System;
using UnityEngine;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public static class SceneCatalog
    {
        static SceneDef[] sceneDefs = new SceneDef[0];

        // The scene of the current stage.
        public static SceneDef mostRecentSceneDef { get; set; }

        public static void SetSceneDefs(SceneDef[] newSceneDefs) => sceneDefs = newSceneDefs;

        public static SceneDef FindSceneDef(string sceneName) => Array.Find(sceneDefs, d => d.cachedName == sceneName);
    }

    public class SceneExitController : MonoBehaviour
    {
        public bool useRunNextStageScene;
        public SceneDef destinationScene;
    }
}
