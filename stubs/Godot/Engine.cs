// Stand-in for the Godot engine (GodotSharp): the engine singletons (Engine, OS, ProjectSettings, GD,
// DisplayServer, RenderingServer) and resource loading and saving.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
public static class Engine
{
    internal static MainLoop MainLoop;
    /// <summary>Frames counted over the last whole second, set by the host.</summary>
    internal static double FramesPerSecond;
    public static int MaxFps { get; set; }
    public static MainLoop GetMainLoop() => MainLoop;
    public static double GetFramesPerSecond() => FramesPerSecond;
    public static Collections.Dictionary GetVersionInfo() => new()
    {
        { "major", 4 }, { "minor", 4 }, { "patch", 1 }, { "status", "stable" }, { "build", "stand-in" },
        { "string", "4.4.1.stable.stand-in" },
    };
}

public static class OS
{
    /// <summary>The start program's own file, also when it runs as "dotnet Miririx.dll".</summary>
    public static string GetExecutablePath() =>
        Path.Combine(AppContext.BaseDirectory, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Miririx");
    /// <summary>No desktop here to open anything with; the request is logged.</summary>
    public static Error ShellOpen(string uri)
    {
        GD.Print("[OS] open " + uri);
        return Error.Ok;
    }
}

public static class ProjectSettings
{
    private static readonly string ResDir = WithSlash(System.Environment.CurrentDirectory);
    private static readonly string UserDir = WithSlash(Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create),
        "godot", "app_userdata", "Pathway To Miririx"));
    private static string WithSlash(string d) => d.EndsWith('/') ? d : d + "/";

    /// <summary>res:// is the working directory at start, user:// the per-user data folder.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return ResDir + path.Substring(6);
        if (path.StartsWith("user://")) return UserDir + path.Substring(7);
        return path;
    }
}

public static class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
}

public static class DisplayServer
{
    public static string GetName() => "headless";
}

public class RenderingServerInstance : GodotObject { }

/// <summary>Stores what is asked of it and draws nothing.</summary>
public static class RenderingServer
{
    public static class SignalName
    {
        public static StringName FramePreDraw { get; } = "frame_pre_draw";
        public static StringName FramePostDraw { get; } = "frame_post_draw";
    }

    private sealed class CanvasItem { public Rid Parent; public bool Visible = true; }
    private static readonly Dictionary<Rid, CanvasItem> Items = new();

    public static RenderingServerInstance Singleton { get; } = new();
    public static bool RenderLoopEnabled { get; set; } = true;

    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;

    public static Rid CanvasItemCreate()
    {
        var rid = Rid.Make();
        Items[rid] = new CanvasItem();
        return rid;
    }
    public static void CanvasItemSetParent(Rid item, Rid parent) { if (Items.TryGetValue(item, out var c)) c.Parent = parent; }
    public static void CanvasItemSetVisible(Rid item, bool visible) { if (Items.TryGetValue(item, out var c)) c.Visible = visible; }
    public static void CanvasItemClear(Rid item) { }
    public static void CanvasItemAddRect(Rid item, Rect2 rect, Color color, bool antialiased = false) { }
    public static void FreeRid(Rid rid) => Items.Remove(rid);
    public static void ForceDraw(bool swapBuffers = true, double frameStep = 0) { }
}

public static class ResourceLoader
{
    public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

    /// <summary>The stand-in reads no Godot resource files: null, as for a file Godot cannot load.</summary>
    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) => null;
}

public static class ResourceSaver
{
    [Flags]
    public enum SaverFlags : long
    {
        None = 0, RelativePaths = 1, BundleResources = 2, ChangePath = 4, OmitEditorProperties = 8,
        SaveBigEndian = 16, Compress = 32, ReplaceSubresourcePaths = 64,
    }

    /// <summary>The stand-in writes no Godot resource files, and says so.</summary>
    public static Error Save(Resource resource, string path = "", SaverFlags flags = SaverFlags.None) => Error.Unavailable;
}
}
