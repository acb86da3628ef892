/*
 * Drives one piranha inside its stream's box. It picks a target some metres away along x, turns
 * toward it at a limited rate and swims forward along its heading, with occasional darts and a
 * tail beat on the child model. Start reads the stream's bounds through NewTarget, so Stream must
 * be set before the first frame, as PiranhaStream.Spawn does right after adding the component.
 */
using UnityEngine;

namespace PathwayToMiririx.Scenes {
    public sealed class PiranhaFish : MonoBehaviour {
        const float HEAD_YAW = -90f; // the model's head is +X; the swim direction is +Z
        const float TURN = 150f;     // degrees per second it can change its mind
        public PiranhaStream Stream;

        Transform _body;
        Vector3 _target;
        float _yaw;
        float _speed;
        float _cruise;
        float _dart;
        float _phase;
        float _retarget;
        float _sway;

        void Start() {
            float length = UnityEngine.Random.Range(0.32f, 0.45f);
            Vector3 boundsSize = Models.Size("Animals/Piranha");
            // Fits the model's x extent, its head-to-tail length, to the chosen length. For
            // example, 0.4 m on a 2-unit model gives 0.2. A zero-size model falls back to 0.1.
            float scale = boundsSize.x > 0f ? length / boundsSize.x : 0.1f;
            // A gentle random tint.
            var fixture = Models.Spawn("Animals/Piranha", transform,
                new Vector3(0f, -boundsSize.y * scale * 0.5f, 0f), HEAD_YAW, scale,
                new Color(UnityEngine.Random.Range(0.85f, 1.0f), UnityEngine.Random.Range(0.80f, 0.95f), UnityEngine.Random.Range(0.80f, 0.95f)));
            _body = fixture != null ? fixture.transform : null;
            _cruise = UnityEngine.Random.Range(0.6f, 1.1f);
            _speed = _cruise;
            _yaw = UnityEngine.Random.Range(0f, 360f);
            _phase = UnityEngine.Random.Range(0f, 10f);
            _sway = UnityEngine.Random.Range(10f, 16f);
            NewTarget();
        }

        void NewTarget() {
            Vector3 min = Stream.Min, max = Stream.Max, p = transform.position;
            // The span is 6 to 25 m either way. If it overshoots the box, the fish tries the other
            // side, and the clamp covers both overshooting: at x=2 in 0..20 with +25, 27 and -23
            // both fail and clamp to 0.
            float span = UnityEngine.Random.Range(6f, 25f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            float nx = p.x + span;
            if (nx < min.x || nx > max.x) nx = p.x - span;
            _target = new Vector3(Mathf.Clamp(nx, min.x, max.x),
                UnityEngine.Random.Range(min.y, max.y), UnityEngine.Random.Range(min.z, max.z));
            // Forces a new goal after 6 to 14 s even if this one is never reached.
            _retarget = UnityEngine.Random.Range(6f, 14f);
            // A quarter of new targets start a dart lasting 0.4 to 0.9 s.
            if (UnityEngine.Random.value < 0.25f) _dart = UnityEngine.Random.Range(0.4f, 0.9f);
        }

        void Update() {
            if (Stream == null) return;
            float dt = Time.deltaTime;
            Vector3 p = transform.position, to = _target - p;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            _retarget -= dt;
            // Within 1 m horizontally, or when the timer runs out, this frame only picks a new
            // target and the fish does not move.
            if (flat.magnitude < 1f || _retarget <= 0f) { NewTarget(); return; }

            // Turn the body and swim along it: a real swimmer does not strafe.
            float wantYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            // During a dart the turn rate doubles to 300 degrees per second.
            _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw, TURN * dt * (_dart > 0f ? 2f : 1f));
            if (_dart > 0f) _dart -= dt;
            // Speed eases at 4 units per second toward 3.5 times cruise while darting and back
            // afterwards. A cruise of 1.0 reaches 3.5 in about 0.6 s.
            _speed = Mathf.MoveTowards(_speed, _dart > 0f ? _cruise * 3.5f : _cruise, 4f * dt);

            Vector3 heading = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            p += heading * _speed * dt;
            // Depth changes separately at 0.3 m/s, so the body never pitches.
            p.y = Mathf.MoveTowards(p.y, _target.y, 0.3f * dt);
            Vector3 min = Stream.Min, max = Stream.Max;
            // Keeps the fish inside the stream even when its heading points out of it.
            p = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
            transform.position = p;
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // The tail beat: faster when it is moving, side to side.
            _phase += dt * (5f + _speed * 9f);
            // The phase advances at 5 + 9×speed rad/s, about 14 at a cruise of 1.0. The yaw sways
            // 10 to 16 degrees each way, plus a ±4 degree roll at half that rate.
            if (_body != null) _body.localRotation = Quaternion.Euler(0f, HEAD_YAW + Mathf.Sin(_phase) * _sway, Mathf.Sin(_phase * 0.5f) * 4f);
        }
    }
}
