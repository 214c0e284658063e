/*
 * Produces, for each row y, the alpha of a circular dilation of the source, where each output
 * pixel takes the largest alpha within Radius of it and the image grows by Radius on every side.
 * MaxAlphaClosure builds each row on first request from the source row and its neighbours within
 * Radius, then caches it. Threads asking for the same row at the same time wait for the one thread
 * that builds it. Callers can take GetLine as a row function or keep the closure itself.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

using PaintDotNet;

namespace Tortara.PaintDotNetEffects.DropShadow;

internal static class MaxAlphaTransformation
{
    internal static Func<int, Func<int, ColorBgra>> MaxAlpha(this Surface source, int radius)
    {
        var closure = new MaxAlphaClosure(source, radius);
        return closure.GetLine;
    }

    internal static MaxAlphaClosure MakeMaxAlphaClosure(this Surface source, int radius)
    {
        return new MaxAlphaClosure(source, radius);
    }
}

internal sealed class MaxAlphaClosure
{
    public MaxAlphaClosure(Surface source, int radius)
    {
        Source = source;
        Circle = Algorithms.CalculateCircle(radius);
        // One slot per output row from −Radius to Height + Radius − 1, at index y + Radius.
        Cache  = new byte[radius * 2 + source.Height][];
        Radius = radius;
    }

    private Surface Source { get; }
    private byte[]  Circle { get; }
    private byte[][] Cache { get; }
    public int Radius { get; }

    public Func<int, ColorBgra> GetLine(int y)
    {
        var alphas = GetAlphas(y);
        if (alphas is not null)
        {
            int radius = Radius;
            // x runs from −Radius to Width + Radius − 1; the alpha goes into the top byte, and
            // blue, green and red are zero.
            return x => ColorBgra.FromUInt32((uint)alphas[x + radius] << 24);
        }
        return Layers.TransparentLine();
    }

    public byte[]? GetAlphas(int y)
    {
        var index = y + Radius;
        var cache = Cache;
        // The unsigned comparison rejects negative indexes as well as indexes past the end.
        if ((uint)index < (uint)cache.Length)
        {
            ref var                                 box   = ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(cache), index);
            var                                     alpha = box;
            if (alpha is not null && alpha.Length > 0) { return alpha; }
            // A slot is null (not built), Busy (being built) or a filled row. Only the thread
            // whose exchange replaces null with Busy builds the row, so each row is built once.
            var currentAlpha = Interlocked.CompareExchange(ref box, Busy, null);
            if (currentAlpha is null)
            {
                alpha = MakeAlphas(y);
                // Publishing and pulsing under the lock pairs with the Wait loop below, so a
                // waiter that has just seen Busy is still woken.
                lock (locker)
                {
                    box = alpha;
                    Monitor.PulseAll(locker);
                }

                return alpha;
            }

            // busy
            if (currentAlpha.Length == 0)
            {
                lock (locker)
                {
                    // locker is static and shared by every closure, so a waiter can be woken by
                    // another row's publish; the loop rechecks its own slot.
                    while (box.Length == 0)
                    { Monitor.Wait(locker); }
                }

                return box;
            }

            // The slot was filled between the first read and the exchange.
            return currentAlpha;
        }
        return null;
    }

    /// <summary>
    /// Starts from the row's own maxima at full Radius, then for each vertical offset folds in the
    /// rows above and below at that distance, each widened by that offset's circle entry, so the
    /// combined footprint is a disc. Rows off the image contribute nothing, and an off-image centre
    /// row starts as zeros.
    /// </summary>
    private unsafe byte[] MakeAlphas(int y)
    {
        var source = Source;
        var radius = Radius;
        byte[] alphas;
        if ((uint)y < (uint)source.Height)
        {
            alphas = MaxAlphaRow.MakeMaxAlphaRow(source.GetRowPointerUnchecked(y), source.Width, radius);
        }
        else
        {
            alphas = new byte[radius * 2 + source.Width];
        }
        var circle = Circle;

        for (var iOutward = 1; iOutward < circle.Length; iOutward++)
        {
            var delta = circle[iOutward];
            // accumulator is the actual part of alphas where we should put anything
            var accumulator = alphas.AsSpan(radius - delta, alphas.Length - (radius - delta) * 2);
            var backwards   = y - iOutward;
            var forwards    = y + iOutward;

            if ((uint)backwards < (uint)source.Height)
            {
                MaxAlphaRow.ApplyMaxAlphaRow(accumulator, source.GetRowPointerUnchecked(backwards), source.Width, delta);
            }

            if ((uint)forwards < (uint)source.Height)
            {
                MaxAlphaRow.ApplyMaxAlphaRow(accumulator, source.GetRowPointerUnchecked(forwards), source.Width, delta);
            }
        }

        return alphas;
    }

    /// <summary>
    /// Sentinel for a row being built, told apart from built rows by its zero length.
    /// </summary>
    private static readonly byte[] Busy = Array.Empty<byte>();
    private static readonly object locker = new();
}
