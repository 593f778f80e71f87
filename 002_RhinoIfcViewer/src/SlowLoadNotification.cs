/*
 * Schedules a one-time notice for a slow load: each run waits a fixed delay through an injected
 * delay function, then hands a guarded notify to an injected dispatcher. Each Start replaces the
 * previous run by cancelling its token source and raising a generation counter, so only the newest
 * run can notify, and only while the caller's isCurrent check also holds. Cancel and Dispose raise
 * the generation too. WhenIdleAsync returns a task that covers every run started so far.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoIfcViewer
{
    internal sealed class SlowLoadNotification : IDisposable
    {
        private const string TimerFailureDiagnostic = "Slow-load notification failed.";

        private static readonly TimeSpan ProductionDelay = TimeSpan.FromSeconds(30);
        private readonly object _syncRoot = new object();
        private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
        private readonly Action<Action> _dispatch;
        private readonly Action<string> _logDiagnostic;
        private CancellationTokenSource _activeCancellation;
        private Task _settlementTask = Task.CompletedTask;
        private long _generation;
        private bool _isDisposed;

        internal SlowLoadNotification(
            Func<TimeSpan, CancellationToken, Task> delayAsync,
            Action<Action> dispatch,
            Action<string> logDiagnostic = null)
        {
            _delayAsync = delayAsync ?? throw new ArgumentNullException(nameof(delayAsync));
            _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
            _logDiagnostic = logDiagnostic;
        }

        internal void Start(Func<bool> isCurrent, Action notify)
        {
            if (isCurrent == null)
            {
                throw new ArgumentNullException(nameof(isCurrent));
            }
            if (notify == null)
            {
                throw new ArgumentNullException(nameof(notify));
            }

            // The run is created before the previous one is cancelled, but it cannot pass this
            // signal until that cancel is done. Asynchronous continuations stop RunAsync from
            // resuming inline on the thread that sets the signal.
            var startSignal = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var cancellation = new CancellationTokenSource();
            CancellationTokenSource previous;
            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    cancellation.Dispose();
                    return;
                }
                previous = _activeCancellation;
                _activeCancellation = cancellation;
                long generation = ++_generation;
                Task settlement = RunAsync(startSignal.Task, generation, cancellation, isCurrent, notify);
                // Each new run is joined to the earlier ones, so awaiting the result waits for all
                // of them, not just the latest.
                _settlementTask = Task.WhenAll(_settlementTask, settlement);
            }
            // Cancelling outside the lock keeps cancellation callbacks from running while the lock
            // is held.
            CancelSafely(previous);
            startSignal.TrySetResult(true);
        }

        internal Task WhenIdleAsync()
        {
            lock (_syncRoot)
            {
                return _settlementTask;
            }
        }

        internal void Cancel()
        {
            CancellationTokenSource active;
            lock (_syncRoot)
            {
                // Raising the generation makes a run that is already past its delay fail
                // IsCurrent, even if it does not see its cancellation in time.
                _generation++;
                active = _activeCancellation;
                _activeCancellation = null;
            }

            CancelSafely(active);
        }

        public void Dispose()
        {
            CancellationTokenSource active;
            lock (_syncRoot)
            {
                // A second Dispose does nothing. After the first, Start returns without scheduling
                // anything.
                if (_isDisposed)
                {
                    return;
                }
                _isDisposed = true;
                _generation++;
                active = _activeCancellation;
                _activeCancellation = null;
            }

            CancelSafely(active);
            GC.SuppressFinalize(this);
        }

        private async Task RunAsync(
            Task startSignal,
            long generation,
            CancellationTokenSource cancellation,
            Func<bool> isCurrent,
            Action notify)
        {
            CancellationToken token = cancellation.Token;
            // Cancellation ends the run quietly. Any other exception that reaches this method is
            // logged as a fixed message without its details.
            try
            {
                await startSignal.ConfigureAwait(false);
                await _delayAsync(ProductionDelay, token).ConfigureAwait(false);
                await UiDispatchOperation.DispatchAsync(
                    _dispatch,
                    () => IsCurrent(generation, cancellation) && isCurrent(),
                    () =>
                    {
                        notify();
                        return true;
                    },
                    token,
                    _logDiagnostic).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                LogSafely(TimerFailureDiagnostic);
                return;
            }
            finally
            {
                // Clears the active source only if a newer Start has not already replaced it, then
                // disposes this run's source.
                lock (_syncRoot)
                {
                    if (ReferenceEquals(_activeCancellation, cancellation))
                    {
                        _activeCancellation = null;
                    }
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Example: Start gives generation 1 and a second Start gives 2, so if run 1 still reaches
        /// its check, 2 differs from 1 and the check returns false.
        /// </summary>
        private bool IsCurrent(long generation, CancellationTokenSource cancellation)
        {
            lock (_syncRoot)
            {
                return !_isDisposed
                    && _generation == generation
                    && ReferenceEquals(_activeCancellation, cancellation)
                    && !cancellation.IsCancellationRequested;
            }
        }

        private void CancelSafely(CancellationTokenSource cancellation)
        {
            if (cancellation == null)
            {
                return;
            }

            try
            {
                // Cancel can throw, for example from a registered callback or when the run has
                // already disposed this source. The error is logged and not passed to the caller.
                cancellation.Cancel();
            }
            catch
            {
                LogSafely(TimerFailureDiagnostic);
            }
        }

        private void LogSafely(string message)
        {
            try
            {
                // Exceptions from the logger itself are swallowed, so logging cannot end a run or
                // a cancel.
                _logDiagnostic?.Invoke(message);
            }
            catch
            {
            }
        }
    }
}
