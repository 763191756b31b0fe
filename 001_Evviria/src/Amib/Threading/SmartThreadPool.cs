/*
 * Runs queued callbacks in first-in, first-out order on threads the pool creates itself. The queue
 * also serves as the lock and monitor that guard the thread counts and the started flag.
 * QueueWorkItem enqueues an item and pulses one waiting worker, but it creates no thread until
 * Start has run. Start then covers the minimum and the items already waiting. Workers dequeue
 * under the lock and run each item outside it.
 */
using System.Collections.Generic;
using System.Threading;
using Amib.Threading.Internal;

namespace Amib.Threading
{
    /// <summary>
    /// A thread pool of its own threads: Start runs the minimum number of threads, a queued work
    /// item that finds no idle thread adds one up to the maximum, and a thread above the minimum
    /// ends after idleTimeout milliseconds without work.
    /// </summary>
    public class SmartThreadPool : IWorkItemsGroup
    {
        private readonly int _idleTimeout;
        private readonly int _maxWorkerThreads;
        private readonly int _minWorkerThreads;
        private readonly WIGStartInfo _wigStartInfo = new WIGStartInfo();
        private readonly Queue<WorkItem> _workItems = new Queue<WorkItem>();
        private int _threads;
        private int _idleThreads;
        private bool _started;

        public SmartThreadPool(int idleTimeout, int maxWorkerThreads, int minWorkerThreads)
        {
            _idleTimeout = idleTimeout;
            _maxWorkerThreads = maxWorkerThreads;
            _minWorkerThreads = minWorkerThreads;
        }

        public void Start()
        {
            lock (_workItems)
            {
                _started = true;
                // For example, with a minimum of 2, a maximum of 5 and 3 items queued before
                // Start, threads are made for counts 0 and 1 to reach the minimum, then a third
                // because 2 is less than 3 items.
                while (_threads < _minWorkerThreads || (_threads < _maxWorkerThreads && _threads < _workItems.Count))
                {
                    StartThread();
                }
            }
        }

        public IWorkItemResult QueueWorkItem(WorkItemCallback callback, object state)
        {
            WorkItem workItem = WorkItemFactory.CreateWorkItem(this, _wigStartInfo, callback, state);
            lock (_workItems)
            {
                _workItems.Enqueue(workItem);
                // A thread is added only when idle waiters are fewer than queued items. For
                // example, 1 idle thread and 2 queued items adds one thread if the count is below
                // the maximum.
                if (_started && _idleThreads < _workItems.Count && _threads < _maxWorkerThreads)
                {
                    StartThread();
                }
                Monitor.Pulse(_workItems);
            }
            return workItem;
        }

        private void StartThread()
        {
            _threads++;
            Thread thread = new Thread(ProcessQueuedItems);
            thread.IsBackground = true;
            thread.Name = "SmartThreadPool worker";
            thread.Start();
        }

        private void ProcessQueuedItems()
        {
            while (true)
            {
                WorkItem workItem;
                lock (_workItems)
                {
                    while (_workItems.Count == 0)
                    {
                        // Threads of the minimum wait without a time limit.
                        bool extraThread = _threads > _minWorkerThreads;
                        _idleThreads++;
                        bool signaled = Monitor.Wait(_workItems, extraThread ? _idleTimeout : Timeout.Infinite);
                        _idleThreads--;
                        // A timeout alone is not enough to exit, because an item may have arrived
                        // meanwhile. _threads is checked again under the lock, so timed-out extra
                        // threads stop leaving once the count is back at the minimum.
                        if (!signaled && _workItems.Count == 0 && _threads > _minWorkerThreads)
                        {
                            _threads--;
                            return;
                        }
                    }
                    workItem = _workItems.Dequeue();
                }
                // This runs outside the lock so other workers can dequeue meanwhile. Execute
                // catches the callback's exception, so this thread keeps looping.
                workItem.Execute();
            }
        }
    }
}
