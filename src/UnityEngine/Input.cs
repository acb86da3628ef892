/*
 * Emulates Unity's static Input API on top of Godot input events. OnEvent maps keyboard events
 * straight to KeyCode values. Mouse and joypad events go through the device handlers, which turn
 * them into KeyCode presses and releases via Inject, using the pad tables loaded from a JSON file,
 * with View and LT acting as layer modifiers. Every press and release waits in _pending in arrival
 * order until BeginFrame applies them to a per-key hold count and rebuilds the held, down and up
 * sets the game reads. Events therefore take effect only after the next BeginFrame. ReleaseAll
 * likewise only queues releases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Input
    {
        /// <summary>
        /// Keys whose hold count is above zero after the last BeginFrame; GetKey and anyKey read
        /// this set.
        /// </summary>
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        /// <summary>
        /// Rebuilt by every BeginFrame: _down gets keys whose count went from 0 to 1 during that
        /// call, _up gets keys whose count went from 1 to 0.
        /// </summary>
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendUp = new HashSet<KeyCode>();
        // ordered records: a press and release of the same key in one game frame must
        // not cancel out before the game polls
        private static readonly List<(KeyCode k, bool press)> _pending = new List<(KeyCode, bool)>();
        // refcount, so a key held by two sources stays down until both let go
        private static readonly Dictionary<KeyCode, int> _holdCount = new Dictionary<KeyCode, int>();
        // keyboard keys currently down, and the Godot key each one came from
        private static readonly HashSet<KeyCode> _kbHeld = new HashSet<KeyCode>();
        /// <summary>
        /// The Godot key recorded at press time, which BeginFrame polls to find keyboard keys that
        /// are still marked held but no longer down.
        /// </summary>
        private static readonly Dictionary<KeyCode, Godot.Key> _kbPhys = new Dictionary<KeyCode, Godot.Key>();
        /// <summary>
        /// Scratch list reused by BeginFrame, so _kbHeld is not changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<KeyCode> _kbStale = new List<KeyCode>();
        /// <summary>
        /// Text typed before the last BeginFrame, swapped in from _pendString, so it holds one
        /// frame's worth of characters.
        /// </summary>
        public static string inputString { get; private set; } = string.Empty;
        private static string _pendString = string.Empty;
        // lets the main assembly say when Godot UI is over the screen. When it is,
        // mouse buttons give only their own key and the side buttons do nothing.
        public static Func<bool> PointerUiActive = () => false;
        /// <summary>
        /// Keys each mouse button pressed, so its release gives back the same keys even if
        /// PointerFree changed while it was down.
        /// </summary>
        private static readonly Dictionary<Godot.MouseButton, KeyCode[]> _mouseHeld = new Dictionary<Godot.MouseButton, KeyCode[]>();
        /// <summary>
        /// _tapRelease collects keys tapped since the last BeginFrame; the next BeginFrame moves
        /// them to _tapDue, and the one after queues their releases.
        /// </summary>
        private static readonly List<KeyCode> _tapRelease = new List<KeyCode>();
        private static readonly List<KeyCode> _tapDue = new List<KeyCode>();
        // what each held pad control pressed, so the release gives the same keys back
        // even if a map change happened in between
        private static readonly Dictionary<(int device, Godot.JoyButton btn), KeyCode[]> _padHeld = new Dictionary<(int, Godot.JoyButton), KeyCode[]>();
        // The pad mapping lives in a single file, so the player can change any table
        // without a rebuild. Values are the same key names Keys() reads.
        private sealed class PadMap
        {
            /// <summary>
            /// Written as MAP_VERSION; a file with no version field reads as 0, which counts as
            /// older than every entry in ChangedDefaults.
            /// </summary>
            public int version;
            /// <summary>
            /// Keyed by ButtonName names, plus "ViewTap" for a bare View press and "LT" for a bare
            /// LT pull, which Trigger reads from this table.
            /// </summary>
            public Dictionary<string, string> buttons = new Dictionary<string, string>();
            public Dictionary<string, string> withView = new Dictionary<string, string>();
            public Dictionary<string, string> withLT = new Dictionary<string, string>();
            /// <summary>
            /// Keyed "ButtonN" (Godot button index plus one), "HatUp" to "HatRight", and optionally
            /// "AxisN-" and "AxisN+" for other axes.
            /// </summary>
            public Dictionary<string, string> joystick = new Dictionary<string, string>();
        }
        /// <summary>
        /// A file whose version is lower than this is merged, then written back with this version.
        /// </summary>
        private const int MAP_VERSION = 5;
        // the built-in tables, one per map, so the file cannot be left short of any control
        private static readonly Dictionary<string, string> DefaultButtons = new Dictionary<string, string>
        {
            ["A"] = "Return", ["B"] = "Escape", ["X"] = "LeftControl+Clear", ["Y"] = "Space", ["LB"] = "Q", ["RB"] = "E",
            ["LT"] = "W", ["RT"] = "N", ["Start"] = "P", ["LeftStick"] = "Tab", ["RightStick"] = "L",
            ["DpadUp"] = "UpArrow", ["DpadDown"] = "DownArrow", ["DpadLeft"] = "LeftArrow", ["DpadRight"] = "RightArrow",
            ["ViewTap"] = "H",
        };
        /// <summary>
        /// Consulted first while View is held; a hit here marks View as used, so its own tap key is
        /// not sent on release.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultWithView = new Dictionary<string, string>
        {
            ["A"] = "C", ["B"] = "G", ["X"] = "I", ["Y"] = "M", ["LB"] = "F",
            ["RB"] = "LeftAlt+V", ["Start"] = "Backslash",
            ["DpadLeft"] = "LeftAlt+LeftArrow", ["DpadRight"] = "LeftAlt+RightArrow",
            ["DpadUp"] = "PageUp", ["DpadDown"] = "PageDown",
            ["RT"] = "LeftControl+T",
            ["LeftStick"] = "LeftAlt+G", ["RightStick"] = "LeftAlt+L",
        };
        /// <summary>
        /// Used only for devices IsGamepad rejects, where the button number is the only name
        /// available.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultJoystick = new Dictionary<string, string>
        {
            ["Button1"] = "LeftControl+Clear", ["Button2"] = "Space", ["Button3"] = "Q", ["Button4"] = "E",
            ["Button5"] = "Return", ["Button6"] = "Escape", ["Button7"] = "W", ["Button8"] = "N", ["Button9"] = "H",
            ["Button10"] = "P", ["Button11"] = "C", ["Button12"] = "J", ["Button13"] = "K", ["Button14"] = "O",
            ["Button15"] = "LeftAlt+L", ["Button16"] = "LeftAlt+G",
            ["HatUp"] = "UpArrow", ["HatDown"] = "DownArrow", ["HatLeft"] = "LeftArrow", ["HatRight"] = "RightArrow",
        };
        // defaults that moved: a file older than the version given here that still holds
        // the old value takes the new default, every other value the player has is kept
        private static readonly (string map, string key, string from, int v)[] ChangedDefaults =
        {
            ("withView", "DpadUp", "UpArrow", 2), ("withView", "DpadDown", "DownArrow", 2),
            ("buttons", "X", "LeftControl", 4), ("joystick", "Button1", "LeftControl", 4),
        };
        // used while LT is held
        private static readonly Dictionary<string, string> DefaultWithLT = new Dictionary<string, string>
        {
            ["X"] = "F13", ["Y"] = "F14", ["B"] = "F15",
            ["DpadUp"] = "LeftShift+Alpha1", ["DpadDown"] = "LeftShift+Alpha2",
            ["DpadLeft"] = "LeftShift+Alpha3", ["DpadRight"] = "LeftShift+Alpha4", ["A"] = "LeftShift+Alpha5",
            ["LB"] = "J", ["RB"] = "K", ["Start"] = "O", ["RT"] = "LeftShift+J",
        };
        /// <summary>
        /// Presence of a (device, axis, sign) slot means that direction's key is currently pressed;
        /// the value is the key to release.
        /// </summary>
        private static readonly Dictionary<(int, Godot.JoyAxis, int), KeyCode> _axisHeld = new Dictionary<(int, Godot.JoyAxis, int), KeyCode>();
        /// <summary>
        /// Per-trigger on/off state for the hysteresis in Trigger; a missing entry reads as off.
        /// </summary>
        private static readonly Dictionary<(int, Godot.JoyAxis), bool> _triggerOn = new Dictionary<(int, Godot.JoyAxis), bool>();

        public static bool GetKey(KeyCode k) => _held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => _up.Contains(k);
        /// <summary>
        /// True while any key has a count above zero, including mouse, pad and tap keys.
        /// </summary>
        public static bool anyKey => _held.Count > 0;
        public static bool anyKeyDown => _anyDown;
        /// <summary>
        /// _pendAny is set by any queued press and copied into _anyDown at BeginFrame, so
        /// anyKeyDown lasts one frame. It is true even when the press only raised a count from 1 to
        /// 2.
        /// </summary>
        private static bool _anyDown, _pendAny;

        /// <summary>
        /// Button b is looked up as KeyCode value 323 + b in the same sets keyboard keys use.
        /// </summary>
        public static bool GetMouseButton(int b) => _held.Contains((KeyCode)(323 + b));
        public static bool GetMouseButtonDown(int b) => _down.Contains((KeyCode)(323 + b));
        public static bool GetMouseButtonUp(int b) => _up.Contains((KeyCode)(323 + b));
        /// <summary>
        /// Named virtual buttons are not handled here: these three always return false.
        /// </summary>
        public static bool GetButton(string b) => false;
        public static bool GetButtonDown(string b) => false;
        public static bool GetButtonUp(string b) => false;
        /// <summary>
        /// Motion accumulates in _mouseDeltaPending between frames and is moved to _mouseDelta at
        /// BeginFrame. _mousePos keeps Godot's top-left-origin coordinates.
        /// </summary>
        private static Vector2 _mouseDelta, _mouseDeltaPending, _mousePos;
        private static float _wheel, _wheelPending;

        /// <summary>
        /// While true, Mouse X and Mouse Y read 0, PointerFree is true, and UpdateCursor leaves the
        /// cursor visible.
        /// </summary>
        public static bool HudPointer;
        /// <summary>
        /// Flips y to a bottom-left origin: with Screen.height 1080, a Godot y of 100 becomes 980.
        /// </summary>
        public static Vector3 mousePosition => new Vector3(_mousePos.x, Screen.height - _mousePos.y, 0);
        /// <summary>
        /// Wheel notches counted in the last frame, up positive: two notches up give (0, 2).
        /// </summary>
        public static Vector2 mouseScrollDelta => new Vector2(0, _wheel);
        public static bool mousePresent => true;
        /// <summary>
        /// No smoothing is applied; GetAxis returns the raw value.
        /// </summary>
        public static float GetAxis(string a) => GetAxisRaw(a);
        /// <summary>
        /// Only the three mouse names give a value; any other axis name reads 0. Deltas are scaled
        /// by 0.1 and Y is negated so upward motion is positive: a 30 pixel move left gives Mouse X
        /// of -3.
        /// </summary>
        public static float GetAxisRaw(string a)
        {
            switch (a)
            {
                case "Mouse X": return HudPointer ? 0 : _mouseDelta.x * 0.1f;
                case "Mouse Y": return HudPointer ? 0 : -_mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return _wheel * 0.1f;
                default: return 0;
            }
        }

        /// <summary>
        /// True when either the main assembly's callback or HudPointer says the pointer belongs to
        /// the UI.
        /// </summary>
        private static bool PointerFree() => PointerUiActive() || HudPointer;

        /// <summary>
        /// Held for exactly one frame, as Tap describes.
        /// </summary>
        public static void PressKey(KeyCode k) => Tap(k);

        /// <summary>
        /// Raised by RaiseControllerChanged with the device name and the connected flag; an
        /// exception from a handler is logged and does not propagate.
        /// </summary>
        public static event Action<string, bool> ControllerChanged;
        /// <summary>
        /// Names come in the order Godot reports the connected pads.
        /// </summary>
        public static string[] GetJoystickNames()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var dev in Godot.Input.GetConnectedJoypads())
            {
                names.Add(Godot.Input.GetJoyName(dev));
            }
            return names.ToArray();
        }
        /// <summary>
        /// The same keys the mouse side buttons and the default withLT X, Y and B entries send.
        /// </summary>
        public const KeyCode QuickCycleBlade = KeyCode.F13;
        public const KeyCode QuickCycleBow = KeyCode.F14;
        public const KeyCode QuickCycleOther = KeyCode.F15;
        /// <summary>
        /// Hysteresis for sticks and triggers: a key goes on past 0.55 and off only below 0.35, so
        /// a value wavering near one threshold does not toggle it.
        /// </summary>
        private const float AXIS_ON = 0.55f;
        private const float AXIS_OFF = 0.35f;
        /// <summary>
        /// Layer state is single and shared by every pad, not kept per device.
        /// </summary>
        private static bool _viewHeld, _viewUsed, _ltHeld, _ltUsed;

        // -- keyboard -----------------------------------------------------------------

        private static KeyCode Map(Godot.InputEventKey k)
        {
            // The physical keycode gives a layout-independent key position; Keycode is used only
            // when no physical code is reported.
            var key = k.PhysicalKeycode != Godot.Key.None ? k.PhysicalKeycode : k.Keycode;
            // Location tells the left modifier from the right one; anything other than Right maps
            // to the left key.
            bool right = k.Location == Godot.KeyLocation.Right;
            switch (key)
            {
                case Godot.Key.Shift: return right ? KeyCode.RightShift : KeyCode.LeftShift;
                case Godot.Key.Ctrl: return right ? KeyCode.RightControl : KeyCode.LeftControl;
                case Godot.Key.Alt: return right ? KeyCode.RightAlt : KeyCode.LeftAlt;
                case Godot.Key.Meta: return right ? KeyCode.RightWindows : KeyCode.LeftWindows;
                case Godot.Key.Escape: return KeyCode.Escape;
                case Godot.Key.Tab: return KeyCode.Tab;
                // Shift+Tab can arrive as Backtab and is reported as plain Tab.
                case Godot.Key.Backtab: return KeyCode.Tab;
                case Godot.Key.Backspace: return KeyCode.Backspace;
                case Godot.Key.Enter: return KeyCode.Return;
                case Godot.Key.KpEnter: return KeyCode.KeypadEnter;
                case Godot.Key.Insert: return KeyCode.Insert;
                case Godot.Key.Delete: return KeyCode.Delete;
                case Godot.Key.Pause: return KeyCode.Pause;
                case Godot.Key.Print: return KeyCode.Print;
                case Godot.Key.Home: return KeyCode.Home;
                case Godot.Key.End: return KeyCode.End;
                case Godot.Key.Left: return KeyCode.LeftArrow;
                case Godot.Key.Up: return KeyCode.UpArrow;
                case Godot.Key.Right: return KeyCode.RightArrow;
                case Godot.Key.Down: return KeyCode.DownArrow;
                case Godot.Key.Pageup: return KeyCode.PageUp;
                case Godot.Key.Pagedown: return KeyCode.PageDown;
                case Godot.Key.Capslock: return KeyCode.CapsLock;
                case Godot.Key.Numlock: return KeyCode.Numlock;
                case Godot.Key.Scrolllock: return KeyCode.ScrollLock;
                case Godot.Key.Menu: return KeyCode.Menu;
                case Godot.Key.Space: return KeyCode.Space;
                case Godot.Key.Apostrophe: return KeyCode.Quote;
                case Godot.Key.Comma: return KeyCode.Comma;
                case Godot.Key.Minus: return KeyCode.Minus;
                case Godot.Key.Period: return KeyCode.Period;
                case Godot.Key.Slash: return KeyCode.Slash;
                case Godot.Key.Semicolon: return KeyCode.Semicolon;
                case Godot.Key.Equal: return KeyCode.Equals;
                case Godot.Key.Bracketleft: return KeyCode.LeftBracket;
                case Godot.Key.Backslash: return KeyCode.Backslash;
                case Godot.Key.Bracketright: return KeyCode.RightBracket;
                case Godot.Key.Quoteleft: return KeyCode.BackQuote;
                case Godot.Key.KpMultiply: return KeyCode.KeypadMultiply;
                case Godot.Key.KpDivide: return KeyCode.KeypadDivide;
                case Godot.Key.KpSubtract: return KeyCode.KeypadMinus;
                case Godot.Key.KpPeriod: return KeyCode.KeypadPeriod;
                case Godot.Key.KpAdd: return KeyCode.KeypadPlus;
            }
            // Letters, digits, keypad digits and F1 to F15 map by offset within their range:
            // Godot.Key.C is two past A, so it gives KeyCode.A + 2. Anything unmatched returns
            // None, which OnEvent drops.
            long c = (long)key;
            if (c >= (long)Godot.Key.A && c <= (long)Godot.Key.Z) return KeyCode.A + (int)(c - (long)Godot.Key.A);
            if (c >= (long)Godot.Key.Key0 && c <= (long)Godot.Key.Key9) return KeyCode.Alpha0 + (int)(c - (long)Godot.Key.Key0);
            if (c >= (long)Godot.Key.Kp0 && c <= (long)Godot.Key.Kp9) return KeyCode.Keypad0 + (int)(c - (long)Godot.Key.Kp0);
            if (c >= (long)Godot.Key.F1 && c <= (long)Godot.Key.F15) return KeyCode.F1 + (int)(c - (long)Godot.Key.F1);
            return KeyCode.None;
        }

        // -- devices ------------------------------------------------------------------

        private static void OnDeviceEvent(Godot.InputEvent e)
        {
            // Only mouse and joypad events are handled; any other event type is ignored.
            switch (e)
            {
                case Godot.InputEventMouseMotion m:
                    // Relative motion is summed across all events until the next BeginFrame;
                    // position keeps only the latest value.
                    _mouseDeltaPending += new Vector2(m.Relative.X, m.Relative.Y);
                    _mousePos = new Vector2(m.Position.X, m.Position.Y);
                    return;
                case Godot.InputEventMouseButton mb:
                    _mousePos = new Vector2(mb.Position.X, mb.Position.Y);
                    if (mb.ButtonIndex == Godot.MouseButton.WheelUp || mb.ButtonIndex == Godot.MouseButton.WheelDown)
                    {
                        // a notch is one step of the scroll delta and one tap of an arrow key
                        if (!mb.Pressed) break;
                        bool up = mb.ButtonIndex == Godot.MouseButton.WheelUp;
                        _wheelPending += up ? 1f : -1f;
                        Tap(up ? KeyCode.UpArrow : KeyCode.DownArrow);
                        return;
                    }
                    if (mb.ButtonIndex == Godot.MouseButton.Xbutton1 || mb.ButtonIndex == Godot.MouseButton.Xbutton2)
                    {
                        // the side buttons tap F13 and F14; nothing while Godot owns the cursor
                        if (!mb.Pressed || PointerFree()) break;
                        Tap(mb.ButtonIndex == Godot.MouseButton.Xbutton1 ? KeyCode.F13 : KeyCode.F14);
                        return;
                    }
                    // Only Left (1), Right (2) and Middle (3) get this far; higher indices are
                    // ignored.
                    if ((long)mb.ButtonIndex > 3) break;
                    // The final branch covers Middle, as the only index left.
                    var mk = mb.ButtonIndex == Godot.MouseButton.Left ? KeyCode.Mouse0
                        : mb.ButtonIndex == Godot.MouseButton.Right ? KeyCode.Mouse1 : KeyCode.Mouse2;
                    if (mb.Pressed)
                    {
                        // outside the UI each button also holds a keyboard alias
                        var keys = PointerFree() ? new[] { mk }
                            : new[] { mk, mb.ButtonIndex == Godot.MouseButton.Left ? KeyCode.Clear
                                : mb.ButtonIndex == Godot.MouseButton.Right ? KeyCode.Space : KeyCode.H };
                        // The exact keys are stored so the release undoes these and no others.
                        _mouseHeld[mb.ButtonIndex] = keys;
                        foreach (var k in keys) Inject(k, true);
                    }
                    else if (_mouseHeld.Remove(mb.ButtonIndex, out var held))
                    {
                        foreach (var k in held) Inject(k, false);
                    }
                    return;
                case Godot.InputEventJoypadButton jb:
                    OnPadButton(jb.Device, jb.ButtonIndex, jb.Pressed);
                    break;
                case Godot.InputEventJoypadMotion jm:
                    OnPadAxis(jm.Device, jm.Axis, jm.AxisValue);
                    break;
            }
        }

        // held for one frame: the release goes in at the next frame's start
        private static void Tap(KeyCode k)
        {
            // Example: a tap queued before frame 1's BeginFrame is down in frame 1 and released in
            // frame 2, so GetKeyUp is true there.
            Inject(k, true);
            _tapRelease.Add(k);
        }

        private static void DevicesBeginFrame()
        {
            // The pending mouse and wheel totals become this frame's values and start again from
            // zero.
            _mouseDelta = _mouseDeltaPending;
            _mouseDeltaPending = default;
            _wheel = _wheelPending;
            _wheelPending = 0;
            // Taps pressed in the previous frame are released now, before everything queued since,
            // so a new tap of the same key is a new press; this frame's taps wait one frame so each
            // press is held before its release.
            for (int i = 0; i < _tapDue.Count; i++)
            {
                // Inserting at index i keeps the releases in their own order and ahead of
                // everything queued since. A release of H followed by a new tap of H therefore
                // takes the count 1 to 0 to 1, putting H in both _up and _down while it stays
                // held.
                _pending.Insert(i, (_tapDue[i], false));
            }

            _tapDue.Clear();
            _tapDue.AddRange(_tapRelease);
            _tapRelease.Clear();
        }

        /// <summary>
        /// Forgets device-held state without queuing any releases; ReleaseAll queues those from
        /// _holdCount.
        /// </summary>
        private static void DevicesReleaseAll()
        {
            _mouseHeld.Clear();
            _tapDue.Clear();
            _padHeld.Clear();
            _axisHeld.Clear();
            _triggerOn.Clear();
            _viewHeld = false; _viewUsed = _ltHeld = _ltUsed = false;
        }

        // The file is controller_map.json in the persistent data directory; removing
        // the file restores the built-ins.
        private static PadMap _map;
        /// <summary>
        /// Built on first use. It starts from the built-in tables and overlays the file's values,
        /// so entries missing from the file keep their defaults and extra entries are added. The
        /// file is written when it is absent or older than MAP_VERSION. An exception (bad JSON or
        /// I/O) is logged and the map as merged so far is kept; _map is already set, so loading is
        /// not retried.
        /// </summary>
        private static PadMap PadMapping
        {
            get
            {
                if (_map != null) return _map;
                _map = new PadMap
                {
                    version = MAP_VERSION,
                    buttons = new Dictionary<string, string>(DefaultButtons),
                    withView = new Dictionary<string, string>(DefaultWithView),
                    withLT = new Dictionary<string, string>(DefaultWithLT),
                    joystick = new Dictionary<string, string>(DefaultJoystick),
                };
                var path = System.IO.Path.Combine(Application.persistentDataPath, "controller_map.json");
                try
                {
                    bool write = !File.Exists(path);
                    if (!write)
                    {
                        var loaded = JsonSerializer.Deserialize<PadMap>(
                            File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
                        // A file that deserializes to null counts as version 0 and merges nothing.
                        int was = loaded != null ? loaded.version : 0;
                        // Copies the file's entries over the defaults, except ones ChangedDefaults
                        // sweeps. For example, a file at version 3 with buttons X = "LeftControl"
                        // is swept because 3 < 4, so the default "LeftControl+Clear" stays; the
                        // same file at version 4 keeps "LeftControl".
                        void Merge(string table, Dictionary<string, string> from, Dictionary<string, string> into)
                        {
                            if (from == null) return;
                            foreach (var kv in from)
                            {
                                bool sweep = false;
                                foreach (var ch in ChangedDefaults)
                                    if (ch.map == table && ch.key == kv.Key && ch.from == kv.Value && was < ch.v)
                                        sweep = true;
                                if (!sweep) into[kv.Key] = kv.Value;
                            }
                        }
                        Merge("buttons", loaded != null ? loaded.buttons : null, _map.buttons);
                        Merge("withView", loaded != null ? loaded.withView : null, _map.withView);
                        Merge("withLT", loaded != null ? loaded.withLT : null, _map.withLT);
                        Merge("joystick", loaded != null ? loaded.joystick : null, _map.joystick);
                        // Saving the merged map at the current version keeps the sweep from
                        // running again on the next load.
                        if (was < MAP_VERSION)
                        {
                            write = true;
                            Debug.Log($"[INPUT] controller map upgraded from version {was} to {MAP_VERSION}");
                        }
                    }
                    if (write)
                    {
                        // The data directory may not exist yet on first run.
                        Directory.CreateDirectory(Application.persistentDataPath);
                        File.WriteAllText(path, JsonSerializer.Serialize(_map,
                            new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[INPUT] controller map: {e.Message}");
                }
                return _map;
            }
        }
        /// <summary>
        /// Splits a spec on '+' into keys: "LeftControl+Clear" gives [LeftControl, Clear]. Parsing
        /// ignores case, names that do not parse are skipped, and null or empty gives an empty
        /// array, which callers treat as unmapped.
        /// </summary>
        private static KeyCode[] Keys(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return Array.Empty<KeyCode>();
            var parts = spec.Split('+');
            var list = new System.Collections.Generic.List<KeyCode>();
            foreach (var p in parts)
                if (Enum.TryParse(p.Trim(), true, out KeyCode parsed)) list.Add(parsed);
            return list.ToArray();
        }

        /// <summary>
        /// Buttons not listed return null, which OnPadButton ignores.
        /// </summary>
        private static string ButtonName(Godot.JoyButton b) => b switch
        {
            Godot.JoyButton.A => "A", Godot.JoyButton.B => "B", Godot.JoyButton.X => "X", Godot.JoyButton.Y => "Y",
            Godot.JoyButton.LeftShoulder => "LB", Godot.JoyButton.RightShoulder => "RB",
            Godot.JoyButton.Start => "Start", Godot.JoyButton.Back => "View",
            Godot.JoyButton.LeftStick => "LeftStick", Godot.JoyButton.RightStick => "RightStick",
            Godot.JoyButton.DpadUp => "DpadUp", Godot.JoyButton.DpadDown => "DpadDown",
            Godot.JoyButton.DpadLeft => "DpadLeft", Godot.JoyButton.DpadRight => "DpadRight",
            _ => null,
        };
        /// <summary>
        /// Device -1 counts as a gamepad, as does any device Godot.Input.IsJoyKnown accepts; every
        /// other device uses the joystick table.
        /// </summary>
        private static bool IsGamepad(int device) => device == -1 || (device >= 0 && Godot.Input.IsJoyKnown(device));
        /// <summary>
        /// D-pad indices become hat names; any other index becomes "Button" plus index plus one, so
        /// index 0 is "Button1".
        /// </summary>
        private static string JoystickButtonName(Godot.JoyButton b) => b switch
        {
            Godot.JoyButton.DpadUp => "HatUp", Godot.JoyButton.DpadDown => "HatDown",
            Godot.JoyButton.DpadLeft => "HatLeft", Godot.JoyButton.DpadRight => "HatRight",
            _ => "Button" + ((int)b + 1),
        };
        private static void OnPadButton(int device, Godot.JoyButton b, bool pressed)
        {
            // a device Godot does not know as a gamepad reads the joystick table by button number
            if (!IsGamepad(device))
            {
                var raw = JoystickButtonName(b);
                if (pressed)
                {
                    var keys2 = Keys(PadMapping.joystick.GetValueOrDefault(raw));
                    if (keys2.Length == 0) return;
                    // Adding 2000 keeps raw joystick ids apart from gamepad button ids and the
                    // 1001/1002 trigger ids in _padHeld.
                    var id2 = (Godot.JoyButton)(2000 + (int)b);
                    _padHeld[(device, id2)] = keys2;
                    foreach (var k in keys2) Inject(k, true);
                    return;
                }
                if (_padHeld.Remove((device, (Godot.JoyButton)(2000 + (int)b)), out var held2))
                    for (int i = held2.Length - 1; i >= 0; i--) Inject(held2[i], false);
                return;
            }
            var name = ButtonName(b);
            if (name == null) return;
            // View is a layer: a press arms it, and a release taps ViewTap only if no withView
            // entry was used while it was held.
            if (name == "View")
            {
                if (pressed) { _viewHeld = true; _viewUsed = false; }
                else
                {
                    _viewHeld = false;
                    if (!_viewUsed) foreach (var k in Keys(PadMapping.buttons.GetValueOrDefault("ViewTap"))) Tap(k);
                }
                return;
            }
            PadPress(device, name, pressed, b);
        }
        /// <summary>
        /// Lookup order is withView, then withLT, then buttons. A button with no entry in an active
        /// layer falls through to the next table and does not mark that layer as used. The keys are
        /// stored under (device, id), so the release gives back what was pressed even if a layer
        /// changed in between.
        /// </summary>
        private static void PadPress(int device, string name, bool pressed, Godot.JoyButton id)
        {
            if (pressed)
            {
                string o;
                if (_viewHeld && PadMapping.withView.TryGetValue(name, out o)) _viewUsed = true;
                else if (_ltHeld && PadMapping.withLT.TryGetValue(name, out o)) _ltUsed = true;
                else PadMapping.buttons.TryGetValue(name, out o);
                var keys = Keys(o);
                // An unmapped or unparsable control stores nothing, so its release finds nothing
                // to undo.
                if (keys.Length == 0) return;
                _padHeld[(device, id)] = keys;
                foreach (var k in keys) Inject(k, true);
            }
            else if (_padHeld.Remove((device, id), out var held))
            {
                for (int i = held.Length - 1; i >= 0; i--) Inject(held[i], false);
            }
        }
        /// <summary>
        /// On a non-gamepad device the left stick is fixed to the arrows. Other axes use "AxisN-"
        /// and "AxisN+" entries, each only if it parses to exactly one key. The built-in joystick
        /// table has no such entries.
        /// </summary>
        private static void OnPadAxis(int device, Godot.JoyAxis axis, float v)
        {
            if (!IsGamepad(device))
            {
                if (axis == Godot.JoyAxis.LeftX) { Axis2(device, axis, v, KeyCode.LeftArrow, KeyCode.RightArrow); return; }
                if (axis == Godot.JoyAxis.LeftY) { Axis2(device, axis, v, KeyCode.UpArrow, KeyCode.DownArrow); return; }
                var an = "Axis" + ((int)axis + 1);
                var jn = Keys(PadMapping.joystick.GetValueOrDefault(an + "-"));
                var jp = Keys(PadMapping.joystick.GetValueOrDefault(an + "+"));
                if (jn.Length == 1 || jp.Length == 1) Axis2(device, axis, v,
                    jn.Length == 1 ? jn[0] : KeyCode.None, jp.Length == 1 ? jp[0] : KeyCode.None);
                return;
            }
            // On a gamepad the right stick drives A/D and Home/End, and the triggers go through
            // Trigger; any other axis is ignored.
            switch (axis)
            {
                case Godot.JoyAxis.LeftX: Axis2(device, axis, v, KeyCode.LeftArrow, KeyCode.RightArrow); break;
                case Godot.JoyAxis.LeftY: Axis2(device, axis, v, KeyCode.UpArrow, KeyCode.DownArrow); break;
                case Godot.JoyAxis.RightX: Axis2(device, axis, v, KeyCode.A, KeyCode.D); break;
                case Godot.JoyAxis.RightY: Axis2(device, axis, v, KeyCode.Home, KeyCode.End); break;
                case Godot.JoyAxis.TriggerLeft: Trigger(device, axis, v, "LT"); break;
                case Godot.JoyAxis.TriggerRight: Trigger(device, axis, v, "RT"); break;
            }
        }

        // an axis across two keys, on past AXIS_ON and off again inside AXIS_OFF
        private static void Axis2(int device, Godot.JoyAxis axis, float v, KeyCode neg, KeyCode pos)
        {
            // Example: v = -0.6 presses the negative key (-0.6 < -0.55); at -0.4 it stays held,
            // and at -0.3 (above -0.35) it is released. The positive slot is untouched throughout.
            SetAxisKey((device, axis, -1), neg, v < -AXIS_ON, v > -AXIS_OFF);
            SetAxisKey((device, axis, 1), pos, v > AXIS_ON, v < AXIS_OFF);
        }
        private static void SetAxisKey((int dev, Godot.JoyAxis, int sign) slot, KeyCode k, bool on, bool off)
        {
            // A direction with no key does nothing.
            if (k == KeyCode.None) return;
            bool held = _axisHeld.ContainsKey(slot);
            // The slot stores the key it pressed, so the release sends that same key.
            if (!held && on) { _axisHeld[slot] = k; Inject(k, true); }
            else if (held && off) { _axisHeld.Remove(slot); Inject(k, false); }
        }

        // the triggers act as buttons with the same thresholds; LT is a layer and gives
        // its own key only when released without another control used
        private static void Trigger(int device, Godot.JoyAxis axis, float v, string name)
        {
            _triggerOn.TryGetValue((device, axis), out bool on);
            // Ids 1001 and 1002 let the triggers share _padHeld and PadPress with real buttons.
            var b = axis == Godot.JoyAxis.TriggerLeft ? (Godot.JoyButton)1001 : (Godot.JoyButton)1002;
            // RT goes through PadPress, so it follows the layers too: with View held it sends
            // LeftControl+T by default.
            if (!on && v > AXIS_ON)
            {
                _triggerOn[(device, axis)] = true;
                if (name == "LT") { _ltHeld = true; _ltUsed = false; }
                else PadPress(device, name, true, b);
            }
            else if (on && v < AXIS_OFF)
            {
                _triggerOn[(device, axis)] = false;
                if (name == "LT")
                {
                    _ltHeld = false;
                    // A bare LT pull taps whatever buttons["LT"] holds, W by default.
                    if (!_ltUsed) foreach (var k in Keys(PadMapping.buttons.GetValueOrDefault("LT"))) Tap(k);
                }
                else PadPress(device, name, false, b);
            }
        }

        /// <summary>
        /// Releases every key held by this device's buttons and axes and forgets its trigger
        /// states. The layer flags are cleared for all pads because they are shared. Keys are
        /// copied to a list first so entries can be removed during the loop.
        /// </summary>
        private static void ReleaseDevice(int device)
        {
            foreach (var k in new System.Collections.Generic.List<(int, Godot.JoyButton)>(_padHeld.Keys))
            {
                if (k.Item1 != device || !_padHeld.Remove(k, out var held)) continue;
                for (int i = held.Length - 1; i >= 0; i--) Inject(held[i], false);
            }

            foreach (var k in new System.Collections.Generic.List<(int, Godot.JoyAxis, int)>(_axisHeld.Keys))
                if (k.Item1 == device && _axisHeld.Remove(k, out var held)) Inject(held, false);
            foreach (var k in new System.Collections.Generic.List<(int, Godot.JoyAxis)>(_triggerOn.Keys))
                if (k.Item1 == device) _triggerOn.Remove(k);
            _viewHeld = false;
            _viewUsed = false;
            _ltHeld = false;
            _ltUsed = false;
        }

        internal static void RaiseControllerChanged(int device, bool connected)
        {
            // Held keys are released before handlers run, so a handler never sees keys stuck down
            // from a vanished pad.
            if (!connected) ReleaseDevice(device);
            // On disconnect the name passed is the fixed word "controller".
            var name = connected ? Godot.Input.GetJoyName(device) : "controller";
            Debug.Log($"[INPUT] controller {(connected ? "connected" : "disconnected")}: {name} (device {device})");
            try
            {
                ControllerChanged?.Invoke(name, connected);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // -- engine ---------------------------------------------------------------------

        internal static void BeginFrame()
        {
            _down.Clear();
            _up.Clear();
            // keyboard keys Godot no longer reports as down are let go
            if (_kbHeld.Count > 0)
            {
                // A key is stale when _kbHeld still has it but neither the physical nor the
                // logical query reports it down, as when its release event never arrived.
                _kbStale.Clear();
                foreach (var k in _kbHeld)
                    if (_kbPhys.TryGetValue(k, out var p) &&
                        !Godot.Input.IsPhysicalKeyPressed(p) && !Godot.Input.IsKeyPressed(p))
                        _kbStale.Add(k);
                foreach (var k in _kbStale)
                {
                    _kbHeld.Remove(k);
                    _pending.Add((k, false));
                    Debug.Log($"[INPUT] {k} was stuck down: let go");
                }
            }

            DevicesBeginFrame();
            foreach (var (k, press) in _pending)
            {
                // Counts let several sources share a key. A left click outside the UI and pad X
                // both hold Clear, giving a count of 2; releasing the mouse leaves Clear held, and
                // only the second release adds it to _up. A release at count 0 is ignored, so
                // extra releases cannot go negative.
                _holdCount.TryGetValue(k, out int depth);
                if (press)
                {
                    _holdCount[k] = depth + 1;
                    if (depth == 0) { _held.Add(k); _down.Add(k); }
                }
                else if (depth > 0)
                {
                    _holdCount[k] = depth - 1;
                    if (depth == 1) { _held.Remove(k); _up.Add(k); }
                }
            }
            _pending.Clear();
            _anyDown = _pendAny;
            _pendAny = false;
            inputString = _pendString;
            _pendString = "";
        }

        internal static void OnEvent(Godot.InputEvent e)
        {
            if (e is Godot.InputEventKey k)
            {
                // Auto-repeat events are dropped, so each physical press counts once toward the
                // hold count.
                if (k.Echo) return;
                var key = Map(k);
                if (key == KeyCode.None) return;
                if (SelfTest.On) Debug.Log($"[KEYEV] {key} {(k.Pressed ? "down" : "up")}");
                if (k.Pressed)
                {
                    // A second press of a KeyCode already held, such as Tab and Backtab both
                    // mapping to Tab, is ignored. Likewise a release of a key not held is ignored,
                    // so it is never released twice.
                    if (!_kbHeld.Add(key)) return;
                    _kbPhys[key] = k.PhysicalKeycode != Godot.Key.None ? k.PhysicalKeycode : k.Keycode;
                }
                else { if (!_kbHeld.Remove(key)) return; }
                _pending.Add((key, k.Pressed));
                if (k.Pressed)
                {
                    _pendAny = true;
                    // text accumulates in event order: printable characters, then
                    // Backspace and Enter as control characters
                    long code = k.Unicode;
                    // One UTF-16 unit per character: 'a' (97) is appended, while codes below 32
                    // and above the Basic Multilingual Plane are dropped unless the key is
                    // Backspace or Enter.
                    if (code >= 32 && code < 0x10000) _pendString += (char)code;
                    else if (key == KeyCode.Backspace) _pendString += "\b";
                    else if (key == KeyCode.Return || key == KeyCode.KeypadEnter) _pendString += "\n";
                }
                return;
            }
            OnDeviceEvent(e);
        }

        internal static void Inject(KeyCode k, bool pressed)
        {
            // SelfTest.On turns on a log line for every device key event.
            if (SelfTest.On) Debug.Log($"[INPUT] {k} {(pressed ? "down" : "up")}");
            // Every device path ends in this call.
            _pending.Add((k, pressed));
            // Only presses count toward anyKeyDown.
            if (pressed) _pendAny = true;
        }

        /// <summary>
        /// Queues one release per count, so every key reaches zero at the next BeginFrame: a key at
        /// count 2 gets two releases and lands in _up once.
        /// </summary>
        internal static void ReleaseAll()
        {
            foreach (var kv in _holdCount)
                for (int i = 0; i < kv.Value; i++) _pending.Add((kv.Key, false));
            _kbHeld.Clear();
            DevicesReleaseAll();
        }

        /// <summary>
        /// Clears the sets and counts at once, without setting _up. Records already in _pending
        /// still apply at the next BeginFrame, and later releases for keys dropped here hit count 0
        /// and are ignored.
        /// </summary>
        public static void ResetInputAxes() { _held.Clear(); _down.Clear(); _up.Clear(); _holdCount.Clear(); }

        /// <summary>
        /// Any other case gives a visible cursor. The Player lookup runs on every call.
        /// </summary>
        internal static void UpdateCursor(bool focused)
        {
            // captured only while focused, outside the UI and with a player in the scene
            var want = focused && !PointerFree() && GameObject.FindGameObjectWithTag("Player") != null
                ? Godot.Input.MouseModeEnum.Captured : Godot.Input.MouseModeEnum.Visible;
            // Only assign when it changes.
            if (Godot.Input.MouseMode != want) Godot.Input.MouseMode = want;
        }
    }
}
