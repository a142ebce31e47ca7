/*
 * Runs queued tasks in FIFO order on one background thread, which the constructor starts. That
 * thread drains a blocking queue until adding is completed. TryExecuteTaskInline runs a task
 * directly on the calling thread, so tasks can also run outside the dedicated thread. Dispose
 * stops new work, waits for the queue to drain, and then releases both.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvotec.Core
{
    class DedicatedThreadTaskScheduler : TaskScheduler
    {
        Thread _thread;
        BlockingCollection<Task> _tasks = new BlockingCollection<Task>();

        public DedicatedThreadTaskScheduler()
        {
            _thread = new Thread(() =>
            {
                foreach (Task t in _tasks.GetConsumingEnumerable())
                {
                    TryExecuteTask(t);
                }
            });

            // As a background thread, the consumer loop does not keep the process alive on its
            // own.
            _thread.IsBackground = true;
            _thread.Start();
        }

        protected override void QueueTask(Task task)
        {
            _tasks.Add(task);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return TryExecuteTask(task);
        }

        public override int MaximumConcurrencyLevel => 1;

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();

        public void Dispose ()
        {
            if (_thread != null)
            {
                // CompleteAdding lets GetConsumingEnumerable finish once the remaining tasks have
                // run, so Join can return. The order must come before Join, or Join would wait
                // forever.
                _tasks.CompleteAdding();
                _thread.Join();
                _tasks.Dispose();
                _tasks = null;
                _thread = null;
            }
        }
    }
}
