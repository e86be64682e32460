// Stand-in for the engine's object model (Object, GameObject, Component, MonoBehaviour, ScriptableObject): only what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;
        string _name;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>False for null and for destroyed objects, as in the engine.</summary>
        public static implicit operator bool(Object o)
        {
            return !(o is null) && !o._destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other is null && !this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Takes effect at the end of the current frame, or t seconds later.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj) Engine.PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
        }

        /// <summary>A live, active copy of the tree; Awake and OnEnable run once the whole copy stands.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // Unity's copy takes the serialized fields by value, including [SerializeField]
            // private ones. Engine.Copy here takes only public fields. Engine objects, arrays,
            // List<> and structs in them are rebuilt, but any other class reference stays shared
            // with the original.
            GameObject copy = Engine.Copy(original);
            copy.SetActive(original.activeSelf);
            return copy;
        }

        /// <summary>Keeps the object through scene loads, as the loader does for its own object.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            go.transform.root._scene = SceneManager.DontDestroyScene;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject. This stub only constructs it.
        /// Its new() constraint is also one that Unity's CreateInstance does not have.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal Scene _scene;

        public GameObject(string name)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            Engine.Objects.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is accepted here. Unity allows only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject._scene;

        /// <summary>A live, active object by name.</summary>
        public static GameObject Find(string name)
        {
            return Engine.Objects.Find(go => go && go.activeInHierarchy && go.name == name);
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && c) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            return transform.GetComponentInChildren<T>();
        }

        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second component of a type marked
        /// with it is simply added. Unity refuses to add it.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            c._order = Engine.NextOrder++;
            _components.Add(c);
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--)
                transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component c in _components.ToArray())
                c.DestroyNow();
            transform.SetParent(null, false);
            _destroyed = true;
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal int _order;
        internal bool _awake, _started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            Transform t = transform;
            var stack = new Stack<Transform>();
            stack.Push(t);
            while (stack.Count > 0)
            {
                Transform cur = stack.Pop();
                if (cur != t && !cur.gameObject.activeSelf) continue;
                T found = cur.gameObject.GetComponent<T>();
                if (found != null) return found;
                for (int i = cur.childCount - 1; i >= 0; i--) stack.Push(cur.GetChild(i));
            }
            return default(T);
        }

        /// <summary>
        /// This walk also searches inactive GameObjects on the way up. Unity's default
        /// GetComponentInParent returns components only from active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (_awake && gameObject.activeInHierarchy) Engine.Send(this, "OnDisable");
            if (_awake) Engine.Send(this, "OnDestroy");
            _destroyed = true;
            gameObject._components.Remove(this);
        }
    }

    /// <summary>
    /// This Behaviour has no enabled flag, so a component cannot be switched off apart from its
    /// GameObject. In Unity, disabling a Behaviour sends it OnDisable and stops its Update calls.
    /// </summary>
    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    /// <summary>The stand-in's own bookkeeping: live objects, messages, copies and destroys.</summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();
        internal static int NextOrder;
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> _execOrder = new Dictionary<Type, int>();

        /// <summary>The holder of prefabs: inactive and in no scene, so nothing below it gets a message.</summary>
        internal static readonly GameObject PrefabHolder = MakeHolder();

        static GameObject MakeHolder()
        {
            var holder = new GameObject("PrefabHolder");
            holder._activeSelf = false;
            holder._scene = default(Scene);
            Objects.Remove(holder);
            return holder;
        }

        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!_messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = m;
            }
            if (m == null || !(c is MonoBehaviour)) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal static void Wake(Component c)
        {
            if (!c._awake)
            {
                c._awake = true;
                Send(c, "Awake");
            }
            if (c) Send(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in Tree(go))
            {
                if (!c || c.gameObject.activeInHierarchy != nowActive) continue;
                if (nowActive) Wake(c);
                else if (c._awake) Send(c, "OnDisable");
            }
        }

        static List<Component> Tree(GameObject go)
        {
            var list = new List<Component>(go._components);
            for (int i = 0; i < go.transform.childCount; i++)
                list.AddRange(Tree(go.transform.GetChild(i).gameObject));
            return list;
        }

        static int ExecOrder(Type t)
        {
            if (!_execOrder.TryGetValue(t, out int order))
                _execOrder[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        /// <summary>Live, active components in execution order, then creation order.</summary>
        internal static List<Component> Live()
        {
            var list = new List<Component>();
            foreach (GameObject go in Objects.ToArray())
                if (go && go.activeInHierarchy)
                    list.AddRange(go._components);
            list.Sort((a, b) => a == b ? 0 : ExecOrder(a.GetType()) != ExecOrder(b.GetType())
                ? ExecOrder(a.GetType()).CompareTo(ExecOrder(b.GetType()))
                : a._order.CompareTo(b._order));
            return list;
        }

        internal static void Broadcast(string message)
        {
            foreach (Component c in Live())
            {
                if (c._started || !c) continue;
                c._started = true;
                Send(c, "Start");
            }
            foreach (Component c in Live())
                if (c._started && c.gameObject.activeInHierarchy) Send(c, message);
        }

        internal static void RunDestroys()
        {
            foreach (var pending in PendingDestroys.ToArray())
            {
                if (pending.Value > Time.time) continue;
                PendingDestroys.Remove(pending);
                if (pending.Key) pending.Key.DestroyNow();
            }
        }

        /// <summary>Copies the tree with fresh components, their public fields copied and re-pointed into the copy; the root is left inactive.</summary>
        internal static GameObject Copy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(original, null, map);
            root._activeSelf = false;
            foreach (var pair in map)
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(pair.Value, Remap(f.GetValue(from), map));
            }
            return root;
        }

        static GameObject CopyTree(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(from.name) { layer = from.layer };
            go._activeSelf = parent != null ? from._activeSelf : false;
            map[from] = go;
            map[from.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = from.transform.localPosition;
            go.transform.localRotation = from.transform.localRotation;
            go.transform.localScale = from.transform.localScale;
            foreach (Component c in from._components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            for (int i = 0; i < from.transform.childCount; i++)
                CopyTree(from.transform.GetChild(i).gameObject, go.transform, map);
            return go;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            Type t = value?.GetType();
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (t != null && t.IsValueType && !t.IsPrimitive && !t.IsEnum)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    f.SetValue(value, Remap(f.GetValue(value), map));
            }
            return value;
        }
    }
}
