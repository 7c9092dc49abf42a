/*
 * A manual-reset event that callers await instead of blocking on. Set completes the current task,
 * Reset swaps in a fresh task only after completion, and WaitAsync hands out whichever task is
 * current under the lock.
 */
using System.Threading.Tasks;

namespace PriveRen.Launcher.Files
{
    public class AsyncManualResetEvent
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Continuations run asynchronously, so Set, which holds the lock, never runs awaiting code
        /// inline.
        /// </summary>
        private TaskCompletionSource _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public AsyncManualResetEvent(bool initialState)
        {
            if (initialState)
                _signal.SetResult();
        }

        public void Set()
        {
            lock (_lock)
                _signal.TrySetResult();
        }

        public void Reset()
        {
            lock (_lock)
                if (_signal.Task.IsCompleted)
                    _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public bool IsSignaled()
        {
            lock (_lock)
                return _signal.Task.IsCompleted;
        }

        public Task WaitAsync()
        {
            lock (_lock)
                return _signal.Task;
        }
    }
}
