// Stand-in for Unity's UnityEngine.Object, GameObject, Component, Transform, Behaviour and MonoBehaviour (with Unity's null semantics).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model, including its fake-null equality for destroyed objects. A
    /// GameObject holds its components with its Transform always first, registers with EngineLoop
    /// so it can be found and updated, and belongs to a Scene. Instantiate clones a whole hierarchy
    /// and repoints references inside it to the copies. Destroying runs OnDestroy and unregisters
    /// the object at once.
    /// </summary>
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Copies this object for Instantiate; a GameObject copies its components and children.</summary>
        protected internal virtual Object CloneObject()
        {
            // Every field is copied shallowly, so a collection field is shared by the original and
            // the copy, unlike Unity, which copies only serialized fields into new objects.
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static Object Instantiate(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = original is Component c ? ((GameObject)c.gameObject.CloneObject()).GetComponent(c.GetType()) : original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        /// <summary>
        /// Destroys at once, unlike Unity, which delays destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            // Destroying a Transform destroys its whole GameObject here, unlike Unity, which
            // refuses with an error.
            if (o is Transform tr) o = tr.gameObject;
            o.OnDestroyed();
        }
        internal virtual void OnDestroyed() { destroyed = true; }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // The root of any object is moved here, unlike Unity, which only accepts root objects
            // or components on them.
            if (go != null) go.transform.root.gameObject.SetScene(SceneManager.persistent);
        }

        public static Object[] FindObjectsOfType(Type type) => EngineLoop.Live().Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Live().OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => EngineLoop.Live().OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        internal Scene sceneOf;

        public GameObject(string name)
        {
            this.name = name;
            sceneOf = SceneManager.GetActiveScene();
            AddComponent(typeof(Transform));
            EngineLoop.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public Scene scene => sceneOf;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && sceneOf.IsValid() && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            selfActive = value;
            if (value) EngineLoop.Awaken(this);
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled && !before.Contains(b)) EngineLoop.Send(b, "OnEnable");
            foreach (var b in before) if (!b.isActiveAndEnabled) { b.StopAllCoroutines(); EngineLoop.Send(b, "OnDisable"); }
        }

        internal IEnumerable<MonoBehaviour> Behaviours() => GetComponentsInChildren<MonoBehaviour>(true);
        internal void SetScene(Scene s) { sceneOf = s; foreach (Transform c in transform) c.gameObject.SetScene(s); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineLoop.Awaken(mb);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();

        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            found.AddRange(GetComponents(type));
            foreach (Transform child in transform) child.gameObject.Collect(type, includeInactive, found);
        }
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

        protected internal override Object CloneObject()
        {
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(map, null);
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (root.activeInHierarchy) EngineLoop.Awaken(root);
            return root;
        }
        private GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name);
            copy.sceneOf = SceneManager.GetActiveScene();
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            if (parent != null) copy.transform.SetParent(parent);
            copy.selfActive = false;
            foreach (var c in components.Skip(1))
            {
                if (!c) continue;
                var clone = (Component)c.CloneObject();
                clone.gameObject = copy;
                if (clone is MonoBehaviour mb) mb.ResetEngineState();
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.Children()) child.gameObject.CloneTree(map, copy.transform);
            copy.selfActive = selfActive;
            return copy;
        }
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children()) child.gameObject.OnDestroyed();
            foreach (var b in Behaviours().ToList()) { b.StopAllCoroutines(); if (b.awoken) EngineLoop.Send(b, "OnDestroy"); }
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            EngineLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void OnDestroyed()
        {
            if (this is Transform || gameObject == null) { base.OnDestroyed(); return; }
            if (this is MonoBehaviour b && !destroyed) { b.StopAllCoroutines(); if (b.awoken) EngineLoop.Send(b, "OnDestroy"); }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentOf;
        private readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Positions are world values kept on each object, so moving a parent does not move its
        /// children, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward { get => rotation * Vector3.forward; }
        public Transform parent { get => parentOf; }
        public Transform root => parentOf == null ? this : parentOf.root;
        public void SetParent(Transform p)
        {
            parentOf?.children.Remove(this);
            parentOf = p;
            p?.children.Add(this);
            if (p != null && !p.gameObject.scene.Equals(gameObject.scene)) gameObject.SetScene(p.gameObject.scene);
        }
        internal List<Transform> Children() => children.ToList();
        public IEnumerator GetEnumerator() => Children().GetEnumerator();
    }

    public class Behaviour : Component
    {
        private bool enabledOf = true;
        public bool enabled
        {
            get => enabledOf;
            set
            {
                if (enabledOf == value) return;
                bool was = isActiveAndEnabled;
                enabledOf = value;
                if (this is MonoBehaviour mb)
                {
                    if (!was && isActiveAndEnabled) { EngineLoop.Awaken(mb); EngineLoop.Send(mb, "OnEnable"); }
                    else if (was && !isActiveAndEnabled) { mb.StopAllCoroutines(); EngineLoop.Send(mb, "OnDisable"); }
                }
            }
        }
        public bool isActiveAndEnabled => enabledOf && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();
        internal void ResetEngineState() { awoken = started = false; coroutines = new List<Coroutine>(); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine starts even on an inactive object here, unlike Unity, which refuses with
            // an error.
            var co = new Coroutine();
            co.stack.Push(routine);
            coroutines.Add(co);
            EngineLoop.Step(this, co);
            return co;
        }
        public void StopAllCoroutines() { foreach (var co in coroutines) co.done = true; coroutines.Clear(); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, whereas Unity also sends Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static int nextHandle = 2;
        internal static Scene persistent = new Scene { handle = 1, name = "DontDestroyOnLoad" };
        private static Scene active = new Scene { handle = nextHandle++, name = "Main" };
        public static Scene GetActiveScene() => active;

        /// <summary>Unloads the active scene, destroying every object in it, and starts an empty one with the given name.</summary>
        public static void LoadScene(string name)
        {
            // Objects are destroyed and the scene is switched at once, unlike Unity, where
            // LoadScene completes on the next frame.
            foreach (var go in EngineLoop.Roots().Where(g => g.scene.Equals(active)).ToList()) Object.DestroyImmediate(go);
            active = new Scene { handle = nextHandle++, name = name };
        }
    }
}
