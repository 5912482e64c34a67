// Stand-in for the engine's Component, Transform, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get { return m_gameObject?.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal override void OnDestroyNow()
        {
            base.OnDestroyNow();
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value); }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// World position here is the sum of the parents' positions, ignoring their rotation and
        /// scale; Unity applies each parent's full transform.
        /// </summary>
        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + localPosition; }
            set { localPosition = m_parent == null ? value : value - m_parent.position; }
        }

        /// <summary>
        /// In this stub, rotation reads and writes only the local rotation; in Unity it is combined
        /// with every parent's rotation.
        /// </summary>
        public Quaternion rotation
        {
            get { return localRotation; }
            set { localRotation = value; }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// When worldPositionStays is true, this stub keeps only the world position; Unity also
        /// keeps the world rotation and scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (!ReferenceEquals(m_parent, null))
            {
                m_parent.m_children.Remove(this);
            }

            m_parent = newParent;
            if (!ReferenceEquals(newParent, null))
            {
                newParent.m_children.Add(this);
            }

            if (worldPositionStays)
            {
                position = world;
            }
        }

        public void SetAsLastSibling()
        {
            if (!ReferenceEquals(m_parent, null))
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Add(this);
            }
        }

        public int GetSiblingIndex() => ReferenceEquals(m_parent, null) ? 0 : m_parent.m_children.IndexOf(this);

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t?.m_children.FirstOrDefault(c => c.name == part);
            }

            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == p)
                {
                    return true;
                }
            }

            return false;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        /// <summary>The rotation as angles in degrees (0 to 360), in the engine's Z, X, Y order.</summary>
        public Vector3 eulerAngles
        {
            // This stub's eulerAngles has no setter; in Unity it can be assigned.
            get
            {
                Quaternion q = rotation;
                float x = (float)System.Math.Asin(Mathf.Clamp(2f * (q.w * q.x - q.y * q.z), -1f, 1f));
                float y = (float)System.Math.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y));
                float z = (float)System.Math.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z));
                return new Vector3(Degrees(x), Degrees(y), Degrees(z));
            }
        }

        private static float Degrees(float radians) => (radians * 180f / Mathf.PI + 360f) % 360f;

        public void SetSiblingIndex(int index)
        {
            if (!ReferenceEquals(m_parent, null))
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Insert(Math.Min(Math.Max(0, index), m_parent.m_children.Count), this);
            }
        }

        /// <summary>Local to world: scaled, rotated and moved as the transform and its parents are.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localRotation * new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z) + localPosition;
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        /// <summary>World to local: the inverse of TransformPoint.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            Quaternion r = localRotation;
            Vector3 q = new Quaternion(-r.x, -r.y, -r.z, r.w) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// This stub stores offsetMin and offsetMax on their own; Unity derives them from the
        /// anchors, anchoredPosition, sizeDelta and pivot.
        /// </summary>
        public Vector2 offsetMin { get; set; }

        public Vector2 offsetMax { get; set; }

        /// <summary>
        /// In this stub the size comes from sizeDelta alone; Unity also adds the anchor span of the
        /// parent's rect.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }

                m_enabled = value;
                if (this is MonoBehaviour && gameObject.activeInHierarchy)
                {
                    Engine.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal List<Engine.Routine> m_routines = new List<Engine.Routine>();
        internal List<Engine.Pending> m_invokes = new List<Engine.Pending>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var r = new Engine.Routine(routine);
            m_routines.Add(r);
            r.Advance();
            return r.Handle;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            m_invokes.Add(new Engine.Pending(methodName, Time.time + time, repeatRate));
        }

        public bool IsInvoking(string methodName)
        {
            return m_invokes.Any(p => p.Method == methodName);
        }

        internal override void OnDestroyNow()
        {
            if (!m_destroyed)
            {
                Engine.Call(this, "OnDestroy");
            }

            base.OnDestroyNow();
            Engine.Forget(this);
        }
    }

    public sealed class Coroutine
    {
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }
}
