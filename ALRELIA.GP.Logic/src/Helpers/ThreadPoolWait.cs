using System;
using System.Threading;
using ALRELIA.GP.gpConfig;

namespace ALRELIA.GP.Logic.Helpers
{
    /// <summary>
    /// Queues work items to the thread pool and waits until all of them have finished.
    /// </summary>
    public class ThreadPoolWait
    {
        private int _pending = 0;
        private readonly object _lock = new object();

        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            // The count goes up before the item is queued, so WaitOne cannot see zero while an
            // item is still waiting to start.
            lock (_lock) _pending++;
            ThreadPool.QueueUserWorkItem(delegate(object s)
            {
                try
                {
                    callback(s);
                }
                catch (Exception ex)
                {
                    // an item's exception must not end the process
                    Logging.LogException(ex);
                }
                finally
                {
                    lock (_lock)
                    {
                        // Only the last item to finish pulses, and PulseAll wakes every thread
                        // blocked in WaitOne.
                        if (--_pending == 0) Monitor.PulseAll(_lock);
                    }
                }
            }, state);
        }

        /// <summary>
        /// blocks until every queued item has finished; returns at once if none is pending
        /// </summary>
        public void WaitOne()
        {
            // The loop rechecks the count after each wake, so items queued after a pulse are
            // waited for too.
            lock (_lock)
            {
                while (_pending > 0) Monitor.Wait(_lock);
            }
        }
    }
}
