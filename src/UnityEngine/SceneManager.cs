using System;

namespace UnityEngine.SceneManagement
{
    // ==================== Scenes ====================================================================
    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// A loaded scene. Handles start at 1 (0 means no scene yet); every load gets a new one.
    /// </summary>
    public struct Scene
    {
        public string name { get; }
        public int handle { get; }
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }
        public int buildIndex => SceneLoader.BuildIndexOf(name);
        // Where DontDestroyOnLoad puts objects; its handle is never given to a loaded scene.
        internal static readonly Scene DontDestroy = new("DontDestroyOnLoad", -1);
    }

    // Scene switches are queued with SceneLoader, which makes them between frames.
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => SceneLoader.Active;
        public static void LoadScene(string sceneName) => SceneLoader.Request(sceneName, null);
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            SceneLoader.Request(sceneName, op);
            return op;
        }

        // A throwing handler is logged and ends that event, as in Unity; the load itself goes on.
        internal static void RaiseLoaded(Scene s)
        {
            try { sceneLoaded?.Invoke(s, LoadSceneMode.Single); }
            catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
        internal static void RaiseActiveChanged(Scene from, Scene to) => activeSceneChanged?.Invoke(from, to);
    }
}

// Only a using names it; AudioMixerGroup lives in UnityEngine.
namespace UnityEngine.Audio { }
