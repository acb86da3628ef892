// Stand-in for the Godot engine (GodotSharp): CPU particles with their curve and gradient. Their settings are
// stored; nothing is simulated or drawn.
using System.Collections.Generic;

namespace Godot
{
public class CpuParticles3D : GeometryInstance3D
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6 }

    public bool Emitting { get; set; } = true;
    public bool OneShot { get; set; }
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1;
    public double LifetimeRandomness { get; set; }
    public double SpeedScale { get; set; } = 1;
    public bool LocalCoords { get; set; }
    public Mesh Mesh { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
    public Vector3 EmissionRingAxis { get; set; } = Vector3.Back;
    public float EmissionRingRadius { get; set; } = 1f;
    public float EmissionRingInnerRadius { get; set; }
    public float EmissionRingHeight { get; set; } = 1f;
    public Vector3 Direction { get; set; } = Vector3.Right;
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public Curve ScaleAmountCurve { get; set; }
    public Color Color { get; set; } = Colors.White;
    public Gradient ColorRamp { get; set; }

    /// <summary>Starts the emission over.</summary>
    public void Restart() => Emitting = true;
}

public class Curve : Resource
{
    public enum TangentMode : long { Free = 0, Linear = 1 }

    private readonly List<Vector2> _points = new();

    public float MaxValue { get; set; } = 1f;

    /// <summary>Puts the point in order of x and gives its index; tangents are not kept.</summary>
    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0,
        TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        // The tangents and tangent modes are dropped in this stub, unlike Godot, which stores them
        // with the point.
        int i = _points.FindIndex(p => p.X > position.X);
        if (i < 0) i = _points.Count;
        _points.Insert(i, position);
        return i;
    }
}

public class Gradient : Resource
{
    /// <summary>
    /// Both arrays start null in this stub, while a new Godot Gradient holds two points, black at 0
    /// and white at 1.
    /// </summary>
    public float[] Offsets { get; set; }
    public Color[] Colors { get; set; }
}
}
