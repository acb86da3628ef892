using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Takes over the AudioSource's output: the audio callback silences each block and streams a
    /// filtered mono copy to two OpenAL sources, the main voice and a ground echo.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class OpenAlVoice : MonoBehaviour, ISpatialVoice
    {
        /// <summary>
        /// Filters use OpenAL's sample rate because OpenAL plays the result. On any failure the
        /// component disables itself with _alive false, so the other methods do nothing.
        /// </summary>
        void Awake()
        {
            _src = GetComponent<AudioSource>();
            if (!OpenAl.Init()) { enabled = false; return; }
            int sr = OpenAl.SampleRate;
            _hp = Biquad.HighPass(sr, 700f, 0.707f);
            _shelf = Biquad.HighShelf(sr, 4000f, 0.5f, 11f);
            _peak = Biquad.Peaking(sr, 8000f, 1.0f, 0f);
            _presence = Biquad.Peaking(sr, FRONT_FREQ, FRONT_Q, FRONT_DB);
            // Echo delay in samples: 0.008 s at 48000 Hz is 384. The floor of 1 keeps the modulo
            // in Filter from dividing by zero.
            _delay = new float[Mathf.Max(1, Mathf.RoundToInt(ECHO_SECONDS * sr))];

            uint[] src = new uint[2], filt = new uint[2];
            AudioWatchdog.Mark("voice Awake: waiting for OpenAl.Lock");
            lock (OpenAl.Lock)
            {
                AudioWatchdog.Mark("voice Awake: alGenSources/filters");
                OpenAl.alGetError();
                OpenAl.alGenSources(2, src);
                if (OpenAl.alGetError() != OpenAl.AL_NO_ERROR)
                {
                    Debug.LogWarning($"[OPENAL] out of sources (limit 1024) — '{name}' has no 3D voice");
                    enabled = false; return;
                }
                OpenAl.alGenFilters(2, filt);
                for (int i = 0; i < 2; i++)
                {
                    // Relative sources take listener-space positions, which is what LateUpdate
                    // computes from the ears.
                    OpenAl.alSourcei(src[i], OpenAl.AL_SOURCE_RELATIVE, OpenAl.AL_TRUE);
                    OpenAl.alSourcef(src[i], OpenAl.AL_GAIN, 0f);                  // silent until the first LateUpdate
                    OpenAl.alSourcef(src[i], OpenAl.AL_MAX_GAIN, 4f);              // room for the boost from below
                    OpenAl.alFilteri(filt[i], OpenAl.AL_FILTER_TYPE, OpenAl.AL_FILTER_LOWPASS);
                }
            }
            _main = src[0]; _echo = src[1];
            _mainFilter = filt[0]; _echoFilter = filt[1];
            _alive = true;
            AudioWatchdog.Mark("voice Awake: done");
        }

        void LateUpdate()
        {
            if (!_alive) return;
            Transform ears = OpenAlOutput.Ears;
            if (ears == null) return;

            // position relative to the ears; OpenAL gets it as (x, y, -z)
            Vector3 rel = ears.InverseTransformPoint(transform.position);
            float dMeters = rel.magnitude;
            Vector3 dir = dMeters > 1e-3f ? rel / dMeters : Vector3.forward;

            // Head shadow from how far behind you it is: straight ahead is untouched,
            // due behind costs the dry sound.
            float behind = Mathf.Max(0f, -dir.z);
            float above = Mathf.Max(0f, dir.y);
            float below = Mathf.Max(0f, -dir.y);

            // what actually changes between ahead/above/behind/below:
            // how bright's left in it, how close to full it stays, and how loud it gets
            float dry = 1f - BEHIND_MUFFLE * Mathf.Pow(behind, 0.8f);
            // Worked: due behind and level gives dry = 1 - 0.88 = 0.12; straight below multiplies
            // by 1 - 0.9 = 0.1.
            dry       *= 1f - BELOW_MUFFLE * Mathf.Pow(below, 0.6f);
            // Ranges from 1 to 3. Straight below triples the gain.
            float boost = 1f + 2f * below;

            // overhead directions get the boosted high band
            _bright = Mathf.Pow(above, 2.5f);

            // closeness to dead-ahead, squared
            _front = (dir.z > 0f) ? dir.z * dir.z : 0f;

            _echoOn = above > 1e-3f;

            // most sources have nothing to say most of the time, so don't say it —
            // a sleeping source only updates every few frames
            if (_asleep && (Time.frameCount + (int)(_main % SLEEP_UPDATE_FRAMES)) % SLEEP_UPDATE_FRAMES != 0) return;
            _gain = _src != null && _src.enabled && !_src.mute && isActiveAndEnabled ? 1f : 0f;

            int reverbSlot = ReverbSend ? (int)OpenAl.ReverbSlot : 0;
            AudioWatchdog.Mark("voice LateUpdate: waiting for OpenAl.Lock");
            long _t0 = AudioPerf.Now();
            try
            {
                lock (OpenAl.Lock)
                {
                    if (!OpenAl.Ready) return;
                    AudioWatchdog.Mark("voice LateUpdate: setting source params");
                    // Unity has +z forward and the OpenAL listener faces -z, hence the negated z.
                    OpenAl.alSource3f(_main, OpenAl.AL_POSITION, rel.x, rel.y, -rel.z);
                    OpenAl.alSourcef(_main, OpenAl.AL_GAIN, _gain * boost);
                    // With WetOnly the direct path is zeroed and only the reverb send is heard.
                    OpenAl.alFilterf(_mainFilter, OpenAl.AL_LOWPASS_GAIN, WetOnly ? 0f : 1f);
                    OpenAl.alFilterf(_mainFilter, OpenAl.AL_LOWPASS_GAINHF, dry);
                    // OpenAL copies a filter's values when it is attached, so it is re-attached
                    // after every change or the new values would not apply.
                    OpenAl.alSourcei(_main, OpenAl.AL_DIRECT_FILTER, (int)_mainFilter);
                    // The two zeros are the send index and no filter, so the reverb send is not
                    // muffled by direction.
                    OpenAl.alSource3i(_main, OpenAl.AL_AUXILIARY_SEND_FILTER, reverbSlot, 0, 0);

                    // the ground bounce: the same wavefront, arriving late and from underfoot
                    // by the length of the detour it took off the bare earth
                    OpenAl.alSource3f(_echo, OpenAl.AL_POSITION, rel.x, -rel.y - 2f * EAR_HEIGHT, -rel.z);
                    // Straight overhead the echo is 0.45 of the main voice; at ear level or lower
                    // it is silent.
                    OpenAl.alSourcef(_echo, OpenAl.AL_GAIN, _gain * ECHO_GAIN * above);
                    OpenAl.alFilterf(_echoFilter, OpenAl.AL_LOWPASS_GAIN, WetOnly ? 0f : 1f);
                    OpenAl.alFilterf(_echoFilter, OpenAl.AL_LOWPASS_GAINHF, 0.5f * dry);
                    OpenAl.alSourcei(_echo, OpenAl.AL_DIRECT_FILTER, (int)_echoFilter);
                    OpenAl.alSource3i(_echo, OpenAl.AL_AUXILIARY_SEND_FILTER, reverbSlot, 0, 0);
                }
            }
            finally { AudioPerf.MainLock(AudioPerf.Now() - _t0); }
        }

        /// <summary>The built-in rolloff's value at distance <paramref name="d"/>: 0..1 linear gain.
        /// Custom samples the curve, Linear clamps ((max - d)/(max - min)),
        /// Logarithmic is min/d.</summary>
        public static float Rolloff(AudioSource s, float d)
        {
            switch (s.rolloffMode)
            {
                case AudioRolloffMode.Custom:
                    AnimationCurve c = s.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                    // The curve's x axis is d as a fraction of maxDistance. No curve, or a zero
                    // maxDistance, gives full gain.
                    return c != null && s.maxDistance > 0f ? Mathf.Clamp01(c.Evaluate(d / s.maxDistance)) : 1f;
                case AudioRolloffMode.Linear:
                    // The 0.001 floor avoids dividing by zero when min equals max. Example: min 1,
                    // max 20, d 10 gives 10/19, about 0.53.
                    return Mathf.Clamp01((s.maxDistance - d) / Mathf.Max(0.001f, s.maxDistance - s.minDistance));
                default: // Logarithmic: min / d
                    return d <= s.minDistance ? 1f : s.minDistance / d;
            }
        }

        /// <summary>
        /// Runs on the audio thread, hence _lock and the volatile fields shared with LateUpdate.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            // data is this source's signal for the block about to play. We take it,
            // queue a copy for OpenAl, and leave the callback silent.
            AudioWatchdog.Mark("voice filter: waiting for voice lock");
            long _t0 = AudioPerf.Now();
            try { Filter(data, channels); }
            finally { AudioPerf.Voice(AudioPerf.Now() - _t0); }
        }

        void Filter(float[] data, int channels)
        {
            lock (_lock)
            {
                if (!_alive) return;
                int frames = data.Length / channels;

                // most sources are silent most of the time — so say nothing, and return before
                // touching OpenAL at all
                bool silent = true;
                for (int i = 0; i < data.Length; i++) if (data[i] != 0f) { silent = false; break; }
                if (silent)
                {
                    _wasSilent = true;                  // clears the echo line on the next real block
                    // Sleep starts on the 26th silent block in a row and ends on the next block
                    // with signal.
                    if (++_silentBlocks > SLEEP_AFTER_BLOCKS) _asleep = true;
                    return;
                }
                _silentBlocks = 0;
                _asleep = false;
                // Silent blocks never write to the delay line, so it still holds audio from before
                // the gap. Clearing it keeps that old tail out of the echo.
                if (_wasSilent) { _wasSilent = false; Array.Clear(_delay, 0, _delay.Length); _delayPos = 0; }

                if (_mono.Length < frames) { _mono = new float[frames]; _echoBlock = new float[frames]; }

                // Snapshot so a mid-block change lands next block.
                float bright = _bright;
                float front  = _front;
                float invChannels = 1f / channels;
                float phaseFix = 1f;
                if (channels == 2)
                {
                    // rescale the channel average so a signal weighted to one side
                    // doesn't lose level when the two are averaged
                    double l0 = 0, r0 = 0;
                    for (int i = 0; i < frames; i++)
                    {
                        float l = data[i * 2], r = data[i * 2 + 1];
                        l0 += l * l; r0 += r * r;
                    }
                    double lRms = Math.Sqrt(l0 / frames), rRms = Math.Sqrt(r0 / frames);
                    // quadrature mean over arithmetic mean: a balanced pair gives ratio 1
                    if (lRms + rRms > 1e-9)
                        phaseFix = (float)(Math.Sqrt((lRms * lRms + rRms * rRms) / 2.0)
                                           / ((lRms + rRms) / 2.0));
                }

                // Collect mono, run per-source EQ, queue a copy for OpenAL. Output is silence —
                // the listener hears nothing from this AudioSource.
                for (int i = 0; i < frames; i++)
                {
                    float m = 0f;
                    for (int c = 0; c < channels; c++) m += data[i * channels + c];
                    m *= invChannels * phaseFix;               // channel average: native 3D gain is per-source, not per-channel
                    _rawMono += m * m;
                    if (channels >= 2)
                    {
                        _rawL += data[i * channels] * data[i * channels];
                        _rawR += data[i * channels + 1] * data[i * channels + 1];
                    }

                    // straight ahead: +6 dB presence at 4.5 kHz
                    m += front * (_presence.Run(m) - m);

                    // 0.9 keeps the boosted band from reading as too loud
                    float hfBoost = 0.9f * _peak.Run(_shelf.Run(_hp.Run(m)));

                    // brightness blends in the boosted band
                    float pressure = m + bright * (hfBoost - m);
                    _mono[i] = pressure;
                    _sumSq += pressure * pressure;
                    // Read before write: each sample comes back _delay.Length samples later, which
                    // is ECHO_SECONDS.
                    _echoBlock[i] = _delay[_delayPos];
                    _delay[_delayPos] = pressure;        // the bounce passes through the delay
                    _delayPos = (_delayPos + 1) % _delay.Length;
                }
                Array.Clear(data, 0, data.Length);       // make the AudioSource itself silent
                _count += frames;
                _rawCount += frames;

                AudioWatchdog.Mark("voice filter: waiting for OpenAl.Lock");
                // Lock order is _lock then OpenAl.Lock, as in OnDestroy. Taking them in the other
                // order elsewhere could deadlock against the audio thread.
                lock (OpenAl.Lock)
                {
                    if (!OpenAl.Ready) return;
                    AudioWatchdog.Mark("voice filter: streaming to OpenAL");
                    Stream(_main, _freeMain, _mono, frames);
                    if (_echoOn) Stream(_echo, _freeEcho, _echoBlock, frames);
                }
                AudioWatchdog.Mark("voice filter: done");
            }
        }

        // OpenAl.Lock held.
        void Stream(uint src, Queue<uint> free, float[] block, int frames)
        {
            OpenAl.alGetSourcei(src, OpenAl.AL_BUFFERS_PROCESSED, out int processed);
            while (processed > 0)
            {
                int n = Math.Min(processed, _unq.Length);
                OpenAl.alSourceUnqueueBuffers(src, n, _unq);
                for (int i = 0; i < n; i++) free.Enqueue(_unq[i]);
                processed -= n;
            }

            // a source that starved (signal stopped for a block) goes STOPPED, not INITIAL
            OpenAl.alGetSourcei(src, OpenAl.AL_SOURCE_STATE, out int state);
            if (state == OpenAl.AL_STOPPED) OpenAl.alSourceRewind(src);
            OpenAl.alGetSourcei(src, OpenAl.AL_BUFFERS_QUEUED, out int queued);
            // don't let a muted-then-unmuted source dump a backlog of stale audio
            if (queued >= MAX_QUEUED) return;

            uint buf;
            if (free.Count > 0) buf = free.Dequeue();
            else { OpenAl.alGenBuffers(1, _one); buf = _one[0]; }

            // the scratch array may be longer than the block — hand OpenAL exactly the block
            if (block.Length != frames)
            {
                float[] exact = new float[frames];
                Array.Copy(block, exact, frames);
                block = exact;
            }
            OpenAl.alBufferData(buf, OpenAl.AL_FORMAT_MONO_FLOAT32, block, frames * 4, OpenAl.SampleRate);
            _one[0] = buf;
            OpenAl.alSourceQueueBuffers(src, 1, _one);

            OpenAl.alGetSourcei(src, OpenAl.AL_SOURCE_STATE, out int nowState);
            // Playback starts only with at least two blocks queued, which gives one block of
            // slack. This also restarts a source that starved.
            if (nowState != OpenAl.AL_PLAYING && queued + 1 >= 2) OpenAl.alSourcePlay(src);
        }

        void OnDestroy()
        {
            AudioWatchdog.Mark("voice OnDestroy: waiting for voice lock");
            // _alive is cleared under _lock, so an audio callback already running finishes first
            // and later ones return early.
            lock (_lock)
            {
                if (!_alive) return;
                _alive = false;
                AudioWatchdog.Mark("voice OnDestroy: waiting for OpenAl.Lock");
                lock (OpenAl.Lock)
                {
                    AudioWatchdog.Mark("voice OnDestroy: deleting sources");
                    if (!OpenAl.Ready) return;
                    uint[] sources = { _main, _echo };
                    for (int i = 0; i < 2; i++)
                    {
                        OpenAl.alSourceStop(sources[i]);
                        // Once stopped, every queued buffer counts as processed, so unqueue them
                        // into the free list and delete them with the others below.
                        Queue<uint> freeList = i == 0 ? _freeMain : _freeEcho;
                        OpenAl.alGetSourcei(sources[i], OpenAl.AL_BUFFERS_PROCESSED, out int done);
                        while (done > 0)
                        {
                            int n = Math.Min(done, _unq.Length);
                            OpenAl.alSourceUnqueueBuffers(sources[i], n, _unq);
                            for (int k = 0; k < n; k++) freeList.Enqueue(_unq[k]);
                            done -= n;
                        }
                        OpenAl.alSourcei(sources[i], OpenAl.AL_BUFFER, OpenAl.AL_NONE);
                    }
                    OpenAl.alDeleteSources(2, sources);
                    uint[] filt = { _mainFilter, _echoFilter };
                    OpenAl.alDeleteFilters(2, filt);
                    var all = new List<uint>(_freeMain);
                    all.AddRange(_freeEcho);
                    if (all.Count > 0) OpenAl.alDeleteBuffers(all.Count, all.ToArray());
                }
            }
        }

        readonly object _lock = new object();

        /// <summary>True (default) sends this voice to the reverb bus.</summary>
        public bool ReverbSend { get; set; } = true;
        uint _main, _echo;
        uint _mainFilter, _echoFilter;
        AudioSource _src;
        bool _alive;
        int _delayPos;

        const float BEHIND_MUFFLE = 0.88f;     // how much high end is lost due behind
        const float BELOW_MUFFLE  = 0.9f;
        const float FRONT_FREQ    = 4500f;
        const float FRONT_Q       = 0.9f;
        const float FRONT_DB      = 6f;
        const float ECHO_GAIN     = 0.45f;     // how hard the bounce hits above your head
        const float ECHO_SECONDS  = 0.008f;
        const float EAR_HEIGHT    = 1.6f;
        const int MAX_QUEUED      = 8;         // bounded latency

        readonly Queue<uint> _freeMain = new Queue<uint>(), _freeEcho = new Queue<uint>();
        readonly uint[] _one = new uint[1];
        readonly uint[] _unq = new uint[16];
        float[] _mono = new float[1024];
        float[] _echoBlock = new float[1024];
        float[] _delay = new float[1];
        volatile bool _asleep = true;           // true until the first real block, and again
                                                //   after a run of silent blocks
        bool _wasSilent = true;
        const int SLEEP_AFTER_BLOCKS = 25;      // ~0.5 s of silence before relaxing
        const int SLEEP_UPDATE_FRAMES = 10;     //  a sleeping source still tracks its position
                                                //  a little, staggered by source id so the work
                                                //  never bunches into one frame
        Biquad _hp, _shelf, _peak, _presence;
        volatile float _bright;       // 0..1 how much of the overhead band is blended in
        volatile float _front;        // closeness to dead-ahead, 0..1
        volatile float _gain;         // 1 while the source is enabled and unmuted, else 0
        volatile bool _echoOn;        // whether the ground bounce plays
        int _silentBlocks;
        double _sumSq;
        long _count;

        // Raw input tally, before any filtering.
        double _rawMono, _rawL, _rawR;
        long _rawCount;

        /// <summary>RMS of the raw input since the last call, mono and per channel, resetting the tallies.</summary>
        public (float mono, float l, float r) TakeRaw()
        {
            lock (_lock)
            {
                double n = Math.Max(1L, _rawCount);
                var o = ((float)Math.Sqrt(_rawMono / n), (float)Math.Sqrt(_rawL / n),
                         (float)Math.Sqrt(_rawR / n));
                _rawMono = _rawL = _rawR = 0; _rawCount = 0;
                return o;
            }
        }

        /// <summary>This voice's output level (linear RMS) since the last call, resetting the tallies.</summary>
        public float TakeLevel()
        {
            lock (_lock)
            {
                float rms = _count > 0 ? (float)Math.Sqrt(_sumSq / _count) : 0f;
                _sumSq = 0; _count = 0;
                // Scaled by _gain and the master gain only. The below boost, echo and distance are
                // not included.
                return rms * _gain * OpenAl.MasterGain;
            }
        }

        public bool WetOnly { get; set; }

        // Biquads, trimmed to what the OpenAL-only pipeline needs.
        // Direct form I with the recurrence unrolled into the two last inputs and outputs;
        // coefficients are already scaled by a0. Run() sits in the per-sample loop, so
        // everything it touches is local and nothing allocates.
        [StructLayout(LayoutKind.Sequential)]
        struct Biquad
        {
            float b0, b1, b2, a1, a2;
            float x1, x2, y1, y2;

            public float Run(float x)
            {
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x;
                y2 = y1; y1 = y;
                return y;
            }

            static Biquad Norm(float b0, float b1, float b2, float a0, float a1, float a2)
                => new Biquad { b0 = b0 / a0, b1 = b1 / a0, b2 = b2 / a0, a1 = a1 / a0, a2 = a2 / a0 };

            public static Biquad HighPass(int sr, float f, float q)
            {
                float w = 2f * Mathf.PI * f / sr, alpha = Mathf.Sin(w) / (2f * q), c = Mathf.Cos(w);
                return Norm((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + alpha, -2 * c, 1 - alpha);
            }

            public static Biquad HighShelf(int sr, float f, float q, float db)
            {
                // A is the square root of the linear gain: 11 dB gives A ≈ 1.88 and a top band
                // about 3.55 times louder.
                float A = Mathf.Pow(10f, db / 40f), w = 2f * Mathf.PI * f / sr;
                float c = Mathf.Cos(w), alpha = Mathf.Sin(w) / (2f * q), beta = 2f * Mathf.Sqrt(A) * alpha;
                return Norm(A * (A + 1 + (A - 1) * c + beta), -2 * A * (A - 1 + (A + 1) * c),
                            A * (A + 1 + (A - 1) * c - beta), A + 1 - (A - 1) * c + beta,
                            2 * (A - 1 - (A + 1) * c), A + 1 - (A - 1) * c - beta);
            }

            public static Biquad Peaking(int sr, float f, float q, float db)
            {
                // At 6 dB, A ≈ 1.41 and the centre gets twice the amplitude. At 0 dB, A is 1 and
                // the output equals the input.
                float A = Mathf.Pow(10f, db / 40f), w = 2f * Mathf.PI * f / sr;
                float alpha = Mathf.Sin(w) / (2f * q), c = Mathf.Cos(w);
                return Norm(1 + alpha * A, -2 * c, 1 - alpha * A, 1 + alpha / A, -2 * c, 1 - alpha / A);
            }
        }
    }

    public sealed class PerimeterTree : MonoBehaviour { }
}
