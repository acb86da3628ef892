using UnityEngine;

namespace PathwayToMiririx.Audio.SteamAudio
{
    /// <summary>
    /// Sits on the AudioListener object and acts as the listener for Steam Audio:
    /// each frame it hands its transform to SteamAudioReflections, and on the audio
    /// thread it mixes the spatialised sources' output into the listener's buffer.
    /// </summary>
    public sealed class SteamAudioOutput : MonoBehaviour
    {
        /// <summary>Wherever the listener currently sits.</summary>
        public static Transform Ears { get; private set; }

        /// <summary>Attach to the live AudioListener without disturbing it.</summary>
        public static void EnsureOnListener()
        {
            // An active, already attached instance makes this a no-op.
            if (Ears != null && Ears.gameObject.activeInHierarchy) return;
            var listener = FindFirstObjectByType<AudioListener>();
            if (listener == null) return;
            if (listener.GetComponent<SteamAudioOutput>() == null)
                listener.gameObject.AddComponent<SteamAudioOutput>();
        }

        /// <summary>
        /// The most recently enabled instance becomes Ears.
        /// </summary>
        private void OnEnable() => Ears = transform;

        private void LateUpdate()
        {
            SteamAudioReflections.Tick(transform);
        }

        // Audio thread: mixes the spatialised sources' output into the listener's buffer.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Runs on the audio thread, not the main thread that calls Tick from LateUpdate.
            SteamAudioReflections.MixInto(data, channels);
        }

        private void OnDisable()
        {
            // Only the instance that still owns Ears clears it, so disabling an older one leaves a
            // newer listener in place.
            if (Ears == transform) Ears = null;
        }
    }
}
