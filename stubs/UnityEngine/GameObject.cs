// Stand-in for the Unity engine (UnityEngine): GameObject, a named node holding a Transform and
// components, with activation and SendMessage.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool isPrefab;
        internal bool dying;
        private readonly Transform mTransform;

        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            mTransform = new Transform();
            mTransform.go = this;
            components.Add(mTransform);
            Host.objects.Add(this);
        }

        public Transform transform
        {
            get { return mTransform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!active || isPrefab || destroyed)
                {
                    return false;
                }
                Transform p = mTransform.parentRaw;
                return ReferenceEquals(p, null) || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy)
            {
                Host.ActivationChanged(this, !was);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                Host.Added(mb);
            }
            return c;
        }

        // Calls the method of that name (with no parameter or one) on every script of this object.
        public void SendMessage(string methodName, object value = null)
        {
            // A message that no script answers passes silently here. Unity requires a receiver by
            // default and logs an error.
            foreach (Component c in components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null)
                {
                    continue;
                }
                MethodInfo m = Host.FindMethod(mb.GetType(), methodName);
                if (m != null)
                {
                    Host.Invoke(mb, m, value);
                }
            }
        }
    }
}
