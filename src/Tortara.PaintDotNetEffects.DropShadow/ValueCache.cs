/*
 * A lazily filled, thread-safe table of values over a range of indices, nested two levels deep so
 * that a row-then-column pixel function becomes a cache of row caches. Each slot's value comes
 * from the factory at most once. The first thread to claim a slot computes it, and the others wait
 * until the value is published.
 */
using System;
using System.Drawing;
using System.Threading;

using PaintDotNet;

namespace Tortara.PaintDotNetEffects.DropShadow
{
    internal static class Cache
    {

        public static ValueCache<ValueCache<ColorBgra>> Create(Func<int, Func<int, ColorBgra>> source, Rectangle bounds)
        {
            var left = bounds.Left;
            var width = bounds.Width;
            // source(y) runs only when a row's entry is first produced, so every column of that
            // row shares one call to source.
            return Create(y => Create(source(y), left, width), bounds.Top, bounds.Height);
        }

        public static ValueCache<TValue> Create<TValue>(Func<int, TValue> valueFactory, int from, int length)
            where TValue : struct => new(from, length, valueFactory);
    }
    internal readonly struct ValueCache<TValue>
    {
        private struct CacheItem
        {
            public TValue Value;
            /// <summary>
            /// Slot state: 0 empty, 1 being computed, 2 ready. Status is volatile, so the store of
            /// 2 cannot be seen before the store of Value.
            /// </summary>
            public volatile int Status;
        }

        private readonly CacheItem[] _items;
        private readonly int _from;
        private readonly Func<int, TValue> _valueFactory;

        internal ValueCache(int from, int length, Func<int, TValue> valueFactory)
        {
            _items = new CacheItem[length];
            _from = from;
            _valueFactory = valueFactory;
        }

        private void Cache(int index, ref CacheItem item)
        {
            // Only the thread that moves Status from 0 to 1 runs the factory, so each slot is
            // computed at most once even under contention.
            switch (Interlocked.CompareExchange(ref item.Status, 1, 0))
            {
                case 0:
                    // all good, we're the first one, no-one race with us.
                    item.Value = _valueFactory(index);
                    item.Status = 2;
                    break;
                case 1:
                    // another thread raced us, we have to wait for it to finish.
                    // we use an exponential spin wait. It limits the number of iterations we have to repeat because
                    // we wait for the item to be filled. If however, the item hasn't been filled yet after all the
                    // retries, we default to a thread spleep with a 1 millisecond time buffer, that somewhat protects
                    // against prolonged thread starvation... although, I don't think we can do better than that.
                    for (int i = 1; i < 20; i++)
                    {
                        Thread.SpinWait(i);
                        if (item.Status == 2)
                        {
                            return;
                        }
                    }

                    // Status is volatile, so it is re-read on every pass and the loop ends once
                    // the computing thread stores 2.
                    while (item.Status != 2)
                    {
                        Thread.Sleep(1);
                    }
                    break;
                    // skip status 2, we already know about that
            }
        }
    }
}
