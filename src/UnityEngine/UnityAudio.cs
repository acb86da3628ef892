/*
 * Implements a Unity-style audio API on Godot. Clips hold interleaved float PCM in memory. Sources
 * keep their playback state in Voice objects guarded by a per-source lock and register with
 * AudioEngine when they start. The low- and high-pass filters run a per-channel biquad over
 * interleaved blocks and tell AudioEngine when they appear or go away. Stopping an audibly
 * rendering source only sets Fading, and EndFade later clears its voices; destroying a source
 * mid-fade leaves it registered with PendingRemove set. Several members return fixed values or
 * zero-filled buffers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Godot;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Samples are interleaved frame by frame: channel c of frame n sits at n * _channels + c.
        /// _frames counts frames, not floats.
        /// </summary>
        internal float[] _data = Array.Empty<float>();
        internal int _channels = 1, _frames;
        internal int _frequency = 44100;
        public int channels => _channels;
        public int frequency => _frequency;
        public int samples => _frames;
        /// <summary>
        /// Converts frames to seconds, so 88200 frames at 44100 Hz give 2 s. A zero or negative
        /// frequency yields 0 instead of dividing by zero.
        /// </summary>
        public float length => _frequency <= 0 ? 0 : (float)_frames / _frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool ambisonic => false;
        public bool loadInBackground => false;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Channels are forced to at least 1, so buffer sizing and offset math never multiply
            // by zero.
            var c = new AudioClip { name = name, _channels = Math.Max(1, channels), _frequency = frequency, _frames = lengthSamples };
            // The long cast keeps the frames-times-channels product from overflowing int. For
            // example, 1024 stereo frames give 2048 floats.
            c._data = new float[(long)lengthSamples * c._channels];
            return c;
        }
        internal static AudioClip FromPcm(string name, float[] interleaved, int channels, int frequency)
            => new AudioClip { name = name, _data = interleaved, _channels = channels, _frequency = frequency, _frames = interleaved.Length / channels };
        public bool SetData(float[] data, int offsetSamples) // Unity: offset is in samples (frames), not floats
        {
            if (data == null) return false;
            // The offset is in frames, so it is scaled to a float index: offset 10 on a stereo
            // clip starts at index 20.
            int o = offsetSamples * _channels;
            // The copy is clamped to the space left after the offset. An offset at or past the end
            // copies nothing but still returns true.
            int n = Math.Min(data.Length, _data.Length - o);
            if (n > 0) Array.Copy(data, 0, _data, o, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int o = offsetSamples * _channels;
            // Max(0, …) keeps the count from going negative when the offset lies beyond the clip.
            int n = Math.Min(data.Length, Math.Max(0, _data.Length - o));
            if (n > 0) Array.Copy(_data, o, data, 0, n);
            // Whatever the clip could not supply is zeroed. With a 100-float buffer and 60 floats
            // available, indices 60–99 are cleared.
            if (n < data.Length) Array.Clear(data, Math.Max(0, n), data.Length - Math.Max(0, n));
            return true;
        }
    }

    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>
        /// Holds the most recently enabled listener. Disabling or destroying a listener clears this
        /// only if that listener is still the active one.
        /// </summary>
        internal static AudioListener Active;
        private static float _volume = 1f;
        public static float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public static bool pause { get; set; }
        internal override void EngineEnable() { Active = this; AudioEngine.ListenerChanged(); }
        internal override void EngineDisable() { if (Active == this) Active = null; AudioEngine.ListenerChanged(); }
        internal override void EngineDestroy() { if (Active == this) Active = null; AudioEngine.ListenerChanged(); }
        /// <summary>
        /// Both analysis calls only zero the caller's buffer; no real output or spectrum data is
        /// produced.
        /// </summary>
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow w) => Array.Clear(samples, 0, samples.Length);
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Filter coefficients are computed against this fixed rate. Scheduled start and end times
        /// are counted in samples at this rate.
        /// </summary>
        public const int SampleRate = 48000;
        public const int BlockFrames = 1024;
        public static event Action<bool> OnAudioConfigurationChanged;
        public static int outputSampleRate => SampleRate;
        public static double dspTime => AudioEngine.DspTime;
        public static AudioSpeakerMode speakerMode => AudioOutput.SpeakerMode;
        public static AudioSpeakerMode driverCapabilities => AudioOutput.SpeakerMode;
        public static bool outputIsHeadphones => AudioOutput.Headphones;
        public static int outputChannels => AudioOutput.Channels;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = BlockFrames; numBuffers = 4; }
        public static string GetSpatializerPluginName() => "OpenAL Soft (via Miririx)";
    }

    public sealed class AudioLowPassFilter : Behaviour, IAudioFilter
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
        public AnimationCurve customCutoffCurve;
        /// <summary>
        /// Two slots of history per array, so Run filters at most the first two channels and leaves
        /// any further channels untouched.
        /// </summary>
        private readonly float[] _x1 = new float[2], _x2 = new float[2], _y1 = new float[2], _y2 = new float[2];
        /// <summary>
        /// Volatile so that a Process call on another thread sees the latest enable state without
        /// taking a lock.
        /// </summary>
        internal volatile bool isActiveAndEnabledThreadSafe = true;
        void IAudioFilter.Process(float[] data, int channels)
        {
            if (!isActiveAndEnabledThreadSafe) return;
            // Coefficients are recomputed on every block, so field changes take effect on the next
            // block. The cutoff is clamped to 10–22000 Hz. Q is scaled by 0.7071, so the default
            // resonance of 1 becomes Q ≈ 1/√2, and it is floored at 0.1 to keep the sin/(2q) term
            // finite.
            Biquad.LowPass(AudioSettings.SampleRate, Mathf.Clamp(cutoffFrequency, 10f, 22000f), Math.Max(0.1f, lowpassResonanceQ * 0.7071f), out float b0, out float b1, out float b2, out float a1, out float a2);
            Biquad.Run(data, channels, b0, b1, b2, a1, a2, _x1, _x2, _y1, _y2);
        }
        internal override void EngineEnable() => isActiveAndEnabledThreadSafe = true;
        internal override void EngineDisable() => isActiveAndEnabledThreadSafe = false;
        /// <summary>
        /// Reports a possible change in this GameObject's filter set to AudioEngine, both on awake
        /// and on destroy.
        /// </summary>
        internal override void EngineAwake() => AudioEngine.FiltersChanged(gameObject);
        internal override void EngineDestroy() { isActiveAndEnabledThreadSafe = false; AudioEngine.FiltersChanged(gameObject); }
    }

    public sealed class AudioHighPassFilter : Behaviour, IAudioFilter
    {
        public float cutoffFrequency = 5000f;
        public float highpassResonanceQ = 1f;
        private readonly float[] _x1 = new float[2], _x2 = new float[2], _y1 = new float[2], _y2 = new float[2];
        private volatile bool _on = true;
        void IAudioFilter.Process(float[] data, int channels)
        {
            if (!_on) return;
            // Same clamping and Q scaling as the low-pass. Only the coefficient set differs.
            Biquad.HighPass(AudioSettings.SampleRate, Mathf.Clamp(cutoffFrequency, 10f, 22000f), Math.Max(0.1f, highpassResonanceQ * 0.7071f), out float b0, out float b1, out float b2, out float a1, out float a2);
            Biquad.Run(data, channels, b0, b1, b2, a1, a2, _x1, _x2, _y1, _y2);
        }
        internal override void EngineEnable() => _on = true;
        internal override void EngineDisable() => _on = false;
        internal override void EngineAwake() => AudioEngine.FiltersChanged(gameObject);
        internal override void EngineDestroy() { _on = false; AudioEngine.FiltersChanged(gameObject); }
    }

    /// <summary>
    /// Holds reverb settings only; nothing in this class processes audio with them.
    /// </summary>
    public sealed class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset;
        public int room, roomHF, roomLF;
        public float decayTime, decayHFRatio, reflectionsDelay, reverbDelay, diffusion, density, HFReference, LFReference;
        public int reflections, reverb;
        public float minDistance = 10f, maxDistance = 15f;
    }

    internal static class Biquad
    {
        public static void LowPass(int sr, float f, float q, out float b0, out float b1, out float b2, out float a1, out float a2)
        {
            // w is the cutoff as an angle per sample and al = sin(w)/(2q). Every coefficient is
            // divided by a0, so Run can assume a leading denominator of 1. For example, 5000 Hz at
            // 48000 gives w ≈ 0.6545, cos ≈ 0.793, al ≈ 0.430 and b0 ≈ 0.072.
            float w = 2 * MathF.PI * f / sr, cs = MathF.Cos(w), al = MathF.Sin(w) / (2 * q), a0 = 1 + al;
            b0 = (1 - cs) / 2 / a0; b1 = (1 - cs) / a0; b2 = (1 - cs) / 2 / a0; a1 = -2 * cs / a0; a2 = (1 - al) / a0;
        }
        public static void HighPass(int sr, float f, float q, out float b0, out float b1, out float b2, out float a1, out float a2)
        {
            float w = 2 * MathF.PI * f / sr, cs = MathF.Cos(w), al = MathF.Sin(w) / (2 * q), a0 = 1 + al;
            // Shares the denominator terms with LowPass. The numerator uses (1 + cos) and a
            // negated b1, which passes highs and rejects lows.
            b0 = (1 + cs) / 2 / a0; b1 = -(1 + cs) / a0; b2 = (1 + cs) / 2 / a0; a1 = -2 * cs / a0; a2 = (1 - al) / a0;
        }
        public static void Run(float[] d, int ch, float b0, float b1, float b2, float a1, float a2, float[] x1, float[] x2, float[] y1, float[] y2)
        {
            int frames = d.Length / ch;
            for (int c = 0; c < ch && c < x1.Length; c++)
            {
                // Each channel's history is loaded into locals and written back after the loop.
                // Without that write-back, every block would restart from the old state and the
                // output would click at block edges.
                float px1 = x1[c], px2 = x2[c], py1 = y1[c], py2 = y2[c];
                for (int n = 0; n < frames; n++)
                {
                    // i walks one channel through the interleaved block by stepping a whole frame
                    // at a time.
                    int i = n * ch + c; float x0 = d[i];
                    // y[n] = b0·x[n] + b1·x[n−1] + b2·x[n−2] − a1·y[n−1] − a2·y[n−2], applied in
                    // place.
                    float y0 = b0 * x0 + b1 * px1 + b2 * px2 - a1 * py1 - a2 * py2;
                    px2 = px1; px1 = x0; py2 = py1; py1 = y0; d[i] = y0;
                }
                x1[c] = px1; x2[c] = px2; y1[c] = py1; y2[c] = py2;
            }
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// One playing instance of a clip. Pos is measured in clip frames. StartAt and EndAt are
        /// output-rate sample indices, with -1 meaning none. Tail marks a voice that was displaced
        /// by a newer sound, and Scale multiplies its volume.
        /// </summary>
        internal sealed class Voice
        {
            public AudioClip Clip;
            public double Pos;
            public bool Active, Paused, Loop, FreshStart, Tail;
            public float Scale = 1f;
            public long StartAt = -1, EndAt = -1;
        }
        private AudioClip _clip;
        private float _volume = 1f, _pitch = 1f, _min = 1f, _max = 500f, _spatialBlend, _sceneGain = 1f;
        private float _pan; // -1 left .. 1 right, plain stereo positioning
        public bool loop, mute, spatialize, spatializePostEffects, playOnAwake = true;
        public float spread;
        public bool ignoreListenerVolume, ignoreListenerPause, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public bool isSpeech;
        public float dopplerLevel = 1f;
        public int priority = 128;
        public float reverbZoneMix = 1f;
        private float _width = 1f;
        private float _gainBoost = 1f;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioVelocityUpdateMode velocityUpdateMode;
        public AudioRolloffMode rolloffMode;
        private AnimationCurve _customRolloff;
        /// <summary>
        /// Guards _main, OneShots and _pendingTime; the public setters and play/stop calls all take
        /// it.
        /// </summary>
        internal readonly object Sync = new object();
        private readonly Voice _main = new Voice();
        internal readonly List<Voice> OneShots = new List<Voice>();
        /// <summary>
        /// A seek position in clip frames requested while the main voice is inactive. -1 means
        /// none, and PlayAt consumes it.
        /// </summary>
        private double _pendingTime = -1;
        internal IAudioFilter[] Filters = Array.Empty<IAudioFilter>();
        internal volatile float TargetL, TargetR;
        internal float LastL, LastR;
        internal volatile bool Has3DVoice;

        /// <summary>
        /// Alive is set on awake and cleared on destroy. Fading is set by Stop and cleared by
        /// EndFade, Play or PlayOneShot.
        /// </summary>
        internal volatile bool Alive, Fading;
        internal volatile bool SceneMute;
        internal bool WasRendering, PendingRemove, PauseFade;

        /// <summary>
        /// If the old clip is audibly playing and has been rendering, it continues as a Tail
        /// one-shot from its current position, so it winds down instead of cutting off. The main
        /// voice is then deactivated, so the new clip needs Play. Assigning the same clip does
        /// nothing.
        /// </summary>
        public AudioClip clip { get => _clip; set { lock (Sync) { if (_clip == value) return; if (_main.Active && !_main.Paused && _main.Clip != null && WasRendering) OneShots.Add(new Voice { Clip = _main.Clip, Pos = _main.Pos, Active = true, Scale = 1f, StartAt = -1, Tail = true }); _clip = value; _main.Active = false; _main.Clip = null; } } }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float gainBoost { get => _gainBoost; set => _gainBoost = Mathf.Clamp(value, 1f, 8f); }
        public float sceneGain { get => _sceneGain; set => _sceneGain = Mathf.Clamp01(value); }
        public float stereoWidth { get => _width; set => _width = Mathf.Clamp(value, 0f, 3f); }
        public float pitch { get => _pitch; set => _pitch = value; }
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => _min; set => _min = Math.Max(0f, value); }
        public float maxDistance { get => _max; set => _max = Math.Max(0.01f, value); }
        public float panStereo { get => _pan; set => _pan = Mathf.Clamp(value, -1f, 1f); }
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { if (t == AudioSourceCurveType.CustomRolloff) _customRolloff = c; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType t) => t == AudioSourceCurveType.CustomRolloff ? _customRolloff : null;
        internal Voice Main => _main;

        /// <summary>
        /// A paused main voice does not count as playing, but any Active one-shot does, even when
        /// paused.
        /// </summary>
        public bool isPlaying { get { lock (Sync) { if (Fading) return false; if (_main.Active && !_main.Paused) return true; foreach (var o in OneShots) if (o.Active) return true; return false; } } } // a fade-out is silence already — callers waiting for it must not block
        public bool isVirtual => false;
        public float time
        {
            get // seconds of clip already played
            {
                // Frames divided by clip frequency: Pos 66150 at 44100 Hz reads as 1.5 s. While
                // inactive, a pending seek is reported, or 0 if there is none.
                lock (Sync)
                    return _main.Active && _main.Clip != null ? (float)(_main.Pos / _main.Clip.frequency)
                        : (_pendingTime >= 0 && _clip != null ? (float)(_pendingTime / _clip.frequency) : 0f);
            }
            // The value is clamped to 0..length and converted to frames. It moves the active voice
            // at once, or is stored until the next Play. With no clip the call is ignored.
            set { lock (Sync) { if (_clip == null) return; double s = Math.Clamp(value, 0, _clip.length) * _clip.frequency; if (_main.Active) _main.Pos = s; else _pendingTime = s; } }
        }
        public int timeSamples
        {
            // Pos is truncated to whole frames, and a pending value of -1 reads as 0. The setter
            // does no clamping.
            get { lock (Sync) return _main.Active ? (int)_main.Pos : (int)Math.Max(0, _pendingTime); }
            set { lock (Sync) { if (_main.Active) _main.Pos = value; else _pendingTime = value; } }
        }

        public void Play() => PlayAt(-1);
        /// <summary>
        /// The delay is given in clip samples and rescaled to output samples. For example, 22050
        /// samples of a 44100 Hz clip become 24000 at 48000 Hz.
        /// </summary>
        public void Play(ulong delaySamples) => PlayAt(AudioEngine.DspSample + (long)(delaySamples * (double)AudioSettings.SampleRate / Math.Max(1, _clip?.frequency ?? 44100)));
        public void PlayDelayed(float delay) => PlayAt(AudioEngine.DspSample + (long)(Math.Max(0f, delay) * AudioSettings.SampleRate));
        /// <summary>
        /// A DSP time already in the past is raised to the current sample, so playback starts now.
        /// </summary>
        public void PlayScheduled(double dsp) => PlayAt(Math.Max(AudioEngine.DspSample, (long)(dsp * AudioSettings.SampleRate)));
        /// <summary>
        /// These write the current main voice directly. PlayAt later overwrites StartAt and resets
        /// EndAt to -1, so they only hold if called after playback starts.
        /// </summary>
        public void SetScheduledStartTime(double dsp) { lock (Sync) _main.StartAt = (long)(dsp * AudioSettings.SampleRate); }
        public void SetScheduledEndTime(double dsp) { lock (Sync) _main.EndAt = (long)(dsp * AudioSettings.SampleRate); }
        private void PlayAt(long startSample)
        {
            if (_destroyed || _clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            lock (Sync)
            {
                // The main voice is reused rather than cleared, so a fade interrupted by Play
                // resumes straight into the new start below.
                if (Fading) { Fading = false; foreach (var o in OneShots) o.Tail = true; } // a new sound replaces the tails (their own fade is enough)
                if (_main.Active && !_main.Paused && _main.Clip != null && WasRendering) // crossfade: old clip winds down while the new one starts
                    OneShots.Add(new Voice { Clip = _main.Clip, Pos = _main.Pos, Active = true, Scale = 1f, StartAt = -1, Tail = true });
                // Playback resumes from a pending seek if there is one, otherwise from 0.
                // FreshStart is true only when starting at the very beginning, and the pending
                // seek is consumed.
                _main.Clip = _clip; _main.Pos = _pendingTime >= 0 ? _pendingTime : 0; _main.FreshStart = _main.Pos <= 0; _pendingTime = -1;
                _main.Active = true; _main.Paused = false; _main.StartAt = startSample; _main.EndAt = -1;
            }
            // Registration happens after the lock is released.
            AudioEngine.Register(this);
        }
        /// <summary>
        /// When something audible was rendering on a live source, only Fading is set and the voices
        /// stay until EndFade. Otherwise everything is cleared at once. A pending seek is always
        /// dropped.
        /// </summary>
        public void Stop() { lock (Sync) { _pendingTime = -1; if ((_main.Active && !_main.Paused || OneShots.Exists(o => o.Active && !o.Paused)) && WasRendering && Alive) { Fading = true; return; } _main.Active = false; _main.Paused = false; _main.Pos = 0; OneShots.Clear(); } }

        /// <summary>
        /// EndFade takes no lock itself; PlayOneShot calls it while already holding Sync.
        /// </summary>
        internal void EndFade() { _main.Active = false; _main.Paused = false; _main.Pos = 0; OneShots.Clear(); Fading = false; }
        public void Stop(bool stopOneShots)
        {
            // Passing false halts only the main voice immediately, without a fade, and leaves the
            // one-shots running.
            if (stopOneShots) { Stop(); return; }
            lock (Sync) { _main.Active = false; _main.Pos = 0; }
        }
        public void Pause() { lock (Sync) { _main.Paused = true; foreach (var o in OneShots) o.Paused = true; } }
        public void UnPause() { lock (Sync) { _main.Paused = false; foreach (var o in OneShots) o.Paused = false; } }

        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null || _destroyed) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            // A pending fade is completed at once, clearing the main voice and earlier one-shots,
            // so the new one-shot is not caught in that fade.
            lock (Sync) { if (Fading) EndFade(); OneShots.Add(new Voice { Clip = c, Active = true, Scale = volumeScale, StartAt = -1, FreshStart = true }); }
            AudioEngine.Register(this);
        }
        public static void PlayClipAtPoint(AudioClip c, Vector3 pos) => PlayClipAtPoint(c, pos, 1f);
        public static void PlayClipAtPoint(AudioClip c, Vector3 pos, float vol)
        {
            if (c == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = pos;
            var s = go.AddComponent<AudioSource>();
            s.clip = c; s.spatialBlend = 1f; s.volume = vol;
            s.Play();
            // The new source still has the default pitch of 1, so the object lives for the clip
            // length plus 0.1 s, for example 2.1 s for a 2 s clip.
            Object.Destroy(go, c.length * Math.Max(0.01f, 1f / Math.Max(0.01f, s.pitch)) + 0.1f);
        }

        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow w) => Array.Clear(samples, 0, samples.Length);

        internal override void EngineAwake() { Alive = true; AudioEngine.FiltersChanged(gameObject); }
        /// <summary>
        /// Starts playback on every enable, not only the first, when playOnAwake is set and a clip
        /// is assigned.
        /// </summary>
        internal override void EngineEnable() { if (playOnAwake && _clip != null) Play(); } // play on (re)enable
        internal override void EngineDisable() => Stop(); // no audio from a disabled GameObject
        internal override void EngineDestroy()
        {
            // Stop may choose to fade. In that case the source stays registered with PendingRemove
            // set until the fade finishes.
            Stop();
            if (Fading) { PendingRemove = true; Alive = false; return; } // the mixer removes it when the fade ends
            Alive = false; AudioEngine.Unregister(this);
        }

        /// <summary> Distance attenuation. </summary>
        internal float Rolloff(float d)
        {
            switch (rolloffMode)
            {
                // Gain falls linearly between min and max. With min 1 and max 500, d = 250.5 gives
                // 0.5. The 0.001 floor avoids dividing by zero when min equals max.
                case AudioRolloffMode.Linear: return d <= _min ? 1f : d >= _max ? 0f : Mathf.Clamp01((_max - d) / Math.Max(0.001f, _max - _min));
                case AudioRolloffMode.Custom:
                {
                    if (_customRolloff == null || _max <= 0f) return 1f;
                    // The curve is sampled at the distance as a fraction of max, so anything
                    // beyond max reads the curve at 1.
                    return Mathf.Clamp01(_customRolloff.Evaluate(Math.Min(d, _max) / _max));
                }
                // Inverse rolloff min/d, with distance capped at max: min 1 at d 4 gives 0.25.
                // Past max the gain stays at min/max, for example 0.002 with max 500, rather than
                // reaching 0.
                default: { var x = Math.Min(d, _max); return x <= _min ? 1f : _min / Math.Max(0.0001f, x); }
            }
        }
    }
}
