/*
 * Stands in for Paint.NET's render arguments: the surface an effect reads or writes.
 */
using System.Drawing;

namespace PaintDotNet;

public sealed class RenderArgs
{
    public RenderArgs(Surface surface) => Surface = surface;

    public Surface Surface { get; }
    public Rectangle Bounds => Surface.Bounds;
    public int Width => Surface.Width;
    public int Height => Surface.Height;
}
