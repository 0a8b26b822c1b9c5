// Stand-in for the game: a body's model and the parts of it that the parts touch (counters, child lookup, overlays, print).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }

        public int invisibilityCount;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        /// <summary>
        /// Does nothing in this stub, so entries added to temporaryOverlays never reach the
        /// renderers; the game's CharacterModel rebuilds its overlay materials here.
        /// </summary>
        public void UpdateOverlays() { }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public int hurtBoxesDeactivatorCounter;
    }

    // Finds a child of the model by its name.
    public class ChildLocator : MonoBehaviour
    {
        /// <summary>
        /// Searches the whole hierarchy by object name, inactive objects included, while the game's
        /// ChildLocator looks names up in its own list of named children.
        /// </summary>
        public Transform FindChild(string childName)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == childName) return t;
            return null;
        }
    }

    public class PrintController : MonoBehaviour
    {
        public float printTime;
        public float startingPrintHeight;
        public float maxPrintHeight;
        public float startingPrintBias;
        public float maxPrintBias;
        public bool disableWhenFinished = true;
        public AnimationCurve printCurve;
    }

    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration;
        public bool destroyComponentOnEnd;
        public Material originalMaterial;
        public CharacterModel inspectorCharacterModel;
        public AnimationCurve alphaCurve;
        public bool animateShaderAlpha;

        public void AddToCharacterModel(CharacterModel characterModel) => characterModel.temporaryOverlays.Add(this);
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) => new TemporaryOverlayInstance { gameObject = gameObject };
    }

    public class SfxLocator : MonoBehaviour
    {
        public string deathSound;
    }

    public class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;
    }

    // Follows a target and tells where it will be, from its last move.
    public class Predictor
    {
        readonly Transform owner;
        Transform target;
        Vector3 lastPosition, velocity;
        bool hasLast;

        public Predictor(Transform bodyTransform) { owner = bodyTransform; }

        public void SetTargetTransform(Transform newTargetTransform) { target = newTargetTransform; hasLast = false; }

        public void Update()
        {
            if (!target) return;
            Vector3 p = target.position;
            if (hasLast && Time.fixedDeltaTime > 0f) velocity = (p - lastPosition) / Time.fixedDeltaTime;
            lastPosition = p;
            hasLast = true;
        }

        public bool GetPredictedTargetPosition(float time, out Vector3 predictedPosition)
        {
            predictedPosition = lastPosition + velocity * time;
            return hasLast;
        }
    }
}
