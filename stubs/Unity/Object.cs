// Plain stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject), written from the plug-in's calls; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        // Every live object, for FindObjectsOfType (insertion order kept).
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        readonly int instanceId;
        string objName = "";
        internal bool destroyed;
        internal bool destroyQueued;
        internal bool dontDestroyOnLoad;

        public Object()
        {
            instanceId = ++nextId;
            Live.Add(this);
        }

        public int GetInstanceID() => instanceId;

        public virtual string name
        {
            get => objName;
            set => objName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString() => (destroyed ? "null" : name) + " (" + GetType().FullName + ")";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        internal static bool IsAlive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = IsAlive(a), lb = IsAlive(b);
            if (!la || !lb)
            {
                return !la && !lb;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // Takes effect at the end of the current frame (EngineLoop.Frame), or after t seconds.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.destroyQueued)
            {
                return;
            }
            if (t > 0f)
            {
                EngineLoop.After(t, () => Destroy(obj));
                return;
            }
            obj.destroyQueued = true;
            PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, unlike Unity, which refuses to
        /// destroy assets through DestroyImmediate unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var list = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in list)
                {
                    DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyGameObject();
            }
            else if (obj is Transform tr)
            {
                // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
                // does not allow a Transform to be destroyed and reports an error, leaving the
                // object in place.
                DestroyNow(tr.gameObject);
            }
            else if (obj is Component c)
            {
                c.DestroyComponent();
            }
            else
            {
                obj.MarkDestroyed();
            }
        }

        internal virtual void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target))
            {
                return;
            }
            // This stub marks the root of the hierarchy even when given a child or a child's
            // component, unlike Unity, which applies DontDestroyOnLoad only to root GameObjects or
            // components on them and otherwise logs a warning and does nothing.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                var root = go.transform.root.gameObject;
                root.dontDestroyOnLoad = true;
                root.sceneValue = SceneManager.DontDestroyOnLoadScene;
                foreach (var child in root.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.sceneValue = root.sceneValue;
                }
            }
            else
            {
                target.dontDestroyOnLoad = true;
            }
        }

        // Plain: a new GameObject named "<name>(Clone)" with new components of the same types, fields copied
        // shallowly; children are cloned the same way.
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var clone = Instantiate((Object)original);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go != null && parent != null)
            {
                go.transform.SetParent(parent, worldPositionStays);
            }
            return (T)clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate((Object)original);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go != null)
            {
                go.transform.SetPositionAndRotation(position, rotation);
            }
            return (T)clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = Instantiate(original, position, rotation);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go != null && parent != null)
            {
                go.transform.SetParent(parent, true);
            }
            return clone;
        }

        public static Object Instantiate(Object original)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject go)
            {
                return CloneGameObject(go, null);
            }
            if (original is Component c)
            {
                var cgo = CloneGameObject(c.gameObject, null);
                int index = c.gameObject.components.IndexOf(c);
                return cgo.components[index];
            }
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneGameObject(GameObject src, Transform parent)
        {
            var go = new GameObject(parent == null ? src.name + "(Clone)" : src.name);
            go.activeSelfValue = false;
            go.tag = src.tag;
            go.layer = src.layer;
            var t = go.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
            }
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            var added = new List<Component>();
            foreach (var c in src.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                CopyFields(c, nc);
                nc.Attach(go);
                added.Add(nc);
            }
            foreach (Transform child in src.transform)
            {
                CloneGameObject(child.gameObject, t);
            }
            if (parent == null)
            {
                go.activeSelfValue = src.activeSelf;
                if (go.activeSelfValue)
                {
                    go.RunAwakeEnable();
                }
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> CopyFieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// This copies private fields that lack SerializeField and copies Object references as they
        /// stand, unlike Unity, which skips private fields without SerializeField and points
        /// references to objects inside the cloned hierarchy at their clones.
        /// </summary>
        static void CopyFields(object from, object to)
        {
            var type = from.GetType();
            if (!CopyFieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour))
                    {
                        break;
                    }
                    // [NonSerialized] fields are not copied, as the engine copies serialized state only.
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized));
                }
                fields = list.ToArray();
                CopyFieldCache[type] = fields;
            }
            foreach (var f in fields)
            {
                f.SetValue(to, f.GetValue(from));
            }
        }

        static bool Found(Object o, bool includeInactive)
        {
            if (!IsAlive(o))
            {
                return false;
            }
            if (o is Component c)
            {
                return includeInactive || c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
            }
            if (o is GameObject g)
            {
                return includeInactive || g.activeInHierarchy;
            }
            return true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in Live)
            {
                if (o is T t && Found(o, includeInactive))
                {
                    return t;
                }
            }
            return null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (var o in Live.ToArray())
            {
                if (o is T t && Found(o, includeInactive))
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (var o in Live)
            {
                if (type.IsInstanceOfType(o) && Found(o, includeInactive))
                {
                    return o;
                }
            }
            return null;
        }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            Live.ToArray().Where(o => type.IsInstanceOfType(o) && Found(o, includeInactive)).ToArray();
    }

    public class GameObject : Object
    {
        // Every live GameObject, for Find and the frame loop.
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal Scene sceneValue;
        Transform transformValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = SceneManager.GetActiveScene();
            All.Add(this);
            transformValue = new Transform();
            transformValue.Attach(this);
            foreach (var t in components ?? Type.EmptyTypes)
            {
                AddComponent(t);
            }
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Scene scene => sceneValue;
        public bool activeSelf => activeSelfValue;
        public bool isStatic { get; set; }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed)
                {
                    return false;
                }
                for (var t = transformValue; (object)t != null; t = t.parentValue)
                {
                    if (!t.owner.activeSelfValue)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (value == activeSelfValue || destroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            bool nowActive = activeInHierarchy;
            if (!wasActive && nowActive)
            {
                RunAwakeEnable();
            }
            else if (wasActive && !nowActive)
            {
                RunDisable();
            }
        }

        // Awake (once) then OnEnable for this object and its active children, as on activation.
        internal void RunAwakeEnable()
        {
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    mb.Activate();
                }
            }
            foreach (Transform child in transformValue)
            {
                if (child.gameObject.activeSelfValue)
                {
                    child.gameObject.RunAwakeEnable();
                }
            }
        }

        internal void RunDisable()
        {
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.Deactivate();
                }
            }
            foreach (Transform child in transformValue)
            {
                if (child.gameObject.activeSelfValue)
                {
                    child.gameObject.RunDisable();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transformValue;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Activate();
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in components)
            {
                if (c.GetType().Name == type && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || o);
        }

        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return null;
            }
            var c = GetComponent(type);
            if (c != null)
            {
                return c;
            }
            foreach (Transform child in transformValue)
            {
                c = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectChildren(list, includeInactive);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectChildren(results, includeInactive);
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectChildren(list, includeInactive);
            return list.Where(type.IsInstanceOfType).ToArray();
        }

        void CollectChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                }
            }
            foreach (Transform child in transformValue)
            {
                child.gameObject.CollectChildren(list, includeInactive);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = transformValue; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var c = t.gameObject.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transformValue; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    list.AddRange(t.gameObject.GetComponents<T>());
                }
            }
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.Contains("/"))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var go in All)
                {
                    if (go.transform.parent == null && go.name == parts[0] && go.activeInHierarchy)
                    {
                        var t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts.Skip(1)));
                        if (t != null && t.gameObject.activeInHierarchy)
                        {
                            return t.gameObject;
                        }
                    }
                }
                return null;
            }
            foreach (var go in All)
            {
                if (go.name == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => All.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        internal void DestroyGameObject()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transformValue.Children.ToArray())
            {
                child.gameObject.DestroyGameObject();
            }
            if (activeInHierarchy)
            {
                RunDisable();
            }
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.RunDestroyMessage();
                }
            }
            foreach (var c in components.ToArray())
            {
                c.MarkDestroyed();
            }
            transformValue.SetParent(null, false);
            All.Remove(this);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        internal void Attach(GameObject go)
        {
            owner = go;
            go.components.Add(this);
            if (this is MonoBehaviour mb)
            {
                MonoBehaviour.Register(mb);
            }
        }

        internal void DestroyComponent()
        {
            if (destroyed)
            {
                return;
            }
            if (this is MonoBehaviour mb)
            {
                if (owner.activeInHierarchy)
                {
                    mb.Deactivate();
                }
                mb.RunDestroyMessage();
            }
            MarkDestroyed();
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            owner?.components.Remove(this);
            if (this is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
        }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner?.name ?? "";
            set
            {
                if (owner != null)
                {
                    owner.name = value;
                }
            }
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => owner.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => owner.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue)
                {
                    return;
                }
                enabledValue = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        mb.Activate();
                    }
                    else
                    {
                        mb.DisableOnly();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && (object)owner != null && owner.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.Messages.Get(type, "Awake")?.Invoke(so, null);
            MonoBehaviour.Messages.Get(type, "OnEnable")?.Invoke(so, null);
            return so;
        }
    }

    // Per-type cache of message methods (Awake, Update...), found by name like the engine does.
    internal sealed class MethodCache
    {
        readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public MethodInfo Get(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m))
            {
                return m;
            }
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
                if (m != null)
                {
                    break;
                }
            }
            cache[(type, name)] = m;
            return m;
        }
    }
}
