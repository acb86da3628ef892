// Stand-in for the Godot engine (GodotSharp): objects, the node tree, Node3D transforms, viewports and the scene tree.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Miririx")]

namespace Godot
{
public enum Error : long
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6,
    FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12,
    FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18,
    CantOpen = 19, CantCreate = 20, QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25,
    CantResolve = 26, ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
    AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35, CompilationFailed = 36,
    MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40, InvalidDeclaration = 41, DuplicateSymbol = 42,
    ParseError = 43, Busy = 44, Skip = 45, Help = 46, Bug = 47, PrinterOnFire = 48,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public string Path { get; }
    public ScriptPathAttribute(string path) { Path = path; }
}

public class GodotObject : IDisposable
{
    private static ulong _nextId = 1;
    private ulong _id = System.Threading.Interlocked.Increment(ref _nextId);
    private Dictionary<string, Variant> _meta;
    private Dictionary<string, List<SignalAwaiter>> _waiting;
    internal bool Freed;

    /// <summary>Makes a member-wise copy its own object: a new id, its own metadata, no waiting awaiters.</summary>
    private protected void OwnIdentity()
    {
        _id = System.Threading.Interlocked.Increment(ref _nextId);
        if (_meta != null) _meta = new(_meta);
        _waiting = null;
        Freed = false;
    }

    public virtual void _Notification(int what) { }
    /// <summary>Sends a notification to this object's _Notification.</summary>
    public void Notification(int what, bool reversed = false) => _Notification(what);
    /// <summary>Runs an engine callback; as in Godot, an exception it throws is printed and the engine goes on.</summary>
    internal static void Guard(Action callback)
    {
        try { callback(); }
        catch (Exception e) { GD.PrintErr("ERROR: " + e); }
    }

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;
    public ulong GetInstanceId() => _id;
    /// <summary>
    /// This only marks the object as freed, and its members stay usable. Godot deletes the native
    /// object, so later calls on it fail.
    /// </summary>
    public virtual void Free() { Freed = true; }
    /// <summary>
    /// Does nothing here. In Godot, Dispose drops the managed wrapper's hold on the native object.
    /// </summary>
    public void Dispose() { }

    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);
    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;

    /// <summary>An awaitable that completes the next time source emits the signal.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var a = new SignalAwaiter();
        lock (source) ((source._waiting ??= new()).TryGetValue(signal, out var l) ? l : source._waiting[signal] = new()).Add(a);
        return a;
    }

    /// <summary>Completes every awaiter waiting for this signal, with the given arguments.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        List<SignalAwaiter> list;
        lock (this)
        {
            if (_waiting == null || !_waiting.Remove(signal, out list)) return Error.Ok;
        }
        foreach (var a in list) a.Complete(args);
        return Error.Ok;
    }
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    private Action _continuation;
    private Variant[] _result;
    public bool IsCompleted { get; private set; }
    public Variant[] GetResult() => _result;
    public IAwaiter<Variant[]> GetAwaiter() => this;
    public void OnCompleted(Action continuation)
    {
        bool now;
        lock (this)
        {
            now = IsCompleted;
            if (!now) _continuation = continuation;
        }
        if (now) continuation();
    }
    internal void Complete(Variant[] args)
    {
        Action c;
        lock (this)
        {
            _result = args;
            IsCompleted = true;
            c = _continuation;
        }
        c?.Invoke();
    }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
    public string ResourceName { get; set; } = "";
    public string ResourcePath { get; set; } = "";
    /// <summary>A shallow copy; the stand-in copies sub-resources by reference either way.</summary>
    public virtual Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.OwnIdentity();
        return copy;
    }
}

public partial class Node : GodotObject
{
    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationReady = 13;
    public const long NotificationProcess = 17;
    public const long NotificationWMMouseEnter = 1002;
    public const long NotificationWMMouseExit = 1003;
    public const long NotificationWMWindowFocusIn = 1004;
    public const long NotificationWMWindowFocusOut = 1005;
    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationWMSizeChanged = 1008;
    public const long NotificationApplicationFocusIn = 2016;
    public const long NotificationApplicationFocusOut = 2017;

    public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }
    public enum DuplicateFlags : long { Signals = 1, Groups = 2, Scripts = 4, UseInstantiation = 8 }

    private List<Node> _children = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _readied;
    internal bool QueuedForDeletion;
    internal bool RedrawQueued;

    public StringName Name { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
    public Node Owner { get; set; }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Node GetParent() => _parent;
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    /// <summary>The nearest Viewport at or above this node.</summary>
    public Viewport GetViewport()
    {
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null;
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // Throws here, where Godot prints an error and leaves the node with its current parent.
        if (node._parent != null) throw new InvalidOperationException($"{node.Name} already has a parent");
        if (node.Name == null || node.Name.ToString() == "") node.Name = "@" + node.GetType().Name + "@" + node.GetInstanceId();
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.PropagateEnter(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) return;
        if (_tree != null) node.PropagateExit();
        _children.Remove(node);
        node._parent = null;
    }

    /// <summary>Frees the node and its subtree at the end of the current frame.</summary>
    public void QueueFree()
    {
        if (QueuedForDeletion || Freed) return;
        QueuedForDeletion = true;
        SceneTree.DeleteQueue.Add(this);
    }

    public bool IsQueuedForDeletion() => QueuedForDeletion;

    public override void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        foreach (var c in _children.ToArray()) { c._parent = null; c.Free(); }
        _children.Clear();
        base.Free();
    }

    /// <summary>A copy of the node with the same class, properties and a copy of every child.</summary>
    public Node Duplicate(int flags = 15)
    {
        // MemberwiseClone copies every field, private ones and Owner included, and the flags are
        // ignored. Godot copies only stored properties, and only the signals, groups and scripts
        // that the flags select.
        var copy = (Node)MemberwiseClone();
        copy.OwnIdentity();
        copy.ResetCopy();
        foreach (var c in _children) copy.AddChild(c.Duplicate(flags));
        return copy;
    }

    private void ResetCopy()
    {
        _children = new List<Node>();
        _parent = null; _tree = null; _readied = false; QueuedForDeletion = false;
    }

    private void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        RedrawQueued = this is CanvasItem;
        Guard(_EnterTree);
        Guard(() => _Notification((int)NotificationEnterTree));
        foreach (var c in _children.ToArray()) c.PropagateEnter(tree);
    }

    private void PropagateReady()
    {
        foreach (var c in _children.ToArray()) if (c._parent == this) c.PropagateReady();
        if (_readied || _tree == null) return;
        _readied = true;
        Guard(_Ready);
        Guard(() => _Notification((int)NotificationReady));
    }

    private void PropagateExit()
    {
        foreach (var c in _children.ToArray()) c.PropagateExit();
        Guard(_ExitTree);
        Guard(() => _Notification((int)NotificationExitTree));
        _tree = null;
    }

    /// <summary>This node and its subtree in tree order (parents before children).</summary>
    internal void Collect(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children) c.Collect(into);
    }

    internal void MakeRootOf(SceneTree tree)
    {
        PropagateEnter(tree);
        PropagateReady();
    }
}

public partial class Node3D : Node
{
    // The local transform is kept whole; position, rotation and scale are read from it and written into it.
    private Transform3D _local = Transform3D.Identity;

    public bool Visible { get; set; } = true;

    public Transform3D Transform { get => _local; set => _local = value; }
    public Vector3 Position { get => _local.Origin; set => _local.Origin = value; }
    public Vector3 Scale
    {
        get => _local.Basis.Scale;
        set => _local.Basis = Basis.FromEuler(Rotation) * Basis.FromScale(value);
    }
    /// <summary>Euler angles in radians, YXZ order.</summary>
    public Vector3 Rotation
    {
        get => _local.Basis.GetEuler();
        set => _local.Basis = Basis.FromEuler(value) * Basis.FromScale(Scale);
    }
    public Vector3 RotationDegrees
    {
        get { var r = Rotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => Rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }
    public Basis Basis { get => _local.Basis; set => _local.Basis = value; }

    /// <summary>The local transform composed with those of the Node3D parents above it.</summary>
    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D p ? p.GlobalTransform * _local : _local;
        set => _local = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }
    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
    }

    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent())
            if (n is Node3D d && !d.Visible) return false;
        return true;
    }
}

public partial class Viewport : Node
{
    public enum Scaling3DModeEnum : long { Bilinear = 0, Fsr = 1, Fsr2 = 2, Metalfx = 3, MetalfxTemporal = 4, Max = 5 }

    private readonly Rid _rid = Rid.Make();
    private ViewportTexture _texture;
    /// <summary>
    /// Every viewport starts at a fixed 1920x1080 rather than the window's real size, which Godot
    /// would report.
    /// </summary>
    internal Vector2I ViewSize = new(1920, 1080);

    public Scaling3DModeEnum Scaling3DMode { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public bool Disable3D { get; set; }
    public bool TransparentBg { get; set; }
    public bool HandleInputLocally { get; set; } = true;
    public World3D World3D { get; set; }

    /// <summary>The current camera among this viewport's own cameras (not those of viewports inside it).</summary>
    public Camera3D GetCamera3D() => Camera3D.In(this).Find(c => c.Current);

    public Rid GetViewportRid() => _rid;
    public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewSize);
    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);
}

public partial class Window : Viewport { }

public class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    /// <summary>Nodes whose QueueFree waits for the end of the frame.</summary>
    internal static readonly List<Node> DeleteQueue = new();
    /// <summary>Set by Quit: the host stops running frames and exits with ExitCode.</summary>
    internal bool QuitRequested;
    internal int ExitCode;

    public Window Root { get; }
    public bool AutoAcceptQuit { get; set; } = true;

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Engine.MainLoop = this;
    }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    private readonly System.Diagnostics.Stopwatch _fpsClock = System.Diagnostics.Stopwatch.StartNew();
    private int _fpsFrames;

    private List<Node> Nodes()
    {
        var list = new List<Node>();
        Root.Collect(list);
        return list;
    }

    /// <summary>
    /// One frame: queued input and joypad changes, _Process on every node in tree order, _Draw on every
    /// visible CanvasItem whose redraw was queued, the frees queued this frame, then FramePostDraw.
    /// </summary>
    internal void Frame(double delta)
    {
        Input.FlushBufferedEvents();
        // Only a node's own Disabled mode skips it. In Godot, Disabled is also inherited from
        // ancestors and pausing is honoured. _PhysicsProcess is not called in this frame, unlike
        // Godot's fixed-rate physics step.
        foreach (var n in Nodes())
            if (n.IsInsideTree() && !n.Freed && n.ProcessMode != Node.ProcessModeEnum.Disabled) Guard(() => n._Process(delta));
        foreach (var n in Nodes())
            if (n is CanvasItem c && c.RedrawQueued && c.IsInsideTree() && c.IsVisibleInTree())
            {
                c.RedrawQueued = false;
                Guard(c._Draw);
            }
        while (DeleteQueue.Count > 0)
        {
            var batch = DeleteQueue.ToArray();
            DeleteQueue.Clear();
            foreach (var n in batch) Guard(n.Free);
        }
        RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
        _fpsFrames++;
        if (_fpsClock.ElapsedMilliseconds >= 1000)
        {
            Engine.FramesPerSecond = _fpsFrames * 1000.0 / _fpsClock.ElapsedMilliseconds;
            _fpsFrames = 0;
            _fpsClock.Restart();
        }
    }

    /// <summary>An input event reaches _Input on every node, deepest and last first, as in Godot.</summary>
    internal void PushInput(InputEvent e)
    {
        var list = Nodes();
        for (int i = list.Count - 1; i >= 0; i--)
            if (list[i].IsInsideTree() && !list[i].Freed) { var n = list[i]; Guard(() => n._Input(e)); }
    }

    /// <summary>A notification sent to every node in the tree, in tree order.</summary>
    internal void Notify(int what)
    {
        foreach (var n in Nodes()) if (n.IsInsideTree()) Guard(() => n._Notification(what));
    }
}

public class StringName
{
    private readonly string _s;
    public StringName() { _s = ""; }
    public StringName(string name) { _s = name ?? ""; }
    public bool IsEmpty => _s.Length == 0;
    public static implicit operator StringName(string s) => s == null ? null : new StringName(s);
    public static implicit operator string(StringName n) => n?._s;
    public static bool operator ==(StringName a, StringName b) => a is null ? b is null : b is not null && a._s == b._s;
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public override bool Equals(object o) => o is StringName n && n._s == _s;
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

public class NodePath
{
    private readonly string _s;
    public NodePath() { _s = ""; }
    public NodePath(string path) { _s = path ?? ""; }
    public bool IsEmpty => _s.Length == 0;
    public static implicit operator NodePath(string s) => s == null ? null : new NodePath(s);
    public static implicit operator string(NodePath p) => p?._s;
    public override bool Equals(object o) => o is NodePath p && p._s == _s;
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

public readonly struct Rid
{
    private static long _next;
    public ulong Id { get; }
    public Rid(ulong id) { Id = id; }
    internal static Rid Make() => new((ulong)System.Threading.Interlocked.Increment(ref _next));
    public bool IsValid => Id != 0;
    public override string ToString() => $"RID({Id})";
}
}
