/*
 * Finds the leftmost and rightmost columns that hold a non-transparent pixel inside the selection,
 * then shifts the content sideways so its horizontal centre meets that of the selection bounds.
 * Each row is scanned forward from the left edge for its first filled pixel and backward from the
 * right edge for its last.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;
[PluginSupportInfo(typeof(CenterHorizontalAlignEffect))]
public sealed class CenterHorizontalAlignEffect : AlignEffect
{
    public CenterHorizontalAlignEffect()
        : base(AlignEffect.Translator.Get("CH"), Resources.AlignObjectsCenteredHorizontal)
    { }

    protected override unsafe void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var left = int.MaxValue;
        var right = int.MinValue;
        foreach (var rect in EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt())
        {
            // Right is exclusive on the rectangle and inclusive on the object, so this skips
            // rectangles whose columns all lie within the span already found.
            if (rect.Left >= left && rect.Right <= right)
                continue;
            for (var y = rect.Top; y < rect.Bottom; y++)
            {
                var curPtr = surface.GetPointPointerUnchecked(rect.Left, y);
                var end = curPtr + rect.Width;
                var firstNonTransparent = Algorithms.FindFirstNonTransparentPixel(curPtr, end);
                if (firstNonTransparent >= end) continue;
                // The byte distance between the two pointers, divided by the pixel size, gives the
                // column within the rectangle.
                var firstNonTransparentX = (int)(((long)firstNonTransparent - (long)curPtr) / sizeof(ColorBgra)) + rect.Left;

                left = Math.Min(left, firstNonTransparentX);
                // The first filled pixel also seeds right, because a row may hold only that one
                // pixel.
                right = Math.Max(right, firstNonTransparentX);

                curPtr = surface.GetPointPointerUnchecked(rect.Right - 1, y);
                // The backward scan stops at the current right, since columns at or left of it
                // cannot widen the span.
                for (var x = rect.Right - 1; x > right; x--)
                {
                    if (curPtr->A > 0)
                    {
                        right = x;
                        break;
                    }
                    curPtr--;
                }
            }
        }
        _objectLeft = left;
        _objectRight = right;
    }
    private int _objectLeft;
    private int _objectRight;

    protected override Point Translation
    {
        get
        {
            var b = EnvironmentParameters.GetSelectionAsPdnRegion().GetBoundsInt();
            // When no content is found, _objectLeft stays int.MaxValue and the image is left in
            // place.
            if (_objectLeft >= b.Right) return Point.Empty;
            // Doubling both sides keeps the centres whole: bounds Left 20, Width 60 give 100; an
            // object spanning 30..39 gives 60 + 10 = 70; (100 - 70) / 2 = 15 moves it to 45..54,
            // leaving 25 pixels on each side.
            var bwidth = 2 * b.Left + b.Width;
            var owidth = 2 * _objectLeft + (1 + _objectRight - _objectLeft);
            return new((bwidth - owidth) / 2, 0);
        }
    }
}
