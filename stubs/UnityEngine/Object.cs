// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, MonoBehaviour, Transform):
// hierarchy, components, Instantiate with deep clone, Destroy, and the message lifecycle driven by EngineLoop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Clone(original, null, true);
            Transform t = (copy as GameObject).transform;
            t.position = position;
            t.rotation = rotation;
            EngineLoop.AwakeTree(t.gameObject);
            return copy;
        }

        private static Object Clone(Object original, Transform parent, bool deferAwake = false)
        {
            if (original is Material m) return new Material(m) { name = m.name + "(Clone)" };
            // Only GameObjects and Materials can be cloned here. Unity also accepts a Component
            // and returns the matching component on the copy, but this cast throws for one.
            GameObject copy = GameObject.CloneTree((GameObject)original, parent);
            copy.name = original.name + "(Clone)";
            if (!deferAwake) EngineLoop.AwakeTree(copy);
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) EngineLoop.s_destroys.Add((obj, EngineLoop.s_time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                go.DestroyTree();
            }
            else if (obj is Component c)
            {
                c.gameObject.m_components.Remove(c);
                c.Kill();
            }
            else obj.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            EngineLoop.s_objects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating only awakens components that have not yet been awoken, and no OnEnable or
        /// OnDisable is ever sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            EngineLoop.AwakeTree(this);
        }

        private Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            EngineLoop.AwakeTree(this);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children.ToList()) Collect(child.gameObject, found, includeInactive);
        }

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.m_children.ToList().SelectMany(c => c.gameObject.Tree()));

        internal void DestroyTree()
        {
            foreach (GameObject go in Tree().ToList())
            {
                foreach (Component c in go.m_components.ToList()) c.Kill();
                go.m_destroyed = true;
                EngineLoop.s_objects.Remove(go);
            }
        }

        /// <summary>
        /// Copies a hierarchy: objects, components and their serialized fields (public ones, and all of the engine's
        /// own components), with references inside the hierarchy pointed at the copies. Private runtime state starts fresh.
        /// </summary>
        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            EngineLoop.s_holdAwake++;
            GameObject copy = CopyNode(source, map);
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            {
                for (Type t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Non-public fields of game and mod types keep their defaults even when
                        // marked SerializeField, which Unity would copy.
                        if (!f.IsPublic && t.Assembly != typeof(Component).Assembly) continue;
                        object value = f.GetValue(pair.Key);
                        if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                        // References to objects outside the hierarchy, and any List or array held
                        // in a public field, end up shared by the original and the copy. Unity
                        // gives the copy its own serialized lists and arrays.
                        f.SetValue(pair.Value, value);
                    }
                }
            }
            copy.transform.SetParent(parent, false);
            EngineLoop.s_holdAwake--;
            return copy;
        }

        private static GameObject CopyNode(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.m_active = source.m_active;
            copy.transform.CopyLocal(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.m_components.Skip(1))
            {
                map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            }
            foreach (Transform child in source.transform.m_children)
            {
                CopyNode(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Kill()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (m_awoken) EngineLoop.Send(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends no OnEnable or OnDisable here as Unity does. It only gates Start,
        /// Update and LateUpdate.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_parent;
        private Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition);
            set => localPosition = m_parent == null ? value : Vector3.Scale(Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position), m_parent.lossyScale.Reciprocal());
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        internal void CopyLocal(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            EngineLoop.AwakeTree(gameObject);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current?.m_children.FirstOrDefault(c => c.name == part);
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// The rect is centred and sized by sizeDelta alone. That matches Unity only with a centred
        /// pivot and anchors at one point, because Unity also takes pivot and anchors into account.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    /// <summary>
    /// Stand-in-only frame driver (no Unity counterpart): one Step is one frame of Start, Update,
    /// LateUpdate and the Destroys that are due.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        internal static float s_time;
        internal static int s_holdAwake;
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every live GameObject, for hosts and tests that look at the scene.</summary>
        public static IEnumerable<GameObject> Objects => s_objects.ToList();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            s_time += deltaTime;
            List<MonoBehaviour> live = s_objects.ToList().SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.m_started && Runs(b)))
            {
                b.m_started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in live) if (b.m_started && Runs(b)) Send(b, "Update");
            foreach (MonoBehaviour b in live) if (b.m_started && Runs(b)) Send(b, "LateUpdate");
            foreach (var due in s_destroys.Where(d => d.at <= s_time + 1e-4f).ToList())
            {
                s_destroys.Remove(due);
                Object.DestroyImmediate(due.obj);
            }
        }

        private static bool Runs(MonoBehaviour b) => b && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void AwakeTree(GameObject root)
        {
            if (s_holdAwake > 0 || !root.activeInHierarchy) return;
            foreach (GameObject go in root.Tree().Where(g => g.activeInHierarchy))
            {
                foreach (Component c in go.m_components.ToList().Where(c => !c.m_awoken))
                {
                    c.m_awoken = true;
                    Send(c, "Awake");
                }
            }
        }

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Exception] {type.Name}.{message}: {e.InnerException}");
            }
        }
    }
}
