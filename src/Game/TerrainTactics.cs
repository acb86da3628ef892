using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>How ground and walls change a fight, shared by every chaser and brawler so it
    /// changes behaviour rather than just slowing things down.</summary>
    public static class TerrainTactics
    {
        /// <summary>Whether a point is a hazard such as a pit; null for none. Ways to run
        /// steer clear of it.</summary>
        public static System.Func<Vector3, bool> Hazard;

        /// <summary>A confined, low-light place: running away from a wall at your back is preferred.</summary>
        public static bool Confined;

        /// <summary>The nearest pit edge within reach of a point, or none.</summary>
        public static System.Func<Vector3, Vector3?> PitNear;

        /// <summary>How close over the edge goes before a pit catches them.</summary>
        public const float PIT_LURCH = 2f;
        public const float PIN_DISTANCE = 1f;
        public const float STUMBLE_SECONDS = 1.1f;

        public enum Body { Small, Bulky, Floating }

        /// <summary>A nearby wall, for pinning someone. Enemies and the player are filtered out
        /// so a rammed player is not reported as being against the body behind them.</summary>
        public static float WallDistance(Vector3 pos, Vector3 dir, float max)
        {
            // The ray is kept level. A near-zero direction reports max, meaning no wall.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return max;
            // The ray is cast at height 1 whatever pos.y is, and triggers are ignored. Only the
            // first eight hits fit in the buffer.
            int n = Physics.RaycastNonAlloc(new Vector3(pos.x, 1f, pos.z), dir.normalized,
                _hits, max, ~0, QueryTriggerInteraction.Ignore);
            // The result never exceeds max; max itself means nothing was found.
            float best = max;
            for (int i = 0; i < n; i++)
            {
                var c = _hits[i].collider;
                if (c == null || c.GetComponentInParent<ForestEnemyBase>() != null
                    || c.CompareTag("Player") || (c.transform.parent != null && c.transform.parent.CompareTag("Player"))) continue;
                if (_hits[i].distance < best) best = _hits[i].distance;
            }
            return best;
        }

        private static readonly RaycastHit[] _hits = new RaycastHit[8];

        /// <summary>Is someone with their back up against something while someone else is on
        /// them: there is no way round.</summary>
        public static bool BackToWall(Vector3 pos, Vector3 attacker)
        {
            // The ray points from the attacker through the target. It counts as a wall if there is
            // one within 1 of the 1.3 probed.
            return WallDistance(pos, pos - attacker, 1.3f) <= PIN_DISTANCE;
        }

        /// <summary>
        /// The ground is probed just above y = 0, ignoring the height of p.
        /// </summary>
        public static SurfaceType At(Vector3 p) => GroundSurface.Probe(new Vector3(p.x, 0.15f, p.z));

        // A bigger body loses more of its speed and stumbles more often: 1.0 everywhere for one that
        // floats, 0.75/0.7 on rocks/mud for a bulky one, 0.9/0.85 for a small one.
        public static float SpeedFactor(Body b, SurfaceType s)
        {
            switch (b)
            {
                case Body.Bulky: return s == SurfaceType.Rocks ? 0.75f : s == SurfaceType.Mud ? 0.7f : 1f;
                case Body.Small: return s == SurfaceType.Rocks ? 0.9f : s == SurfaceType.Mud ? 0.85f : 1f;
                default: return 1f;
            }
        }

        /// <summary>
        /// A bulky body stumbles 16% of the time on rocks and 22% in mud, a small one 6% and 8%,
        /// and a floating one never.
        /// </summary>
        public static float StumbleChance(Body b, SurfaceType s)
        {
            switch (b)
            {
                case Body.Bulky: return s == SurfaceType.Rocks ? 0.16f : s == SurfaceType.Mud ? 0.22f : 0f;
                case Body.Small: return s == SurfaceType.Rocks ? 0.06f : s == SurfaceType.Mud ? 0.08f : 0f;
                default: return 0f;
            }
        }

        /// <summary>The slap when deep mud or rocks take a foot.</summary>
        public static void PlayStumble(Vector3 at, SurfaceType s)
        {
            var clip = Audio.Footsteps.SlipClip(s);
            if (clip == null) return;
            var go = new GameObject("Stumble");
            go.transform.position = new Vector3(at.x, 0.3f, at.z);   // low, so ears work it out
            var src = go.AddComponent<AudioSource>();
            src.clip = clip; src.playOnAwake = false; src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic; src.minDistance = 3f; src.maxDistance = 30f;
            src.dopplerLevel = 0f; src.spatialize = true; src.spatializePostEffects = false;
            var bound = go.AddComponent<Audio.BoundAudioSource>();
            bound.Bus = "SFX"; bound.SetBaseline(1f);
            Audio.SpatialSource.Ensure(src);
            src.Play();
            // The object outlives the clip by half a second, so the tail is not cut off.
            Object.Destroy(go, clip.length + 0.5f);
        }

        /// <summary>
        /// The way to run: ahead, or round something nasty.
        /// </summary>
        public static Vector3 PreferDir(Vector3 player, Vector3 dir, float dist, bool lure)
        {
            dir.y = 0f;
            // A flat or zero direction comes back unchanged, so callers can get a zero vector.
            if (dir.sqrMagnitude < 0.0001f) return dir;
            dir.Normalize();
            Vector3 best = dir;
            // Starting below every possible score means the first turn is always taken. A later
            // turn replaces it only by scoring strictly higher, so ties go to the earlier entry in
            // Turns.
            float bestScore = float.MinValue;
            foreach (float turn in Turns)
            {
                Vector3 d = Quaternion.Euler(0f, turn, 0f) * dir;
                Vector3 at = player + d * dist;
                // Example: mud straight ahead scores 0, while clean ground 30 degrees off scores 2
                // - 30/180 = 1.83, so the turn wins.
                float score = Bad(At(at)) ? 0f : 2f;                    // clean ground at the end scores higher
                if (lure && Bad(At(player + d * (dist * 0.5f)))) score += 1.5f; // with a lure, bad ground halfway is wanted
                // Both the end point and the halfway point are checked for a hazard.
                if (Hazard != null && (Hazard(at) || Hazard(player + d * (dist * 0.5f))))
                    score -= 4f;                                       // a hazard on the way is the worst
                if (WallDistance(at, d, 1.6f) < 1.5f) score -= 1f;      // a wall just beyond the end point
                if (Confined && WallDistance(player, -d, 3f) < 3f) score += 1.5f;   // confined: run away from a wall at your back
                score -= Mathf.Abs(turn) / 180f;                        // a straight race is still preferred
                if (score > bestScore) { bestScore = score; best = d; }
            }
            return best;
        }

        /// <summary>Mud and rocks are bad ground.</summary>
        public static bool Bad(SurfaceType s) => s == SurfaceType.Mud || s == SurfaceType.Rocks;

        /// <summary>
        /// The order sets the tie-break: straight first, then the positive turn before the negative
        /// one. No turn goes past 90 degrees, so the run never doubles back.
        /// </summary>
        private static readonly float[] Turns = { 0f, 30f, -30f, 60f, -60f, 90f, -90f };
    }
}
