/*
 * Brings up the Steam Audio (Phonon) native context and one HRTF for the game, and lets the player
 * cycle between ear models at runtime. Init creates the context and reads Unity's output sample
 * rate and DSP buffer size. It then restores the stored ear choice through LoadEarChoice and
 * builds that model with CreateHrtf, falling back to the standard model before it reports failure.
 * StepEar reuses the live Context, SampleRate and FrameSize to build neighbouring models until one
 * succeeds, then stores that choice for the next Init. Init and Shutdown share _lock, and Context,
 * HRTF and Ready can be set only inside this class.
 */
using System;
using System.IO;
using UnityEngine;
using static Phonon;

namespace PathwayToMiririx.Audio.SteamAudio
{
    /// <summary>
    /// Steam Audio (Phonon) core: creates the context and the HRTF that spatialised
    /// sources are rendered through. When the native library is unavailable the
    /// OpenAL path keeps working.
    /// </summary>
    public static class SteamAudioEngine
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Set before any work in Init, so a bring-up that failed or was disabled is not tried
        /// again on later calls.
        /// </summary>
        private static bool _attempted;

        public static nint Context { get; private set; }
        public static nint HRTF { get; private set; }
        /// <summary>
        /// SampleRate and FrameSize keep these defaults until Init replaces them with Unity's
        /// output rate and DSP buffer size.
        /// </summary>
        public static int SampleRate { get; private set; } = 48000;
        public static int FrameSize { get; private set; } = 1024;
        public static bool Ready { get; private set; }

        /// <summary>
        /// Read once when the type initialises; passing -nosteamaudio on the command line keeps
        /// Init from touching the native library.
        /// </summary>
        public static readonly bool Enabled =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nosteamaudio") < 0;

        /// <summary>
        /// Selectable ear models: measured SOFA files loaded from GameData/EarModels,
        /// normalised to unit average energy so switching heads is an equal-level
        /// comparison. The last entry is Steam Audio's built-in standard HRTF.
        /// </summary>
        public static readonly (string file, string label)[] Ears =
        {
            ("H12_48K_24bit_256tap_FIR_SOFA.sofa", "York listener 12"),
            ("H15_48K_24bit_256tap_FIR_SOFA.sofa", "York listener 15"),
            ("D1_48K_24bit_256tap_FIR_SOFA.sofa", "York dummy head 1"),
            ("D2_48K_24bit_256tap_FIR_SOFA.sofa", "York dummy head 2"),
            ("dtf_nh2.sofa", "Vienna listener 2"),
            ("dtf_nh14.sofa", "Vienna listener 14"),
            ("", "Steam Audio standard"),
        };
        /// <summary>
        /// Index of the built-in model, 6 with the seven entries above; its entry has no file name,
        /// so CreateHrtf builds the default HRTF for it instead of loading a SOFA file.
        /// </summary>
        public static readonly int StandardEar = Ears.Length - 1;
        public static int EarIndex { get; private set; }
        /// <summary>
        /// For a measured model the label counts only the SOFA entries, e.g. EarIndex 1 gives "2 of
        /// 6, York listener 15"; the standard model shows its label alone.
        /// </summary>
        public static string EarLabel
            => EarIndex == StandardEar
                ? Ears[EarIndex].label
                : $"{EarIndex + 1} of {Ears.Length - 1}, {Ears[EarIndex].label}";
        /// <summary>
        /// Holds the bare file name of the chosen model, or the word standard, read back as trimmed
        /// text.
        /// </summary>
        private static string EarChoicePath
            => Path.Combine(Application.persistentDataPath, "ear_model.json");

        // Migration table for older stored indices; the index maps to a file name.
        private static readonly string[] OldEarFiles =
        {
            "H12_48K_24bit_256tap_FIR_SOFA.sofa", "H3_48K_24bit_256tap_FIR_SOFA.sofa",
            "H6_48K_24bit_256tap_FIR_SOFA.sofa", "H9_48K_24bit_256tap_FIR_SOFA.sofa",
            "H15_48K_24bit_256tap_FIR_SOFA.sofa", "H18_48K_24bit_256tap_FIR_SOFA.sofa",
            "D1_48K_24bit_256tap_FIR_SOFA.sofa", "D2_48K_24bit_256tap_FIR_SOFA.sofa",
            "dtf_nh2.sofa", "dtf_nh14.sofa", "",
        };

        /// <summary>
        /// Persisted ear choice, by current file name. Migrates an older stored index
        /// through OldEarFiles; unknown choices fall back to the first model.
        /// </summary>
        private static int LoadEarChoice()
        {
            try
            {
                // With no stored choice the first model is used.
                if (!File.Exists(EarChoicePath)) return 0;
                string stored = File.ReadAllText(EarChoicePath).Trim();
                string file = stored == "standard" ? "" : stored;
                // A stored number is an index into OldEarFiles: "4" maps to the H15 file, which is
                // Ears entry 1; "3" maps to the H9 file, which Ears lacks, so the search below
                // finds nothing and 0 is returned.
                if (int.TryParse(stored, out int oldIdx) && oldIdx >= 0 && oldIdx < OldEarFiles.Length)
                    file = OldEarFiles[oldIdx];
                for (int i = 0; i < Ears.Length; i++)
                    if (Ears[i].file == file) return i;
            }
            catch (Exception e) { Debug.LogWarning("[STEAMAUDIO] ear choice: " + e.Message); }
            // Reached on a read error or when the stored name matches no entry.
            return 0;
        }

        /// <summary>Builds the HRTF for an ear model; returns zero when the model's file
        /// is missing or creation fails.</summary>
        private static nint CreateHrtf(nint context, IPLAudioSettings audio, int index)
        {
            string file = Ears[index].file;
            var settings = new IPLHRTFSettings
            {
                type = IPLHRTFType.IPL_HRTFTYPE_DEFAULT,
                volume = 1f,
                normType = IPLHRTFNormType.IPL_HRTFNORMTYPE_NONE,
            };
            // SOFA models are loaded from GameData.Root/EarModels and RMS-normalised; the built-in
            // model keeps the default type with no normalisation.
            if (file.Length > 0)
            {
                string path = Path.Combine(GameData.Root, "EarModels", file);
                if (!File.Exists(path))
                {
                    Debug.LogWarning("[STEAMAUDIO] ear model missing: " + path);
                    // A missing file returns zero before any call into the native library, so
                    // callers can go on to try another model.
                    return IntPtr.Zero;
                }
                settings.type = IPLHRTFType.IPL_HRTFTYPE_SOFA;
                settings.sofaFileName = path;
                settings.normType = IPLHRTFNormType.IPL_HRTFNORMTYPE_RMS;
            }
            var e = iplHRTFCreate(context, ref audio, ref settings, out nint h);
            if (e != IPLerror.IPL_STATUS_SUCCESS)
            {
                Debug.LogWarning($"[STEAMAUDIO] ear model {file} failed ({e})");
                return IntPtr.Zero;
            }
            return h;
        }

        /// <summary>
        /// Steps to the next/previous ear model that builds, and persists the choice.
        /// </summary>
        public static string NextEar() => StepEar(+1);
        public static string PreviousEar() => StepEar(-1);

        private static string StepEar(int dir)
        {
            // Stepping may be the first use of Steam Audio, so bring-up is attempted here.
            if (!Ready && Enabled) Init();
            if (!Ready) return "Ear models need the 3D sound engine.";
            int idx = EarIndex;
            // At most one pass over all entries; if none builds, EarIndex and HRTF stay as they
            // were and the current label is returned.
            for (int tries = 0; tries < Ears.Length; tries++)
            {
                // Wraps both ways: from 0 with dir -1 gives (0 - 1 + 7) % 7 = 6, the standard
                // model.
                idx = (idx + dir + Ears.Length) % Ears.Length;
                var audio = new IPLAudioSettings { samplingRate = SampleRate, frameSize = FrameSize };
                nint h = CreateHrtf(Context, audio, idx);
                if (h != IntPtr.Zero)
                {
                    HRTF = h;
                    EarIndex = idx;
                    // Saved in the form LoadEarChoice reads back; a failed write is ignored, so
                    // the switch still applies for this session.
                    try { File.WriteAllText(EarChoicePath, Ears[idx].file.Length > 0 ? Ears[idx].file : "standard"); } catch { }
                    Debug.Log($"[STEAMAUDIO] ear model {idx + 1} ({Ears[idx].file})");
                    break;
                }
            }
            return EarLabel;
        }

        /// <summary>Idempotent engine bring-up. Returns false (and logs why) when the
        /// native library is unavailable, so the OpenAL path keeps the game working.</summary>
        public static bool Init()
        {
            lock (_lock)
            {
                if (Ready) return true;
                if (_attempted) return false;
                _attempted = true;
                if (!Enabled)
                {
                    Debug.Log("[STEAMAUDIO] disabled by -nosteamaudio flag");
                    return false;
                }

                try
                {
                    var ctxSettings = new IPLContextSettings
                    {
                        version = 263681u,
                        simdLevel = IPLSIMDLevel.IPL_SIMDLEVEL_AVX2,
                        flags = IPLContextFlags.None,
                    };
                    var e = iplContextCreate(ref ctxSettings, out nint ctx);
                    if (e != IPLerror.IPL_STATUS_SUCCESS || ctx == IntPtr.Zero)
                    {
                        Debug.LogWarning($"[STEAMAUDIO] iplContextCreate failed ({e}) — falling back to OpenAL");
                        return false;
                    }
                    Context = ctx;

                    // The HRTF is built for Unity's own output rate and DSP buffer size, with 1024
                    // samples kept if Unity reports none.
                    SampleRate = AudioSettings.outputSampleRate;
                    AudioSettings.GetDSPBufferSize(out int dspSamples, out _);
                    FrameSize = dspSamples > 0 ? dspSamples : 1024;
                    var audio = new IPLAudioSettings { samplingRate = SampleRate, frameSize = FrameSize };

                    EarIndex = LoadEarChoice();
                    nint h = CreateHrtf(ctx, audio, EarIndex);
                    if (h == IntPtr.Zero && EarIndex != StandardEar) // chosen model failed — standard always builds
                    {
                        EarIndex = StandardEar;
                        h = CreateHrtf(ctx, audio, EarIndex);
                    }
                    e = h == IntPtr.Zero ? IPLerror.IPL_STATUS_FAILURE : IPLerror.IPL_STATUS_SUCCESS;
                    if (e != IPLerror.IPL_STATUS_SUCCESS || h == IntPtr.Zero)
                    {
                        Debug.LogWarning($"[STEAMAUDIO] iplHRTFCreate failed ({e}) — falling back to OpenAL");
                        // The context is released here because Ready stays false, and Shutdown
                        // releases nothing unless Ready is set.
                        iplContextRelease(ref ctx);
                        Context = IntPtr.Zero;
                        return false;
                    }
                    HRTF = h;

                    Debug.Log($"[STEAMAUDIO] ready: sr={SampleRate} Hz, frame={FrameSize} samples, ear model {EarIndex + 1} ({Ears[EarIndex].file})");
                    // Ready is set last, only after both handles are stored.
                    Ready = true;
                    return true;
                }
                catch (DllNotFoundException e)
                {
                    // Thrown by the first native call when the Phonon library cannot be loaded;
                    // the game carries on without Steam Audio.
                    Debug.LogWarning($"[STEAMAUDIO] phonon.dll not found ({e.Message}) — falling back to OpenAL");
                    return false;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[STEAMAUDIO] init failed ({e.GetType().Name}: {e.Message}) — falling back to OpenAL");
                    return false;
                }
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                // Without a completed Init there is nothing to release.
                if (!Ready) return;
                // Handles are copied to locals because a property cannot be passed by ref; each
                // property is zeroed after its release.
                if (HRTF != IntPtr.Zero) { nint p = HRTF; iplHRTFRelease(ref p); HRTF = IntPtr.Zero; }
                if (Context != IntPtr.Zero) { nint p = Context; iplContextRelease(ref p); Context = IntPtr.Zero; }
                Ready = false;
                Debug.Log("[STEAMAUDIO] shutdown");
            }
        }
    }
}
