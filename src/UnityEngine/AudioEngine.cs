/*
 * Mixes game audio in real time on a dedicated background thread, in blocks of 1024 frames at 48
 * kHz, and pushes each block either to AudioOutput or to a Godot AudioStreamGeneratorPlayback. The
 * game side registers AudioSource objects, rebuilds filter chains when components change, and
 * calls UpdateGains to set each source's target left and right gains. The mixer thread copies the
 * source list under ListLock, resamples every source's voices, runs their filters, and sums them
 * into a master bus, an unscaled direct bus and a speech bus. It then applies master volume and
 * either MasterStage or a simple peak limiter. Start must run before any block is produced, and
 * Shutdown stops the thread, closes the output and finishes any WAV recording. Timing, GC and
 * limiter statistics build up on the mixer thread and are reset each time they are read.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;

namespace UnityEngine
{
    internal static class AudioEngine
    {
        /// <summary>
        /// Frames per mixed block. At Rate 48000 a block lasts 1024 * 1000 / 48000 = 21.33 ms,
        /// which is BlockMs, the time each render must beat to keep up.
        /// </summary>
        private const int Block = 1024;
        private const int Rate = 48000;
        private const double BlockMs = Block * 1000.0 / Rate;

        /// <summary>
        /// Guards _sources and _snapshotDirty. The mixer thread rebuilds _snapshot only when the
        /// dirty flag is set, so it does not copy the list on every block.
        /// </summary>
        private static readonly object ListLock = new();
        private static readonly List<AudioSource> _sources = new();
        private static bool _snapshotDirty;
        private static AudioSource[] _snapshot = Array.Empty<AudioSource>();
        /// <summary>
        /// Replaced as a whole array reference rather than edited, so the mixer thread always reads
        /// one complete chain.
        /// </summary>
        private static IAudioFilter[] _listenerFilters = Array.Empty<IAudioFilter>();
        private static Action<float[], int>[] _listenerScriptFilters = Array.Empty<Action<float[], int>>();
        /// <summary>
        /// Copied from AudioListener.volume in UpdateGains and read once per block on the mixer
        /// thread. The volatile keyword makes the cross-thread write visible.
        /// </summary>
        internal static volatile float MasterVolume = 1f;
        /// <summary>
        /// Counts output frames, advanced by Block only after a rendered block is pushed. It is
        /// read through Interlocked so a 64-bit read cannot tear. DspTime turns it into seconds,
        /// for example 96000 samples / 48000 = 2.0 s.
        /// </summary>
        private static long _dspSample;
        /// <summary>
        /// When set, the loop pushes silence and skips the DspSample advance, so the DSP clock and
        /// every voice hold still.
        /// </summary>
        internal static volatile bool Paused;
        /// <summary>
        /// Unlike Paused, this ramps sounding sources out through PauseFade and leaves sources
        /// marked ignoreListenerPause playing.
        /// </summary>
        internal static volatile bool ListenerPaused;
        internal static long DspSample => Interlocked.Read(ref _dspSample);
        internal static double DspTime => DspSample / (double)Rate;

        private static Thread _thread;
        private static volatile bool _running;
        private static AudioStreamGeneratorPlayback _out;
        /// <summary>
        /// Consecutive blocks whose speech bus was all zeros. It is reset to 0 by any block that
        /// contains speech.
        /// </summary>
        private static int _quietBlocks;
        private static double _perfSum, _perfMax, _masterSum;
        private static int _perfN, _underruns, _overBudget;

        /// <summary>
        /// Adding a source twice has no effect. The snapshot is marked dirty only when the list
        /// really changed, so the mixer picks it up on its next block.
        /// </summary>
        internal static void Register(AudioSource s)
        {
            lock (ListLock)
                if (!_sources.Contains(s))
                {
                    _sources.Add(s);
                    _snapshotDirty = true;
                }
        }

        /// <summary>
        /// Also called from the mixer thread in RenderBlock for sources flagged PendingRemove. The
        /// dirty flag is set only if the source was actually present.
        /// </summary>
        internal static void Unregister(AudioSource s)
        {
            lock (ListLock)
                if (_sources.Remove(s))
                    _snapshotDirty = true;
        }

        /// <summary>
        /// Rebuilds the filter chain of one object and hands the same array to every AudioSource on
        /// it. Has3DVoice is found by matching the type names of live components. When set,
        /// UpdateGains skips its own direction pan and keeps only distance rolloff.
        /// </summary>
        internal static void FiltersChanged(GameObject go)
        {
            if (go == null) return;
            IAudioFilter[] chain = BuildChain(go);
            bool has3d = false;
            foreach (var c in go._components)
                if (!c._destroyed && (c.GetType().Name == "OpenAlVoice" || c.GetType().Name == "SteamAudioVoice"))
                    has3d = true;
            foreach (var src in go.GetComponents<AudioSource>())
            {
                src.Filters = chain;
                src.Has3DVoice = has3d;
            }
            // The object holding the listener also gives the filter chain
            // that runs over the whole mix.
            if (go.GetComponent<AudioListener>() != null)
                _listenerFilters = chain;
        }

        /// <summary>
        /// Takes the chain from the active listener's object, or an empty chain when there is no
        /// live listener, so the mix then passes through unfiltered.
        /// </summary>
        internal static void ListenerChanged()
        {
            AudioListener l = AudioListener.Active;
            _listenerFilters = l != null && !l._destroyed ? BuildChain(l.gameObject) : Array.Empty<IAudioFilter>();
        }

        /// <summary>
        /// Keeps component order, which is the order the filters run in. Native IAudioFilter
        /// components go in directly. MonoBehaviours that have an OnAudioFilterRead hook are
        /// wrapped in a ScriptFilter. Destroyed components are skipped, and an object with none of
        /// these gives an empty array.
        /// </summary>
        private static IAudioFilter[] BuildChain(GameObject go)
        {
            var list = new List<IAudioFilter>();
            foreach (var c in go._components)
            {
                if (c._destroyed)
                    continue;
                if (c is IAudioFilter f)
                    list.Add(f);
                else if (c is MonoBehaviour mb && mb._hooks?.OnAudioFilterRead != null)
                    list.Add(new ScriptFilter(mb));
            }
            return list.ToArray();
        }

        private sealed class FilterSet { public Action<float[], int>[] Calls; }

        /// <summary>
        /// Adapts a script's OnAudioFilterRead hook to IAudioFilter. The delegate is bound once
        /// when the chain is built, so each block makes a direct call with no reflection.
        /// </summary>
        private sealed class ScriptFilter : IAudioFilter
        {
            private readonly MonoBehaviour _mb;
            private readonly Action<float[], int> _call;
            /// <summary>
            /// CreateDelegate binds the hook method to this instance as an Action&lt;float[],
            /// int&gt;. It throws if the method's signature does not fit that delegate type.
            /// </summary>
            public ScriptFilter(MonoBehaviour mb) { _mb = mb; _call = (Action<float[], int>)Delegate.CreateDelegate(typeof(Action<float[], int>), mb, mb._hooks.OnAudioFilterRead); }
            /// <summary>
            /// Disabled or destroyed scripts leave the buffer untouched. Exceptions are logged here
            /// so a failing script cannot break the mixer loop that calls it.
            /// </summary>
            public void Process(float[] data, int channels) { if (_mb._destroyed || !_mb._enabledState) return; try { _call(data, channels); } catch (Exception e) { Debug.LogException(e); } }
        }

        // A filter added or removed at run time.
        internal static void ComponentAddedOrRemoved(Component c)
        {
            // A component with no object is ignored. A MonoBehaviour without the filter hook
            // returns early because it cannot change the chain. Any other component, such as a
            // native filter, a listener or a 3D voice, triggers a rebuild.
            GameObject go = c?._go;
            if (go == null) return;
            if (c is MonoBehaviour mb && mb._hooks?.OnAudioFilterRead == null) return;
            FiltersChanged(go);
        }

        // Target gains of every source from its volume, distance and direction.
        internal static void UpdateGains()
        {
            // Runs on the game side. It copies the source list under the lock and computes gains
            // outside it, so the mixer thread is never held up by the math. With no live listener,
            // the position is the origin and there is no pan.
            AudioListener l = AudioListener.Active;
            Transform lt = l != null && !l._destroyed ? l.transform : null;
            Vector3 lp = lt != null ? lt.position : Vector3.zero;
            Matrix4x4 wtl = lt != null ? lt.worldToLocalMatrix : Matrix4x4.identity;
            AudioSource[] snap;
            lock (ListLock) snap = _sources.ToArray();
            foreach (AudioSource s in snap)
            {
                if (s._destroyed) continue;
                // A muted or dead source gets zero gain. The mixer still ramps down to that target
                // instead of cutting off.
                float v = s.mute || !s.Alive ? 0f : s.volume * s.gainBoost * s.sceneGain;
                float blend = s.spatialBlend;
                float gl = 1f, gr = 1f;
                if (blend > 0f)
                {
                    // Distance attenuation.
                    float dist = lt != null ? Vector3.Distance(s.transform.position, lp) : 0f;
                    float rg = s.Rolloff(dist);
                    float earL = rg, earR = rg;
                    if (!s.Has3DVoice && lt != null)
                    {
                        // No 3D voice on the object: a constant-power pan
                        // by the direction seen from the listener.
                        Vector3 f = wtl.MultiplyPoint3x4(s.transform.position);
                        // Maps the sideways part of the listener-local direction to an angle from
                        // 0 to π/2. Straight ahead gives x = 0, so az = π/4 and both ears get rg *
                        // 0.7071 * √2 = rg. Fully right gives x/|f| = 1, so az = π/2, earL = 0 and
                        // earR = rg * √2. The sum of the squared gains stays 2·rg² in every
                        // direction.
                        float az = ((f.sqrMagnitude > 1e-6f ? Mathf.Clamp(f.x / f.magnitude, -1f, 1f) : 0f) + 1f)
                            * Mathf.PI / 4f;
                        earL = rg * MathF.Cos(az) * MathF.Sqrt(2f);
                        earR = rg * MathF.Sin(az) * MathF.Sqrt(2f);
                    }
                    // The 2D pan gains, which blend then fades towards the 3D ear gains. For
                    // example, blend 0.5 with pan 0 and earL 0 gives gl = 1 + (0 − 1) * 0.5 = 0.5.
                    float spanL = s.panStereo > 0f ? 1f - s.panStereo : 1f;
                    float spanR = s.panStereo < 0f ? 1f + s.panStereo : 1f;
                    gl = spanL + (earL - spanL) * blend;
                    gr = spanR + (earR - spanR) * blend;
                }
                else
                {
                    // Fully 2D: the pan slider fades the sound towards one ear.
                    float p = s.panStereo;
                    // Panning only lowers the opposite side and never boosts the near one. For
                    // example, p = 0.5 gives gl = 0.5 and gr = 1.
                    gl = p > 0f ? 1f - p : 1f;
                    gr = p < 0f ? 1f + p : 1f;
                }
                // Scene mute overrides everything computed above, but it still goes through the
                // target ramp in RenderSource.
                if (s.SceneMute) { gl = 0f; gr = 0f; }
                // The mixer thread reads these targets and ramps to them over the next rendered
                // block.
                s.TargetL = v * gl;
                s.TargetR = v * gr;
            }
            MasterVolume = AudioListener.volume;
            ListenerPaused = AudioListener.pause;
        }

        /// <summary>
        /// Takes the channel count from AudioOutput when it is ready and otherwise assumes stereo.
        /// It resizes the bus buffers to Block * _ch before the thread starts, so Loop never sees a
        /// size mismatch. _src stays stereo because sources always render two channels.
        /// </summary>
        internal static void Start(AudioStreamGeneratorPlayback playback)
        {
            _out = playback;
            _ch = AudioOutput.Ready ? AudioOutput.Channels : 2;
            _mix = new float[Block * _ch];
            _direct = new float[Block * _ch];
            _final = new float[Block * _ch];
            _speech = new float[Block * _ch];
            _key = new float[Block * _ch];
            _running = true;
            // The thread is a background thread so it does not keep the process alive, and it runs
            // at the highest priority to meet the 21 ms block deadline.
            _thread = new Thread(Loop) { IsBackground = true, Name = "MiririxAudio", Priority = ThreadPriority.Highest };
            _thread.Start();
        }

        /// <summary>
        /// Clearing _running ends Loop after its current block. The join waits up to 3 s before the
        /// output is closed and the WAV header is written.
        /// </summary>
        internal static void Shutdown()
        {
            _running = false;
            if (_thread != null && !_thread.Join(3000))
                Debug.LogWarning("[AUDIO] mixer thread did not stop in 3 s");
            _thread = null;
            _out = null;
            AudioOutput.Close();
            CloseRecording();
        }

        // ----- recording: every mixed block goes into a WAV --------------

        private static BinaryWriter _rec;
        private static long _recFrames;

        /// <summary>
        /// Writes a 44-byte zeroed placeholder for the WAV header, because the data size is known
        /// only when CloseRecording runs. If the file cannot be created, a warning is logged and
        /// nothing is recorded.
        /// </summary>
        internal static void StartRecording(string path)
        {
            try
            {
                _rec = new BinaryWriter(File.Create(path));
                _rec.Write(new byte[44]);
                Debug.Log("[AUDIO] recording the mix to " + path);
            }
            catch (Exception e) { Debug.LogWarning("[AUDIO] cannot record: " + e.Message); }
        }

        /// <summary>
        /// Appends the block as interleaved 32-bit floats, 4 bytes per sample, and counts the
        /// frames for the header.
        /// </summary>
        private static void Record()
        {
            for (int i = 0; i < Block * _ch; i++)
                _rec.Write(_final[i]);
            _recFrames += Block;
        }

        /// <summary>
        /// Clears _rec before writing, so the mixer's _rec != null check stops recording. It then
        /// seeks back and fills in the canonical 44-byte RIFF/WAVE header. For stereo the byte rate
        /// is 48000 * 4 * 2 = 384000 and the block align is 8. The RIFF size is 36 + dataLen,
        /// meaning the file length minus the first 8 bytes.
        /// </summary>
        private static void CloseRecording()
        {
            if (_rec == null) return;
            BinaryWriter w = _rec;
            _rec = null;
            int dataLen = (int)(_recFrames * 4 * _ch);
            w.Seek(0, SeekOrigin.Begin);
            w.Write("RIFF".ToCharArray());
            w.Write(36 + dataLen);
            w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray());
            w.Write(16);
            w.Write((short)3);                 // 32-bit float
            w.Write((short)_ch);
            w.Write(Rate);
            w.Write(Rate * 4 * _ch);
            w.Write((short)(4 * _ch));
            w.Write((short)32);
            w.Write("data".ToCharArray());
            w.Write(dataLen);
            w.Close();
        }

        // ----- denormals -------------------------------------------------
        // Numbers very near zero are slow to compute; flush-to-zero turns
        // them into zero. The control register is per thread, so it is set
        // here. -nodenormfix turns it off.

        private const uint _DN_FLUSH = 0x0100_0000;
        private const uint _MCW_DN = 0x0300_0000;

        [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _controlfp_s(out uint current, uint newValue, uint mask);

        /// <summary>
        /// Must run on the mixer thread itself, which is why Loop calls it first. The mask limits
        /// _controlfp_s to the denormal-control bits. The result code and the previous control word
        /// are logged, and a missing DLL or entry point is caught and only logged.
        /// </summary>
        private static void FlushDenormals()
        {
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nodenormfix") >= 0) return;
            try
            {
                int r = _controlfp_s(out uint cur, _DN_FLUSH, _MCW_DN);
                Debug.Log($"[AUDIO] tiny numbers flushed to zero on the sound thread (result {r}, control 0x{cur:X})");
            }
            catch (Exception e) { Debug.LogWarning("[AUDIO] could not set flush-to-zero: " + e.Message); }
        }

        // ----- the mixer thread ------------------------------------------

        private static void Loop()
        {
            // Each pass waits for room, then renders one block, mixes the buses, shapes levels,
            // measures the time taken, records and pushes. Any exception is logged and the loop
            // keeps going.
            FlushDenormals();
            while (_running)
            {
                try
                {
                    bool direct = AudioOutput.Ready;
                    // A block is produced only when the output can take all of it. On the Godot
                    // path that means at least Block frames free. The 2 ms sleep is well under the
                    // 21.33 ms a block lasts.
                    if (direct ? !AudioOutput.CanPush() : (_out == null || _out.GetFramesAvailable() < Block))
                    {
                        Thread.Sleep(2);
                        continue;
                    }
                    // Silence is still pushed while paused so the output keeps flowing. The
                    // continue skips the DspSample advance.
                    if (Paused)
                    {
                        if (direct)
                        {
                            Array.Clear(_final, 0, _final.Length);
                            AudioOutput.Push(_final, Block, Rate);
                        }
                        else _out.PushBuffer(_silence);
                        continue;
                    }
                    long tP = System.Diagnostics.Stopwatch.GetTimestamp();
                    RenderBlock();
                    long tM = System.Diagnostics.Stopwatch.GetTimestamp();
                    // If the Godot buffer still has at least the hinted number of frames free
                    // after rendering, it was close to empty. With the default hint of
                    // int.MaxValue, this is never counted.
                    if (!direct && _out.GetFramesAvailable() >= _out_capacity_hint) _underruns++;
                    float mv = MasterVolume;
                    // Sources that ignore listener volume sit on _direct and are added after
                    // master volume, so they keep their level.
                    for (int i = 0; i < Block * _ch; i++)
                        _final[i] = _mix[i] * mv + _direct[i];
                    LoadingCue.Mix(_final, Block, _ch);
                    // The key signal drives MasterStage. It is the final mix minus the speech bus,
                    // scaled by the same master volume, so speech does not push down its own
                    // level. The -keyall flag keys on the whole mix instead.
                    if (KeyAll)
                        Array.Copy(_final, _key, Block * _ch);
                    else for (int i = 0; i < Block * _ch; i++)
                        _key[i] = _final[i] - _speech[i] * mv;
                    // Blocks in a row without speech, for the master stage.
                    bool anySpeech = false;
                    for (int i = 0; i < Block * _ch; i++)
                        if (_speech[i] != 0f) { anySpeech = true; break; }
                    _quietBlocks = anySpeech ? 0 : _quietBlocks + 1;
                    // MasterStage is used only for stereo. Its last argument turns true after 95
                    // speech-free blocks in a row, which is 95 * 21.33 ms ≈ 2.03 s. Any other
                    // channel count goes through Limit.
                    if (MasterStage.On && _ch == 2)
                        _master.Process(_final, _key, Block, _quietBlocks > 94);
                    else Limit(_final, Block, _ch);
                    long tE = System.Diagnostics.Stopwatch.GetTimestamp();
                    // ms spans rendering through level shaping and is compared with the block
                    // budget. _masterSum starts after RenderBlock, so it covers the mix-down,
                    // keying and the master stage.
                    double ms = (tE - tP) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    _masterSum += (tE - tM) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    _perfSum += ms; _perfN++; if (ms > _perfMax) _perfMax = ms;
                    if (ms > BlockMs) _overBudget++;
                    // Recording takes place before the mute check, so the file holds the mix even
                    // while output is muted.
                    if (_rec != null) Record();
                    if (IxnoDor.Boot.Muted) Array.Clear(_final, 0, Block * _ch);
                    if (direct)
                        AudioOutput.Push(_final, Block, Rate);
                    else
                    {
                        // Godot takes stereo frames, so only the first two channels are sent. With
                        // one channel, channel 0 is duplicated into both sides.
                        for (int i = 0; i < Block; i++)
                            _push[i] = new Godot.Vector2(_final[i * _ch], _final[i * _ch + (_ch > 1 ? 1 : 0)]);
                        _out.PushBuffer(_push);
                    }
                    Interlocked.Add(ref _dspSample, Block);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    // The short sleep keeps a failure that repeats every block from spinning the
                    // thread at full speed.
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// These default stereo sizes are replaced in Start to match _ch. _src is always Block * 2
        /// because every source renders in stereo. _silence stays all zeros for paused pushes.
        /// </summary>
        private static float[] _mix = new float[Block * 2];
        private static float[] _direct = new float[Block * 2];
        private static float[] _final = new float[Block * 2];
        private static readonly bool KeyAll = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-keyall") >= 0;
        private static float[] _speech = new float[Block * 2];
        private static float[] _key = new float[Block * 2];
        private static readonly float[] _src = new float[Block * 2];
        private static readonly Godot.Vector2[] _push = new Godot.Vector2[Block];
        private static readonly Godot.Vector2[] _silence = new Godot.Vector2[Block];

        // ----- safety limiter --------------------------------------------
        // Used when the master stage is off: one gain for all channels, cut
        // at once when the sum would pass the ceiling, recovered slowly.

        private static int _ch = 2;
        /// <summary>
        /// Peak ceiling for the limiter, applied to the loudest channel of each frame.
        /// </summary>
        private const float LimitCeiling = 0.89f;
        private const float LimitRelease = 0.25f;
        private static float _limGain = 1f;
        // Quietest gain since the last read.
        private static float _limMinThisPeriod = 1f;
        private static readonly MasterStage _master = new();
        private static long _limN, _lim1, _lim3, _lim6;
        private static float _limMinSec = 1f;

        /// <summary>
        /// Each frame's gain is cut at once if the peak times the current gain would pass the
        /// ceiling. For example, a 1.78 peak at gain 1 gives 0.89 / 1.78 = 0.5. The gain then
        /// recovers towards 1 by the factor recover, which is 1 − exp(−1 / 12000) ≈ 8.3e-5 per
        /// frame, closing about 63% of the gap in 0.25 s. _limGain persists across blocks.
        /// </summary>
        private static void Limit(float[] buf, int frames, int ch)
        {
            float recover = 1f - Mathf.Exp(-1f / (Rate * LimitRelease));
            for (int n = 0; n < frames; n++)
            {
                int b = n * ch;
                float pk = 0f;
                for (int c = 0; c < ch; c++)
                {
                    float a = MathF.Abs(buf[b + c]);
                    if (a > pk) pk = a;
                }
                if (pk * _limGain > LimitCeiling) _limGain = LimitCeiling / pk;
                for (int c = 0; c < ch; c++) buf[b + c] *= _limGain;
                // The statistics use the gain actually applied to this frame, before the recovery
                // step below.
                if (_limGain < _limMinThisPeriod) _limMinThisPeriod = _limGain;
                _limN++;
                if (_limGain < 0.891f) _lim1++;   // > 1 dB of gain cut
                if (_limGain < 0.708f) _lim3++;   // > 3 dB
                if (_limGain < 0.5f)  _lim6++;    // > 6 dB
                if (_limGain < _limMinSec) _limMinSec = _limGain;
                _limGain += (1f - _limGain) * recover;
            }
        }

        // Share of time the limiter spent over 1 / 3 / 6 dB of cut, and the
        // deepest instant. Reset on read.
        internal static string TakeLimiterStats()
        {
            // Math.Max(1, ...) avoids a divide by zero when no frames were limited since the last
            // read. The 1e-4 floor caps the deepest reading at −80 dB.
            long n = Math.Max(1, _limN);
            string s = $"over 1 dB {100.0 * _lim1 / n:0}%, over 3 dB {100.0 * _lim3 / n:0}%, over 6 dB {100.0 * _lim6 / n:0}%, deepest {20f * Mathf.Log10(Mathf.Max(_limMinSec, 1e-4f)):0.0} dB";
            _limN = _lim1 = _lim3 = _lim6 = 0;
            _limMinSec = 1f;
            if (MasterStage.On)
            {
                s += $" | master: leveler {_master.LevelerDb:+0.0;-0.0} dB, limiter deepest {_master.DeepestCutDb:0.0} dB, {_master.TakeBands()}, {_master.TakeLimShare()}";
                _master.DeepestCutDb = 0;
            }
            return s;
        }

        // Deepest momentary cut since the last call, in dB. Reset on read.
        internal static float TakeLimiterDb()
        {
            // Has its own minimum, apart from the one TakeLimiterStats uses, so the two readers
            // reset independently. For example, g = 0.5 gives −6.0 dB.
            float g = _limMinThisPeriod;
            _limMinThisPeriod = 1f;
            return 20f * Mathf.Log10(Mathf.Max(g, 1e-4f));
        }

        private static int _out_capacity_hint = int.MaxValue;

        internal static void SetCapacityHint(int frames) => _out_capacity_hint = frames;

        /// <summary>
        /// Read once when the type initialises. -solo3d silences every source below a 0.99 blend,
        /// so only fully 3D sources play, and -solo2d does the reverse. Windowed-sinc resampling is
        /// on unless -nohq3d is given.
        /// </summary>
        private static readonly bool Solo3D = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-solo3d") >= 0;
        private static readonly bool Solo2D = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-solo2d") >= 0;
        internal static readonly bool HqResample = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nohq3d") < 0;

        internal static string TakePerf()
        {
            // Averages over the blocks rendered since the last call, and all counters reset either
            // way. TakeGc runs only when blocks were rendered, so its baselines move only then.
            string s = _perfN == 0 ? "no blocks" :
                $"block avg {_perfSum / _perfN:F2} ms, max {_perfMax:F2} ms (budget {BlockMs:F1} ms), master avg {_masterSum / Math.Max(1, _perfN):F2} ms, over budget {_overBudget}x, output dry {AudioOutput.TakeDry()}x, {TakeGc()}, near-empty buffer {_underruns}x, sources {_snapshot.Length}";
            _underruns = 0; _perfSum = 0; _masterSum = 0; _perfMax = 0; _perfN = 0; _overBudget = 0;
            return s;
        }

        private static int _gc0, _gc1, _gc2; private static TimeSpan _gcPause;

        // Garbage collections, their pause time and the heap size since the
        // last call.
        private static string TakeGc()
        {
            // Returns deltas against the previous call. The first call measures from process start
            // because the baselines start at zero. Heap size is divided by 2^20 to give MB.
            int a = GC.CollectionCount(0), b = GC.CollectionCount(1), c = GC.CollectionCount(2);
            TimeSpan p = GC.GetTotalPauseDuration();
            string s = $"gc {a - _gc0}/{b - _gc1}/{c - _gc2} paused {(p - _gcPause).TotalMilliseconds:0} ms, heap {GC.GetTotalMemory(false) / (1 << 20)} MB";
            _gc0 = a; _gc1 = b; _gc2 = c;
            _gcPause = p;
            return s;
        }

        // ----- render one block ------------------------------------------

        // Mixes every live source into the block buffers.
        private static void RenderBlock()
        {
            // The three buses are cleared because every source adds into them. blockStart and the
            // listener pause flag are read once, so every source in the block sees the same
            // values.
            Array.Clear(_mix, 0, _mix.Length);
            Array.Clear(_direct, 0, _direct.Length);
            Array.Clear(_speech, 0, _speech.Length);
            AudioSource[] snap; long blockStart; bool lp;
            lock (ListLock)
            {
                // The snapshot is an array that is never changed in place. Registrations during
                // this block appear in the next one.
                if (_snapshotDirty) { _snapshot = _sources.ToArray(); _snapshotDirty = false; }
                snap = _snapshot;
            }
            blockStart = DspSample;
            lp = ListenerPaused;
            foreach (AudioSource s in snap)
            {
                // A source that is neither alive nor fading is skipped. One flagged PendingRemove
                // is unregistered here, which only marks the snapshot dirty and does not alter the
                // array being walked.
                if (!s.Alive && !s.Fading)
                {
                    if (!s.PendingRemove)
                        continue;
                    s.PendingRemove = false;
                    Unregister(s);
                    continue;
                }
                // Paused: sources that were not sounding go quiet without
                // being advanced; sources mid-sound are ramped out so the
                // pause never leaves a hard edge.
                if (lp && !s.ignoreListenerPause)
                {
                    if (!s.WasRendering) { RampOnly(s); continue; }
                    s.PauseFade = true;
                }
                bool rendered;
                // The source's Sync lock is held while its voices are read and advanced.
                lock (s.Sync)
                    rendered = RenderSource(s, blockStart);
                // With nothing rendered, the ramp start points jump to the targets.
                if (!rendered) { s.LastL = s.TargetL; s.LastR = s.TargetR; continue; }
                IAudioFilter[] filt = s.Filters;
                // Per-source filters see the stereo _src block, so they are always passed 2
                // channels. bypassEffects skips the whole chain.
                if (!s.bypassEffects) for (int f = 0; f < filt.Length; f++)
                    filt[f].Process(_src, 2);
                // _direct skips both master volume and the listener filter chain, which runs over
                // _mix only.
                float[] dst = s.ignoreListenerVolume ? _direct : _mix;
                int ch = _ch;
                if (ch == 2)
                {
                    for (int i = 0; i < Block * 2; i++)
                        dst[i] += _src[i];
                }
                else
                {
                    // For other channel counts, each source's left and right are added at offsets
                    // 0 and 1 of each output frame, and the remaining channels get nothing from
                    // sources.
                    for (int n = 0; n < Block; n++)
                    {
                        dst[n * ch] += _src[n * 2];
                        dst[n * ch + 1] += _src[n * 2 + 1];
                    }
                }
                // Speech that goes through master volume is also copied to the speech bus, which
                // Loop uses for the key signal and the quiet-block count.
                if (s.isSpeech && !s.ignoreListenerVolume)
                {
                    if (ch == 2)
                    {
                        for (int i = 0; i < Block * 2; i++)
                            _speech[i] += _src[i];
                    }
                    else
                    {
                        for (int n = 0; n < Block; n++)
                        {
                            _speech[n * ch] += _src[n * 2];
                            _speech[n * ch + 1] += _src[n * 2 + 1];
                        }
                    }
                }
            }
            // Runs the listener's filters over the master bus with the output channel count, after
            // every source has been added.
            IAudioFilter[] lf = _listenerFilters;
            for (int f = 0; f < lf.Length; f++) lf[f].Process(_mix, _ch);
        }

        // A paused source that was not sounding only moves its ramp to the
        // target gains.
        private static void RampOnly(AudioSource s) { s.LastL = s.TargetL; s.LastR = s.TargetR; }

        // Writes one block from one source into _src; false if nothing was
        // written.
        private static bool RenderSource(AudioSource s, long blockStart)
        {
            // Returns false, with _src unused, when nothing plays or the whole block is silent.
            // Otherwise it leaves one gain-ramped stereo block in _src. It also keeps the
            // per-source state used by the next block: LastL and LastR, WasRendering and
            // FreshStart.
            AudioSource.Voice m = s.Main;
            bool mActive = m.Active && !m.Paused && m.Clip != null;
            bool anyActive = false;
            foreach (AudioSource.Voice o in s.OneShots)
                if (o.Active && !o.Paused) { anyActive = true; break; }
            if (!mActive && !anyActive)
            {
                // Nothing plays: drop the finished one-shots.
                s.OneShots.RemoveAll(o => !o.Active);
                s.WasRendering = false;
                return false;
            }
            float targetL = s.TargetL, targetR = s.TargetR;
            float lastL = s.LastL, lastR = s.LastR;
            bool fading = s.Fading, pauseFade = s.PauseFade;
            // A fade-out or pause fade targets zero, so this block ramps the sound down to
            // silence.
            if (fading || pauseFade) { targetL = targetR = 0f; }
            if (!s.WasRendering)
            {
                // First block after silence: a fresh start begins at the
                // target, anything else ramps up from zero.
                if (mActive ? m.FreshStart : s.OneShots.Exists(o => o.Active && !o.Paused && o.FreshStart)) { lastL = targetL; lastR = targetR; }
                else { lastL = 0f; lastR = 0f; }
            }
            // FreshStart is used only on the first block a voice sounds.
            m.FreshStart = false;
            foreach (AudioSource.Voice o in s.OneShots) o.FreshStart = false;
            s.WasRendering = true;
            // The unmodified targets are saved as the next block's start point before the solo
            // flags zero this block's local copies.
            s.LastL = targetL; s.LastR = targetR;
            if ((Solo3D && s.spatialBlend < 0.99f) || (Solo2D && s.spatialBlend >= 0.99f))
            { lastL = lastR = targetL = targetR = 0f; }
            // With all four gains at zero, the voices are advanced without being mixed, so they
            // stay in time.
            bool silentAll = targetL == 0f && targetR == 0f && lastL == 0f && lastR == 0f;
            // A silent source still advances its voices.
            Array.Clear(_src, 0, _src.Length);
            float pitch = s.pitch;
            if (mActive) MixVoice(m, s, _src, blockStart, pitch, 1f, silentAll);
            // The list is walked backwards so RemoveAt does not shift entries not yet visited.
            for (int k = s.OneShots.Count - 1; k >= 0; k--)
            {
                AudioSource.Voice o = s.OneShots[k];
                if (!o.Active) { s.OneShots.RemoveAt(k); continue; }
                if (o.Paused) continue;
                MixVoice(o, s, _src, blockStart, pitch, o.Scale, silentAll);
                if (!o.Active) s.OneShots.RemoveAt(k);
            }
            if (silentAll)
            {
                // With nothing audible, a fade or pause fade is already complete, so it ends now
                // and the next sound starts from a fresh ramp.
                if (fading) { s.EndFade(); s.WasRendering = false; }
                if (pauseFade) { s.PauseFade = false; s.WasRendering = false; }
                return false;
            }
            // Ramp from the last block's gains to this block's over one block.
            float invF = 1f / Block;
            // t = (i + 1) / 1024 reaches the target exactly on the last frame. Going from 0 to 1,
            // frame 0 gets 1/1024, frame 511 gets 0.5 and frame 1023 gets 1.
            for (int i = 0; i < Block; i++)
            {
                float t = (i + 1) * invF;
                _src[i * 2 + 0] *= lastL + (targetL - lastL) * t;
                _src[i * 2 + 1] *= lastR + (targetR - lastR) * t;
            }
            // Stereo width for mostly 2D sources, after the gain ramp.
            float w = s.stereoWidth;
            if (w != 1f && s.spatialBlend < 0.5f)
            {
                float half = 0.5f;
                for (int i = 0; i < Block; i++)
                {
                    float L = _src[i * 2], R = _src[i * 2 + 1];
                    float mid = (L + R) * half, St = (L - R) * half * w;
                    _src[i * 2] = mid + St;
                    _src[i * 2 + 1] = mid - St;
                }
            }
            // A finished fade restarts the ramp from zero.
            if (fading) { s.EndFade(); s.WasRendering = false; s.LastL = 0f; s.LastR = 0f; }
            if (pauseFade) { s.PauseFade = false; s.WasRendering = false; s.LastL = 0f; s.LastR = 0f; }
            return true;
        }

        /// <summary>
        /// Builds SINC_PHASES + 1 rows of SINC_TAPS coefficients. Row p is for a fractional offset
        /// of p / 512. Tap k sits at x = k − 7 − frac, so the taps cover source frames i0 − 7 to i0
        /// + 8. A Hann window over ±8 tapers the sinc, and each row is divided by its own sum so a
        /// constant signal keeps unity gain.
        /// </summary>
        private static float[] SincTable(double cutoff)
        {
            float[] h = new float[SINC_TAPS * (SINC_PHASES + 1)];
            const int half = SINC_TAPS / 2;
            for (int p = 0; p <= SINC_PHASES; p++)
            {
                double frac = p / (double)SINC_PHASES, sum = 0;
                for (int k = 0; k < SINC_TAPS; k++)
                {
                    double x = (k - half + 1) - frac;
                    double sinc = Math.Abs(x) < 1e-9 ? 1 : Math.Sin(Math.PI * x * cutoff) / (Math.PI * x * cutoff);
                    double win = 0.5 + 0.5 * Math.Cos(Math.PI * x / half); // Hann
                    if (Math.Abs(x) >= half) win = 0;
                    double v = sinc * win;
                    h[p * SINC_TAPS + k] = (float)v;
                    sum += v;
                }
                for (int k = 0; k < SINC_TAPS; k++) h[p * SINC_TAPS + k] /= (float)sum;
            }
            return h;
        }

        private const int SINC_TAPS = 16, SINC_PHASES = 512;
        private static float[] _sincTable;
        private static readonly Dictionary<int, float[]> _sincByCut = new();
        /// <summary>
        /// step is source frames per output frame. A 44.1 kHz clip at pitch 1 has step 0.91875,
        /// giving cutoff 0.95 and key 95. Step 1.5 gives 0.95 / 1.5 ≈ 0.633, so key 63. Each table
        /// is built on first use under the dictionary lock and reused for every later call with
        /// that key.
        /// </summary>
        private static float[] SincFor(double step)
        {
            // The low-pass sits just under Nyquist and drops further when the
            // step is above one, kept to one table per cutoff.
            int key = (int)Math.Round(Math.Min(0.95, 19 / 20.0 / Math.Max(1, step)) * 100);
            lock (_sincByCut)
            {
                if (!_sincByCut.TryGetValue(key, out float[] h)) _sincByCut[key] = h = SincTable(key / 100.0);
                return h;
            }
        }

        private static void MixSinc(AudioSource.Voice v, float[] dst, int startFrame, int endFrame, double step,
            bool loop, int ch, int frames, float[] data, ref double pos, float scale)
        {
            // Ends and wraps the same way as the linear path in MixVoice, but uses 16 filtered
            // taps per output frame. The fractional position picks the phase row as floor(frac *
            // 512) * 16.
            float[] h = SincFor(step);
            const int half = SINC_TAPS / 2;
            for (int i = startFrame; i < endFrame; i++)
            {
                if (pos >= frames)
                {
                    if (loop) { pos -= frames * Math.Floor(pos / frames); }
                    else { v.Active = false; pos = 0; return; }
                }
                int i0 = (int)pos;
                int phase = (int)((pos - i0) * SINC_PHASES) * SINC_TAPS;
                float L = 0, R = 0;
                for (int k = 0; k < SINC_TAPS; k++)
                {
                    int j = i0 - half + 1 + k;
                    // Past the clip's edges, a non-looping voice treats the missing frames as
                    // zero, while a looping voice reads from the other end of the clip.
                    if (j < 0 || j >= frames) { if (!loop) continue; j = (j % frames + frames) % frames; }
                    float c = h[phase + k];
                    if (ch == 1) { float x = data[j] * c; L += x; R += x; }
                    else { L += data[j * ch] * c; R += data[j * ch + 1] * c; }
                }
                // A Tail voice fades linearly across the block, reaching zero on the last frame.
                float gn = v.Tail ? scale * (1f - (i + 1) / (float)Block) : scale;
                dst[i * 2] += L * gn;
                dst[i * 2 + 1] += R * gn;
                pos += step;
            }
        }

        /// <summary>
        /// Adds one voice into dst from frame start to frame end. It honours StartAt and EndAt,
        /// which are in DSP frames, and resamples by clip rate and pitch with either sinc or linear
        /// interpolation. The voice's position is always stored back in v.Pos.
        /// </summary>
        private static void MixVoice(AudioSource.Voice v, AudioSource s, float[] dst, long blockStart,
            float pitch, float scale, bool advanceOnly)
        {
            AudioClip clip = v.Clip;
            if (clip == null || clip._frames == 0) { v.Active = false; return; }
            int start = 0;
            // A start scheduled after this block leaves the voice waiting. A start inside it
            // begins part-way through. For example, blockStart 10240 with StartAt 10740 gives
            // start = 500.
            if (v.StartAt > blockStart)
            {
                if (v.StartAt >= blockStart + Block) return;
                start = (int)(v.StartAt - blockStart);
            }
            int end = Block;
            // A negative EndAt means no end. One at or before the block start ends the voice, and
            // one inside the block cuts the loop short.
            if (v.EndAt >= 0)
            {
                if (v.EndAt <= blockStart) { v.Active = false; return; }
                if (v.EndAt < blockStart + Block) end = (int)(v.EndAt - blockStart);
            }
            // A pitch of zero or below gives step 0, and the voice then holds its position without
            // ending.
            double step = clip._frequency / (double)Rate * Math.Max(0, pitch);
            if (step <= 0) return;
            // Only the main voice can loop. One-shots always play once.
            bool loop = v == s.Main && s.loop;
            int ch = clip._channels, frames = clip._frames;
            float[] data = clip._data;
            double pos = v.Pos;
            if (advanceOnly)
            {
                // Unheard this block, so the position steps over the same
                // samples and the same end checks.
                pos += step * (end - start);
                if (pos >= frames) { if (loop) pos %= frames; else { v.Active = false; pos = 0; } }
                v.Pos = pos;
                if (v.Tail) v.Active = false;
                return;
            }
            // Sinc is used only when the step is not 1. At step 1 the linear path reads the
            // samples exactly because the fraction stays 0.
            if (HqResample && Math.Abs(step - 1) > 1e-9)
            {
                MixSinc(v, dst, start, end, step, loop, ch, frames, data, ref pos, scale);
                v.Pos = pos;
                if (v.Tail) v.Active = false;
                return;
            }
            for (int i = start; i < end; i++)
            {
                if (pos >= frames)
                {
                    // Subtracting whole multiples of the clip length wraps the position but keeps
                    // its fractional part.
                    if (loop) { pos -= frames * Math.Floor(pos / frames); }
                    else { v.Active = false; pos = 0; break; }
                }
                int i0 = (int)pos;
                float f = (float)(pos - i0);
                int i1 = i0 + 1;
                // On the clip's last frame, interpolation runs towards the first frame when
                // looping, or holds the last value otherwise.
                if (i1 >= frames) i1 = loop ? 0 : i0;
                float L, R;
                if (ch == 1)
                {
                    float a = data[i0];
                    float b = data[i1];
                    L = R = a + (b - a) * f;
                }
                else
                {
                    float a0 = data[i0 * ch];
                    float b0 = data[i1 * ch];
                    float a1 = data[i0 * ch + 1];
                    float b1 = data[i1 * ch + 1];
                    L = a0 + (b0 - a0) * f;
                    R = a1 + (b1 - a1) * f;
                }
                float g = v.Tail ? scale * (1f - (i + 1) / (float)Block) : scale;
                dst[i * 2] += L * g;
                dst[i * 2 + 1] += R * g;
                pos += step;
            }
            if (v.Tail) v.Active = false;
            // A non-looping voice that reaches its end on the final frame of the block is ended
            // now rather than one block later.
            if (v.Active && pos >= frames && !loop) { v.Active = false; pos = 0; }
            v.Pos = pos;
            // Clearing StartAt after this first linear render means later blocks start at frame 0.
            if (v.StartAt >= 0) v.StartAt = -1;
        }
    }
}
