// Stand-in for the Godot engine (GodotSharp): Input with its key and joypad state, the input events and their enums.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Godot
{
public enum Key : long
{
    None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308,
    Enter = 4194309, KpEnter = 4194310, Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314,
    Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321,
    Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327,
    Alt = 4194328, Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331, F1 = 4194332, F2 = 4194333,
    F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341,
    F11 = 4194342, F12 = 4194343, F13 = 4194344, F14 = 4194345, F15 = 4194346, F16 = 4194347, F17 = 4194348,
    F18 = 4194349, F19 = 4194350, F20 = 4194351, F21 = 4194352, F22 = 4194353, F23 = 4194354, F24 = 4194355,
    F25 = 4194356, F26 = 4194357, F27 = 4194358, F28 = 4194359, F29 = 4194360, F30 = 4194361, F31 = 4194362,
    F32 = 4194363, F33 = 4194364, F34 = 4194365, F35 = 4194366, KpMultiply = 4194433, KpDivide = 4194434,
    KpSubtract = 4194435, KpPeriod = 4194436, KpAdd = 4194437, Kp0 = 4194438, Kp1 = 4194439, Kp2 = 4194440,
    Kp3 = 4194441, Kp4 = 4194442, Kp5 = 4194443, Kp6 = 4194444, Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447,
    Menu = 4194370, Hyper = 4194371, Help = 4194373, Back = 4194376, Forward = 4194377, Stop = 4194378,
    Refresh = 4194379, Volumedown = 4194380, Volumemute = 4194381, Volumeup = 4194382, Mediaplay = 4194388,
    Mediastop = 4194389, Mediaprevious = 4194390, Medianext = 4194391, Mediarecord = 4194392, Homepage = 4194393,
    Favorites = 4194394, Search = 4194395, Standby = 4194396, Openurl = 4194397, Launchmail = 4194398,
    Launchmedia = 4194399, Launch0 = 4194400, Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403,
    Launch4 = 4194404, Launch5 = 4194405, Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408, Launch9 = 4194409,
    Launcha = 4194410, Launchb = 4194411, Launchc = 4194412, Launchd = 4194413, Launche = 4194414, Launchf = 4194415,
    Globe = 4194416, Keyboard = 4194417, JisEisu = 4194418, JisKana = 4194419, Unknown = 8388607, Space = 32,
    Exclam = 33, Quotedbl = 34, Numbersign = 35, Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39,
    Parenleft = 40, Parenright = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    Colon = 58, Semicolon = 59, Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65, B = 66, C = 67,
    D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79, P = 80, Q = 81,
    R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90, Bracketleft = 91, Backslash = 92,
    Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96, Braceleft = 123, Bar = 124, Braceright = 125,
    Asciitilde = 126, Yen = 165, Section = 167,
}

public enum KeyLocation : long { Unspecified = 0, Left = 1, Right = 2 }
public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9 }
public enum JoyButton : long
{
    Invalid = -1, A = 0, B = 1, X = 2, Y = 3, Back = 4, Guide = 5, Start = 6, LeftStick = 7, RightStick = 8, LeftShoulder = 9,
    RightShoulder = 10, DpadUp = 11, DpadDown = 12, DpadLeft = 13, DpadRight = 14, Misc1 = 15, Paddle1 = 16, Paddle2 = 17,
    Paddle3 = 18, Paddle4 = 19, Touchpad = 20, SdlMax = 21, Max = 128,
}
public enum JoyAxis : long { Invalid = -1, LeftX = 0, LeftY = 1, RightX = 2, RightY = 3, TriggerLeft = 4, TriggerRight = 5, SdlMax = 6, Max = 10 }

public class InputEvent : Resource
{
    public int Device { get; set; }
}
public class InputEventFromWindow : InputEvent
{
    public long WindowId { get; set; }
}
public class InputEventWithModifiers : InputEventFromWindow
{
    public bool AltPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool ShiftPressed { get; set; }
    public bool MetaPressed { get; set; }
}
public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public KeyLocation Location { get; set; }
    public bool Echo { get; set; }
}
public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}
public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}
public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}
public class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}
public class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }
}

public class InputInstance : GodotObject
{
    public delegate void JoyConnectionChangedEventHandler(long device, bool connected);
    public event JoyConnectionChangedEventHandler JoyConnectionChanged;
    internal void RaiseJoyConnectionChanged(long device, bool connected) => JoyConnectionChanged?.Invoke(device, connected);
}

/// <summary>
/// Key and joypad state as the delivered events left it. Events and joypad changes may come from any
/// thread; they wait in a queue until the main loop flushes it at the start of a frame.
/// </summary>
public static class Input
{
    public enum MouseModeEnum : long { Visible = 0, Hidden = 1, Captured = 2, Confined = 3, ConfinedHidden = 4, Max = 5 }

    private static readonly ConcurrentQueue<Action> Queue = new();
    private static readonly HashSet<Key> Keys = new(), PhysicalKeys = new();
    private static readonly SortedDictionary<int, string> Joypads = new();

    public static InputInstance Singleton { get; } = new();
    /// <summary>
    /// The mode is only stored. Setting it hides, captures or confines no cursor, as Godot's setter
    /// does.
    /// </summary>
    public static MouseModeEnum MouseMode { get; set; }

    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
    public static bool IsPhysicalKeyPressed(Key keycode) => PhysicalKeys.Contains(keycode);

    public static Collections.Array<int> GetConnectedJoypads() { lock (Joypads) return new(Joypads.Keys); }
    public static string GetJoyName(int device) { lock (Joypads) return Joypads.TryGetValue(device, out var n) ? n : ""; }
    /// <summary>Every joypad the stand-in connects has a standard mapping.</summary>
    public static bool IsJoyKnown(int device) { lock (Joypads) return Joypads.ContainsKey(device); }

    /// <summary>Queues the event; at the next flush it updates the key state and reaches every node's _Input.</summary>
    public static void ParseInputEvent(InputEvent @event) => Queue.Enqueue(() => Deliver(@event));

    /// <summary>Queues a joypad's arrival or departure, raised as JoyConnectionChanged at the next flush.</summary>
    internal static void SetJoypad(int device, bool connected, string name) => Queue.Enqueue(() =>
    {
        lock (Joypads) { if (connected) Joypads[device] = name; else Joypads.Remove(device); }
        Singleton.RaiseJoyConnectionChanged(device, connected);
    });

    /// <summary>Queues any work for the main thread, in order with the events.</summary>
    internal static void Post(Action work) => Queue.Enqueue(work);

    /// <summary>Runs what the queue holds, in order, on the calling (main) thread.</summary>
    public static void FlushBufferedEvents()
    {
        while (Queue.TryDequeue(out var a)) a();
    }

    private static void Deliver(InputEvent e)
    {
        if (e is InputEventKey k)
        {
            if (k.Pressed) { Keys.Add(k.Keycode); PhysicalKeys.Add(k.PhysicalKeycode); }
            else { Keys.Remove(k.Keycode); PhysicalKeys.Remove(k.PhysicalKeycode); }
        }
        // Only key events change the held-key state. In Godot an event goes on after _Input to GUI
        // controls, _ShortcutInput, _UnhandledKeyInput and _UnhandledInput, and any node can mark
        // it handled and stop it; here it reaches only _Input, on every node, and nothing stops
        // it.
        if (Engine.MainLoop is SceneTree tree) tree.PushInput(e);
    }
}
}
