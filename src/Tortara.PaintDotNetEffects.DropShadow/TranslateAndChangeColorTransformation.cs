/*
 * Wraps a row-function source so result pixel (x, y) reads source pixel (x − deltaX, y − deltaY)
 * and keeps only its alpha, painted in the shadow colour. With an opaque colour the source alpha
 * is copied as is; otherwise it is scaled by colour alpha / 255. Separate lambdas for zero deltaX
 * and opaque colour skip the subtraction or the multiply.
 */
using System;
using PaintDotNet;

namespace Tortara.PaintDotNetEffects.DropShadow;

internal static class TranslateAndChangeColorTransformation
{
    internal static Func<int, Func<int, ColorBgra>> TranslateAndChangeColor(this Func<int, Func<int, ColorBgra>> source, int deltaX
                                                                , int deltaY, ColorBgra color)
    {
        if (deltaX == 0)
        {
            if (color.A == 0xFF)
            {
                // Keeps only blue, green and red. Because & binds tighter than |, each pixel ORs
                // in just the source's top byte.
                var outerColor = ColorBgra.FromUInt32(color.Bgra & 0x00FF_FFFFU);
                return y =>
                {
                    var sourceY    = source(y - deltaY);
                    var localColor = outerColor;
                    return x => ColorBgra.FromUInt32(localColor.Bgra | sourceY(x).Bgra & 0xFF00_0000U);
                };
            }

            return y =>
            {
                var sourceY = source(y - deltaY);
                var localColor   = color;
                return x =>
                {
                    var shadowColor = localColor.Bgra;
                    // Shift and & bind tighter than |, giving the colour's low 24 bits plus the
                    // scaled alpha. For example, source alpha 128 with colour alpha 255 gives
                    // 32640, and (32641 × 257) >> 16 = 128.
                    return ColorBgra.FromUInt32(shadowColor & 0x00FF_FFFFU | DivideBy255(sourceY(x).A * (shadowColor >> 24)) << 24);
                };
            };
        }
        if (color.A == 0xFF)
        {
            var outerColor = ColorBgra.FromUInt32(color.Bgra & 0x00FF_FFFFU);
            return y =>
            {
                var sourceY    = source(y - deltaY);
                var localDeltaX = deltaX;
                var localColor  = outerColor;
                return x => ColorBgra.FromUInt32(localColor.Bgra | sourceY(x - localDeltaX).Bgra & 0xFF00_0000U);
            };
        }
        return y =>
        {
            var sourceY    = source(y - deltaY);
            var localDeltaX = deltaX;
            var localColor  = color;
            return x =>
            {
                var shadowColor = localColor.Bgra;
                return ColorBgra.FromUInt32(shadowColor & 0x00FF_FFFFU | DivideBy255(sourceY(x - localDeltaX).A * (shadowColor >> 24)) << 24);
            };
        };
    }

    /// http://mathoverflow.net/a/62024
    internal static uint DivideBy255(uint i) => (i + 1) * 257 >> 16;
}
