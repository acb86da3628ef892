using System;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// One lap of a rectangle: where the runner is, how far it has been since its
    /// last turn, and the test for whether that means it should turn now.
    internal sealed class Circuit
    {
        /// <summary>
        /// Turn logging happens only when the game is started with -selftest.
        /// </summary>
        static readonly bool Log = Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0;

        public static float VeerDistance => CastlePace.Pick(3.5f, 4f, 4.5f);
        public static float ShyCooldown => CastlePace.Pick(6f, 5f, 4f);

        public Vector3 Centre;
        public float Inset;
        public float Pos;
        public int Dir = 1;
        float _sinceTurn = 0f;
        /// <summary>
        /// Far in the past so the first shy is never held back by the cooldown.
        /// </summary>
        float _lastTurnAt = -99f;
        public string Name = "runner";

        /// <summary>
        /// Each side is 2 * Inset long, so Inset 4.5 gives a 36 m lap.
        /// </summary>
        public float Perimeter { get { return Inset * 8f; } }

        public Vector3 Point(float s, float y)
        {
            // Sides run +x (z falling), then -z, then -x, then +z. Mathf.Repeat wraps any Pos,
            // negative included, onto the lap.
            float edge = Inset * 2f;
            s = Mathf.Repeat(s, Perimeter);
            if (s < edge) return Centre + new Vector3(Inset, y, Inset - s);
            s -= edge;
            if (s < edge) return Centre + new Vector3(Inset - s, y, -Inset);
            s -= edge;
            if (s < edge) return Centre + new Vector3(-Inset, y, -Inset + s);
            s -= edge;
            return Centre + new Vector3(-Inset + s, y, Inset);
        }

        /// Start on whichever edge the runner is already near, so spawning does
        /// not send it across the room to join the lap.
        public void StartNear(Vector3 p)
        {
            float best = 0f; float bestD = float.MaxValue;
            // Sampled every 0.5 m, so the start lies within 0.25 m along the lap of the true
            // nearest point. With Inset 0 the loop never runs and Pos stays 0.
            for (float s = 0f; s < Perimeter; s += 0.5f)
            {
                float d = (Point(s, p.y) - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            Pos = best;
            Dir = UnityEngine.Random.value < 0.5f ? 1 : -1;
        }

        /// The direction of travel right now, as a half-metre step round the lap.
        public Vector3 Heading(float y)
        {
            return Point(Pos + Dir * 0.5f, y) - Point(Pos, y);
        }

        /// Step the runner along its lap and note the progress. It turns itself
        /// at the end of a lap rather than ever coming to a stop.
        public void Advance(float metres)
        {
            Pos += Dir * metres;
            _sinceTurn += metres;
            // Metres count in either direction and reset on every Turn, so a shy or rush turn also
            // restarts the lap count.
            if (_sinceTurn >= Perimeter) Turn("a full lap done");
        }

        public void Turn(string why = "a full lap done")
        {
            if (Log) Debug.Log($"[CIRCUIT] {Name} turns after {_sinceTurn:0} of {Perimeter:0} m: {why}");
            Dir = -Dir;
            _sinceTurn = 0f;
            _lastTurnAt = Time.time;
        }

        /// Held back by a cooldown so a player standing ahead cannot pin it
        /// flipping between two headings.
        public bool MayShy(float cooldown)
        {
            return Time.time - _lastTurnAt >= cooldown;
        }

        /// The rush reaction: turn only when the player stands ahead of the
        /// runner along its heading, so the creature runs away from them.
        /// Directly behind it does nothing.
        public void AwayFrom(Vector3 player, Vector3 at, float y)
        {
            Vector3 toPlayer = player - at; toPlayer.y = 0;
            // A positive dot product means the player is anywhere in the half-plane ahead. Exactly
            // beside it, the dot product is zero and it does not turn.
            if (Vector3.Dot(Heading(y), toPlayer) > 0f) Turn("rushed, runs away");
        }
    }
}
