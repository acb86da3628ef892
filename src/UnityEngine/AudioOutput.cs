/*
 * Streams interleaved float blocks to an OpenAL Soft device through one source and a pool of
 * reusable buffers, after picking a channel layout from the player's saved choice and the mode the
 * device reports. Open probes the device, closes it, then reopens it with the chosen output mode
 * and creates the source. After that, CanPush and Push run once per block, and each binds the
 * context to the calling thread only for its own duration. After an underrun, Push refills to two
 * queued blocks before it restarts playback; a lost device is noticed, paced and reopened while
 * the game's clock keeps running. Settings load in Open and are saved whenever the choice, the
 * detection or the player's answer changes.
 */
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    // OpenAL Soft plays the world's sound, so the game can use the device's own surround
    // where one exists; otherwise it falls back to stereo through Godot. The player's
    // choice is saved as audio_output.json.
    public static class AudioOutput
    {
        /// <summary>
        /// The native library that every DllImport below binds to.
        /// </summary>
        const string Dll = "soft_oal";
        const int ALC_FREQUENCY = 0x1007;
        /// <summary>
        /// Open always passes this attribute with the value 0 in its context attribute list.
        /// </summary>
        const int ALC_HRTF_SOFT = 0x1992;

        const int ALC_DEVICE_SPECIFIER = 0x1005;
        const int ALC_ALL_DEVICES_SPECIFIER = 0x1013, ALC_DEFAULT_ALL_DEVICES_SPECIFIER = 0x1012;
        const int AL_SOURCE_STATE = 0x1010, AL_PLAYING = 0x1012;
        const int AL_BUFFERS_QUEUED = 0x1015, AL_BUFFERS_PROCESSED = 0x1016;
        const int AL_SOURCE_RELATIVE = 0x202, AL_GAIN = 0x100A;

        /// <summary>
        /// Device and context handles; IntPtr.Zero means not open, and Close resets both to that.
        /// </summary>
        static IntPtr _dev, _ctx;
        /// <summary>
        /// The single source that every block is queued on; 0 when none exists.
        /// </summary>
        static uint _src;
        /// <summary>
        /// Buffer format chosen in Open from Channels. Push sizes each block as frames * Channels *
        /// 4 bytes to match its 32-bit float samples.
        /// </summary>
        static int _format;

        /// <summary>
        /// Set true only at the end of a successful Open and false by Close; CanPush and Push do
        /// nothing while it is false.
        /// </summary>
        public static bool Ready { get; private set; }

        // The cushion - how many blocks we keep queued ahead of the device.
        static int QUEUE_TARGET = 3;
        /// <summary>
        /// QUEUE_MAX caps how far the -growcushion option may raise QUEUE_TARGET.
        /// </summary>
        const int QUEUE_START = 3, QUEUE_MAX = 5;
        /// <summary>
        /// Buffer names that have finished playing and been unqueued. Push reuses these before it
        /// generates new ones, and Close deletes whatever is left here.
        /// </summary>
        static readonly System.Collections.Generic.Queue<uint> _free = new System.Collections.Generic.Queue<uint>();
        /// <summary>
        /// One-element array reused by every single-buffer generate and queue call, so no array is
        /// allocated per block.
        /// </summary>
        static readonly uint[] _one = new uint[1];
        /// <summary>
        /// Scratch space for unqueuing, which is why Reclaim takes at most 16 buffers per call and
        /// loops for the rest.
        /// </summary>
        static readonly uint[] _unq = new uint[16];
        /// <summary>
        /// Set after an underrun. While it is set, Reclaim is skipped and Push only queues;
        /// playback restarts once two buffers are queued.
        /// </summary>
        static bool _refilling;
        /// <summary>
        /// With -growcushion on the command line, every underrun after the first raises
        /// QUEUE_TARGET by one, up to QUEUE_MAX.
        /// </summary>
        static readonly bool GrowCushion = Array.IndexOf(Environment.GetCommandLineArgs(), "-growcushion") >= 0;
        /// <summary>
        /// Session-wide underrun count that drives the growth and logging rules in Push. _dryPeriod
        /// counts underruns since the last TakeDry, and DryTotal is never reset here.
        /// </summary>
        static int _dryCount;
        static int _dryPeriod;
        internal static volatile int DryTotal;

        /// <summary>
        /// Returns the underruns since the previous call and resets the count; for example, three
        /// underruns followed by two calls give 3, then 0.
        /// </summary>
        internal static int TakeDry()
        {
            int d = _dryPeriod; _dryPeriod = 0; return d;
        }

        /// <summary>
        /// Context attributes built in Open and kept so that Lost can reopen the device with the
        /// same ones.
        /// </summary>
        static int[] _attrs;

        // A sound device can vanish under us - unplugged, card reset, renderer restarted.
        // So notice it, keep the game's time, and reopen.
        const int ALC_CONNECTED = 0x313;
        /// <summary>
        /// Result slot for the connection query. It is preset to 1 before each query, so a call
        /// that writes nothing reads as connected.
        /// </summary>
        static readonly int[] _conn = new int[1];
        /// <summary>
        /// Stopwatch tick at which the next connection check is due, and the earliest tick for the
        /// next reopen attempt, spaced one second apart.
        /// </summary>
        static long _nextCheck, _nextReopen;

        // Keep the world's clock; silence until the device returns. Checked at most four
        // times a second while the device is present, on every call while it is lost.
        static long _lostNext = -1;
        /// <summary>
        /// Cleared for the rest of the session once the library turns out to lack the reopen
        /// export.
        /// </summary>
        static bool _canReopen = true;
        /// <summary>
        /// Stopwatch ticks per second, used to turn seconds into timestamps.
        /// </summary>
        static readonly double TickHz = System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// Returns true while the device is disconnected. While _lostNext is negative, queries are
        /// throttled to one every 0.25 s; once the device is lost, every call queries again. On the
        /// first loss it records now as the pacing point, then tries a reopen at most once a
        /// second. A successful reopen clears _lostNext and returns false.
        /// </summary>
        static bool Lost(long now)
        {
            if (_lostNext < 0 && now < _nextCheck) return false;
            _nextCheck = now + (long)(TickHz * 0.25);
            _conn[0] = 1;
            alcGetIntegerv(_dev, ALC_CONNECTED, 1, _conn);
            // The connection came back by itself: clearing the marker lets Push queue again.
            if (_conn[0] != 0) { if (_lostNext >= 0) { _lostNext = -1; Debug.Log("[OUTPUT] sound device back"); } return false; }
            if (_lostNext < 0)
            {
                _lostNext = now; _nextReopen = now;   // keep our place, from here
                Debug.LogWarning("[OUTPUT] sound device lost; keeping time and reopening");
            }
            if (_canReopen && now >= _nextReopen)
            {
                _nextReopen = now + (long)TickHz;
                try
                {
                    if (alcReopenDeviceSOFT(_dev, null, _attrs))
                    {
                        Debug.Log("[OUTPUT] reopened on " + Marshal.PtrToStringAnsi(alcGetString(_dev, ALC_DEVICE_SPECIFIER)));
                        _lostNext = -1;                // carry on from where we paused
                        return false;
                    }
                }
                catch (EntryPointNotFoundException) { _canReopen = false; }  // Soft without ALC_SOFT_reopen_device
            }
            // Still lost: CanPush paces the blocks from _lostNext.
            return true;
        }

        /// <summary>
        /// The JSON shape for JsonUtility. output holds ChoiceName's text, lastDetected the
        /// previous Detected, and device and answer hold the plain-stereo question's device name
        /// and reply.
        /// </summary>
        [Serializable]
        class Settings { public string output = "automatic", lastDetected = "", device = "", answer = ""; }
        static Settings _s = new Settings();
        static string SettingsPath => System.IO.Path.Combine(Application.persistentDataPath, "audio_output.json");

        /// <summary>
        /// A missing file keeps the defaults, and any read or parse error is logged and leaves the
        /// earlier values. The match is exact, so "Surround" with a capital S loads as Automatic.
        /// </summary>
        internal static void LoadChoice()
        {
            try
            {
                if (!System.IO.File.Exists(SettingsPath)) return;
                // If the parse yields null, fresh defaults are used.
                _s = JsonUtility.FromJson<Settings>(System.IO.File.ReadAllText(SettingsPath)) ?? new Settings();
                Choice = _s.output == "headphones" ? SoundOutputChoice.Headphones
                       : _s.output == "speakers" ? SoundOutputChoice.Speakers
                       : _s.output == "surround" ? SoundOutputChoice.Surround : SoundOutputChoice.Automatic;
                LastDetected = _s.lastDetected ?? "";
            }
            catch (Exception e) { Debug.LogWarning("[OUTPUT] settings: " + e.Message); }
        }

        /// <summary>
        /// Sets the session's Choice and persists it. The layout of the open device is untouched
        /// here, because Open is what applies Choice.
        /// </summary>
        public static void SaveChoice(SoundOutputChoice c)
        {
            Choice = c;
            if (!ForceHeadphones) Save();   // -headphones is a session FORCE - do not persist it
        }
        /// <summary>
        /// The text Save writes for each choice, matching the strings LoadChoice recognises.
        /// </summary>
        public static string ChoiceName(SoundOutputChoice c) =>
            c == SoundOutputChoice.Headphones ? "headphones" : c == SoundOutputChoice.Speakers ? "speakers"
          : c == SoundOutputChoice.Surround ? "surround" : "automatic";

        // Does this device only know "stereo"? Then Windows cannot tell headphones from
        // anything else - the player is asked, once, and it is remembered per device.
        public static bool PlainStereo { get; private set; }
        /// <summary>
        /// True only in Automatic mode on a plain-stereo device whose saved answer belongs to
        /// another device or is empty. For example, an answer saved for device A leaves device B
        /// still to be asked.
        /// </summary>
        public static bool NeedsQuestion =>
            !ForceHeadphones && Choice == SoundOutputChoice.Automatic && PlainStereo
            && (_s.device != DeviceName || string.IsNullOrEmpty(_s.answer));

        /// <summary>
        /// Only one device's answer is remembered, so answering on a new device replaces the old
        /// one. Headphones takes effect at once and is saved.
        /// </summary>
        public static void AnswerHeadphones(bool headphones)
        {
            _s.device = DeviceName; _s.answer = headphones ? "headphones" : "speakers";
            Headphones = headphones; Save();
            Debug.Log($"[OUTPUT] player says: {_s.answer} on \"{DeviceName}\"");
        }

        // A new announcement when the detection changed between starts - a card added, or
        // a mode changed in Windows' sound settings - and nothing while it stays put.
        // Null when there is nothing to say.
        public static string TakeAnnouncement()
        {
            // Announces only for an Automatic, non-plain-stereo detection that differs from the
            // last one saved. For example, last "5.1" and now "7.1" returns the surround text and
            // records "7.1", so the next call returns null.
            if (Choice != SoundOutputChoice.Automatic || PlainStereo || Detected == LastDetected) return null;
            RememberDetected();
            return !Headphones ? "Surround speakers found. Sound is in surround."
                               : "Headphones found. Sound is in 3D.";
        }

        /// <summary>
        /// Save also writes the current choice along with the detection.
        /// </summary>
        internal static void RememberDetected()
        {
            LastDetected = Detected;
            Save();
        }

        internal static string LastDetected { get; private set; } = "";
        /// <summary>
        /// True when -headphones is on the command line; Open then forces the Headphones choice
        /// without saving it.
        /// </summary>
        internal static readonly bool ForceHeadphones = Array.IndexOf(Environment.GetCommandLineArgs(), "-headphones") >= 0;

        /// <summary>
        /// Rewrites the whole settings file; a failure is only logged.
        /// </summary>
        static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Application.persistentDataPath);
                // Copies the session state into _s so that the file reflects it.
                _s.output = ChoiceName(Choice); _s.lastDetected = LastDetected;
                System.IO.File.WriteAllText(SettingsPath, JsonUtility.ToJson(_s));
            }
            catch (Exception e) { Debug.LogWarning("[OUTPUT] save: " + e.Message); }
        }

        /// <summary>
        /// Returns true with a playing-ready source, or false after logging, closing and falling
        /// back to two-channel stereo. Any failure along the way throws into the catch below.
        /// </summary>
        internal static bool Open(int sampleRate)
        {
            LoadChoice();
            if (ForceHeadphones) Choice = SoundOutputChoice.Headphones;
            try
            {
                _dev = alcOpenDevice(null);
                if (_dev == IntPtr.Zero) throw new Exception("no sound device");
                // Output-mode token values are looked up by name; an attrMode of 0 or a missing
                // extension skips the probe.
                bool hasMode = alcIsExtensionPresent(_dev, "ALC_SOFT_output_mode");
                int attrMode  = alcGetEnumValue(_dev, "ALC_OUTPUT_MODE_SOFT");
                int vAny      = alcGetEnumValue(_dev, "ALC_ANY_SOFT");
                int vHeadph   = alcGetEnumValue(_dev, "ALC_STEREO_HRTF_SOFT");
                int vStereo   = alcGetEnumValue(_dev, "ALC_STEREO_BASIC_SOFT");
                int vQuad     = alcGetEnumValue(_dev, "ALC_QUAD_SOFT");
                int v51h      = alcGetEnumValue(_dev, "ALC_SURROUND_5_1_SOFT");
                int v61       = alcGetEnumValue(_dev, "ALC_SURROUND_6_1_SOFT");
                int v71       = alcGetEnumValue(_dev, "ALC_SURROUND_7_1_SOFT");
                // Prefers the default all-devices name, then the opened device's own name, then
                // "".
                DeviceName = Marshal.PtrToStringUTF8(alcGetString(IntPtr.Zero, ALC_DEFAULT_ALL_DEVICES_SPECIFIER))
                          ?? Marshal.PtrToStringUTF8(alcGetString(_dev, ALC_DEVICE_SPECIFIER)) ?? "";
                int reported = 0;
                // Creating a context with the ANY mode lets the device pick a mode; reading the
                // mode back gives the mode it chose. Without the extension, reported stays 0 and
                // counts as stereo speakers.
                if (hasMode && attrMode != 0)
                {
                    var probeA = alcCreateContext(_dev, new[] { attrMode, vAny, ALC_FREQUENCY, sampleRate, 0 });
                    var probe = new int[1]; alcGetIntegerv(_dev, attrMode, 1, probe); reported = probe[0];
                    if (probeA != IntPtr.Zero) alcDestroyContext(probeA);
                }
                // The probe device is closed so that the final open starts fresh with the chosen
                // attributes.
                alcCloseDevice(_dev); _dev = IntPtr.Zero;
                // Basic stereo and unknown modes become Stereo, and both 5.1 and 6.1 become 5.1.
                // For example, reported == v61 gives Mode5point1 and Detected "5.1".
                AudioSpeakerMode detected = reported == vHeadph ? AudioSpeakerMode.Stereo
                    : reported == vQuad ? AudioSpeakerMode.Quad
                    : (reported == v51h || reported == v61) ? AudioSpeakerMode.Mode5point1
                    : reported == v71 ? AudioSpeakerMode.Mode7point1 : AudioSpeakerMode.Stereo;
                // The reported != 0 check stops a failed token lookup, where vHeadph is 0, from
                // matching an unprobed device.
                bool headphone = reported != 0 && reported == vHeadph;
                Detected = headphone ? "headphones"
                         : detected == AudioSpeakerMode.Quad ? "quad"
                         : detected == AudioSpeakerMode.Mode5point1 ? "5.1"
                         : detected == AudioSpeakerMode.Mode7point1 ? "7.1" : "speakers";
                Debug.Log($"[OUTPUT] device \"{DeviceName}\": Windows reports {Detected} (OpenAL mode 0x{reported:X})");

                switch (Choice)
                {
                    case SoundOutputChoice.Headphones:  SpeakerMode = AudioSpeakerMode.Stereo; Headphones = true; break;
                    case SoundOutputChoice.Speakers:    SpeakerMode = AudioSpeakerMode.Stereo; Headphones = false; break;
                    case SoundOutputChoice.Surround:
                        // Choosing Surround on a stereo detection forces 5.1.
                        SpeakerMode = detected == AudioSpeakerMode.Stereo ? AudioSpeakerMode.Mode5point1 : detected;
                        Headphones = false; break;
                    default: // Automatic
                        SpeakerMode = detected; Headphones = headphone;
                        // PlainStereo is set only on this Automatic path.
                        PlainStereo = !headphone && detected == AudioSpeakerMode.Stereo;
                        if (PlainStereo)
                            Headphones = (_s.device == DeviceName) ? (_s.answer != "speakers") : true;
                        break;
                }
                // Quad gives 4 channels, 5.1 gives 6 and 7.1 gives 8; stereo, including
                // headphones, gives 2.
                Channels = SpeakerMode == AudioSpeakerMode.Quad ? 4
                         : SpeakerMode == AudioSpeakerMode.Mode5point1 ? 6
                         : SpeakerMode == AudioSpeakerMode.Mode7point1 ? 8 : 2;

                // The output-mode token that matches Channels; two channels use the basic stereo
                // token.
                int modeValue = Channels == 4 ? vQuad : Channels == 6 ? v51h : Channels == 8 ? v71 : vStereo;
                _dev = alcOpenDevice(null);
                if (_dev == IntPtr.Zero) throw new Exception("could not reopen the sound device");
                // Zero-terminated key/value pairs; the output-mode pair is included only when the
                // extension exists.
                _attrs = hasMode && attrMode != 0
                    ? new[] { ALC_FREQUENCY, sampleRate, attrMode, modeValue, ALC_HRTF_SOFT, 0, 0 }
                    : new[] { ALC_FREQUENCY, sampleRate, ALC_HRTF_SOFT, 0, 0 };
                _ctx = alcCreateContext(_dev, _attrs);
                if (_ctx == IntPtr.Zero) throw new Exception("no playback context");
                // The context is bound per thread, so this and every later AL call happens between
                // setting the context and clearing it.
                if (!alcSetThreadContext(_ctx)) throw new Exception("thread contexts unsupported");
                try
                {
                    // Float formats are looked up by name; 0 or -1 means unsupported, which throws
                    // and leads to the fallback.
                    _format = Channels == 4 ? alGetEnumValue("AL_FORMAT_QUAD32")
                            : Channels == 6 ? alGetEnumValue("AL_FORMAT_51CHN32")
                            : Channels == 8 ? alGetEnumValue("AL_FORMAT_71CHN32")
                            : alGetEnumValue("AL_FORMAT_STEREO_FLOAT32");
                    int directChannels = alGetEnumValue("AL_DIRECT_CHANNELS_SOFT");
                    if (_format == 0 || _format == -1) throw new Exception("float multichannel buffers unsupported");
                    // Clears any pending error so that the check after source setup reflects only
                    // these calls.
                    alGetError();
                    var src = new uint[1]; alGenSources(1, src); _src = src[0];
                    // A listener-relative source with direct channels, where supported, feeds each
                    // channel to its matching output at gain 1.
                    alSourcei(_src, AL_SOURCE_RELATIVE, 1);
                    if (directChannels != 0 && directChannels != -1) alSourcei(_src, directChannels, 1);
                    alSourcef(_src, AL_GAIN, 1f);
                    if (alGetError() != 0) throw new Exception("could not create the output source");
                }
                finally { alcSetThreadContext(IntPtr.Zero); }
                Ready = true;
                Debug.Log($"[OUTPUT] playing as {Describe()} ({Channels} channels) — choice: {Choice}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[OUTPUT] OpenAL output unavailable ({e.Message}); stereo through Godot instead");
                // The fallback reports two-channel stereo; Headphones keeps its value unless the
                // choice is Speakers.
                Close(); Channels = 2; SpeakerMode = AudioSpeakerMode.Stereo;
                if (Choice == SoundOutputChoice.Speakers) Headphones = false;
                return false;
            }
        }

        /// <summary>
        /// Text for the current layout; with Headphones set it ignores Channels.
        /// </summary>
        public static string Describe() => !Headphones
            ? (Channels == 2 ? "stereo speakers" : Channels == 4 ? "quad surround"
               : Channels == 6 ? "5.1 surround" : "7.1 surround")
            : "headphones, 3D sound";

        // True when a Push would act: the queue is below the cushion. Reclaims finished
        // buffers first - a cheap step Push would take anyway. While the device is lost,
        // answers at the pace of one block's device time, so the game's clock keeps running.
        internal static bool CanPush()
        {
            if (!Ready) return false;
            alcSetThreadContext(_ctx);
            try
            {
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // While the device is lost, this answers true once per block period measured from
                // the loss, so that the game keeps its pace. TickHz * 1024 / 48000 is about 21.3
                // ms per block, and Push drops those blocks because _lostNext is still set.
                if (Lost(now))
                {
                    if (now < _lostNext) return false;                            // not time yet
                    _lostNext += (long)(TickHz * 1024 / 48e3);                    // one block's device time later
                    if (_lostNext < now) _lostNext = now;                         // fallen behind: resume from now
                    return true;                                                   // swallow the block - pacing survives
                }
                // During a refill the buffers are left in place; Push's own path handles them.
                if (!_refilling) Reclaim();
                alGetSourcei(_src, AL_BUFFERS_QUEUED, out int queued);
                // For example, with a target of 3 and two buffers queued, the answer is true.
                return queued < QUEUE_TARGET;
            }
            finally { alcSetThreadContext(IntPtr.Zero); }
        }

        /// <summary>
        /// Queues one block of frames * Channels floats; for example, 1024 frames at 6 channels is
        /// 24576 bytes. The block is dropped while the device is lost.
        /// </summary>
        internal static void Push(float[] interleaved, int frames, int rate)
        {
            if (!Ready) return;
            if (_lostNext >= 0) return;                                           // device gone; swallow without touching OpenAL
            alcSetThreadContext(_ctx);
            try
            {
                // A source that is not playing outside a refill counts as an underrun. The very
                // first Push lands here too, which is why growth and logging skip _dryCount 0.
                alGetSourcei(_src, AL_SOURCE_STATE, out int state);
                if (state != AL_PLAYING && !_refilling)
                {
                    Reclaim();                                                        // the finished ones join the reusable buffers
                    _refilling = true;                                                // ride the cushion back up before restarting
                    _dryPeriod++; DryTotal++;
                    if (GrowCushion && _dryCount > 0 && QUEUE_TARGET < QUEUE_MAX) { QUEUE_TARGET++; Debug.Log($"[OUTPUT] a bigger cushion: {QUEUE_TARGET} blocks ahead"); }
                    // Logs only the second through seventh underruns, where drySeen is 1 to 6.
                    int drySeen = _dryCount++;
                    if (drySeen > 0 && drySeen < 7) Debug.Log("[OUTPUT] the output ran dry: refilling and restarting");
                }
                else if (!_refilling) Reclaim();
                uint buf;
                // Reuses a reclaimed buffer when one exists, otherwise generates a new one.
                if (_free.Count > 0) buf = _free.Dequeue();
                else { alGenBuffers(1, _one); buf = _one[0]; }
                alBufferData(buf, _format, interleaved, frames * Channels * 4, rate);
                _one[0] = buf; alSourceQueueBuffers(_src, 1, _one);
                alGetSourcei(_src, AL_BUFFERS_QUEUED, out int q);
                if (_refilling && q >= 2) { alSourcePlay(_src); _refilling = false; }   // two blocks back: smooth again
            }
            finally { alcSetThreadContext(IntPtr.Zero); }
        }

        /// <summary>
        /// Moves every processed buffer into _free in chunks of 16; for example, 20 done buffers
        /// are taken as 16, then 4.
        /// </summary>
        static void Reclaim()
        {
            alGetSourcei(_src, AL_BUFFERS_PROCESSED, out int done);
            while (done > 0)
            {
                int n = Math.Min(done, _unq.Length);
                alSourceUnqueueBuffers(_src, n, _unq);
                for (int i = 0; i < n; i++) _free.Enqueue(_unq[i]);
                done -= n;
            }
        }

        /// <summary>
        /// Tears down the source, the pooled buffers, the context and the device, and swallows any
        /// error. The state is reset afterwards in every case, so Open can run again.
        /// </summary>
        internal static void Close()
        {
            try
            {
                if (_ctx != IntPtr.Zero)
                {
                    alcSetThreadContext(_ctx);
                    if (_src != 0)
                    {
                        alSourceStop(_src);
                        alSourcei(_src, 0x1009 /*AL_BUFFER*/, 0);             // detach before deleting the buffers
                        alDeleteSources(1, new[] { _src });
                    }
                    // Deletes only the pooled buffers in _free.
                    if (_free.Count > 0) alDeleteBuffers(_free.Count, _free.ToArray());
                    alcSetThreadContext(IntPtr.Zero);
                    alcDestroyContext(_ctx);
                }
                if (_dev != IntPtr.Zero) alcCloseDevice(_dev);
            }
            catch { }
            _ctx = _dev = IntPtr.Zero; _src = 0; _free.Clear(); Ready = false;
        }

        /// <summary>
        /// Set by Open. Before Open they describe two-channel stereo with Headphones true.
        /// </summary>
        public static int Channels { get; private set; } = 2;
        public static AudioSpeakerMode SpeakerMode { get; private set; } = AudioSpeakerMode.Stereo;
        public static bool Headphones { get; private set; } = true;
        public static string Detected { get; private set; } = "unknown";
        public static string DeviceName { get; private set; } = "";
        public static SoundOutputChoice Choice { get; private set; } = SoundOutputChoice.Automatic;

        // OpenAL Soft's C exports. ALC_SOFT_output_mode's token values are looked up by name.
        [DllImport(Dll)] static extern IntPtr alcOpenDevice(string name);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)] static extern bool alcCloseDevice(IntPtr d);
        [DllImport(Dll)] static extern IntPtr alcCreateContext(IntPtr d, int[] attrs);
        [DllImport(Dll)] static extern void alcDestroyContext(IntPtr c);
        [DllImport(Dll)] static extern void alcGetIntegerv(IntPtr d, int p, int n, int[] v);
        [DllImport(Dll)] static extern int alcGetEnumValue(IntPtr d, string name);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)] static extern bool alcIsExtensionPresent(IntPtr d, string name);
        [DllImport(Dll)] static extern IntPtr alcGetString(IntPtr d, int p);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)] static extern bool alcSetThreadContext(IntPtr c);
        [DllImport(Dll)] static extern int alGetEnumValue(string name);
        [DllImport(Dll)][return: MarshalAs(UnmanagedType.I1)] static extern bool alcReopenDeviceSOFT(IntPtr d, string name, int[] attrs);
        [DllImport(Dll)] static extern int alGetError();
        [DllImport(Dll)] static extern void alGenSources(int n, uint[] s);
        [DllImport(Dll)] static extern void alDeleteSources(int n, uint[] s);
        [DllImport(Dll)] static extern void alGenBuffers(int n, uint[] b);
        [DllImport(Dll)] static extern void alDeleteBuffers(int n, uint[] b);
        [DllImport(Dll)] static extern void alBufferData(uint b, int fmt, float[] data, int size, int freq);
        [DllImport(Dll)] static extern void alSourcei(uint s, int p, int v);
        [DllImport(Dll)] static extern void alSourcef(uint s, int p, float v);
        [DllImport(Dll)] static extern void alGetSourcei(uint s, int p, out int v);
        [DllImport(Dll)] static extern void alSourceQueueBuffers(uint s, int n, uint[] b);
        [DllImport(Dll)] static extern void alSourceUnqueueBuffers(uint s, int n, uint[] b);
        [DllImport(Dll)] static extern void alSourcePlay(uint s);
        [DllImport(Dll)] static extern void alSourceStop(uint s);
    }
}
