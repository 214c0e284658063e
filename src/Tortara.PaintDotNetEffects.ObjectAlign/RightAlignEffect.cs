/*
 * Finds the rightmost selection edge and the rightmost column holding a non-transparent pixel
 * inside the selection, then shifts the content right so that column sits just inside the edge.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;
[PluginSupportInfo(typeof(RightAlignEffect))]
public sealed class RightAlignEffect : AlignEffect
{
    public RightAlignEffect()
        : base(AlignEffect.Translator.Get("R"), Resources.AlignObjectsRight)
    { }

    protected override void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var right = int.MinValue;
        var sourceRight = int.MinValue;
        foreach (var rect in EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt())
        {
            if (rect.Right > sourceRight)
                sourceRight = rect.Right;
            // Only a rectangle whose right edge passes the best column found so far can improve
            // it.
            if (rect.Right > right)
                right = GetRight(surface, rect, right);
        }
        this.objectRight = right;
        this.sourceRight = sourceRight;
    }

    /// <summary>
    /// Each row is scanned leftward from the right edge, and the scan stops at the best column so
    /// far, so later rows check fewer columns. Returns min when nothing new is found.
    /// </summary>
    private static unsafe int GetRight(Surface surface, Rectangle rect, int min)
    {
        var left = min;
        for (var y = rect.Top; y < rect.Bottom; y++)
        {
            var curPtr = surface.GetPointPointerUnchecked(rect.Right - 1, y);
            for (int x = rect.Right - 1, stop = Math.Max(left, rect.Left); x >= stop; x--)
            {
                if (curPtr->A > 0)
                {
                    left = x;
                    break;
                }
                curPtr--;
            }
        }
        return left;
    }

    private int objectRight;
    private int sourceRight;

    protected override Point Translation
        => objectRight > int.MinValue ? new(sourceRight - objectRight - 1, 0) : Point.Empty;
}
