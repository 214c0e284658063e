/*
 * Builds a drop shadow for the selection and masks it so only pixels near opaque source pixels or
 * their offset copies are kept. PrepareRendering runs first and computes opacityMask, a per-row
 * bit set, split across Future workers and merged with bitwise OR. LayerToRender then chains the
 * Transformations layers: alpha widening, an optional cache, alpha blur, then translation with
 * recoloring. It optionally blends the original over the shadow and returns transparent pixels
 * wherever the mask bit is clear. The mask is rebuilt only when the surface, the combined radius
 * or the offset changes.
 */
namespace Tortara.PaintDotNetEffects.DropShadow
{
    using PaintDotNet;
    using PaintDotNet.Effects;
    using Properties;
    using System;
    using System.Drawing;
    using System.Linq;

    [PluginSupportInfo(typeof(DropShadowEffect))]
    public class DropShadowEffect : SmartEffect
    {
        /// <summary>
        /// One bit per pixel; bit (x &amp; 31) of word x &gt;&gt; 5 in row y. A row is null when no
        /// bit in it was set.
        /// </summary>
        private uint[][] opacityMask;
        private const int MaxOpacity = 0xff;
        /// <summary>
        /// These four fields record the inputs the current opacityMask was built from, so
        /// PrepareRendering can tell whether the mask is stale.
        /// </summary>
        private Surface srcSurface;
        private int maskOffsetX;
        private int maskOffsetY;
        private int maskRadius;
        private SmartInt32Property offsetX;
        private SmartInt32Property offsetY;
        private SmartInt32Property wideningRadius;
        private SmartInt32Property opacity;
        private SmartColorProperty shadowColor;
        private SmartBooleanProperty keepOriginal;
        private SmartInt32Property blurRadius;
        /// <summary>
        /// Assumes PrepareRendering has already filled opacityMask.
        /// </summary>
        protected override Layer LayerToRender
        {
            get
            {
                // When nothing can show, no layer chain is built: the original is returned, or a
                // fully transparent layer if the original is not kept.
                if ((opacity == 0) || opacityMask.All(row => row == null))
                {
                    if (keepOriginal)
                    {
                        return Source;
                    }
                    return new Layer(y => (x => default(ColorBgra)));
                }
                Layer shadowLayer = EdgeExtendedSource.MaxAlpha(wideningRadius);
                // Blurring samples each widened pixel many times, and widening is itself a
                // neighborhood search. When both radii are nonzero, caching stops the widened
                // values being recomputed for every blur sample.
                if (wideningRadius * blurRadius > 0)
                {
                    Rectangle rectangle = EnvironmentParameters.GetSelection(SrcArgs.Bounds).GetBoundsInt();
                    rectangle.Inflate(blurRadius, blurRadius);
                    // The shadow at x reads the source at x - offsetX, so the cached region is the
                    // blur-inflated selection moved back by the offset.
                    rectangle.Offset(-offsetX, -offsetY);
                    shadowLayer = shadowLayer.Cache(rectangle);
                }
                Layer temp = shadowLayer.AverageBlurAlpha(blurRadius).TranslateAndChangeColor(offsetX, offsetY, shadowColor, opacity);
                // Source is the front layer, so the original is drawn over the shadow.
                Layer result = keepOriginal ? Source.AlphaBlend(temp) : temp;
                // Copying the field into a local keeps the returned layer on the mask it was built
                // with, even if a later PrepareRendering replaces the field.
                uint[][] currentOpacityMask = opacityMask;
                return new Layer(delegate(int y) {
                    uint[] lineMask = currentOpacityMask[y];
                    if (lineMask != null)
                    {
                        Func<int, ColorBgra> resulty = result(y);
                        return delegate(int x) {
                            // In C# an int shift uses only the low five bits of x, so 1 << x tests
                            // bit x & 31 of word x >> 5.
                            if (((lineMask[x >> 5]) & (1 << x)) != 0)
                            {
                                return resulty(x);
                            }
                            return default(ColorBgra);
                        };
                    }
                    return (x => default(ColorBgra));
                });
            }
        }

        protected override SmartProperty[] GetProperties()
        {
            // The default color is taken from the host's current primary color each time the
            // properties are requested.
            shadowColor.DefaultValue = EnvironmentParameters.PrimaryColor;
            return new SmartProperty[] { offsetX, offsetY, wideningRadius, blurRadius, opacity, shadowColor, keepOriginal };
        }

        protected override void PrepareRendering()
        {
            int radius = blurRadius + wideningRadius;
            // Any change in the surface, the sum of blur and widening radii, or either offset
            // rebuilds the mask; otherwise the previous one is reused.
            if (((SrcArgs.Surface != srcSurface) || (radius != maskRadius)) || ((offsetX != maskOffsetX) || (offsetY != maskOffsetY)))
            {
                maskOffsetX = offsetX;
                maskOffsetY = offsetY;
                maskRadius = radius;
                srcSurface = SrcArgs.Surface;
                Rectangle bounds = EnvironmentParameters.GetSelection(SrcArgs.Bounds).GetBoundsInt();
                // The scanned area is the selection grown by the radius, unioned with that area
                // moved by the negative offset, then clipped to the source bounds.
                bounds.Inflate(radius, radius);
                Rectangle rect2 = bounds;
                rect2.Offset(-maskOffsetX, -maskOffsetY);
                bounds = Rectangle.Union(bounds, rect2);
                bounds.Intersect(SrcArgs.Bounds);
                // Words per row, with one spare word. For example, a width of 100 gives 4 words,
                // covering 128 bits.
                int size = (srcSurface.Width / 0x20) + 1;
                int top = bounds.Top;
                // Roughly one worker per 64 rows of the scanned area; a single-core machine does
                // all the work on the calling thread.
                int concurrentFutures = (Environment.ProcessorCount == 1) ? 0 : (bounds.Height / 0x40);
                Future<uint[][]>[] futures = new Future<uint[][]>[concurrentFutures];
                for (int i = 0; i < futures.Length; i++)
                {
                    int localStart = top;
                    // Each worker gets height / (n + 1) rows. For a height of 130, n is 2 and each
                    // worker takes 43 rows, leaving 44 rows for the calling thread.
                    int localEnd = top = top + (bounds.Height / (concurrentFutures + 1));
                    futures[i] = Future.Create<uint[][]>(() => this.CreateMask(radius, bounds, localStart, localEnd, size));
                }
                // The calling thread scans the remaining rows while the workers run.
                this.opacityMask = this.CreateMask(radius, bounds, top, bounds.Bottom, size);
                // A pixel also marks rows around it, so bands overlap. Rows are therefore combined
                // with OR, and a null row simply adopts the other band's array.
                foreach (Future<uint[][]> future in futures)
                {
                    uint[][] otherOpacityMask = future.Result;
                    for (int i = 0; i < this.opacityMask.Length; i++)
                    {
                        if (this.opacityMask[i] == null)
                        {
                            this.opacityMask[i] = otherOpacityMask[i];
                        }
                        else if (otherOpacityMask[i] != null)
                        {
                            for (int j = 0; j < otherOpacityMask[i].Length; j++)
                            {
                                this.opacityMask[i][j] |= otherOpacityMask[i][j];
                            }
                        }
                        // Dropping the worker's reference makes the merged mask the only owner of
                        // an adopted row.
                        otherOpacityMask[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Scans rows [start, end) within bounds. For every pixel with nonzero alpha, it sets that
        /// pixel's own bit and a rectangle of bits around it, shifted by the offset. It returns a
        /// full-height array whose untouched rows stay null.
        /// </summary>
        private unsafe uint[][] CreateMask(int radius, Rectangle bounds, int start, int end, int size)
        {
            uint[][] maskPart = new uint[this.srcSurface.Height][];
            int right = bounds.Right;
            for (int y = start; y < end; y++)
            {
                // Rows from y - radius + offsetY to y + radius + offsetY, clamped to the surface.
                // Rows 0 and the last row get special start and end values.
                int sampleTop = (y == 0) ? 0 : Math.Max(0, (y - radius) + this.maskOffsetY);
                int sampleBottom = (y == (this.srcSurface.Height - 1)) ? y : Math.Min(this.srcSurface.Height - 1, (y + radius) + this.maskOffsetY);
                ColorBgra* ptr = (ColorBgra*) this.srcSurface.GetPointAddressUnchecked(bounds.Left, y);
                for (int x = bounds.Left; x < right; x++)
                {
                    if ((ptr->A != 0x00 ? 1 : 0) != 0)
                    {
                        uint[] line = maskPart[y] ?? (maskPart[y] = new uint[size]);
                        line[x >> 5] |= 1u << x;
                        // Columns are spanned the same way. For example, with x = 10, radius 2 and
                        // maskOffsetX 3, the span is 11..15.
                        int sampleLeft = (x == 0) ? 0 : Math.Max(0, (x - radius) + this.maskOffsetX);
                        int sampleRight = (x == (this.srcSurface.Width - 1)) ? x : Math.Min(this.srcSurface.Width - 1, (x + radius) + this.maskOffsetX);
                        uint leftMask = 0xffffffff << sampleLeft;
                        // Minus binds tighter than >>, so the shift is 31 - (sampleRight & 31),
                        // which keeps bits 0 through sampleRight & 31. For example, sampleRight 40
                        // keeps bits 0..8 of word 1.
                        uint rightMask = 0xffffffff >> (0x20 - (sampleRight & 0x1f)) - 1;
                        int startBits = sampleLeft >> 5;
                        int endBits = sampleRight >> 5;
                        // Across several words, the first and last words get partial masks and the
                        // words between are filled completely. If the start word lies after the
                        // end word, no span bits are set.
                        if (startBits < endBits)
                        {
                            for (int i = sampleTop; i <= sampleBottom; i++)
                            {
                                uint[] sample = maskPart[i] ?? (maskPart[i] = new uint[size]);
                                sample[startBits] |= leftMask;
                                sample[endBits] |= rightMask;
                                for (int j = startBits + 1; j < endBits; j++)
                                {
                                    sample[j] = uint.MaxValue;
                                }
                            }
                        }
                        else if (startBits == endBits)
                        {
                            // When the whole span lies in one word, the two partial masks are
                            // intersected.
                            uint maskBothEnds = leftMask & rightMask;
                            for (int i = sampleTop; i <= sampleBottom; i++)
                            {
                                (maskPart[i] ?? (maskPart[i] = new uint[size]))[startBits] |= maskBothEnds;
                            }
                        }
                    }
                    ptr++;
                }
            }
            return maskPart;
        }
    }
}
