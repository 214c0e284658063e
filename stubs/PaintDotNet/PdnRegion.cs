/*
 * Stands in for Paint.NET's selection region: the union of the rectangles it is made of.
 */
using System.Drawing;
using System.Linq;

namespace PaintDotNet;

public sealed class PdnRegion
{
    private readonly Rectangle[] scans;

    public PdnRegion(Rectangle[] scans) => this.scans = scans;

    public Rectangle[] GetRegionScansReadOnlyInt() => scans;

    public Rectangle GetBoundsInt() => scans.Aggregate(Rectangle.Union);

    public bool IsVisible(Point point) => scans.Any(r => r.Contains(point));
}
