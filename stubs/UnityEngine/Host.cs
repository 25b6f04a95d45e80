// Stand-in for the Unity engine (UnityEngine): the host's side of the engine. The example and the
// tests register scene builders, load scenes and run frames here; the life cycle (Awake, OnEnable,
// Start, Update, OnDisable, OnDestroy), coroutines, Destroy and Instantiate are run as the engine
// runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> pending = new List<MonoBehaviour>();
        private static readonly List<Object> doomed = new List<Object>();
        private static readonly List<Action> later = new List<Action>();
        private static int deferDepth;
        private static bool inStep;
        private static int frame;
        private static double time;
        internal static string pendingLevel;

        public static string SceneName { get; private set; }

        public static bool QuitRequested { get; set; }

        public static void RegisterScene(string name, Action build)
        {
            scenes[name] = build;
        }

        // Destroys the current scene's objects, runs the builder with Awake/OnEnable held back, then
        // calls them for the built objects that are active, in creation order.
        public static void LoadScene(string name)
        {
            Action build;
            if (!scenes.TryGetValue(name, out build))
            {
                throw new ArgumentException("No scene registered as " + name);
            }
            pendingLevel = null;
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.isPrefab && ReferenceEquals(go.transform.parentRaw, null))
                {
                    DestroyNow(go);
                }
            }
            doomed.Clear();
            Compact();
            SceneName = name;
            deferDepth++;
            try
            {
                build();
            }
            finally
            {
                deferDepth--;
            }
            FlushPending();
        }

        // One frame: Start for new scripts, Update, coroutines, end-of-frame coroutines, the
        // Destroy calls made during the frame, then a scene change asked by Application.LoadLevel.
        public static void Step(float deltaTime)
        {
            frame++;
            time += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time = (float)time;
            Input.BeginFrame();
            inStep = true;
            try
            {
                Action[] due = later.ToArray();
                later.Clear();
                foreach (Action a in due)
                {
                    a();
                }
                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (!b.started && b.awakened && b.enabled && b.gameObject.activeInHierarchy)
                    {
                        b.started = true;
                        // A Start declared to return IEnumerator hands its enumerator back through
                        // Invoke, where it is dropped unmoved, so that Start's body never runs;
                        // Unity instead runs such a Start as a coroutine.
                        Call(b, "Start");
                    }
                }
                // Only Update is sent in each frame: this Step sends no LateUpdate or FixedUpdate,
                // unlike Unity, which calls both as part of its frame loop.
                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (b.started && b.enabled && b.gameObject.activeInHierarchy)
                    {
                        Call(b, "Update");
                    }
                }
                foreach (Coroutine c in coroutines.ToArray())
                {
                    if (!c.done && !c.endOfFrame && frame > c.frame && time + 1e-6 >= c.resumeAt)
                    {
                        Resume(c);
                    }
                }
                foreach (Coroutine c in coroutines.ToArray())
                {
                    if (!c.done && c.endOfFrame)
                    {
                        c.endOfFrame = false;
                        Resume(c);
                    }
                }
                for (int i = 0; i < doomed.Count; i++)
                {
                    DestroyNow(doomed[i]);
                }
                doomed.Clear();
            }
            finally
            {
                inStep = false;
                Input.EndFrame();
            }
            Compact();
            if (pendingLevel != null)
            {
                string level = pendingLevel;
                pendingLevel = null;
                if (scenes.ContainsKey(level))
                {
                    LoadScene(level);
                }
                else
                {
                    Debug.LogError("Scene '" + level + "' couldn't be loaded: it is not registered");
                }
            }
        }

        // For the other stand-ins: runs a at the start of the next frame, as an answer that a real
        // service gives later (the Facebook log-in dialog).
        internal static void Later(Action a)
        {
            later.Add(a);
        }

        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        // Takes go and its children out of the scene: no life cycle, not found, not destroyed by a
        // scene change. Instantiate of it makes scene objects.
        public static GameObject MakePrefab(GameObject go)
        {
            Transform t = go.transform;
            if (!ReferenceEquals(t.parentRaw, null))
            {
                t.parentRaw.children.Remove(t);
                t.parentRaw = null;
            }
            SetPrefab(go, true);
            return go;
        }

        // For tests: destroys every object (prefabs too), clears time, coroutines, pending loads,
        // key presses, QuitRequested, the loaded PlayerPrefs (read again from the working folder),
        // UICamera.hoveredObject and the Localization language. Registered scenes stay.
        public static void Reset()
        {
            inStep = false;
            deferDepth = 0;
            foreach (GameObject go in objects.ToArray())
            {
                if (ReferenceEquals(go.transform.parentRaw, null))
                {
                    DestroyNow(go);
                }
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pending.Clear();
            doomed.Clear();
            later.Clear();
            frame = 0;
            time = 0;
            Time.deltaTime = 0f;
            Time.time = 0f;
            pendingLevel = null;
            SceneName = null;
            QuitRequested = false;
            Input.Clear();
            PlayerPrefs.Forget();
            UICamera.hoveredObject = null;
            Localization.ResetLanguage();
        }

        internal static void SetPrefab(GameObject go, bool prefab)
        {
            go.isPrefab = prefab;
            foreach (Transform child in go.transform.children)
            {
                SetPrefab(child.gameObject, prefab);
            }
        }

        // ---- life cycle ----

        internal static void Added(MonoBehaviour b)
        {
            behaviours.Add(b);
            if (deferDepth > 0)
            {
                pending.Add(b);
            }
            else if (b.gameObject.activeInHierarchy)
            {
                Activate(b);
            }
        }

        // Awake/OnEnable for the held-back scripts of active objects, objects in creation order.
        private static void FlushPending()
        {
            if (deferDepth > 0)
            {
                return;
            }
            while (pending.Count > 0)
            {
                HashSet<MonoBehaviour> held = new HashSet<MonoBehaviour>(pending, ReferenceEqualityComparer.Instance);
                pending.Clear();
                foreach (GameObject go in objects.ToArray())
                {
                    foreach (Component c in go.components.ToArray())
                    {
                        MonoBehaviour b = c as MonoBehaviour;
                        if (b != null && held.Contains(b) && go.activeInHierarchy)
                        {
                            Activate(b);
                        }
                    }
                }
            }
        }

        private static void Activate(MonoBehaviour b)
        {
            if (!b.awakened)
            {
                b.awakened = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.enableCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enableCalled = true;
                Call(b, "OnEnable");
            }
        }

        private static void Deactivate(MonoBehaviour b)
        {
            if (b.enableCalled)
            {
                b.enableCalled = false;
                Call(b, "OnDisable");
            }
            StopCoroutines(b, null);
        }

        // go's activeInHierarchy became nowActive: its scripts and those of its self-active
        // descendants are enabled or disabled, parents first.
        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            if (deferDepth > 0)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b == null || b.destroyed || go.activeInHierarchy != nowActive)
                {
                    continue;
                }
                if (nowActive)
                {
                    Activate(b);
                }
                else
                {
                    Deactivate(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    ActivationChanged(child.gameObject, nowActive);
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (deferDepth > 0 || !b.awakened || !b.gameObject.activeInHierarchy)
            {
                return;
            }
            if (b.enabled && !b.enableCalled)
            {
                b.enableCalled = true;
                Call(b, "OnEnable");
            }
            else if (!b.enabled && b.enableCalled)
            {
                b.enableCalled = false;
                Call(b, "OnDisable");
            }
        }

        // ---- messages ----

        // The method of that name with at most one parameter, declared on the type or a base type,
        // whatever its access; the most derived declaration (virtual calls reach overrides).
        internal static MethodInfo FindMethod(Type type, string name)
        {
            MethodInfo found;
            if (methods.TryGetValue((type, name), out found))
            {
                return found;
            }
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                    {
                        found = m;
                        break;
                    }
                }
            }
            methods[(type, name)] = found;
            return found;
        }

        private static void Call(MonoBehaviour b, string name)
        {
            MethodInfo m = FindMethod(b.GetType(), name);
            if (m != null)
            {
                Invoke(b, m, null);
            }
        }

        // Calls m, passing arg when it takes a parameter; an exception is logged, as the engine does.
        internal static object Invoke(object target, MethodInfo m, object arg)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] args = null;
            if (ps.Length == 1)
            {
                Type pt = ps[0].ParameterType;
                args = new object[] { arg ?? (pt.IsValueType ? Activator.CreateInstance(pt) : null) };
            }
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
            catch (ArgumentException e)
            {
                Debug.LogError(e);
            }
            return null;
        }

        // ---- coroutines ----

        internal static bool CanStartCoroutine(MonoBehaviour b)
        {
            if (b.gameObject.activeInHierarchy)
            {
                return true;
            }
            Debug.LogError("Coroutine couldn't be started because the game object '" + b.gameObject.name + "' is inactive!");
            return false;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator routine, string methodName)
        {
            if (routine == null || !CanStartCoroutine(b))
            {
                return null;
            }
            Coroutine c = new Coroutine(b, routine, methodName);
            coroutines.Add(c);
            Resume(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour b, string methodName)
        {
            foreach (Coroutine c in coroutines)
            {
                if (ReferenceEquals(c.owner, b) && (methodName == null || c.methodName == methodName))
                {
                    c.done = true;
                }
            }
        }

        private static void Resume(Coroutine c)
        {
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                more = false;
            }
            if (c.done)
            {
                return;
            }
            if (!more)
            {
                c.done = true;
                return;
            }
            object y = c.routine.Current;
            WaitForSeconds wait = y as WaitForSeconds;
            c.frame = frame;
            c.endOfFrame = y is WaitForEndOfFrame;
            // Any yielded value other than WaitForSeconds or WaitForEndOfFrame, a Coroutine or a
            // nested IEnumerator included, only waits until the next frame here, whereas Unity
            // holds the outer coroutine until a yielded Coroutine has finished.
            c.resumeAt = wait != null ? time + wait.seconds : 0;
        }

        // ---- destroy ----

        internal static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            // Outside Step, for example in a scene builder or in test code, the object is
            // destroyed at once, with OnDisable and OnDestroy run before Destroy returns; Unity
            // always delays the actual destruction until after the current Update loop.
            if (!inStep)
            {
                DestroyNow(obj);
                return;
            }
            foreach (Object o in doomed)
            {
                if (ReferenceEquals(o, obj))
                {
                    return;
                }
            }
            doomed.Add(obj);
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.dying = true;
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            GameObject go = obj as GameObject;
            Component comp = obj as Component;
            if (go != null)
            {
                List<GameObject> tree = new List<GameObject>();
                CollectTree(go, tree);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour b)
                        {
                            Deactivate(b);
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour b && b.awakened && !b.destroyed)
                        {
                            Call(b, "OnDestroy");
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    g.destroyed = true;
                    foreach (Component c in g.components)
                    {
                        c.destroyed = true;
                    }
                }
                Transform t = go.transform;
                if (!ReferenceEquals(t.parentRaw, null))
                {
                    t.parentRaw.children.Remove(t);
                    t.parentRaw = null;
                }
            }
            else if (comp != null)
            {
                if (comp is Transform)
                {
                    Debug.LogError("Destroying the Transform of a GameObject is not allowed");
                    return;
                }
                if (comp is MonoBehaviour b)
                {
                    Deactivate(b);
                    if (b.awakened)
                    {
                        Call(b, "OnDestroy");
                    }
                }
                comp.gameObject.components.Remove(comp);
                comp.destroyed = true;
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.children)
            {
                CollectTree(child.gameObject, tree);
            }
        }

        private static void Compact()
        {
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        // All scripts of the scene (inactive ones too), e.g. for toggle groups.
        internal static List<T> SceneBehaviours<T>() where T : MonoBehaviour
        {
            List<T> found = new List<T>();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b is T t && !b.destroyed && !b.gameObject.isPrefab)
                {
                    found.Add(t);
                }
            }
            return found;
        }

        // ---- instantiate ----

        internal static Object Instantiate(Object original, Transform parent)
        {
            Component sourceComponent = original as Component;
            GameObject source = sourceComponent != null ? sourceComponent.gameObject : original as GameObject;
            if (ReferenceEquals(source, null) || original.destroyed)
            {
                throw new ArgumentException("Instantiate takes a live GameObject or Component");
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> copied = new List<Component>();
            GameObject copy;
            deferDepth++;
            try
            {
                copy = CloneTree(source, map, copied);
                copy.name = source.name + "(Clone)";
                foreach (Component c in copied)
                {
                    CopyFields(c, (Component)map[c], map);
                }
                if (!ReferenceEquals(parent, null))
                {
                    copy.transform.parent = parent;
                }
            }
            finally
            {
                deferDepth--;
            }
            FlushPending();
            return sourceComponent != null ? map[sourceComponent] : copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> copied)
        {
            GameObject g = new GameObject(source.name);
            g.tag = source.tag;
            g.layer = source.layer;
            g.active = source.active;
            Transform st = source.transform;
            Transform gt = g.transform;
            gt.localPosition = st.localPosition;
            gt.localRotation = st.localRotation;
            gt.localScale = st.localScale;
            map[source] = g;
            map[st] = gt;
            foreach (Component c in source.components.ToArray())
            {
                if (c is Transform)
                {
                    continue;
                }
                Component n = g.AddComponent(c.GetType());
                if (c is Behaviour b)
                {
                    ((Behaviour)n).mEnabled = b.mEnabled;
                }
                map[c] = n;
                copied.Add(c);
            }
            foreach (Transform child in st.children.ToArray())
            {
                CloneTree(child.gameObject, map, copied).transform.parent = gt;
            }
            return g;
        }

        // Serialized fields as the engine copies them: public or [SerializeField], not readonly,
        // const, static or delegates, declared below the engine's own base classes.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            Type type = from.GetType();
            FieldInfo[] fields;
            if (!serialized.TryGetValue(type, out fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType))
                        {
                            continue;
                        }
                        // Public fields marked [NonSerialized] pass this test and are copied into
                        // the clone, whereas Unity does not serialize them, so in a Unity clone
                        // they keep the values set by the field initializers.
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                serialized[type] = fields;
            }
            foreach (FieldInfo f in fields)
            {
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            Object o = value as Object;
            if (!ReferenceEquals(o, null))
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map));
                }
                return list;
            }
            // Other values are returned as they are, so a plain class or a Dictionary in a field
            // ends up as the same instance in both the original and the clone. Unity instead
            // copies fields of [Serializable] classes by value and does not copy a Dictionary at
            // all.
            return value;
        }
    }
}
