using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // JsonUtility ← System.Text.Json. Overwrite-variant copies fields only,
    // matching JsonUtility.FromJsonOverwrite semantics.
    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields makes public fields serialize, since these types carry their data in
        /// fields. A null naming policy keeps member names exactly as written. Named literals let
        /// NaN and Infinity round-trip as strings.
        /// </summary>
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = false,
            PropertyNamingPolicy = null,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        /// <summary>
        /// The copy constructor takes every setting from Opts, so pretty output differs only in
        /// indentation.
        /// </summary>
        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions(Opts) { WriteIndented = true };

        public static string ToJson(object o) => ToJson(o, false);
        public static string ToJson(object o, bool prettyPrint) => JsonSerializer.Serialize(o, o.GetType(), prettyPrint ? Pretty : Opts);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Opts);
        public static object FromJson(string json, Type t) => JsonSerializer.Deserialize(json, t, Opts);
        public static void FromJsonOverwrite(string json, object target)
        {
            // This deserializes into a new instance, then copies each public instance field onto
            // target. Properties and non-public fields of target stay as they were. A field absent
            // from the JSON takes the value a newly constructed instance has.
            var src = JsonSerializer.Deserialize(json, target.GetType(), Opts);
            foreach (var f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(target, f.GetValue(src));
        }
    }

    // PlayerPrefs ← JSON file in the persistent data path, written on Save.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _d;
        static string PathOf => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        /// <summary>
        /// The file is read on first access. After that, reads and writes touch only memory until
        /// Save.
        /// </summary>
        static Dictionary<string, string> D => _d ??= Load();
        static Dictionary<string, string> Load()
        {
            // A missing, unreadable or malformed file yields an empty set instead of an exception.
            try { return File.Exists(PathOf) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathOf)) : new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }
        public static int GetInt(string k, int def = 0) => D.TryGetValue(k, out var s) && int.TryParse(s, out var v) ? v : def;
        /// <summary>
        /// Floats are written and read with the invariant culture, so 0.5 is stored as "0.5" under
        /// every locale and reads back the same.
        /// </summary>
        public static float GetFloat(string k, float def = 0) => D.TryGetValue(k, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
        public static string GetString(string k, string def = "") => D.TryGetValue(k, out var s) ? s : def;
        public static void SetInt(string k, int v) => D[k] = v.ToString();
        public static void SetFloat(string k, float v) => D[k] = v.ToString(CultureInfo.InvariantCulture);
        public static void SetString(string k, string v) => D[k] = v;
        public static bool HasKey(string k) => D.ContainsKey(k);
        public static void DeleteKey(string k) => D.Remove(k);
        public static void DeleteAll() => D.Clear();
        public static void Save()
        {
            // The directory may not exist on first run. Any IO failure is dropped, and the
            // in-memory values remain for a later Save.
            try { Directory.CreateDirectory(Application.persistentDataPath); File.WriteAllText(PathOf, JsonSerializer.Serialize(D)); }
            catch { }
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string path) => IxnoDor.Boot.QueueScreenshot(path);
        public static void CaptureScreenshot(string path, int superSize) => IxnoDor.Boot.QueueScreenshot(path);
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
    }

    // ==================================================================
    // SceneManager ← scene switching.
    //
    // Switching a scene destroys the outgoing scene's objects before the
    // incoming scene is built.
    // ==================================================================
    internal static class SceneLoader
    {
        // Scene names in build order; BuildIndexOf looks names up here.
        internal static readonly string[] BuildOrder =
        {
            "Splash", "StartMenu", "Castle", "EldersChamber", "NormalForest", "Cave",
            "EvilForest", "MiririxCity", "CastleSummit", "BattleCastle",
            "BattleVillage", "BattleHarbour", "CastleApproach", "SpiritClassroom",
        };
        /// <summary>
        /// Handles start at 1 because Load treats handle 0 as "no scene loaded yet".
        /// </summary>
        static int _nextHandle = 1;

        internal static Scene Active;
        internal static Scene CurrentBuildingScene;
        internal static int BuildIndexOf(string n) => Array.IndexOf(BuildOrder, n);
        static string _pending;
        static AsyncOperation _pendingOp;

        // Audio sample at which the outro ends, or -1 when no outro is running.
        static long _outroUntil = -1;
        // Real-time upper bound on how long the outro may hold the switch.
        static float _outroDeadline;

        internal static bool HasPending => _pending != null;

        // Queues a scene switch; ProcessPending performs it.
        internal static void Request(string name, AsyncOperation op)
        {
            // A second Request before ProcessPending replaces both the name and the operation.
            _pending = name;
            _pendingOp = op;
        }

        internal static void ProcessPending()
        {
            if (_pending == null) return;

            // The first call after a Request only starts the outro and returns. The switch happens
            // on a later call.
            if (_outroUntil < 0)
            {
                // Mute every audio source that does not survive the switch.
                foreach (var src in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (src.gameObject.scene.handle != Scene.DontDestroy.handle)
                        src.SceneMute = true;

                // Start a 6144-sample outro with the loading cue, capped at 0.25 s of real time.
                _outroUntil = AudioEngine.DspSample + 6144;
                LoadingCue.Begin(_pending);
                // The switch proceeds once either bound is reached. For example, 6144 samples last
                // 0.128 s at 48 kHz, so the 0.25 s cap only decides when the audio clock lags.
                _outroDeadline = Time.realtimeSinceStartup + 0.25f;
                return;
            }

            if (AudioEngine.DspSample < _outroUntil && Time.realtimeSinceStartup < _outroDeadline)
                return; // Outro still running.

            // State is cleared before Load, so a Request made during the build survives as a new
            // pending switch.
            _outroUntil = -1;
            string name = _pending;
            AsyncOperation op = _pendingOp;
            _pending = null;
            _pendingOp = null;
            Load(name);
            // The operation completes after Load, so code waiting on it sees the new scene already
            // built.
            op?.Finish();
        }

        internal static void Load(string name)
        {
            var outgoing = Active;
            // On the very first load there is no outgoing scene to sweep or report as unloaded.
            if (outgoing.handle != 0)
            {
                Runtime.DestroySceneObjects();   // sweep Unity objects from last scene first
                SceneManager.RaiseUnloaded(outgoing);
            }

            // Every load gets a fresh handle, so reloading the same name yields a distinct Scene.
            Active = new Scene(name, _nextHandle++);
            CurrentBuildingScene = Active; // objects created from here belong to this scene
            // Awake is held back until the whole scene exists.
            Runtime.SuspendAwake = true;
            try
            {
                IxnoDor.SceneBuilder.Build(name);
            }
            catch (Exception e)
            {
                // A failed build is logged, and the steps below still run, so SuspendAwake is
                // reset and the events fire for the partly built scene.
                Debug.LogException(e);
            }
            Runtime.SuspendAwake = false;
            Runtime.FlushDeferredAwake();       // Awake order = creation order, before any Start
            Time.LevelLoaded();                 // consumed by the first Update of the new scene
            Debug.Log($"[SCENE] loaded {name}");

            LoadingCue.Built();
            // Active-scene-changed is raised before sceneLoaded.
            SceneManager.RaiseActiveChanged(outgoing, Active);
            SceneManager.RaiseLoaded(Active);
        }
    }
}
