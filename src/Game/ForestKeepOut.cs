/*
 * Keeps static lists of circular keep-out zones and straight lanes on the XZ plane, filled by Add
 * and AddLane and emptied by Clear. Contains tests a point against the zones with an optional
 * margin, and OutOfLanes moves a point sideways off lanes. Being static, entries stay until Clear
 * is called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Named spots a stranger's slot must clear.
    /// </summary>
    public static class ForestKeepOut
    {
        static readonly List<(Vector2 Centre, float Radius)> Zones = new();
        static readonly List<(Vector2 From, Vector2 To)> Lanes = new();

        public static void Clear()
        {
            Zones.Clear();
            Lanes.Clear();
        }

        public static void Add(Vector3 centre, float radius)
            => Zones.Add((new Vector2(centre.x, centre.z), radius));

        public static void AddLane(Vector3 from, Vector3 to)
            => Lanes.Add((new Vector2(from.x, from.z), new Vector2(to.x, to.z)));

        /// <summary>
        /// A point inside any lane, pushed sideways until it lies just past the lane's half-width.
        /// </summary>
        public static Vector3 OutOfLanes(Vector3 p, float halfWidth)
        {
            // The point is projected onto each lane; only points within its length and nearer than
            // halfWidth to its line move, to halfWidth plus 0.2–1.2 beyond the line on their own
            // side, or a random side when exactly on it. Later lanes test the moved point, and Y
            // is kept.
            var pt = new Vector2(p.x, p.z);
            foreach (var ln in Lanes)
            {
                var d = ln.To - ln.From;
                float len = d.magnitude;
                // Lanes shorter than 0.01 are skipped, avoiding division by a near-zero length.
                if (len < 0.01f) continue;
                var dir = d / len;
                float t = Vector2.Dot(pt - ln.From, dir);
                if (t < 0f || t > len) continue;
                var n = new Vector2(-dir.y, dir.x);
                float side = Vector2.Dot(pt - ln.From, n);
                if (Mathf.Abs(side) >= halfWidth) continue;
                
                float push = side > 0f ? 1f : side < 0f ? -1f : (Random.value < 0.5f ? -1f : 1f);
                pt = ln.From + dir * t + n * (push * (halfWidth + Random.Range(0.2f, 1.2f)));
            }
            return new Vector3(pt.x, p.y, pt.y);
        }

        public static bool Contains(Vector3 p, float margin = 0f)
        {
            // Compares squared distances; a zone of radius 5 with margin 8 catches points nearer
            // than 13.
            var pt = new Vector2(p.x, p.z);
            foreach (var z in Zones)
                if ((pt - z.Centre).sqrMagnitude < (z.Radius + margin) * (z.Radius + margin))
                    return true;
            return false;
        }
    }
}
