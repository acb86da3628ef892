// Stand-in for the Godot engine (GodotSharp): 2D canvas items, controls and fonts. Draw calls draw nothing;
// fonts measure text with fixed metrics so layout code gets sizes that grow with the text.
using System;

namespace Godot
{
public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }

public class TextServer : RefCounted
{
    [Flags]
    public enum LineBreakFlag : long
    {
        None = 0, Mandatory = 1, WordBound = 2, GraphemeBound = 4, Adaptive = 8, TrimEdgeSpaces = 16, TrimIndent = 32,
        /// <summary>The name the game uses (a later Godot's); the same flag as Mandatory.</summary>
        MandatoryBreak = Mandatory,
    }
    [Flags]
    public enum JustificationFlag : long
    {
        None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, ConstrainEllipsis = 16,
        SkipLastLine = 32, SkipLastLineWithVisibleChars = 64, DoNotSkipSingleLine = 128,
    }
    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation : long { Horizontal = 0, Vertical = 1 }
}

/// <summary>
/// A font with fixed metrics: every character advances 0.55 of the font size, the ascent is 1.07 and a
/// line 1.36 of it (about the proportions of Godot's default font).
/// </summary>
public class Font : Resource
{
    private const float Advance = 0.55f, Ascent = 1.07f, Line = 1.36f;

    public float GetAscent(int fontSize = 16) => fontSize * Ascent;
    public float GetHeight(int fontSize = 16) => fontSize * Line;

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.None,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new((text ?? "").Length * fontSize * Advance, fontSize * Line);

    /// <summary>Lines break at newlines, and with WordBound between words where a line would pass width.</summary>
    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, int maxLines = -1,
        TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.None,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        float adv = fontSize * Advance, widest = 0;
        int lines = 0;
        var paragraphs = (brkFlags & TextServer.LineBreakFlag.Mandatory) != 0 ? (text ?? "").Split('\n') : new[] { text ?? "" };
        foreach (var p in paragraphs)
        {
            int len = 0;
            foreach (var word in p.Split(' '))
            {
                // Only WordBound is followed here, so a word wider than width stays whole on its
                // line; in Godot, GraphemeBound or Adaptive in brkFlags would split such a word
                // between characters, and those flags are ignored here.
                bool wrap = (brkFlags & TextServer.LineBreakFlag.WordBound) != 0 && width > 0 && len > 0 && (len + 1 + word.Length) * adv > width;
                if (wrap) { widest = MathF.Max(widest, len * adv); lines++; len = word.Length; }
                else len += (len > 0 ? 1 : 0) + word.Length;
            }
            widest = MathF.Max(widest, len * adv);
            lines++;
        }
        if (maxLines > 0) lines = Math.Min(lines, maxLines);
        return new Vector2(widest, lines * fontSize * Line);
    }

    public void DrawString(Rid canvasItem, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.None,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
}

public class FontVariation : Font
{
    public Font BaseFont { get; set; }
    public float VariationEmbolden { get; set; }
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new Font();
    public static int FallbackFontSize { get; set; } = 16;
}

public partial class CanvasItem : Node
{
    public bool Visible { get; set; } = true;

    public virtual void _Draw() { }
    /// <summary>_Draw runs later in the same frame.</summary>
    public void QueueRedraw() => RedrawQueued = true;

    /// <summary>False when this item, a CanvasItem above it or the CanvasLayer it is in is hidden.</summary>
    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem c && !c.Visible) return false;
            if (n is CanvasLayer l) return l.Visible;
        }
        return true;
    }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color,
        float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, int maxLines = -1, Color? modulate = null,
        TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.None,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
}

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }

    public MouseFilterEnum MouseFilter { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    /// <summary>FullRect makes the control cover its viewport; the other presets keep its rect.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        if (preset != LayoutPreset.FullRect) return;
        Position = Vector2.Zero;
        // keepOffsets is ignored, and a control with no viewport is given a fixed 1920 by 1080
        // size. Godot instead sets the anchors and takes its size from the parent's rect once that
        // rect is known.
        Size = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
    }
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class CanvasLayer : Node
{
    private readonly Rid _canvas = Rid.Make();
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public Rid GetCanvas() => _canvas;
}
}
