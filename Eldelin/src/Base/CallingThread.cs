using System;
using System.Collections.Generic;
using System.Threading;

namespace Base
{
    /// <summary>
    /// The caller's SynchronizationContext, captured so that work from other threads can be posted
    /// back to it; without one, work goes to the thread pool.
    /// </summary>
    public class CallingThread
    {
        // Running timers are held here, so that the collector can't stop them.
        static readonly HashSet<Timer> _timers = new HashSet<Timer>();

        SynchronizationContext _context;

        public static CallingThread Current
        {
            get { return new CallingThread { _context = SynchronizationContext.Current }; }
        }

        public void Post(Action action)
        {
            if (_context != null)
                _context.Post(_ => action(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => action());
        }

        /// <summary>
        /// Calls the function each interval, through Post, until it returns true.
        /// </summary>
        public void AddPeriodicTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (callback())
                {
                    lock (_timers)
                        _timers.Remove(timer);
                    timer.Dispose();
                }
            }));
            lock (_timers)
                _timers.Add(timer);
            timer.Change(interval, interval);
        }
    }

    public static class ThreadUtil
    {
        public static void QueueUserWorkItem(WaitCallback callback)
        {
            ThreadPool.QueueUserWorkItem(callback);
        }
    }
}
