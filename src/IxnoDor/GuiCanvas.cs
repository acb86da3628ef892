using System;
using Godot;
using UnityEngine;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Texture = UnityEngine.Texture;
using Font = Godot.Font;
using Mathf = Godot.Mathf;

namespace IxnoDor
{
    // Immediate-mode GUI (the handful of calls the game uses), drawn with real
    // antialiased text on a CanvasItem layer above the world. Draw must use the canvas item's own
    // functions, so commands are recorded during OnGUI and replayed in _Draw.
    public partial class GuiCanvas : Control
    {
        private static GuiCanvas _instance;
        private static Font _font, _bold;
        private struct Cmd { public int Depth, Order; public System.Action Draw; }
        private static readonly System.Collections.Generic.List<Cmd> _cmds = new System.Collections.Generic.List<Cmd>();
        private static int _order;
        private static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex(@"<[^>]+>", System.Text.RegularExpressions.RegexOptions.Compiled);

        public override void _Ready()
        {
            _instance = this;
            // Ignoring the mouse keeps this full-rect overlay from taking input meant for the
            // world.
            MouseFilter = MouseFilterEnum.Ignore;
            FocusMode = FocusModeEnum.None;
            SetAnchorsPreset(LayoutPreset.FullRect);
            _font = ThemeDB.FallbackFont;
            _bold = new FontVariation { BaseFont = _font, VariationEmbolden = 0.8f };
        }

        public override void _Draw()
        {
            // The front-end has its own loading screen; OnGUI is an editor-style surface and its
            // stray first-frame commands would sit ON TOP of that screen rather than under the bar.
            if (LoadingCue.ShowBar)
                return;
            _cmds.Clear();
            // Order restarts every frame; it only has to rank commands recorded in the same _Draw.
            _order = 0;
            // OnGUI code sees a Repaint event, as it would during a normal repaint pass.
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in Runtime_Gui.Behaviours())
            {
                // Depth and colour are reset before each behaviour, so one behaviour's settings
                // never carry into the next.
                GUI.depth = 0;
                GUI.color = Color.white;
                int from = _cmds.Count;
                Runtime_Gui.CallOnGui(b);
                // mirror Unity: the depth a behaviour's OnGUI leaves set applies to all its commands
                int depth = GUI.depth;
                // Whatever GUI.depth the OnGUI call leaves set is applied to every command that
                // behaviour recorded, including commands recorded before the depth was changed.
                for (int i = from; i < _cmds.Count; i++) { var c = _cmds[i]; c.Depth = depth; _cmds[i] = c; }
            }
            // Unity canvas depth convention: lower value = drawn on TOP
            _cmds.Sort((a, b) => a.Depth != b.Depth ? b.Depth.CompareTo(a.Depth) : a.Order.CompareTo(b.Order));
            foreach (var c in _cmds)
                c.Draw();
        }

        /// <summary>
        /// Each command takes the next Order value, so a later command at the same depth draws over
        /// an earlier one.
        /// </summary>
        private static void Add(System.Action a) => _cmds.Add(new Cmd { Order = _order++, Draw = a });

        /// <summary>
        /// A font size of zero or less falls back to 14.
        /// </summary>
        private static int Size(GUIStyle s) => s.fontSize > 0 ? s.fontSize : 14;

        private static Font FontOf(GUIStyle s)
            => s.fontStyle == UnityEngine.FontStyle.Bold || s.fontStyle == UnityEngine.FontStyle.BoldAndItalic ? _bold : _font;

        internal static Vector2 Measure(string text, GUIStyle s, float width)
        {
            var f = FontOf(s) ?? ThemeDB.FallbackFont;
            // Tags are stripped so the measured size matches the text Label actually draws.
            text = s.richText ? Tags.Replace(text, "") : text;
            var v = f.GetMultilineStringSize(text, HorizontalAlignment.Left,
                (width > 0f && s.wordWrap) ? width : -1, Size(s));
            return new Vector2(v.X, v.Y);
        }

        internal static void Label(Rect r, string text, GUIStyle s, Color tint)
        {
            if (_instance == null) return;
            // Colour, text, size, wrap and alignment are taken when the label is recorded; the
            // font style is read from the style at replay.
            var col = s.normal.textColor * tint;
            text = s.richText ? Tags.Replace(text, "") : text;
            int fs = Size(s);
            bool wrap = s.wordWrap;
            var align = s.alignment;
            Add(() =>
            {
                var f = FontOf(s);
                // alignment enums: rows of three (upper, middle, lower), each left/centre/right
                var hAlign = (int)align % 3 == 0 ? HorizontalAlignment.Left
                           : (int)align % 3 == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Right;
                var lb = wrap ? TextServer.LineBreakFlag.MandatoryBreak | TextServer.LineBreakFlag.WordBound
                              : TextServer.LineBreakFlag.MandatoryBreak;
                var ext = f.GetMultilineStringSize(text, hAlign, r.width, fs, -1, lb);
                float y = r.y;
                int row = (int)align / 3; // 0 top, 1 centre, 2 bottom
                // For a 100-high rect with 20-high text, the text starts 40 below r.y.
                if (row == 1) y = r.y + (r.height - ext.Y) * 0.5f;
                else if (row == 2) y = r.y + r.height - ext.Y;
                // DrawMultilineString renders from the baseline of the first line
                _instance.DrawMultilineString(f, new Godot.Vector2(r.x, y + f.GetAscent(fs)), text,
                    hAlign, r.width, fs, -1, col.ToGodot(), lb);
            });
        }

        internal static void Box(Rect r, string text, Color tint)
        {
            // Rect alpha is 0.6 scaled by the tint alpha, so a tint alpha of 0.5 gives 0.3.
            Add(() => _instance.DrawRect(new Godot.Rect2(r.x, r.y, r.width, r.height),
                new Godot.Color(0.1f, 0.1f, 0.1f, 0.6f * tint.a)));
            // The label is recorded after the rect, so it draws on top of it.
            if (!string.IsNullOrEmpty(text))
                Label(r, text, new GUIStyle { alignment = TextAnchor.UpperCenter }, tint);
        }

        internal static void Texture(Rect r, Texture t, Color tint)
        {
            if (t == null) return;
            Add(() =>
            {
                var tex = t._godot;
                var dst = new Godot.Rect2(r.x, r.y, r.width, r.height);
                if (tex == null)
                    _instance.DrawRect(dst, tint.ToGodot()); // solid stand-in, never nothing
                else
                    _instance.DrawTextureRect(tex, dst, false, tint.ToGodot());
            });
        }
    }

    // A scene-built 2D node whose drawing is handed to the Paint delegate.
    public partial class FlatPainter : Node2D
    {
        public Action<FlatPainter> Paint;
        public override void _Draw()
        {
            Paint?.Invoke(this);
        }
    }

    // Full-surface loading bar. A CanvasLayer child of the bootstrap scene, so it draws over
    // whatever scene is mounting behind it (even mid-load, where the main thread drives the loop
    // itself). Fill follows LoadingCue.Fill; the bar hides when ShowBar clears.
    [Godot.ScriptPath("res://Engine/LoadingBar.cs")]
    public partial class LoadingBar : CanvasLayer
    {
        private static LoadingBar _instance;
        // One RenderingServer canvas item on the viewport's canvas -- never a scene node,
        // so it still renders while the main thread is busy mounting a scene in the SAME
        // frame.
        private Godot.Rid _item;
        private Godot.Font _font;
        private bool _shown;
        private static readonly Godot.Color Back = new Godot.Color(0.04f, 0.035f, 0.05f);
        private static readonly Godot.Color Track = new Godot.Color(0.18f, 0.16f, 0.14f);
        private static readonly Godot.Color Fill = new Godot.Color(0.86f, 0.68f, 0.32f);
        private static readonly Godot.Color Text = new Godot.Color(0.93f, 0.89f, 0.8f);

        public override void _Ready()
        {
            _instance = this;
            Layer = 120;
            // Always processing keeps the bar refreshing while the tree is paused.
            ProcessMode = ProcessModeEnum.Always;
            _font = ThemeDB.FallbackFont;
            _item = RenderingServer.CanvasItemCreate();
            RenderingServer.CanvasItemSetParent(_item, GetCanvas());
            RenderingServer.CanvasItemSetVisible(_item, false);
        }

        public override void _ExitTree()
        {
            if (_item.IsValid) RenderingServer.FreeRid(_item);
        }

        // Ordinary frames go through the canvas item too, so draw order never depends on
        // how Godot interleaves a CanvasLayer with anything else in the frame.
        public override void _Process(double delta)
        {
            Refresh();
        }

        private void Refresh()
        {
            bool on = LoadingCue.ShowBar;
            // The visibility call is made only when ShowBar changes.
            if (on != _shown)
            {
                _shown = on;
                RenderingServer.CanvasItemSetVisible(_item, on);
            }
            if (!on) return;
            var vp = GetViewport().GetVisibleRect().Size;
            // On a 1920-wide viewport, 60% is 1152, which is capped to 900, so the bar starts at x
            // = 510.
            float w = Mathf.Min(vp.X * 0.6f, 900f), h = 14f;
            var pos = new Godot.Vector2((vp.X - w) * 0.5f, vp.Y * 0.55f);
            // The item is cleared first, so draw commands do not pile up across refreshes.
            RenderingServer.CanvasItemClear(_item);
            RenderingServer.CanvasItemAddRect(_item, new Godot.Rect2(Godot.Vector2.Zero, vp), Back);
            RenderingServer.CanvasItemAddRect(_item, new Godot.Rect2(pos, new Godot.Vector2(w, h)), Track);
            RenderingServer.CanvasItemAddRect(_item,
                new Godot.Rect2(pos, new Godot.Vector2(w * LoadingCue.Fill, h)), Fill);
            const string label = "Loading...";
            var ext = _font.GetStringSize(label, HorizontalAlignment.Left, -1f, 34);
            // The text is centred horizontally and placed 28 above the bar.
            _font.DrawString(_item, new Godot.Vector2((vp.X - ext.X) * 0.5f, pos.Y - 28f),
                label, HorizontalAlignment.Left, -1f, 34, Text);
        }

        // The mount path calls this when a frame is about to be long: render the bar NOW
        // -- still fire-and-forget, the caller does the work regardless.
        private static bool _shot;
        internal static void DrawNow()
        {
            // Nothing is drawn without an instance, with the render loop disabled, or on a
            // headless display.
            if (_instance == null || !RenderingServer.RenderLoopEnabled ||
                DisplayServer.GetName() == "headless") return;
            _instance.Refresh();
            RenderingServer.ForceDraw();
            // One screenshot at most, taken once the fill passes 0.3 and "-loadshot" is followed
            // by a file path.
            if (!_shot && LoadingCue.Fill > 0.3f)
            {
                string[] a = System.Environment.GetCommandLineArgs();
                int k = System.Array.IndexOf(a, "-loadshot");
                if (k >= 0 && k + 1 < a.Length)
                {
                    // The flag is set before saving, so a failed save is not retried.
                    _shot = true;
                    var img = _instance.GetViewport().GetTexture().GetImage();
                    img.SavePng(a[k + 1]);
                }
            }
        }

        internal static void Hide()
        {
            if (_instance == null) return;
            // Clearing _shown lets the next Refresh show the bar again if ShowBar is still set.
            _instance._shown = false;
            RenderingServer.CanvasItemSetVisible(_instance._item, false);
        }
    }
}
