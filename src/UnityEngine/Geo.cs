/*
 * Segment helpers used by collider contact tests and sweeps. One finds the point of a segment
 * nearest a point; the other finds the closest pair between two segments, falling back to simpler
 * cases when either segment has near-zero length.
 */
namespace UnityEngine
{
    internal static class Geo
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 d = b - a;
            float dd = d.sqrMagnitude;
            if (dd < 1e-12f) return a;
            // Example: a = (0,0,0), b = (2,0,0), p = (3,1,0) gives 6/4 = 1.5, clamped to 1, so the
            // result is b. A zero-length segment returns a.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, d) / dd);
            return a + d * t;
        }
        // Closest pair of points between two segments. Ericson, Real-Time Collision Detection s5.1.9 (clamped, analytic).
        public static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-9f && e <= 1e-9f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-9f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float cc = Vector3.Dot(d1, r);
                if (e <= 1e-9f) { t = 0f; s = Mathf.Clamp01(-cc / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den != 0 ? Mathf.Clamp01((b * f - cc * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-cc / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - cc) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
    }
}
