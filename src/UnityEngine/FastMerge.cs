using System;
using System.Collections.Generic;
using Godot;

namespace UnityEngine
{
    /// <summary>
    /// Flat surface concatenation of plain triangle meshes into one surface.
    /// Add returns false for any surface it cannot take, so the caller can
    /// fall back to the regular merge path.
    /// </summary>
    internal sealed class FastMerge
    {
        /// <summary>
        /// This is read once from the command line when the type initialises.
        /// </summary>
        public static readonly bool Off = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nofastmerge") >= 0;

        /// <summary>A copy of one surface's own arrays, fetched once per mesh resource.</summary>
        private sealed class Src
        {
            public Godot.Vector3[] V;
            public Godot.Vector3[] N;
            public float[] T;
            public Godot.Color[] C;
            public Godot.Vector2[] UV;
            public Godot.Vector2[] UV2;
            public int[] I;
            public bool Plain;
        }

        /// <summary>
        /// Entries are shared by every FastMerge instance and are read-only after Get returns.
        /// </summary>
        private static readonly Dictionary<(ulong id, int surface), Src> _src = new Dictionary<(ulong, int), Src>();
        private static int _lastFrame;

        private static Src Get(ArrayMesh mesh, int surface)
        {
            // The cache is keyed by instance id; it is dropped when more than 300 frames
            // pass between calls.
            if (Time.frameCount - _lastFrame > 300) _src.Clear();
            // The cache survives as long as calls come at most 300 frames apart. For example,
            // calls at frames 100 and 400 keep it, but 100 and 401 clear it.
            _lastFrame = Time.frameCount;

            var key = (mesh.GetInstanceId(), surface);
            // Rejected surfaces are cached too, with Plain false, so they are not examined again.
            if (_src.TryGetValue(key, out var s)) return s;
            s = new Src();
            var arrs = mesh.SurfaceGetArrays(surface);
            // Only triangle surfaces without bones, weights, custom channels or blend shapes
            // take the native path.
            s.Plain = mesh.SurfaceGetPrimitiveType(surface) == Godot.Mesh.PrimitiveType.Triangles
                      && !HasArr(Godot.Mesh.ArrayType.Bones, ref arrs) && !HasArr(Godot.Mesh.ArrayType.Weights, ref arrs)
                      && !HasArr(Godot.Mesh.ArrayType.Custom0, ref arrs) && !HasArr(Godot.Mesh.ArrayType.Custom1, ref arrs)
                      && !HasArr(Godot.Mesh.ArrayType.Custom2, ref arrs) && !HasArr(Godot.Mesh.ArrayType.Custom3, ref arrs)
                      && mesh.GetBlendShapeCount() == 0;
            if (s.Plain)
            {
                s.V = arrs[(int)Godot.Mesh.ArrayType.Vertex].AsVector3Array();
                if (HasArr(Godot.Mesh.ArrayType.Normal, ref arrs)) s.N = arrs[(int)Godot.Mesh.ArrayType.Normal].AsVector3Array();
                if (HasArr(Godot.Mesh.ArrayType.Tangent, ref arrs)) s.T = arrs[(int)Godot.Mesh.ArrayType.Tangent].AsFloat32Array();
                if (HasArr(Godot.Mesh.ArrayType.Color, ref arrs)) s.C = arrs[(int)Godot.Mesh.ArrayType.Color].AsColorArray();
                if (HasArr(Godot.Mesh.ArrayType.TexUV, ref arrs)) s.UV = arrs[(int)Godot.Mesh.ArrayType.TexUV].AsVector2Array();
                if (HasArr(Godot.Mesh.ArrayType.TexUV2, ref arrs)) s.UV2 = arrs[(int)Godot.Mesh.ArrayType.TexUV2].AsVector2Array();
                if (HasArr(Godot.Mesh.ArrayType.Index, ref arrs)) s.I = arrs[(int)Godot.Mesh.ArrayType.Index].AsInt32Array();
                // Tangents hold four floats per vertex, so 10 vertices need 40.
                int n = s.V.Length;
                // Array lengths must agree with the vertex count; otherwise the surface is
                // not taken natively. Checked once, here, not per call.
                if (n == 0
                    || (s.N != null && s.N.Length != n)
                    || (s.T != null && s.T.Length != n * 4)
                    || (s.C != null && s.C.Length != n)
                    || (s.UV != null && s.UV.Length != n)
                    || (s.UV2 != null && s.UV2.Length != n)) s.Plain = false;
            }

            return _src[key] = s;
        }

        private readonly List<Godot.Vector3> _v = new List<Godot.Vector3>();
        private readonly List<Godot.Vector3> _n = new List<Godot.Vector3>();
        private readonly List<float> _t = new List<float>();
        private readonly List<Godot.Color> _c = new List<Godot.Color>();
        private readonly List<Godot.Vector2> _uv = new List<Godot.Vector2>();
        private readonly List<Godot.Vector2> _uv2 = new List<Godot.Vector2>();
        private readonly List<int> _i = new List<int>();
        /// <summary>
        /// The first accepted surface fixes indexed or non-indexed mode for the whole output.
        /// </summary>
        private bool _first = true;
        private bool _indexed;
        private bool _hasN, _hasT, _hasC, _hasUV, _hasUV2;

        // Zero-fills: a mesh without a normal gets Vector3.Zero, without a tangent (0,0,0,1),
        // without a color opaque white, without UVs zero.

        /// <summary>
        /// One surface of one part. Returns false without touching any output list when the
        /// part cannot be taken natively, so the caller can decline the whole call.
        /// </summary>
        public bool Add(ArrayMesh mesh, int surface, Transform3D xf)
        {
            var s = Get(mesh, surface);
            if (!s.Plain) return false;
            if (_first)
            {
                _indexed = s.I != null;
                _first = false;
            }
            else if (_indexed != (s.I != null))
            {
                // Indexed and non-indexed surfaces cannot share one output — decline.
                return false;
            }

            // Every channel list already in use holds bv entries, and tangents hold four per
            // entry.
            int bv = _v.Count;
            int sv = s.V.Length;
            // When a channel first appears on a later surface, the earlier vertices are
            // back-filled so the channel stays aligned with _v. For example, normals arriving
            // after 100 vertices get 100 zero normals first.
            if (s.N != null && !_hasN) { _hasN = true; for (int i = 0; i < bv; i++) _n.Add(default); }
            if (s.T != null && !_hasT) { _hasT = true; for (int i = 0; i < bv; i++) { _t.Add(0f); _t.Add(0f); _t.Add(0f); _t.Add(1f); } }
            if (s.C != null && !_hasC) { _hasC = true; for (int i = 0; i < bv; i++) _c.Add(new Godot.Color(1f, 1f, 1f, 1f)); }
            if (s.UV != null && !_hasUV) { _hasUV = true; for (int i = 0; i < bv; i++) _uv.Add(default); }
            if (s.UV2 != null && !_hasUV2) { _hasUV2 = true; for (int i = 0; i < bv; i++) _uv2.Add(default); }

            var basis = xf.Basis;
            // Positions take the full transform, including translation. Normals take the inverse
            // transpose of the basis, and tangents take only the basis.
            for (int i = 0; i < sv; i++) _v.Add(xf * s.V[i]);
            if (_hasN)
            {
                if (s.N != null) { var nb = basis.Inverse().Transposed(); for (int i = 0; i < sv; i++) _n.Add(nb * s.N[i]); }
                else for (int i = 0; i < sv; i++) _n.Add(default);
            }
            if (_hasT)
            {
                if (s.T != null)
                {
                    // A mirroring basis, such as a scale of -1 on one axis, has a negative
                    // determinant. It flips handedness, so the binormal sign in w is negated.
                    float sign = basis.Determinant() < 0f ? -1f : 1f;
                    for (int i = 0; i < sv; i++)
                    {
                        var d = basis * new Godot.Vector3(s.T[i * 4], s.T[i * 4 + 1], s.T[i * 4 + 2]);
                        _t.Add(d.X); _t.Add(d.Y); _t.Add(d.Z); _t.Add(s.T[i * 4 + 3] * sign);
                    }
                }
                else for (int i = 0; i < sv; i++) { _t.Add(0f); _t.Add(0f); _t.Add(0f); _t.Add(1f); }
            }

            if (_hasC)
            {
                // Colors and UVs do not depend on the transform and are copied unchanged.
                if (s.C != null) _c.AddRange(s.C);
                else for (int i = 0; i < sv; i++) _c.Add(new Godot.Color(1f, 1f, 1f, 1f));
            }
            if (_hasUV)
            {
                if (s.UV != null) _uv.AddRange(s.UV);
                else for (int i = 0; i < sv; i++) _uv.Add(default);
            }
            if (_hasUV2)
            {
                if (s.UV2 != null) _uv2.AddRange(s.UV2);
                else for (int i = 0; i < sv; i++) _uv2.Add(default);
            }
            // Indices are shifted past the earlier vertices. With bv = 24, index 3 becomes 27.
            if (_indexed) for (int i = 0; i < s.I.Length; i++) _i.Add(s.I[i] + bv);
            return true;
        }

        public bool Empty => _v.Count == 0;

        public void Commit(ArrayMesh into, Godot.Material mat)
        {
            // Nothing added means no surface is created.
            if (_v.Count == 0) return;
            var arrs = new Godot.Collections.Array();
            // Slots for absent channels stay Nil, which marks them as missing for
            // AddSurfaceFromArrays.
            arrs.Resize((int)Godot.Mesh.ArrayType.Max);
            arrs[(int)Godot.Mesh.ArrayType.Vertex] = _v.ToArray();
            if (_hasN) arrs[(int)Godot.Mesh.ArrayType.Normal] = _n.ToArray();
            if (_hasT) arrs[(int)Godot.Mesh.ArrayType.Tangent] = _t.ToArray();
            if (_hasC) arrs[(int)Godot.Mesh.ArrayType.Color] = _c.ToArray();
            if (_hasUV) arrs[(int)Godot.Mesh.ArrayType.TexUV] = _uv.ToArray();
            if (_hasUV2) arrs[(int)Godot.Mesh.ArrayType.TexUV2] = _uv2.ToArray();
            if (_indexed) arrs[(int)Godot.Mesh.ArrayType.Index] = _i.ToArray();
            into.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrs);
            // The surface just added is the last one.
            if (mat != null) into.SurfaceSetMaterial(into.GetSurfaceCount() - 1, mat);
        }

        /// <summary>
        /// A channel counts as present when its slot is not Nil.
        /// </summary>
        private static bool HasArr(Godot.Mesh.ArrayType t, ref Godot.Collections.Array a)
            => a[(int)t].VariantType != Variant.Type.Nil;
    }
}
