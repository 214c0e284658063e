/*
 * Finds the leftmost selection edge and the leftmost column holding a non-transparent pixel inside
 * the selection, then shifts the content left so that column meets the edge.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects.ObjectAlign.Properties;

namespace Tortara.PaintDotNetEffects.ObjectAlign;
[PluginSupportInfo(typeof(LeftAlignEffect))]
public sealed class LeftAlignEffect : AlignEffect
{
    public LeftAlignEffect()
        : base(AlignEffect.Translator.Get("L"), Resources.AlignObjectsLeft)
    { }

    protected override void PrepareRendering()
    {
        var surface = SrcArgs.Surface;
        var objectLeft = int.MaxValue;
        var sourceLeft = int.MaxValue;
        foreach (var rect in EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansReadOnlyInt())
        {
            if (rect.Left < sourceLeft)
                sourceLeft = rect.Left;
            // Only a rectangle that starts left of the best column found so far can improve it.
            if (rect.Left < objectLeft)
                objectLeft = GetLeft(surface, rect, objectLeft);
        }

        _objectLeft = objectLeft;
        _sourceLeft = sourceLeft;
    }

    /// <summary>
    /// Searches only the columns left of max; each filled pixel found narrows the search for later
    /// rows. It returns early once content sits at rect.Left, since nothing further left exists in
    /// the rectangle, and returns max unchanged when nothing is found.
    /// </summary>
    private static unsafe int GetLeft(Surface surface, Rectangle rect, int max)
    {
        var right = Math.Min(rect.Right, max);
        for (var y = rect.Top; y < rect.Bottom; y++)
        {
            var basePtr = surface.GetRowPointerUnchecked(y);
            var firstFilled = Algorithms.FindFirstNonTransparentPixel(basePtr + rect.Left, basePtr + right);
            // Pointer arithmetic on the row start gives the absolute column.
            var firstFilledX = (int)(firstFilled - basePtr);
            if (firstFilledX >= right) continue;
            right = firstFilledX;
            max = firstFilledX;
            if (max <= rect.Left)
                return max;
        }
        return max;
    }

    private int _objectLeft;
    private int _sourceLeft;

    protected override Point Translation
        => _objectLeft < int.MaxValue ? new(_sourceLeft - _objectLeft, 0) : Point.Empty;
}
