// The start program: a stand-in for the Godot engine's own executable. It does what the engine does for this
// game and no more: it makes the scene tree and its root window, adds IxnoDor.Boot, runs frames at about 60 a
// second in real time, turns the lines of standard input into input events, sends the window close request
// when standard input ends, and exits with the code given to SceneTree.Quit. Every argument is the game's.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using Godot;

namespace MiririxHost
{
public static class Program
{
    public static void Main()
    {
        int code = Run(Console.In);
        Console.Out.Flush();
        Console.Error.Flush();
        // The game's own threads (the mixer) must not keep the process alive.
        System.Environment.Exit(code);
    }

    /// <summary>Runs the game with the key script read from input until the game quits; gives its exit code.</summary>
    public static int Run(TextReader input)
    {
        // Before Boot: its first native call (kernel32's SetDllDirectory) comes before it sets up its own resolver.
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolveNative;
        var tree = new SceneTree();
        tree.Root.MakeRootOf(tree);
        tree.Root.AddChild(new IxnoDor.Boot());
        new Thread(() => Script(input, tree)) { IsBackground = true, Name = "KeyScript" }.Start();

        var clock = Stopwatch.StartNew();
        double last = clock.Elapsed.TotalSeconds, next = last;
        while (!tree.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            tree.Frame(Math.Max(now - last, 1e-4));
            last = now;
            // About 60 frames a second, or Engine.MaxFps when that is lower; a late frame resets the pace.
            int fps = Engine.MaxFps > 0 && Engine.MaxFps < 60 ? Engine.MaxFps : 60;
            next = Math.Max(next + 1.0 / fps, clock.Elapsed.TotalSeconds);
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        return tree.ExitCode;
    }

    // The Windows library names the game imports, and OpenAL Soft's Windows name.
    private static IntPtr ResolveNative(Assembly assembly, string name)
    {
        string n = name.ToLowerInvariant();
        if (n.EndsWith(".dll")) n = n.Substring(0, n.Length - 4);
        if (n == "soft_oal") return NativeLibrary.TryLoad("libopenal.so.1", out var oal) ? oal : IntPtr.Zero;
        if (n == "kernel32" || n == "user32" || n == "ucrtbase")
            return NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "libwin32.so"), out var w) ? w : IntPtr.Zero;
        return IntPtr.Zero;
    }

    // ----- the key script ---------------------------------------------------------------

    private const double TapSeconds = 0.1;

    /// <summary>
    /// One command a line: a key name (Enter, Down, F5, Kp1...), a chord (Alt+V, Ctrl+Alt+F1), "hold KEY SECONDS",
    /// "wait SECONDS", "pad connect", "pad disconnect" or "pad BUTTON" (A, DpadUp...). Blank lines and lines
    /// starting with # are skipped. At the end the window is asked to close.
    /// </summary>
    private static void Script(TextReader input, SceneTree tree)
    {
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            try { Command(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
            catch (FormatException e) { GD.PrintErr($"[HOST] {e.Message} in \"{line}\""); }
        }
        Godot.Input.Post(() =>
        {
            tree.Notify((int)Node.NotificationWMCloseRequest);
            if (tree.AutoAcceptQuit) tree.Quit();
        });
    }

    private static void Command(string[] w)
    {
        string verb = w[0].ToLowerInvariant();
        if (verb == "wait" && w.Length == 2) { Sleep(Seconds(w[1])); return; }
        if (verb == "hold" && w.Length >= 3)
        {
            var key = ParseKey(string.Concat(w[1..^1]));
            Press(key, true);
            Sleep(Seconds(w[^1]));
            Press(key, false);
            return;
        }
        if (verb == "pad" && w.Length == 2)
        {
            string what = w[1].ToLowerInvariant();
            if (what == "connect" || what == "disconnect") { Godot.Input.SetJoypad(0, what == "connect", "XInput Gamepad"); return; }
            if (!Enum.TryParse(w[1], true, out JoyButton b) || long.TryParse(w[1], out _)) throw new FormatException("unknown pad button " + w[1]);
            Godot.Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = b, Pressed = true });
            Sleep(TapSeconds);
            Godot.Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = b, Pressed = false });
            return;
        }
        // A key or a chord ("Kp 1" is one key): the modifiers go down first and come up last.
        string[] parts = string.Concat(w).Split('+');
        var keys = Array.ConvertAll(parts, ParseKey);
        for (int i = 0; i < keys.Length - 1; i++) Press(keys[i], true);
        // As a hand does it, the modifiers are down a few frames before the key.
        if (keys.Length > 1) Sleep(0.05);
        Press(keys[^1], true);
        Sleep(TapSeconds);
        Press(keys[^1], false);
        for (int i = keys.Length - 2; i >= 0; i--) Press(keys[i], false);
    }

    private static double Seconds(string s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0
            ? v : throw new FormatException("bad seconds " + s);

    private static void Sleep(double seconds) => Thread.Sleep(TimeSpan.FromSeconds(seconds));

    /// <summary>A Godot.Key name, or Godot's own spelling of it ("Kp 1", "PageUp", "0"), in any case.</summary>
    private static Key ParseKey(string name)
    {
        string n = name;
        if (n.Length == 1 && char.IsDigit(n[0])) return Godot.Key.Key0 + (n[0] - '0');
        string alias = n.ToLowerInvariant() switch { "control" => "Ctrl", "return" => "Enter", "esc" => "Escape", "command" => "Meta", _ => n };
        if (!long.TryParse(alias, out _) && Enum.TryParse(alias, true, out Key k)) return k;
        throw new FormatException("unknown key " + name);
    }

    // Held modifiers, for the flags of every key event.
    private static bool _alt, _ctrl, _shift, _meta;

    private static void Press(Key key, bool pressed)
    {
        if (key == Godot.Key.Alt) _alt = pressed;
        if (key == Godot.Key.Ctrl) _ctrl = pressed;
        if (key == Godot.Key.Shift) _shift = pressed;
        if (key == Godot.Key.Meta) _meta = pressed;
        bool modifier = key == Godot.Key.Alt || key == Godot.Key.Ctrl || key == Godot.Key.Shift || key == Godot.Key.Meta;
        // Printable keys carry their character, lower case unless Shift is held.
        long c = (long)key;
        long unicode = !pressed || c < 32 || c > 126 ? 0 : _shift ? c : char.ToLowerInvariant((char)c);
        Godot.Input.ParseInputEvent(new InputEventKey
        {
            Keycode = key, PhysicalKeycode = key, KeyLabel = key, Pressed = pressed, Echo = false, Unicode = unicode,
            Location = modifier ? KeyLocation.Left : KeyLocation.Unspecified,
            AltPressed = _alt, CtrlPressed = _ctrl, ShiftPressed = _shift, MetaPressed = _meta,
        });
    }
}
}
