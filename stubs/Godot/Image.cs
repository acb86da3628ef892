// Stand-in for the Godot engine (GodotSharp): images and textures. An image keeps its size; pixels are not kept.
using System.IO;

namespace Godot
{
public class Image : Resource
{
    public enum Format : long
    {
        L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgba4444 = 6, Rgb565 = 7, Rf = 8, Rgf = 9, Rgbf = 10,
        Rgbaf = 11, Rh = 12, Rgh = 13, Rgbh = 14, Rgbah = 15,
    }
    public enum Interpolation : long { Nearest = 0, Bilinear = 1, Cubic = 2, Trilinear = 3, Lanczos = 4 }

    private int _width, _height;

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height };

    /// <summary>Reads the size from a PNG or JPEG file; null when the file is missing or neither.</summary>
    public static Image LoadFromFile(string path)
    {
        if (!File.Exists(path)) { GD.PrintErr("Cannot open file '" + path + "'."); return null; }
        var b = File.ReadAllBytes(path);
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return CreateEmpty(Big(b, 16, 4), Big(b, 20, 4), false, Format.Rgba8);
        // JPEG: the size is in the first start-of-frame marker (C0..CF, except C4, C8, CC).
        for (int i = 2; b.Length > 1 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length; i += 2 + Big(b, i + 2, 2))
        {
            int m = b[i + 1];
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return CreateEmpty(Big(b, i + 7, 2), Big(b, i + 5, 2), false, Format.Rgb8);
        }
        GD.PrintErr("Unrecognized image: " + path);
        return null;
    }

    private static int Big(byte[] b, int at, int n)
    {
        int v = 0;
        for (int i = 0; i < n; i++) v = (v << 8) | b[at + i];
        return v;
    }

    public void SetPixel(int x, int y, Color color) { }
    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        _width = width;
        _height = height;
    }
    /// <summary>No pixels are kept, so nothing is written.</summary>
    public Error SavePng(string path) => Error.Ok;
    public Error SaveJpg(string path, float quality = 0.75f) => Error.Ok;
}

public class Texture : Resource { }

public class Texture2D : Texture
{
    public virtual Image GetImage() => null;
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
}

public class ImageTexture : Texture2D
{
    private Image _image;
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
    public override Image GetImage() => _image;
    public override int GetWidth() => _image?.GetWidth() ?? 0;
    public override int GetHeight() => _image?.GetHeight() ?? 0;
}

/// <summary>What a viewport shows: a blank image of the viewport's size.</summary>
public class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;
    public ViewportTexture() { }
    internal ViewportTexture(Viewport viewport) { _viewport = viewport; }
    private Vector2I Size => _viewport?.ViewSize ?? default;
    public override Image GetImage() => Image.CreateEmpty(Size.X, Size.Y, false, Image.Format.Rgba8);
    public override int GetWidth() => Size.X;
    public override int GetHeight() => Size.Y;
}
}
