/*
 * Speaks text through Tolk, which uses the running screen reader, or SAPI because TrySAPI is
 * turned on. Initialize must run first: it points the Windows DLL search at Plugins/x86_64 under
 * the data folder, loads Tolk and hooks Unload to quitting. Until a load succeeds, every query
 * reports false and Say does nothing.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using System.IO;

namespace PathwayToMiririx.Accessibility
{
    /// <summary>
    /// Speech through Tolk: the running screen reader, or SAPI when there is none.
    /// </summary>
    public sealed class TolkBackend : ISpeechBackend
    {
        /// <summary>
        /// Set only after Load and TrySAPI both return without throwing; cleared by Unload, so a
        /// second unload does nothing.
        /// </summary>
        private bool _loaded;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        public void Initialize()
        {
            // Ensure Windows can find the native DLL at startup by setting the DLL search path.
            string nativeDir = ResolveNativeDllDirectory();
            if (!string.IsNullOrEmpty(nativeDir) && Directory.Exists(nativeDir))
            {
                bool setOk = SetDllDirectory(nativeDir);
                Debug.Log($"[TOLK] SetDllDirectory(\"{nativeDir}\") returned {setOk}");
            }
            else
            {
                Debug.LogWarning("[TOLK] Native DLL directory not found at expected path: " + nativeDir);
            }

            try
            {
                // If Load throws, _loaded stays false and the quitting hook is never added, so
                // nothing is unloaded later.
                DavyKager.Tolk.Load();
                DavyKager.Tolk.TrySAPI(true);
                _loaded = true;

                Application.quitting += Unload;

                string detected = DavyKager.Tolk.DetectScreenReader();
                bool hasSpeech = DavyKager.Tolk.HasSpeech();
                Debug.Log($"[TOLK] Tolk.Load ok; DetectScreenReader=\"{detected ?? "<none>"}\"; HasSpeech={hasSpeech}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[TOLK] Tolk.Load threw: {e}");
            }
        }

        private void Unload()
        {
            if (!_loaded) return;
            _loaded = false;
            try
            {
                DavyKager.Tolk.Unload();
                Debug.Log("[TOLK] unloaded");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[TOLK] unload threw: " + e.Message);
            }
        }

        public bool HasSpeech => _loaded && DavyKager.Tolk.HasSpeech();

            private static string ResolveNativeDllDirectory()
            {
                // Slashes are swapped for the platform separator so SetDllDirectory gets a path in
                // Windows form.
                return Path.Combine(Application.dataPath, "Plugins", "x86_64").Replace('/', Path.DirectorySeparatorChar);
            }
        public bool HasScreenReader => _loaded && DavyKager.Tolk.DetectScreenReader() != null;

        public bool SupportsRate => false;

        public void Say(string text, SpeechPriority priority)
        {
            if (string.IsNullOrEmpty(text) || !_loaded)
            {
                Debug.LogWarning($"[TOLK] Say skipped — loaded={_loaded}, textEmpty={string.IsNullOrEmpty(text)}");
                return;
            }

            if (IxnoDor.Boot.Muted)
            {
                // While muted, the text is logged, cut to its first 60 characters, instead of
                // spoken.
                Debug.Log("[TOLK] (muted) \"" + text.Substring(0, Math.Min(60, text.Length)) + "\"");
                return;
            }

            // Urgent speech cuts off whatever is being spoken; other text is sent with interrupt
            // off, so it does not cut off the current speech.
            if (priority == SpeechPriority.Urgent) DavyKager.Tolk.Silence();
            bool ok = DavyKager.Tolk.Output(text, false);
            if (!ok) { Debug.LogWarning($"[TOLK] Output returned false for text: \"{text.Substring(0, Math.Min(60, text.Length))}\""); return; }
            Debug.Log($"[TOLK] Output ok: \"{text.Substring(0, Math.Min(60, text.Length))}\"");
        }

        public void StopAll()
        {
            if (_loaded) DavyKager.Tolk.Silence();
        }

        /// <summary>
        /// Empty, matching SupportsRate being false: this backend has no rate control.
        /// </summary>
        public void SetRate(int rate)
        {
        }
    }
}
