using System;
using System.Linq;
using UnityEngine;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes {
    /// <summary>The bird that calls "Open me!": it flies about, perches now and then, and
    /// guides the player to the gate while it is shut.</summary>
    public sealed class OpenMeBird : MonoBehaviour {
        /// <summary>The box the bird flies in; y is the height.</summary>
        public Vector3 Min;   // corners: x to x, height, z
        public Vector3 Max;

        const float SPEED = 5f;

        Transform _body;
        Vector3 _target;
        float _perch;
        float _nextCall;
        float _phase;
        AudioSource _voice;
        AudioClip[] _calls;
        bool _toPerch;

        /// <summary>The gate the bird guides the player to.</summary>
        public Vector3 Gate;

        const float GUIDE_RANGE = 35f;   // of the gate
        const float LEAD = 3f;           // how far ahead of the player, towards the gate
        const float RADIUS = 3.5f;
        const float ORBIT = 1.3f;        // rad/s around the player
        const float GUIDE_SPEED = 8f;
        float _orbit;
        bool _guiding;

        static readonly bool BirdCam = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-birdcam") >= 0;

        void Start() {
            // Sized from the model's length, tinted lighter.
            Vector3 boundsSize = Models.Size("Animals/Kingfisher");
            // The scale gives a 0.5-unit body. It falls back to 3 when the bounds length is zero.
            float birdScale = boundsSize.z > 0f ? 0.5f / boundsSize.z : 3f;
            var fixture = Models.Spawn("Animals/Kingfisher", transform, Vector3.zero, 180f, birdScale,
                new Color(1.35f, 1.35f, 1.35f));
            _body = fixture != null ? fixture.transform : null;
            // Starts at the box centre, at the top height.
            transform.position = new Vector3((Min.x + Max.x) * 0.5f, Max.y, (Min.z + Max.z) * 0.5f);
            // Missing clips are dropped. With none left, the bird never calls.
            _calls = new[] { 1, 2, 3 }
                .Select(i => Resources.Load<AudioClip>($"Audio/Creatures/Kingfisher/Bird_OpenMe_{i}"))
                .Where(c => c != null).ToArray();
            _voice = PlaceSound.Make(transform, "OpenMeCall", transform.position, 3f, 60f, "SFX", 0.9f);
            _nextCall = UnityEngine.Random.Range(4f, 8f);
            NewTarget();
        }

        /// <summary>
        /// Test view from beside the bird, looking at it. Launch with -birdcam.
        /// </summary>
        void LateUpdate() {
            if (!BirdCam || Camera.main == null) return;
            Transform cam = Camera.main.transform;
            cam.position = transform.position + transform.right * 1.4f + Vector3.up * 0.9f;
            cam.rotation = Quaternion.LookRotation(transform.position - cam.position);
        }

        /// <summary>Guides the player to the gate while it is shut and he is near it: circles
        /// him a little ahead, towards the gate. Returns true while guiding.</summary>
        bool Guide(float dt) {
            if (MiririxCityController.TunnelGateOpen) return false;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return false;
            Vector3 p = player.transform.position;
            Vector3 toGate = new Vector3(Gate.x - p.x, 0f, Gate.z - p.z);
            // Guides only within 35 units of the gate, and while the player's z is below the
            // gate's z + 0.5.
            bool inRange = toGate.magnitude < GUIDE_RANGE && p.z < Gate.z + 0.5f;
            if (!inRange) {
                if (_guiding) {
                    _guiding = false;
                    // On leaving guidance it picks a fresh wander target.
                    NewTarget();
                    Debug.Log("[BIRD] stops guiding");
                }
                return false;
            }
            if (!_guiding) {
                _guiding = true;
                // Cancels any perch so guiding starts at once.
                _perch = 0f;
                // The orbit starts at the bird's current angle round the player, so it does not
                // jump.
                _orbit = Mathf.Atan2(transform.position.z - p.z, transform.position.x - p.x);
                Debug.Log("[BIRD] guiding you to the gate");
            }
            // At 1.3 rad/s, a full circle takes about 4.8 s.
            _orbit += ORBIT * dt;
            Vector3 dir = toGate.normalized;
            Vector3 orbit = new Vector3(Mathf.Cos(_orbit), 0f, Mathf.Sin(_orbit));
            // The goal is up to 3 units towards the gate plus 3.5 out on the orbit. Within 3 units
            // of the gate the lead shrinks, e.g. 2 units away gives a lead of 2.
            Vector3 goal = p + dir * Mathf.Min(LEAD, toGate.magnitude) + orbit * RADIUS;
            // 2.6 above the player, bobbing 0.4 twice per circle.
            goal.y = p.y + 2.6f + Mathf.Sin(_orbit * 2f) * 0.4f;
            goal.z = Mathf.Min(goal.z, Gate.z - 0.8f); // stays short of the gate

            Vector3 next = Vector3.MoveTowards(transform.position, goal, GUIDE_SPEED * dt);
            Vector3 move = next - transform.position;
            Vector3 facing3 = new Vector3(move.x, 0f, move.z);
            // No turn when the bird moves only vertically or not at all.
            if (facing3.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(facing3), 8f * dt);
            transform.position = next;
            _phase += dt * 14f;
            if (_body != null) _body.localRotation = Quaternion.Euler(0f, 180f, Mathf.Sin(_phase) * 12f);
            return true;
        }

        void NewTarget() {
            // 35% of targets are perches. These sit at height 1.6 whatever Min.y and Max.y are.
            _toPerch = UnityEngine.Random.value < 0.35f;
            _target = new Vector3(
                UnityEngine.Random.Range(Min.x, Max.x),
                _toPerch ? 1.6f : UnityEngine.Random.Range(Min.y, Max.y),   // perches at a fixed height
                UnityEngine.Random.Range(Min.z, Max.z));
        }

        void Update() {
            float dt = Time.deltaTime;

            // "Open me!" every so often while the gate is shut.
            if (!MiririxCityController.TunnelGateOpen) {
                _nextCall -= dt;
                if (_nextCall <= 0f && _calls.Length > 0 && _voice != null) {
                    _voice.clip = _calls[UnityEngine.Random.Range(0, _calls.Length)];
                    _voice.Play();
                    // Next call comes 12–22 s later. The first comes 4–8 s after start.
                    _nextCall = UnityEngine.Random.Range(12f, 22f);
                    Debug.Log($"[BIRD] \"Open me!\" at {transform.position}");
                }
            }

            // Guiding comes first.
            if (Guide(dt)) return;

            if (_perch > 0f) {
                _perch -= dt;
                if (_body != null) _body.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 3f) * 6f, 180f, 0f);
                if (_perch <= 0f) NewTarget();
                return;
            }

            Vector3 to = _target - transform.position;
            // Within 0.5 units counts as arrived. A perch target then rests 3–7 s, and any other
            // target is replaced at once.
            if (to.magnitude < 0.5f) {
                if (_toPerch) _perch = UnityEngine.Random.Range(3f, 7f);
                else NewTarget();
                return;
            }

            Vector3 step = to.normalized;
            Vector3 facing = new Vector3(step.x, 0f, step.z);
            if (facing.sqrMagnitude > 1e-4f)   // no heading when flying straight up or down
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(facing), 4f * dt);
            // At 60 fps a step is about 0.08 units, well inside the 0.5 arrival radius.
            transform.position += step * SPEED * dt;
            _phase += dt * 14f;
            if (_body != null) _body.localRotation = Quaternion.Euler(0f, 180f, Mathf.Sin(_phase) * 12f);
        }
    }
}
