/*
 * Tracks event subscriptions so they can all be undone together, newest first. Add records the
 * unsubscribe action before calling subscribe, so a Dispose that runs meanwhile already sees it.
 * Each Acquisition runs its unsubscribe only after the subscribe call has finished and a release
 * has been requested, whichever of the two happens second. A subscribe that throws disposes
 * everything registered so far and surfaces ObserverFailed, and unsubscribe failures are logged as
 * CleanupFailed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>
    /// Reverse-order subscription resource with a mechanical registration abort cleanup.
    /// </summary>
    internal sealed class InstallerSubscriptions : IDisposable
    {
        private readonly Action<InstallerDiagnostic> _log;
        private bool _disposed;
        private readonly object _gate = new object();
        private readonly List<Acquisition> _release = new List<Acquisition>();

        public InstallerSubscriptions(Action<InstallerDiagnostic> log)
        {
            _log = log;
        }

        public void Add(Action subscribe, Action unsubscribe)
        {
            Acquisition acquisition = new Acquisition(unsubscribe, SafeLog);
            lock (_gate)
            {
                if (_disposed)
                {
                    // Adding after disposal is refused, since nothing would ever release the new
                    // subscription.
                    throw new InstallerFailure(InstallerDiagnostic.CleanupFailed);
                }
                _release.Add(acquisition);
            }

            try
            {
                subscribe();
            }
            catch
            {
                // The failing entry is already in the list, so Dispose marks it requested here,
                // and the finally block then settles it and runs its unsubscribe as well.
                Dispose();
                throw new InstallerFailure(InstallerDiagnostic.ObserverFailed);
            }
            finally
            {
                acquisition.Settled();
            }
        }

        public void Dispose()
        {
            Acquisition[] drain;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // The list is copied and cleared under the lock, and the releases below run
                // without holding the gate.
                drain = _release.ToArray();
                _release.Clear();
            }

            // Walking the copy backwards releases the most recent subscription first.
            for (int index = drain.Length - 1; index >= 0; index--)
            {
                drain[index].RequestRelease();
            }
        }

        private void SafeLog(InstallerDiagnostic code)
        {
            try
            {
                _log(code);
            }
            catch
            {
            }
        }

        private sealed class Acquisition
        {
            private readonly Action _release;
            private readonly Action<InstallerDiagnostic> _log;
            /// <summary>
            /// Each field is a 0/1 flag. Settled is set once subscribe has returned or thrown,
            /// requested once Dispose reaches this entry, and released once an unsubscribe call has
            /// been claimed.
            /// </summary>
            private int _settled;
            private int _requested;
            private int _released;

            public Acquisition(Action release, Action<InstallerDiagnostic> log)
            {
                _release = release;
                _log = log;
            }

            public void Settled()
            {
                Volatile.Write(ref _settled, 1);
                TryRelease();
            }

            public void RequestRelease()
            {
                Volatile.Write(ref _requested, 1);
                TryRelease();
            }

            private void TryRelease()
            {
                // Both flags must be set, and the Exchange lets only the first caller past, so
                // unsubscribe runs at most once even when Settled and RequestRelease race.
                if (Volatile.Read(ref _settled) == 0 ||
                    Volatile.Read(ref _requested) == 0 ||
                    Interlocked.Exchange(ref _released, 1) != 0)
                {
                    return;
                }
                try
                {
                    _release();
                }
                catch
                {
                    _log(InstallerDiagnostic.CleanupFailed);
                }
            }
        }
    }
}
