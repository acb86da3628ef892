using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    // ---------------------------------------------------------------------
    // DriftingSword - the floating sword: it will not sit still. It traces
    // a figure-eight across the chamber, and its height swings on its own
    // cycle, from about 0.4 m to 2.6 m. It can only be taken while its
    // height is between 0.8 m and 2 m. Then a moving player who is near it
    // and facing it catches it as it passes. A stab is the other way in. It
    // counts if it is aimed up at a sword above that band, aimed any other
    // way at a sword below it, or aimed any way while the sword is inside
    // the band. It then catches the sword if the same near/facing/moving
    // test holds.

    public sealed class DriftingSword : MonoBehaviour
    {
        /// <summary>
        /// Only this overload sets _centre. The two-argument one leaves it at Vector3.zero, which
        /// centres the path on the world origin.
        /// </summary>
        public void Configure(float halfExtent, float wallMargin, Vector3 centre)
        {
            _centre = new Vector3(centre.x, 0, centre.z);
            Configure(halfExtent, wallMargin);
        }

        public void Configure(float halfExtent, float wallMargin)
        {
            // The path stays inside the usable chamber, with a further 1.5 m
            // kept clear of the walls. The depth swing is three quarters of
            // the width swing.
            _rx = halfExtent - wallMargin - 1.5f;
            _rz = (halfExtent - wallMargin - 1.5f) * 0.75f;
            _pickup = GetComponent<StarterItemTrigger>();
            // StabAttempted is a static event, so OnDestroy has to remove this handler.
            PlayerController.StabAttempted += OnStab;
        }

        // Stop listening for stabs once the sword is gone.
        private void OnDestroy() => PlayerController.StabAttempted -= OnStab;

        // Start the drift when the encounter says so.
        public void BeginDrift()
        {
            // A second call is ignored, so the drift is not restarted.
            if (_drifting) return;
            var col = GetComponent<SphereCollider>();
            if (col != null) col.enabled = false;
            // At t = 0 both path sines are zero, so the sword starts at the centre at 1.5 m
            // height.
            _t0 = Time.time;
            _drifting = true;
        }

        private void Update()
        {
            if (!_drifting || _caught) return;
            // The drift depends only on time: a figure-eight across the floor,
            // with the height on its own sine.
            float t = Time.time - _t0;
            float theta = t * 2 * Mathf.PI / PATH_PERIOD;
            float x = _rx * Mathf.Sin(theta);
            // z runs two cycles per x cycle, which traces the figure-eight.
            float z = _rz * Mathf.Sin(2 * theta);
            // Height spans 1.5 ± 1.1, so 0.4 m to 2.6 m. Its period is separate from the path's,
            // so the catchable stretches fall at shifting places along the path.
            float y = HEIGHT_MID + HEIGHT_SWING * Mathf.Sin(t * 2 * Mathf.PI / HEIGHT_PERIOD);
            // y is added to a centre at floor level, so it is the world height.
            transform.position = _centre + new Vector3(x, y, z);

            if (_player == null) _player = ChamberCatch.Player();
            if (_player == null) return;

            // It can only be caught while it is at waist or chest level.
            if (y < LEVEL_LOW || y > LEVEL_HIGH) return;
            if (InReach()) TryCatch();
        }

        // Close, facing, and moving: the one test that both the height-window
        // catch and the stab use.
        private bool InReach()
            => ChamberCatch.FlatDistance(_player, transform.position) <= CATCH_RADIUS
               && ChamberCatch.Facing(_player, transform.position, CATCH_CONE)
               && ChamberCatch.PlayerMoving(_player);

        /// <summary>A stab counts if it is aimed up at a sword above the
        /// band, aimed any other way at a sword below it, or aimed any way
        /// while the sword is inside the band. A stab that counts catches the
        /// sword when the player is in reach.</summary>
        private void OnStab(Vector3 dir)
        {
            // Stabs are ignored before BeginDrift, after the catch, or before a player is found.
            if (!_drifting || _caught || _player == null) return;
            float height = transform.position.y;
            // A level stab (dir.y == 0) counts as not upward.
            bool upward = dir.y > 0f;
            if (((upward && height > LEVEL_HIGH) || (!upward && height < LEVEL_LOW)
                || (height >= LEVEL_LOW && height <= LEVEL_HIGH))
                && InReach())
                TryCatch();
        }

        // The shared pickup. A miss just leaves the sword drifting.
        private void TryCatch()
        {
            // A failed pickup leaves it drifting. Update tries again on every frame it is in the
            // band and in reach.
            if (_pickup != null && _pickup.TryPickup())
                _caught = true;
        }

        // Fixed constants that do not depend on pace.
        private const float CATCH_RADIUS = 2f;   // close enough to take it
        private const float CATCH_CONE = 40f;    // a fair take, not a blind grope
        private const float LEVEL_LOW = 0.8f;    // waist height: low enough to reach
        private const float LEVEL_HIGH = 2f;     // above this it is out of reach
        private const float HEIGHT_MID = 1.5f;   // middle of the height swing
        private const float HEIGHT_SWING = 1.1f;
        // The height cycle and the path cycle are both shorter on harder paces.
        private static float HEIGHT_PERIOD => CastlePace.Pick(6f, 5f, 4f);
        private static float PATH_PERIOD => CastlePace.Pick(26f, 21f, 16f);

        // set by BeginDrift; the sword stays put until this is true
        private bool _drifting;
        private bool _caught;
        private float _rx, _rz;       // path amplitude, sized so the path stays on the floor
        private float _t0;            // when the drift began
        private Transform _player;
        private StarterItemTrigger _pickup;
        private Vector3 _centre;      // the chamber's floor-level centre; set by the 3-arg overload
    }
}
