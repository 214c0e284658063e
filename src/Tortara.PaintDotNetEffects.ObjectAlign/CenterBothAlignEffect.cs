/*
 * Computes the inclusive bounding box of non-transparent pixels inside the selection and shifts it
 * so its centre meets the centre of the selection bounds on both axes. Each row is scanned twice:
 * forward from the left edge for the first filled pixel, then backward from the right edge for the
 * last.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;
[PluginSupportInfo(typeof(CenterBothAlignEffect))]
public sealed class CenterBothAlignEffect : AlignEffect
{
    public CenterBothAlignEffect()
        : base(AlignEffect.Translator.Get("CB"), Resources.AlignObjectsCenteredBoth)
    { }

    protected override unsafe void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var objectTop = int.MaxValue;
        var objectLeft = int.MaxValue;
        var objectRight = int.MinValue;
        var objectBottom = int.MinValue;
        foreach (var rect in EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt())
        {
            // A rectangle lying wholly inside the box found so far cannot enlarge it, so it is
            // skipped.
            if (rect.Bottom <= objectBottom + 1 && rect.Right <= objectRight + 1 && rect.Left >= objectLeft && rect.Top >= objectTop)
                continue;
            for (var y = rect.Top; y < rect.Bottom; y++)
            {
                var curPtr = surface.GetPointPointerUnchecked(rect.Left, y);
                var end = curPtr + rect.Width;
                var firstNonTransparent = Algorithms.FindFirstNonTransparentPixel(curPtr, end);
                if (firstNonTransparent >= end) continue;
                // The byte distance between the two pointers, divided by the pixel size, gives the
                // column offset within the rectangle.
                var firstNonTransparentX = (int)(((long)firstNonTransparent - (long)curPtr) / sizeof(ColorBgra)) + rect.Left;

                objectTop = Math.Min(objectTop, y);
                objectLeft = Math.Min(objectLeft, firstNonTransparentX);
                // The first filled pixel also seeds right, because a row with a single filled
                // pixel has no other column to supply it.
                objectRight = Math.Max(objectRight, firstNonTransparentX);
                objectBottom = Math.Max(objectBottom, y);

                curPtr = surface.GetPointPointerUnchecked(rect.Right - 1, y);
                // The backward scan stops once it reaches the current right, since columns at or
                // left of it cannot extend the box.
                for (var x = rect.Right - 1; x > objectRight; x--)
                {
                    if (curPtr->A > 0)
                    {
                        objectRight = x;
                        break;
                    }
                    curPtr--;
                }
            }
        }
        _objectTop = objectTop;
        _objectLeft = objectLeft;
        _objectRight = objectRight;
        _objectBottom = objectBottom;
    }
    private int _objectTop;
    private int _objectLeft;
    private int _objectRight;
    private int _objectBottom;

    protected override Point Translation
    {
        get
        {
            var b = EnvironmentParameters.SelectionBounds;
            // With no content found, _objectLeft stays int.MaxValue, which is never below Right,
            // so nothing moves.
            if (_objectLeft >= b.Right) return Point.Empty;
            // Doubled coordinates keep exact centres as integers: 2 * Left + Width is the left
            // edge plus the exclusive right edge. With Left 0 and Width 100 this gives 100; an
            // object spanning 10..29 gives 20 + 20 = 40; (100 - 40) / 2 = 30 moves it to 40..59,
            // leaving 40 pixels on each side. Odd differences are truncated by the integer
            // division.
            var bwidth = 2 * b.Left + b.Width;
            var owidth = 2 * _objectLeft + (1 + _objectRight - _objectLeft);
            var bheight = 2 * b.Top + b.Height;
            var oheight = 2 * _objectTop + (1 + _objectBottom - _objectTop);
            return new((bwidth - owidth) / 2, (bheight - oheight) / 2);
        }
    }
}
