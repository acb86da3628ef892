/*
 * Gives scene objects collision shapes (box, sphere, capsule, a thin box for meshes, and the
 * character capsule) that the Physics queries test against. Each collider registers with Physics
 * when it awakens and unregisters when destroyed. Physics buckets colliders by CachedBounds, then
 * runs the exact tests: ClosestPoint, ClosestToSegment and RayHit. Every shape setter bumps
 * _paramVersion, which is combined with the transform's version to decide when bounds and grid
 * placement are stale. CharacterController.Move sub-steps a motion and pushes its capsule out of
 * solids, stepping up low ledges. It then reports each touched collider to OnControllerColliderHit
 * hooks on its own GameObject.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace UnityEngine
{
    // Describes one contact of a CharacterController move: where it touched, the surface normal, and how far it was asked to go.
    public class ControllerColliderHit { public CharacterController controller { get; internal set; } public Collider collider { get; internal set; } public Rigidbody rigidbody => null; public GameObject gameObject => collider?.gameObject; public Transform transform => collider?.transform; public Vector3 point { get; internal set; } public Vector3 normal { get; internal set; } public Vector3 moveDirection { get; internal set; } public float moveLength { get; internal set; } }
    // Surface friction/bounce values, kept as plain settable fields.
    public sealed class PhysicsMaterial : Object { public float dynamicFriction, staticFriction, bounciness; }

    // Holds the body's settings; forces and sleeping are accepted but have no effect.
    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public float drag, angularDrag = 0.05f, mass = 1f, linearDamping, angularDamping;
        public Vector3 velocity, angularVelocity, linearVelocity;
        /// <summary>
        /// Position and rotation read and write the transform directly, so MovePosition and
        /// MoveRotation teleport with no interpolation or collision.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force) { }
        public void AddTorque(Vector3 f, ForceMode m = ForceMode.Force) { }
        public void Sleep() { }
        public void WakeUp() { }
    }

    // Every concrete shape below has to answer the same questions: how close is this point, what box surrounds it, and does a ray hit.
    public abstract class Collider : Component
    {
        /// <summary>
        /// Grid cell rectangle (inclusive, in Physics cell units) that Physics.Refresh last placed
        /// this collider in; GridRemove walks the same rectangle to take it out. The initial 1..0 x
        /// range is empty, so walking it visits nothing.
        /// </summary>
        internal int _gx0 = 1, _gx1, _gz0, _gz1;
        /// <summary>
        /// _gridVersion holds the bounds key seen at the last re-bucketing. _stamp marks the
        /// Candidates call that already returned this collider, so a collider spanning several
        /// cells is listed once per query.
        /// </summary>
        internal int _gridVersion = int.MinValue, _stamp;
        internal bool _inGrid;
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
        public float contactOffset = 0.01f;
        public PhysicsMaterial material, sharedMaterial;
        public bool providesContacts;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// A collider counts as live only if it is enabled, not destroyed, still has a GameObject,
        /// and that object is active in the hierarchy; queries, Move and trigger checks all skip
        /// colliders that are not live.
        /// </summary>
        internal bool Live => _enabled && !_destroyed && _go != null && _go.activeInHierarchy;
        internal override void EngineAwake() => Physics.Register(this);
        internal override void EngineDestroy() => Physics.Unregister(this);
        public abstract Vector3 ClosestPoint(Vector3 p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public abstract Bounds bounds { get; }

        // Bounds are recomputed only when the transform or a shape parameter changed.
        private Bounds _cachedBounds;
        private int _boundsVersion = -1;
        internal int _paramVersion;
        internal Bounds CachedBounds
        {
            get
            {
                // Same key formula as Physics.Refresh: for example, transform version 3 with
                // paramVersion 2 gives 3 × 397 + 2 = 1193. A change of either number recomputes
                // bounds on the next read, and the initial -1 forces the first computation.
                int key = transform._version * 397 + _paramVersion;
                if (key != _boundsVersion) { _cachedBounds = bounds; _boundsVersion = key; }
                return _cachedBounds;
            }
        }
        /// <summary>
        /// Zero for points inside the shape, because every ClosestPoint override returns the query
        /// point itself when it is inside.
        /// </summary>
        internal float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // How close does this segment come to this shape, and where on each of them? Starts from the segment midpoint and alternates projections (segment to surface point, then that point back to the segment) until the segment point settles.
        internal virtual void ClosestToSegment(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSeg)
        {
            onSeg = (a + b) * 0.5f;
            onShape = ClosestPoint(onSeg);
            // At most 8 rounds, so the pair can still be approximate when the loop ends without
            // settling.
            for (int i = 0; i < 8; i++)
            {
                Vector3 s = Geo.ClosestOnSegment(a, b, onShape), p = ClosestPoint(s);
                // settled is true when the segment point shifted by less than 1e-5 (squared 1e-10)
                // this round, which ends the loop.
                bool settled = (s - onSeg).sqrMagnitude < 1e-10f; onSeg = s; onShape = p;
                if (settled) break;
            }
        }

        /// <summary>
        /// Returns false with a default hit when the collider is not live. The direction is
        /// normalised so that distance is measured in world units along the ray.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default; if (!Live) return false;
            if (!RayHit(ray.origin, ray.direction.normalized, maxDistance, out float t, out Vector3 n)) return false;
            hit = new RaycastHit { _collider = this, distance = t, point = ray.origin + ray.direction.normalized * t, normal = n };
            return true;
        }
        /// <summary>
        /// Sphere tracing: at each sample the distance to the surface is a step that cannot cross
        /// the shape, so t only moves forward and stops within 1e-3 of the surface. After 96 steps,
        /// or once t passes max, it gives up.
        /// </summary>
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            // Shapes without a cheap exact ray test: march by the distance to the surface.
            t = 0; normal = -d;
            // A ray starting on or inside the shape reports no hit.
            if (DistanceTo(o) <= 1e-4f) return false;
            for (int i = 0; i < 96 && t <= max; i++)
            {
                Vector3 p = o + d * t; float dist = DistanceTo(p);
                if (dist < 1e-3f)
                {
                    Vector3 cp = ClosestPoint(p);
                    // The normal points from the surface point toward a point backed up 0.01 along
                    // the ray, i.e. toward the side the ray came from. When the two coincide it
                    // falls back to -d.
                    Vector3 nd = p - d * 0.01f - cp;
                    normal = nd.sqrMagnitude > 1e-10f ? nd.normalized : -d;
                    return t <= max;
                }
                t += dist;
            }
            return false;
        }
    }
    public sealed class BoxCollider : Collider
    {
        private Vector3 _size = Vector3.one, _center;
        public Vector3 center { get => _center; set { _center = value; _paramVersion++; } }
        public Vector3 size { get => _size; set { _size = value; _paramVersion++; } }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            // Clamping in local space makes rotation and scale come from the transform. A point
            // inside the box is returned unchanged, so its distance is 0.
            Transform t = transform; Vector3 l = t.InverseTransformPoint(p), h = _size * 0.5f;
            Vector3 c = new Vector3(Mathf.Clamp(l.x, _center.x - h.x, _center.x + h.x), Mathf.Clamp(l.y, _center.y - h.y, _center.y + h.y), Mathf.Clamp(l.z, _center.z - h.z, _center.z + h.z));
            return t.TransformPoint(c);
        }
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix; Vector3 c = m.MultiplyPoint3x4(_center), h = _size * 0.5f;
                // AABB of the rotated box: project each half-axis onto world axes.
                Vector3 x = m.MultiplyVector(new Vector3(h.x, 0, 0)), y = m.MultiplyVector(new Vector3(0, h.y, 0)), z = m.MultiplyVector(new Vector3(0, 0, h.z));
                // Example: a unit box rotated 45° about y has half-axis x mapped to about (0.354,
                // 0, -0.354) and z to (0.354, 0, 0.354). ext.x becomes 0.707, so the AABB is about
                // 1.414 wide instead of 1.
                Vector3 ext = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(c, ext * 2f);
            }
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Transform t2 = transform; Matrix4x4 w = t2.worldToLocalMatrix;
            // Local point = worldToLocal × (o + d·t), so the same t parametrises the ray in both
            // spaces. The returned t is therefore a world distance along d.
            Vector3 lo = w.MultiplyPoint3x4(o), ld = w.MultiplyVector(d), h = _size * 0.5f; // dir left unnormalised: world-to-local scale folds into the t comparisons below
            Vector3 min = _center - h, max2 = _center + h;
            // Slab test: [t0, t1] is the part of the ray inside every slab seen so far; starting
            // t1 at max rejects entries beyond the range.
            float t0 = 0, t1 = max;
            int enterAxis = -1; float enterSide = 0;
            for (int i = 0; i < 3; i++)
            {
                float o0 = lo[i], dd = ld[i];
                // A ray parallel to this axis's slab misses if its origin lies outside the slab.
                // Otherwise this axis puts no limit on t.
                if (Math.Abs(dd) < 1e-9f) { if (o0 < min[i] || o0 > max2[i]) { t = 0; normal = default; return false; } continue; }
                float a = (min[i] - o0) / dd, b = (max2[i] - o0) / dd, side = -1;
                // a is the entry and b the exit parameter. With a negative direction they swap,
                // and the ray enters through the max face, so the local normal sign becomes +1
                // instead of -1.
                if (a > b) { float tmp = a; a = b; b = tmp; side = 1; }
                if (a > t0) { t0 = a; enterAxis = i; enterSide = side; }
                if (b < t1) t1 = b;
                if (t0 > t1) { t = 0; normal = default; return false; }
            }
            t = t0;
            // enterAxis stays -1 only when no slab entry lies ahead of t = 0, i.e. the origin is
            // already inside; that counts as no hit.
            if (enterAxis < 0) { normal = default; return false; } // origin inside
            Vector3 ln = Vector3.zero; ln[enterAxis] = enterSide;
            normal = t2.TransformDirection(ln).normalized;
            return true;
        }
    }
    public sealed class SphereCollider : Collider
    {
        private Vector3 _center;
        public Vector3 center { get => _center; set { _center = value; _paramVersion++; } }
        private float _radius = 0.5f;
        public float radius { get => _radius; set { _radius = value; _paramVersion++; } }
        internal Vector3 WorldCenter => transform.TransformPoint(_center);
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return _radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        // Uses the MAXIMUM scale rather than a true ellipsoid: it can over-reach on a non-uniformly scaled sphere but never under-reach.
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter; float r = WorldRadius;
            Vector3 d = p - c; float m = d.magnitude;
            // Points inside the sphere are returned as they are. Otherwise the centre-to-point
            // direction is scaled to the world radius.
            return m <= r ? p : c + d / m * r;
        }
        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(WorldCenter, Vector3.one * r * 2f); } }
        // From a sphere's centre to a segment, the sphere's contact is one normalisation away, so the general iteration is not needed.
        internal override void ClosestToSegment(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSeg)
        {
            Vector3 c = WorldCenter; onSeg = Geo.ClosestOnSegment(a, b, c); onShape = ClosestPoint(onSeg);
        }
    }
    public sealed class CapsuleCollider : Collider
    {
        private Vector3 _center;
        public Vector3 center { get => _center; set { _center = value; _paramVersion++; } }
        private float _radius = 0.5f, _height = 2f;
        public float radius { get => _radius; set { _radius = value; _paramVersion++; } }
        public float height { get => _height; set { _height = value; _paramVersion++; } }
        private int _direction = 1;
        public int direction { get => _direction; set { _direction = value; _paramVersion++; } }
        /// <summary>
        /// Axis index 0, 1 or 2 selects local x, y or z. The radius scales by the larger of the
        /// other two axes' scales. The segment's half-length is height × axis scale / 2 − r,
        /// floored at 0. Example: height 2, radius 0.5 and unit scale give endpoints 0.5 either
        /// side of the centre; a height below 2r collapses the segment to a point, i.e. a sphere.
        /// </summary>
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float ax = Math.Abs(s[_direction]);
            float rs = _direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : _direction == 1 ? Math.Max(Math.Abs(s.x), Math.Abs(s.z)) : Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            r = _radius * rs;
            float half = Math.Max(0f, _height * ax * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[_direction] = 1f;
            Vector3 c = transform.TransformPoint(_center);
            Vector3 dir = transform.TransformDirection(axis).normalized;
            a = c - dir * half; b = c + dir * half;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 q = Geo.ClosestOnSegment(a, b, p);
            Vector3 d = p - q; float m = d.magnitude;
            return m <= r ? p : q + d / m * r;
        }
        /// <summary>
        /// Box around the two axis endpoints, grown by r on every side.
        /// </summary>
        public override Bounds bounds { get { Segment(out var a, out var b, out float r); var box = new Bounds(a, Vector3.zero); box.Encapsulate(b); box.extents += Vector3.one * r; return box; } }
        // Between a capsule's axis and the segment: closest segment-segment approach, pushed out from the axis to the surface.
        internal override void ClosestToSegment(Vector3 sa, Vector3 sb, out Vector3 onShape, out Vector3 onSeg)
        {
            Segment(out var a, out var b, out float r);
            Geo.SegmentSegment(sa, sb, a, b, out onSeg, out var axis);
            Vector3 d = onSeg - axis; float m = d.magnitude;
            onShape = m <= r ? onSeg : axis + d / m * r;
        }
    }
    // Approximated as a thin box of LocalSize in the object's local space; the mesh itself is not used.
    public sealed class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
        /// <summary>
        /// A 10 × 0.001 × 10 box centred on the object's origin in local space; the mesh and convex
        /// fields are not read by these tests.
        /// </summary>
        internal Vector3 LocalSize = new Vector3(10, 0.001f, 10);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Transform t = transform; Vector3 l = t.InverseTransformPoint(p), h = LocalSize * 0.5f;
            Vector3 c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return t.TransformPoint(c);
        }
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix; Vector3 h = LocalSize * 0.5f;
                Vector3 x = m.MultiplyVector(new Vector3(h.x, 0, 0)), y = m.MultiplyVector(new Vector3(0, h.y, 0)), z = m.MultiplyVector(new Vector3(0, 0, h.z));
                Vector3 ext = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(m.MultiplyPoint3x4(Vector3.zero), ext * 2f + Vector3.one * 0.002f); // +2mm padding so the flat box is never empty
            }
        }
    }

    public sealed class CharacterController : Collider
    {
        private Vector3 _center; private float _radius = 0.5f, _height = 2f;
        public Vector3 center { get => _center; set { _center = value; _paramVersion++; } }
        public float radius { get => _radius; set { _radius = value; _paramVersion++; } }
        public float height { get => _height; set { _height = value; _paramVersion++; } }
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        public float slopeLimit = 45f, stepOffset = 0.3f, skinWidth = 0.08f, minMoveDistance = 0.001f;
        public bool detectCollisions = true, enableOverlapRecovery = true;
        /// <summary>
        /// Takes an explicit position so Resolve can test tentative positions before the transform
        /// moves. Only rotation affects the centre offset. The axis is always world up and scale is
        /// ignored. Example: height 2, radius 0.5, zero center gives a = pos − 0.5 up and b = pos +
        /// 0.5 up.
        /// </summary>
        internal void Segment(Vector3 pos, out Vector3 a, out Vector3 b, out float r)
        {
            r = _radius;
            Vector3 c = pos + transform.rotation * _center;
            float half = Math.Max(0f, _height * 0.5f - r);
            a = c - Vector3.up * half; b = c + Vector3.up * half;
        }
        internal void Segment(out Vector3 a, out Vector3 b, out float r) => Segment(transform.position, out a, out b, out r);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 q = Geo.ClosestOnSegment(a, b, p);
            Vector3 d = p - q; float m = d.magnitude;
            return m <= r ? p : q + d / m * r;
        }
        public override Bounds bounds { get { Segment(out var a, out var b, out float r); var box = new Bounds(a, Vector3.zero); box.Encapsulate(b); box.extents += Vector3.one * r; return box; } }
        internal override void ClosestToSegment(Vector3 sa, Vector3 sb, out Vector3 onShape, out Vector3 onSeg)
        {
            Segment(out var a, out var b, out float r);
            Geo.SegmentSegment(sa, sb, a, b, out onSeg, out var axis);
            Vector3 d = onSeg - axis; float m = d.magnitude;
            onShape = m <= r ? onSeg : axis + d / m * r;
        }

        /// <summary>
        /// The y of speed is dropped and a fixed downward offset of gravity × deltaTime is added
        /// each call, e.g. 9.81 × 0.02 ≈ 0.196 units at 50 frames per second. Returns the grounded
        /// state that Move computed.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(new Vector3(speed.x, 0, speed.z) * Time.deltaTime + Physics.gravity * Time.deltaTime); return isGrounded; }

        /// <summary>
        /// Contacts gathered across every sub-step and push-out pass of one Move, in the order
        /// found; Move clears it at the start.
        /// </summary>
        private readonly List<(Collider c, Vector3 p, Vector3 n)> _hits = new List<(Collider, Vector3, Vector3)>();

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None; // an inactive controller does not move
            Vector3 start = transform.position, pos = start; CollisionFlags flags = CollisionFlags.None;
            _hits.Clear();
            float dist = motion.magnitude;
            // A motion shorter than minMoveDistance produces no translation, and pos can then
            // change only through Resolve's push-out.
            if (dist < minMoveDistance) dist = 0;
            // Move in sub-steps no longer than half the radius, so a fast move cannot skip through thin colliders.
            int steps = Math.Clamp((int)Math.Ceiling(dist / Math.Max(0.05f, _radius * 0.5f)), 1, 200);
            Vector3 step = dist > 0f ? motion / steps : Vector3.zero;
            for (int i = 0; i < steps; i++)
            {
                pos += step;
                flags |= Resolve(ref pos, motion);
            }
            // With zero distance the loop above already ran once (steps is clamped to 1), so this
            // adds a second overlap pass at the same spot.
            if (dist == 0) flags |= Resolve(ref pos, motion);
            transform.position = pos; collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            // Velocity is the actual displacement per second, including push-outs and step-ups,
            // not the requested motion; it is zero when deltaTime is 0.
            velocity = Time.deltaTime > 0 ? (pos - start) / Time.deltaTime : Vector3.zero;
            // One ControllerColliderHit per distinct collider; the first contact recorded for a
            // collider wins. Each enabled MonoBehaviour on the controller's GameObject that has
            // the hook is invoked through reflection. Exceptions thrown by a handler are logged
            // and the remaining handlers still run.
            if (_hits.Count > 0)
            {
                var seen = new HashSet<Collider>();
                foreach (var (c, p, n) in _hits)
                {
                    if (!seen.Add(c)) continue;
                    var hit = new ControllerColliderHit { controller = this, collider = c, point = p, normal = n, moveDirection = dist > 0 ? motion / dist : Vector3.zero, moveLength = dist };
                    foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                    {
                        var m = mb._hooks?.OnControllerColliderHit;
                        if (m != null && mb._enabledState) { try { m.Invoke(mb, new object[] { hit }); } catch (System.Reflection.TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); } }
                    }
                }
            }
            return flags;
        }

        private CollisionFlags Resolve(ref Vector3 pos, Vector3 motion)
        {
            CollisionFlags flags = CollisionFlags.None;
            // Example: slopeLimit 45 gives about 0.707. A contact normal whose y is at least that
            // counts as walkable ground.
            float slopeCos = MathF.Cos(slopeLimit * Mathf.Deg2Rad);
            // At most 4 passes. A pass repeats only if some contact moved the capsule, since one
            // push can create a new overlap.
            for (int iter = 0; iter < 4; iter++)
            {
                bool any = false;
                Segment(pos, out Vector3 a, out Vector3 b, out float r);
                // Query box around the capsule, 0.01 larger than it on each side.
                var box = new Bounds((a + b) * 0.5f, b - a + Vector3.one * (2f * r + 0.02f));
                foreach (Collider c in Physics.Candidates(box))
                {
                    // Skips the controller itself, triggers, non-live colliders and colliders
                    // parented under the controller, so attached child shapes never block it.
                    if (c == this || c.isTrigger || !c.Live || c.transform.IsChildOf(transform)) continue;
                    if (!c.CachedBounds.Intersects(box)) continue;
                    c.ClosestToSegment(a, b, out Vector3 onShape, out Vector3 onSeg);
                    Vector3 diff = onSeg - onShape; float m = diff.magnitude;
                    // Penetration depth is the radius minus the gap between the axis point and the
                    // shape's surface point.
                    float depth = (r - m);
                    if (depth <= 1e-5f) continue;
                    Vector3 n;
                    if (m > 1e-6f) n = diff / m;
                    else { n = motion.sqrMagnitude > 1e-8f ? -motion.normalized : Vector3.up; depth = r; /* fully swallowed: push back out along motion */ }
                    // World y of the capsule's bottom at the tentative position.
                    float feetY = pos.y + (transform.rotation * _center).y - _height * 0.5f;
                    float topY = c.CachedBounds.max.y;
                    // Step-up case: the contact is too steep to walk (n.y below the slope cosine)
                    // but not ceiling-like (n.y above -0.5), and the obstacle's bounds top is
                    // within stepOffset above the feet. Example: feet at 0, bounds top 0.2,
                    // stepOffset 0.3 lifts pos.y by 0.201 and reports ground with an up normal.
                    // The height used is the bounds top, not the surface under the capsule.
                    if (n.y < slopeCos && n.y > -0.5f && topY - feetY > 0f && topY - feetY <= stepOffset)
                    {
                        pos.y += (topY - feetY) + 0.001f; flags |= CollisionFlags.Below;
                        _hits.Add((c, onShape, Vector3.up)); any = true;
                    }
                    else
                    {
                        pos += n * depth;
                        // Classification by the push direction: walkable normals mark Below,
                        // normals with y of -0.7 or less mark Above, and everything else marks
                        // Sides.
                        if (n.y >= slopeCos) flags |= CollisionFlags.Below;
                        else if (n.y <= -0.7f) flags |= CollisionFlags.Above;
                        else flags |= CollisionFlags.Sides;
                        _hits.Add((c, onShape, n)); any = true;
                        // Later colliders in this pass test against the capsule's moved position.
                        Segment(pos, out a, out b, out r); // recompute for next collider
                    }
                }
                // Stops as soon as a full pass made no correction.
                if (!any) break;
            }
            // Ground probe: a small check just below the feet to detect walkable ground the overlap pass didn't touch.
            if ((flags & CollisionFlags.Below) == 0 && motion.y <= 0f)
            {
                Segment(pos, out Vector3 a, out Vector3 b, out float r);
                // The probe point lies skinWidth + 0.01 below the lower axis endpoint. A sphere of
                // radius r around it therefore reaches that far below the capsule's bottom, e.g.
                // 0.09 with the default skinWidth.
                Vector3 feet = a - Vector3.up * (skinWidth + 0.01f);
                foreach (Collider c in Physics.Candidates(new Bounds(feet, Vector3.one * (2f * r + 0.2f))))
                {
                    if (c == this || c.isTrigger || !c.Live || c.transform.IsChildOf(transform)) continue;
                    Vector3 cp = c.ClosestPoint(feet); Vector3 nm = feet - cp;
                    // Counts as ground when a solid is within r of the probe point and the
                    // direction from its surface to the point is walkable. It also counts when the
                    // probe point is inside the solid, where that direction is undefined.
                    if (nm.magnitude < r && (nm.sqrMagnitude < 1e-10f || nm.normalized.y >= slopeCos)) { flags |= CollisionFlags.Below; break; }
                }
            }
            return flags;
        }
    }
}
