/*
 * Base for the align effects: each subclass finds where the visible content sits inside the
 * selection in PrepareRendering and exposes the resulting pixel offset through Translation.
 * LayerToRender then builds a row-then-column pixel source that reads the original surface shifted
 * by that offset. Pixels outside the shifted selection bounds come out transparent, and so do
 * pixels outside the shifted selection shape when the selection is not a rectangle. A zero offset
 * returns Source as is.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;

namespace Tortara.PaintDotNetEffects.ObjectAlign;

public abstract class AlignEffect : SmartEffect
{
    protected AlignEffect(string name, Image image)
        : base(name, image, Translator.Get("OA"))
    { }

    protected static Translator Translator { get; } = new("Tortara.PaintDotNetEffects.ObjectAlign.Translations.xml");

    protected override Func<int, Func<int, ColorBgra>> LayerToRender
    {
        get
        {
            var translation = Translation;
            if (translation.IsEmpty) return Source;

            var selectionRegion = EnvironmentParameters.GetSelectionAsPdnRegion();
            // A single scan rectangle means the region equals its bounds, so the per-pixel
            // IsVisible test can be skipped.
            var isRectangle = selectionRegion.GetRegionScansReadOnlyInt().Length == 1;
            var translatedSelectionBounds = selectionRegion.GetBoundsInt();
            // The bounds move to where the content lands; rows and columns outside them render
            // transparent.
            translatedSelectionBounds.Offset(translation);
            var srcSurface = SrcArgs.Surface;
            return y =>
            {
                // The unsigned compare tests Top <= y < Top + Height in one step: with Top 10 and
                // y 9, y - Top is -1, which becomes 4294967295 and fails.
                if ((uint)(y - translatedSelectionBounds.Top) < (uint)translatedSelectionBounds.Height)
                {
                    if (isRectangle)
                    {
                        unsafe
                        {
                            // Offsetting the row pointer by -X makes srcRow[x] read source pixel
                            // (x - X, y - Y); with translation (3, 2), destination (10, 7) reads
                            // source (7, 5).
                            var srcRow = srcSurface.GetRowPointerUnchecked(y - translation.Y) - translation.X;
                            var sbLeft = translatedSelectionBounds.Left;
                            var sbWidth = translatedSelectionBounds.Width;
                            return x => (uint)(x - sbLeft) < (uint)sbWidth ? srcRow[x] : new ColorBgra();
                        }
                    }
                    else
                    {
                        var translatedy = y - translation.Y;
                        unsafe
                        {
                            var srcRow = srcSurface.GetRowPointerUnchecked(translatedy) - translation.X;
                            var translationx = translation.X;
                            var sbLeft = translatedSelectionBounds.Left;
                            var sbWidth = translatedSelectionBounds.Width;
                            var selectionRegionLocal = selectionRegion;
                            // The point is mapped back into source coordinates and tested against
                            // the original, unshifted region.
                            return x => (uint)(x - sbLeft) < (uint)sbWidth && selectionRegionLocal.IsVisible(new Point(x - translationx, translatedy)) ? srcRow[x] : new ColorBgra();
                        }
                    }
                }
                return Layers.TransparentLine();
            };
        }
    }

    /// <summary>
    /// Whole-pixel offset added to content positions; Point.Empty leaves the image unchanged.
    /// </summary>
    protected abstract Point Translation { get; }
}
