// Stand-in for Unity's engine: GameObject, its components, activation and the copy that Instantiate makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        // An asset (a prefab or a loaded placeholder) is not in the scene: its scripts don't run.
        internal bool isAsset;
        // A placeholder stands for an asset that wasn't registered: asked for a component it
        // lacks, it gets a blank one (from GetComponent or GetComponentInChildren).
        internal bool isPlaceholder;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            EngineLoop.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !isAsset && !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(!transform.root.gameObject.isAsset);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Hierarchy().Select(g => g.activeInHierarchy).ToList();
            active = value;
            var all = Hierarchy().ToList();
            for (int i = 0; i < all.Count; i++)
                if (before[i] != all[i].activeInHierarchy) all[i].ActiveChanged(all[i].activeInHierarchy);
        }

        void ActiveChanged(bool nowActive)
        {
            foreach (Component c in components.ToArray())
            {
                if (nowActive) EngineLoop.Wake(c);
                else if (c is Behaviour b && b.enabled && b.awakened)
                {
                    EngineLoop.StopCoroutines(c as MonoBehaviour);
                    EngineLoop.Message(b, "OnDisable");
                }
            }
        }

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Hierarchy())
                    yield return g;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // A RectTransform takes the Transform's place, with its parent, children and position, as in Unity.
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                var t = (Transform)Activator.CreateInstance(componentType, true);
                t.gameObject = this;
                transform.MoveTo(t);
                components[0] = t;
                return t;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.awakened)
            {
                EngineLoop.StopCoroutines(c as MonoBehaviour);
                if (b.enabled && activeInHierarchy) EngineLoop.Message(b, "OnDisable");
                EngineLoop.Message(b, "OnDestroy");
            }
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Enumerable.Reverse(components.ToArray()))
                if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            EngineLoop.objects.Remove(this);
        }

        public T GetComponent<T>()
        {
            T found = components.OfType<T>().FirstOrDefault();
            return found != null || !isPlaceholder ? found : (T)(object)Blank(typeof(T));
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType) ?? (isPlaceholder ? Blank(type) : null);

        // A blank component of a placeholder refers to placeholder assets, named after the key and
        // the field, where its fields would hold a prefab or a ScriptableObject.
        Component Blank(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            Component c = AddComponent(type);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if ((f.FieldType == typeof(GameObject) || typeof(ScriptableObject).IsAssignableFrom(f.FieldType)) && f.GetValue(c) == null)
                    f.SetValue(c, AddressableAssets.Addressables.Asset(f.FieldType, name + "/" + f.Name));
            return c;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
            return found != null || !isPlaceholder ? found : GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Hierarchy().Where(g => includeInactive || g.activeInHierarchy || g.isAsset).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // The copy keeps each component's field values; references into the copied hierarchy
        // are pointed at the copies, as Unity does.
        internal GameObject CloneHierarchy(Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CopyTree(map);
            copy.name = name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (GameObject g in copy.Hierarchy().ToList())
                if (g.activeInHierarchy)
                    foreach (Component c in g.components.ToArray()) EngineLoop.Wake(c);
            return copy;
        }

        GameObject CopyTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { active = active, layer = layer, tag = tag };
            (transform as RectTransform)?.CopyLayout((RectTransform)copy.transform);
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                // Every field is carried over here, private and unserialized ones included,
                // whereas Unity's Instantiate copies only serialized fields and leaves the rest at
                // their defaults.
                var cc = (Component)c.CloneFields();
                cc.destroyed = false;
                if (cc is Behaviour b) { b.awakened = false; b.started = false; }
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static void Remap(Component c, Dictionary<object, object> map)
        {
            // Lists and dictionaries get new containers holding the same elements, and arrays and
            // other objects stay shared with the original; Unity gives the copy its own serialized
            // arrays and lists and does not serialize dictionaries.
            for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v != null && map.TryGetValue(v, out object mapped)) f.SetValue(c, mapped);
                    else if (v != null && f.FieldType.IsGenericType && (f.FieldType.GetGenericTypeDefinition() == typeof(List<>) || f.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
                        f.SetValue(c, Activator.CreateInstance(f.FieldType, v));
                }
        }

        /// <summary>
        /// Only an empty object named after the type is made here, whereas Unity also adds a
        /// MeshFilter, a MeshRenderer and a matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        /// <summary>
        /// The name is compared with the whole name only, whereas Unity treats a name containing
        /// '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
            => EngineLoop.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }
}
