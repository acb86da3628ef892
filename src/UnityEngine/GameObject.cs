using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // ==================== GameObject ================================================================
    // A named holder of components. It always has a Transform as its first component; Runtime drives
    // the lifecycle of the rest.
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        // Only a root's scene counts; see scene.
        internal Scene _scene;

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name)
        {
            _name = name;
            transform = new Transform { _go = this };
            _components.Add(transform);
            // Objects made while a scene is being built belong to it; later ones to the active scene,
            // which is the last one built.
            _scene = SceneLoader.CurrentBuildingScene;
            _id = Runtime.RegisterGameObject(this);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t is not null; t = t._parent)
                    if (!t._go._activeSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// The scene of the root object, so children follow their root into DontDestroyOnLoad.
        /// </summary>
        public Scene scene => transform.root._go._scene;

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            // Only a change of activity in the hierarchy wakes, enables or disables anything.
            if (activeInHierarchy != was) Runtime.HierarchyActivationChanged(this, !was);
        }

        public bool CompareTag(string t) => tag == t;

        public static GameObject Find(string name) => Runtime.FindGameObject(name);
        public static GameObject FindGameObjectWithTag(string t)
        {
            foreach (var g in Runtime.LiveGameObjects())
                if (g.tag == t && g.activeInHierarchy) return g;
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Components named by [RequireComponent] are added first when missing. The new component is
        /// listed before Runtime hears of it, so its Awake (run now, or at the end of a scene build)
        /// already finds it with GetComponent.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in rc.types)
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            Runtime.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (!c._destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        /// <summary>
        /// This object first, then its children depth first; inactive objects are skipped unless
        /// includeInactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g._components)
                if (!c._destroyed && c is T t) into.Add(t);
            foreach (var ch in g.transform._children) Collect(ch._go, includeInactive, into);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                {
                    var c = t._go.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    // ==================== Component =================================================================
    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awoken;

        public GameObject gameObject => _go;
        public Transform transform => _go.transform;

        /// <summary>
        /// Whether Runtime should enable this component along with its object: always for a plain
        /// component, and by the enabled flag for a Behaviour.
        /// </summary>
        internal virtual bool IsEnabledForLifecycle => true;
        // The engine-side callbacks of built-in components; scripts use their hook methods instead.
        internal virtual void EngineAwake() { }
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
        internal virtual void EngineDestroy() { }

        public bool CompareTag(string t) => _go.tag == t;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    // ==================== Behaviour =================================================================
    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>
        /// Before Awake, or while the object is inactive, only the flag changes; Runtime reads it
        /// when the component wakes or its object turns active.
        /// </summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!_awoken || _destroyed || !_go.activeInHierarchy) return;
                if (value) Runtime.EnableComponent(this); else Runtime.DisableComponent(this);
            }
        }
        public bool isActiveAndEnabled => _enabled && _go is not null && !_destroyed && _go.activeInHierarchy;
        internal override bool IsEnabledForLifecycle => _enabled;
    }

    // ==================== MonoBehaviour =============================================================
    public class MonoBehaviour : Behaviour
    {
        internal ScriptHooks _hooks;
        // True once OnEnable has fired and until OnDisable.
        internal bool _enabledState;
        internal bool _started;
        internal readonly List<Coroutine> _coroutines = new();
        // Delegate caches Runtime.CallFast fills on first use.
        internal Action _update, _lateUpdate;

        /// <summary>
        /// Runs the routine at once up to its first yield, as Unity does; Runtime resumes it from
        /// then on. An inactive object cannot start one.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            Runtime.AddCoroutine(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Done = true;
        }
        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines) co.Done = true;
            _coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => Runtime.AddInvoke(this, methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Runtime.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Runtime.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Runtime.CancelInvoke(this, methodName);
        public bool IsInvoking() => Runtime.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Runtime.IsInvoking(this, methodName);

        /// <summary>
        /// Calls a method of this script by name, of any visibility, declared here or on a base
        /// type: with no argument when arg is null, else with arg. Exceptions are logged.
        /// </summary>
        internal void CallByName(string method, object arg)
        {
            int n = arg == null ? 0 : 1;
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(ScriptHooks.Flags))
                {
                    if (m.Name != method || m.GetParameters().Length != n) continue;
                    try { m.Invoke(this, n == 0 ? null : new[] { arg }); }
                    catch (TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); }
                    return;
                }
        }
    }

    // ==================== ScriptHooks ===============================================================
    // The Unity message methods a script type declares, found once per type. Private methods of base
    // types count too (GetMethod on a derived type never returns those), so the lookup walks the
    // base types itself, the most derived declaration first.
    internal sealed class ScriptHooks
    {
        internal const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, ScriptHooks> _cache = new();

        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnGUI;
        internal MethodInfo OnApplicationQuit, OnApplicationFocus, OnApplicationPause;
        internal MethodInfo OnAudioFilterRead;
        internal MethodInfo OnTriggerEnter, OnTriggerStay, OnTriggerExit, OnControllerColliderHit;

        internal static ScriptHooks For(Type t)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(t, out var h)) return h;
                h = new ScriptHooks
                {
                    Awake = Find(t, "Awake"),
                    OnEnable = Find(t, "OnEnable"),
                    Start = Find(t, "Start"),
                    // These two are bound as Action, so they must be void.
                    Update = Void(Find(t, "Update")),
                    LateUpdate = Void(Find(t, "LateUpdate")),
                    OnDisable = Find(t, "OnDisable"),
                    OnDestroy = Find(t, "OnDestroy"),
                    OnGUI = Find(t, "OnGUI"),
                    OnApplicationQuit = Find(t, "OnApplicationQuit"),
                    OnApplicationFocus = Find(t, "OnApplicationFocus", typeof(bool)) ?? Find(t, "OnApplicationFocus"),
                    OnApplicationPause = Find(t, "OnApplicationPause", typeof(bool)) ?? Find(t, "OnApplicationPause"),
                    OnAudioFilterRead = Void(Find(t, "OnAudioFilterRead", typeof(float[]), typeof(int))),
                    OnTriggerEnter = Find(t, "OnTriggerEnter", typeof(Collider)),
                    OnTriggerStay = Find(t, "OnTriggerStay", typeof(Collider)),
                    OnTriggerExit = Find(t, "OnTriggerExit", typeof(Collider)),
                    OnControllerColliderHit = Find(t, "OnControllerColliderHit", typeof(ControllerColliderHit)),
                };
                _cache[t] = h;
                return h;
            }
        }

        private static MethodInfo Find(Type t, string name, params Type[] args)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, Flags, null, args, null);
                if (m != null) return m;
            }
            return null;
        }
        private static MethodInfo Void(MethodInfo m) => m != null && m.ReturnType == typeof(void) ? m : null;
    }
}
