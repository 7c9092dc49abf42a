using System;
using System.Threading.Tasks;

namespace PriveRen.Launcher.Files
{
    /// <summary>
    /// Hands each report to the action on the thread pool, one at a time and in the order the
    /// reports were made.
    /// </summary>
    public class OrderedProgress<T> : IProgress<T>, IAsyncDisposable
    {
        private readonly Action<T> _handler;
        private readonly object _lock = new object();
        private Task _last = Task.CompletedTask;

        public OrderedProgress(Action<T> handler)
        {
            _handler = handler;
        }

        public void Report(T value)
        {
            lock (_lock)
                _last = _last.ContinueWith(_ => _handler(value), TaskScheduler.Default);
        }

        public async ValueTask DisposeAsync()
        {
            Task last;
            lock (_lock)
                last = _last;
            await last.ConfigureAwait(false);
        }
    }
}
