/*
 * Computes the plain round-area average used by both effects, and the four-lane integer vector
 * that both blur loops sum into. AverageBlur returns a function of y that returns a function of x.
 * Each inner call reads 1 + 2·circle[|n|] pixels from each row y + n, pins coordinates outside the
 * image to the nearest edge, and divides the summed channels by a count worked out in advance.
 * VectorInt chooses SSE4.1, SSE2, AdvSimd or scalar code for each operation.
 */
using PaintDotNet;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace Tortara.PaintDotNetEffects.Blurs
{
    public static class Transforms
    {

        /// <summary>
        /// Nothing is kept between pixels: every output pixel re-reads its whole neighbourhood, so
        /// the cost grows with the area of the circle.
        /// </summary>
        public static unsafe Func<int, Func<int, ColorBgra>> AverageBlur(
            this Surface source,
            int radius)
        {
            byte[] circle = Algorithms.CalculateCircle(radius);
            // This is the divisor for the final sum. The loops read 1 + 2·circle[|n|] pixels from
            // each row n, and the average is exact only when this count equals that total.
            int count = Algorithms.CountPixelsInCircle(circle);

            return y =>
            {
                return x =>
                {
                    VectorInt sum = VectorInt.Zero;
                    int xMax = source.Width - 1;

                    for (int n = -radius; n <= radius; n++)
                    {
                        // Rows past the top or bottom are replaced by the nearest edge row, so
                        // edge rows count more than once; e.g. with radius 2 at y = 0, row 0 is
                        // read for n = -2, -1 and 0.
                        ColorBgra* row = source.GetRowPointerUnchecked(Clamp(y + n, source.Height));

                        sum += new VectorInt(row + x);

                        for (int i = circle[Math.Abs(n)]; i > 0; i--)
                        {
                            sum += new VectorInt(row + Math.Max(x - i, 0));
                            sum += new VectorInt(row + Math.Min(x + i, xMax));
                        }

                    }

                    Vector result = sum.ToVector() / count;
                    return ColorBgra.FromUInt32(result.ToBgraUInt32());
                };
            };
        }

        /// <summary>
        /// Casting to uint turns negatives into huge values, so one compare checks both bounds:
        /// with max 10, Clamp(5) is 5, Clamp(-3) is 0 and Clamp(12) is 9.
        /// </summary>
        public static int Clamp(int i, int max) => (uint)i < (uint)max ? i : i <= 0 ? 0 : max - 1;
    }

    readonly struct VectorInt
    {
        private readonly Vector128<int> _data;

        public static VectorInt Zero
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new(Vector128<int>.Zero);
        }

        /// <summary>
        /// Zero-extends the four bytes of a ColorBgra, in memory order B, G, R, A, into four int
        /// lanes. The SSE4.1 load, the SSE2 double unpack against zero and the scalar
        /// mask-and-shift all give the same lane layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe VectorInt(ColorBgra* color)
        {
            if (Sse41.IsSupported)
            {
                _data = Sse41.ConvertToVector128Int32((byte*)color);
            }
            else if (Sse2.IsSupported)
            {
                Vector128<byte> zero = Vector128<byte>.Zero;
                Vector128<byte> sourceColor = Sse2.LoadScalarVector128((int*)color).AsByte();
                _data = Sse2.UnpackLow(
                    Sse2.UnpackLow(sourceColor, zero).AsUInt16(),
                    zero.AsUInt16())
                    .AsInt32();
            }
            else
            {
                uint data = *(uint*)color;
                _data = Vector128.Create(
                    data & 0xFF,
                    (data & 0xFF00) >> 8,
                    (data & 0xFF0000) >> 16,
                    (data & 0xFF000000) >> 24).AsInt32();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public VectorInt(int e0, int e1, int e2, int e3) : this(Vector128.Create(e0, e1, e2, e3))
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public VectorInt(Vector128<int> data)
        {
            _data = data;
        }

        /// <summary>
        /// Returns the sum of squared lane differences, alpha included, truncated to int; e.g.
        /// colours differing by 10 in blue and 20 in alpha give 100 + 400 = 500.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int DistSquare(VectorInt other)
        {
            Vector v1 = (this - other).ToVector();
            return (int)Vector.Dot(v1, v1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector ToVector() => new(_data);

        /// <summary>
        /// Adds lane by lane, using SSE2 or AdvSimd when present and element-by-element code
        /// otherwise; every path gives the same int results.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static VectorInt operator +(VectorInt left, VectorInt right)
        {
            if (Sse2.IsSupported)
            {
                return new VectorInt(Sse2.Add(left._data, right._data));
            }
            else if (AdvSimd.IsSupported)
            {
                return new VectorInt(AdvSimd.Add(left._data, right._data));
            }
            else
            {
                return new VectorInt(
                    left._data.GetElement(0) + right._data.GetElement(0),
                    left._data.GetElement(1) + right._data.GetElement(1),
                    left._data.GetElement(2) + right._data.GetElement(2),
                    left._data.GetElement(3) + right._data.GetElement(3));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static VectorInt operator -(VectorInt left, VectorInt right)
        {
            if (Sse2.IsSupported)
            {
                return new VectorInt(Sse2.Subtract(left._data, right._data));
            }
            else if (AdvSimd.IsSupported)
            {
                return new VectorInt(AdvSimd.Subtract(left._data, right._data));
            }
            else
            {
                return new VectorInt(
                    left._data.GetElement(0) - right._data.GetElement(0),
                    left._data.GetElement(1) - right._data.GetElement(1),
                    left._data.GetElement(2) - right._data.GetElement(2),
                    left._data.GetElement(3) - right._data.GetElement(3));
            }
        }
    }
}
