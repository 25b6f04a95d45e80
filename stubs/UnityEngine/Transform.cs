// Stand-in for the Unity engine (UnityEngine): Transform, local position/rotation/scale and the
// parent/child tree. Only local values exist; setting parent keeps them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentRaw; }
            set
            {
                if (ReferenceEquals(value, parentRaw))
                {
                    return;
                }
                GameObject g = gameObject;
                bool was = g.activeInHierarchy;
                if (!ReferenceEquals(parentRaw, null))
                {
                    parentRaw.children.Remove(this);
                }
                parentRaw = value;
                if (!ReferenceEquals(value, null))
                {
                    value.children.Add(this);
                    if (value.gameObject.isPrefab != g.isPrefab)
                    {
                        Host.SetPrefab(g, value.gameObject.isPrefab);
                    }
                }
                if (was != g.activeInHierarchy)
                {
                    Host.ActivationChanged(g, !was);
                }
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            // In this stub an index out of range throws ArgumentOutOfRangeException from the list,
            // whereas Unity throws a UnityException.
            return children[index];
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }
    }
}
