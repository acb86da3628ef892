using System;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Fights for the player in unattended test runs: faces the nearest live enemy, closes to a
    /// blow's reach and swings through PlayerController.TestSwing. Active only under `-autofight'
    /// together with `-selftest'.
    /// </summary>
    public sealed class AutoFighter : MonoBehaviour
    {
        private PlayerController _pc;
        private float _nextSwing;
        private ForestEnemyBase _target;
        private int _swings;

        /// <summary>
        /// Both flags are needed; the command line is read again on every access.
        /// </summary>
        public static bool Enabled =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-autofight") >= 0 &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0;

        private void Start()
        {
            _pc = GetComponent<PlayerController>();
        }

        private void Update()
        {
            if (_pc == null) return;

            // The nearest enemy still alive; a canopy dweller counts as farther away.
            ForestEnemyBase target = null;
            // Enemies beyond 18 m on the ground plane are ignored.
            float bestD = 18f;
            foreach (ForestEnemyBase e in ForestEnemyBase.Live)
            {
                if (e == null || e.IsDead) continue;
                Vector3 d = e.transform.position - transform.position;
                d.y = 0f;
                // The 6 m penalty means a canopy dweller is chosen only when no other enemy is
                // within 6 m more of its distance.
                float dist = d.magnitude + (e is CanopyDweller ? 6f : 0f);
                if (dist < bestD) { bestD = dist; target = e; }
            }

            if (target != _target)
            {
                if (target != null)
                    Debug.Log($"[PACE] t={Time.time:0.0} facing {target.name} at {bestD:0.0} m");
                else if (_target != null)
                    Debug.Log($"[PACE] t={Time.time:0.0} nothing near ({_swings} swings so far)");
                _target = target;
                _engagedSince = target != null ? Time.time : -1f;
            }
            if (target == null) return;

            Vector3 dir = target.transform.position - transform.position;
            dir.y = 0f;
            // Measured again without the canopy penalty, so reach is judged on true distance.
            bestD = dir.magnitude;

            // Face it, close to a blow's reach, and take turns.
            if (dir.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);

            // A canopy dweller is not walked up to.
            if (bestD > 2f && !(target is CanopyDweller))
            {
                var body = GetComponent<CharacterController>();
                // Moves at 3.5 m/s of game time, so the approach slows while the game is slowed.
                // CharacterController.Move is preferred so collisions still apply.
                Vector3 step = dir.normalized * 3.5f * Time.deltaTime;
                if (body != null && body.enabled)
                    body.Move(step);
                else
                    transform.position += step;
            }
            // Movement stops at 2 m and swings start from 2.4 m, so the gap between them is
            // covered while already in reach.
            if (bestD <= 2.4f && Time.time >= _nextSwing)
            {
                // At most one swing every 0.5 s of game time.
                _nextSwing = Time.time + 0.5f;
                _swings++;
                _pc.TestSwing();
            }
        }

        private float _lastAction = -1f, _engagedSince = -1f;
    }
}
