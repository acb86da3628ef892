// Stand-in for the Godot engine (GodotSharp): materials. Their settings are stored and nothing is drawn.
namespace Godot
{
public class Material : Resource { }

public class BaseMaterial3D : Material
{
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2 }
    public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum DepthDrawModeEnum : long { OpaqueOnly = 0, Always = 1, Disabled = 2 }

    public Color AlbedoColor { get; set; } = Colors.White;
    public Texture2D AlbedoTexture { get; set; }
    public float Roughness { get; set; } = 1f;
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public CullModeEnum CullMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public bool BillboardKeepScale { get; set; }
    public DepthDrawModeEnum DepthDrawMode { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public bool DisableFog { get; set; }
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = Colors.Black;
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public Texture2D EmissionTexture { get; set; }
    public bool NormalEnabled { get; set; }
    public Texture2D NormalTexture { get; set; }
    public bool Uv1Triplanar { get; set; }
    public bool Uv1WorldTriplanar { get; set; }
    public Vector3 Uv1Scale { get; set; } = Vector3.One;
}

public class StandardMaterial3D : BaseMaterial3D { }

public class ProceduralSkyMaterial : Material
{
    public Color SkyTopColor { get; set; } = new(0.385f, 0.454f, 0.55f);
    /// <summary>
    /// This colour and the two ground colours start all zero in this stub, unlike Godot, whose
    /// defaults are greys and a brown.
    /// </summary>
    public Color SkyHorizonColor { get; set; }
    public Color GroundBottomColor { get; set; }
    public Color GroundHorizonColor { get; set; }
    /// <summary>
    /// SkyCurve, GroundCurve and SunAngleMax start at 0 in this stub, while Godot defaults them to
    /// 0.15, 0.02 and 30 degrees.
    /// </summary>
    public float SkyCurve { get; set; }
    public float GroundCurve { get; set; }
    public float SunAngleMax { get; set; }
    public float EnergyMultiplier { get; set; } = 1f;
}
}
