// Stand-in for Unity's engine: Component, Behaviour, MonoBehaviour, Collider and SphereCollider.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awakened, started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!awakened || !gameObject.activeInHierarchy) return;
                EngineLoop.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && awakened && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs at once up to the first yield, then from the frame loop.
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => EngineLoop.Stop(routine);

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }

    // A collider with no shape of its own: its closest point is its position.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    /// <summary>
    /// SphereCollider keeps the base ClosestPoint, so its radius and center have no effect; Unity
    /// returns the nearest point on the sphere, or the given position when that lies inside.
    /// </summary>
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
    }
}
