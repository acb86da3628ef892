using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    // What the player hears and sees while a scene loads: a soft hum on the
    // mixer thread and the full-screen loading bar. It runs from Begin (the
    // start of the outro) until the frame after Built, when the new scene's
    // Starts have run too.
    internal static class LoadingCue
    {
        private static bool _active, _built;
        private static string _scene;
        private static int _pumps;
        private static long _lastDraw;
        // Pumps each scene took last time, so the bar can fill in proportion.
        private static readonly Dictionary<string, int> _expect = new Dictionary<string, int>();
        // A frame running this long without a draw gets the bar drawn in the middle of it.
        private static readonly long LongFrame = Stopwatch.Frequency / 10;

        internal static bool Active => _active;
        internal static bool ShowBar => _active;
        internal static float Fill { get; private set; }

        internal static void Begin(string scene)
        {
            _active = true;
            _built = false;
            _scene = scene;
            _pumps = 0;
            Fill = 0f;
            _lastDraw = Stopwatch.GetTimestamp();
            _soundOn = true;
        }

        internal static void Built()
        {
            if (_active) _built = true;
        }

        // Called between pieces of loading work, which can keep one frame
        // busy for seconds.
        internal static void Pump()
        {
            if (!_active) return;
            _pumps++;
            // With no count from an earlier load, the bar fills along a curve that never quite
            // ends; 150 pumps bring it to 63%.
            Fill = _expect.TryGetValue(_scene, out int n)
                ? Math.Min(0.97f, _pumps / (float)n)
                : 0.97f * (1f - MathF.Exp(-_pumps / 150f));
            long now = Stopwatch.GetTimestamp();
            if (now - _lastDraw < LongFrame) return;
            _lastDraw = now;
            IxnoDor.LoadingBar.DrawNow();
        }

        // Every frame from Boot, before any pending scene switch. The delta is
        // not needed: timing is by the stopwatch, which also runs inside a long frame.
        internal static void Frame(double delta)
        {
            _lastDraw = Stopwatch.GetTimestamp();
            if (!_active || !_built) return;
            // The frame after Built has run the new scene's Starts: the load is done.
            _expect[_scene] = Math.Max(1, _pumps);
            _active = _built = false;
            _soundOn = false;
            Fill = 1f;
            IxnoDor.LoadingBar.Hide();
        }

        // ----- the sound, on the mixer thread ------------------------------
        // Two soft sines a fifth apart, swelling slowly, faded in and out over
        // about 60 ms so neither edge clicks.

        private static volatile bool _soundOn;
        private static float _amp;
        private static double _ph1, _ph2, _phSwell;
        private const float Level = 0.03f;
        private const double Rate = 48000.0;

        internal static void Mix(float[] buf, int frames, int ch)
        {
            float target = _soundOn ? Level : 0f;
            if (target == 0f && _amp < 1e-5f) { _amp = 0f; return; }
            float glide = 1f - MathF.Exp(-1f / (float)(Rate * 0.06));
            for (int n = 0; n < frames; n++)
            {
                _amp += (target - _amp) * glide;
                float swell = 0.6f + 0.4f * (float)Math.Sin(_phSwell);
                float s = _amp * swell * (0.6f * (float)Math.Sin(_ph1) + 0.4f * (float)Math.Sin(_ph2));
                _ph1 += 2 * Math.PI * 220.0 / Rate;
                _ph2 += 2 * Math.PI * 330.0 / Rate;
                _phSwell += 2 * Math.PI * 0.8 / Rate;
                buf[n * ch] += s;
                if (ch > 1) buf[n * ch + 1] += s;
            }
            // The phases are kept small so the sines stay exact over a long run.
            _ph1 %= 2 * Math.PI; _ph2 %= 2 * Math.PI; _phSwell %= 2 * Math.PI;
        }
    }
}
