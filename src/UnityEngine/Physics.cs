/*
 * Answers overlap, ray and swept-capsule queries against the registered colliders, and raises
 * trigger Enter/Stay/Exit messages for character controllers. Each query calls Candidates, which
 * first runs Refresh to re-bucket changed colliders in the XZ grid, then returns the colliders
 * whose cached bounds meet the query box. The query then filters with Pass (live, layer mask,
 * trigger policy) and runs the collider's exact test. Single-hit queries run the All variant and
 * keep the nearest hit; NonAlloc variants copy into the caller's array. The grid, candidate buffer
 * and stamp counter are static state reused by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Scene queries over the registered colliders. Colliders `Register`
    /// themselves here, queries bucket into a uniform grid on the XZ plane, and
    /// the cost is proportional to the number of colliders near the query.
    /// </summary>
    public static class Physics
    {
        /// <summary>
        /// -5 is every bit set except bit 2, the same bit as IgnoreRaycastLayer, so default queries
        /// skip colliders on that layer.
        /// </summary>
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = ~0;
        public const int IgnoreRaycastLayer = 1 << 2;

        private static readonly List<Collider> _all = new();
        /// <summary>
        /// The set makes Register and Unregister ignore duplicates, while the list keeps a stable
        /// iteration order for Refresh and full scans.
        /// </summary>
        private static readonly HashSet<Collider> _allSet = new();
        // uniform spatial hash: cell -> the colliders whose *bounds* overlap it.
        private const float CELL = 6f;
        private const int MAX_CELLS_PER_QUERY = 1 << 12;
        private static readonly Dictionary<long, List<Collider>> _grid = new();
        /// <summary>
        /// Transform.GlobalVersion and collider count seen at the last Refresh. Register resets the
        /// count to -1 so the next query re-buckets.
        /// </summary>
        private static int _gridSeenVersion = -1;
        private static int _gridCount = -1;
        private static int _stampNow;
        private static readonly List<Collider> _cand = new();

        internal static void Register(Collider c)
        {
            if (_allSet.Add(c))
            {
                _all.Add(c);
                // Unregister takes the collider out of the grid immediately, but a new collider is
                // placed lazily by the next Refresh.
                _gridCount = -1;
            }
        }
        internal static void Unregister(Collider c)
        {
            if (_allSet.Remove(c))
            {
                _all.Remove(c);
                GridRemove(c);
            }
        }
        internal static List<Collider> Solids() => _all;

        /// <summary>
        /// Packs x into the high 32 bits and z into the low 32 bits. The uint cast stops a negative
        /// z from sign-extending over x, so each (x, z) pair gets a distinct key.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        private static void GridRemove(Collider c)
        {
            if (!c._inGrid)
            {
                return;
            }
            for (int x = c._gx0; x <= c._gx1; x++)
            {
                for (int z = c._gz0; z <= c._gz1; z++)
                {
                    if (_grid.TryGetValue(Key(x, z), out var list))
                    {
                        list.Remove(c);
                    }
                }
            }
            c._inGrid = false;
        }

        /// <summary>
        /// Re-buckets colliders whose transform or parameters changed since they
        /// were last placed in the grid.
        /// </summary>
        private static void Refresh()
        {
            // Skips all work when no transform changed anywhere and no collider was added or
            // removed since the last refresh.
            if (_gridSeenVersion == Transform.GlobalVersion && _gridCount == _all.Count)
            {
                return;
            }
            _gridSeenVersion = Transform.GlobalVersion;
            _gridCount = _all.Count;
            foreach (var c in _all)
            {
                int key = c.transform._version * 397 + c._paramVersion;
                if (c._inGrid && key == c._gridVersion)
                {
                    continue;
                }

                var b = c.CachedBounds;
                // Cell range from the bounds. Example: min.x -1 and max.x 13 with 6-unit cells
                // give columns -1 through 2.
                int x0 = (int)Math.Floor(b.min.x / CELL), x1 = (int)Math.Floor(b.max.x / CELL);
                int z0 = (int)Math.Floor(b.min.z / CELL), z1 = (int)Math.Floor(b.max.z / CELL);
                c._gridVersion = key;
                // Bounds changed but still cover the same cells: only the version is updated and
                // the lists are left alone.
                if (c._inGrid && x0 == c._gx0 && x1 == c._gx1 && z0 == c._gz0 && z1 == c._gz1)
                {
                    continue;
                }
                GridRemove(c);
                long cells = (long)(x1 - x0 + 1) * (z1 - z0 + 1);
                if (cells > 1_000_000L)
                {
                    x1 = x0 = z1 = z0 = 0; // pathological bounds go to a single cell
                }
                for (long x = x0; x <= x1; x++)
                {
                    for (long z = z0; z <= z1; z++)
                    {
                        // Gets a reference to the dictionary slot in one lookup, adding an empty
                        // entry for a new cell, which the next line fills with a list.
                        ref var list = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(_grid, Key((int)x, (int)z), out _);
                        list ??= new List<Collider>();
                        list.Add(c);
                    }
                }
                c._gx0 = x0; c._gx1 = x1; c._gz0 = z0; c._gz1 = z1; c._inGrid = true;
            }
        }

        /// The candidates are every collider whose bounds overlap the queried bounds, each once. The queries then
        /// do the exact tests.
        internal static Collider[] Candidates(Bounds box)
        {
            Refresh();
            _cand.Clear();
            int x0 = (int)Math.Floor(box.min.x / CELL), x1 = (int)Math.Floor(box.max.x / CELL);
            int z0 = (int)Math.Floor(box.min.z / CELL), z1 = (int)Math.Floor(box.max.z / CELL);
            // Example: a 400-unit-wide square box spans columns -34 to 33, 68 × 68 = 4624 cells,
            // which exceeds 4096 and falls back to the full scan.
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MAX_CELLS_PER_QUERY)
            {
                // a query this big covers a large part of the level: scan every collider.
                foreach (var c in _all)
                {
                    if (!c._destroyed && c.CachedBounds.Intersects(box))
                    {
                        _cand.Add(c);
                    }
                }
                // The result is a fresh array, so the shared _cand buffer can be reused by another
                // query while the caller is still looping over this one.
                return _cand.ToArray();
            }
            // A new stamp per call: a collider listed in several cells is tested and added once,
            // because its _stamp already equals s on later visits.
            int s = ++_stampNow;
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (_grid.TryGetValue(Key(x, z), out var list))
                    {
                        foreach (var c in list)
                        {
                            if (c._stamp == s)
                            {
                                continue;
                            }
                            c._stamp = s;
                            if (!c._destroyed && c.CachedBounds.Intersects(box)) _cand.Add(c);
                        }
                    }
                }
            }
            return _cand.ToArray();
        }

        private static bool Pass(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Live) return false;
            // A collider passes only if the mask has the bit for its GameObject's layer set.
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            // Triggers are dropped when the query says Ignore, or when it says UseGlobal while
            // queriesHitTriggers is false.
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<Collider>();
            // Bounds take a full size, so this box is 2r wide; a collider is hit when its closest
            // point to p is within r, which includes p lying inside it.
            Vector3 ext = Vector3.one * r * 2f;
            foreach (var c in Candidates(new Bounds(p, ext)))
            {
                if (!Pass(c, mask, q)) continue;
                if ((c.ClosestPoint(p) - p).sqrMagnitude <= r * r) hits.Add(c);
            }
            return hits.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(p, r, mask, q);
            // Results beyond the caller's array length are dropped, in the order OverlapSphere
            // found them.
            int count = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, count);
            return count;
        }

        public static bool CheckSphere(Vector3 p, float r, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(p, r, mask, q).Length > 0;

        public static Collider[] OverlapBox(Vector3 c, Vector3 half, Quaternion rot,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<Collider>();
            Quaternion inv = Quaternion.Inverse(rot);
            // Every point of an oriented box lies within |half| of its centre, so a cube of size 2·|half| bounds it for any rotation.
            foreach (var cand in Candidates(new Bounds(c, Vector3.one * 2f * half.magnitude)))
            {
                if (!Pass(cand, mask, q)) continue;
                // The candidate's point nearest the box centre is rotated into the box's frame and
                // tested against the half-extents.
                Vector3 p = cand.ClosestPoint(c);
                Vector3 local = inv * (p - c);
                if (Math.Abs(local.x) <= half.x && Math.Abs(local.y) <= half.y && Math.Abs(local.z) <= half.z)
                    hits.Add(cand);
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 o, Vector3 d) => Raycast(o, d, out _);
        public static bool Raycast(Vector3 o, Vector3 d, float max, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(o, d, out _, max, mask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, max, mask, q);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var all = RaycastAll(o, d, max, mask, q);
            if (all.Length == 0) return false;
            hit = all[0];
            // Keeps the hit with the smallest distance; order in the RaycastAll result does not
            // matter.
            foreach (var h in all) if (h.distance < hit.distance) hit = h;
            return true;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float max = float.PositiveInfinity,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, max, mask, q);

        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude < 1e-12f) return hits.ToArray();
            d = d.normalized;
            // An infinite range is capped at 100000 units. Example: such a ray along +x spans
            // about 16,667 columns, exceeding MAX_CELLS_PER_QUERY, so it scans every collider.
            float m = float.IsInfinity(max) ? 100000f : max;
            // Candidates from the ray's own extent rather than every box.
            var box = new Bounds(o, Vector3.zero);
            box.Encapsulate(o + d * m);
            foreach (var c in Candidates(box))
            {
                if (!Pass(c, mask, q)) continue;
                if (!c.RayHit(o, d, m, out float t, out Vector3 n)) continue;
                hits.Add(new RaycastHit { _collider = c, distance = t, point = o + d * t, normal = n });
            }
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results,
            float max = float.PositiveInfinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Copies hits in RaycastAll order, not sorted by distance, truncated to the results
            // length.
            var all = RaycastAll(o, d, max, mask, q);
            int count = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, count);
            return count;
        }

        public static bool Linecast(Vector3 a, Vector3 b, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(a, b - a, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);

        /// <summary>
        /// Read by CharacterController.SimpleMove as a per-second displacement.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static void SyncTransforms() { }

        public static RaycastHit[] CapsuleCastAll(Vector3 p1, Vector3 p2, float r, Vector3 dir,
            float max = float.PositiveInfinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits.ToArray();
            dir = dir.normalized;
            // An infinite cast range is capped at 1000 units. The candidate box covers the capsule
            // at its start and end positions, grown by r.
            float m = float.IsInfinity(max) ? 1000f : max;
            var box = new Bounds(p1, Vector3.zero);
            box.Encapsulate(p2); box.Encapsulate(p1 + dir * m); box.Encapsulate(p2 + dir * m);
            box.extents += Vector3.one * r;
            foreach (var c in Candidates(box))
            {
                if (!Pass(c, mask, q)) continue;
                if (!Sweep(c, p1, p2, r, dir, m, out var h)) continue;
                hits.Add(h);
            }
            return hits.ToArray();
        }

        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float r, Vector3 dir, RaycastHit[] results,
            float max = float.PositiveInfinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = CapsuleCastAll(p1, p2, r, dir, max, mask, q);
            // Unlike RaycastNonAlloc, hits are sorted nearest first before truncation.
            Array.Sort(all, (x, y) => x.distance.CompareTo(y.distance));
            int count = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, count);
            return count;
        }

        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float r, Vector3 dir, out RaycastHit hit,
            float max = float.PositiveInfinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var all = CapsuleCastAll(p1, p2, r, dir, max, mask, q);
            if (all.Length == 0) return false;
            hit = all[0];
            foreach (var h in all) if (h.distance < hit.distance) hit = h;
            return true;
        }
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float r, Vector3 dir,
            float max = float.PositiveInfinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(p1, p2, r, dir, out _, max, mask, q);

        /// <summary>
        /// A sphere cast is a capsule cast whose two endpoints coincide.
        /// </summary>
        public static bool SphereCast(Vector3 o, float r, Vector3 dir, out RaycastHit hit,
            float max = float.PositiveInfinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(o, o, r, dir, out hit, max, mask, q);
        public static bool SphereCast(Ray ray, float r, out RaycastHit hit, float max = float.PositiveInfinity,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(ray.origin, ray.origin, r, ray.direction, out hit, max, mask, q);
        public static RaycastHit[] SphereCastAll(Vector3 o, float r, Vector3 dir, float max = float.PositiveInfinity,
            int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCastAll(o, o, r, dir, max, mask, q);

        /// <summary>
        /// Sphere tracing for a swept capsule. Each step measures the gap between the moved segment
        /// and the shape, minus r, and advances by that gap, which cannot carry the capsule through
        /// the surface. Example: a 2-unit gap moves t from 0 to 2. A hit is reported once the gap
        /// is within 1e-3; the trace gives up past max or after 64 steps.
        /// </summary>
        private static bool Sweep(Collider c, Vector3 p1, Vector3 p2, float r, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            for (int i = 0; i < 64; i++)
            {
                Vector3 a = p1 + dir * t, b = p2 + dir * t;
                c.ClosestToSegment(a, b, out Vector3 pa, out Vector3 pb);
                float gap = (pb - pa).magnitude - r;
                if (gap <= 1e-3f)
                {
                    Vector3 n = pb - pa;
                    hit = new RaycastHit
                    {
                        _collider = c, distance = t,
                        // Already overlapping at the start: no contact point; without a separation the normal is the reverse of the travel.
                        point = t == 0f && gap < 0 ? Vector3.zero : pa,
                        normal = n.sqrMagnitude > 1e-10f ? n.normalized : -dir,
                    };
                    return true;
                }
                t += gap;
                if (t > max) return false;
            }
            return false;
        }

        private static readonly HashSet<(Collider, Collider)> _inside = new();

        /// <summary>
        /// Finds (controller, trigger) pairs whose capsule axis comes within the controller's
        /// radius of the trigger shape. It sends Enter for new pairs and Stay for pairs already
        /// inside, then Exit for pairs that ended, and keeps this call's set for the next one. Only
        /// CharacterControllers detect triggers here. Solids() is copied first, so handlers that
        /// add or remove colliders do not disturb the loop.
        /// </summary>
        internal static void ProcessTriggers()
        {
            var now = new HashSet<(Collider controller, Collider trigger)>();
            foreach (var c in Solids().ToArray())
            {
                if (c is not CharacterController cc || !cc.Live) continue;
                cc.Segment(out var a, out var b, out float rad);

                var box = cc.CachedBounds;
                foreach (var trig in Candidates(box))
                {
                    if (!trig.isTrigger || !trig.Live || trig == c) continue;
                    if (!trig.CachedBounds.Intersects(box))
                    {
                        continue;
                    }
                    trig.ClosestToSegment(a, b, out var pt, out var pc);
                    if ((pc - pt).magnitude <= rad) now.Add((c, trig));
                }
            }
            foreach (var pair in now)
            {
                bool was = _inside.Contains(pair);
                // Each message goes to the trigger's object first, then the controller's, each
                // receiving the other collider.
                Send(pair.Item2, pair.Item1, was ? "Stay" : "Enter");
                Send(pair.Item1, pair.Item2, was ? "Stay" : "Enter");
            }
            foreach (var pair in _inside)
            {
                if (!now.Contains(pair))
                {
                    // A pair can end because one side was destroyed, so each side is messaged only
                    // if it still exists.
                    if (!Object.IsNull(pair.Item2)) Send(pair.Item2, pair.Item1, "Exit");
                    if (!Object.IsNull(pair.Item1)) Send(pair.Item1, pair.Item2, "Exit");
                }
            }
            _inside.Clear();
            foreach (var p in now)
            {
                _inside.Add(p);
            }
        }

        /// <summary>
        /// Delivers one message kind to every awoken, non-destroyed MonoBehaviour on the target's
        /// GameObject that defines the matching hook. A handler's exception is logged and the
        /// remaining components still receive the message.
        /// </summary>
        private static void Send(Collider to, Collider other, string kind)
        {
            if (Object.IsNull(to) || to.gameObject == null) return;
            foreach (var comp in to.gameObject.GetComponents<MonoBehaviour>())
            {
                if (!comp._destroyed && comp._awoken)
                {
                    var hooks = comp._hooks;
                    var m = kind == "Enter" ? hooks.OnTriggerEnter : kind == "Stay" ? hooks.OnTriggerStay : hooks.OnTriggerExit;
                    if (m == null)
                    {
                        continue;
                    }
                    try { m.Invoke(comp, new object[] { other }); }
                    catch (System.Reflection.TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); }
                }
            }
        }
    }
}
