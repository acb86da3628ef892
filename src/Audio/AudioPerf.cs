using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PathwayToMiririx.Audio.SteamAudio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Measures what the audio pipeline costs: what a block is worth, how long the audio
    /// thread waits for the main thread, and what sits in the room. One line per second,
    /// appended to Miririx Audio Perf.txt on the desktop.
    ///
    /// Off unless the game is launched with -audioperf (or -audioperflog to log without the
    /// scripted run). Hooks are cheap; the log write is once a second.
    /// </summary>
    public sealed class AudioPerf : MonoBehaviour
    {
        /// <summary>
        /// Guards _outSq and _outN together; a double total cannot be added with Interlocked, so
        /// the output sums take this lock instead.
        /// </summary>
        private static readonly object Lk = new();

        // Audio-thread side, written from OnAudioFilterRead.
        static bool _auto;
        static long _renderTicks, _renderMax;
        static long _lockWaitTicks, _lockWaitMax;
        static long _blocks;
        static long _gapMax, _lastBlockTs;          // gap between blocks = how long the thread went without work
        static long _voiceTicks, _voiceCalls, _voiceBlockMax;   // 3D re-render work, and worst single block's share of it
        static long _voiceInBlock;
        /// <summary>
        /// A plain store, not interlocked: the last block's frame count wins, and Update uses it to
        /// work out the budget.
        /// </summary>
        static int _blockFrames;
        /// <summary>
        /// Added and reset with plain operations, so MainLock must be called only on the main
        /// thread, where Update reads it.
        /// </summary>
        static long _mainLockTicks;                 // main-thread ticks inside the lock (>1s/s = starving)
        static double _outSq;                       // sum of squared samples reaching the speakers, for OutLevelDb
        static long _outN;

        public static bool On { get; private set; }

        public static long Now() => Stopwatch.GetTimestamp();
        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Raises slot to v without a lock and never lowers it; the loop ends once slot already
        /// holds v or more, or this call stored v.
        /// </summary>
        static void Max(ref long slot, long v)
        {
            long seen;
            do { seen = Interlocked.Read(ref slot); }
            while (v > seen && Interlocked.CompareExchange(ref slot, v, seen) != seen);
        }

        /// <summary>
        /// One render block. start = block entered; locked = lock taken (end of wait);
        /// done = render finished.
        /// </summary>
        public static void Render(long start, long locked, long done, int frames)
        {
            if (!On) return;
            _blockFrames = frames;
            long wait = locked - start, work = done - locked;

            Interlocked.Add(ref _lockWaitTicks, wait);
            Max(ref _lockWaitMax, wait);
            Interlocked.Add(ref _renderTicks, work);
            Max(ref _renderMax, work);
            Interlocked.Increment(ref _blocks);

            // Swaps in this block's start and gets back the previous one. The first block sees 0
            // and records no gap. Gaps run start to start, so they include the previous block's
            // render time.
            long last = Interlocked.Exchange(ref _lastBlockTs, start);
            if (last != 0) Max(ref _gapMax, start - last);

            // Takes and clears the voice time gathered since the last block. Voice calls must come
            // before Render of the same block, or their time is counted toward the next one.
            long v = Interlocked.Exchange(ref _voiceInBlock, 0);
            Max(ref _voiceBlockMax, v);
        }

        /// <summary>Sum of squared samples actually written to the speakers, and how many.</summary>
        public static void Output(float[] buf, int n)
        {
            // Squares are summed locally first, so the lock is held only for the two adds. n must
            // not exceed buf.Length.
            double s = 0;
            for (int i = 0; i < n; i++) s += buf[i] * buf[i];
            lock (Lk) { _outSq += s; _outN += n; }
        }

        /// <summary>Time spent re-rendering 3D voices within a block.</summary>
        public static void Voice(long ticks)
        {
            if (!On) return;
            Interlocked.Add(ref _voiceTicks, ticks);
            Interlocked.Add(ref _voiceInBlock, ticks);
            Interlocked.Increment(ref _voiceCalls);
        }

        /// <summary>Main thread ticks spent inside the lock this second.</summary>
        public static void MainLock(long ticks)
        {
            if (!On) return;
            _mainLockTicks += ticks;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void MaybeStart()
        {
            var args = Environment.GetCommandLineArgs();
            // -audioperf turns on logging and the scripted run; -audioperflog turns on logging
            // alone.
            _auto = Array.IndexOf(args, "-audioperf") >= 0;
            if (!_auto && Array.IndexOf(args, "-audioperflog") < 0) return;

            On = true;
            var go = new GameObject("AudioPerf");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<AudioPerf>();
            // DontDestroyOnLoad above keeps the component alive through this load.
            if (_auto) SceneManager.LoadScene("NormalForest");   // a room with 3D voices in it
            UnityEngine.Debug.Log("[AUDIOPERF] on");
        }

        void Start()
        {
            _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                                 "Miririx Audio Perf.txt");
            // buf is frames per buffer and count is the number of buffers.
            AudioSettings.GetDSPBufferSize(out int buf, out int count);
            // Overwrites the previous run's file; each per-second line is appended after this
            // header.
            File.WriteAllText(_path,
                $"Miririx audio performance — {DateTime.Now}\n" +
                $"Output {AudioSettings.outputSampleRate} Hz, DSP buffer {buf} x {count}, speaker mode {AudioSettings.speakerMode}, driver caps {AudioSettings.driverCapabilities}\n" +
                "Each line = one second. budget = time per block; render/voices = 3D work per block (avg / worst);\n" +
                "wait = audio thread waiting for the main thread's lock; gap = worst time between blocks; mainLock = main-thread ms/s holding the lock.\n\n");
            _startedAt = Time.realtimeSinceStartup;
            _next = _startedAt + 1f;
        }

        string _path;
        float _next, _startedAt, _frameMax, _frameSum;
        int _frames;

        void Update()
        {
            // Main-thread frame time, so a bad frame shows even when the audio numbers stay clean.
            float dt = Time.unscaledDeltaTime;
            _frameMax = Mathf.Max(_frameMax, dt);
            _frameSum += dt;
            _frames++;

            float now = Time.realtimeSinceStartup;
            if (now < _next) return;
            // Scheduled from now rather than _next + 1, so a late frame moves the schedule instead
            // of writing several lines at once.
            _next = now + 1f;

            // Each Exchange reads and zeroes a counter in one step, so audio-thread adds made
            // meanwhile land in the next second. The counters are not read at the same instant, so
            // one block can be split across two lines.
            long blocks = Interlocked.Exchange(ref _blocks, 0);
            double render = Ms(Interlocked.Exchange(ref _renderTicks, 0));
            double renderMax = Ms(Interlocked.Exchange(ref _renderMax, 0));
            double lockWait = Ms(Interlocked.Exchange(ref _lockWaitTicks, 0));
            double lockWaitMax = Ms(Interlocked.Exchange(ref _lockWaitMax, 0));
            double voice = Ms(Interlocked.Exchange(ref _voiceTicks, 0));
            double voiceMax = Ms(Interlocked.Exchange(ref _voiceBlockMax, 0));
            long voiceCalls = Interlocked.Exchange(ref _voiceCalls, 0);
            double gap = Ms(Interlocked.Exchange(ref _gapMax, 0));
            // Main thread only, like MainLock.
            double mainLock = Ms(_mainLockTicks); _mainLockTicks = 0;

            // Example: 1024 frames at 48000 Hz gives 21.3 ms per block. It is 0 until the first
            // block is seen.
            double budget = _blockFrames > 0 ? _blockFrames * 1000.0 / AudioSettings.outputSampleRate : 0;
            // Floored at 1 so averages never divide by zero; with no blocks every total is also 0.
            int n = (int)Math.Max(1, blocks);

            int active = 0, playing = 0;
            foreach (var v in UnityEngine.Object.FindObjectsByType<OpenAlVoice>(FindObjectsSortMode.None))
                if (v.isActiveAndEnabled) { active++; var s = v.GetComponent<AudioSource>(); if (s != null && s.isPlaying) playing++; }
            foreach (var v in UnityEngine.Object.FindObjectsByType<SteamAudioVoice>(FindObjectsSortMode.None))
                if (v.isActiveAndEnabled) { active++; var s = v.GetComponent<AudioSource>(); if (s != null && s.isPlaying) playing++; }

            // What actually reached the speakers this second, and how close it came to clipping.
            float peakSum = SteamAudioVoice.BlockPeakSum;
            int peakN = SteamAudioVoice.BlockPeakCount;
            SteamAudioVoice.BlockPeakSum = 0; SteamAudioVoice.BlockPeakCount = 0;
            // Mean of the per-block peaks, in dB against full scale. Example: a mean of 0.5 gives
            // -6.0 dB. Values at 1e-6 or below are reported as -120.
            double p = peakN > 0 ? peakSum / peakN : 0;
            double saPeak = p > 1e-6 ? 20 * Math.Log10(p) : -120;

            double outDb;
            lock (Lk)
            {
                // A mean square is power, hence 10·log10. Example: 0.01 gives -20 dB. The 1e-12
                // keeps the log finite when all samples are zero.
                outDb = _outN > 0 ? 10 * Math.Log10(_outSq / _outN + 1e-12) : -120;
                _outSq = 0; _outN = 0;
            }

            var line = new StringBuilder();
            line.Append($"t={now - _startedAt,5:0}s {SceneManager.GetActiveScene().name,-12} ");
            line.Append($"blocks={blocks,3} budget={budget,5:0.0}ms render={render / n,5:0.00}/{renderMax,5:0.00} ");
            line.Append($"voices={voice / n,5:0.00}/{voiceMax,5:0.00} ({voiceCalls / n} per block) wait={lockWait / n,5:0.00}/{lockWaitMax,6:0.00} ");
            line.Append($"gap={gap,6:0.0} mainLock={mainLock,6:0.0}ms/s ");
            // Frames divided by their summed time. Example: 60 frames over 1.0 s gives 60. The
            // floor avoids dividing by zero.
            line.Append($"fps={_frames / Mathf.Max(0.001f, _frameSum),4:0} worstFrame={_frameMax * 1000,5:0}ms ");
            line.Append($"3D={active} playing={playing} out3D={outDb,6:0.0}dB saPeak={saPeak,6:0.0}dB ({peakN})");
            File.AppendAllText(_path, line + "\n");
            _frameMax = _frameSum = 0; _frames = 0;

            // In -audioperf mode, record a minute and quit, so the numbers are collected by
            // running the game rather than by asking someone to do it.
            if (_auto && now - _startedAt > 60f) Application.Quit();
        }
    }
}
