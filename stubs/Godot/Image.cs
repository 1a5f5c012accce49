// Stand-in for the Godot engine: an RGBA8 image that saves as PNG through StbImageWriteSharp,
// and the texture made from it.
using System;
using System.IO;
using StbImageWriteSharp;

namespace Godot;

public class Image
{
    public enum Format { Rgba8 = 5 }

    private int _width, _height;
    private byte[] _data;

    /// <summary>
    /// In this stub, useMipmaps and format are ignored and four bytes are kept for each pixel.
    /// Godot creates the image in the format asked for.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _data = new byte[width * height * 4] };

    public Vector2I GetSize() => new(_width, _height);

    public void SetPixel(int x, int y, Color color)
    {
        var offset = (y * _width + x) * 4;
        _data[offset] = (byte)Math.Clamp(color.R8, 0, 255);
        _data[offset + 1] = (byte)Math.Clamp(color.G8, 0, 255);
        _data[offset + 2] = (byte)Math.Clamp(color.B8, 0, 255);
        _data[offset + 3] = (byte)Math.Clamp(color.A8, 0, 255);
    }

    public Color GetPixel(int x, int y)
    {
        var offset = (y * _width + x) * 4;
        return Color.Color8(_data[offset], _data[offset + 1], _data[offset + 2], _data[offset + 3]);
    }

    public Error SavePng(string path)
    {
        using var stream = File.Create(path);
        new ImageWriter().WritePng(_data, _width, _height, ColorComponents.RedGreenBlueAlpha, stream);
        return Error.Ok;
    }
}

public class Texture2D
{
    private protected Image Image;

    public Image GetImage() => Image;
    public Vector2 GetSize() => Image.GetSize();
}

public class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image) => new() { Image = image };
}
