// Stand-in for Steam Audio's C API (the global static class Phonon that the game imports with
// `using static Phonon;`), written from the calls in src/Audio/SteamAudio. Steam Audio is not
// rebuilt: this is a plain managed renderer.
// - Handles are GCHandles to small managed objects; each release frees its handle and zeroes it.
// - Audio buffers are unmanaged: data points to numChannels channel pointers, each to numSamples
//   floats, all in one block.
// - HRTF: the built-in one always builds; a SOFA file must exist (it is not read), else
//   IPL_STATUS_FAILURE, as a missing file fails.
// - Binaural: an equal-power pan by the direction's x (right is +x), about -2 dB fully behind
//   (+z; ahead is -z), blended with the plain input by spatialBlend. The HRTF is not used.
// - Direct: one gain per buffer from the params the flags name; the three bands of air
//   absorption and transmission are averaged.
// - Scenes and static meshes accept geometry and commit; simulation runs and finds no
//   reflections: sources give no impulse response (ir zero), and the reflection effect, mixer
//   and ambisonics decode give silence (decode of silence: the W channel to both ears).
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class Phonon
{
    /// <summary>
    /// Steam Audio also has out-of-memory and initialization error codes; the functions here only
    /// ever return these two.
    /// </summary>
    public enum IPLerror { IPL_STATUS_SUCCESS = 0, IPL_STATUS_FAILURE = 1 }
    public enum IPLbool { IPL_TRUE = 1 }
    public enum IPLSIMDLevel { IPL_SIMDLEVEL_AVX2 = 3 }
    [Flags] public enum IPLContextFlags { None = 0 }
    public enum IPLHRTFType { IPL_HRTFTYPE_DEFAULT = 0, IPL_HRTFTYPE_SOFA = 1 }
    public enum IPLHRTFNormType { IPL_HRTFNORMTYPE_NONE = 0, IPL_HRTFNORMTYPE_RMS = 1 }
    public enum IPLHRTFInterpolation { IPL_HRTFINTERPOLATION_BILINEAR = 1 }
    public enum IPLReflectionEffectType { IPL_REFLECTIONEFFECTTYPE_CONVOLUTION = 0 }
    [Flags] public enum IPLSimulationFlags { IPL_SIMULATIONFLAGS_REFLECTIONS = 2 }
    [Flags]
    public enum IPLDirectEffectFlags
    {
        IPL_DIRECTEFFECTFLAGS_APPLYDISTANCEATTENUATION = 1,
        IPL_DIRECTEFFECTFLAGS_APPLYAIRABSORPTION = 2,
        IPL_DIRECTEFFECTFLAGS_APPLYDIRECTIVITY = 4,
        IPL_DIRECTEFFECTFLAGS_APPLYOCCLUSION = 8,
        IPL_DIRECTEFFECTFLAGS_APPLYTRANSMISSION = 16,
    }
    public enum IPLTransmissionType { IPL_TRANSMISSIONTYPE_FREQDEPENDENT = 1 }
    public enum IPLSceneType { IPL_SCENETYPE_DEFAULT = 0 }
    public enum IPLSpeakerLayoutType { IPL_SPEAKERLAYOUTTYPE_STEREO = 1 }
    public enum IPLDistanceAttenuationModelType { IPL_DISTANCEATTENUATIONTYPE_DEFAULT = 0 }
    public enum IPLAirAbsorptionModelType { IPL_AIRABSORPTIONTYPE_DEFAULT = 0 }

    public struct IPLVector3
    {
        public float x, y, z;
        public IPLVector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
    public struct IPLCoordinateSpace3 { public IPLVector3 right, up, ahead, origin; }
    public struct IPLTriangle { public int i0, i1, i2; }
    public struct IPLMaterial
    {
        public float absorption0, absorption1, absorption2, scattering, transmission0, transmission1, transmission2;
        public IPLMaterial(float absorption0, float absorption1, float absorption2, float scattering,
            float transmission0, float transmission1, float transmission2)
        {
            this.absorption0 = absorption0; this.absorption1 = absorption1; this.absorption2 = absorption2;
            this.scattering = scattering;
            this.transmission0 = transmission0; this.transmission1 = transmission1; this.transmission2 = transmission2;
        }
    }
    public struct IPLAudioBuffer { public int numChannels, numSamples; public IntPtr data; }
    public struct IPLAudioSettings { public int samplingRate, frameSize; }
    public struct IPLContextSettings { public uint version; public IPLSIMDLevel simdLevel; public IPLContextFlags flags; }
    public struct IPLHRTFSettings
    {
        public IPLHRTFType type; public string sofaFileName; public float volume; public IPLHRTFNormType normType;
    }
    public struct IPLBinauralEffectSettings { public IntPtr hrtf; }
    public struct IPLBinauralEffectParams
    {
        public IPLVector3 direction; public IPLHRTFInterpolation interpolation; public float spatialBlend;
        public IntPtr hrtf; public IntPtr peakDelays;
    }
    public struct IPLDirectEffectSettings { public int numChannels; }
    public struct IPLDirectEffectParams
    {
        public IPLDirectEffectFlags flags; public IPLTransmissionType transmissionType;
        public float distanceAttenuation, airAbsorption0, airAbsorption1, airAbsorption2, directivity, occlusion,
            transmission0, transmission1, transmission2;
    }
    public struct IPLReflectionEffectSettings { public IPLReflectionEffectType type; public int irSize, numChannels; }
    public struct IPLReflectionEffectParams { public IPLReflectionEffectType type; public IntPtr ir; public int numChannels, irSize; }
    public struct IPLSimulationOutputs { public IPLReflectionEffectParams reflections; }
    public struct IPLSimulationSettings
    {
        public IPLSimulationFlags flags; public IPLSceneType sceneType; public IPLReflectionEffectType reflectionType;
        public int maxNumOcclusionSamples, maxNumRays, numDiffuseSamples; public float maxDuration;
        public int maxOrder, maxNumSources, numThreads, rayBatchSize, numVisSamples, samplingRate, frameSize;
    }
    public struct IPLSourceSettings { public IPLSimulationFlags flags; }
    public struct IPLSpeakerLayout { public IPLSpeakerLayoutType type; public int numSpeakers; }
    public struct IPLAmbisonicsDecodeEffectSettings { public IPLSpeakerLayout speakerLayout; public IntPtr hrtf; public int maxOrder; }
    public struct IPLAmbisonicsDecodeEffectParams
    {
        public int order; public IntPtr hrtf; public IPLCoordinateSpace3 orientation; public IPLbool binaural;
    }
    public struct IPLSceneSettings { public IPLSceneType type; }
    public struct IPLStaticMeshSettings
    {
        public int numVertices, numTriangles, numMaterials;
        public IntPtr vertices, triangles, materialIndices, materials;
    }
    public struct IPLDistanceAttenuationModel { public IPLDistanceAttenuationModelType type; public float minDistance; }
    public struct IPLAirAbsorptionModel { public IPLAirAbsorptionModelType type; }
    public struct IPLDirectivity { public float dipoleWeight, dipolePower; }
    public struct IPLSimulationInputs
    {
        public IPLSimulationFlags flags; public IPLCoordinateSpace3 source;
        public IPLDistanceAttenuationModel distanceAttenuationModel; public IPLAirAbsorptionModel airAbsorptionModel;
        public IPLDirectivity directivity;
        public float reverbScale0, reverbScale1, reverbScale2, hybridReverbTransitionTime, hybridReverbOverlapPercent;
        public int numTransmissionRays;
    }
    public struct IPLSimulationSharedInputs
    {
        public IPLCoordinateSpace3 listener; public int numRays, numBounces; public float duration;
        public int order; public float irradianceMinDistance;
    }

    // ----- handles -----------------------------------------------------------------------------

    // Every handle is a GCHandle to a bare object: no call here keeps state that a later call reads.
    private static IntPtr New() => GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
    private static void Release(ref IntPtr h)
    {
        if (h != IntPtr.Zero) GCHandle.FromIntPtr(h).Free();
        h = IntPtr.Zero;
    }

    /// <summary>
    /// The settings, including the version, are not read here, so creation always succeeds. Steam
    /// Audio fails context creation when the requested API version is incompatible.
    /// </summary>
    public static IPLerror iplContextCreate(ref IPLContextSettings settings, out IntPtr context)
    {
        context = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplContextRelease(ref IntPtr context) => Release(ref context);

    public static IPLerror iplHRTFCreate(IntPtr context, ref IPLAudioSettings audio, ref IPLHRTFSettings settings, out IntPtr hrtf)
    {
        hrtf = IntPtr.Zero;
        if (settings.type == IPLHRTFType.IPL_HRTFTYPE_SOFA && !File.Exists(settings.sofaFileName ?? ""))
            return IPLerror.IPL_STATUS_FAILURE;
        hrtf = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplHRTFRelease(ref IntPtr hrtf) => Release(ref hrtf);

    // ----- audio buffers -----------------------------------------------------------------------

    public static IPLerror iplAudioBufferAllocate(IntPtr context, int numChannels, int numSamples, out IPLAudioBuffer buffer)
    {
        buffer = new IPLAudioBuffer { numChannels = numChannels, numSamples = numSamples };
        int head = numChannels * IntPtr.Size, bytes = numSamples * sizeof(float);
        buffer.data = Marshal.AllocHGlobal(head + numChannels * bytes);
        var zeros = new byte[bytes];
        for (int c = 0; c < numChannels; c++)
        {
            IntPtr ch = buffer.data + head + c * bytes;
            Marshal.WriteIntPtr(buffer.data, c * IntPtr.Size, ch);
            Marshal.Copy(zeros, 0, ch, bytes);
        }
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplAudioBufferFree(IntPtr context, ref IPLAudioBuffer buffer)
    {
        if (buffer.data != IntPtr.Zero) Marshal.FreeHGlobal(buffer.data);
        buffer.data = IntPtr.Zero;
    }

    private static IntPtr Channel(in IPLAudioBuffer b, int c) => Marshal.ReadIntPtr(b.data, c * IntPtr.Size);
    private static float[] Read(in IPLAudioBuffer b, int c)
    {
        var s = new float[b.numSamples];
        Marshal.Copy(Channel(b, c), s, 0, s.Length);
        return s;
    }
    private static void Write(in IPLAudioBuffer b, int c, float[] s) => Marshal.Copy(s, 0, Channel(b, c), b.numSamples);
    private static void Clear(in IPLAudioBuffer b)
    {
        var z = new float[b.numSamples];
        for (int c = 0; c < b.numChannels; c++) Write(b, c, z);
    }

    public static void iplAudioBufferInterleave(IntPtr context, ref IPLAudioBuffer src, IntPtr dst)
    {
        int n = src.numChannels;
        var all = new float[n * src.numSamples];
        for (int c = 0; c < n; c++)
        {
            float[] s = Read(src, c);
            for (int i = 0; i < s.Length; i++) all[i * n + c] = s[i];
        }
        Marshal.Copy(all, 0, dst, all.Length);
    }
    public static void iplAudioBufferDeinterleave(IntPtr context, IntPtr src, ref IPLAudioBuffer dst)
    {
        int n = dst.numChannels;
        var all = new float[n * dst.numSamples];
        Marshal.Copy(src, all, 0, all.Length);
        var s = new float[dst.numSamples];
        for (int c = 0; c < n; c++)
        {
            for (int i = 0; i < s.Length; i++) s[i] = all[i * n + c];
            Write(dst, c, s);
        }
    }

    // ----- effects -----------------------------------------------------------------------------

    public static IPLerror iplBinauralEffectCreate(IntPtr context, ref IPLAudioSettings audio, ref IPLBinauralEffectSettings settings, out IntPtr effect)
    {
        effect = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    /// <summary>
    /// Only the first input channel is read. With full spatialBlend, a direction x of 0 gives a pan
    /// of π/4, so each ear gets about 0.71 of the signal. An x of 1 gives a pan of π/2, so the left
    /// ear gets 0 and the right ear 1. Steam Audio filters the signal through the HRTF instead.
    /// </summary>
    public static void iplBinauralEffectApply(IntPtr effect, ref IPLBinauralEffectParams p, ref IPLAudioBuffer input, ref IPLAudioBuffer output)
    {
        float[] s = Read(input, 0);
        float pan = (Math.Clamp(p.direction.x, -1f, 1f) + 1f) * 0.25f * MathF.PI;
        float behind = 1f - 0.2f * Math.Clamp(p.direction.z, 0f, 1f);
        float blend = Math.Clamp(p.spatialBlend, 0f, 1f);
        float gl = 1f - blend + blend * MathF.Cos(pan) * behind, gr = 1f - blend + blend * MathF.Sin(pan) * behind;
        var l = new float[s.Length];
        var r = new float[s.Length];
        for (int i = 0; i < s.Length; i++) { l[i] = s[i] * gl; r[i] = s[i] * gr; }
        Write(output, 0, l);
        Write(output, 1, r);
    }
    public static void iplBinauralEffectRelease(ref IntPtr effect) => Release(ref effect);

    public static IPLerror iplDirectEffectCreate(IntPtr context, ref IPLAudioSettings audio, ref IPLDirectEffectSettings settings, out IntPtr effect)
    {
        effect = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplDirectEffectApply(IntPtr effect, ref IPLDirectEffectParams p, ref IPLAudioBuffer input, ref IPLAudioBuffer output)
    {
        float g = 1f;
        if ((p.flags & IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYDISTANCEATTENUATION) != 0) g *= p.distanceAttenuation;
        if ((p.flags & IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYAIRABSORPTION) != 0)
            g *= (p.airAbsorption0 + p.airAbsorption1 + p.airAbsorption2) / 3f;
        if ((p.flags & IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYDIRECTIVITY) != 0) g *= p.directivity;
        if ((p.flags & IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYOCCLUSION) != 0)
        {
            // What the occluder blocks still passes at the transmission gain, when that is applied.
            float through = (p.flags & IPLDirectEffectFlags.IPL_DIRECTEFFECTFLAGS_APPLYTRANSMISSION) != 0
                ? (p.transmission0 + p.transmission1 + p.transmission2) / 3f : 0f;
            g *= p.occlusion + (1f - p.occlusion) * through;
        }
        for (int c = 0; c < Math.Min(input.numChannels, output.numChannels); c++)
        {
            float[] s = Read(input, c);
            for (int i = 0; i < s.Length; i++) s[i] *= g;
            Write(output, c, s);
        }
    }
    public static void iplDirectEffectRelease(ref IntPtr effect) => Release(ref effect);

    public static IPLerror iplReflectionEffectCreate(IntPtr context, ref IPLAudioSettings audio, ref IPLReflectionEffectSettings settings, out IntPtr effect)
    {
        effect = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplReflectionEffectApply(IntPtr effect, ref IPLReflectionEffectParams p, ref IPLAudioBuffer input, ref IPLAudioBuffer output, IntPtr mixer)
        => Clear(output);
    public static void iplReflectionEffectRelease(ref IntPtr effect) => Release(ref effect);

    public static IPLerror iplReflectionMixerCreate(IntPtr context, ref IPLAudioSettings audio, ref IPLReflectionEffectSettings settings, out IntPtr mixer)
    {
        mixer = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplReflectionMixerApply(IntPtr mixer, ref IPLReflectionEffectParams p, ref IPLAudioBuffer output) => Clear(output);

    public static IPLerror iplAmbisonicsDecodeEffectCreate(IntPtr context, ref IPLAudioSettings audio, ref IPLAmbisonicsDecodeEffectSettings settings, out IntPtr effect)
    {
        effect = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    /// <summary>
    /// Any input gives its first channel, unchanged, on every output channel, whatever the order,
    /// orientation or binaural flag. Steam Audio decodes all the ambisonic channels for the speaker
    /// layout or through the HRTF.
    /// </summary>
    public static void iplAmbisonicsDecodeEffectApply(IntPtr effect, ref IPLAmbisonicsDecodeEffectParams p, ref IPLAudioBuffer input, ref IPLAudioBuffer output)
    {
        float[] w = Read(input, 0);
        for (int c = 0; c < output.numChannels; c++) Write(output, c, w);
    }

    // ----- simulation --------------------------------------------------------------------------

    public static IPLerror iplSimulatorCreate(IntPtr context, ref IPLSimulationSettings settings, out IntPtr simulator)
    {
        simulator = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplSimulatorSetScene(IntPtr simulator, IntPtr scene) { }
    public static void iplSimulatorCommit(IntPtr simulator) { }
    public static void iplSimulatorSetSharedInputs(IntPtr simulator, IPLSimulationFlags flags, ref IPLSimulationSharedInputs inputs) { }
    public static void iplSimulatorRunReflections(IntPtr simulator) { }

    public static IPLerror iplSourceCreate(IntPtr simulator, ref IPLSourceSettings settings, out IntPtr source)
    {
        source = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplSourceAdd(IntPtr source, IntPtr simulator) { }
    public static void iplSourceSetInputs(IntPtr source, IPLSimulationFlags flags, ref IPLSimulationInputs inputs) { }
    public static void iplSourceGetOutputs(IntPtr source, IPLSimulationFlags flags, ref IPLSimulationOutputs outputs)
        => outputs.reflections.ir = IntPtr.Zero;

    public static IPLerror iplSceneCreate(IntPtr context, ref IPLSceneSettings settings, out IntPtr scene)
    {
        scene = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplSceneCommit(IntPtr scene) { }
    public static void iplSceneRelease(ref IntPtr scene) => Release(ref scene);

    public static IPLerror iplStaticMeshCreate(IntPtr scene, ref IPLStaticMeshSettings settings, out IntPtr mesh)
    {
        mesh = IntPtr.Zero;
        if (settings.numVertices < 3 || settings.numTriangles < 1 || settings.vertices == IntPtr.Zero || settings.triangles == IntPtr.Zero)
            return IPLerror.IPL_STATUS_FAILURE;
        mesh = New();
        return IPLerror.IPL_STATUS_SUCCESS;
    }
    public static void iplStaticMeshAdd(IntPtr mesh, IntPtr scene) { }
    public static void iplStaticMeshRelease(ref IntPtr mesh) => Release(ref mesh);
}
