/*
 * Limits how often the same object may be entered on the current thread's stack, guarding
 * recursion or re-entrant loops. Each Monitor call pushes the object on a per-thread stack, and
 * the returned IDisposable pops it. Monitors must therefore be disposed in reverse order of
 * creation, as using blocks do. When an object would exceed the maximum, the limiter either throws
 * StackLoopOverflowException or records the overflow in its properties and pushes nothing. The
 * per-thread stacks are static, so counts are shared by every limiter instance on a thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Valsalor.Library.Tools
{
    public class StackLoopLimiter
    {
        public StackLoopLimiter(int maxLoopCount, bool throwExceptionOnLoopOverflow)
        {
            this.maxLoopCount = maxLoopCount;
            this.throwExceptionOnLoopOverflow = throwExceptionOnLoopOverflow;
        }

       

        /// <summary>
        /// Set on the first overflow that does not throw and overwritten on later ones. Nothing in
        /// this class clears them, and Reset leaves them as they are.
        /// </summary>
        public bool StackLoopOverflow { get; private set; }
        public object OverflowingMonitoringObject { get; private set; }
        public string OverflowingCallerMemberName { get; private set; }

        /// <summary>
        /// Keyed by thread object. Entries are added on first use and never removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<Thread, Stack<object>> Stacks = new ConcurrentDictionary<Thread, Stack<object>>();

        private Stack<object> GetCurrentThreadStack()
        {
            return Stacks.GetOrAdd(Thread.CurrentThread, thread => new Stack<object>());
        }

        private int GetCurrentLoopCount(object monitoringObject)
        {
            Stack<object> stack = GetCurrentThreadStack();
            lock (stack)
            {
                // Counts by reference equality because the elements are typed as object, so
                // overriding Equals on the monitored type has no effect.
                return stack.Count(x => x == monitoringObject);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling method's name, used in the exception message and
        /// in OverflowingCallerMemberName.
        /// </summary>
        public IDisposable Monitor(object monitoringObject, [CallerMemberName] string callerMemberName = null)
        {
            return new StackLoopMonitor(this, monitoringObject, callerMemberName);
        }


        private readonly int maxLoopCount;

        private readonly bool throwExceptionOnLoopOverflow;


        /// <summary>
        /// class that holds the Dispose method
        /// </summary>
        private class StackLoopMonitor : IDisposable
        {
            private readonly StackLoopLimiter limiter;

            private readonly bool pushed;

            private readonly Stack<object> stack;

            public StackLoopMonitor(StackLoopLimiter limiter, object monitoringObject, string callerMemberName)
            {
                this.limiter = limiter;

                Stack<object> stack = limiter.GetCurrentThreadStack();

                int currentLoopCount = limiter.GetCurrentLoopCount(monitoringObject);
                int newLoopCount = currentLoopCount + 1;
                // Example: with maxLoopCount 2, the third nested Monitor on the same object finds
                // a count of 2, and 3 exceeds the limit.
                if (newLoopCount > limiter.maxLoopCount)
                {
                    if (limiter.throwExceptionOnLoopOverflow)
                    {
                        throw new StackLoopOverflowException($"Maximum allowed stack loop count {limiter.maxLoopCount} exceed on {callerMemberName} for monitoring object {monitoringObject}.", this.limiter, monitoringObject, newLoopCount);
                    }
                    // The over-limit entry is not pushed, so its Dispose does nothing and the
                    // stack stays balanced.
                    limiter.StackLoopOverflow = true;
                    limiter.OverflowingMonitoringObject = monitoringObject;
                    limiter.OverflowingCallerMemberName = callerMemberName;
                    
                }
                else
                {
                    lock (stack)
                    {
                        stack.Push(monitoringObject);
                    }
                    this.pushed = true;
                    this.stack = stack;
                }
            }

            public void Dispose()
            {
                // Pops the stack of the thread that created the monitor, even when disposed on
                // another thread. Pop assumes disposal in reverse order of creation; an
                // out-of-order dispose removes another monitor's entry.
                if (this.pushed)
                {
                    lock (this.stack)
                    {
                        this.stack.Pop();
                    }
                }
            }
        }

        /// <summary>
        /// Removes all entries, or only those of one object compared by reference. It acts on the
        /// current thread's stack, or on the stack of every thread seen so far.
        /// </summary>
        public void Reset(object monitoringObject = null, bool forAllThreads = false)
        {
            // Each stack is locked while it is changed, as its own thread may push or pop meanwhile.
            Stack<object>[] stacks = forAllThreads ? Stacks.Values.ToArray() : new[] { GetCurrentThreadStack() };
            foreach (Stack<object> stack in stacks)
            {
                lock (stack)
                {
                    if (monitoringObject == null)
                    {
                        stack.Clear();
                    }
                    else
                    {
                        // Enumerating a Stack yields the top first, so reversing gives bottom to
                        // top, and re-pushing keeps the remaining entries in their original order.
                        List<object> elements = stack.Reverse().ToList();
                        stack.Clear();
                        foreach (object element in elements.Where(x => x != monitoringObject))
                        {
                            stack.Push(element);
                        }
                    }
                }
            }
        }



        public class StackLoopOverflowException : Exception
        {
            internal StackLoopOverflowException(string message, StackLoopLimiter stackLoopLimiter, object monitoringObject, int loopCount)
                : base(message)
            {
                this.StackLoopLimiter = stackLoopLimiter;
                this.MonitoringObject = monitoringObject;
                this.LoopCount = loopCount;
            }

            public StackLoopLimiter StackLoopLimiter { get; }

            public object MonitoringObject { get; }

            public int LoopCount { get; }

        }
    }
}
