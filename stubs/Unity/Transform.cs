// Plain stand-in for the Unity engine's Transform (hierarchy, local/world position, rotation, scale), written from the
// plug-in's calls; not the engine's code.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// The stub never sets this flag itself; Unity sets it to true whenever the transform's
        /// position, rotation, scale or parent changes.
        /// </summary>
        public bool hasChanged { get; set; }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentValue != null)
                {
                    t = t.parentValue;
                }
                return t;
            }
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue && (object)p == parentValue)
            {
                return;
            }
            for (var t = p; t != null; t = t.parentValue)
            {
                if (t == this)
                {
                    return;
                }
            }
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parentValue?.Children.Remove(this);
            parentValue = Object.IsAlive(p) ? p : null;
            parentValue?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = parentValue == null ? Vector3.one : parentValue.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject != null && !gameObject.destroyed)
            {
                if (parentValue != null)
                {
                    gameObject.sceneValue = parentValue.gameObject.scene;
                }
                bool nowActive = gameObject.activeInHierarchy;
                if (!wasActive && nowActive)
                {
                    gameObject.RunAwakeEnable();
                }
                else if (wasActive && !nowActive)
                {
                    gameObject.RunDisable();
                }
            }
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>
        /// Does nothing for a root transform; Unity moves a root to the end of its scene's root
        /// objects.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentValue != null)
            {
                parentValue.Children.Remove(this);
                parentValue.Children.Add(this);
            }
        }

        /// <summary>
        /// Does nothing for a root transform; Unity moves a root to the front of its scene's root
        /// objects.
        /// </summary>
        public void SetAsFirstSibling()
        {
            if (parentValue != null)
            {
                parentValue.Children.Remove(this);
                parentValue.Children.Insert(0, this);
            }
        }

        /// <summary>
        /// Gives 0 for every root transform, while Unity gives the root's index among its scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.Children.IndexOf(this);

        /// <summary>
        /// Does nothing for a root transform; Unity reorders the scene's root objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentValue != null)
            {
                parentValue.Children.Remove(this);
                parentValue.Children.Insert(Mathf.Clamp(index, 0, parentValue.Children.Count), this);
            }
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (var c in t.Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentValue)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Multiplies the local scales component by component and ignores every rotation; Unity
        /// derives lossyScale from the world matrix, so the two differ once a scaled parent is
        /// rotated relative to its child.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var t = parentValue; t != null; t = t.parentValue)
                {
                    s = Vector3.Scale(s, t.localScale);
                }
                return s;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
        {
            localPosition = p;
            localRotation = r;
        }

        public void GetPositionAndRotation(out Vector3 p, out Quaternion r)
        {
            p = position;
            r = rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var t = this;
            while (t != null)
            {
                p = t.localRotation * Vector3.Scale(p, t.localScale) + t.localPosition;
                t = t.parentValue;
            }
            return p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue != null)
            {
                p = parentValue.InverseTransformPoint(p);
            }
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 TransformVector(Vector3 v)
        {
            return TransformPoint(v) - TransformPoint(Vector3.zero);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            return InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        }

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotation * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir != Vector3.zero)
            {
                rotation = Quaternion.LookRotation(dir, worldUp);
            }
        }
    }
}
