using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Audio;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// OpenAL Soft loopback engine: HRTF for headphones, room reverb, and
    /// quad/5.1/7.1 speaker layouts, rendered straight into Unity's output.
    /// </summary>
    public static class OpenAl
    {
        const string Dll = "soft_oal"; // libsoft_oal.dylib on macOS, soft_oal.dll on Windows
        const int ALC_FREQUENCY      = 0x1007;
        const int ALC_FORMAT_CHANNELS_SOFT = 0x1990;
        const int ALC_FORMAT_TYPE_SOFT     = 0x1991;
        const int ALC_STEREO_SOFT    = 0x1501;
        const int ALC_FLOAT_SOFT     = 0x1406;
        const int ALC_HRTF_SOFT      = 0x1992;
        const int ALC_HRTF_STATUS_SOFT = 0x1993;
        const int ALC_MAX_AUXILIARY_SENDS = 0x20003;
        const int ALC_HRTF_SPECIFIER_SOFT = 0x1995; // name of the HRTF dataset in use

        [DllImport(Dll)] static extern IntPtr alcLoopbackOpenDeviceSOFT(string name);
        [DllImport(Dll)] static extern IntPtr alcCreateContext(IntPtr device, int[] attrs);
        [DllImport(Dll)] static extern void alcDestroyContext(IntPtr context);
        [DllImport(Dll)] [return: MarshalAs(UnmanagedType.I1)] static extern bool alcCloseDevice(IntPtr device);
        [DllImport(Dll)] [return: MarshalAs(UnmanagedType.I1)] static extern bool alcMakeContextCurrent(IntPtr context);
        [DllImport(Dll)] static extern void alcRenderSamplesSOFT(IntPtr device, float[] buffer, int samples);
        [DllImport(Dll)] static extern void alcGetIntegerv(IntPtr device, int param, int size, int[] values);
        [DllImport(Dll)] static extern IntPtr alcGetString(IntPtr device, int param);

        // alsoft.ini is where OpenAL Soft looks for settings. Pointing ALSOFT_CONF
        // at one inside the game's own data folder makes it pick the chosen HRTF
        // model instead of the standard one, with no system-wide configuration.
        const string EAR_MODEL = "Miririx_H12";
        static bool _configured;

        [DllImport(Dll)] public static extern void alDistanceModel(int model);   // 0 = none: Unity attenuates the source, we only pan
        [DllImport(Dll)] public static extern void alGenSources(int n, uint[] sources);
        [DllImport(Dll)] public static extern int alGetError();
        [DllImport(Dll)] public static extern void alDeleteSources(int n, uint[] sources);
        [DllImport(Dll)] public static extern void alGenBuffers(int n, uint[] buffers);
        [DllImport(Dll)] public static extern void alDeleteBuffers(int n, uint[] buffers);
        [DllImport(Dll)] public static extern void alBufferData(uint buffer, int format, float[] data, int size, int freq);
        [DllImport(Dll)] public static extern void alSourcei(uint source, int param, int value);
        [DllImport(Dll)] public static extern void alSourcef(uint source, int param, float value);
        [DllImport(Dll)] public static extern void alSource3f(uint source, int param, float x, float y, float z);
        [DllImport(Dll)] public static extern void alSource3i(uint source, int param, int a, int b, int c);
        [DllImport(Dll)] public static extern void alGetSourcei(uint source, int param, out int value);
        [DllImport(Dll)] public static extern void alSourcePlay(uint source);
        [DllImport(Dll)] public static extern void alSourceRewind(uint source);
        [DllImport(Dll)] public static extern void alSourceStop(uint source);
        [DllImport(Dll)] public static extern void alSourceQueueBuffers(uint source, int n, uint[] buffers);
        [DllImport(Dll)] public static extern void alSourceUnqueueBuffers(uint source, int n, uint[] buffers);
        [DllImport(Dll)] public static extern void alListener3f(int param, float x, float y, float z);
        [DllImport(Dll)] public static extern void alListenerfv(int param, float[] values);
        const int ALC_MONO_SOURCES = 0x1010;
        const int ALC_QUAD_SOFT = 0x1503, ALC_5POINT1_SOFT = 0x1504, ALC_7POINT1_SOFT = 0x1506;
        /// <summary>
        /// Requested as ALC_MONO_SOURCES when the context is created.
        /// </summary>
        public const int MaxSources = 1024;
        public const int AL_NONE = 0;
        public const int AL_NO_ERROR = 0, AL_TRUE = 1;
        public const int AL_SOURCE_RELATIVE = 0x0202;
        public const int AL_POSITION = 0x1004;
        public const int AL_GAIN = 0x100A;
        public const int AL_ORIENTATION = 0x100F;
        public const int AL_MAX_GAIN = 0x100E;
        public const int AL_SOURCE_STATE = 0x1010;
        public const int AL_PLAYING = 0x1012;
        public const int AL_STOPPED = 0x1014;
        public const int AL_BUFFERS_QUEUED = 0x1015;
        public const int AL_BUFFERS_PROCESSED = 0x1016;
        public const int AL_BUFFER = 0x1009;
        public const int AL_FORMAT_MONO_FLOAT32 = 0x10010;
        public const int AL_DIRECT_FILTER = 0x20005;
        public const int AL_AUXILIARY_SEND_FILTER = 0x20006;
        public const int AL_FILTER_NULL = 0;
        public const int AL_FILTER_TYPE = 0x8001;
        public const int AL_FILTER_LOWPASS = 0x0001;
        public const int AL_LOWPASS_GAIN = 0x0001;
        public const int AL_LOWPASS_GAINHF = 0x0002;

        // ---- Room reverb (EAX reverb effect + auxiliary send) ----
        const int AL_EFFECT_TYPE = 0x8001;
        const int AL_EFFECT_EAXREVERB = 0x8000;
        const int AL_EFFECTSLOT_EFFECT = 0x0001;
        /// <summary>
        /// DECAY_HFLIMIT is an integer flag, so it is set with alEffecti apart from the float
        /// block. The float table below skips 0x000B and 0x000E, the two pan vectors, which
        /// alEffectf cannot set.
        /// </summary>
        const int AL_EAXREVERB_DECAY_HFLIMIT = 0x0017;

        // Parameter enums in OpenAL Soft's alEffect headers.
        static readonly int[] ReverbParams =
        {
            0x0001, 0x0002, 0x0003, 0x0004, 0x0005, 0x0006, 0x0007, 0x0008, 0x0009, 0x000A,   // density .. reflections
            0x000C, 0x000D, 0x000F, 0x0010, 0x0011, 0x0012, 0x0013, 0x0014, 0x0015, 0x0016,   // late, delays, flags
        };

        [DllImport(Dll)] static extern void alGenEffects(int n, uint[] effects);
        [DllImport(Dll)] static extern void alEffecti(uint effect, int param, int value);
        [DllImport(Dll)] static extern void alEffectf(uint effect, int param, float value);
        [DllImport(Dll)] static extern void alGenAuxiliaryEffectSlots(int n, uint[] slots);
        [DllImport(Dll)] static extern void alAuxiliaryEffectSloti(uint slot, int param, int value);

        // Low-pass filters for sources.
        [DllImport(Dll)] public static extern void alGenFilters(int n, uint[] filters);
        [DllImport(Dll)] public static extern void alDeleteFilters(int n, uint[] filters);
        [DllImport(Dll)] public static extern void alFilteri(uint filter, int param, int value);
        [DllImport(Dll)] public static extern void alFilterf(uint filter, int param, float value);

        // EAX reverb parameter blocks, in ReverbParams order.
        static readonly float[] Forest        = { 0.3645f, 1f, 0.3162f, 0.0224f, 0.5623f, 1.49f, 0.54f, 1f, 0.0525f, 0.162f, 0.7682f, 0.088f,  0.125f, 1f, 0.25f, 0, 0.9943f, 5000, 250, 0 };
        static readonly float[] DenseForest   = { 1f,     1f, 0.3981f, 0.0447f, 0.5623f, 1.6f,  0.54f,  1f, 0.2512f, 0.035f, 0.8913f, 0.03f,  0.125f, 1f, 0.25f, 0, 0.9943f, 5000, 250, 0 };
        static readonly float[] CastleHall    = { 1f,     0.81f,0.1f,    0.2818f, 0.1778f, 1.6f,  0.79f,  0.62f,0.1778f, 0.056f, 0.5f,    0.024f, 0.25f,  0f,  0.25f,0, 0.9943f, 5168.6f, 139.5f, 0 };
        static readonly float[] CastleSmallRoom = { 1f,   0.89f, 0.3162f, 0.3981f, 0.1f,    0.85f, 0.83f,  0.31f, 0.8913f, 0.022f, 1f,     0.011f, 0.138f, 0.08f,0.25f, 0, 0.9943f, 5168.6f, 139.5f, 0 };
        static readonly float[] CastleDungeon = { 1f,    0.89f, 0.03f,   0.3981f, 0.1f,    0.2f,  0.83f,  0.31f, 0.1f,    0.007f, 0.05f,   0.006f, 0.138f, 0f,  0.25f, 0, 0.9943f, 5168.6f, 139.5f, 0 };
        static readonly float[] City          = { 1f,    0.5f,  0.3162f, 0.3981f, 1f,      1.49f, 0.67f,  1f,    0.073f,  0.007f, 0.1427f, 0.011f, 0.25f,  0f,  0.25f, 0, 0.9943f, 5000, 250, 0 };
        static readonly float[] Cave          = { 1f,     1f,   0.3162f, 1f,      1f,      2.91f, 1.3f,   1f,    0.5f,    0.015f, 0.7063f, 0.022f, 0.25f,  0f,  0.25f, 0, 0.9943f, 5000, 250, 0 };

        /// <summary>
        /// Both hold one value per ReverbParams entry. _blend is scratch, so _current changes only
        /// after a whole block is blended.
        /// </summary>
        static readonly float[] _current = new float[20], _blend = new float[20];

        /// <summary>The live reverb parameters, for crossfading rooms.</summary>
        public static float[] CurrentRoom => _current;

        /// <summary>Blend two presets into the current room; k = 0 gives
        /// <paramref name="from"/>, 1 gives <paramref name="to"/>.</summary>
        public static void BlendRoom(float[] from, float[] to, float k)
        {
            // Before Init or after Shutdown this does nothing and CurrentRoom keeps its last
            // values.
            if (_device == IntPtr.Zero) return;
            // Linear per parameter: decay time 1.49 in Forest and 2.91 in Cave gives 2.2 at k =
            // 0.5. from and to need at least 20 entries, the ReverbParams count.
            for (int i = 0; i < _blend.Length; i++) _blend[i] = from[i] + (to[i] - from[i]) * k;
            Array.Copy(_blend, _current, _blend.Length);
            ApplyRoom(_blend);
        }

        public static uint ReverbSlot { get; private set; }

        public static bool Ready { get; private set; }
        public static bool Failed { get; private set; }
        public static int SampleRate { get; private set; }
        public static int Channels { get; private set; } = 2;

        static float[] _scratch = new float[4096];

        /// <summary>
        /// Software volume applied where engine output joins Unity's mix.
        /// </summary>
        public static float MasterGain = 2f;

        public static readonly object Lock = new object();
        static IntPtr _device, _context;
        static bool _closed; // set once shut down; Init checks it first

        public static bool Init()
        {
            if (Ready) return true;
            if (Failed || _closed) return false;
            try
            {
                // Must come before the device opens, so ALSOFT_CONF is already in the environment
                // when OpenAL Soft reads its config.
                UseEarModel();
                // Rendering at Unity's output rate keeps frames one to one with the buffer
                // OnAudioFilterRead hands over, so no resampling is needed.
                SampleRate = AudioSettings.outputSampleRate;
                _device = alcLoopbackOpenDeviceSOFT(null);
                if (_device == IntPtr.Zero) throw new Exception("loopback device");
                Channels = AudioSettings.outputChannels;
                // HRTF only makes sense for real headphones on a stereo output.
                int format = Channels == 4 ? ALC_QUAD_SOFT : Channels == 6 ? ALC_5POINT1_SOFT
                           : Channels == 8 ? ALC_7POINT1_SOFT : ALC_STEREO_SOFT;
                // Layouts other than 4, 6 or 8 channels, mono included, render as stereo;
                // RenderInto folds that stereo down.
                int hrtf = AudioSettings.outputIsHeadphones && Channels == 2 ? 1 : 0;
                if (format == ALC_STEREO_SOFT) Channels = 2;
                // Key/value pairs, ended by a single 0.
                var attrs = new[] { ALC_FORMAT_CHANNELS_SOFT, format,
                                    ALC_FORMAT_TYPE_SOFT, ALC_FLOAT_SOFT,
                                    ALC_FREQUENCY, SampleRate,
                                    ALC_HRTF_SOFT, hrtf,
                                    ALC_MAX_AUXILIARY_SENDS, 2,   // reverb slot + spare
                                    ALC_MONO_SOURCES, MaxSources,
                                    0 };
                _context = alcCreateContext(_device, attrs);
                if (_context == IntPtr.Zero || !alcMakeContextCurrent(_context)) throw new Exception("context");

                // Did OpenAL Soft actually accept HRTF for this device? If not,
                // it plays without it and the player only hears gain changes.
                var status = new int[1];
                alcGetIntegerv(_device, ALC_HRTF_STATUS_SOFT, 1, status);

                // We do our own distance gain + cone filtering; OpenAL's is off.
                alDistanceModel(AL_NONE);
                alListener3f(AL_POSITION, 0, 0, 0);
                // The listener stays at the origin facing -Z with +Y up, and nothing here moves
                // it, so source positions are given relative to the ears in that frame.
                alListenerfv(AL_ORIENTATION, new float[] { 0, 0, -1, 0, 1, 0 });

                // Room reverb: one EAX effect in an auxiliary effect slot, driven
                // by per-source sends. Built once; only its parameters change.
                var eff = new uint[1]; alGenEffects(1, eff); _effect = eff[0];
                alEffecti(_effect, AL_EFFECT_TYPE, AL_EFFECT_EAXREVERB);
                var slot = new uint[1]; alGenAuxiliaryEffectSlots(1, slot); ReverbSlot = slot[0];
                SetRoom("NormalForest");

                // Ready turns true only after the reverb slot and room exist, so RenderInto never
                // renders a half-built context. The quitting handler is added once, since Init
                // returns early once Ready.
                Ready = true;
                Application.quitting += Shutdown;
                string ear = Marshal.PtrToStringAnsi(alcGetString(_device, ALC_HRTF_SPECIFIER_SOFT));
                Debug.Log($"[OPENAL] ready: {SampleRate} Hz, {Channels} channels, HRTF status {status[0]} (1 = on), ear model '{ear}'");
            }
            catch (Exception e)
            {
                // Failed is final: every later Init returns false at once, so a missing library is
                // probed only once per run.
                Failed = true;
                Debug.LogWarning("[OPENAL] unavailable, using Unity's 3D sound instead: " + e.Message);
            }
            return Ready;
        }

        public static void Shutdown()
        {
            lock (Lock)
            {
                // _closed is set even when Init never succeeded, so no later Init reopens the
                // device once shutdown has begun.
                _closed = true;
                if (!Ready) return;
                Ready = false;
                // Nothing stays current on a context that is about to be destroyed.
                alcMakeContextCurrent(IntPtr.Zero);
                if (_context != IntPtr.Zero) alcDestroyContext(_context);
                if (_device != IntPtr.Zero) alcCloseDevice(_device);
                // Zeroed handles make SetRoom and BlendRoom do nothing after shutdown.
                _context = _device = IntPtr.Zero;
            }
            Debug.Log("[OPENAL] closed");
        }

        /// <summary>Writes the ear-model config. Must run before alcCreateContext —
        /// OpenAL Soft reads its config once, when a context is created.</summary>
        public static void PrepareConfig() => UseEarModel();

        // EAX reverb effect
        static uint _effect;

        /// <summary>Writes an alsoft.ini into persistentDataPath and points OpenAL
        /// Soft at it, so the game uses our HRTF model instead of the standard one.
        /// Must run before alcCreateContext — OpenAL Soft reads its config once, at
        /// device init.</summary>
        static void UseEarModel()
        {
            if (_configured) return;
            // Set before the try, so a missing model file or a failed write is not retried on
            // later calls.
            _configured = true;
            try
            {
                string dataDir = Path.Combine(Application.streamingAssetsPath, "OpenAL", "hrtf")
                    .Replace('\\', '/');
                string modelFile = Path.Combine(dataDir, EAR_MODEL + ".mhr");
                if (!File.Exists(modelFile))
                {
                    Debug.LogWarning("[OPENAL] ear model file missing; using the standard model");
                    return;
                }
                string conf = Path.Combine(Application.persistentDataPath, "alsoft.ini");
                // Overwritten on the first call of each run, so the file always matches the
                // current streamingAssets path.
                File.WriteAllText(conf,
                    $"[general]\nhrtf-paths = {dataDir}\ndefault-hrtf = {EAR_MODEL}\n");
                Environment.SetEnvironmentVariable("ALSOFT_CONF", conf);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[OPENAL] could not select the ear model: " + e.Message);
            }
        }

        /// <summary>Picks the reverb parameters for a scene by name.</summary>
        public static void SetRoom(string sceneName)
        {
            if (_device == IntPtr.Zero) return;
            float[] p = Preset(sceneName);
            Array.Copy(p, _current, p.Length);
            ApplyRoom(p);
        }

        static void ApplyRoom(float[] p)
        {
            for (int i = 0; i < ReverbParams.Length; i++)
                alEffectf(_effect, ReverbParams[i], p[i]);
            alEffecti(_effect, AL_EAXREVERB_DECAY_HFLIMIT, 1);
            // EFX slots keep their own copy of the effect's settings, so the effect is attached
            // again after every change; without this the new room would not be heard.
            alAuxiliaryEffectSloti(ReverbSlot, AL_EFFECTSLOT_EFFECT, (int)_effect);
        }

        /// <summary>Reverb preset for a scene name.</summary>
        public static float[] Preset(string name)
        {
            // Returns the shared preset array, not a copy; writing into it changes that preset for
            // every later call. Unknown names and null fall to Forest, and SpiritClassroom shares
            // Cave.
            return name switch
            {
                "Forest" => Forest,
                "NormalForest" => DenseForest,
                "Castle" => CastleHall,
                "SpiritClassroom" => Cave,
                "CastleDungeon" => CastleDungeon,
                "EldersChamber" => CastleSmallRoom,
                "MiririxCity" => City,
                "Cave" => Cave,
                _ => Forest,
            };
        }

        /// <summary>Runs on the audio thread, mixing our engine straight into Unity's
        /// output buffer. There is no threshold and no buffering.</summary>
        public static void RenderInto(float[] data, int channels)
        {
            if (!Ready) return;
            // Example: a 2048-float stereo buffer is 1024 frames, and OpenAL renders 1024 frames
            // of its own channel count.
            int frames = data.Length / channels;
            int oc = Channels; // OpenAL's own channel count
            // _scratch grows on the audio thread and never shrinks; for example 1024 frames at 8
            // channels needs 8192 floats, past the initial 4096.
            if (_scratch.Length < frames * oc) _scratch = new float[frames * oc];
            AudioWatchdog.Mark("render: waiting for OpenAl.Lock");
            long renderStart = AudioPerf.Now();
            long locked = 0;
            lock (Lock)
            {
                // Shutdown may run between the first Ready check and taking the lock; checking
                // again inside keeps alcRenderSamplesSOFT off a closed device.
                if (!Ready) return;
                locked = AudioPerf.Now();
                AudioWatchdog.Mark("render: in alcRenderSamplesSOFT");
                alcRenderSamplesSOFT(_device, _scratch, frames);
            }
            AudioPerf.Render(renderStart, locked, AudioPerf.Now(), frames);
            if (AudioPerf.On && oc == 2) AudioPerf.Output(_scratch, frames * 2);
            AudioWatchdog.Mark("render: done");
            // Fold ours into Unity's mix. A matching layout or stereo adds
            // straight; otherwise left/right go to mono or the first two channels.
            float g = MasterGain;
            if (channels == oc && oc != 2)
                for (int i = 0; i < frames * oc; i++) data[i] += _scratch[i] * g;
            else if (channels == 2)
                for (int i = 0; i < frames * 2; i++) data[i] += _scratch[i] * g;
            else
            {
                for (int i = 0; i < frames; i++)
                {
                    float l = _scratch[i * 2] * g, r = _scratch[i * 2 + 1] * g;
                    if (channels == 1) data[i] += 0.5f * (l + r);
                    else { data[i * channels] += l; data[i * channels + 1] += r; }
                }
            }
        }

    }

    /// <summary>
    /// Attached to the scene's AudioListener; Unity calls OnAudioFilterRead
    /// on the audio thread, where the OpenAL output is mixed in.
    /// </summary>
    [RequireComponent(typeof(AudioListener))]
    public sealed class OpenAlOutput : MonoBehaviour
    {
        /// <summary>The transform carrying the AudioListener — the player's ears.</summary>
        public static Transform Ears { get; private set; }

        /// <summary>
        /// Idempotent: adds the component to the active AudioListener only if
        /// it is not already there. A second component would mix OpenAL twice.
        /// </summary>
        public static void EnsureOnListener()
        {
            if (Ears != null && Ears.gameObject.activeInHierarchy) return;
            AudioListener listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
            if (listener != null && listener.GetComponent<OpenAlOutput>() == null)
                listener.gameObject.AddComponent<OpenAlOutput>();
        }

        /// <summary>
        /// Init is idempotent, so every listener's Awake may call it; after a failure or shutdown
        /// it returns false without retrying.
        /// </summary>
        void Awake() => OpenAl.Init();

        void OnEnable() => Ears = transform;

        void OnDisable()
        {
            // Only the component that set Ears clears it, so an old listener disabled after a new
            // one was enabled does not wipe the new ears.
            if (Ears == transform) Ears = null;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // data already holds Unity's mix for this block; RenderInto adds to it rather than
            // replacing it.
            OpenAl.RenderInto(data, channels);
        }
    }
}
