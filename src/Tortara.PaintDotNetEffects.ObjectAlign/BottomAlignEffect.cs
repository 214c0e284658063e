/*
 * Finds the lowest row of the selection's bounds and the lowest row holding a non-transparent
 * pixel inside the selection, then shifts the content down by the gap.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;

[PluginSupportInfo(typeof(BottomAlignEffect))]
public sealed class BottomAlignEffect : AlignEffect
{
    public BottomAlignEffect()
        : base(AlignEffect.Translator.Get("B"), Resources.AlignObjectsBottom)
    { }

    protected override unsafe void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var objectBottom = int.MinValue;
        var sourceBottom = int.MinValue;
        var rects = EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt();
        // Scan rectangles are visited from last to first, and each is walked upward from its
        // bottom row.
        for (var i = rects.Length - 1; i >= 0; i--)
        {
            var rect = rects[i];
            if (rect.Bottom > sourceBottom)
                sourceBottom = rect.Bottom;
            // A rectangle whose bottom row lies at or above the best row found so far cannot lower
            // it.
            if (rect.Bottom <= objectBottom + 1) continue;
            // Rows at or above the current best are not rescanned.
            var top = Math.Max(rect.Top, objectBottom + 1);
            for (var y = rect.Bottom - 1; y >= top; y--)
            {
                var curPtr = surface.GetPointPointerUnchecked(rect.Left, y);
                var end = curPtr + rect.Width;
                if (Algorithms.FindFirstNonTransparentPixel(curPtr, end) >= end) continue;
                objectBottom = y;
                break;
            }
        }
        _objectBottom = objectBottom;
        _sourceBottom = sourceBottom;
    }

    private int _objectBottom;
    private int _sourceBottom;

    /// <summary>
    /// Bottom is exclusive, hence the -1: with sourceBottom 100 and objectBottom 79 the shift is
    /// 20, so the last filled row lands on row 99. With no content objectBottom stays int.MinValue
    /// and nothing moves.
    /// </summary>
    protected override Point Translation
        => _objectBottom >= 0 ? new(0, _sourceBottom - _objectBottom - 1) : Point.Empty;
}
