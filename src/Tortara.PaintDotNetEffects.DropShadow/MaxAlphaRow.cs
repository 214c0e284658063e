/*
 * Turns one row of BGRA pixels into a byte row of alpha maxima over a horizontal window, the
 * one-dimensional step of a circular dilation. Each output buffer holds width + 2·radius bytes,
 * and byte i covers source columns i − 2·radius through i, clipped to the row, so a caller reads
 * output column x at index x + radius. MakeMaxAlphaRow returns a fresh buffer. ApplyMaxAlphaRow
 * fills a pooled buffer and folds it into a caller's accumulator with a bytewise maximum.
 * Instruction-set paths (SSSE3, AVX2, SSE2, AdvSimd) are picked at run time, each with a scalar
 * fallback for short inputs.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using PaintDotNet;

namespace Tortara.PaintDotNetEffects.DropShadow;

public static unsafe class MaxAlphaRow
{
    /// <summary>
    /// Returns the maximum alpha values of the row, with extra space before and after.
    /// This is used to keep the maximum alpha value in a moving radius around a pixel.
    /// </summary>
    public static byte[] MakeMaxAlphaRow(ColorBgra* row, int width, int radius)
    {
        // Uninitialized memory is fine because FillBuffer writes every one of the radius * 2 +
        // width bytes.
        var buffer = GC.AllocateUninitializedArray<byte>(radius * 2 + width);
        FillBuffer(buffer, row, width, radius);
        return buffer;
    }

    /// <summary>
    /// Builds the alpha values of the row into an intermediate buffer with extra space before and after.
    /// Then applies the maximum between that buffer and the accumulator, adjusted with the corresponding offset.
    /// </summary>
    public static void ApplyMaxAlphaRow(Span<byte> accumulator, ColorBgra* row, int width, int radius)
    {
        // The pool may return a longer array, but only the first radius * 2 + width bytes are
        // filled, and ApplyMax reads as many bytes as the accumulator holds, so the accumulator
        // must be no longer than that.
        var buffer = ArrayPool<byte>.Shared.Rent(radius * 2 + width);
        FillBuffer(buffer, row, width, radius);
        ApplyMax(accumulator, buffer);
        ArrayPool<byte>.Shared.Return(buffer);
    }

    private static void FillBuffer(byte[] _buffer, ColorBgra* row, int width, int radius)
    {
        // With radius 0 each window is a single pixel, so a straight copy of the alpha bytes gives
        // the same result more cheaply.
        if (radius > 0)
        { FillBufferCore(_buffer, row, width, radius); }
        else
        { FillBufferCore(_buffer, row, width); }
    }

    private static void FillBufferCore(byte[] _buffer, ColorBgra* row, int width)
    {
        fixed (byte* buffer = _buffer)
        {
            byte* p = buffer;

            if (Ssse3.IsSupported && width >= 8)
            {
                // Shuffle indices 3, 7, 11 and 15 pick the alpha byte of each of four BGRA pixels,
                // and 0x80 zeroes a lane. The first mask places pixels 0–3 in bytes 0–3 and the
                // second places pixels 4–7 in bytes 4–7, so OR-ing them gives eight alphas in the
                // low 64 bits.
                var alphasToBytes0To3 = Vector128.Create((byte)0x03, 0x07, 0x0B, 0x0F, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80);
                var alphasToBytes4To7 = Vector128.Create((byte)0x80, 0x80, 0x80, 0x80, 0x03, 0x07, 0x0B, 0x0F, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80);
                do
                {
                    var pixels1 = Sse2.LoadVector128((byte*)row);
                    var pixels2 = Sse2.LoadVector128((byte*)(row + 4));
                    pixels1 = Ssse3.Shuffle(pixels1, alphasToBytes0To3);
                    pixels2 = Ssse3.Shuffle(pixels2, alphasToBytes4To7);
                    Sse2.StoreScalar((ulong*)p, Sse2.Or(pixels1, pixels2).AsUInt64());
                    width -= 8;
                    row += 8;
                    p += 8;
                } while (width >= 8);
            }

            // Handles a tail of fewer than eight pixels, or the whole row when SSSE3 is
            // unavailable.
            while (width > 0)
            {
                *p = row->A;
                width--;
                row++;
                p++;
            }
        }
    }

    private static void FillBufferCore(byte[] _buffer, ColorBgra* row, int width, int radius)
    {
        var endRow = row + width;

        fixed (byte* buffer = _buffer)
        {
            byte* p = buffer;
            var buffersEnd = p + (radius * 2 + width);
            // left trails right by 2·radius, so output byte i takes the maximum over [i −
            // 2·radius, i]. left starts before the row but is read only once it is past maxRight,
            // which starts at row and never decreases. maxRight marks where maxAlpha was seen, so
            // a rescan is needed only after the left edge passes it.
            var left = row - radius * 2;
            var right = row;
            var maxRight = right;
            byte maxAlpha = 0;
            // Example with radius 1 and alphas 0, 200, 50: byte 0 is cleared by the skip, bytes
            // 1–3 get 200, and at byte 4 left passes maxRight, so a rescan of pixel 2 gives 50,
            // yielding 0, 200, 200, 200, 50.
            do
            {
                var alphaRight = right->A;

                // the first condition is an optimization for cases with many transparent pixels,
                // or when the next pixel is non-transparent
                if (alphaRight >= maxAlpha)
                {
                    // maxAlpha is 0 here, so every window so far is transparent. The loop jumps to
                    // the next visible pixel and zeroes the bytes whose windows hold only the
                    // skipped run.
                    if (alphaRight == 0)
                    {
                        var nextVisiblePixel = Algorithms.FindFirstNonTransparentPixel(right, endRow);
                        if (nextVisiblePixel >= endRow)
                        {
                            // No visible pixel remains, so all remaining output is zero; endRow −
                            // left equals the number of bytes still left in the buffer.
                            new Span<byte>(p, (int)(endRow - left)).Clear();
                            break;
                        }
                        var gap = (nuint)(nextVisiblePixel - right);
                        new Span<byte>(p, (int)gap).Clear();
                        maxRight = right = nextVisiblePixel;
                        left += gap;
                        p += gap;
                        maxAlpha = right->A;
                    }
                    else
                    {
                        // Moving maxRight to the newest pixel that is at least as large delays the
                        // next rescan as long as possible.
                        maxRight = right;
                        maxAlpha = alphaRight;
                    }
                }
                else if (left > maxRight && left->A != maxAlpha)
                {
                    // The recorded maximum has left the window and the new left edge does not hold
                    // an equal value, so [left, right] is rescanned. maxRight is not moved, so
                    // later steps repeat this test.
                    maxAlpha = MaxAlpha(left, right);
                }

                *p = maxAlpha;
                left++;

                // Once right reaches the last pixel it stays there, and the final 2·radius windows
                // shrink only from the left. Rereading a pixel already in the window leaves the
                // maximum unchanged.
                if (right + 1 < endRow)
                { right++; }

                p++;
            }
            while (p < buffersEnd);
        }
    }

    /// <summary>
    /// Returns the largest alpha among pixels left through right inclusive. The vector paths take a
    /// bytewise maximum over all channels and then read byte 3, which only ever combined alpha
    /// bytes because each 32-bit lane is one BGRA pixel.
    /// </summary>
    private static byte MaxAlpha(ColorBgra* left, ColorBgra* right)
    {
        Debug.Assert(right >= left);

        var start = left;
        var end = right + 1;

        if (Avx2.IsSupported)
        {
            var lastMinOne32Byte = end - 32 / sizeof(ColorBgra);
            if (start <= lastMinOne32Byte)
            {
                // Starting from the last eight pixels covers the tail, and overlapping loads are
                // harmless because max is idempotent. With 20 pixels, the first load covers 12–19
                // and the loop covers 0–15, leaving start at 16, so the final load is skipped
                // since 16 is not below 12.
                var a = Avx.LoadDquVector256((byte*)lastMinOne32Byte);
                for (var last32Byte = start + 16; last32Byte < end; last32Byte += 16)
                {
                    a = Avx2.Max(a, Avx.LoadVector256((byte*)start));
                    a = Avx2.Max(a, Avx.LoadVector256((byte*)(start + 8)));
                    start = last32Byte;
                }

                if (start < lastMinOne32Byte)
                {
                    a = Avx2.Max(a, Avx.LoadVector256((byte*)start));
                }

                // Folds 256 bits into 128, then swaps neighbouring and then opposite 32-bit lanes
                // so every lane holds the overall maximum.
                var a8 = Sse2.Max(a.GetLower(), a.GetUpper());
                var a4 = Sse2.Max(a8, Sse2.Shuffle(a8.AsUInt32(), 0b_10_11_00_01).AsByte());
                return Sse2.Max(a4, Sse2.Shuffle(a4.AsUInt32(), 0b_01_00_11_10).AsByte()).GetElement(3);
            }
        }
        else if (Sse2.IsSupported)
        {
            // Mirrors the AVX2 path with four-pixel vectors and eight pixels per pass.
            var lastMinOne16Byte = end - 16 / sizeof(ColorBgra);
            if (start <= lastMinOne16Byte)
            {
                var a = Sse2.LoadVector128((byte*)lastMinOne16Byte);
                for (var last16Byte = start + 32 / sizeof(ColorBgra); last16Byte < end; last16Byte += 32 / sizeof(ColorBgra))
                {
                    a = Sse2.Max(a, Sse2.LoadVector128((byte*)start));
                    a = Sse2.Max(a, Sse2.LoadVector128((byte*)(start + 16 / sizeof(ColorBgra))));
                    start = last16Byte;
                }

                if (start < lastMinOne16Byte)
                {
                    a = Sse2.Max(a, Sse2.LoadVector128((byte*)start));
                }

                // horizontal max of 4 vector components
                a = Sse2.Max(a, Sse2.Shuffle(a.AsUInt32(), 0b_10_11_00_01).AsByte());
                a = Sse2.Max(a, Sse2.Shuffle(a.AsUInt32(), 0b_01_00_11_10).AsByte());
                return a.GetElement(3);
            }
        }

        // Reached when the span is shorter than one vector. With AVX2, spans of 4–7 pixels also
        // land here, because the four-pixel SSE2 path sits in an else branch.
        if (Sse2.IsSupported)
        {
            if (start < end)
            {
                var max = Vector128<byte>.Zero;
                do
                {
                    max = Sse2.Max(max, Vector128.CreateScalar(start->A));
                    start++;
                }
                while (start < end);

                return max.GetElement(0);
            }

            return 0;
        }

        // Portable loop that stops at 0xFF, since no alpha can exceed it.
        byte maximum = 0;
        while (start < end)
        {
            var alpha = start->A;
            if (alpha > maximum)
            {
                maximum = alpha;
                if (maximum == 0xFF)
                { break; }
            }

            start++;
        }
        return maximum;
    }

    /// <summary>
    /// Sets accumulator[i] to the larger of accumulator[i] and operand[i] for every accumulator
    /// index; operand must be at least as long.
    /// </summary>
    private static void ApplyMax(Span<byte> accumulator, ReadOnlySpan<byte> operand)
    {
        if (Avx2.IsSupported)
        {
            if (accumulator.Length >= Vector256<byte>.Count)
            {
                ref var aRef     = ref MemoryMarshal.GetReference(accumulator);
                ref var accRef   = ref Unsafe.As<byte, Vector256<byte>>(ref aRef);
                ref var accEndRef = ref Unsafe.As<byte, Vector256<byte>>(ref Unsafe.Add(ref aRef, accumulator.Length - 1));
                ref var opndRef   = ref Unsafe.As<byte, Vector256<byte>>(ref MemoryMarshal.GetReference(operand));
                // The leftover of Length modulo the vector size is handled first by one full
                // vector at offset 0, then both references advance by that many bytes so the rest
                // is whole vectors. With 40 bytes, for example, bytes 0–31 are processed, then
                // 8–39.
                var unaligned    = accumulator.Length & (Vector256<byte>.Count - 1);
                if (unaligned != 0)
                {
                    accRef  = Avx2.Max(accRef, opndRef);
                    accRef  = ref Unsafe.AddByteOffset(ref accRef, unaligned);
                    opndRef = ref Unsafe.AddByteOffset(ref opndRef, unaligned);
                }

                // accEndRef points at the last byte, so after the adjustment the loop ends exactly
                // at the end of the span.
                while (Unsafe.IsAddressLessThan(in accRef, in accEndRef))
                {
                    accRef  = Avx2.Max(accRef, opndRef);
                    accRef  = ref Unsafe.Add(ref accRef, 1);
                    opndRef = ref Unsafe.Add(ref opndRef, 1);
                }

                return;
            }
        }
        else if (Sse2.IsSupported)
        {
            if (accumulator.Length >= Vector128<byte>.Count)
            {
                ref var aRef     = ref MemoryMarshal.GetReference(accumulator);
                ref var accRef   = ref Unsafe.As<byte, Vector128<byte>>(ref aRef);
                ref var accEndRef = ref Unsafe.As<byte, Vector128<byte>>(ref Unsafe.Add(ref aRef, accumulator.Length - 1));
                ref var opndRef   = ref Unsafe.As<byte, Vector128<byte>>(ref MemoryMarshal.GetReference(operand));
                var unaligned    = accumulator.Length & (Vector128<byte>.Count - 1);
                if (unaligned != 0)
                {
                    accRef  = Sse2.Max(accRef, opndRef);
                    accRef  = ref Unsafe.AddByteOffset(ref accRef, unaligned);
                    opndRef = ref Unsafe.AddByteOffset(ref opndRef, unaligned);
                }

                while (Unsafe.IsAddressLessThan(in accRef, in accEndRef))
                {
                    accRef  = Sse2.Max(accRef, opndRef);
                    accRef  = ref Unsafe.Add(ref accRef, 1);
                    opndRef = ref Unsafe.Add(ref opndRef, 1);
                }

                return;
            }
        }
        else if (AdvSimd.IsSupported)
        {
            if (accumulator.Length >= Vector128<byte>.Count)
            {
                ref var aRef     = ref MemoryMarshal.GetReference(accumulator);
                ref var accRef   = ref Unsafe.As<byte, Vector128<byte>>(ref aRef);
                ref var accEndRef = ref Unsafe.As<byte, Vector128<byte>>(ref Unsafe.Add(ref aRef, accumulator.Length - 1));
                ref var opndRef   = ref Unsafe.As<byte, Vector128<byte>>(ref MemoryMarshal.GetReference(operand));
                var unaligned    = accumulator.Length & (Vector128<byte>.Count - 1);
                if (unaligned != 0)
                {
                    accRef  = AdvSimd.Max(accRef, opndRef);
                    accRef  = ref Unsafe.AddByteOffset(ref accRef, unaligned);
                    opndRef = ref Unsafe.AddByteOffset(ref opndRef, unaligned);
                }

                while (Unsafe.IsAddressLessThan(in accRef, in accEndRef))
                {
                    accRef  = AdvSimd.Max(accRef, opndRef);
                    accRef  = ref Unsafe.Add(ref accRef, 1);
                    opndRef = ref Unsafe.Add(ref opndRef, 1);
                }

                return;
            }
        }

        // Used for spans shorter than one vector or when none of these instruction sets is
        // available.
        for (var i = 0; i < accumulator.Length; i++)
        {
            ref var current = ref accumulator[i];
            current = Math.Max(current, operand[i]);
        }
    }
}
