// Stand-in for the engine's GameObject: holds components, runs a MonoBehaviour's Awake when it is added.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            Engine.Register(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value)
            {
                return;
            }

            m_active = value;
            // Every enabled behaviour below this object gets OnEnable or OnDisable, including ones
            // that stay inactive because of their own or an ancestor's activeSelf. Unity sends
            // these messages only to behaviours whose activeInHierarchy actually changes.
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour.enabled)
                {
                    Engine.Call(behaviour, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Transform t)
            {
                transform = t;
            }
        }

        public Component AddComponent(Type componentType)
        {
            if (UsesRectTransform(componentType))
            {
                ToRectTransform();
                if (typeof(RectTransform).IsAssignableFrom(componentType))
                {
                    return transform;
                }
            }

            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Awaken(behaviour);
            }

            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy))
            {
                return;
            }

            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            // This walk returns components from inactive objects as well. Unity's
            // GetComponentInParent without an includeInactive argument looks only at active
            // GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            return default(T);
        }

        public static GameObject Find(string name)
        {
            // Only an exact match on the name is found here, so a path such as a/b finds nothing.
            // Unity's Find also accepts a slash-separated path through the hierarchy.
            return Engine.LiveObjects().FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        internal override void OnDestroyNow()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList())
            {
                child.gameObject.OnDestroyNow();
            }

            foreach (Component component in m_components.ToList())
            {
                component.OnDestroyNow();
            }

            base.OnDestroyNow();
            transform.SetParent(null);
            Engine.Unregister(this);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        }

        /// <summary>UI components (canvases, graphics, selectables) lay out in a RectTransform, as the engine's do.</summary>
        private static bool UsesRectTransform(Type type)
        {
            return typeof(RectTransform).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type)
                || typeof(UI.Graphic).IsAssignableFrom(type) || typeof(UI.Selectable).IsAssignableFrom(type);
        }

        /// <summary>Puts a RectTransform in the place of a plain Transform: same parent, sibling index, children and pose.</summary>
        private void ToRectTransform()
        {
            Transform old = transform;
            if (old is RectTransform)
            {
                return;
            }

            var rect = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            int sibling = old.GetSiblingIndex();
            Transform parent = old.parent;
            old.SetParent(null, false);
            m_components.Remove(old);
            Attach(rect);
            rect.SetParent(parent, false);
            rect.SetSiblingIndex(sibling);
            foreach (Transform child in old)
            {
                child.SetParent(rect, false);
            }
        }
    }
}
