using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvotec.Core
{
    /// <summary>
    /// Runs the latest fired action at most once per window. Immediate runs at once when the last
    /// run is a window old, otherwise at the window's end; not immediate always waits a window.
    /// </summary>
    public class Throttler
    {
        private readonly int _milliseconds;
        private readonly object _sync = new object();
        private Action _pending;
        private bool _scheduled;
        private DateTime _lastRun = DateTime.MinValue;

        public Throttler(int milliseconds)
        {
            _milliseconds = milliseconds;
        }

        public void Fire(Action action, bool immediate = true)
        {
            double wait;
            lock (_sync)
            {
                _pending = action;
                if (_scheduled) return;
                _scheduled = true;
                wait = immediate ? _milliseconds - (DateTime.UtcNow - _lastRun).TotalMilliseconds : _milliseconds;
            }
            if (wait <= 0) RunPending();
            else Task.Delay(TimeSpan.FromMilliseconds(wait)).ContinueWith(_ => RunPending());
        }

        private void RunPending()
        {
            Action action;
            lock (_sync)
            {
                action = _pending;
                _pending = null;
                _scheduled = false;
                _lastRun = DateTime.UtcNow;
            }
            action?.Invoke();
        }
    }

    /// <summary>
    /// A restartable one-shot timer: Start replaces any countdown still running.
    /// </summary>
    public class Timer
    {
        private CancellationTokenSource _cts;

        public event Action Completed;

        public void Start(TimeSpan dueTime)
        {
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _cts, cts)?.Cancel();
            Task.Delay(dueTime, cts.Token).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion) Completed.Fire();
            });
        }

        public void Cancel()
        {
            Interlocked.Exchange(ref _cts, null)?.Cancel();
        }
    }

    /// <summary>
    /// Static access to the device's thread runner; until a device sets one, actions run inline.
    /// </summary>
    public static class ThreadRunner
    {
        private static IThreadRunner _runner = new InlineThreadRunner();

        public static void Init(IThreadRunner runner)
        {
            _runner = runner;
        }

        public static void Run(Action action)
        {
            _runner.Run(action);
        }

        private class InlineThreadRunner : IThreadRunner
        {
            public void Run(Action action)
            {
                action();
            }
        }
    }
}
