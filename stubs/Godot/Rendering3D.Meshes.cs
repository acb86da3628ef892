// Stand-in for the Godot engine (GodotSharp): meshes and the SurfaceTool. A surface keeps the arrays it was
// given, so counts, bounds, arrays and materials are read back from them; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
public class Mesh : Resource
{
    public enum ArrayType : long
    {
        Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5, Custom0 = 6, Custom1 = 7, Custom2 = 8,
        Custom3 = 9, Bones = 10, Weights = 11, Index = 12, Max = 13,
    }

    /// <summary>A surface's format has the bit 1 &lt;&lt; ArrayType set for every array it holds.</summary>
    [System.Flags]
    public enum ArrayFormat : long { FormatColor = 8 }

    public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }

    internal sealed record Surface(PrimitiveType Primitive, Collections.Array Arrays, ArrayFormat Format, Aabb Box, Material Material);

    // Replaced, never changed in place, so a Duplicate shares nothing that is written later.
    internal Surface[] Surfaces = [];

    public virtual int GetSurfaceCount() => Surfaces.Length;

    /// <summary>The bounds of every surface together; empty for a mesh without any.</summary>
    public virtual Aabb GetAabb()
    {
        Aabb box = default;
        for (int i = 0; i < Surfaces.Length; i++) box = i == 0 ? Surfaces[i].Box : box.Merge(Surfaces[i].Box);
        return box;
    }

    /// <summary>A copy of the surface's arrays: Max slots, Nil where the surface has none.</summary>
    public virtual Collections.Array SurfaceGetArrays(int surfIdx) => new(Surfaces[surfIdx].Arrays);

    public virtual Material SurfaceGetMaterial(int surfIdx) => Surfaces[surfIdx].Material;

    public virtual void SurfaceSetMaterial(int surfIdx, Material material)
    {
        var s = (Surface[])Surfaces.Clone();
        s[surfIdx] = s[surfIdx] with { Material = material };
        Surfaces = s;
    }
}

public class ArrayMesh : Mesh
{
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays,
        Collections.Array<Collections.Array> blendShapes = null, Collections.Dictionary lods = null, ArrayFormat flags = 0)
    {
        var a = new Collections.Array(arrays);
        a.Resize((int)ArrayType.Max);
        long format = (long)flags;
        for (int i = 0; i < a.Count; i++)
            if (a[i].VariantType != Variant.Type.Nil) format |= 1L << i;
        Aabb box = default;
        var v = a[(int)ArrayType.Vertex].AsVector3Array() ?? [];
        if (v.Length > 0)
        {
            Vector3 lo = v[0], hi = v[0];
            foreach (var p in v) { lo = lo.Min(p); hi = hi.Max(p); }
            box = new Aabb(lo, hi - lo);
        }
        Surfaces = [.. Surfaces, new Surface(primitive, a, (ArrayFormat)format, box, null)];
    }

    public ArrayFormat SurfaceGetFormat(int surfIdx) => Surfaces[surfIdx].Format;
    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => Surfaces[surfIdx].Primitive;
    /// <summary>Blend shapes are never added in the stand-in.</summary>
    public int GetBlendShapeCount() => 0;
    /// <summary>The index count; 0 for a surface without indices.</summary>
    public int SurfaceGetArrayIndexLen(int surfIdx) => Surfaces[surfIdx].Arrays[(int)ArrayType.Index].AsInt32Array()?.Length ?? 0;
}

/// <summary>A shape with one surface; its bounds come from its size properties and no geometry is built.</summary>
public class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
    internal virtual Vector3 Extent => default;

    public override int GetSurfaceCount() => 1;
    public override Aabb GetAabb() => new(Extent * -0.5f, Extent);
    public override Material SurfaceGetMaterial(int surfIdx) => Material;
    public override Collections.Array SurfaceGetArrays(int surfIdx)
    {
        var a = new Collections.Array();
        a.Resize((int)ArrayType.Max);
        return a;
    }
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = Vector3.One;
    internal override Vector3 Extent => Size;
}

public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    internal override Vector3 Extent => new(Radius * 2, Height, Radius * 2);
}

public class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    internal override Vector3 Extent => new(Radius * 2, Height, Radius * 2);
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    internal override Vector3 Extent => new(Mathf.Max(TopRadius, BottomRadius) * 2, Height, Mathf.Max(TopRadius, BottomRadius) * 2);
}

/// <summary>Lies flat, facing +Y.</summary>
public class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(2, 2);
    internal override Vector3 Extent => new(Size.X, 0, Size.Y);
}

/// <summary>Stands upright, facing +Z.</summary>
public class QuadMesh : PlaneMesh
{
    public QuadMesh() { Size = Vector2.One; }
    internal override Vector3 Extent => new(Size.X, Size.Y, 0);
}

public class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;
    internal override Vector3 Extent => new(OuterRadius * 2, OuterRadius - InnerRadius, OuterRadius * 2);
}

/// <summary>Builds one surface from vertices given one by one or appended from other meshes.</summary>
public class SurfaceTool : RefCounted
{
    private struct Vtx
    {
        public Vector3 V, N, T;
        public float TW;
        public Color C;
        public Vector2 UV, UV2;
        public int[] B;
        public float[] W;
    }

    // The arrays carried over: vertex, normal, tangent, colour, the two UVs, bones and weights.
    private const long Carried = 0b1100_0011_1111;
    private readonly List<Vtx> _v = new();
    private List<int> _i;        // null while the surface has no indices
    private long _format;        // bit 1 << ArrayType for each array present
    private Vtx _next;           // what the next AddVertex takes besides its position
    private Mesh.PrimitiveType _primitive = Mesh.PrimitiveType.Triangles;
    private Material _material;

    public void Begin(Mesh.PrimitiveType primitive)
    {
        _v.Clear(); _i = null; _format = 0; _next = default;
        _primitive = primitive;
    }

    public void SetColor(Color color)
    {
        _next.C = color;
        _format |= 1L << (int)Mesh.ArrayType.Color;
    }

    public void AddVertex(Vector3 vertex)
    {
        _next.V = vertex;
        _v.Add(_next);
        _format |= 1;
    }

    public void SetMaterial(Material material) => _material = material;

    /// <summary>Each vertex gets the normalised sum of the face normals of the triangles at its position.</summary>
    public void GenerateNormals(bool flip = false)
    {
        var sum = new Dictionary<Vector3, Vector3>();
        int n = _i?.Count ?? _v.Count;
        for (int k = 0; k + 2 < n; k += 3)
        {
            Vector3 a = _v[_i?[k] ?? k].V, b = _v[_i?[k + 1] ?? k + 1].V, c = _v[_i?[k + 2] ?? k + 2].V;
            // Godot's front faces wind clockwise.
            var f = (a - c).Cross(a - b).Normalized();
            if (flip) f = -f;
            foreach (var p in new[] { a, b, c }) sum[p] = sum.GetValueOrDefault(p) + f;
        }
        for (int k = 0; k < _v.Count; k++)
        {
            var x = _v[k];
            x.N = sum.GetValueOrDefault(x.V).Normalized();
            _v[k] = x;
        }
        _format |= 1L << (int)Mesh.ArrayType.Normal;
    }

    /// <summary>Adds a surface of another mesh, its positions, normals and tangents moved by the transform.</summary>
    public void AppendFrom(Mesh existing, int surface, Transform3D transform)
    {
        var a = existing.SurfaceGetArrays(surface);
        var v = a[(int)Mesh.ArrayType.Vertex].AsVector3Array() ?? [];
        var n = a[(int)Mesh.ArrayType.Normal].AsVector3Array();
        var t = a[(int)Mesh.ArrayType.Tangent].AsFloat32Array();
        var c = a[(int)Mesh.ArrayType.Color].AsColorArray();
        var uv = a[(int)Mesh.ArrayType.TexUV].AsVector2Array();
        var uv2 = a[(int)Mesh.ArrayType.TexUV2].AsVector2Array();
        var b = a[(int)Mesh.ArrayType.Bones].AsInt32Array();
        var w = a[(int)Mesh.ArrayType.Weights].AsFloat32Array();
        var idx = a[(int)Mesh.ArrayType.Index].AsInt32Array();
        int bv = _v.Count, stride = b != null && v.Length > 0 ? b.Length / v.Length : 0;
        for (int i = 0; i < v.Length; i++)
        {
            var x = new Vtx { V = transform * v[i] };
            if (n != null) x.N = (transform.Basis * n[i]).Normalized();
            if (t != null) { x.T = (transform.Basis * new Vector3(t[i * 4], t[i * 4 + 1], t[i * 4 + 2])).Normalized(); x.TW = t[i * 4 + 3]; }
            if (c != null) x.C = c[i];
            if (uv != null) x.UV = uv[i];
            if (uv2 != null) x.UV2 = uv2[i];
            if (b != null) x.B = b[(i * stride)..(i * stride + stride)];
            if (w != null) x.W = w[(i * stride)..(i * stride + stride)];
            _v.Add(x);
        }
        for (int k = 0; k < (int)Mesh.ArrayType.Index; k++)
            if (a[k].VariantType != Variant.Type.Nil) _format |= 1L << k & Carried;
        // Indexed and unindexed parts mix by giving the unindexed ones their vertices in order.
        bool indexed = idx != null && idx.Length > 0;
        if (!indexed && _i == null) return;
        if (_i == null) _i = Enumerable.Range(0, bv).ToList();
        _i.AddRange(indexed ? idx.Select(k => k + bv) : Enumerable.Range(bv, v.Length));
    }

    /// <summary>Adds the surface built so far to the mesh (a new one when none is given) and returns the mesh.</summary>
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        if (_v.Count == 0) return mesh;
        bool Has(Mesh.ArrayType t) => (_format & (1L << (int)t)) != 0;
        var a = new Collections.Array();
        a.Resize((int)Mesh.ArrayType.Max);
        a[(int)Mesh.ArrayType.Vertex] = _v.Select(x => x.V).ToArray();
        if (Has(Mesh.ArrayType.Normal)) a[(int)Mesh.ArrayType.Normal] = _v.Select(x => x.N).ToArray();
        if (Has(Mesh.ArrayType.Tangent)) a[(int)Mesh.ArrayType.Tangent] = _v.SelectMany(x => new[] { x.T.X, x.T.Y, x.T.Z, x.TW }).ToArray();
        if (Has(Mesh.ArrayType.Color)) a[(int)Mesh.ArrayType.Color] = _v.Select(x => x.C).ToArray();
        if (Has(Mesh.ArrayType.TexUV)) a[(int)Mesh.ArrayType.TexUV] = _v.Select(x => x.UV).ToArray();
        if (Has(Mesh.ArrayType.TexUV2)) a[(int)Mesh.ArrayType.TexUV2] = _v.Select(x => x.UV2).ToArray();
        // Every vertex gets as many bone slots as the widest, the missing ones zero.
        int s = _v.Max(x => x.B?.Length ?? 0);
        if (Has(Mesh.ArrayType.Bones)) a[(int)Mesh.ArrayType.Bones] = _v.SelectMany(x => (x.B ?? []).Concat(new int[s - (x.B?.Length ?? 0)])).ToArray();
        if (Has(Mesh.ArrayType.Weights)) a[(int)Mesh.ArrayType.Weights] = _v.SelectMany(x => (x.W ?? []).Concat(new float[s - (x.W?.Length ?? 0)])).ToArray();
        if (_i != null) a[(int)Mesh.ArrayType.Index] = _i.ToArray();
        mesh.AddSurfaceFromArrays(_primitive, a);
        if (_material != null) mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, _material);
        return mesh;
    }
}
}
