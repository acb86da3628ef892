/*
 * Declares Unity's engine enums under Unity's names, grouped by subsystem. Members given explicit
 * numbers keep them exactly, because input mapping or stored values read those numbers. Members
 * without numbers count up from the one before in declaration order, so inserting or reordering
 * such a member changes the values after it. The Flags enums combine by bitwise OR.
 */
using System;

namespace UnityEngine
{
    // ==================== Enums =====================================================================
    // Unity's names and, where code or saved files depend on them, Unity's numbers.

    // Unity's numbering: Input reads mouse buttons as 323 + b and maps contiguous ranges (A..Z,
    // Alpha0..9, Keypad0..9, F1..F15); the pad map names keys as here.
    public enum KeyCode
    {
        /// <summary>
        /// None is 0, so an unset KeyCode field reads as None.
        /// </summary>
        None = 0,
        /// <summary>
        /// These printable and control keys use their ASCII codes: Backspace 8, Return 13, Space
        /// 32.
        /// </summary>
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        /// <summary>
        /// Alpha0..Alpha9 run from 48 to 57, the ASCII digit codes, in one unbroken range that
        /// Input relies on.
        /// </summary>
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        /// <summary>
        /// A..Z run from 97 to 122, the lower-case ASCII letter codes, not the upper-case 65 to 90.
        /// </summary>
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        /// <summary>
        /// Keypad0..Keypad9 run from 256 to 265.
        /// </summary>
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        /// <summary>
        /// F1..F15 run from 282 to 296.
        /// </summary>
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        /// <summary>
        /// Command and Apple share a value, so ToString on 309 or 310 may give either name.
        /// </summary>
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        /// <summary>
        /// Mouse0..Mouse6 run from 323 to 329, so mouse button b maps to 323 + b, as Input reads
        /// it.
        /// </summary>
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        /// <summary>
        /// JoystickButton0..19 run from 330 to 349.
        /// </summary>
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Each single flag is its own bit. DontSave is 52 = 4 + 16 + 32, and HideAndDontSave is
        /// 61, which adds HideInHierarchy (1) and NotEditable (8).
        /// </summary>
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum RuntimePlatform { WindowsPlayer = 2, WindowsEditor = 7 }
    public enum SystemLanguage { English = 10 }

    // ---- physics ----
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    /// <summary>
    /// The flags can be set together: touching on the sides and below at once gives 5.
    /// </summary>
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    /// <summary>
    /// FreezeRotation is bits 16, 32 and 64, and FreezeAll adds bits 2, 4 and 8, so
    /// HasFlag(FreezeRotation) is true on FreezeAll.
    /// </summary>
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // ---- lights, camera, fog, textures ----
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    /// <summary>
    /// Color and SolidColor are the same value, 2. This enum has no member at 0, so
    /// default(CameraClearFlags) has no name.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    /// <summary>
    /// Starts at 1, so an unset FogMode is 0 and matches no member.
    /// </summary>
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    /// <summary>
    /// The numbers have gaps, so a cast from an unlisted int gives a value with no name.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CursorLockMode { None, Locked, Confined }

    // ---- particles ----
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    /// <summary>
    /// The shape numbers skip 1, 3, 6, 7 and 9, so only the listed values name a shape.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, ConeVolume = 8, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    // ---- GUI text ----
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    /// <summary>
    /// 6, 9, 10 and 11 are unnamed, and Used is 12.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    // ---- audio ----
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    /// <summary>
    /// Starts at Mono = 1, so default(AudioSpeakerMode) is 0, which has no name.
    /// </summary>
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    /// <summary>
    /// These count from Off = 0 up to User = 27 with no explicit numbers, so the order fixes each
    /// preset's value.
    /// </summary>
    public enum AudioReverbPreset
    {
        Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena,
        Hangar, CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain,
        ParkingLot, SewerPipe, Underwater, Drugged, Dizzy, Psychotic, User,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    /// <summary>
    /// Flat is 3 and 2 has no name, so the numbers are not a plain count.
    /// </summary>
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
