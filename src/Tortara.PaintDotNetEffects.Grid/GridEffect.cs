/*
 * Draws a grid of lines over the source image into the destination. A row is a line where y % v ==
 * 0, and a column is a line where a countdown based on h reaches zero. OnRender reads the three
 * property values and picks one routine. The choice depends on whether the color is opaque (plain
 * stores) or partly transparent (AlphaBlendNonTransparentFront), and on which spacings are 0 or 1.
 * Every routine writes all pixels of the rects from startIndex to startIndex + length - 1 and
 * copies off-line pixels from the source. Positions are absolute image coordinates, so each rect
 * can be rendered on its own.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using Tortara.PaintDotNetEffects;

namespace Tortara.PaintDotNetEffects.Grid
{
    /// <summary>
    /// The effect keeps no per-render state: every render routine reads the spacings and the color
    /// from its properties again when it runs.
    /// </summary>
    [PluginSupportInfo(typeof(GridEffect))]
    public sealed class GridEffect
        : SmartEffectBase
    {
        private static Translator Translator { get; } = new Translator("Tortara.PaintDotNetEffects.Grid.Translations.xml");

        /// <summary>
        /// _horizontalDistance sets the spacing of the vertical lines (the x1 column counter), and
        /// _verticalDistance sets the spacing of the horizontal lines (rows where y % v == 0). So a
        /// zero horizontal distance leaves only horizontal lines.
        /// </summary>
        private readonly SmartInt32Property _horizontalDistance;
        private readonly SmartInt32Property _verticalDistance;
        private readonly SmartColorProperty _color;

        private static EffectOptions EffectOptions { get; } = new EffectOptions
        {
            Flags = EffectFlags.Configurable,
            RenderingSchedule = EffectRenderingSchedule.DrawAndFinish
        };

        public GridEffect()
            : base(Translator.Get("Grid"), Properties.Resources.Grid, Translator.Get("Render"), EffectOptions)
        {
            _horizontalDistance = new(Translator.Get("Horizontal Distance")) { MaxValue = 1000, DefaultValue = 10 };
            _verticalDistance = new(Translator.Get("Vertical Distance")) { MaxValue = 1000, DefaultValue = 10 };
            _color = new(Translator.Get("Color"), true);
        }

        /// <summary>
        /// Sets the color's default to the current primary color each time the properties are
        /// built, then returns them in this fixed order.
        /// </summary>
        protected override SmartProperty[] GetProperties()
        {
            _color.DefaultValue = EnvironmentParameters.PrimaryColor;

            return new SmartProperty[]
            {
                _horizontalDistance,
                _verticalDistance,
                _color
            };
        }

        /// <summary>
        /// Gives each case its own routine, so the inner loops never branch on color or spacing.
        /// The checks run in order: plain copy, then opaque versus blended, and within each,
        /// spacing 1 before spacing 0 before the full grid. Because of this order, every later
        /// routine gets nonzero spacings for the modulo operations it takes.
        /// </summary>
        protected override void OnRender(Rectangle[] renderRects, int startIndex, int length)
        {
            var h = _horizontalDistance.Value;
            var v = _verticalDistance.Value;
            var c = _color.Value;

            // With both spacings zero there are no lines, and with alpha 0 the color adds nothing,
            // so these rects are a straight copy of the source.
            if ((h == 0 && v == 0) || c.A == 0)
            {
                DstArgs.Surface.CopySurface(SrcArgs.Surface, renderRects, startIndex, length);
                return;
            }

            // An opaque color fully replaces a line pixel, so the routines below store it directly
            // instead of blending.
            if (c.A == 255)
            {
                // A spacing of 1 makes every row (v) or every column (h) a line. For example, v =
                // 1 gives y % 1 == 0 for every y, so the whole rect takes the color whatever the
                // other spacing is.
                if (h == 1 || v == 1)
                {
                    for (int i = startIndex; i < (startIndex + length); ++i)
                    {
                        DstArgs.Surface.Fill(renderRects[i], c);
                    }
                    return;
                }
                // Reaching here with h == 0 means v is neither 0 nor 1, so
                // DrawSolidHorizontalLines never takes y % 0.
                if (h == 0)
                {
                    DrawSolidHorizontalLines(renderRects, startIndex, length);
                    return;
                }
                if (v == 0)
                {
                    DrawSolidVerticalLines(renderRects, startIndex, length);
                    return;
                }
                DrawSolidGrid(renderRects, startIndex, length);
                return;
            }

            // Same order of checks as the opaque branch, but here the alpha is between 1 and 254,
            // so line pixels are blended.
            if (h == 1 || v == 1)
            {
                DrawAlphaBlendAll(renderRects, startIndex, length);
                return;
            }
            if (h == 0)
            {
                DrawAlphaBlendHorizontalLines(renderRects, startIndex, length);
                return;
            }
            if (v == 0)
            {
                DrawAlphaBlendVerticalLines(renderRects, startIndex, length);
                return;
            }
            DrawAlphaBlendGrid(renderRects, startIndex, length);
        }

        /// <summary>
        /// Blends the color over every pixel. It is used when a spacing of 1 makes every pixel part
        /// of a line.
        /// </summary>
        private unsafe void DrawAlphaBlendAll(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    var src = SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    // x only counts rect.Width pixels; src and dst are what actually move along
                    // the row.
                    for (int x = rect.Width; x > 0; --x)
                    {
                        *dst = AlphaBlendNonTransparentFront(c, *src);
                        ++src;
                        ++dst;
                    }
                }
            }
        }

        /// <summary>
        /// Colors only rows whose absolute y is a multiple of v. For example, v = 10 colors rows 0,
        /// 10 and 20 in any rect that contains them, so lines stay aligned across neighboring
        /// rects.
        /// </summary>
        private unsafe void DrawSolidHorizontalLines(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;
            int v = _verticalDistance.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    // The span is rect.Width long, so Fill and CopyTo touch only this rect's part
                    // of the row.
                    var dst = new Span<ColorBgra>(DstArgs.Surface.GetPointPointerUnchecked(rect.X, y), rect.Width);
                    if (y % v == 0)
                    {
                        dst.Fill(c);
                    }
                    else
                    {
                        var src = new ReadOnlySpan<ColorBgra>(SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y), rect.Width);
                        src.CopyTo(dst);
                    }
                }
            }
        }

        /// <summary>
        /// Picks rows the same way as DrawSolidHorizontalLines, but blends line rows pixel by pixel
        /// and copies other rows as one block.
        /// </summary>
        private unsafe void DrawAlphaBlendHorizontalLines(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;
            int v = _verticalDistance.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    var src = SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    if (y % v == 0)
                    {
                        for (int x = rect.Width; x > 0; --x)
                        {
                            *dst = AlphaBlendNonTransparentFront(c, *src);
                            ++src;
                            ++dst;
                        }
                    }
                    else
                    {
                        new ReadOnlySpan<ColorBgra>(src, rect.Width).CopyTo(new Span<ColorBgra>(dst, rect.Width));
                    }
                }
            }
        }

        /// <summary>
        /// Draws only vertical lines. It counts x1 down to the next line column instead of taking x
        /// % h for every pixel.
        /// </summary>
        private unsafe void DrawSolidVerticalLines(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;
            int h = _horizontalDistance.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    // For h = 4 and rect.X = 6, 6 % 4 = 2 gives x1 = 2. Columns 6 and 7 are
                    // copied, and column 8 gets the color. x1 is set again on every row because
                    // the inner loop uses it up.
                    int x1 = (rect.X % h == 0) ? 0 : (h - rect.X % h);

                    var src = SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    for (int x = rect.X; x < rect.Right; ++x)
                    {
                        if (x1 == 0)
                        {
                            *dst = c;
                            x1 = h; // back at the beginning of a pattern
                        }
                        else
                        {
                            *dst = *src;
                        }
                        // This decrement also runs right after the reset, so storing h there
                        // leaves h - 1 (3 for h = 4), and the next line falls at column 12.
                        --x1;
                        ++src;
                        ++dst;
                    }
                }
            }
        }

        /// <summary>
        /// The blended version of DrawSolidVerticalLines. The source pixel is read once into p and
        /// used by both branches.
        /// </summary>
        private unsafe void DrawAlphaBlendVerticalLines(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;
            int h = _horizontalDistance.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    int x1 = (rect.X % h == 0) ? 0 : (h - rect.X % h);

                    var src = SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    for (int x = rect.X; x < rect.Right; ++x)
                    {
                        ColorBgra p = *src;
                        if (x1 == 0)
                        {
                            *dst = AlphaBlendNonTransparentFront(c, p);
                            x1 = h; // back at the beginning of a pattern
                        }
                        else
                        {
                            *dst = p;
                        }
                        --x1;
                        ++src;
                        ++dst;
                    }
                }
            }
        }

        /// <summary>
        /// A row on a multiple of v is filled whole, since its crossings with vertical lines would
        /// get the same color anyway. Any other row uses the x1 column counter.
        /// </summary>
        private unsafe void DrawSolidGrid(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;
            int v = _verticalDistance.Value;
            int h = _horizontalDistance.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    // dst is taken once per row. The counter loop advances it, while a filled row
                    // reaches it through a span.
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    if (y % v == 0)
                    {
                        new Span<ColorBgra>(dst, rect.Width).Fill(c);
                    }
                    else
                    {
                        int x1 = (rect.X % h == 0) ? 0 : (h - rect.X % h);

                        var src = SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                        for (int x = rect.X; x < rect.Right; ++x)
                        {
                            if (x1 == 0)
                            {
                                *dst = c;
                                x1 = h; // back at the beginning of a pattern
                            }
                            else
                            {
                                *dst = *src;
                            }
                            --x1;
                            ++src;
                            ++dst;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Line rows are blended whole and never pass through the column counter. So each crossing
        /// of a horizontal and a vertical line is blended once, not twice.
        /// </summary>
        private unsafe void DrawAlphaBlendGrid(Rectangle[] renderRects, int startIndex, int length)
        {
            ColorBgra c = _color.Value;
            int v = _verticalDistance.Value;
            int h = _horizontalDistance.Value;

            for (int rectIndex = startIndex; rectIndex < (startIndex + length); ++rectIndex)
            {
                ref Rectangle rect = ref renderRects[rectIndex];

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    var src = SrcArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    var dst = DstArgs.Surface.GetPointPointerUnchecked(rect.X, y);
                    if (y % v == 0)
                    {
                        for (int x = rect.Width; x > 0; --x)
                        {
                            *dst = AlphaBlendNonTransparentFront(c, *src);
                            ++src;
                            ++dst;
                        }
                    }
                    else
                    {
                        // Same countdown as in DrawAlphaBlendVerticalLines; src and dst were
                        // already placed at rect.X for this row above.
                        int x1 = (rect.X % h == 0) ? 0 : (h - rect.X % h);

                        for (int x = rect.X; x < rect.Right; ++x)
                        {
                            ColorBgra p = *src;
                            if (x1 == 0)
                            {
                                *dst = AlphaBlendNonTransparentFront(c, p);
                                x1 = h; // back at the beginning of a pattern
                            }
                            else
                            {
                                *dst = p;
                            }
                            --x1;
                            ++src;
                            ++dst;
                        }
                    }
                }
            }
        }
    }
}
