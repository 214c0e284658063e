/*
 * Builds layers as functions from row y to functions from column x to a pixel: either all
 * transparent, whose pixels are default(ColorBgra), or one solid colour.
 */
using PaintDotNet;
using System;
using System.Numerics;
using System.Runtime.Intrinsics.X86;

namespace Tortara.PaintDotNetEffects
{
    public static class Layers
    {
        public static Func<int, Func<int, ColorBgra>> Transparent()
            => y => TransparentLine();

        public static Func<int, ColorBgra> TransparentLine()
            => x => default(ColorBgra);

        public static Func<int, Func<int, ColorBgra>> SolidColor(ColorBgra color)
            => y => x => color;
    }
}
