// Stand-in for the game: the Reincarnation zone, which picks the stage the run goes to next.
using UnityEngine;

namespace RoR2
{
    public class CursedBookSacrificeZone : MonoBehaviour
    {
        public bool useRerollSceneInstead;
        public bool useNextSceneInstead;
        public bool useExplicitSceneInstead;
        public SceneTierCollection sceneTierCollection;
        public SceneCollection sceneCollection;

        // The run's next stage, or a weighted draw from the collection of the stage to come.
        public SceneDef GetNextScene()
        {
            Run run = Run.instance;
            if (useNextSceneInstead) return run.nextStageScene;
            SceneCollection collection = sceneTierCollection
                ? sceneTierCollection.GetSceneCollection(run.stageClearCountInCurrentLoop + 1) : sceneCollection;
            var selection = new WeightedSelection<SceneDef>();
            collection.AddToWeightedSelection(selection);
            return selection.Evaluate(run.nextStageRng.nextNormalizedFloat);
        }
    }
}
