/*
 * Runs functions on the thread pool and hands back their results through a blocking Result
 * property. A process-wide counter guarded by one lock caps how many of these functions run at
 * once at the processor count. Extra queued work items block until a running one finishes. An
 * exception thrown by a function is kept and raised again, wrapped, when Result is read.
 */
namespace Tortara.PaintDotNetEffects.DropShadow
{
    using System;
    using System.Threading;

    internal class Future
    {
        /// <summary>
        /// These static fields are shared by every Future&lt;T&gt;, whatever its T.
        /// </summary>
        private static readonly int maxWorkers = Environment.ProcessorCount;
        private static readonly object mutex = new object();
        private static int working;

        public static Future<T> Create<T>(Func<T> func)
        {
            return new Future<T>(func);
        }

        /// <summary>
        /// Blocks the calling pool thread until a slot is free, then claims it.
        /// </summary>
        protected static void AddWorker()
        {
            lock (mutex)
            {
                while (working >= maxWorkers)
                {
                    Monitor.Wait(mutex);
                }

                working++;
            }
        }

        /// <summary>
        /// Frees a slot and wakes one thread waiting in AddWorker.
        /// </summary>
        protected static void ReleaseWorker()
        {
            lock (mutex)
            {
                working--;
                Monitor.Pulse(mutex);
            }
        }
    }

    internal class Future<T> : Future
    {
        private T result;
        private Exception exception;
        private bool done;
        private object mutex = new object();

        /// <summary>
        /// Work starts as soon as the object is constructed; the caller only needs to read Result
        /// later.
        /// </summary>
        public Future(Func<T> func)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                AddWorker();
                Exception localException = null;
                T localResult = default(T);
                // Catching here lets the pool thread finish normally and still release its slot.
                try
                {
                    localResult = func();
                }
                catch (Exception e)
                {
                    localException = e;
                }

                // The result, the exception and done are written under the instance lock, so a
                // reader in Result sees all three together.
                lock (mutex)
                {
                    result = localResult;
                    exception = localException;
                    done = true;
                    Monitor.Pulse(mutex);
                }

                ReleaseWorker();
            });
        }

        /// <summary>
        /// Blocks until the function has finished. If it threw, Result throws
        /// InvalidOperationException with the original as inner exception; otherwise it returns the
        /// value.
        /// </summary>
        public T Result
        {
            get
            {
                lock (mutex)
                {
                    while (!done)
                    {
                        Monitor.Wait(mutex);
                    }
                }

                if (exception != null)
                {
                    throw new InvalidOperationException("Worker thread exception was unhandled.", exception);
                }

                return result;
            }
        }
    }
}
