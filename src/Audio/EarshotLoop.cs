using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Plays a looping source only while the listener is within its reach plus 2 m, and stops it once the listener is farther away.</summary>
    internal sealed class EarshotLoop : MonoBehaviour
    {
        public AudioSource Source;
        private Transform _ears;
        private float _nextCheck;

        private void Update()
        {
            if (Source == null || Time.time < _nextCheck) return;
            // Checks twice a second, not every frame.
            _nextCheck = Time.time + 0.5f;
            if (_ears == null)
                _ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            if (_ears == null) return;
            // 2 m past max distance; plants (22 m) start and stop at 24 m.
            bool near = Vector3.Distance(_ears.position, transform.position) < Source.maxDistance + 2f;
            if (near && !Source.isPlaying)
            {
                Source.time = Random.Range(0f, Source.clip.length);   // start at a random point
                Source.Play();
            }
            else if (!near && Source.isPlaying)
                Source.Stop();
        }
    }
}
