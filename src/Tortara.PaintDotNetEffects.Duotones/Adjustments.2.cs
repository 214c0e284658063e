/*
 * Builds per-pixel Adjustment mappings that recolor an image with only two colors. AdditiveDuotone
 * treats the colors as RGB vectors and maps each source pixel to a mix f1·a + f2·b, with both
 * weights pushed into the range 0 to 1. When one color is black, or the two colors are collinear,
 * it falls back to a projection onto a single color. BestColor turns the float or int channel sums
 * into a ColorBgra and scales them down when a channel exceeds 255. SubtractiveDuotone reuses the
 * additive mapping in inverted color space.
 */
using PaintDotNet;

namespace Tortara.PaintDotNetEffects.Duotones
{
    public static class Adjustments
    {
        /// <summary>
        /// Inverts the blue, green and red bytes and keeps alpha, so 0xFF102030 becomes 0xFFEFDFCF;
        /// applying it twice returns the input.
        /// </summary>
        private static uint Negative(uint bgra)
        {
            return (~bgra & 0x00ffffff) | (bgra & 0xff000000);
        }

        /// <summary>
        /// Used when both colors are black: every pixel becomes black and keeps its own alpha.
        /// </summary>
        private static ColorBgra BlackAlpha(ColorBgra s)
        {
            return new ColorBgra() { A = s.A };
        }

        /// <summary>
        /// Picks one of three mappings from the two colors: all black, projection onto one color,
        /// or a two-color mix. The alpha of a and b never reaches the output; each result takes the
        /// source pixel's alpha.
        /// </summary>
        public static Adjustment AdditiveDuotone(ColorBgra a, ColorBgra b)
        {
            // The 0x00ffffff mask drops alpha, so only the RGB channels decide whether a color
            // counts as black.
            if ((a.Bgra & 0x00ffffff) == 0 && (b.Bgra & 0x00ffffff) == 0)
            {
                return new Adjustment(BlackAlpha);
            }

            // Moves a black color into a, so that the later test for a black a catches the
            // single-color case.
            if ((b.Bgra & 0x00ffffff) == 0)
            {
                var swap = b.Bgra; b.Bgra = a.Bgra; a.Bgra = swap;
            }

            // These three equalities say that every component of the cross product of a and b is
            // zero, so the colors are collinear; a black color always passes. For such colors the
            // Gram determinant used below would be zero, so they are merged into one color. The
            // products stay at or below 65025, so int cannot overflow.
            if (a.R * b.G == b.R * a.G &&
                a.B * b.G == b.B * a.G &&
                a.R * b.B == b.R * a.B)
            {
                // Example: a = (R 100, G 50, B 0) and b = (R 200, G 100, B 0) sum to (300, 150,
                // 0). The max is 300, so the sum scales to (255, 127, 0) and keeps its hue.
                int r = a.R + b.R, g = a.G + b.G, b_ = a.B + b.B;
                int max = r > g ? r : g;
                if (b_ > max)
                {
                    max = b_;
                }
                if (max > 255)
                {
                    r = r * 255 / max;
                    g = g * 255 / max;
                    b_ = b_ * 255 / max;
                }
                // a becomes black, so the single-color branch below runs with the merged color in
                // b.
                a = default(ColorBgra);
                b = new ColorBgra() { B = (byte)b_, G = (byte)g, R = (byte)r, A = 255 };
            }

            if ((a.Bgra & 0x00ffffff) == 0)
            {
                var color = b;
                var cc = color.R * color.R + color.G * color.G + color.B * color.B; // color color dot product = |color|^2

                return
                    s =>
                    {
                        var cs = s.R * color.R + s.G * color.G + s.B * color.B; // color shade
                        ColorBgra result;

                        // A pixel whose projection lies past the color itself gets the full color,
                        // which caps the weight at 1.
                        if (cs > cc)
                        {
                            result = color;
                            result.A = s.A;
                            return result;
                        }

                        // Example: color (R 200, G 100, B 0) and pixel (100, 100, 100) give cs
                        // 30000 and cc 50000, so the factor is 0.6 and the output is (120, 60, 0).
                        var factor = (float)cs / cc;

                        return BestColor(factor * color.B, factor * color.G, factor * color.R, s.A);
                    };
            }

            {
                Adjustment adtPerpendicular = null;
                {
                    Adjustment adtLinearDependent = null;
                    {
                        float aa = a.R * a.R + a.G * a.G + a.B * a.B; // a a dot product = |a|^2
                        float bb = b.R * b.R + b.G * b.G + b.B * b.B; // b b dot product = |b|^2
                        float ab = a.R * b.R + a.G * b.G + a.B * b.B; // a b dot product
                        var _a = a; var _b = b;
                        // The Gram determinant of a and b, used as the divisor when solving for
                        // the two weights; it is nonzero here because collinear colors were merged
                        // above.
                        float denom = aa * bb - ab * ab;
                        // The full-strength mix a + b, scaled by the int BestColor when a channel
                        // exceeds 255; it is returned whenever both weights saturate.
                        var maxColor = BestColor(_a.B + _b.B, _a.G + _b.G, _a.R + _b.R, 255);

                        // A zero a·b means the colors share no nonzero channel, so denom reduces
                        // to aa·bb and the weights separate into cs/aa and cs2/bb.
                        if (ab == 0)
                        {
                            if (adtPerpendicular == null)
                            {
                                adtPerpendicular =
                                    s =>
                                    {
                                        var cs = s.R * _a.R + s.G * _a.G + s.B * _a.B; // color shade
                                        var cs2 = s.R * _b.R + s.G * _b.G + s.B * _b.B; // color shade2
                                        var factor1 = (bb * cs) / denom;
                                        var factor2 = (aa * cs2) / denom;

                                        // Each weight is capped at 1, and when both reach 1 the
                                        // precomputed full mix is used. Neither weight can be
                                        // negative here, because all channel values are
                                        // nonnegative.
                                        if (factor1 >= 1)
                                        {
                                            if (factor2 >= 1)
                                            {
                                                var maxcolor2 = maxColor;
                                                maxcolor2.A = s.A;
                                                return maxcolor2;
                                            }

                                            factor1 = 1;
                                        }
                                        if (factor2 > 1)
                                        {
                                            factor2 = 1;
                                        }

                                        return BestColor(factor1 * _a.B + factor2 * _b.B, factor1 * _a.G + factor2 * _b.G, factor1 * _a.R + factor2 * _b.R, s.A);
                                    };
                            }
                            return adtPerpendicular;
                        }

                        if (adtLinearDependent == null)
                        {
                            adtLinearDependent =
                                s =>
                                {
                                    var cs = s.R * _a.R + s.G * _a.G + s.B * _a.B; // color shade
                                    var cs2 = s.R * _b.R + s.G * _b.G + s.B * _b.B; // color shade2
                                    // Solves the normal equations f1·aa + f2·ab = cs and f1·ab +
                                    // f2·bb = cs2 by Cramer's rule, giving the least-squares
                                    // weights of s in the plane spanned by a and b.
                                    var factor1 = (bb * cs - ab * cs2) / denom;
                                    var factor2 = (aa * cs2 - ab * cs) / denom;

                                    // A weight outside 0..1 moves the pixel onto an edge of the
                                    // region where both weights lie in 0..1. For f1 below 0, the
                                    // segment from black to b is tried first; for example, a cs2
                                    // equal to half of bb gives b at half strength.
                                    if (factor1 < 0)
                                    {
                                        if (cs2 < bb)
                                        {
                                            var factor = cs2 / bb;
                                            return BestColor(factor * _b.B, factor * _b.G, factor * _b.R, s.A);
                                        }

                                        // (s − b)·a measures how far along a the pixel lies from
                                        // the full-b corner. Below 0 the result clamps to b, below
                                        // aa it is b plus a fraction of a, and otherwise it is the
                                        // full mix.
                                        float det = (s.R - _b.R) * _a.R + (s.G - _b.G) * _a.G + (s.B - _b.B) * _a.B;

                                        if (det < 0)
                                        {
                                            var bcolor = _b;
                                            bcolor.A = s.A;
                                            return bcolor;
                                        }

                                        if (det < aa)
                                        {
                                            var factor = det / aa;
                                            return BestColor(_b.B + factor * _a.B, _b.G + factor * _a.G, _b.R + factor * _a.R, s.A);
                                        }

                                        var color1 = maxColor;
                                        color1.A = s.A;
                                        return color1;
                                    }

                                    // The same as the f1 case above, with the roles of a and b
                                    // swapped.
                                    if (factor2 < 0)
                                    {
                                        if (cs < aa)
                                        {
                                            var factor = cs / aa;
                                            return BestColor(factor * _a.B, factor * _a.G, factor * _a.R, s.A);
                                        }

                                        float det = (s.R - _a.R) * _b.R + (s.G - _a.G) * _b.G + (s.B - _a.B) * _b.B;

                                        if (det < 0)
                                        {
                                            var acolor = _a;
                                            acolor.A = s.A;
                                            return acolor;
                                        }

                                        if (det < bb)
                                        {
                                            var factor = det / bb;
                                            return BestColor(_a.B + factor * _b.B, _a.G + factor * _b.G, _a.R + factor * _b.R, s.A);
                                        }

                                        var color1 = maxColor;
                                        color1.A = s.A;
                                        return color1;
                                    }

                                    // f1 above 1 with f2 not negative: if both weights saturate
                                    // the result is the full mix; otherwise the pixel moves along
                                    // b from the full-a corner.
                                    if (factor1 > 1)
                                    {
                                        if (factor2 >= 1)
                                        {
                                            var maxcolor2 = maxColor;
                                            maxcolor2.A = s.A;
                                            return maxcolor2;
                                        }

                                        float det = (s.R - _a.R) * _b.R + (s.G - _a.G) * _b.G + (s.B - _a.B) * _b.B;

                                        if (det < bb)
                                        {
                                            var factor = det / bb;
                                            return BestColor(_a.B + factor * _b.B, _a.G + factor * _b.G, _a.R + factor * _b.R, s.A);
                                        }

                                        var color1 = maxColor;
                                        color1.A = s.A;
                                        return color1;

                                    }

                                    // f2 above 1 with f1 in 0..1: the pixel moves along a from the
                                    // full-b corner, capped at the full mix.
                                    if (factor2 > 1)
                                    {
                                        float det = (s.R - _b.R) * _a.R + (s.G - _b.G) * _a.G + (s.B - _b.B) * _a.B;

                                        if (det < aa)
                                        {
                                            var factor = det / aa;
                                            return BestColor(_b.B + factor * _a.B, _b.G + factor * _a.G, _b.R + factor * _a.R, s.A);
                                        }

                                        var color1 = maxColor;
                                        color1.A = s.A;
                                        return color1;
                                    }

                                    // Both weights lie in 0..1, so the output is the weighted mix
                                    // itself.
                                    return BestColor(factor1 * _a.B + factor2 * _b.B, factor1 * _a.G + factor2 * _b.G, factor1 * _a.R + factor2 * _b.R, s.A);
                                };
                        }

                        return adtLinearDependent;
                    }
                }
            }
        }

        /// <summary>
        /// Clamps int channel sums into bytes. When any channel exceeds 255, all three are scaled
        /// by 255 / max so their ratio is kept; for example, (300, 150, 0) becomes (255, 127, 0).
        /// </summary>
        private static ColorBgra BestColor(int b, int g, int r, byte a)
        {
            var max = b > g ? b : g;
            if (r > max) max = r;

            if (max <= 255)
            {
                return ColorBgra.FromBgra((byte)b, (byte)g, (byte)r, a);
            }

            return ColorBgra.FromBgra((byte)(b * 255 / max), (byte)(g * 255 / max), (byte)(r * 255 / max), a);
        }

        /// <summary>
        /// Float version: in-range channels are rounded by adding 0.5 and truncating. Above 255,
        /// the channels are scaled by 255 / max and truncated, so (510, 255, 100) becomes (255,
        /// 127, 50).
        /// </summary>
        private static ColorBgra BestColor(float b, float g, float r, byte a)
        {
            var max = b > g ? b : g;
            if (r > max) max = r;

            if (max <= 255)
            {
                return ColorBgra.FromBgra((byte)(b + 0.5), (byte)(g + 0.5), (byte)(r + 0.5), a);
            }

            return ColorBgra.FromBgra((byte)(b * 255 / max), (byte)(g * 255 / max), (byte)(r * 255 / max), a);
        }

        /// <summary>
        /// Ink-on-paper duotone: the inks are inverted so that subtractive mixing becomes additive.
        /// Each pixel is inverted before the additive mapping, and the result is inverted back.
        /// Alpha passes through, since Negative keeps it.
        /// </summary>
        public static Adjustment SubtractiveDuotone(ColorBgra a, ColorBgra b)
        {
            a.Bgra = Negative(a.Bgra);
            b.Bgra = Negative(b.Bgra);

            // Built once and captured by the returned mapping, so the setup is not repeated for
            // each pixel.
            var adt = AdditiveDuotone(a, b);

            return
                s =>
                {
                    s.Bgra = Negative(s.Bgra);
                    // Example: a white pixel inverts to black, the additive mapping sends black to
                    // black because both shades are 0, and inverting again gives white paper.
                    s.Bgra = Negative(adt(s).Bgra);

                    return s;
                };
        }
    }
}
