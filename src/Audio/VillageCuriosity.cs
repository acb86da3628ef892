using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Grades a presence by the player's distance from the village fence: full level within
    /// NEAR of it, FAR_DB down beyond FAR, smoothly in between.</summary>
    public sealed class VillageCuriosity : MonoBehaviour
    {
        /// <summary>The level beyond FAR, in dB.</summary>
        public const float FAR_DB = -12f;
        public const float NEAR = 25f, FAR = 45f;     // metres past the fence
        private const float FENCE = 11f;              // fence radius around the centre

        private Vector3 _centre;                      // the point the distance is measured from
        private float _baseline;                      // the un-gated volume this loop is chasing
        private BoundAudioSource _bound;

        /// <summary>The point the distance is measured from.</summary>
        public Vector3 Centre { get => _centre; set => _centre = value; }
        public bool Mute;                             // fades the layer out over RAMP_SECONDS

        /// <summary>Adds the grading to a presence and applies it at once.</summary>
        public static void Attach(GameObject go, Vector3 villageCentre, float baseline)
        {
            var c = go.AddComponent<VillageCuriosity>();
            c._centre = villageCentre;
            c._baseline = baseline;
            // Without a BoundAudioSource on the object, Apply does nothing at all.
            c._bound = go.GetComponent<BoundAudioSource>();
            c.Apply();
        }
        private float _last = -1f;
        private Transform _player;

        /// <summary>Above 1, ramps the layer up by this factor and lifts the distance grading.</summary>
        public float Boost = 1f;
        private float _boostTo = 1f;
        private float _boostRamp;
        private float _muteRamp;
        private const float RAMP_SECONDS = 2f;

        private void Update()
        {
            // Mute and Boost ramp in and out over RAMP_SECONDS; the last boost is held while it ramps out
            float step = Time.deltaTime / RAMP_SECONDS;
            _muteRamp = Mathf.MoveTowards(_muteRamp, Mute ? 1f : 0f, step);
            _boostRamp = Mathf.MoveTowards(_boostRamp, Boost > 1f ? 1f : 0f, step);
            // The last boost above 1 is kept after Boost drops, so the ramp-out eases down from it
            // instead of jumping to 1.
            if (Boost > 1f) _boostTo = Boost;

            Apply();
        }

        private void Apply()
        {
            if (_bound == null) return;
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go != null) _player = go.transform;
            }
            // With no player found, 999 m puts the layer well past FAR, at the full FAR_DB cut.
            float d = 999f;
            if (_player != null)
            {
                var delta = _player.position - _centre; delta.y = 0f;
                // A player 50 m from the centre is 39 m past the fence, so t = (39 - 25) / 20 =
                // 0.7.
                d = delta.magnitude - FENCE;   // measured to the fence, not the centre
            }
            float t = Mathf.Clamp01((d - NEAR) / (FAR - NEAR));
            // Smoothstep turns 0.7 into 0.784, giving -12 * 0.784 = -9.4 dB, a gain of about 0.34.
            t = t * t * (3f - 2f * t);
            t *= 1f - _boostRamp;           // a boost lifts the distance grading as it ramps in
            float closeness = Mathf.Pow(10f, FAR_DB * t / 20f) * Mathf.Lerp(1f, _boostTo, _boostRamp) * (1f - _muteRamp);
            // Changes under 0.002 are not pushed. _last starts at -1, so the first Apply always
            // sets the baseline.
            if (Mathf.Abs(closeness - _last) < 0.002f) return;
            _last = closeness;
            _bound.SetBaseline(_baseline * closeness);
        }
    }
}
