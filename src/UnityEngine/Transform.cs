using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // ==================== Transform =================================================================
    // Position, rotation and scale relative to the parent. The world matrix is cached and rebuilt on
    // the first read after a change of this transform or of any ancestor.
    public sealed class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        /// <summary>
        /// Changes whenever the world matrix may have changed, ancestors' changes included. It
        /// starts at 0 and only grows, so it never reads -1 (the bridge's "never seen").
        /// </summary>
        internal int _version;
        // Bumped on every change of any transform (Physics rebuilds its grid when it moves).
        internal static int GlobalVersion;

        private Vector3 _lp, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;
        private Matrix4x4 _l2w, _w2l;
        private bool _dirty = true, _invDirty = true;

        internal Transform() { }

        private void Changed()
        {
            GlobalVersion++;
            Mark(this);
        }
        private static void Mark(Transform t)
        {
            t._dirty = true;
            t._version++;
            foreach (var c in t._children) Mark(c);
        }

        public Vector3 localPosition { get => _lp; set { _lp = value; Changed(); } }
        public Quaternion localRotation { get => _lr; set { _lr = value; Changed(); } }
        public Vector3 localScale { get => _ls; set { _ls = value; Changed(); } }

        public Vector3 position
        {
            get { var m = localToWorldMatrix; return new Vector3(m.m03, m.m13, m.m23); }
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        /// <summary>
        /// The scales multiplied down the chain; exact unless a rotated parent is scaled unevenly.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles => _lr.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (_dirty)
                {
                    var m = Matrix4x4.TRS(_lp, _lr, _ls);
                    _l2w = _parent is null ? m : _parent.localToWorldMatrix * m;
                    _dirty = false;
                    _invDirty = true;
                }
                return _l2w;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var m = localToWorldMatrix;
                if (_invDirty) { _w2l = m.inverse; _invDirty = false; }
                return _w2l;
            }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        // Directions turn with the rotation only; scale does not touch them.
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = _lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent => _parent;
        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent is not null) t = t._parent;
                return t;
            }
        }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        // A snapshot, so the loop body may reparent or add children.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        /// <summary>
        /// A child by name, or a path of names below this one ("a/b"); inactive children count.
        /// </summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t._children)
                    if (c._go._name == part) { hit = c; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// With worldPositionStays the object keeps its place, turn and size in the world; without,
        /// its local values stay and it moves with the new parent. An object leaving its root
        /// keeps that root's scene.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (IsNull(p)) p = null;
            if (ReferenceEquals(p, _parent)) return;
            bool was = _go.activeInHierarchy;
            var sc = _go.scene;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (p is null) _go._scene = sc;
            if (worldPositionStays)
            {
                _lp = p is null ? wp : p.InverseTransformPoint(wp);
                _lr = p is null ? wr : Quaternion.Inverse(p.rotation) * wr;
                var ps = p is null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            Changed();
            if (_go.activeInHierarchy != was) Runtime.HierarchyActivationChanged(_go, !was);
        }
    }
}
