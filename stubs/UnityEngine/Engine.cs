// Stand-in for the engine's player loop: the life cycle of MonoBehaviours, coroutines, Invoke, and Time.
// Engine.Step() runs one frame; the host and the tests call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<Coroutine, Routine> s_routines = new Dictionary<Coroutine, Routine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static void Unregister(GameObject go) => s_objects.Remove(go);

        internal static IEnumerable<GameObject> LiveObjects() => s_objects.ToList();

        internal static void Forget(MonoBehaviour behaviour) => s_behaviours.Remove(behaviour);

        internal static void Awaken(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            // Awake runs here as soon as the behaviour is added, even on an inactive GameObject;
            // Unity holds back Awake until the object first becomes active in the hierarchy.
            Call(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled)
            {
                Call(behaviour, "OnEnable");
            }
        }

        /// <summary>Calls a message method (private ones too) by name, as the engine does.</summary>
        internal static void Call(Behaviour target, string method)
        {
            if (target.m_destroyed)
            {
                return;
            }

            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                s_methods[(type, method)] = info;
            }

            if (info == null)
            {
                return;
            }

            try
            {
                object result = info.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Runs one frame: Start where due, FixedUpdate, Update, Invokes, coroutines, LateUpdate.</summary>
        public static void Step()
        {
            Time.frameCount++;
            // Each frame adds the same fixed Time.deltaTime to game time, and the fixed, unscaled
            // and real-time clocks below are copies of that value. In Unity, deltaTime follows the
            // measured frame time, and realtimeSinceStartup follows the wall clock.
            Time.time += Time.deltaTime;
            Time.fixedTime = Time.time;
            Time.unscaledTime = Time.time;
            Time.realtimeSinceStartup = Time.time;
            List<MonoBehaviour> live = s_behaviours.ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.m_started && b.isActiveAndEnabled))
            {
                b.m_started = true;
                Call(b, "Start");
            }

            // FixedUpdate runs exactly once per Step here. Unity runs it on its own fixed
            // timestep, so one frame can run it zero, one or several times.
            Each(live, b => Call(b, "FixedUpdate"));
            Each(live, b => Call(b, "Update"));
            Each(live, b =>
            {
                foreach (Pending p in b.m_invokes.Where(p => p.Due <= Time.time).ToList())
                {
                    if (p.Repeat > 0f)
                    {
                        p.Due += p.Repeat;
                    }
                    else
                    {
                        b.m_invokes.Remove(p);
                    }

                    Call(b, p.Method);
                }
            });
            Each(live, b =>
            {
                foreach (Routine r in b.m_routines.ToList())
                {
                    r.Tick();
                }

                b.m_routines.RemoveAll(r => r.Done);
            });
            Each(live, b => Call(b, "LateUpdate"));
        }

        /// <summary>Steps frames until the given number of seconds of game time has passed.</summary>
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Step();
            }
        }

        private static void Each(List<MonoBehaviour> live, Action<MonoBehaviour> action)
        {
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started && b.isActiveAndEnabled)
                {
                    action(b);
                }
            }
        }

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go)
            {
                return CloneObject(go, parent, go.name + "(Clone)");
            }

            if (original is Component c)
            {
                GameObject copy = CloneObject(c.gameObject, parent, c.gameObject.name + "(Clone)");
                return copy.m_components[c.gameObject.m_components.IndexOf(c)];
            }

            return original.ShallowCopy();
        }

        private static GameObject CloneObject(GameObject source, Transform parent, string name)
        {
            var copy = new GameObject(name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (parent != null)
            {
                copy.transform.SetParent(parent, false);
            }

            var added = new List<MonoBehaviour>();
            foreach (Component component in source.m_components.Where(c => !(c is Transform)))
            {
                // This is a memberwise copy: every field of the clone, private or not, gets the
                // original's value. Fields that refer to objects inside the copied hierarchy still
                // point at the originals. Unity's Instantiate copies only serialized fields and
                // remaps such references to the new clones.
                var clone = (Component)component.ShallowCopy();
                clone.m_gameObject = copy;
                if (clone is MonoBehaviour mb)
                {
                    mb.m_started = false;
                    mb.m_routines = new List<Routine>();
                    mb.m_invokes = new List<Pending>();
                    added.Add(mb);
                }

                copy.m_components.Add(clone);
            }

            foreach (Transform child in source.transform)
            {
                CloneObject(child.gameObject, copy.transform, child.name);
            }

            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }

            added.ForEach(Awaken);
            return copy;
        }

        internal sealed class Pending
        {
            public readonly string Method;
            public readonly float Repeat;
            public float Due;

            public Pending(string method, float due, float repeat)
            {
                Method = method;
                Due = due;
                Repeat = repeat;
            }
        }

        internal sealed class Routine
        {
            private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
            private float m_until;
            private Routine m_waitFor;

            public readonly Coroutine Handle = new Coroutine();

            public Routine(IEnumerator routine)
            {
                m_stack.Push(routine);
                s_routines[Handle] = this;
            }

            public bool Done => m_stack.Count == 0;

            public void Tick()
            {
                if (!Done && (m_waitFor == null || m_waitFor.Done) && Time.time >= m_until)
                {
                    Advance();
                }
            }

            public void Advance()
            {
                m_waitFor = null;
                while (m_stack.Count > 0)
                {
                    IEnumerator top = m_stack.Peek();
                    bool more;
                    try
                    {
                        more = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        m_stack.Clear();
                        break;
                    }

                    if (!more)
                    {
                        m_stack.Pop();
                        continue;
                    }

                    object current = top.Current;
                    if (current is WaitForSeconds wait)
                    {
                        m_until = Time.time + wait.m_seconds;
                        return;
                    }

                    if (current is Coroutine other && s_routines.TryGetValue(other, out Routine routine) && !routine.Done)
                    {
                        m_waitFor = routine;
                        return;
                    }

                    if (current is IEnumerator inner && !ReferenceEquals(inner, top))
                    {
                        m_stack.Push(inner);
                        continue;
                    }

                    return;
                }

                s_routines.Remove(Handle);
            }
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static float fixedTime;
        public static float unscaledTime;
        public static float realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);

        public static void LogException(Exception exception) => System.Console.WriteLine("Exception: " + exception);
    }
}
