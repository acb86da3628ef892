// Stand-in for the Godot engine (GodotSharp): the 3D world's environment, sky and sub-viewports. Their settings
// are stored and nothing is drawn.
namespace Godot
{
public class Environment : Resource
{
    public enum BGMode : long { ClearColor = 0, Color = 1, Sky = 2, Canvas = 3, Keep = 4, CameraFeed = 5 }
    public enum AmbientSource : long { Bg = 0, Disabled = 1, Color = 2, Sky = 3 }
    public enum ToneMapper : long { Linear = 0, Reinhardt = 1, Filmic = 2, Aces = 3, Agx = 4 }
    public enum FogModeEnum : long { Exponential = 0, Depth = 1 }
    public enum GlowBlendModeEnum : long { Additive = 0, Screen = 1, Softlight = 2, Replace = 3, Mix = 4 }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; }
    public Sky Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; }
    public float AmbientLightEnergy { get; set; } = 1f;
    public ToneMapper TonemapMode { get; set; }
    public bool GlowEnabled { get; set; }
    /// <summary>
    /// Defaults to Additive in this stub, while Godot 4 defaults the glow blend mode to Softlight.
    /// </summary>
    public GlowBlendModeEnum GlowBlendMode { get; set; }
    public float GlowHdrThreshold { get; set; } = 1f;
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentBrightness { get; set; } = 1f;
    public float AdjustmentContrast { get; set; } = 1f;
    public float AdjustmentSaturation { get; set; } = 1f;
    public bool FogEnabled { get; set; }
    public FogModeEnum FogMode { get; set; }
    /// <summary>
    /// Starts as the all-zero colour in this stub, while Godot's default fog light colour is a
    /// light grey-blue.
    /// </summary>
    public Color FogLightColor { get; set; }
    public float FogLightEnergy { get; set; } = 1f;
    public float FogSunScatter { get; set; }
    public float FogDensity { get; set; } = 0.01f;
    public float FogAerialPerspective { get; set; }
    public float FogSkyAffect { get; set; } = 1f;
    public float FogDepthBegin { get; set; } = 10f;
    public float FogDepthEnd { get; set; } = 100f;
    public float FogDepthCurve { get; set; } = 1f;
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
    public CameraAttributes CameraAttributes { get; set; }
}

public class Sky : Resource
{
    public enum RadianceSizeEnum : long { Size32 = 0, Size64 = 1, Size128 = 2, Size256 = 3, Size512 = 4, Size1024 = 5, Size2048 = 6 }

    public Material SkyMaterial { get; set; }
    public RadianceSizeEnum RadianceSize { get; set; } = RadianceSizeEnum.Size256;
}

public class World3D : Resource { }

/// <summary>A viewport of its own size, drawn into a texture.</summary>
public class SubViewport : Viewport
{
    public enum UpdateMode : long { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }

    public SubViewport() { ViewSize = new Vector2I(512, 512); }

    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
    public Vector2I Size { get => ViewSize; set => ViewSize = value; }
}
}
