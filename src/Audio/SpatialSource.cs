using PathwayToMiririx.Audio.SteamAudio;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Routes an AudioSource through Steam Audio when it is enabled, otherwise
    /// through OpenAL.</summary>
    public static class SpatialSource
    {
        /// <summary>Attach a spatial voice to <paramref name="src"/>; null if none could start.</summary>
        public static ISpatialVoice Ensure(AudioSource src)
        {
            if (src == null) return null;

            // Unity's default doppler level of 1 is turned off
            if (Mathf.Approximately(src.dopplerLevel, 1f)) src.dopplerLevel = 0f;
            // Added on both paths, before either voice.
            if (src.GetComponent<NaturalRolloff>() == null) src.gameObject.AddComponent<NaturalRolloff>();
            // Steam Audio is used when it is enabled and starts. Otherwise OpenAL is used, and the
            // result is null if that fails too.
            if (SteamAudioEngine.Enabled && SteamAudioEngine.Init())
            {
                SteamAudioOutput.EnsureOnListener();
                // the native spatializer must not also process this source
                src.spatialize = false;
                var sa = src.GetComponent<SteamAudioVoice>();
                if (sa == null) sa = src.gameObject.AddComponent<SteamAudioVoice>();
                return sa;
            }

            if (!OpenAl.Init()) return null;
            OpenAlOutput.EnsureOnListener();
            // ours replaces the native pipeline rather than following it — native spatialization must not run
            src.spatialize = false;
            var oa = src.GetComponent<OpenAlVoice>();
            if (oa == null) oa = src.gameObject.AddComponent<OpenAlVoice>();
            return oa;
        }
    }
}
