// Stand-in for the UWP platform's UI thread (its CoreDispatcher): the headless host's single main
// thread, a queue of work items with its own SynchronizationContext. The app and all UI work run
// on it; worker tasks come back through Device.BeginInvokeOnMainThread.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace HeadlessHost
{
    public sealed class MainLoop : SynchronizationContext
    {
        /// <summary>
        /// The loop that the platform services post to (one host at a time).
        /// </summary>
        public static MainLoop Active;

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object gate = new object();
        // Armed timers (Device.StartTimer) and when each is due, in clock milliseconds.
        private readonly Dictionary<object, long> timers = new Dictionary<object, long>();
        private readonly Thread thread;
        private int busy;
        private long lastWork;
        private long workCount;

        /// <summary>
        /// How many work items have run.
        /// </summary>
        public long WorkCount => Interlocked.Read(ref workCount);

        /// <summary>
        /// Called with each exception that escapes a work item; the loop goes on.
        /// </summary>
        public Action<Exception> UnhandledException;

        /// <summary>
        /// True while the animation ticker runs.
        /// </summary>
        public bool TickerRunning;

        public MainLoop()
        {
            thread = new Thread(Run) { Name = "HeadlessHost main", IsBackground = true };
        }

        public void Start()
        {
            thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == thread;

        public bool IsStopped => queue.IsAddingCompleted;

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    UnhandledException?.Invoke(ex);
                }
                finally
                {
                    Interlocked.Increment(ref workCount);
                    Interlocked.Decrement(ref busy);
                    Interlocked.Exchange(ref lastWork, clock.ElapsedMilliseconds);
                }
            }
        }

        public bool Enqueue(Action action)
        {
            Interlocked.Increment(ref busy);
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                // The loop has stopped; the work is dropped as a closed window drops it.
                Interlocked.Decrement(ref busy);
                return false;
            }
        }

        public void Stop()
        {
            queue.CompleteAdding();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Enqueue(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Exception error = null;
                bool queued = Enqueue(() =>
                {
                    try { d(state); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                if (!queued)
                {
                    throw new InvalidOperationException("The host's main loop has stopped.");
                }
                done.Wait();
                if (error != null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Device.StartTimer: runs the callback on the loop after each interval while it returns true.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            object key = new object();
            Timer timer = null;
            long ms = Math.Max(1, (long)interval.TotalMilliseconds);
            lock (gate)
            {
                timers[key] = clock.ElapsedMilliseconds + ms;
                timer = new Timer(_ => Enqueue(() =>
                {
                    bool again = callback();
                    lock (gate)
                    {
                        if (again && !IsStopped)
                        {
                            timers[key] = clock.ElapsedMilliseconds + ms;
                            timer.Change(ms, Timeout.Infinite);
                        }
                        else
                        {
                            timers.Remove(key);
                            timer.Dispose();
                        }
                    }
                }), null, Timeout.Infinite, Timeout.Infinite);
                timer.Change(ms, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Idle: nothing queued or running, no work for the last quiet milliseconds, no timer due
        /// within them and no animation running.
        /// </summary>
        public bool IsIdle(int quietMilliseconds)
        {
            long now = clock.ElapsedMilliseconds;
            if (Volatile.Read(ref busy) > 0 || TickerRunning)
            {
                return false;
            }
            if (now - Interlocked.Read(ref lastWork) < quietMilliseconds)
            {
                return false;
            }
            lock (gate)
            {
                foreach (long due in timers.Values)
                {
                    if (due - now < quietMilliseconds)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
