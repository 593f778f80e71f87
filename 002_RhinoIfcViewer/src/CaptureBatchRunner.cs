/*
 * Runs a caller-supplied action over a sequence in batches, pausing by awaiting the scheduler's
 * YieldAsync after 16 items or 8 ms of work, whichever comes first. It yields once before the
 * first item. The cancellation token and a caller-supplied currency predicate are checked before
 * and after each item, after each yield and at the end, and an OperationCanceledException stops
 * the run if either fails. The clock functions can be injected, and by default elapsed time comes
 * from two Stopwatch timestamps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoIfcViewer
{
    internal sealed class CaptureBatchRunner
    {
        /// <summary>
        /// With 40 fast items, yields come after items 16 and 32, and the last 8 items finish
        /// without a trailing yield.
        /// </summary>
        internal const int MaxItemsPerBatch = 16;

        /// <summary>
        /// The time cap is checked only after an item completes, so one slow item can run past it;
        /// the batch then yields right after that item.
        /// </summary>
        internal static readonly TimeSpan
            MaxBatchDuration =
                TimeSpan.FromMilliseconds(8);

        private readonly ICaptureScheduler _scheduler;

        private readonly Func<long>
            _getTimestamp;

        private readonly Func<
            long,
            long,
            TimeSpan
        > _getElapsedTime;

        /// <summary>
        /// Both clock hooks are optional; null falls back to Stopwatch.GetTimestamp and
        /// MonotonicClock.GetElapsedTime, which takes a start and an end timestamp.
        /// </summary>
        internal CaptureBatchRunner(
            ICaptureScheduler scheduler,
            Func<long>? getTimestamp = null,
            Func<
                long,
                long,
                TimeSpan
            >? getElapsedTime =
                    null)
        {
            _scheduler =
                scheduler ??
                throw new ArgumentNullException(
                    nameof(scheduler));

            _getTimestamp =
                getTimestamp ??
                Stopwatch.GetTimestamp;

            _getElapsedTime =
                getElapsedTime ??
                MonotonicClock.GetElapsedTime;
        }

        internal async Task RunAsync<T>(
            IEnumerable<T> items,
            Action<T> processItem,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            if (items is null)
            {
                throw new ArgumentNullException(
                    nameof(items));
            }

            if (processItem is null)
            {
                throw new ArgumentNullException(
                    nameof(processItem));
            }

            if (isCurrent is null)
            {
                throw new ArgumentNullException(
                    nameof(isCurrent));
            }

            using IEnumerator<T>
                enumerator =
                items.GetEnumerator();

            EnsureValid(
                isCurrent,
                token);

            // This first yield happens before any item, even for an empty sequence, and the
            // context is checked again because it may change during the await.
            await _scheduler
                .YieldAsync(token);

            EnsureValid(
                isCurrent,
                token);

            int itemsInCurrentBatch = 0;

            long batchStartedAt =
                _getTimestamp();

            while (enumerator.MoveNext())
            {
                EnsureValid(
                    isCurrent,
                    token);

                processItem(
                    enumerator.Current);

                // Checking after processItem stops the run before the item is counted if
                // processing it made the context stale.
                EnsureValid(
                    isCurrent,
                    token);

                itemsInCurrentBatch++;

                TimeSpan elapsed =
                    _getElapsedTime(
                        batchStartedAt,
                        _getTimestamp());

                bool shouldYield =
                    itemsInCurrentBatch >=
                        MaxItemsPerBatch ||
                    elapsed >=
                        MaxBatchDuration;

                if (!shouldYield)
                {
                    continue;
                }

                await _scheduler
                    .YieldAsync(token);

                EnsureValid(
                    isCurrent,
                    token);

                // Resetting after the yield measures the next batch from when work resumes, so
                // time spent suspended does not count toward the 8 ms cap.
                itemsInCurrentBatch = 0;

                batchStartedAt =
                    _getTimestamp();
            }

            // A normal return means the context was still current at completion; an empty sequence
            // reaches this check right after the initial yield.
            EnsureValid(
                isCurrent,
                token);
        }

        /// <summary>
        /// The token is checked first; a false isCurrent is raised as OperationCanceledException so
        /// callers handle both kinds of stop the same way.
        /// </summary>
        private static void EnsureValid(
            Func<bool> isCurrent,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (!isCurrent())
            {
                throw new OperationCanceledException(
                    "Capture context changed.");
            }
        }
    }
}
