/*
 * Computes a blurred shadow alpha. For each pixel it averages the alpha values supplied by a
 * MaxAlphaClosure over a disc of the given radius and returns black with that averaged alpha. The
 * closure is curried, row first, so the circle table and pixel count are computed once per call
 * and copied into locals for each row. Each disc row is summed by SumCore, which clamps the span
 * to the row array, adds whole blocks with the widest available x86 vector instructions and
 * finishes the leftover bytes with a scalar loop. Rows the source reports as null add nothing.
 */
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

using PaintDotNet;

namespace Tortara.PaintDotNetEffects.DropShadow
{
    internal static class AverageBlurAlphaTransformations
    {
        internal static Func<int, Func<int, ColorBgra>> AverageBlurAlpha(this MaxAlphaClosure source, int radius)
        {
            var outerRadius = radius;
            // CalculateCircle is used below as a table of half-widths, one per row offset dy.
            // CountPixelsInCircle gives the number of pixels in that disc, which is the fixed
            // divisor for the average.
            var outerMaxX = Algorithms.CalculateCircle(radius);
            var outerCount = Algorithms.CountPixelsInCircle(outerMaxX);
            var outerSource = source;

            return y =>
            {
                var localRadius = outerRadius;
                var maxX = outerMaxX;
                var localCount = outerCount;
                var localSource = outerSource;

                return x =>
                {
                    // The source's alpha rows are indexed Radius positions further right than
                    // image columns, so x is shifted before summing.
                    x = x + localSource.Radius;

                    // The centre row uses the full radius, while rows dy above and below use the
                    // narrower half-width maxX[dy], up to dy = maxX.Length - 1.
                    var totalAlpha = Sum(localSource.GetAlphas(y), x, localRadius);

                    for (int dy = 1; dy < maxX.Length; dy++)
                    {
                        int xi = maxX[dy];
                        totalAlpha += Sum(localSource.GetAlphas(y - dy), x, xi);
                        totalAlpha += Sum(localSource.GetAlphas(y + dy), x, xi);
                    }

                    // Adding half the count before dividing rounds to the nearest value: a total
                    // of 1000 over 13 pixels gives (1000 + 6) / 13 = 77. The divisor stays the
                    // same when rows are null or spans are clamped, so missing pixels count as
                    // transparent.
                    return ColorBgra.FromBgra(0, 0, 0, (byte)((totalAlpha + localCount / 2) / localCount));
                };

            };

            // A null row from GetAlphas contributes zero.
            static int Sum(byte[]? sourcey, int x, int radius)
            {
                return sourcey is null ? 0 : SumCore(sourcey, x, radius);
            }

            // Sums sourcey[x - radius .. x + radius] inclusive, clamped to the array bounds; pEnd
            // points at the last byte to add, not one past it. A vector block is taken only while
            // its end pointer is still <= pEnd, so the final byte always goes through the scalar
            // loop. If the clamped span is empty, pStart is past pEnd and the result is 0.
            static unsafe int SumCore(byte[] sourcey, int x, int radius)
            {
                fixed (byte* pSource = sourcey)
                {
                    byte* pStart = pSource + Math.Max(0, x - radius);
                    byte* pEnd = pSource + Math.Min(sourcey.Length - 1, x + radius);

                    var result = 0;

                    // The AVX2 path sums 16 bytes at a time into 16-bit lanes and folds the two
                    // halves together. It then takes one more 8-byte block if one fits, widens to
                    // 32 bits, and adds 4-byte blocks directly as 32-bit lanes.
                    if (Avx2.IsSupported && pStart + 4 <= pEnd)
                    {
                        Vector128<int> vsum32 = Vector128<int>.Zero;

                        byte* pBlockEnd;

                        pBlockEnd = pStart + 16;
                        if (pBlockEnd <= pEnd)
                        {

                            // ConvertToVector256Int16 zero-extends 16 bytes into 16 shorts, so
                            // each lane grows by at most 255 per block.
                            var vsum16 = Avx2.ConvertToVector256Int16(pStart);

                            pStart = pBlockEnd;

                            pBlockEnd = pStart + 16;

                            for (; pBlockEnd <= pEnd; pBlockEnd += 16)
                            {
                                vsum16 = Avx2.Add(vsum16, Avx2.ConvertToVector256Int16(pStart));
                                pStart = pBlockEnd;
                            }

                            var vsum16lo = Vector256.GetLower(vsum16);
                            var vsum16hi = Vector256.GetUpper(vsum16);
                            // Adding the upper half onto the lower half cuts the lane count to
                            // eight, matching the 8-byte step below.
                            var vsum8 = Sse2.Add(vsum16lo, vsum16hi);
                            
                            pBlockEnd = pStart + 8;
                            if (pBlockEnd <= pEnd)
                            {
                                // Process 8 bytes.
                                vsum8 = Sse2.Add(vsum8, Sse41.ConvertToVector128Int16(pStart));

                                pStart = pBlockEnd;
                            }
                            // vsum32 is still all zero here, so temp is a zero vector.
                            // Interleaving the 16-bit sums with zeros and reading the result as
                            // ints zero-extends each lane to 32 bits, treating the sums as
                            // unsigned.
                            var temp = Vector128.AsInt16(vsum32);
                            var low = Sse2.UnpackLow(vsum8, temp);
                            var high = Sse2.UnpackHigh(vsum8, temp);
                            var newLow = Vector128.AsInt32(low);
                            var newHigh = Vector128.AsInt32(high);
                            vsum32 = Sse2.Add(newLow, newHigh);
                        }

                        // Whatever the 16-byte stage left, or the whole span if it had fewer than
                        // 17 bytes, is consumed here in 4-byte steps widened straight to ints.
                        pBlockEnd = pStart + 4;
                        for (; pBlockEnd <= pEnd; pBlockEnd += 4)
                        {
                            vsum32 = Sse2.Add(vsum32, Sse41.ConvertToVector128Int32(pStart));
                            pStart = pBlockEnd;
                        }

                        // Horizontal sum. Shuffle control 177 swaps neighbouring lanes (1,0,3,2)
                        // and 78 swaps the two halves (2,3,0,1), so after both adds every lane,
                        // element 0 included, holds the total of all four.
                        vsum32 = Sse2.Add(vsum32, Sse2.Shuffle(vsum32, 177));
                        vsum32 = Sse2.Add(vsum32, Sse2.Shuffle(vsum32, 78));

                        result = vsum32.GetElement(0);
                    }
                    else if (Sse41.IsSupported && pStart + 4 <= pEnd)
                    {
                        // Same scheme as the AVX2 path with 8-byte blocks. After widening, at most
                        // one 4-byte block is added, and the rest is left to the scalar loop.
                        Vector128<int> vsum32 = Vector128<int>.Zero;

                        byte* pBlockEnd;

                        pBlockEnd = pStart + 8;
                        if (pBlockEnd <= pEnd)
                        {

                            var vsum16 = Sse41.ConvertToVector128Int16(pStart);

                            pStart = pBlockEnd;

                            pBlockEnd = pStart + 8;

                            for (; pBlockEnd <= pEnd; pBlockEnd += 8)
                            {
                                vsum16 = Sse2.Add(vsum16, Sse41.ConvertToVector128Int16(pStart));
                                pStart = pBlockEnd;
                            }
                            var temp = Vector128.AsInt16(vsum32);
                            var low = Sse2.UnpackLow(vsum16, temp);
                            var high = Sse2.UnpackHigh(vsum16, temp);
                            var newLow = Vector128.AsInt32(low);
                            var newHigh = Vector128.AsInt32(high);
                            vsum32 = Sse2.Add(newLow, newHigh);
                        }

                        pBlockEnd = pStart + 4;
                        if (pBlockEnd <= pEnd)
                        {
                            vsum32 = Sse2.Add(vsum32, Sse41.ConvertToVector128Int32(pStart));
                            pStart = pBlockEnd;
                        }

                        vsum32 = Sse2.Add(vsum32, Sse2.Shuffle(vsum32, 177));
                        vsum32 = Sse2.Add(vsum32, Sse2.Shuffle(vsum32, 78));

                        result = vsum32.GetElement(0);
                    }
                    else if (Sse2.IsSupported && pStart + 16 <= pEnd)
                    {

                        // With only SSE2 there are no widening loads. Each 16-byte load is
                        // interleaved with a zero vector to get two vectors of 16-bit values, and
                        // both are added. The branch needs at least 17 bytes in the span.
                        Vector128<int> vsum32 = Vector128<int>.Zero;
                        Vector128<byte> vload = Sse2.LoadVector128(pStart);
                        Vector128<short> vsum16 = Sse2.Add(Vector128.AsInt16(Sse2.UnpackLow(vload, Vector128.AsByte(vsum32))), Vector128.AsInt16(Sse2.UnpackHigh(vload, Vector128.AsByte(vsum32))));

                        pStart += 16;
                        byte* pBlockEnd = pStart + 16;

                        for (; pBlockEnd <= pEnd; pBlockEnd += 16)
                        {
                            vload = Sse2.LoadVector128(pStart);
                            vsum16 = Sse2.Add(vsum16, Vector128.AsInt16(Sse2.UnpackLow(vload, Vector128.AsByte(vsum32))));
                            vsum16 = Sse2.Add(vsum16, Vector128.AsInt16(Sse2.UnpackHigh(vload, Vector128.AsByte(vsum32))));
                            pStart = pBlockEnd;
                        }

                        Vector128<short> zero = Vector128.AsInt16(vsum32);
                        vsum32 = Sse2.Add(Vector128.AsInt32(Sse2.UnpackLow(vsum16, zero)), Vector128.AsInt32(Sse2.UnpackHigh(vsum16, zero)));
                        vsum32 = Sse2.Add(vsum32, Sse2.Shuffle(vsum32, 177));
                        vsum32 = Sse2.Add(vsum32, Sse2.Shuffle(vsum32, 78));

                        result = vsum32.GetElement(0);
                    }

                    // Scalar tail: adds every byte from the current pStart through pEnd inclusive,
                    // and is the only path when no vector branch applies.
                    while (pStart <= pEnd)
                        result += *pStart++;
                    return result;
                }
            }
        }
    }
}
