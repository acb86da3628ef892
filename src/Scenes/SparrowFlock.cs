/*
 * Animates a flock of twelve sparrow models on the ground inside a box, scattered around a shared
 * centre whose x moves. Each bird's state lives at the same index in the parallel lists. A bird is
 * either in flight (progress below 1) or settled and counting down to its next short hop. When the
 * player comes within 5 m of the centre, the centre jumps 12 to 20 m away and every bird flies a
 * long, high arc to a new spot. A 4 s cooldown stops that from firing every frame. A looping
 * chatter sound drifts after the centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes {
    /// <summary>
    /// The glen's sparrows: they chatter, hop about, and fly off to settle further along when
    /// the player comes near.
    /// </summary>
    public sealed class SparrowFlock : MonoBehaviour {
        const int COUNT = 12;

        public Vector3 Min;
        public Vector3 Max;

        /// <summary>
        /// Its y is always 0 and its z the middle of the box; only x changes.
        /// </summary>
        Vector3 _centre;
        AudioSource _chatter;
        /// <summary>
        /// Cooldown in seconds; a flush can fire only while it is at or below zero.
        /// </summary>
        float _flush;

        readonly List<Transform> _birds = new List<Transform>();
        // per-sparrow: flight start, end, progress, duration, wait before the next hop
        readonly List<Vector3> _from = new List<Vector3>();
        readonly List<Vector3> _to = new List<Vector3>();
        readonly List<float> _t = new List<float>();
        readonly List<float> _dur = new List<float>();
        readonly List<float> _wait = new List<float>();

        void Start() {
            // The starting centre stays 6 m in from each x edge.
            _centre = new Vector3(UnityEngine.Random.Range(Min.x + 6f, Max.x - 6f), 0f, (Min.z + Max.z) * 0.5f);
            // Sized from the model's length.
            Vector3 boundsSize = Models.Size("Animals/Sparrow");
            // Makes the model 0.16 m long; the 1.3 factor below makes it about 0.21 m.
            float scale = boundsSize.z > 0f ? 0.16f / boundsSize.z : 1f;
            for (int i = 0; i < COUNT; i++) {
                var t = new GameObject("Sparrow").transform;
                t.SetParent(transform, false);
                t.position = Spot();
                Models.Spawn("Animals/Sparrow", t, Vector3.zero, 180f, scale * 1.3f);
                _birds.Add(t); _from.Add(t.position); _to.Add(t.position);
                // A progress of 1 starts every bird settled, and random waits of up to 2 s stagger
                // their first hops.
                _t.Add(1f); _dur.Add(0.3f); _wait.Add(UnityEngine.Random.Range(0f, 2f));
            }
            // The chatter, always on, following the flock.
            var chat = Resources.Load<AudioClip>("Audio/Ambiance/CityWeather/City_Birds_1");
            if (chat != null) {
                _chatter = PlaceSound.Make(transform, "SparrowChatter", _centre + Vector3.up, 3f, 40f, "Environment", 0.5f);
                _chatter.clip = chat; _chatter.loop = true; _chatter.Play();
                // A random start offset keeps separate flocks from chattering in step.
                _chatter.time = UnityEngine.Random.Range(0f, chat.length * 0.9f); // they are not all chattering the same second
            }
        }

        /// <summary>
        /// Within 5 m of the centre on x, clamped to the box, anywhere along z, on the ground.
        /// </summary>
        Vector3 Spot() => new Vector3(
            Mathf.Clamp(_centre.x + UnityEngine.Random.Range(-5f, 5f), Min.x, Max.x), 0f,
            UnityEngine.Random.Range(Min.z, Max.z));

        void Update() {
            float dt = Time.deltaTime;
            var player = GameObject.FindGameObjectWithTag("Player");

            // Near them: they take off and resettle further along, away from the player.
            _flush -= dt;
            if (player != null && _flush <= 0f && Vector3.Distance(
                    new Vector3(player.transform.position.x, 0f, player.transform.position.z), _centre) < 5f) {
                // Side points away from the player along x.
                float side = Mathf.Sign(_centre.x - player.transform.position.x);
                if (side == 0f) side = 1f;
                // If that is out of bounds, go the other way.
                float nx = _centre.x + side * UnityEngine.Random.Range(12f, 20f);
                // The new centre must stay 5 m inside the x edges, and the clamp covers both
                // directions failing. For example, centre 30 in 0..40 with the player at 25:
                // 30+15=45 fails, so it tries 30-15=15.
                if (nx < Min.x + 5f || nx > Max.x - 5f) nx = _centre.x - side * UnityEngine.Random.Range(12f, 20f);
                _centre = new Vector3(Mathf.Clamp(nx, Min.x + 5f, Max.x - 5f), 0f, _centre.z);
                for (int i = 0; i < _birds.Count; i++) {
                    _from[i] = _birds[i].position;
                    _to[i] = Spot();
                    _t[i] = 0f;
                    // Durations over 1 s mark a flush flight, which the flight branch uses to
                    // choose the high arc.
                    _dur[i] = UnityEngine.Random.Range(1.6f, 2.4f);
                    _wait[i] = UnityEngine.Random.Range(0.5f, 2f);
                }
                _flush = 4f;
            }
            // A lerp by dt eases the sound toward the new centre instead of jumping it there.
            if (_chatter != null) _chatter.transform.position = Vector3.Lerp(
                _chatter.transform.position, _centre + Vector3.up, dt);

            for (int i = 0; i < _birds.Count; i++) {
                var b = _birds[i];
                if (_t[i] < 1f) {
                    // in flight (a short hop stays low)
                    _t[i] = Mathf.Min(1f, _t[i] + dt / _dur[i]);
                    // A flush flight (1.6 to 2.4 s) peaks at 3.5 m and a hop (0.2 to 0.35 s) at
                    // 0.25 m. The sine is zero at both ends and largest halfway.
                    float hop = _dur[i] > 1f ? 3.5f : 0.25f;
                    Vector3 p = Vector3.Lerp(_from[i], _to[i], _t[i]) + Vector3.up * Mathf.Sin(_t[i] * Mathf.PI) * hop;
                    Vector3 v = _to[i] - _from[i];
                    // Faces the flat travel direction; a near-zero move keeps the old facing.
                    if (v.sqrMagnitude > 0.001f) b.rotation = Quaternion.LookRotation(new Vector3(v.x, 0f, v.z));
                    b.position = p;
                } else {
                    // settled: peck now and then
                    _wait[i] -= dt;
                    // Negative sine values clamp to 0, so the head dips up to 25 degrees for half
                    // of each cycle and stays level otherwise. Adding i keeps the birds out of
                    // step.
                    b.localRotation = Quaternion.Euler(Mathf.Max(0f, Mathf.Sin(Time.time * 7f + i) * 25f),
                        b.localEulerAngles.y, 0f);
                    if (_wait[i] <= 0f) {
                        _from[i] = b.position;
                        _to[i] = new Vector3(
                            Mathf.Clamp(b.position.x + UnityEngine.Random.Range(-1f, 1f), Min.x, Max.x), 0f,
                            Mathf.Clamp(b.position.z + UnityEngine.Random.Range(-1f, 1f), Min.z, Max.z));
                        // A hop that would end more than 6 m from the centre is replaced by a
                        // fresh spot near it, keeping the flock together.
                        if (Vector3.Distance(_to[i], _centre) > 6f) _to[i] = Spot();
                        _t[i] = 0f;
                        _dur[i] = UnityEngine.Random.Range(0.2f, 0.35f);
                        _wait[i] = UnityEngine.Random.Range(0.6f, 2.5f);
                    }
                }
            }
        }
    }
}
