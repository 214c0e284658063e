/*
 * Holds a packed BGRA value, alpha in the top byte, as an immutable struct that ColorBgra converts
 * to implicitly by copying its bits; A and IsFullyTransparent read that top byte.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Tortara.PaintDotNetEffects
{
    public readonly struct Color
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Color FromUInt32(uint bgra)
            => new Color(bgra);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Color(uint bgra)
            => Bgra = bgra;

        public uint Bgra { get; }
        public uint A => Bgra >> 24;

        public bool IsFullyTransparent => (Bgra & 0xff000000) == 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Color(ColorBgra colorBgra)
            => new Color(colorBgra.Bgra);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator ColorBgra(Color color)
            => ColorBgra.FromUInt32(color.Bgra);
    }
}
