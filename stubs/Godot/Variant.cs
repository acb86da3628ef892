// Stand-in for the Godot engine (GodotSharp): Variant and the Godot.Collections containers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Godot
{
/// <summary>A boxed value with its Godot type.</summary>
public readonly struct Variant : IEquatable<Variant>
{
    public enum Type : long
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8, Vector3 = 9,
        Vector3I = 10, Transform2D = 11, Vector4 = 12, Vector4I = 13, Plane = 14, Quaternion = 15, Aabb = 16, Basis = 17,
        Transform3D = 18, Projection = 19, Color = 20, StringName = 21, NodePath = 22, Rid = 23, Object = 24, Callable = 25,
        Signal = 26, Dictionary = 27, Array = 28, PackedByteArray = 29, PackedInt32Array = 30, PackedInt64Array = 31,
        PackedFloat32Array = 32, PackedFloat64Array = 33, PackedStringArray = 34, PackedVector2Array = 35,
        PackedVector3Array = 36, PackedColorArray = 37, PackedVector4Array = 38, Max = 39,
    }

    private readonly object _o;
    public Type VariantType { get; }
    public object Obj => _o;

    private Variant(object o, Type t) { _o = o; VariantType = o == null ? Type.Nil : t; }

    public static implicit operator Variant(bool v) => new(v, Type.Bool);
    public static implicit operator Variant(int v) => new((long)v, Type.Int);
    public static implicit operator Variant(long v) => new(v, Type.Int);
    public static implicit operator Variant(float v) => new((double)v, Type.Float);
    public static implicit operator Variant(double v) => new(v, Type.Float);
    public static implicit operator Variant(string v) => new(v, Type.String);
    public static implicit operator Variant(Vector2 v) => new(v, Type.Vector2);
    public static implicit operator Variant(Vector3 v) => new(v, Type.Vector3);
    public static implicit operator Variant(Color v) => new(v, Type.Color);
    public static implicit operator Variant(Transform3D v) => new(v, Type.Transform3D);
    public static implicit operator Variant(StringName v) => new(v, Type.StringName);
    public static implicit operator Variant(NodePath v) => new(v, Type.NodePath);
    public static implicit operator Variant(GodotObject v) => new(v, Type.Object);
    public static implicit operator Variant(Collections.Array v) => new(v, Type.Array);
    public static implicit operator Variant(Collections.Dictionary v) => new(v, Type.Dictionary);
    public static implicit operator Variant(byte[] v) => new(v, Type.PackedByteArray);
    public static implicit operator Variant(int[] v) => new(v, Type.PackedInt32Array);
    public static implicit operator Variant(float[] v) => new(v, Type.PackedFloat32Array);
    public static implicit operator Variant(string[] v) => new(v, Type.PackedStringArray);
    public static implicit operator Variant(Vector2[] v) => new(v, Type.PackedVector2Array);
    public static implicit operator Variant(Vector3[] v) => new(v, Type.PackedVector3Array);
    public static implicit operator Variant(Color[] v) => new(v, Type.PackedColorArray);

    /// <summary>
    /// Any value that is not a bool gives false here, where Godot converts it, so an int or float
    /// that is not zero gives true.
    /// </summary>
    public bool AsBool() => _o is bool b && b;
    /// <summary>
    /// Convert.ToInt32 rounds a float to the nearest integer, so 2.7 gives 3 and 2.5 gives 2, where
    /// Godot truncates and 2.7 gives 2. It also throws InvalidCastException for a vector, array or
    /// object, where Godot gives 0 for a value it cannot convert.
    /// </summary>
    public int AsInt32() => Convert.ToInt32(_o ?? 0);
    /// <summary>
    /// Rounds floats and throws on vectors, arrays and objects in the same way as AsInt32.
    /// </summary>
    public long AsInt64() => Convert.ToInt64(_o ?? 0);
    public float AsSingle() => Convert.ToSingle(_o ?? 0);
    public double AsDouble() => Convert.ToDouble(_o ?? 0);
    public string AsString() => ToString();
    public StringName AsStringName() => _o as StringName ?? new StringName(ToString());
    public Vector2 AsVector2() => _o is Vector2 v ? v : default;
    public Vector3 AsVector3() => _o is Vector3 v ? v : default;
    public Color AsColor() => _o is Color v ? v : default;
    public Transform3D AsTransform3D() => _o is Transform3D v ? v : Transform3D.Identity;
    public GodotObject AsGodotObject() => _o as GodotObject;
    public Collections.Array AsGodotArray() => _o as Collections.Array;
    public Collections.Dictionary AsGodotDictionary() => _o as Collections.Dictionary;
    public byte[] AsByteArray() => _o as byte[];
    public int[] AsInt32Array() => _o as int[];
    public float[] AsFloat32Array() => _o as float[];
    public string[] AsStringArray() => _o as string[];
    public Vector2[] AsVector2Array() => _o as Vector2[];
    public Vector3[] AsVector3Array() => _o as Vector3[];
    public Color[] AsColorArray() => _o as Color[];

    public bool Equals(Variant o) => Equals(_o, o._o);
    public override bool Equals(object o) => o is Variant v && Equals(v);
    public override int GetHashCode() => _o?.GetHashCode() ?? 0;
    public override string ToString() => _o switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => _o.ToString(),
    };
}
}

namespace Godot.Collections
{
/// <summary>Godot's untyped array of Variants.</summary>
public sealed class Array : IList<Variant>
{
    private readonly List<Variant> _items = new();
    public Array() { }
    public Array(IEnumerable<Variant> items) { _items.AddRange(items); }
    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    /// <summary>Grows with Nil entries or shrinks to the size.</summary>
    public Error Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }
    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int index) => _items.CopyTo(array, index);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Godot's typed array.</summary>
public sealed class Array<T> : IList<T>
{
    private readonly List<T> _items;
    public Array() { _items = new List<T>(); }
    public Array(IEnumerable<T> items) { _items = new List<T>(items); }
    public Array(T[] items) { _items = new List<T>(items); }
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int index) => _items.CopyTo(array, index);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Godot's untyped dictionary of Variants.</summary>
public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    private readonly Dictionary<Variant, Variant> _items = new();
    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
    public int Count => _items.Count;
    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public bool Remove(Variant key) => _items.Remove(key);
    public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
}
