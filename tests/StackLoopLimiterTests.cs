/*
 * Tests StackLoopLimiter, which counts nested Monitor calls per object and acts when a count
 * passes its limit. It either throws StackLoopOverflowException or only sets overflow properties.
 * Disposing a monitor undoes its count, and Reset clears one object or all of them. Counts are
 * separate per thread but shared between limiter instances on the same thread. Reset with
 * forAllThreads reaches other threads, even while they are busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valsalor.Library.Tools;
using Xunit;

namespace Valsalor.Library.Tools.Tests
{
    public class StackLoopLimiterTests
    {
        [Fact]
        public void ThirdNestedMonitorThrows()
        {
            // With limit 2 and throwing on: an object may be monitored twice at once, but not
            // three times.
            var limiter = new StackLoopLimiter(2, true);
            var monitored = new object();
            using (limiter.Monitor(monitored))
            using (limiter.Monitor(monitored))
            {
                // The exception carries the object and the count the call would have reached, 3.
                var ex = Assert.Throws<StackLoopLimiter.StackLoopOverflowException>(() => limiter.Monitor(monitored));
                Assert.Same(monitored, ex.MonitoringObject);
                Assert.Equal(3, ex.LoopCount);
                // A different object has its own count, so the overflow does not affect it.
                using (limiter.Monitor(new object()))
                {
                }
            }
            // The failed call left no count behind, so after both disposals the object can again
            // be monitored twice.
            using (limiter.Monitor(monitored))
            using (limiter.Monitor(monitored))
            {
            }
        }

        [Fact]
        public void OverflowWithoutThrowSetsFlagsAndPushesNothing()
        {
            // Same limit, but an overflow only sets properties, and Monitor still returns
            // something to dispose.
            var limiter = new StackLoopLimiter(2, false);
            var monitored = new object();
            using (limiter.Monitor(monitored))
            using (limiter.Monitor(monitored))
            {
                Assert.False(limiter.StackLoopOverflow);
                limiter.Monitor(monitored).Dispose();
                Assert.True(limiter.StackLoopOverflow);
                Assert.Same(monitored, limiter.OverflowingMonitoringObject);
                // The recorded caller is the method that called Monitor.
                Assert.Equal(nameof(OverflowWithoutThrowSetsFlagsAndPushesNothing), limiter.OverflowingCallerMemberName);
                // A separate limiter on the same thread sees the two entries still held for this
                // object, so its very first call overflows.
                Assert.Throws<StackLoopLimiter.StackLoopOverflowException>(() => new StackLoopLimiter(2, true).Monitor(monitored));
            }
        }

        [Fact]
        public void ResetRemovesOneObjectOrEverything()
        {
            // With limit 1 and monitors never disposed, each object stays held once.
            var limiter = new StackLoopLimiter(1, true);
            object monitored = new object(), other = new object();
            limiter.Monitor(other);
            limiter.Monitor(monitored);

            // Resetting one object frees only that object, so other is still held and overflows.
            limiter.Reset(monitored);
            limiter.Monitor(monitored).Dispose();
            Assert.Throws<StackLoopLimiter.StackLoopOverflowException>(() => limiter.Monitor(other));

            // Reset with no argument frees every object.
            limiter.Reset();
            limiter.Monitor(other).Dispose();
        }

        [Fact]
        public void ResetForAllThreadsReachesOtherThreads()
        {
            var limiter = new StackLoopLimiter(1, true);
            var monitored = new object();
            Exception error = null;
            using (var held = new ManualResetEventSlim())
            using (var reset = new ManualResetEventSlim())
            {
                // The worker holds the object, signals, then waits until the main thread has reset
                // it.
                var thread = new Thread(() =>
                {
                    limiter.Monitor(monitored);
                    held.Set();
                    reset.Wait();
                    try
                    {
                        limiter.Monitor(monitored).Dispose();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });
                thread.Start();
                held.Wait();
                // The main thread can monitor the same object at limit 1, because the worker's
                // hold only counts on the worker's thread.
                limiter.Monitor(monitored).Dispose();
                // Resetting for all threads clears the worker's hold, so the worker's second
                // Monitor succeeds and error stays null.
                limiter.Reset(monitored, forAllThreads: true);
                reset.Set();
                thread.Join();
            }
            Assert.Null(error);

            bool stop = false;
            var busy = new Thread(() =>
            {
                try
                {
                    // Volatile reads make sure the loop sees the stop flag that the main thread
                    // writes.
                    while (!Volatile.Read(ref stop))
                    {
                        // Fifty distinct objects at limit 1 never overflow. They are disposed
                        // newest first, as nested using blocks would dispose them.
                        List<IDisposable> monitors = Enumerable.Range(0, 50).Select(x => limiter.Monitor(new object())).ToList();
                        monitors.Reverse();
                        monitors.ForEach(x => x.Dispose());
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            busy.Start();
            try
            {
                // Cross-thread resets run over and over while the busy thread monitors and
                // disposes, and neither side may throw.
                for (int i = 0; i < 100000; i++)
                {
                    limiter.Reset(monitored, forAllThreads: true);
                }
            }
            finally
            {
                Volatile.Write(ref stop, true);
                busy.Join();
            }
            Assert.Null(error);
        }
    }
}
