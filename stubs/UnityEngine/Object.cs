// Stand-in for the Unity engine (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour): a plain object tree with Unity's destroyed-object null semantics. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get { return _name; } set { _name = value; } }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destroys at once, running OnDestroy inside this call, whereas Unity delays destruction
        /// until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>The host's part (BepInEx keeps its plugin object across scene loads).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.keepOnLoad = true;
        }

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

        public static Object[] FindObjectsOfType(Type type)
        {
            var active = GameObject.all.Where(g => g.activeInHierarchy).ToList();
            if (type.IsAssignableFrom(typeof(GameObject))) return active.Cast<Object>().ToArray();
            return active.SelectMany(g => g.components).Where(type.IsInstanceOfType).Cast<Object>().ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        private bool _activeSelf = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            all.Add(this);
        }

        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag: OnEnable and OnDisable are not called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and, for a MonoBehaviour, calls its Awake as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called; Unity also calls OnEnable here and Start before the first
            // Update, and this stub calls neither.
            if (c is MonoBehaviour mb) mb.Call("Awake");
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }

        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.Where(type.IsInstanceOfType));
            foreach (var child in transform.children) child.gameObject.Collect(type, includeInactive, found);
        }

        /// <summary>
        /// The options are ignored, so a missing receiver stays silent even with RequireReceiver,
        /// where Unity logs an error.
        /// </summary>
        public void SendMessage(string methodName, SendMessageOptions options)
        {
            foreach (var mb in components.OfType<MonoBehaviour>().ToList()) mb.Call(methodName);
        }

        /// <summary>
        /// Matches the plain name only, while Unity's Find also accepts a path with "/".
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal void RemoveComponent(Component c)
        {
            components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour mb) mb.Call("OnDestroy");
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in components.ToList()) RemoveComponent(c);
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren(typeof(T), false).Cast<T>().ToArray();
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a parameterless method by name at any visibility, as Unity's messages do.</summary>
        internal bool Call(string methodName)
        {
            var key = (GetType(), methodName);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null) return false;
            method.Invoke(this, null);
            return true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }
}
