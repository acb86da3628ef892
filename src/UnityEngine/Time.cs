/*
 * Keeps Unity-style frame time, advanced once per frame by Advance with the real elapsed seconds.
 * Scaled time stops while timeScale is 0, and each step is clamped to maximumDeltaTime. In Movie
 * mode, realtimeSinceStartup follows the accumulated unscaled time instead of the stopwatch.
 */
using System;
using System.Diagnostics;

namespace UnityEngine
{
    // ==================== Time ======================================================================
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        static float _timeScale = 1f;
        internal static bool Movie;                  // recorded-movie mode: time is derived from frames
        static float _levelLoadTime;

        // Everything that counts where the world stands uses THIS clock: scaled,
        // clamped, and stopped by pause (timeScale 0).
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; }            // clamped, and 0 while paused
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        // 1/50 until assigned.
        public static float fixedDeltaTime { get; set; } = 1f / 50f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float fixedTime => time;            // in the same terms
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - _levelLoadTime;
        public static float realtimeSinceStartup => Movie ? unscaledTime : (float)_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Movie ? unscaledTime : _clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Negative values are stored as 0, which pauses scaled time.
        /// </summary>
        public static float timeScale { get { return _timeScale; } set { _timeScale = Math.Max(0f, value); } }

        public static bool inFixedTimeStep => false;

        internal static void Advance(double realDelta)
        {
            float r = (float)realDelta;
            unscaledDeltaTime = r;
            unscaledTime += r;
            // For example, a 0.5 s frame gives dt 0.3333 at scale 1 and 0.1667 at scale 0.5, while
            // the unscaled values still advance by 0.5.
            float dt = Math.Min(r, maximumDeltaTime) * (_timeScale);
            deltaTime = dt;
            time += dt;
            // Exponential average with weight 0.2 that starts at 0, so after one 0.02 s step it
            // reads 0.004.
            smoothDeltaTime = smoothDeltaTime * 0.8f + dt * 0.2f;   // a moving average
            frameCount++;
        }

        /// <summary>
        /// Records scaled time, so timeSinceLevelLoad also pauses while timeScale is 0.
        /// </summary>
        internal static void LevelLoaded() { _levelLoadTime = time; }
    }
}
