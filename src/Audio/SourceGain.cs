using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Flat per-source gain, on the source's own signal before anything else
    /// touches it. A component rather than a number so the tweak can be poked
    /// from an editor, inspector, or REPL while the game runs.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class SourceGain : MonoBehaviour
    {
        public float Db;
        float _g = 1f;

        /// <summary>
        /// dB to linear amplitude: -6 dB gives about 0.5, +6 dB about 2.0.
        /// </summary>
        void Awake() => _g = Mathf.Pow(10f, Db / 20f);
        /// <summary>
        /// Keeps _g in step when Db is edited in the inspector.
        /// </summary>
        void OnValidate() => _g = Mathf.Pow(10f, Db / 20f);

        /// <summary>Add a fixed-gain component, or update the one already there.</summary>
        public static SourceGain Add(AudioSource src, float db)
        {
            var g = src.GetComponent<SourceGain>() ?? src.gameObject.AddComponent<SourceGain>();
            g.Db = db;
            g._g = Mathf.Pow(10f, db / 20f);   // don't wait for Awake when this is scripted
            return g;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Scales every channel alike, on the audio thread.
            for (int i = 0; i < data.Length; i++) data[i] *= _g;
        }
    }
}
