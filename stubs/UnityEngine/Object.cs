// Stand-in for the engine's UnityEngine.Object: a name, destruction, and the engine's null rules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        private string m_name;

        internal bool m_destroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int GetInstanceID()
        {
            return m_id;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return m_id;
        }

        public override string ToString()
        {
            return name;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_id = ++s_nextId;
            return copy;
        }

        internal virtual void OnDestroyNow()
        {
            m_destroyed = true;
        }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once in this stub, unlike Unity, which defers it to the
            // end of the frame.
            if (!IsNull(obj))
            {
                obj.OnDestroyNow();
            }
        }

        public static void Destroy(Object obj, float t)
        {
            // The delay t is ignored and the object is destroyed at once, unlike Unity, which
            // waits t seconds.
            Destroy(obj);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored in this stub, so InstanceID gives no sorting, unlike Unity.
            return Engine.LiveObjects().SelectMany(go => go.m_components.OfType<T>().Cast<Object>().Prepend(go))
                .OfType<T>().Distinct().ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Engine.Clone(original, null);
            Transform t = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }

            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(sortMode).Where(o => findObjectsInactive == FindObjectsInactive.Include
                || (o is GameObject go ? go : (o as Component)?.gameObject)?.activeInHierarchy != false).ToArray();
        }
    }

    public enum FindObjectsInactive { Exclude, Include }
}
