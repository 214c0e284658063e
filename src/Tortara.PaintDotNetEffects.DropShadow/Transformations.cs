/*
 * Provides composable Layer operations. A Layer maps a row y to a function of x returning a pixel,
 * so per-row setup runs once and the returned function is called for each column. Blending, alpha
 * blur, caching, alpha widening and translate-with-recolor each wrap a source layer without
 * computing anything until pixels are requested. Only the cache stores pixels, and it can be
 * filled from several threads at once.
 */
namespace Tortara.PaintDotNetEffects.DropShadow
{
    using PaintDotNet;
    using System;
    using System.Drawing;
    using System.Threading;

    internal static class Transformations
    {
        private const int MaxOpacity = 0xff;

        /// <summary>
        /// Composites frontLayer over backLayer with straight-alpha weights.
        /// </summary>
        internal static Layer AlphaBlend(this Layer frontLayer, Layer backLayer)
        {
            return new Layer(delegate(int y) {
                Func<int, ColorBgra> frontLayerY = frontLayer(y);
                Func<int, ColorBgra> backLayerY = null;
                return delegate(int x) {
                    ColorBgra front = frontLayerY(x);
                    int frontOpacity = front.A;
                    if (frontOpacity == MaxOpacity)
                    {
                        return front;
                    }
                    // The back row is fetched only when a front pixel is not fully opaque, so
                    // fully opaque areas never evaluate the back layer.
                    ColorBgra back = (backLayerY ?? (backLayerY = backLayer(y)))(x);
                    if (frontOpacity == 0)
                    {
                        return back;
                    }
                    int backOpacity = back.A;
                    if (backOpacity != 0)
                    {
                        // For example, front alpha 128 over back alpha 255 gives a back weight of
                        // 127 and a combined alpha of 255, so the front color contributes 128/255.
                        double backCoef = ((MaxOpacity - frontOpacity) * backOpacity) / 255.0;
                        double frontCoef = frontOpacity;
                        double combinedAlpha = frontCoef + backCoef;
                        frontCoef /= combinedAlpha;
                        backCoef /= combinedAlpha;
                        return new ColorBgra { B = (byte) ((frontCoef * front.B) + (backCoef * back.B)), G = (byte) ((frontCoef * front.G) + (backCoef * back.G)), R = (byte) ((frontCoef * front.R) + (backCoef * back.R)), A = (byte) (combinedAlpha + 0.5) };
                    }
                    // A transparent back pixel leaves the front pixel unchanged.
                    return front;
                };
            });
        }

        /// <summary>
        /// Averages alpha over a disc of the given radius and returns a pixel with zero color
        /// channels. A radius below 1 returns the source unchanged.
        /// </summary>
        internal static Layer AverageBlurAlpha(this Layer source, double radius)
        {
            if (radius < 1.0)
            {
                return source;
            }
            // The squared radius is truncated. Radius 1 gives a plus shape of 5 samples; radius
            // 1.5 gives a squared radius of 2 and a full 3 by 3 block.
            int tempRadiusSqr = (int) (radius * radius);
            int tempRadiusFloor = (int) Math.Floor(radius);
            return new Layer(delegate(int y) {
                int radiusSqr = tempRadiusSqr;
                int radiusFloor = tempRadiusFloor;
                // All 2r + 1 source rows are requested up front, because every pixel in the row
                // reads all of them.
                Func<int, ColorBgra>[] sources = new Func<int, ColorBgra>[(2 * radiusFloor) + 1];
                for (int i = 0; i < sources.Length; i++)
                {
                    sources[i] = source(y + i - radiusFloor);
                }
                return delegate(int x) {
                    int sampleCount = (2 * radiusFloor) + 1;
                    int sum = 0;
                    for (int dy = -radiusFloor; dy <= radiusFloor; dy++)
                    {
                        Func<int, ColorBgra> sourcey = sources[dy + radiusFloor];
                        sum += sourcey(x).A;
                        int dx = dy * dy;
                        int k = 1;
                        // Adding 2k - 1 at each step keeps dx equal to dy² + k², so columns are
                        // added while the point stays inside the disc.
                        while ((dx = (dx + (2 * k)) - 1) <= radiusSqr)
                        {
                            sum += sourcey(x - k).A + sourcey(x + k).A;
                            sampleCount += 2;
                            k++;
                        }
                    }
                    // Adding half the count before dividing rounds the average to the nearest
                    // integer.
                    return new ColorBgra { A = (byte) (((sum + (((uint) sampleCount) / 2)) / sampleCount)) };
                };
            });
        }

        /// <summary>
        /// Memoizes source pixels inside bounds. Each pixel is computed at most once even when
        /// several threads read it together. Callers must stay within bounds; indices outside it
        /// fall outside the arrays.
        /// </summary>
        internal static Layer Cache(this Layer source, Rectangle bounds)
        {
            CacheItem[][] cache = new CacheItem[bounds.Height][];
            return new Layer(delegate(int y) {
                int boundsTop = bounds.Top;
                int boundsLeft = bounds.Left;
                int boundsWidth = bounds.Width;
                // Row arrays are created on demand and published with a compare-exchange, so
                // racing threads end up sharing whichever array was stored first.
                if (cache[y - boundsTop] == null)
                {
                    CacheItem[] localLine = new CacheItem[boundsWidth];
                    Thread.MemoryBarrier();
                    Interlocked.CompareExchange(ref cache[y - boundsTop], localLine, null);
                }
                CacheItem[] cacheLine = cache[y - boundsTop];
                Func<int, ColorBgra> sourcey = source(y);
                return delegate(int x) {
                    return Cache(ref cacheLine[x - boundsLeft], sourcey, x);
                };
            });
        }

        /// <summary>
        /// Widens alpha by taking the maximum over a disc of the given radius, and returns zero
        /// color channels. A radius below 1 returns the source unchanged.
        /// </summary>
        internal static Layer MaxAlpha(this Layer source, double radius)
        {
            if (radius < 1.0)
            {
                return source;
            }
            int tempRadiusSqr = (int) (radius * radius);
            int tempRadiusFloor = (int) Math.Floor(radius);
            return new Layer(delegate(int y) {
                int radiusSqr = tempRadiusSqr;
                int radiusFloor = tempRadiusFloor;
                Func<int, ColorBgra>[] sources = new Func<int, ColorBgra>[(2 * radiusFloor) + 1];
                // Only the center row is fetched up front; other rows are requested the first time
                // a pixel needs them.
                sources[radiusFloor] = source(y);
                return delegate(int x) {
                    byte newAlpha = sources[radiusFloor](x).A;
                    // A fully opaque center cannot grow, so the search is skipped.
                    if (newAlpha != MaxOpacity)
                    {
                        for (int dy = -radiusFloor; dy <= radiusFloor; dy++)
                        {
                            Func<int, ColorBgra> sourcey = sources[dy + radiusFloor] ?? (sources[dy + radiusFloor] = source(y + dy));
                            if (dy != 0)
                            {
                                byte alpha = sourcey(x).A;
                                if (alpha > newAlpha)
                                {
                                    newAlpha = alpha;
                                    if (newAlpha == MaxOpacity)
                                    {
                                        break;
                                    }
                                }
                            }
                            int dx = dy * dy;
                            int k = 1;
                            // Uses the same dy² + k² recurrence as the blur. For example, radius 2
                            // covers 13 pixels.
                            while ((dx = dx + (2 * k) - 1) <= radiusSqr)
                            {
                                byte alpha = sourcey(x - k).A;
                                if (alpha > newAlpha)
                                {
                                    newAlpha = alpha;
                                    if (newAlpha == MaxOpacity)
                                    {
                                        break;
                                    }
                                }
                                alpha = sourcey(x + k).A;
                                if (alpha > newAlpha)
                                {
                                    newAlpha = alpha;
                                    if (newAlpha == MaxOpacity)
                                    {
                                        break;
                                    }
                                }
                                k++;
                            }
                            // The breaks above leave only the inner loop; this check stops the row
                            // loop once 255 is reached.
                            if (newAlpha == MaxOpacity)
                            {
                                break;
                            }
                        }
                    }
                    return new ColorBgra { A = newAlpha };
                };
            });
        }

        /// <summary>
        /// Moves the source by (deltaX, deltaY) and replaces every color with the given one. It
        /// keeps the source alpha scaled by opacity / 255. Separate branches skip the subtraction
        /// when deltaX is 0 and skip the multiplication when opacity is full.
        /// </summary>
        internal static Layer TranslateAndChangeColor(this Layer source, int deltaX, int deltaY, ColorBgra color, int opacity)
        {
            Layer cachedNoDeltaXNoOpacityLayer = null;
            Layer cachedNoDeltaXLayer = null;
            Layer cachedNoOpacityLayer = null;
            Layer cachedLayer = null;
            if (deltaX == 0)
            {
                if (opacity == MaxOpacity)
                {
                    return cachedNoDeltaXNoOpacityLayer ?? (cachedNoDeltaXNoOpacityLayer = new Layer(delegate(int y) {
                        Func<int, ColorBgra> sourcey = source(y - deltaY);
                        ColorBgra localColor = color;
                        return delegate(int x) {
                            ColorBgra returnValue = localColor;
                            returnValue.A = sourcey(x).A;
                            return returnValue;
                        };
                    }));
                }
                return cachedNoDeltaXLayer ?? (cachedNoDeltaXLayer = new Layer(delegate(int y) {
                    Func<int, ColorBgra> sourcey = source(y - deltaY);
                    ColorBgra localColor = color;
                    return delegate(int x) {
                        ColorBgra returnValue = localColor;
                        // Integer division truncates. For example, alpha 200 at opacity 128 gives
                        // 25600 / 255 = 100.
                        returnValue.A = (byte) ((sourcey(x).A * opacity) / MaxOpacity);
                        return returnValue;
                    };
                }));
            }
            if (opacity == MaxOpacity)
            {
                return cachedNoOpacityLayer ?? (cachedNoOpacityLayer = new Layer(delegate(int y) {
                    Func<int, ColorBgra> sourcey = source(y - deltaY);
                    ColorBgra localColor = color;
                    return delegate(int x) {
                        ColorBgra returnValue = localColor;
                        // Reading at x - deltaX places the source pixel at x in the output at x +
                        // deltaX.
                        returnValue.A = sourcey(x - deltaX).A;
                        return returnValue;
                    };
                }));
            }
            return cachedLayer ?? (cachedLayer = new Layer(delegate(int y) {
                Func<int, ColorBgra> sourcey = source(y - deltaY);
                ColorBgra localColor = color;
                return delegate(int x) {
                    ColorBgra returnValue = localColor;
                    returnValue.A = (byte) ((sourcey(x - deltaX).A * opacity) / MaxOpacity);
                    return returnValue;
                };
            }));
        }

        /// <summary>
        /// Status 0 means empty, 1 means being computed and 2 means ready. The compare-exchange
        /// from 0 to 1 lets exactly one thread compute the pixel. A thread that sees 1 yields until
        /// the value is published, and one that sees 2 reads the stored color.
        /// </summary>
        private static ColorBgra Cache(ref CacheItem item, Func<int, ColorBgra> sourcey, int x)
        {
            if (item.Status != 2)
            {
                switch (Interlocked.CompareExchange(ref item.Status, 1, 0))
                {
                    case 0:
                    {
                        ColorBgra localSourceColor = sourcey(x);
                        item.Color = localSourceColor;
                        Thread.VolatileWrite(ref item.Status, 2);
                        return localSourceColor;
                    }
                    case 1:
                        do
                        {
                            Thread.Sleep(0);
                        }
                        while (Thread.VolatileRead(ref item.Status) != 2);
                        break;
                }
            }
            return item.Color;
        }

        /// <summary>
        /// One memoized pixel with its fill state; the Status protocol is handled by Cache.
        /// </summary>
        private struct CacheItem
        {
            public int Status;
            public ColorBgra Color;
        }
    }
}
