using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace IxnoDor
{
public partial class Boot : Node
{
    /// <summary>
    /// Milliseconds spent by the last ticked frame on scripts, audio gains, bridge sync and end of
    /// frame. Scene loading is not included, and a frame skipped by the quit or focus gate leaves
    /// the previous values in place.
    /// </summary>
    internal static (long, long, long, long) LastSplit;
    /// <summary>
    /// Set in _Ready. RequestQuit does nothing while this is still null.
    /// </summary>
    private static Boot _instance;
    private AudioStreamPlayer _player;
    private GuiCanvas _gui;

    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);
    public override void _Ready()
    {
        _instance = this;
        ProcessMode = ProcessModeEnum.Always;   // so it still runs when the tree is paused
        // With auto-accept off, closing the window arrives as a close request in _Notification and
        // goes through RequestQuit, so quit handlers run and the running flag is removed.
        GetTree().AutoAcceptQuit = false;
        // Every Debug.Log the game makes goes here. A bare Godot game writes no log file,
        // so a run that misbehaved, and a player asked to report one, left nothing behind.
        Debug.OpenLog(Path.Combine(UnityEngine.Application.persistentDataPath, "Player.log"));
        Debug.Log($"[BOOT] Pathway To Miririx on Godot {Godot.Engine.GetVersionInfo()["string"]}; game data at {UnityEngine.Application.dataPath}");
        // CrashGuard runs after the log is open, so its lines land in the log. It also runs before
        // StartAudio, so the reflections switch is already off when audio starts.
        CrashGuard();
        // The native libraries live in the game's own Plugins folder; the OS search order
        // does not include it.
        SetDllDirectory(Path.Combine(UnityEngine.Application.dataPath, "Plugins", "x86_64"));
        // The resolvers cover DllImports from this assembly and from Tolk's. The directory set
        // above also covers libraries that the native code loads itself.
        System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(Boot).Assembly, Resolve);
        try
        {
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(DavyKager.Tolk).Assembly, Resolve);
        }
        catch { /* a module already has a resolver */ }
        UnityEngine.SelfTest.Init(System.Environment.GetCommandLineArgs());
        Bridge.Init(this);
        // An HP bar, a boss voice or an emote drawn behind the pause screen is not wanted, so the
        // GUI is its own canvas layer, above everything else.
        var guiLayer = new CanvasLayer { Layer = 100, Name = "GuiLayer" };
        AddChild(guiLayer);
        _gui = new GuiCanvas { Name = "Gui" };
        guiLayer.AddChild(_gui);
        AddChild(new LoadingBar { Name = "LoadingBar" });
        StartAudio();
        // Controllers plugged in later are reported through this event. Controllers already
        // present are only logged below.
        Godot.Input.Singleton.JoyConnectionChanged += (device, connected) => UnityEngine.Input.RaiseControllerChanged((int)device, connected);
        foreach (var p in Godot.Input.GetConnectedJoypads())
            Debug.Log("[INPUT] controller present: " + Godot.Input.GetJoyName(p));
        if (Muted) Debug.Log("[BOOT] -mute: silent test run");
        // "-record <wav path>" captures the mix to that file from the start of the run.
        string[] args = System.Environment.GetCommandLineArgs();
        int r = Array.IndexOf(args, "-record");
        // A trailing "-record" with no path after it is ignored. Recording starts only after
        // StartAudio has picked the output.
        if (r >= 0 && r + 1 < args.Length) AudioEngine.StartRecording(args[r + 1]);
        // Unity's RuntimeInitializeOnLoad stages, in Unity's order, around the first scene's load.
        RunInitializers(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration);
        RunInitializers(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded);
        RunInitializers(UnityEngine.RuntimeInitializeLoadType.BeforeSplashScreen);
        RunInitializers(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad);
        // The first scene in build order loads between the BeforeSceneLoad and AfterSceneLoad
        // stages.
        SceneLoader.Load(SceneLoader.BuildOrder[0]);
        RunInitializers(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad);
    }

    // Native libraries are shipped in the game's Plugins folder.
    private static IntPtr Resolve(string name, Assembly asm, DllImportSearchPath? path)
    {
        // "Tolk" becomes "Tolk.dll". A name already ending in .dll, in any case, is kept as it is.
        string file = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name : name + ".dll";
        string dir = Path.Combine(UnityEngine.Application.dataPath, "Plugins", "x86_64");
        string p = Path.Combine(dir, file);
        if (File.Exists(p) && System.Runtime.InteropServices.NativeLibrary.TryLoad(p, out var h)) return h;
        // Returning zero makes the runtime fall back to its own search.
        return IntPtr.Zero;
    }

    private void StartAudio()
    {
        PathwayToMiririx.Audio.OpenAl.PrepareConfig();
        string[] cmd = System.Environment.GetCommandLineArgs();
        int s = Array.IndexOf(cmd, "-seed");
        // A missing or non-integer value after "-seed" leaves Random as it was.
        if (s >= 0 && s + 1 < cmd.Length && int.TryParse(cmd[s + 1], out int seed))
        {
            UnityEngine.Random.InitState(seed);
            Debug.Log($"[BOOT] -seed {seed}");
        }
        bool movie = Array.IndexOf(cmd, "-moviemode") >= 0;
        if (movie)
        {
            UnityEngine.Time.Movie = true;      // film clock from here on
            Debug.Log("[BOOT] -moviemode: film clock, Godot output");
        }
        // Movie mode never opens OpenAL. Movie mode and a failed Open both reach the Godot
        // generator below.
        if (!movie && AudioOutput.Open(48000))
        {
            AudioEngine.Start(null);
            Debug.Log($"[AUDIO] output {48000} Hz through OpenAL: {AudioOutput.Describe()}");
            return;
        }
        // Fallback: the AudioStreamGenerator at 48 kHz.
        var gen = new AudioStreamGenerator { MixRate = 48000, BufferLength = 0.08f };
        _player = new AudioStreamPlayer { Stream = gen, Name = "Output" };
        AddChild(_player);
        _player.Play();
        var playback = (AudioStreamGeneratorPlayback)_player.GetStreamPlayback();
        // At 0.08 s and 48000 Hz the buffer is 3840 frames, so the hint is 3840 - 512 = 3328.
        AudioEngine.SetCapacityHint((int)(gen.BufferLength * 48000) - 512);
        AudioEngine.Start(playback);
        Debug.Log($"[AUDIO] output {(int)gen.MixRate} Hz, block {1024}, Godot mix rate {AudioServer.GetMixRate()}");
    }

    /// <summary>
    /// Runs every parameterless static method of this assembly that carries a
    /// RuntimeInitializeOnLoadMethodAttribute for the given load time. Types in the
    /// UnityEngine namespaces are skipped.
    /// </summary>
    private static void RunInitializers(RuntimeInitializeLoadType when)
    {
        foreach (var t in typeof(Boot).Assembly.GetTypes())
        {
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) continue;
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                // Methods with parameters are passed over. Within one stage, reflection promises
                // no order between methods.
                if (a == null || a.loadType != when || m.GetParameters().Length != 0) continue;
                // A throwing initializer is logged with its own inner exception, and the remaining
                // ones still run.
                try { m.Invoke(null, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }
    }

    public override void _Input(InputEvent e)
    {
        UnityEngine.Input.OnEvent(e);
    }

    public override void _Process(double delta)
    {
        // Updated before the quit and focus gates, so it follows the window even on frames that
        // tick nothing.
        ScreenSize = (Vector2I)GetViewport().GetVisibleRect().Size;
        // After RequestQuit, nothing more is ticked while Godot shuts down.
        if (_quitRequested) return;
        // Unity's Application.runInBackground == false: without window focus the game ticks nothing
        // at all. Godot has no setting that does this, hence the gate here.
        if (!_focused && !UnityEngine.Application.runInBackground) return;
        SelfTest.Tick();
        UnityEngine.Input.UpdateCursor(_focused);
        // Input is latched and time advanced before the scripts run, so every script in the frame
        // sees the same input and delta.
        UnityEngine.Input.BeginFrame();
        UnityEngine.Time.Advance(delta);
        // At a 10 MHz stopwatch frequency, a timestamp of 25,000,000 reads as 2,500 ms.
        long t0 = Now();
        UnityEngine.Runtime.Frame();
        long t1 = Now();
        AudioEngine.UpdateGains();
        long t2 = Now();
        Bridge.Sync();
        long t3 = Now();
        // The UI is drawn after the stages, in the place Unity's UGUI rebuilds its canvases: any
        // code that rewrote a label or a bar is then reflected on the same frame.
        _gui.QueueRedraw();
        UnityEngine.Runtime.EndOfFrame();
        long t4 = Now();
        // The scene itself changes between frames, at the point Unity's SceneManager makes a scene
        // change take effect.
        LoadingCue.Frame(delta);
        if (SceneLoader.HasPending) SceneLoader.ProcessPending();
        long t5 = Now();
        LastSplit = (t1 - t0, t2 - t1, t3 - t2, t4 - t3);
        // A frame counts as slow when it takes over 200 ms from script start to the end of the
        // scene change.
        if (t5 - t0 > 200) UnityEngine.Runtime.DumpPerf();
        if (t5 - t0 > 200) Debug.Log($"[PERF] slow frame {t5 - t0} ms: scripts {t1 - t0}, gains {t2 - t1}, bridge {t3 - t2}, end {t4 - t3}, scene load {t5 - t4}");
        // Shots are taken once all of this frame's work, any scene change included, is done.
        if (_shots.Count > 0) TakeShots();
    }

    private bool _focused = true;
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
        {
            if (!_focused) return;                  // both fire for one deactivation
            _focused = false;
            // Without this, keys and buttons held when focus left would stay down.
            UnityEngine.Input.ReleaseAll();
            UnityEngine.Application.RaiseFocus(false);
            // Audio is held only when the game also stops ticking.
            if (!UnityEngine.Application.runInBackground) AudioEngine.Paused = true;
        }
        else if (what == NotificationApplicationFocusIn || what == NotificationWMWindowFocusIn)
        {
            if (_focused) return;
            _focused = true;
            AudioEngine.Paused = false;
            UnityEngine.Application.RaiseFocus(true);
        }
        else if (what == NotificationWMCloseRequest) RequestQuit(0);
    }

    // Unity's Application.Quit.
    private bool _quitRequested;
    internal static void RequestQuit(int code)
    {
        // Second calls, such as a close request after an in-game quit, do nothing.
        if (_instance == null || _instance._quitRequested) return;
        _instance._quitRequested = true;
        Debug.Log("[BOOT] quitting");
        UnityEngine.Application.RaiseQuitting();
        // Audio shuts down before the Godot player stops and before the tree quits.
        AudioEngine.Shutdown();
        _instance._player?.Stop();
        Debug.Log("[BOOT] audio stopped; handing over to Godot to exit");
        // A deliberate stop would still set the next launch off at its crash guard, so the flag
        // is removed on the way out: only a run that dies without reaching here leaves it.
        try { File.Delete(RunningFlag); } catch { }
        // A window close request exits with code 0.
        _instance.GetTree().Quit(code);
    }

    public static bool LastRunCrashed { get; private set; }
    /// <summary>
    /// This file exists only while a run is live: it is written at boot and deleted in RequestQuit.
    /// </summary>
    private static string RunningFlag => Path.Combine(UnityEngine.Application.persistentDataPath, "running.flag");

    private static void CrashGuard()
    {
        try
        {
            if (File.Exists(RunningFlag))
            {
                LastRunCrashed = true;
                Debug.Log("[BOOT] the last game did not close normally: writing a crash report, room echoes off for this game");
                // After a crash, Steam Audio's room reflections are turned off for this run.
                PathwayToMiririx.Audio.SteamAudio.SteamAudioReflections.Enabled = false;
                WriteCrashReport();
            }
            // Rewritten for this run, with its start time, only after the check above. Any failure
            // in the guard is just a warning, and boot continues.
            File.WriteAllText(RunningFlag, DateTime.Now.ToString("u"));
        }
        catch (Exception ex) { Debug.LogWarning("[BOOT] crash guard: " + ex.Message); }
    }

    private static void WriteCrashReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("PATHWAY TO MIRIRIX - CRASH REPORT");
        sb.AppendLine($"Written {DateTime.Now:u}, at the start after a game that closed unexpectedly.");
        sb.AppendLine("Please send this file to support@game-studio.example. Thank you.");
        sb.AppendLine();
        // What Windows itself recorded: the faulting module, exception code and offset of
        // every ungraceful exit, which need no log line from the game to exist.
        sb.AppendLine("=== WINDOWS' RECORD OF THE CRASH ===");
        try
        {
            // Asks for the six newest "Application Error" events, newest first, as text.
            var psi = new System.Diagnostics.ProcessStartInfo("wevtutil",
                "qe Application /q:\"*[System[Provider[@Name='Application Error']]]\" /c:6 /rd:true /f:text")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = System.Diagnostics.Process.Start(psi);
            string text = proc.StandardOutput.ReadToEnd();
            // Waits at most 5 s. The output has already been read to its end.
            proc.WaitForExit(5000);
            int shown = 0;
            // At most two matching events are copied. shown still counts every match, so zero
            // means none named the game.
            foreach (var ev in text.Split(new[] { "Event[" }, StringSplitOptions.RemoveEmptyEntries))
                if (ev.IndexOf("PathwayToMiririx", StringComparison.OrdinalIgnoreCase) >= 0 && shown++ < 2)
                    sb.AppendLine("Event[" + ev.Trim());
            if (shown == 0) sb.AppendLine("(Windows recorded no application error for the game.)");
        }
        catch (Exception ex) { sb.AppendLine("(could not read Windows' record: " + ex.Message + ")"); }
        sb.AppendLine();
        sb.AppendLine("=== THE GAME'S LOG FROM THAT RUN ===");
        try
        {
            string prev = Path.Combine(UnityEngine.Application.persistentDataPath, "Player-prev.log");
            sb.AppendLine(File.Exists(prev) ? File.ReadAllText(prev) : "(no earlier log found)");
        }
        catch (Exception ex) { sb.AppendLine("(could not read the log: " + ex.Message + ")"); }
        // Beside the executable, where a user can find and email it: AppData is hidden by default.
        string path = Path.Combine(Path.GetDirectoryName(UnityEngine.Application.dataPath) ?? UnityEngine.Application.persistentDataPath,
                                   "Crash Report.txt");
        // If the folder beside the executable cannot be written, the report goes to
        // persistentDataPath instead. A failure there reaches CrashGuard's catch.
        try { File.WriteAllText(path, sb.ToString()); }
        catch { path = Path.Combine(UnityEngine.Application.persistentDataPath, "Crash Report.txt"); File.WriteAllText(path, sb.ToString()); }
        CrashReportPath = path;
        Debug.Log("[BOOT] crash report written: " + path);
    }

    public static string CrashReportPath { get; private set; }

    /// <summary>
    /// A monotonic clock in milliseconds, for the frame's timing split.
    /// </summary>
    private static long Now() => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Queue a save of the next rendered frame: PNG, or JPEG for a .jpg path. Safe to call from any thread.
    /// </summary>
    internal static void QueueScreenshot(string path)
    {
        // The list also serves as the lock shared with TakeShots.
        lock (_shots) _shots.Add(path);
    }

    private async void TakeShots()
    {
        string[] list;
        // Swapped out under the lock, so paths queued during the save wait for the next frame.
        lock (_shots) { list = _shots.ToArray(); _shots.Clear(); }
        // Waits until this frame has been drawn, so the image shows it and not the previous one.
        await ToSignal(Godot.RenderingServer.Singleton, Godot.RenderingServer.SignalName.FramePostDraw);
        var img = GetViewport().GetTexture().GetImage();
        foreach (var p in list)
        {
            try
            {
                // Only a lower-case ".jpg" ending selects JPEG. ".jpeg" and ".JPG" are saved as
                // PNG.
                if (p.EndsWith(".jpg"))
                {
                    // JPEG shots are capped at 1280 pixels wide.
                    if (img.GetWidth() > 1280) img.Resize(1280, img.GetHeight() * 1280 / img.GetWidth(), Godot.Image.Interpolation.Bilinear);
                    // A 1920x1080 frame is saved as 1280x720, at quality 0.85.
                    img.SaveJpg(p, 0.85f);
                    continue;
                }
                img.SavePng(p);
                global::UnityEngine.Debug.Log("[SHOT] saved " + p);
            }
            catch (Exception ex) { global::UnityEngine.Debug.LogWarning($"[SHOT] {p}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Holds this default until the first _Process reads the viewport.
    /// </summary>
    internal static Vector2I ScreenSize = new Vector2I(1920, 1080);
    /// <summary>
    /// Read once, when the type is initialized.
    /// </summary>
    public static readonly bool Muted = System.Environment.GetCommandLineArgs().Contains("-mute");
    private static readonly List<string> _shots = new List<string>();
}
}
