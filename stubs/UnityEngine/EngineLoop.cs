// Stand-in for Unity's engine: the frame loop (Start, FixedUpdate, Update, LateUpdate, coroutines,
// destruction at the frame's end), Time and the yield instructions. EngineLoop is the stand-in's own
// driver: the host and the tests call Frame or Run where the engine would run its player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This follows unscaledTime, so it only advances as Frame is called, whereas Unity's value
        /// is wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitUntil;
        public WaitForSecondsRealtime(float time) { waitUntil = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < waitUntil;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float resumeTime;
        internal int yieldFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Runs one frame of deltaTime seconds.
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            foreach (MonoBehaviour b in Running())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Message(b, "Start"); }

            // FixedUpdate runs exactly once per frame here, with fixedTime set equal to time;
            // Unity runs it once for each whole fixedDeltaTime step that has passed, which can be
            // zero or several times in a frame.
            Time.fixedTime = Time.time;
            foreach (MonoBehaviour b in Running()) Message(b, "FixedUpdate");
            Resume(w => w is WaitForFixedUpdate);

            foreach (MonoBehaviour b in Running()) Message(b, "Update");
            Resume(w => !(w is WaitForFixedUpdate) && !(w is WaitForEndOfFrame));

            foreach (MonoBehaviour b in Running()) Message(b, "LateUpdate");
            Resume(w => w is WaitForEndOfFrame);

            foreach (var d in pendingDestroys.ToArray())
                if (d.time <= Time.time)
                {
                    pendingDestroys.Remove(d);
                    Object.DestroyImmediate(d.obj);
                }
        }

        public static void Run(int frames, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        // Destroys every object in the scene at once, as a scene unload does; assets stay.
        public static void Clear()
        {
            foreach (GameObject go in objects.ToArray())
                if (go && go.transform.parent == null && !go.isAsset) go.DestroyNow();
            objects.RemoveAll(g => g.scene.IsValid());
            pendingDestroys.Clear();
            coroutines.Clear();
        }

        static IEnumerable<MonoBehaviour> Running()
            => objects.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray())
                .Where(b => b.isActiveAndEnabled).ToList();

        // Awake once, then OnEnable, for a component of an active GameObject.
        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.awakened) return;
            b.awakened = true;
            Message(b, "Awake");
            if (b.enabled && b.gameObject.activeInHierarchy && !b.destroyed) Message(b, "OnEnable");
        }

        // Calls a Unity message (private or public, declared on the type or a base type); an
        // exception is logged, as the engine does, and doesn't reach the caller.
        internal static void Message(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            coroutines.Remove(co);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.Where(c => c.owner == (object)owner).ToList()) Stop(co);
        }

        static void Resume(Func<object, bool> phase)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || !phase(co.waitingOn) || co.yieldFrame == Time.frameCount) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { Stop(co); continue; }
                if (co.waitingOn is WaitForSeconds && Time.time < co.resumeTime) continue;
                if (co.waitingOn is Coroutine inner && !inner.done) continue;
                if (co.waitingOn is IEnumerator wait && wait.MoveNext()) continue;
                Step(co);
            }
        }

        // Runs the coroutine up to its next yield; a yielded enumerator runs nested.
        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(co); return; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
                co.waitingOn = y;
                co.yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.resumeTime = Time.time + w.seconds;
                return;
            }
            Stop(co);
        }
    }
}
