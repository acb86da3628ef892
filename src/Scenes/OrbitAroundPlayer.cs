using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Keeps a GameObject orbiting the player on a horizontal circle at the
    /// player's own height <para/>
    /// Useful when the AudioSource needs to stay in a known XZ orbit:
    /// spatializer tests that verify positional audio rely on the source being
    /// a fixed horizontal distance from the listener.
    /// </summary>
    public sealed class OrbitAroundPlayer : MonoBehaviour
    {
        /// <summary>Distance from the player in world units.</summary>
        public float Radius = 4f;

        /// <summary>Full orbit period in seconds.</summary>
        public float SecondsPerRevolution = 8f;

        private Transform _centreT;
        private float     _phase;

        private void Start()
        {
            // Orbit the listener; fall back on the player when there is none.
            var listener = Object.FindObjectOfType<AudioListener>();
            if (listener != null) { _centreT = listener.transform; return; }
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) _centreT = player.transform;
        }

        private void Update()
        {
            if (_centreT == null) return;
            // The period must be non-zero. At 8 s the phase advances about 0.785 rad each second.
            _phase += Time.deltaTime * (2f * Mathf.PI / SecondsPerRevolution);
            var c = _centreT.position;
            // Phase 0 sits on the centre's +Z side. Taking x from sine and z from cosine turns the
            // orbit clockwise seen from above.
            transform.position = new Vector3(
                c.x + Mathf.Sin(_phase) * Radius,
                c.y,
                c.z + Mathf.Cos(_phase) * Radius);
        }
    }
}
