// Stand-in for the Godot engine (GodotSharp): the math value types the game calls, under Godot's names.
using System;

namespace Godot
{
public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float Aspect() => X / Y;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public bool Equals(Vector2 o) => this == o;
    public override bool Equals(object o) => o is Vector2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
    public bool Equals(Vector2I o) => this == o;
    public override bool Equals(object o) => o is Vector2I v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);
    /// <summary>
    /// Any index other than 0 or 1 reads or writes Z. Godot's Vector3 indexer throws for an index
    /// outside 0 to 2.
    /// </summary>
    public float this[int i]
    {
        readonly get => i == 0 ? X : i == 1 ? Y : Z;
        set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
    }
    public readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public readonly float LengthSquared() => Dot(this);
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly Vector3 Normalized()
    {
        float l = Length();
        return l == 0 ? this : this / l;
    }
    public readonly float DistanceTo(Vector3 b) => (b - this).Length();
    public readonly float DistanceSquaredTo(Vector3 b) => (b - this).LengthSquared();
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public readonly Vector3 Lerp(Vector3 to, float w) => this + (to - this) * w;
    public readonly Vector3 Min(Vector3 b) => new(MathF.Min(X, b.X), MathF.Min(Y, b.Y), MathF.Min(Z, b.Z));
    public readonly Vector3 Max(Vector3 b) => new(MathF.Max(X, b.X), MathF.Max(Y, b.Y), MathF.Max(Z, b.Z));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => this == o;
    public override bool Equals(object o) => o is Vector3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public bool Equals(Color o) => this == o;
    public override bool Equals(object o) => o is Color c && this == c;
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
    public static Color Transparent => new(1, 1, 1, 0);
}

public struct Rect2
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
    public Vector2 End => Position + Size;
    public Vector2 GetCenter() => Position + Size * 0.5f;
    public override string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Aabb
{
    public Vector3 Position, Size;
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    public Vector3 End { get => Position + Size; set => Size = value - Position; }
    public Vector3 GetCenter() => Position + Size * 0.5f;
    public Aabb Merge(Aabb with)
    {
        var min = Position.Min(with.Position);
        return new Aabb(min, End.Max(with.End) - min);
    }
    public override string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>A 3x3 matrix stored by rows; the constructor takes the columns, as Godot's does.</summary>
public struct Basis
{
    public Vector3 Row0, Row1, Row2;
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new(column0.X, column1.X, column2.X);
        Row1 = new(column0.Y, column1.Y, column2.Y);
        Row2 = new(column0.Z, column1.Z, column2.Z);
    }
    /// <summary>The rotation by angle (radians) about the unit axis.</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        Row0 = new(t * x * x + c, t * x * y - s * z, t * x * z + s * y);
        Row1 = new(t * x * y + s * z, t * y * y + c, t * y * z - s * x);
        Row2 = new(t * x * z - s * y, t * y * z + s * x, t * z * z + c);
    }
    public Basis(Quaternion q)
    {
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        Row0 = new(1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w));
        Row1 = new(2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w));
        Row2 = new(2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y));
    }
    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));
    public Vector3 X => Column0;
    public Vector3 Y => Column1;
    public Vector3 Z => Column2;
    public Vector3 Column0 => new(Row0.X, Row1.X, Row2.X);
    public Vector3 Column1 => new(Row0.Y, Row1.Y, Row2.Y);
    public Vector3 Column2 => new(Row0.Z, Row1.Z, Row2.Z);
    /// <summary>The column lengths, all negative for a mirroring basis.</summary>
    public Vector3 Scale
    {
        get
        {
            float sign = Determinant() < 0 ? -1 : 1;
            return new Vector3(Column0.Length(), Column1.Length(), Column2.Length()) * sign;
        }
    }
    public float Determinant() =>
        Row0.X * (Row1.Y * Row2.Z - Row1.Z * Row2.Y) - Row0.Y * (Row1.X * Row2.Z - Row1.Z * Row2.X) + Row0.Z * (Row1.X * Row2.Y - Row1.Y * Row2.X);
    public Basis Transposed() => new(Row0, Row1, Row2);
    public Basis Inverse()
    {
        // Columns of the cofactor matrix, transposed, over the determinant.
        var c0 = Column0; var c1 = Column1; var c2 = Column2;
        float d = Determinant();
        return new Basis(c1.Cross(c2) / d, c2.Cross(c0) / d, c0.Cross(c1) / d).Transposed();
    }
    public Basis Orthonormalized()
    {
        var x = Column0.Normalized();
        var y = (Column1 - x * x.Dot(Column1)).Normalized();
        var z = (Column2 - x * x.Dot(Column2) - y * y.Dot(Column2)).Normalized();
        return new Basis(x, y, z);
    }
    /// <summary>Rotation in radians, in Godot's default YXZ order (Y applied last).</summary>
    public Vector3 GetEuler()
    {
        var m = Orthonormalized();
        float m12 = m.Row1.Z;
        if (m12 >= 1 - 1e-6f) return new Vector3(-MathF.PI / 2, -MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
        if (m12 <= -(1 - 1e-6f)) return new Vector3(MathF.PI / 2, MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
        return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
    }
    public static Basis FromEuler(Vector3 e) =>
        new Basis(new Vector3(0, 1, 0), e.Y) * new Basis(new Vector3(1, 0, 0), e.X) * new Basis(new Vector3(0, 0, 1), e.Z);
    public static Basis FromScale(Vector3 s) => new(new Vector3(s.X, 0, 0), new Vector3(0, s.Y, 0), new Vector3(0, 0, s.Z));
    public static Vector3 operator *(Basis b, Vector3 v) => new(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));
    public static Basis operator *(Basis a, Basis b) => new(a * b.Column0, a * b.Column1, a * b.Column2);
    public override string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Quaternion
{
    public float X, Y, Z, W;
    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    /// <summary>The rotation by angle (radians) about the unit axis.</summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle * 0.5f);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
    }
    public static Quaternion Identity => new(0, 0, 0, 1);
    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);
    public Quaternion Normalized()
    {
        float l = Length();
        return new Quaternion(X / l, Y / l, Z / l, W / l);
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
        a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    public override string ToString() => $"({X}, {Y}, {Z}, {W})";
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
    public Transform3D AffineInverse()
    {
        var inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    /// <summary>The box around the eight transformed corners.</summary>
    public static Aabb operator *(Transform3D t, Aabb box)
    {
        Vector3 min = default, max = default;
        for (int i = 0; i < 8; i++)
        {
            var c = t * (box.Position + new Vector3((i & 1) != 0 ? box.Size.X : 0, (i & 2) != 0 ? box.Size.Y : 0, (i & 4) != 0 ? box.Size.Z : 0));
            min = i == 0 ? c : min.Min(c);
            max = i == 0 ? c : max.Max(c);
        }
        return new Aabb(min, max - min);
    }
    public override string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2;
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float DegToRad(float deg) => deg * (MathF.PI / 180f);
    public static float RadToDeg(float rad) => rad * (180f / MathF.PI);
    public static float Sin(float r) => MathF.Sin(r);
    public static float Cos(float r) => MathF.Cos(r);
    public static float Sqrt(float v) => MathF.Sqrt(v);
    public static float Abs(float v) => MathF.Abs(v);
    public static float Lerp(float from, float to, float w) => from + (to - from) * w;
}
}
