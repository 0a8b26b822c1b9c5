// Stand-in for Unity's engine: the Animator (it keeps the state last played on each layer) and animation curves.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public readonly List<string> layers = new List<string>();
        public readonly Dictionary<int, int> playing = new Dictionary<int, int>();
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();

        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);

        /// <summary>
        /// HasState is always false here, whereas Unity reports whether the controller has that
        /// state on that layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;

        public void Play(int stateNameHash, int layer, float normalizedTime) => playing[layer] = stateNameHash;

        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => Play(stateName, layer, 0f);

        public void SetFloat(string name, float value) => floats[name] = value;

        public void Rebind() => playing.Clear();
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Only the first and last keys are used, with a smooth step between them, and any keys in
        /// between are ignored; Unity interpolates through every key using its tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            Keyframe a = keys[0], b = keys[keys.Length - 1];
            float t = Mathf.InverseLerp(a.time, b.time, time);
            return Mathf.Lerp(a.value, b.value, t * t * (3f - 2f * t));
        }
    }
}

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
        public double time;
        public double duration;
    }
}
