// Stand-in for the Godot engine (GodotSharp): the 3D nodes that show things (mesh instances, lights, cameras).
// Their settings are stored and nothing is drawn; bounds, the current camera and projections are worked out.
using System;
using System.Collections.Generic;

namespace Godot
{
public class VisualInstance3D : Node3D
{
    /// <summary>The bounds of what the node shows, in its own space.</summary>
    public virtual Aabb GetAabb() => default;
}

public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }

    public Material MaterialOverride { get; set; }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public float VisibilityRangeEnd { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
    // Replaced on each write, so a Duplicate of the node keeps overrides of its own.
    private Material[] _overrides = [];

    public Mesh Mesh { get; set; }
    public NodePath Skeleton { get; set; } = new("..");
    public Skin Skin { get; set; }

    public override Aabb GetAabb() => Mesh?.GetAabb() ?? default;

    public Material GetSurfaceOverrideMaterial(int surface) => surface < _overrides.Length ? _overrides[surface] : null;

    public void SetSurfaceOverrideMaterial(int surface, Material material)
    {
        var a = new Material[Math.Max(_overrides.Length, surface + 1)];
        _overrides.CopyTo(a, 0);
        a[surface] = material;
        _overrides = a;
    }
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5f;
    public float OmniAttenuation { get; set; } = 1f;
}

public class SpotLight3D : Light3D
{
    public float SpotRange { get; set; } = 5f;
    public float SpotAngle { get; set; } = 45f;
}

public class DirectionalLight3D : Light3D { }

public class Camera3D : Node3D
{
    private bool _current;

    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    /// <summary>Whether its viewport looks through it. Making one current clears the others of the same viewport.</summary>
    public bool Current
    {
        get => _current;
        set
        {
            if (value && GetViewport() is Viewport vp)
                foreach (var c in In(vp)) c._current = false;
            _current = value;
        }
    }

    public void MakeCurrent() => Current = true;

    /// <summary>The first camera to enter a viewport without a current one becomes current.</summary>
    public override void _EnterTree()
    {
        if (GetViewport() is Viewport vp && !In(vp).Exists(c => c._current)) _current = true;
    }

    /// <summary>The cameras under the viewport, leaving out those of viewports inside it.</summary>
    internal static List<Camera3D> In(Node n, List<Camera3D> into = null)
    {
        into ??= new List<Camera3D>();
        foreach (var c in n.GetChildren())
        {
            if (c is Camera3D cam) into.Add(cam);
            if (c is not Viewport) In(c, into);
        }
        return into;
    }

    /// <summary>The point's place in the viewport, in pixels from the top left, through a perspective of
    /// vertical angle Fov.</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var p = GlobalTransform.AffineInverse() * worldPoint;
        var size = GetViewport().GetVisibleRect().Size;
        float f = 1f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f);
        float x = p.X / -p.Z * f * size.Y / size.X, y = p.Y / -p.Z * f;
        return new Vector2((x + 1f) * 0.5f * size.X, (1f - y) * 0.5f * size.Y);
    }
}

public class CameraAttributes : Resource { }

public class CameraAttributesPractical : CameraAttributes
{
    public bool DofBlurFarEnabled { get; set; }
    public bool DofBlurNearEnabled { get; set; }
    public float DofBlurFarDistance { get; set; } = 10f;
    public float DofBlurNearDistance { get; set; } = 2f;
    public float DofBlurFarTransition { get; set; } = 5f;
    public float DofBlurNearTransition { get; set; } = 1f;
    public float DofBlurAmount { get; set; } = 0.1f;
}
}
