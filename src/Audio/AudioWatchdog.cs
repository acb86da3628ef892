using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Names, on the desktop, the thing that stops Miririx: if the main thread makes no progress
    /// for ten seconds, the file says which thread and which step it died in. Off unless the
    /// game is launched with -audiowatchdog, so normal users pay nothing.
    /// </summary>
    public static class AudioWatchdog
    {
        /// <summary>
        /// One slot per thread. Step is volatile so the watcher thread sees the latest write.
        /// </summary>
        private sealed class Slot { public volatile string Step; public long Ticks; public string Name; }
        private static readonly ConcurrentDictionary<int, Slot> Slots = new();
        /// <summary>
        /// Caches this thread's slot, so Mark touches the dictionary only on a thread's first call.
        /// </summary>
        [ThreadStatic] private static Slot _mine;
        private static volatile int _beat;
        private static volatile bool _focused = true;

        [DllImport("user32.dll")]
        private static extern bool MessageBeep(uint type);
        private const uint MB_ICONHAND = 0x00000010;

        public static bool On { get; private set; }

        /// <summary>Cheap; intended for every step. Does nothing unless the watchdog is on.</summary>
        public static void Mark(string step)
        {
            if (!On) return;
            var s = _mine;
            // Keyed by managed thread id. The name is taken at the first Mark, so a later rename
            // is not reflected.
            if (s == null) { Slots[Thread.CurrentThread.ManagedThreadId] = s = _mine = new Slot { Name = Thread.CurrentThread.Name ?? "?" }; }
            s.Ticks = DateTime.UtcNow.Ticks;
            s.Step = step;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void MaybeStart()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-audiowatchdog") < 0) return;
            On = true;
            var go = new GameObject("AudioWatchdog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Beat>();

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Miririx Freeze Report.txt");
            // Removes the previous run's report, so a file on the desktop belongs to this run. A
            // failed delete is ignored.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            // A background thread, so it does not keep the process alive on exit.
            new Thread(() => Watch(path)) { IsBackground = true, Name = "AudioWatchdog" }.Start();
            Debug.Log("[WATCHDOG] on");
        }

        private static void Watch(string path)
        {
            int lastBeat = -1;
            int stalled = 0;
            while (true)
            {
                Thread.Sleep(1000);
                int beat = _beat;
                // The count grows only while the beat is unchanged and the game has focus. Any new
                // frame, or losing focus, resets it to 0.
                stalled = beat == lastBeat && _focused ? stalled + 1 : 0;
                lastBeat = beat;
                // Fires at exactly 10, so one stall gives one report; counts of 11 and up pass by
                // until the beat moves again.
                if (stalled != 10) continue;

                var report = new System.Text.StringBuilder();
                report.AppendLine($"Main thread stopped at {DateTime.Now:HH:mm:ss} (frame beat {beat}). Last step per thread:");
                foreach (var kv in Slots)
                    report.AppendLine($"  thread {kv.Key} ({kv.Value.Name}): {kv.Value.Step} @ {new DateTime(kv.Value.Ticks, DateTimeKind.Utc).ToLocalTime():HH:mm:ss.fff}");
                // Overwrites, so the file holds the latest freeze only.
                File.WriteAllText(path, report.ToString());

                // It shares a process with the game, so it is heard rather than seen.
                try { MessageBeep(MB_ICONHAND); } catch { }
                // Failures are swallowed so the watcher thread keeps running.
                try { DavyKager.Tolk.Output("Miririx has frozen. A freeze report is on your desktop.", false); } catch { }
            }
        }

        private sealed class Beat : MonoBehaviour
        {
            private static bool _tested;
            private void Update()
            {
                // Only this Update writes _beat; the watcher thread only reads it.
                _beat++;
                Mark("main: frame");
                // With -audiowatchdogtest, freeze once on purpose so the report can be proven.
                if (_beat > 0 && Time.realtimeSinceStartup > 8 && !_tested &&
                    Array.IndexOf(Environment.GetCommandLineArgs(), "-audiowatchdogtest") >= 0)
                {
                    // 15 s is longer than the 10 s threshold, so one report is produced. _tested
                    // makes it happen once.
                    _tested = true; Mark("main: deliberate test freeze"); Thread.Sleep(15000);
                }
            }
            /// <summary>
            /// Without focus the stall count stays at 0, so an unfocused game is never reported.
            /// </summary>
            private void OnApplicationFocus(bool focus) { _focused = focus; }
        }
    }
}
