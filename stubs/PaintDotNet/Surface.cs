/*
 * Stands in for Paint.NET's image surface: rows of ColorBgra, top to bottom, in pinned memory, so
 * the raw row pointers that effects keep stay valid.
 */
using System;
using System.Drawing;

namespace PaintDotNet;

public sealed unsafe class Surface
{
    private readonly ColorBgra[] pixels;

    public Surface(int width, int height)
    {
        Width = width;
        Height = height;
        pixels = GC.AllocateArray<ColorBgra>(width * height, pinned: true);
    }

    public int Width { get; }
    public int Height { get; }
    public Rectangle Bounds => new(0, 0, Width, Height);

    /// <summary>
    /// Only the array's bounds are checked, so an x past the end of a row reads the start of the
    /// next row instead of throwing as Paint.NET's Surface does.
    /// </summary>
    public ColorBgra this[int x, int y]
    {
        get => pixels[y * Width + x];
        set => pixels[y * Width + x] = value;
    }

    public ColorBgra* GetRowPointerUnchecked(int y) => GetPointPointerUnchecked(0, y);

    public ColorBgra* GetPointPointerUnchecked(int x, int y)
    {
        fixed (ColorBgra* first = pixels)
            return first + (long)y * Width + x;
    }

    public ColorBgra* GetPointAddressUnchecked(int x, int y) => GetPointPointerUnchecked(x, y);

    public void CopySurface(Surface source, Rectangle[] rois, int startIndex, int length)
    {
        for (int i = startIndex; i < startIndex + length; i++)
            for (int y = rois[i].Top; y < rois[i].Bottom; y++)
                new Span<ColorBgra>(source.GetPointPointerUnchecked(rois[i].Left, y), rois[i].Width)
                    .CopyTo(new Span<ColorBgra>(GetPointPointerUnchecked(rois[i].Left, y), rois[i].Width));
    }

    public void Fill(Rectangle rect, ColorBgra color)
    {
        for (int y = rect.Top; y < rect.Bottom; y++)
            new Span<ColorBgra>(GetPointPointerUnchecked(rect.Left, y), rect.Width).Fill(color);
    }
}
