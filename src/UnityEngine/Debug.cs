/*
 * Debug sends Unity-style log calls to a UTF-8 file and to Godot's console, after preserving the
 * previous run's file. Until OpenLog succeeds, lines still reach the console but no file.
 * Application supplies fixed platform and product values, paths that use forward slashes, and the
 * quit and focus notifications raised by the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    // The game's log, as Unity's file. Every line is written and FLUSHED where it
    // happens — a crash leaves the trail intact.
    public static class Debug
    {
        static StreamWriter _log;
        /// <summary>
        /// Copies an existing log to a "-prev.log" name; ChangeExtension with null strips ".log",
        /// so Player.log becomes Player-prev.log. It also files a stamped copy under Logs. If
        /// anything fails, _log stays null and only the console gets lines.
        /// </summary>
        internal static void OpenLog(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string prev = Path.ChangeExtension(path, null) + "-prev.log";
                if (File.Exists(path))
                {
                    File.Copy(path, prev, true);
                    // Keep a history, named the way Unity names its own: Player-YYYY-MM-DD_HH-mm-ss.log;
                    // only the 20 newest of these are kept.
                    try
                    {
                        string logsDir = Path.Combine(Path.GetDirectoryName(path), "Logs");
                        Directory.CreateDirectory(logsDir);
                        // The stamp is the old file's last write time, so the copy is named after
                        // the run that wrote it; a second copy with the same stamp overwrites the
                        // first.
                        string stamp = File.GetLastWriteTime(path).ToString("yyyy-MM-dd_HH-mm-ss");
                        File.Copy(path, Path.Combine(logsDir, "Player-" + stamp + ".log"), true);
                        var old = new DirectoryInfo(logsDir).GetFiles("Player-*.log");
                        Array.Sort(old, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                        // The files are sorted newest first, so every file from index 20 onward is
                        // deleted.
                        for (int i = 20; i < old.Length; i++) old[i].Delete();
                    }
                    catch { }
                }
                // Truncates the file, writes without a byte-order mark, and flushes after each
                // line.
                _log = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch { }
        }

        static readonly object _lock = new object();
        /// <summary>
        /// A null message logs as "Null". Under self-test, each line is stamped with seconds since
        /// start, two decimals wide 7, otherwise with the wall clock. The level prefix goes only to
        /// the file; ERROR and EXCEPTION lines go to Godot's error output.
        /// </summary>
        static void Write(string level, object msg)
        {
            string text = msg?.ToString() ?? "Null";
            string line = SelfTest.On
                ? $"{Time.realtimeSinceStartup,7:F2} {text}"
                : $"{DateTime.Now:HH:mm:ss} {text}";
            // The lock keeps lines from different threads whole in the file, and write failures
            // are dropped.
            lock (_lock)
                try { _log?.WriteLine(level != null ? level + ": " + line : line); } catch { }
            if (level == "ERROR" || level == "EXCEPTION") Godot.GD.PrintErr(line); else Godot.GD.Print(line);
        }

        public static bool isDebugBuild => false;
        public static void Log(object m) { Write(null, m); }
        /// <summary>
        /// The context object is ignored here and in every overload like it.
        /// </summary>
        public static void Log(object m, Object ctx) { Write(null, m); }
        public static void LogFormat(string f, params object[] a) { Write(null, string.Format(f, a)); }
        public static void LogWarning(object m) { Write("WARNING", m); }
        public static void LogWarning(object m, Object ctx) { Write("WARNING", m); }
        public static void LogWarningFormat(string f, params object[] a) { Write("WARNING", string.Format(f, a)); }
        public static void LogError(object m) { Write("ERROR", m); }
        public static void LogError(object m, Object ctx) { Write("ERROR", m); }
        public static void LogErrorFormat(string f, params object[] a) { Write("ERROR", string.Format(f, a)); }
        public static void LogException(Exception e) { Write("EXCEPTION", e != null ? e.ToString() : null); }
        public static void LogException(Exception e, Object ctx) { LogException(e); }
        /// <summary>
        /// A failed assertion is logged as an error and never throws.
        /// </summary>
        public static void Assert(bool c) { if (!c) Write("ERROR", "Assertion failed"); }
        public static void Assert(bool c, object m) { if (!c) Write("ERROR", "Assertion failed: " + (m != null ? m.ToString() : null)); }
        // Scene-view drawing has no counterpart here.
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f, bool depth = true) { }
        public static void DrawRay(Vector3 a, Vector3 b) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c, float d = 0f, bool depth = true) { }
        // Unity's Debug.Break() pauses editor playback; a shipped build has nothing to pause.
        public static void Break() { }
    }

    // ==================== Application ===============================================================
    public static class Application
    {
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string productName => "PathwayToMiririx";
        public static string companyName => "DefaultCompany";
        public static string version => "0.1";
        public static string unityVersion => "Godot 4.7.2 (Unity API layer)";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static bool isBatchMode => false;

        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public static event Func<bool> wantsToQuit;

        // The build's data folder.
        public static string dataPath => GameData.Root.Replace('\\', '/');
        /// <summary>
        /// Forward slashes are used to match the rest of the path API.
        /// </summary>
        public static string streamingAssetsPath => Path.Combine(GameData.Root, "StreamingAssets").Replace('\\', '/');
        // The player's storage. LocalLow, where the original game has always kept it
        // (Unity derives it from the company and product names); under -selftest, the
        // harness's own folder instead: a test must never judge the player's progress
        // or write into it.
        public static string persistentDataPath { get; } = Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0
            ? "C:/GameDev/MiririxTestData"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "DefaultCompany", "PathwayToMiririx").Replace('\\', '/');
        public static string temporaryCachePath => Path.GetTempPath().Replace('\\', '/');
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        static bool _quitting;
        public static void Quit() { Quit(0); }
        /// <summary>
        /// Only the first call reaches RequestQuit, so a later code is ignored.
        /// </summary>
        public static void Quit(int code) { if (_quitting) return; _quitting = true; IxnoDor.Boot.RequestQuit(code); }

        // Godot's clean close path raises these. The broadcast covers every
        // behaviour that declared the hook.
        internal static void RaiseQuitting()
        {
            // Behaviours hear about the quit before event subscribers do; a subscriber's exception
            // is logged rather than propagated.
            Runtime.BroadcastApplication("OnApplicationQuit", null);
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseFocus(bool f)
        {
            // isFocused is updated before anyone is notified, so handlers read the new value.
            isFocused = f;
            Runtime.BroadcastApplication("OnApplicationFocus", (f));
            try { focusChanged?.Invoke(f); } catch (Exception e) { Debug.LogException(e); }
        }
        public static void OpenURL(string url) { Godot.OS.ShellOpen(url); }
    }
}
