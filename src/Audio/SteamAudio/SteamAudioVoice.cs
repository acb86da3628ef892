/*
 * Spatializes one AudioSource through Steam Audio inside Unity's audio filter callback. LateUpdate
 * on the main thread works out the listener-relative direction, per-band air absorption, an eased
 * occlusion value from wall raycasts and a reflection send gain, and leaves them in volatile
 * fields. OnAudioFilterRead on the audio thread reads those fields, downmixes the block to mono,
 * optionally runs the direct effect, then either pans it in stereo or renders it through the HRTF,
 * applies the global gain and writes it back into the block. Once a reflection slot is assigned
 * and EnsureReflection has built the convolution effect, the same mono block is also sent to the
 * shared reflection mixer. _lock keeps the callback, EnsureReflection and OnDestroy from touching
 * native handles at the same time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using static Phonon;

namespace PathwayToMiririx.Audio.SteamAudio
{
    /// Spatialization comes from SteamAudio's HRTF, direct effect and reflection convolution.
    [RequireComponent(typeof(AudioSource))]
    public sealed class SteamAudioVoice : MonoBehaviour, ISpatialVoice
    {
        private AudioSource _src;
        /// <summary>
        /// Binaural and direct effect handles; _direct stays zero if its creation fails, and the
        /// direct stage is then skipped.
        /// </summary>
        private IntPtr _effect, _direct;
        /// <summary>
        /// Native buffers: mono input, mono output of the direct effect, and the two-channel
        /// binaural output.
        /// </summary>
        private IPLAudioBuffer _inBuf, _midBuf, _outBuf;
        /// <summary>
        /// Managed arrays pinned by the handles below so their addresses can go to the interleave
        /// and deinterleave calls; _monoTmp holds the direct-effect result for the stereo path.
        /// </summary>
        private float[] _inInterleaved, _outInterleaved, _monoTmp;
        private GCHandle _inHandle, _outHandle, _monoHandle;
        /// <summary>
        /// Every buffer is sized to this many frames; a callback block of any other length is
        /// muted.
        /// </summary>
        private int _frameSize;
        private bool _alive;
        /// <summary>
        /// Gains used on the previous stereo block, the start of the next block's ramp.
        /// </summary>
        private float _panL, _panR;
        /// <summary>
        /// While false, the next stereo block starts at its target gains with no ramp.
        /// </summary>
        private bool _panInit;
        private const float STEREO_TRIM = 1.189f;

        /// <summary>
        /// Held by the audio callback, EnsureReflection and OnDestroy, so no effect or buffer is
        /// created or freed in the middle of a block.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Per-band absorption coefficients per unit of distance, used as exp(-coefficient *
        /// distance) in LateUpdate.
        /// </summary>
        private static readonly float[] AIR = { 0.0002f, 0.0017f, 0.0182f };
        // Per-band linear transmission through a standard solid wall.
        private static readonly float[] THROUGH_WALL = { 0.55f, 0.28f, 0.1f };
        /// <summary>
        /// One hit buffer shared by all voices; it is only used from LateUpdate on the main thread,
        /// and hits beyond eight are dropped.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[8];
        /// <summary>
        /// Written on the main thread, read on the audio thread.
        /// </summary>
        private volatile float _air0 = 1, _air1 = 1, _air2 = 1;
        private volatile float _occl = 1;
        /// <summary>
        /// Raycast result, 0 or 1; _occl eases toward it.
        /// </summary>
        private float _occlTarget = 1;
        /// <summary>
        /// Counts LateUpdates so the raycast runs every fourth one.
        /// </summary>
        private int _probeTick;

        public Boolean ReverbSend { get; set; } = true;

        public bool ReflectFirst;

        private IntPtr _refl;
        private IPLAudioBuffer _reflIn, _reflOut;
        private float[] _reflMono;
        private GCHandle _reflHandle;
        private VoiceProbe _probe;
        /// <summary>
        /// Listener distance, kept for the VoiceProbe's distance buckets.
        /// </summary>
        private volatile float _probeDist;
        /// Which slot in SteamAudioReflections.Sources this voice owns (-1: none).
        public volatile int ReflSlot = -1;
        /// <summary>
        /// Scale applied to the reflection send, computed from the source's rolloff in LateUpdate.
        /// </summary>
        private volatile float _reflGain = 1;

        /// <summary>
        /// Builds the reflection convolution effect and its buffers once. Does nothing after
        /// destruction or once the effect exists. Buffers are allocated only after the effect
        /// succeeds; on failure the handle stays zero and the callback skips the reflection send.
        /// </summary>
        public void EnsureReflection()
        {
            lock (_lock)
            {
                if (_refl != IntPtr.Zero || !_alive) return;
                var audio = new IPLAudioSettings { samplingRate = SteamAudioEngine.SampleRate, frameSize = _frameSize };
                var rs = new IPLReflectionEffectSettings
                {
                    type = IPLReflectionEffectType.IPL_REFLECTIONEFFECTTYPE_CONVOLUTION, irSize = SteamAudioReflections.IrSize, numChannels = 4
                };
                if (iplReflectionEffectCreate(SteamAudioEngine.Context, ref audio, ref rs, out _refl) != IPLerror.IPL_STATUS_SUCCESS)
                {
                    _refl = IntPtr.Zero;
                    return;
                }

                iplAudioBufferAllocate(SteamAudioEngine.Context, 1, _frameSize, out _reflIn);
                iplAudioBufferAllocate(SteamAudioEngine.Context, 4, _frameSize, out _reflOut);
                _reflMono = new float[_frameSize];
                _reflHandle = GCHandle.Alloc(_reflMono, GCHandleType.Pinned);
            }
        }

        /// <summary>
        /// Returns the number after flag on the command line, parsed with the invariant culture, or
        /// dflt when the flag is missing, is the last argument, or is followed by something that
        /// isn't a number.
        /// </summary>
        private static float ReadDb(string flag, float dflt)
        {
            var a = System.Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, flag);
            if (i < 0 || i + 1 >= a.Length) return dflt;
            return float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : dflt;
        }

        /// <summary>
        /// Decibels to linear amplitude, 10^(dB/20): the default 8 dB gives about 2.51. Read once,
        /// when the class is first used.
        /// </summary>
        public static readonly float World3DGain = Mathf.Pow(10f, ReadDb("-world3d", 8f) / 20f);

        /// <summary>
        /// Not readonly, so it can be changed at runtime; it switches the direct stage for every
        /// voice.
        /// </summary>
        public static bool DirectOn = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nodirect") < 0;
        /// <summary>
        /// Voices that got through Awake; changes lock on the list itself.
        /// </summary>
        public static readonly List<SteamAudioVoice> Live = new List<SteamAudioVoice>();

        /// <summary>
        /// If engine init or binaural creation fails, the component is disabled and _alive stays
        /// false, so the callback returns at once and OnDestroy leaves AliveCount alone. A failed
        /// direct effect is tolerated.
        /// </summary>
        private void Awake()
        {
            _src = GetComponent<AudioSource>();
            if (!SteamAudioEngine.Init())
            {
                enabled = false;
                return;
            }

            _frameSize = SteamAudioEngine.FrameSize;

            var audio = new IPLAudioSettings { samplingRate = SteamAudioEngine.SampleRate, frameSize = _frameSize };
            var settings = new IPLBinauralEffectSettings { hrtf = SteamAudioEngine.HRTF };
            var err = iplBinauralEffectCreate(SteamAudioEngine.Context, ref audio, ref settings, out _effect);
            if (err != IPLerror.IPL_STATUS_SUCCESS)
            {
                Debug.LogWarning($"[STEAMAUDIO] voice '{name}' create failed: {err}");
                enabled = false;
                return;
            }

            // Mono-in, mono-out: air absorption, occlusion and transmission.
            var dirSettings = new IPLDirectEffectSettings { numChannels = 1 };
            if (iplDirectEffectCreate(SteamAudioEngine.Context, ref audio, ref dirSettings, out _direct) != IPLerror.IPL_STATUS_SUCCESS)
                _direct = IntPtr.Zero;

            iplAudioBufferAllocate(SteamAudioEngine.Context, 1, _frameSize, out _inBuf);
            iplAudioBufferAllocate(SteamAudioEngine.Context, 1, _frameSize, out _midBuf);
            // Phase offset so a bank of voices doesn't raycast on the same frames.
            _probeTick = UnityEngine.Random.Range(0, 4);
            iplAudioBufferAllocate(SteamAudioEngine.Context, 2, _frameSize, out _outBuf);

            _inInterleaved = new float[_frameSize];
            // Two floats per frame: left and right.
            _outInterleaved = new float[_frameSize * 2];
            _inHandle = GCHandle.Alloc(_inInterleaved, GCHandleType.Pinned);
            _monoTmp = new float[_frameSize];
            _monoHandle = GCHandle.Alloc(_monoTmp, GCHandleType.Pinned);
            _outHandle = GCHandle.Alloc(_outInterleaved, GCHandleType.Pinned);
            // Set only after every buffer exists; the callback checks it first.
            _alive = true;
            Interlocked.Increment(ref AliveCount);

            lock (Live) Live.Add(this);
        }

        public bool WetOnly { get; set; }

        private volatile float _dirX, _dirY, _dirZ;
        private volatile bool _hasDirection;

        /// <summary>
        /// With no ears, or with the source at the listener's position, _hasDirection goes false
        /// and the callback leaves the block as the AudioSource produced it.
        /// </summary>
        private void LateUpdate()
        {
            if (!_alive) return;
            var ears = SteamAudioOutput.Ears;
            if (ears == null)
            {
                _hasDirection = false;
                return;
            }

            var local = ears.InverseTransformPoint(transform.position);
            float d = local.magnitude;
            _probeDist = d;
            if (d < 0.0001f)
            {
                _hasDirection = false;
                return;
            }

            _dirX = local.x / d;
            _dirY = local.y / d;
            // Negated so the listener's forward ends up as -z in the direction handed to Steam
            // Audio; the stereo pan reads forward back as -_dirZ.
            _dirZ = -local.z / d;
            _hasDirection = true;

            // High-quality resampling halves every coefficient. At d = 100 the top band passes
            // exp(-1.82) ≈ 0.16, or exp(-0.91) ≈ 0.40 with it on.
            float resample = AudioEngine.HqResample ? 0.5f : 1f;
            _air0 = Mathf.Exp(-AIR[0] * resample * d);
            _air1 = Mathf.Exp(-AIR[1] * resample * d);
            _air2 = Mathf.Exp(-AIR[2] * resample * d);

            // Raycasting is a physics query, so it runs here and not on the audio thread.
            if (_src != null && _src.isPlaying && ++_probeTick % 4 == 0)
                _occlTarget = Blocked(ears, d) ? 0f : 1f;
            // A step of deltaTime/0.18 makes a full swing between 0 and 1 take 0.18 s.
            _occl = Mathf.MoveTowards(_occl, _occlTarget, Time.deltaTime / 0.18f);

            // Floor of 0.02 bounds 1/sqrt(g). With g = 0.25 the send gain is 2; with g = 0.02 it
            // would be 7.07, clamped to 5, or to 2 with high-quality resampling.
            float g = _src != null ? Mathf.Max(_src.Rolloff(d), 0.02f) : 1f;
            _reflGain = Mathf.Clamp(1f / Mathf.Sqrt(g), 1f, AudioEngine.HqResample ? 2f : 5f);
        }

        // Ignores the emitter's own hierarchy, the listener's hierarchy, low steps and small props.
        private bool Blocked(Transform ears, float d)
        {
            const float m = 0.6f;
            // Close sources are never treated as blocked.
            if (d < 1.5f) return false;
            // Both ends are raised to at least 0.4 in height.
            var from = ears.position; from.y = Mathf.Max(from.y, 0.4f);
            var to = transform.position; to.y = Mathf.Max(to.y, 0.4f);
            var delta = to - from;
            float len = delta.magnitude;
            if (len < 1f) return false;
            var dir = delta / len;
            // The ray stops m short of the emitter. Hits are not sorted, so any hit that passes
            // the checks below counts.
            int n = Physics.RaycastNonAlloc(from, dir, _hits, len - m, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var col = _hits[i].collider;
                if (col == null) continue;
                var t = col.transform;
                if (transform.IsChildOf(t) || t.IsChildOf(transform) || t.IsChildOf(ears.root)) continue;
                var s = col.bounds.size;
                // Only colliders at least 2 tall with a horizontal extent of at least 1.5 block.
                if (s.y < 2f) continue;
                if (Mathf.Max(s.x, s.z) < 1.5f) continue;
                return true;
            }
            return false;
        }

        public bool IsPlaying => _src != null && _src.isPlaying;

        /// <summary>
        /// Runs on the audio thread and replaces data in place with the spatialized block.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            lock (_lock)
            {
                if (!_alive) return;
                int frames = data.Length / channels;
                if (frames != _frameSize)
                {
                    for (int i = 0; i < data.Length; i++) data[i] = 0f;
                    return;
                }

                // No direction: the block passes through unprocessed.
                if (!_hasDirection) return;

                if (channels == 1)
                {
                    Array.Copy(data, _inInterleaved, frames);
                }
                else
                {
                    // Averages the channels: a frame of 0.4 and 0.2 gives 0.3.
                    float inv = 1f / channels;
                    for (int f = 0; f < frames; f++)
                    {
                        float s = 0f;
                        for (int c = 0; c < channels; c++) s += data[f * channels + c];
                        _inInterleaved[f] = s * inv;
                    }
                }

                iplAudioBufferDeinterleave(SteamAudioEngine.Context, _inHandle.AddrOfPinnedObject(), ref _inBuf);

                // Reflections into the shared bed, read from the buffer the simulator convolved last.
                int rs = ReflSlot;
                if (rs >= 0 && _refl != IntPtr.Zero && SteamAudioReflections.Ready && !SteamAudioReflections.Paused)
                {
                    var o = new IPLSimulationOutputs();
                    iplSourceGetOutputs(SteamAudioReflections.Sources[rs], IPLSimulationFlags.IPL_SIMULATIONFLAGS_REFLECTIONS, ref o);
                    var rp = o.reflections;
                    if (rp.ir != IntPtr.Zero)
                    {
                        // The header's own dimensions may be stale: set them.
                        rp.type = IPLReflectionEffectType.IPL_REFLECTIONEFFECTTYPE_CONVOLUTION;
                        rp.numChannels = 4;
                        rp.irSize = SteamAudioReflections.IrSize;
                        // Scales a copy so the dry signal in _inInterleaved keeps its level. The
                        // result goes to the shared mixer, not into this block.
                        float g = _reflGain;
                        for (int i = 0; i < frames; i++) _reflMono[i] = _inInterleaved[i] * g;
                        iplAudioBufferDeinterleave(SteamAudioEngine.Context, _reflHandle.AddrOfPinnedObject(), ref _reflIn);
                        iplReflectionEffectApply(_refl, ref rp, ref _reflIn, ref _reflOut, SteamAudioReflections.Mixer);
                    }
                }

                // When on, the result lands in _midBuf, which the later stages read in place of
                // _inBuf.
                bool direct = DirectOn && _direct != IntPtr.Zero;
                if (direct)
                {
                    // Distance 1.0 because the dry path keeps the source's own rolloff.
                    var dp = new IPLDirectEffectParams
                    {
                        flags = IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYAIRABSORPTION |
                                IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYOCCLUSION |
                                IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYTRANSMISSION,
                        transmissionType = IPLTransmissionType.IPL_TRANSMISSIONTYPE_FREQDEPENDENT,
                        distanceAttenuation = 1f,
                        airAbsorption0 = _air0, airAbsorption1 = _air1, airAbsorption2 = _air2,
                        directivity = 1f,
                        occlusion = _occl,
                        transmission0 = THROUGH_WALL[0], transmission1 = THROUGH_WALL[1], transmission2 = THROUGH_WALL[2],
                    };
                    iplDirectEffectApply(_direct, ref dp, ref _inBuf, ref _midBuf);
                }

                // Stereo mode skips the HRTF and uses a plain pan.
                if (SoundMode.Stereo)
                {
                    float[] mono = _inInterleaved;
                    if (direct)
                    {
                        iplAudioBufferInterleave(SteamAudioEngine.Context, ref _midBuf, _monoHandle.AddrOfPinnedObject());
                        mono = _monoTmp;
                    }

                    // Equal-power pan across the front half, dimmed when the source is behind; ramps from the previous block's gains.
                    float left = 0.7071f, right = 0.7071f;
                    if (_hasDirection)
                    {
                        float fwd = -_dirZ;
                        float horiz = Mathf.Sqrt(_dirX * _dirX + fwd * fwd);
                        // Only the horizontal plane counts. x/horiz in [-1, 1] maps to an angle
                        // from 0 to π/2: hard right gives left 0 and right 1, straight ahead gives
                        // 0.7071 for both.
                        float pan = ((horiz > 0.0001f ? Mathf.Clamp(_dirX / horiz, -1f, 1f) : 0f) + 1f) * 0.25f * Mathf.PI;
                        // Behind the listener the gain falls from 1 toward 0.794 as -fwd/horiz
                        // grows; straight behind gives 0.794.
                        float behind = fwd < 0f ? Mathf.Lerp(1f, 0.794f, -fwd / Mathf.Max(horiz, 0.0001f)) : 1f;
                        left = Mathf.Cos(pan) * behind;
                        right = Mathf.Sin(pan) * behind;
                    }

                    // The first stereo block, or the first one after the binaural path, snaps to
                    // its target.
                    if (!_panInit)
                    {
                        _panL = left;
                        _panR = right;
                        _panInit = true;
                    }

                    for (int f = 0; f < frames; f++)
                    {
                        // u runs from 1/frames to 1, so the last sample reaches the new gain
                        // exactly and the next block ramps on from there.
                        float u = (f + 1f) / frames;
                        float s = mono[f];
                        _outInterleaved[f * 2] = s * Mathf.Lerp(_panL, left, u) * STEREO_TRIM;
                        _outInterleaved[f * 2 + 1] = s * Mathf.Lerp(_panR, right, u) * STEREO_TRIM;
                    }

                    _panL = left;
                    _panR = right;
                }
                else
                {
                    // Returning to stereo later starts fresh instead of ramping from stale gains.
                    _panInit = false;
                    var bp = new IPLBinauralEffectParams
                    {
                        direction = new IPLVector3(_dirX, _dirY, _dirZ),
                        interpolation = IPLHRTFInterpolation.IPL_HRTFINTERPOLATION_BILINEAR,
                        spatialBlend = 1f,
                        hrtf = SteamAudioEngine.HRTF,
                        peakDelays = IntPtr.Zero,
                    };
                    if (direct) iplBinauralEffectApply(_effect, ref bp, ref _midBuf, ref _outBuf);
                    else iplBinauralEffectApply(_effect, ref bp, ref _inBuf, ref _outBuf);

                    iplAudioBufferInterleave(SteamAudioEngine.Context, ref _outBuf, _outHandle.AddrOfPinnedObject());
                }

                // Compares the mono input with the spatialized output before the global gain. The
                // probe is created on the audio thread the first time it is needed.
                if (VoiceProbe.On)
                {
                    _probe ??= new VoiceProbe();
                    _probe.Measure(_inInterleaved, _outInterleaved, frames, _probeDist);
                }

                float g2 = World3DGain;
                if (g2 != 1f) for (int i = 0; i < _outInterleaved.Length; i++) _outInterleaved[i] *= g2;

                // Block peak; only blocks that are not silent add to BlockPeakSum and
                // BlockPeakCount.
                float p = 0;
                for (int i = 0; i < _outInterleaved.Length; i++)
                {
                    float v = _outInterleaved[i];
                    if (v < 0) v = -v;
                    if (v > p) p = v;
                }
                _peakOut = p;
                if (p > 0)
                {
                    BlockPeakSum += p;
                    Interlocked.Increment(ref BlockPeakCount);
                }

                // Stereo is copied straight back; mono averages left and right; with more
                // channels, all are zeroed and only the first two are filled.
                if (channels == 2)
                    Array.Copy(_outInterleaved, data, data.Length);
                else if (channels == 1)
                {
                    for (int f = 0; f < frames; f++) data[f] = 0.5f * (_outInterleaved[f * 2] + _outInterleaved[f * 2 + 1]);
                }
                else
                {
                    for (int i = 0; i < data.Length; i++) data[i] = 0f;
                    for (int f = 0; f < frames; f++)
                    {
                        data[f * channels] = _outInterleaved[f * 2];
                        data[f * channels + 1] = _outInterleaved[f * 2 + 1];
                    }
                }
            }
        }

        /// <summary>
        /// Statics summed over all voices; AliveCount counts voices that finished Awake and are not
        /// yet destroyed.
        /// </summary>
        private volatile float _peakOut;
        public static float BlockPeakSum;
        public static int BlockPeakCount;
        public static int AliveCount;

        /// <summary>
        /// Taking _lock lets a running callback finish first, and because _alive ends up false, any
        /// later callback returns at once. The counter is decremented only for voices Awake
        /// counted.
        /// </summary>
        private void OnDestroy()
        {
            lock (_lock)
            {
                if (_alive) Interlocked.Decrement(ref AliveCount);
                lock (Live) Live.Remove(this);
                ReflSlot = -1;
                if (_refl != IntPtr.Zero)
                {
                    var r = _refl;
                    iplReflectionEffectRelease(ref r);
                    _refl = IntPtr.Zero;
                }

                // Buffers are freed only while the engine context still exists.
                if (SteamAudioEngine.Context != IntPtr.Zero)
                {
                    // Free against the live context only: once the context is gone the buffers went with it.
                    if (_reflIn.data != IntPtr.Zero) iplAudioBufferFree(SteamAudioEngine.Context, ref _reflIn);
                    if (_reflOut.data != IntPtr.Zero) iplAudioBufferFree(SteamAudioEngine.Context, ref _reflOut);
                }

                if (_reflHandle.IsAllocated) _reflHandle.Free();

                _alive = false;
                if (_effect != IntPtr.Zero)
                {
                    var e = _effect;
                    iplBinauralEffectRelease(ref e);
                    _effect = IntPtr.Zero;
                }
                if (_direct != IntPtr.Zero)
                {
                    var d = _direct;
                    iplDirectEffectRelease(ref d);
                    _direct = IntPtr.Zero;
                }
                if (SteamAudioEngine.Context != IntPtr.Zero)
                {
                    if (_inBuf.data != IntPtr.Zero) iplAudioBufferFree(SteamAudioEngine.Context, ref _inBuf);
                    if (_midBuf.data != IntPtr.Zero) iplAudioBufferFree(SteamAudioEngine.Context, ref _midBuf);
                    if (_outBuf.data != IntPtr.Zero) iplAudioBufferFree(SteamAudioEngine.Context, ref _outBuf);
                }
                if (_inHandle.IsAllocated) _inHandle.Free();
                if (_outHandle.IsAllocated) _outHandle.Free();
                if (_monoHandle.IsAllocated) _monoHandle.Free();
            }
        }
    }
}
