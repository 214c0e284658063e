/*
 * Finds the topmost selection edge and the topmost row holding a non-transparent pixel inside the
 * selection, then shifts the content up so that row meets the edge.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;
[PluginSupportInfo(typeof(TopAlignEffect))]
public sealed class TopAlignEffect : AlignEffect
{
    public TopAlignEffect()
        : base(AlignEffect.Translator.Get("T"), Resources.AlignObjectsTop)
    { }

    protected override void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var top = int.MaxValue;
        var sourceTop = int.MaxValue;
        foreach (var rect in EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt())
        {
            sourceTop = Math.Min(sourceTop, rect.Top);
            // Only a rectangle starting above the best row found so far can improve it.
            if (rect.Top < top)
                top = Math.Min(top, GetTop(surface, rect, top));
        }
        _objectTop = top;
        _sourceTop = sourceTop;
    }

    /// <summary>
    /// Rows at or below max cannot improve the result, so the scan ends there. Returns the first
    /// filled row, or max when there is none.
    /// </summary>
    private static unsafe int GetTop(Surface surface, Rectangle rect, int max)
    {
        for (int y = rect.Top, end = Math.Min(max, rect.Bottom); y < end; y++)
        {
            var basePtr = surface.GetRowPointerUnchecked(y);
            var firstFilled = Algorithms.FindFirstNonTransparentPixel(basePtr + rect.Left, basePtr + rect.Right);
            if (firstFilled < basePtr + rect.Right)
                return y;
        }
        return max;
    }

    private int _objectTop;
    private int _sourceTop;

    protected override Point Translation
        => _objectTop < int.MaxValue ? new(0, _sourceTop - _objectTop) : Point.Empty;
}
