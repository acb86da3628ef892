using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// Shared trigger logic for the chamber creatures: the player's step, the
    /// rush test, and the catch gate, so the rat and the hound agree on both.
    internal static class ChamberCatch
    {
        /// How long after the player's last real step they still count as
        /// moving.
        public const float STILL_SECONDS = 1.5f;

        // Steps within one second that still count as a calm walk, not a rush.
        const int TAP_RUSH_STEPS = 2;

        /// How close a still player standing ahead counts as in the way.
        public const float SHY_DISTANCE = 4f;
        /// Player position sampled in PlayerMoving.
        static Vector3 _lastPos;

        public static Transform Player()
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            return p != null ? p.transform : null;
        }

        /// <summary>
        /// The default lets two steps within a second pass as a calm walk.
        /// </summary>
        public static bool Rushing(Transform player)
            => Rushing(player, TAP_RUSH_STEPS);

        /// `calmStepsPerSecond` is how many steps within the last second still
        /// count as a walk; more than that, or a run, is a rush.
        public static bool Rushing(Transform player, int calmStepsPerSecond)
        {
            // Sampling here keeps the step trace current even on frames when nothing else asks
            // PlayerMoving.
            PlayerMoving(player);   // update the trace on every call

            while (_steps.Count > 0 && Time.time - _steps.Peek() > 1f) _steps.Dequeue();
            // Running counts as a rush outright. Otherwise the queue holds the times of the steps
            // taken in the last second.
            return PlayerController.IsRunning || _steps.Count > calmStepsPerSecond;
        }

        /// <summary>
        /// Static: one trace shared by every creature, which all follow the same player.
        /// </summary>
        static readonly Queue<float> _steps = new Queue<float>();
        /// <summary>
        /// Starts 10 s back, so at first the player counts as still.
        /// </summary>
        static float _lastStepAt = -10f;
        static int _sampledFrame = -1;

        /// True while the player has taken a real step within the last
        /// STILL_SECONDS. Position-based, sampled once a frame; a small
        /// epsilon means standing jitter never counts.
        public static bool PlayerMoving(Transform player)
        {
            if (player == null) return false;
            // One sample per frame, however many creatures ask.
            if (_sampledFrame != Time.frameCount)
            {
                _sampledFrame = Time.frameCount;
                var p = player.position; p.y = 0;
                // A move over 5 cm (0.0025 = 0.05 squared) counts. Below that, _lastPos stays put,
                // so a slow creep still registers once it has covered 5 cm.
                if ((p - _lastPos).sqrMagnitude > 0.0025f)
                {
                    // A step is only a jump of over 0.5 m (0.25 = 0.5 squared) between two
                    // samples, because _lastPos follows every move over 5 cm. Running is left out
                    // here since it already counts as a rush.
                    if ((p - _lastPos).sqrMagnitude > 0.25f && !PlayerController.IsRunning)
                        _steps.Enqueue(Time.time);   // footfall sized: ~0.5 m a step
                    _lastStepAt = Time.time;
                    _lastPos = p;
                }
            }
            return Time.time - _lastStepAt < STILL_SECONDS;
        }

        /// The still player is physically in the creature's way: within shy
        /// range and roughly ahead along its heading.
        public static bool StillPlayerAhead(Transform player, Vector3 runner, Vector3 heading)
        {
            if (player == null || PlayerMoving(player)) return false;
            Vector3 to = player.position - runner; to.y = 0; heading.y = 0;
            // "Ahead" is any direction within 90 degrees of the heading.
            return to.magnitude < SHY_DISTANCE && Vector3.Dot(to, heading) > 0f;
        }

        /// Like StillPlayerAhead, but with the range given by the caller and
        /// whether the player is moving left out.
        public static bool PlayerAheadWithin(Transform player, Vector3 runner, Vector3 heading, float veer)
        {
            if (player == null) return false;
            Vector3 to = player.position - runner; to.y = 0; heading.y = 0;
            return to.magnitude < veer && Vector3.Dot(to, heading) > 0f;
        }

        public static float FlatDistance(Transform player, Vector3 target)
        {
            Vector3 d = target - player.position; d.y = 0;
            return d.magnitude;
        }

        /// Is the player facing the creature? Standing right on top of it
        /// always counts.
        public static bool Facing(Transform player, Vector3 target, float halfConeDeg)
        {
            Vector3 to = target - player.position; to.y = 0;
            // Within 5 cm there is no direction to test, so it counts as facing.
            if (to.sqrMagnitude < 0.0025f) return true;
            var fwd = player.forward; fwd.y = 0;
            return Vector3.Angle(fwd, to) <= halfConeDeg;
        }

        public static AudioSource MakeSource(Transform parent, float volume)
        {
            var go = new GameObject("CreatureVoice");
            go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;                          // full 3D
            src.rolloffMode = AudioRolloffMode.Logarithmic; // ~ -6 dB per doubling
            src.minDistance = 1.5f;                         // flat within reach
            src.maxDistance = 25f;
            src.playOnAwake = false;
            // Route through the project's spatializer rather than Unity's
            // built-in panner.
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(volume);
            return src;
        }
    }
}
