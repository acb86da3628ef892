/*
 * Moves the spirit's local position in one of two modes. At home it chases a Perlin noise point
 * around Home, and when the rest timer runs out, SetOff queues 2-4 stops followed by Home. Away,
 * it steers toward the head of the queue with a lagging velocity, drops each stop once within 3 m,
 * and goes back to hovering when Home is reached. Pace runs from 0.15 with a silent chant to 1.25
 * at chant level 1 or above, and is 1 when no chant is assigned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Lets the spirit hover about its home, then now and then drift off through a few places
    /// in the forest - some of them near the player - and come back. Its pace follows the chant.</summary>
    internal sealed class SpiritWander : MonoBehaviour
    {
        public Vector3 Home;
        public SpiritChant Chant;
        private const float SPEED = 2f;
        private const float TURN = 0.6f;
        private const float BREATH_SPEED = 0.15f;   // pace when the chant is silent
        private float _hoverT;
        private const float FOREST_RADIUS = 80f;
        private Vector3 _vel;
        private float _restUntil;
        private float _seed;
        private bool _away;
        private Transform _player;

        private float Pace => Chant != null ? Mathf.Lerp(BREATH_SPEED, 1.25f, Chant.Level) : 1f;

        private void Awake()
        {
            _seed = Random.Range(0f, 100f);
            // The first drift comes one to three minutes after start.
            _restUntil = Time.time + Random.Range(60f, 180f);
        }

        private void Update()
        {
            if (!_away)
            {
                // Noise time advances with pace, so a silent chant slows the hover to 0.15 of its
                // chanting speed.
                _hoverT += Time.deltaTime * 0.04f * Pace;
                float t = _hoverT;
                var target = Home + new Vector3((Mathf.PerlinNoise(_seed, t) - 0.5f) * 6f,
                                                (Mathf.PerlinNoise(_seed + 10f, t) - 0.5f) * 2f,
                                                (Mathf.PerlinNoise(_seed + 20f, t) - 0.5f) * 6f);
                // MoveTowards caps movement at 2 m/s times pace. After a route, the spirit glides
                // back onto its hover point instead of jumping.
                transform.localPosition = Vector3.MoveTowards(transform.localPosition, target, SPEED * Pace * Time.deltaTime);
                if (Time.time >= _restUntil) SetOff();
                return;
            }
            // The route always ends with Home, and _away is cleared when the queue empties, so
            // Peek never meets an empty queue here.
            var toNext = _route.Peek() - transform.localPosition;
            if (toNext.magnitude < 3f)
            {
                _route.Dequeue();
                if (_route.Count == 0)
                {
                    _away = false;
                    _vel = Vector3.zero;
                    _restUntil = Time.time + Random.Range(120f, 300f);
                    Debug.Log($"[SPIRIT] home again; next drift in {_restUntil - Time.time:0} s");
                }
                return;
            }
            // Blending velocity by 0.6 × deltaTime per frame makes turns slow, so the spirit
            // swings wide toward each stop.
            _vel = Vector3.Lerp(_vel, toNext.normalized * SPEED * Pace, TURN * Time.deltaTime);
            transform.localPosition += _vel * Time.deltaTime;
        }

        private void SetOff()
        {
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go != null) _player = go.transform;
            }
            _route.Clear();
            // The integer Range excludes its upper bound, giving 2-4 stops.
            int stops = Random.Range(2, 5);
            for (int i = 0; i < stops; i++)
            {
                Vector3 spot;
                if (_player != null && Random.value < 0.5f)
                {
                    // about half the stops circle the player, 20-40 m out
                    var local = transform.parent != null ? transform.parent.InverseTransformPoint(_player.position) : _player.position;
                    float bearing = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    float dist = Random.Range(20f, 40f);
                    spot = new Vector3(local.x + Mathf.Sin(bearing) * dist, 0f, local.z + Mathf.Cos(bearing) * dist);
                }
                else
                {
                    var r = Random.insideUnitCircle * FOREST_RADIUS;
                    spot = new Vector3(r.x, 0f, r.y);
                }
                // Clamps horizontally to 80 m around the parent's origin; a spot at (90, 0, 0)
                // becomes (80, 0, 0). The height is then set to 15-20 m.
                var flat = Vector2.ClampMagnitude(new Vector2(spot.x, spot.z), FOREST_RADIUS);   // never past the forest
                _route.Enqueue(new Vector3(flat.x, Random.Range(15f, 20f), flat.y));
            }
            // Ending with Home brings the spirit back, and reaching it ends the away mode.
            _route.Enqueue(Home);
            _away = true;
            Debug.Log($"[SPIRIT] drifting off through {stops} places");
        }

        private readonly Queue<Vector3> _route = new Queue<Vector3>();
    }
}
