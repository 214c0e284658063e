/*
 * Finds the topmost and bottommost rows that hold a non-transparent pixel inside the selection,
 * then shifts the content vertically so its centre meets the vertical centre of the selection
 * bounds. Each scan rectangle is searched downward for its first filled row and upward for its
 * last, but only when it could extend the range found so far.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;
[PluginSupportInfo(typeof(CenterVerticalAlignEffect))]
public sealed class CenterVerticalAlignEffect : AlignEffect
{
    public CenterVerticalAlignEffect()
        : base(AlignEffect.Translator.Get("CV"), Resources.AlignObjectsCenteredVertical)
    { }

    protected override void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var top = int.MaxValue;
        var bottom = int.MinValue;
        foreach (var rect in EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt())
        {
            // Only a rectangle that starts above the current top can raise it; when that rectangle
            // holds no content, its bottom cannot add anything either.
            if (rect.Top < top)
            {
                var rectTop = GetTop(surface, rect);
                if (rectTop < int.MaxValue)
                {
                    top = Math.Min(top, rectTop);
                    bottom = Math.Max(bottom, GetBottom(surface, rect));
                }
            }
            else if (rect.Bottom > bottom)
                bottom = Math.Max(bottom, GetBottom(surface, rect));
        }
        _objectTop = top;
        _objectBottom = bottom;
    }

    /// <summary>
    /// Returns the first row from the top that holds a non-transparent pixel, or int.MaxValue when
    /// the rectangle is empty.
    /// </summary>
    private static unsafe int GetTop(Surface surface, Rectangle rect)
    {
        for (var y = rect.Top; y < rect.Bottom; y++)
        {
            var curPtr = surface.GetPointPointerUnchecked(rect.Left, y);
            var end = curPtr + rect.Width;
            if (Algorithms.FindFirstNonTransparentPixel(curPtr, end) < end)
                return y;
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Returns the last row from the bottom that holds a non-transparent pixel, or int.MinValue
    /// when the rectangle is empty.
    /// </summary>
    private static unsafe int GetBottom(Surface surface, Rectangle rect)
    {
        for (var y = rect.Bottom - 1; y >= rect.Top; y--)
        {
            var curPtr = surface.GetPointPointerUnchecked(rect.Left, y);
            var end = curPtr + rect.Width;
            if (Algorithms.FindFirstNonTransparentPixel(curPtr, end) < end)
                return y;
        }
        return int.MinValue;
    }

    private int _objectTop;
    private int _objectBottom;

    protected override Point Translation
    {
        get
        {
            var b = EnvironmentParameters.SelectionBounds;
            // With no content found, _objectTop stays int.MaxValue and nothing moves.
            if (_objectTop >= b.Bottom) return Point.Empty;
            // Doubled coordinates keep centres whole: Top 0 and Height 50 give 50; an object
            // spanning rows 5..14 gives 10 + 10 = 20; (50 - 20) / 2 = 15 moves it to 20..29,
            // leaving 20 rows above and below.
            var bheight = 2 * b.Top + b.Height;
            var oheight = 2 * _objectTop + (1 + _objectBottom - _objectTop);
            return new(0, (bheight - oheight) / 2);
        }
    }
}
