/*
 * A fixed-size set of bits packed into an array of 64-bit words, where bit i lives in word i >> 6
 * at position i & 63. The struct only wraps the array, so copies share the same bits. The default
 * value has no array at all: IsNull reports that, the indexer then reads false and ignores writes,
 * and IsRangeEmpty reports true. Single bits go through the indexer, and MaskRange sets whole
 * inclusive ranges. IsRangeEmpty tests a span for any set bit, and ApplyBitwiseOr merges another
 * mask in place using vector instructions where available.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace Tortara.PaintDotNetEffects.DropShadow
{

    public readonly struct BitMask
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public BitMask(int length)
        {
            // Rounds up to whole words: a length of 65 needs (65 + 63) >> 6 = 2 words. Bits past
            // length in the last word exist and start cleared.
            this.Data = new ulong[(length + 63) >> 6];
        }

        private ulong[]? Data { get; }
        public bool IsNull
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.Data is null;
            }

        }

        public bool this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (this.Data is not null)
                {
                    // Casting to uint turns a negative word index into a large value, so one
                    // comparison rejects both negative and too-large indices. The shift 1ul <<
                    // index uses only the low six bits of index, which selects the bit within the
                    // word.
                    var i = (uint)(index >> 6);
                    if (i < (uint)this.Data.Length)
                    {
                        if ((this.Data[i] & (1ul << index)) == 0)
                        {
                            return false;
                        }

                        return true;
                    }
                }
                // Reads of a null mask or an out-of-range index report a clear bit.
                return false;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (this.Data is not null)
                {
                    var i = (uint)(index >> 6);
                    if (i < (uint)this.Data.Length)
                    {
                        if (value)
                        {
                            this.Data[i] |= 1ul << index;
                        }
                        else
                        {
                            this.Data[i] &= ~(1ul << index);
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsRangeEmpty(int left, int width)
        {
            // A mask with no array counts as empty. Otherwise the words are read through unchecked
            // references, so the range must lie inside the array.
            return this.Data is null
                || IsRangeEmptyCore(ref MemoryMarshal.GetArrayDataReference(this.Data), left, width);

            static unsafe bool IsRangeEmptyCore(ref ulong baseref, int left, int width)
            {

                ref var current = ref Unsafe.Add(ref baseref, left >> 6);
                var remainder = left & 63;

                // When the start falls inside a word, that word is tested first: the mask covers
                // bit remainder and the higher bits of it that the range reaches.
                if (remainder != 0)
                {
                    var mask = -1L << remainder;
                    if (remainder + width < 64)
                    {
                        mask &= (1L << (remainder + width)) - 1L;
                    }
                    if ((mask & (long)current) != 0)
                    {
                        return false;
                    }
                    width = width - 64 + remainder;
                    current = ref Unsafe.Add(ref current, 1);
                }

                // With SSE4.1, two words are loaded at a time, and TestZ of a vector with itself
                // is true only when all 128 bits are zero.
                if (Sse41.IsSupported)
                {
                    while (width >= 128)
                    {
                        var data = Sse3.LoadDquVector128((byte*)Unsafe.AsPointer(ref current));
                        if (!Sse41.TestZ(data, data))
                        {
                            return false;
                        }

                        width -= 128;
                        current = ref Unsafe.Add(ref current, Vector128<ulong>.Count);
                    }
                }

                if (width == 0)
                {
                    return true;
                }

                if (width >= 64)
                {
                    if (current != 0)
                    {
                        return false;
                    }

                    width -= 64;
                    current = ref Unsafe.Add(ref current, 1);
                }

                // Remaining whole words are checked one at a time until fewer than 64 bits are
                // left.
                while (width >= 64)
                {
                    if (current != 0)
                    {
                        return false;
                    }

                    width -= 64;
                    current = ref Unsafe.Add(ref current, 1);
                }

                // There are between 0 and 64 bits, so read whatever remains.
                return width <= 0 || ((1L << width) - 1L & (long)current) == 0;

            }
        }
        /// <summary>
        /// Sets every bit from startRange through endRange inclusive. Shift counts on ulong use
        /// only their low six bits, so &lt;&lt; startRange keeps bits from startRange &amp; 63
        /// upward, and &gt;&gt; ~endRange keeps bits up to endRange &amp; 63 because ~endRange
        /// &amp; 63 equals 63 - (endRange &amp; 63). In one word, 3 to 5 gives bits 3..63 AND bits
        /// 0..5, which is bits 3, 4 and 5. There are no null or bounds checks, so the caller must
        /// pass 0 &lt;= startRange &lt;= endRange inside an allocated mask.
        /// </summary>
        public void MaskRange(int startRange, int endRange)
        {
            var first = startRange >> 6;
            var last = (endRange >> 6) - first;

            ref var current = ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(this.Data), first);

            // Across words, the first word gets its upper part, the words strictly between are
            // filled whole, and the last word gets its lower part. For 60 to 130, word 0 gets bits
            // 60..63, word 1 is filled, and word 2 gets bits 0..2, which are bits 128..130.
            if (last != 0)
            {
                current |= 0xFFFFFFFFFFFFFFFFul << startRange;
                last--;
                current = ref Unsafe.Add(ref current, 1);
                if (last > 0)
                {
                    MemoryMarshal.CreateSpan(ref current, last).Fill(0xFFFFFFFFFFFFFFFFul);
                }
                ref var endref = ref Unsafe.Add(ref current, last);
                endref |= 0xFFFFFFFFFFFFFFFFul >> ~endRange;
            }
            else
            {
                var startmask = 0xFFFFFFFFFFFFFFFFul << startRange;
                var endmask = 0xFFFFFFFFFFFFFFFFul >> ~endRange;
                var mask = startmask & endmask;
                current |= mask;
            }
        }

        /// <summary>
        /// ORs other into this mask word by word. Both must be allocated and other must have at
        /// least as many words, since it is read at the same positions without checks.
        /// </summary>
        public void ApplyBitwiseOr(BitMask other)
        {
            if (Avx2.IsSupported)
            {
                // With AVX2 reported, an array shorter than four words goes straight to the scalar
                // loop; the SSE2 and AdvSimd branches are not tried.
                if (this.Data.Length >= 4)
                {
                    ref var l0 = ref MemoryMarshal.GetArrayDataReference(this.Data);
                    ref var left = ref Unsafe.As<ulong, Vector256<ulong>>(ref l0);
                    // lr256 points at the last word. Because the words left after the first step
                    // are a multiple of four, "left is before the last word" means a whole vector
                    // still fits.
                    ref var lr256 = ref Unsafe.As<ulong, Vector256<ulong>>(ref Unsafe.Add(ref l0, this.Data.Length - 1));
                    ref var right = ref Unsafe.As<ulong, Vector256<ulong>>(ref MemoryMarshal.GetArrayDataReference(other.Data));

                    // When the length is not a multiple of four, the first vector is ORed and left
                    // advances by only Length & 3 words (8 bytes each). This leaves a whole number
                    // of vectors, and the overlapping words are ORed twice, which changes nothing.
                    // With 6 words, the first vector covers words 0..3 and the loop then starts at
                    // word 2 and covers 2..5.
                    nint lengthToExamine = ((nint)this.Data.Length & 3) << 3;
                    if (lengthToExamine != 0)
                    {
                        left = Avx2.Or(left, right);
                        left = ref Unsafe.AddByteOffset(ref left, lengthToExamine);
                        right = ref Unsafe.AddByteOffset(ref right, lengthToExamine);
                    }

                    while (Unsafe.IsAddressLessThan(ref left, ref lr256))
                    {
                        left = Avx2.Or(left, right);
                        left = ref Unsafe.Add(ref left, 1);
                        right = ref Unsafe.Add(ref right, 1);
                    }
                    return;
                }
            }
            else if (Sse2.IsSupported)
            {
                if (this.Data.Length >= 2)
                {
                    ref var l0 = ref MemoryMarshal.GetArrayDataReference(this.Data);
                    ref var left = ref Unsafe.As<ulong, Vector128<ulong>>(ref l0);
                    ref var lr128 = ref Unsafe.As<ulong, Vector128<ulong>>(ref Unsafe.Add(ref l0, this.Data.Length - 1));
                    ref var right = ref Unsafe.As<ulong, Vector128<ulong>>(ref MemoryMarshal.GetArrayDataReference(other.Data));

                    // Same overlap scheme with two-word vectors: an odd length ORs words 0..1
                    // first and then restarts at word 1.
                    nint lengthToExamine = ((nint)this.Data.Length & 1) << 3;
                    if (lengthToExamine != 0)
                    {

                        left = Sse2.Or(left, right);
                        left = ref Unsafe.AddByteOffset(ref left, lengthToExamine);
                        right = ref Unsafe.AddByteOffset(ref right, lengthToExamine);
                    }

                    while (Unsafe.IsAddressLessThan(ref left, ref lr128))
                    {
                        left = Sse2.Or(left, right);
                        left = ref Unsafe.Add(ref left, 1);
                        right = ref Unsafe.Add(ref right, 1);
                    }
                    return;
                }
            }
            else if (AdvSimd.IsSupported)
            {
                // Same as the SSE2 branch, using Arm AdvSimd instructions.
                if (this.Data.Length >= 2)
                {
                    ref var l0 = ref MemoryMarshal.GetArrayDataReference(this.Data);
                    ref var left = ref Unsafe.As<ulong, Vector128<ulong>>(ref l0);
                    ref var lr128 = ref Unsafe.As<ulong, Vector128<ulong>>(ref Unsafe.Add(ref l0, this.Data.Length - 1));
                    ref var right = ref Unsafe.As<ulong, Vector128<ulong>>(ref MemoryMarshal.GetArrayDataReference(other.Data));

                    nint lengthToExamine = ((nint)this.Data.Length & 1) << 3;
                    if (lengthToExamine != 0)
                    {
                        left = AdvSimd.Or(left, right);
                        left = ref Unsafe.AddByteOffset(ref left, lengthToExamine);
                        right = ref Unsafe.AddByteOffset(ref right, lengthToExamine);
                    }

                    while (Unsafe.IsAddressLessThan(ref left, ref lr128))
                    {
                        left = AdvSimd.Or(left, right);
                        left = ref Unsafe.Add(ref left, 1);
                        right = ref Unsafe.Add(ref right, 1);
                    }
                    return;
                }
            }

            // Scalar path for masks too short for a vector, or for hardware without these
            // instruction sets.
            for (int i = 0; i < Data!.Length; i++)
            {
                Data[i] |= other.Data![i];
            }
        }
    }
}
