using System;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // ==================== Object ====================================================================
    // The base of everything the scene and the asset loaders hand out. A destroyed Object reads as
    // null: == null is true and as a bool it is false ("fake null"), as in Unity. ?. and ?? test the
    // reference only, in Unity as here.
    public class Object
    {
        internal bool _destroyed;
        internal bool _destroyQueued;
        internal string _name;
        internal int _id;
        static int _nextId;

        /// <summary>
        /// A component shares its GameObject's name, so renaming either renames both.
        /// </summary>
        public string name
        {
            get => this is Component c && c._go is not null ? c._go._name : _name;
            set { if (this is Component c && c._go is not null) c._go._name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// A GameObject keeps the id Runtime.RegisterGameObject gave it; any other object takes a
        /// negative one on first asking, so no two objects share an id.
        /// </summary>
        public int GetInstanceID() => _id != 0 ? _id : (_id = --_nextId);

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        // Destruction happens at the end of the frame (or after t seconds of scaled time); until
        // then the object still reads as alive.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Runtime.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => Runtime.DestroyNow(obj);

        /// <summary>
        /// Moves the object's root into the DontDestroy scene, which a scene switch leaves alone.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?._go;
            if (IsNull(go)) return;
            go.transform.root._go._scene = Scene.DontDestroy;
        }

        // Lookups skip inactive objects unless asked; every variant goes through Runtime.
        public static T FindFirstObjectByType<T>() where T : Object => Runtime.FindFirst<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Runtime.FindFirst<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => Runtime.FindFirst<T>(false);
        public static T FindObjectOfType<T>() where T : Object => Runtime.FindFirst<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Runtime.FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => Runtime.FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
    }
}
