using System;
using UnityEngine;

namespace PathwayToMiririx.Accessibility
{
    /// <summary>
    /// The picture mode (full, low or 2D) and the frame limit on the full picture.
    /// </summary>
    public static class PictureSwitch
    {
        /// <summary>
        /// Saved values: the mode as 0..2 under KEY, and 1 under AUTO_KEY once the sound watch has
        /// stepped the full picture down.
        /// </summary>
        private const string KEY = "picture_mode";
        private const string AUTO_KEY = "picture_fps30";
        /// <summary>Read ONCE at startup: -fullfps 30 turns the frame limit on, -fullfps 0 off,
        /// and without it the saved step-down decides.</summary>
        private static readonly int FORCED = ReadFps();

        /// <summary>When the last scene loaded: sound trouble in the first seconds after a load is not counted.</summary>
        private static float _placeLoaded;
        private static bool _hooked;

        public static void ApplySaved()
        {
            int m = PlayerPrefs.GetInt(KEY, 0);
            var args = Environment.GetCommandLineArgs();
            // Command-line modes apply to this run only and are not saved. -flatpicture is checked
            // last, so it wins when both are given.
            if (Array.IndexOf(args, "-lowpicture") >= 0) m = 1;
            if (Array.IndexOf(args, "-flatpicture") >= 0) m = 2;
            // The clamp keeps a stray saved number inside the three modes.
            PictureQuality.Mode = (PictureMode)Mathf.Clamp(m, 0, 2);
            Debug.Log("[PICTURE] " + Name(PictureQuality.Mode));
            ApplyCap();
        }

        /// <summary>-fullfps N: a frame limit on the full picture. Anything unreadable, or missing, is -1.</summary>
        private static int ReadFps()
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "-fullfps");
            // The flag needs a number right after it: "-fullfps abc" or a trailing "-fullfps"
            // gives -1. A negative number acts like no flag, since callers only test FORCED >= 0.
            return (i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out int n)) ? n : -1;
        }

        private static int _seenDry = -1;
        private static readonly System.Collections.Generic.Queue<float> _dries = new System.Collections.Generic.Queue<float>();

        /// <summary>
        /// Steps the full picture down to 30 frames a second, saved for this computer, once the
        /// sound has run dry three times within a minute.
        /// </summary>
        public static void WatchSound()
        {
            // Hook the scene load only once, so repeated calls never stack handlers. Each load
            // empties the queue, so dries from the last scene never count toward the three.
            if (!_hooked)
            {
                _hooked = true;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) =>
                {
                    _placeLoaded = Time.realtimeSinceStartup;
                    _dries.Clear();
                };
            }

            int now = AudioOutput.DryTotal;
            // The first call only records a baseline, so dries from before the watch began are not
            // counted.
            if (_seenDry < 0) { _seenDry = now; return; }
            if (now == _seenDry) return;
            float t = Time.realtimeSinceStartup;
            // The baseline moves on before the checks below, so dries that fall in the grace
            // period or while stepping is barred are dropped for good.
            int gained = now - _seenDry; _seenDry = now;
            if (FORCED >= 0 || Stepped || PictureQuality.Mode != PictureMode.Full || GraphicsSwitch.Off || t - _placeLoaded < 12f) return;

            // One timestamp per new dry. If DryTotal went from 4 to 6, two entries at t go in.
            // With dries at 10 s, 40 s and 75 s, the 10 s entry is 65 s old and falls out, which
            // leaves two and no step-down.
            for (int i = 0; i < gained; i++) _dries.Enqueue(t);
            while (_dries.Count > 0 && t - _dries.Peek() > 60f) _dries.Dequeue();
            if (_dries.Count < 3) return;

            // Saved before ApplyCap, which reads it through Stepped. After that, Stepped stops
            // this path for good on this computer.
            PlayerPrefs.SetInt(AUTO_KEY, 1); PlayerPrefs.Save();
            ApplyCap();
            Speech.FireSubtitleOnly("Picture eased to 30 frames a second, to keep the sound smooth on this computer.", false, "", 6f);
            Debug.Log($"[PICTURE] the sound ran dry {_dries.Count} times in a minute: full picture stepped down to 30 a second (saved)");
        }

        private static bool Stepped => PlayerPrefs.GetInt(AUTO_KEY, 0) == 1;

        /// <summary>Framerate only: the -fullfps number, or 30 once stepped down, on the full picture.</summary>
        public static void ApplyCap()
        {
            if (GraphicsSwitch.Off) return;
            // -fullfps beats the step-down, and 0 means no limit. So "-fullfps 0" lifts the 30 cap
            // even after a step-down.
            int want = FORCED >= 0 ? FORCED : (Stepped ? 30 : 0);
            // Low and 2D never get a limit.
            int cap = PictureQuality.Mode == PictureMode.Full ? want : 0;
            Godot.Engine.MaxFps = cap;
            Debug.Log("[PICTURE] frame limit " + (cap > 0 ? cap + " a second" : "none (the screen's own rate)"));
        }
        public static string Name(PictureMode m) => m == PictureMode.Low ? "Low graphics" : m == PictureMode.Flat ? "2D graphics" : "Full graphics";
        /// <summary>
        /// Cycles through the three modes by number, wrapping after 2.
        /// </summary>
        public static PictureMode Next => (PictureMode)(((int)PictureQuality.Mode + 1) % 3);
        public static string Label => PictureQuality.Mode == PictureMode.Low ? "Graphics: low, for slower computers" : PictureQuality.Mode == PictureMode.Flat ? "Graphics: 2D, for the slowest computers" : "Graphics: full";
        public static void Toggle()
        {
            PictureQuality.Mode = Next;
            PlayerPrefs.SetInt(KEY, (int)PictureQuality.Mode);
            PlayerPrefs.Save();
            string msg = Name(PictureQuality.Mode) + ".";
            Speech.FireSubtitleOnly(msg, true, "", 0f);
            // Forced, so the new mode is heard even with the voice off.
            Speech.SayUrgentForced(msg);
            Debug.Log("[PICTURE] " + Name(PictureQuality.Mode));
            // A limit applies only on the full picture, so the limit is worked out again for the
            // new mode.
            ApplyCap();
        }
    }
}
