/*
 * Finds the first pixel with zero alpha, or the first with non-zero alpha, between two pointers,
 * and builds a circle table with a pixel count. The scans use the widest vector instructions the
 * processor reports and test eight or four pixels per load. A plain loop covers whatever the
 * vector code leaves, so every path returns the same pointer, or end when nothing matches.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using PaintDotNet;

namespace Tortara.PaintDotNetEffects
{
    public static class Algorithms
    {
        public static unsafe ColorBgra* FindFirstTransparentPixel(
            ColorBgra* src, ColorBgra* end)
        {
            if (Avx2.IsSupported)
            {
                ColorBgra* src2 = end - 8;
                if (src <= src2)
                {
                    var zero = Vector256<byte>.Zero;
                    do
                    {
                        // Each zero byte sets one mask bit, and 0x88888888 keeps bit 3 of every
                        // 4-byte pixel, which is its alpha byte. The trailing-zero count divided
                        // by four is therefore the pixel index: if only pixel 2 is transparent,
                        // bit 11 is set and 11 >> 2 = 2.
                        uint bits = (uint)Avx2.MoveMask(
                            Avx2.CompareEqual(zero, Avx.LoadVector256((byte*)src)))
                            & 0x88888888;
                        if (bits != 0)
                            return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                        src += 8;
                    } while (src < src2);

                    // The tail re-reads the last eight pixels, overlapping ones already checked.
                    // If none is transparent, the mask is 0, its trailing-zero count is 32, and
                    // src2 + 8 is end.
                    src = src2;

                    {
                        uint bits = (uint)Avx2.MoveMask(
                            Avx2.CompareEqual(zero, Avx.LoadVector256((byte*)src)))
                            & 0x88888888;
                        return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                    }
                }
            }
            else
            {
                if (Sse2.IsSupported)
                {
                    Vector128<byte> zero128 = Vector128<byte>.Zero;
                    ColorBgra* src2 = end - 4;
                    while (src <= src2)
                    {
                        uint bits = (uint)Sse2.MoveMask(
                            Sse2.CompareEqual(zero128, Sse2.LoadVector128((byte*)src)))
                            & 0x8888;
                        if (bits != 0)
                            return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                        src += 4;
                    }
                }
            }

            while (src < end && src->A != 0)
                src++;

            return src;
        }

        public static unsafe ColorBgra* FindFirstNonTransparentPixel(
            ColorBgra* src, ColorBgra* end)
        {
            if (Avx.IsSupported)
            {
                ColorBgra* src2 = end - 8;
                if (src <= src2)
                {
                    var alphaMask = Vector256.Create(0xff000000u).AsByte();
                    do
                    {
                        var px = Avx.LoadVector256((byte*)src);
                        // TestZ is true when every alpha byte of the eight pixels is zero, so a
                        // transparent block costs one test.
                        if (Avx.TestZ(alphaMask, px))
                        {
                            src += 8;
                            continue;
                        }
                        // Without AVX2 the scalar loop below finds the visible pixel inside this
                        // block.
                        if (!Avx2.IsSupported)
                            break;
                        uint bits = (uint)~Avx2.MoveMask(
                            Avx2.CompareEqual(Vector256<byte>.Zero, px))
                            & 0x88888888;
                        return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                    } while (src <= src2);

                    if (Avx2.IsSupported)
                    {
                        if (src < end)
                        {
                            src = src2;

                            var px = Avx.LoadVector256((byte*)src);
                            uint bits = (uint)~Avx2.MoveMask(
                                Avx2.CompareEqual(Vector256<byte>.Zero, px))
                                & 0x88888888;
                            return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                        }

                        return end;
                    }
                }
            }
            else
            {
                if (Sse41.IsSupported)
                {
                    ColorBgra* src2 = end - 4;
                    if (src <= src2)
                    {
                        var alphaMask = Vector128.Create(0xff000000u).AsByte();
                        do
                        {
                            var px = Sse2.LoadVector128((byte*)src);
                            if (!Sse41.TestZ(alphaMask, px))
                            {
                                uint bits = (uint)~Sse2.MoveMask(
                                    Sse2.CompareEqual(Vector128<byte>.Zero, px))
                                    & 0x88888888;
                                return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                            }

                            src += 4;
                        } while (src < src2);

                        src = src2;

                        {
                            var px = Sse2.LoadVector128((byte*)src);
                            // The byte mask fills only 16 bits, but the complement also keeps bit
                            // 19 of 0x88888888. Four transparent pixels therefore give 19 >> 2 =
                            // 4, and src2 + 4 is end.
                            uint bits = (uint)~Sse2.MoveMask(
                                Sse2.CompareEqual(Vector128<byte>.Zero, px))
                                & 0x88888888;
                            return src + (BitOperations.TrailingZeroCount(bits) >> 2);
                        }
                    }
                }
                else
                {
                    if (Sse2.IsSupported)
                    {
                        Vector128<byte> zero128 = Vector128<byte>.Zero;
                        while (src + 4 <= end)
                        {
                            uint bits = (uint)Sse2.MoveMask(
                                Sse2.CompareEqual(zero128, Sse2.LoadVector128((byte*)src)))
                                & 0x8888;
                            // 0x8888 means all four alphas are zero; any other value leaves the
                            // exact pixel to the scalar loop.
                            if (bits != 0x8888)
                                break;

                            src += 4;
                        }
                    }
                }
            }

            while (src < end && src->A == 0)
                src++;

            return src;
        }

        /// <summary>
        /// Midpoint circle: entry x is the outline height above the centre at column x, for x from
        /// 0 to radius. Each step is written to [x] and mirrored to [y]. Values are bytes, so
        /// radius must fit in one.
        /// </summary>
        public static byte[] CalculateCircle(int radius)
        {
            var bytes = GC.AllocateUninitializedArray<byte>(radius + 1);
            bytes[0] = (byte)radius;
            // Needed when y drops on the first step. For radius 2, (5 - 8) / 4 truncates to 0, so
            // y falls at once, the loop never writes index 2, and the result is [2, 1, 0].
            bytes[radius] = 0;

            byte x = 0;
            byte y = (byte)radius;
            // Radius 3 gives -7 / 4 = -1 and the table [3, 3, 2, 1].
            int d = (5 - radius * 4) / 4;

            while (x < y)
            {
                x++;
                if (d >= 0)
                {
                    y--;
                    d -= 2 * y;
                }

                d += 2 * x + 1;

                bytes[x] = y;
                bytes[y] = x;
            }

            return bytes;
        }

        public static int CountPixelsInCircle(byte[] circle)
        {
            int count = 0;
            for (int i = 0; i < circle.Length; ++i)
                count += circle[i];

            // Each entry is one column of a quadrant, counted for four rotations plus the centre,
            // so [3, 3, 2, 1] gives 9 * 4 + 1 = 37.
            return count * 4 + 1;
        }
    }
}
