/*
 * Guards a browser state machine with a lock, and every transition after initialization starts
 * must carry the id of the current attempt. A new attempt can start only from not-started or
 * failed, and its higher id makes the lifecycle refuse callbacks from earlier attempts. Within an
 * attempt, navigation ids must not go backwards and only the latest one can complete. Dispose is
 * final: after it, each Try method returns false.
 */
using System;

namespace RhinoIfcViewer
{
    internal sealed class BrowserLifecycleState : IDisposable
    {
        private readonly object _syncLock = new object();
        private BrowserState _state;
        /// <summary>
        /// Starts at 0, so the first attempt gets id 1.
        /// </summary>
        private long _currentAttemptId;
        private ulong _latestNavigationIdForAttempt;

        internal BrowserState State
        {
            get
            {
                lock (_syncLock)
                {
                    return _state;
                }
            }
        }

        internal bool TryBeginInitialization(out long attemptId)
        {
            lock (_syncLock)
            {
                // Example: attempt 1 fails, this call returns attempt 2, and a late completion
                // from attempt 1 is then refused by the id check.
                if (_state != BrowserState.NotStarted && _state != BrowserState.Failed)
                {
                    attemptId = 0;
                    return false;
                }

                attemptId = ++_currentAttemptId;
                // Reset so that the first navigation of the new attempt is accepted whatever its
                // id.
                _latestNavigationIdForAttempt = 0UL;
                _state = BrowserState.Initializing;
                return true;
            }
        }

        internal bool TryMarkInitialized(long attemptId)
        {
            lock (_syncLock)
            {
                if (_state == BrowserState.Disposed
                    || attemptId != _currentAttemptId
                    || _state != BrowserState.Initializing)
                {
                    return false;
                }
                _state = BrowserState.Loading;
                return true;
            }
        }

        internal bool TryBeginNavigation(long attemptId, ulong navigationId)
        {
            lock (_syncLock)
            {
                if (_state == BrowserState.Disposed || attemptId != _currentAttemptId)
                {
                    return false;
                }
                if (_state != BrowserState.Loading
                    && _state != BrowserState.Ready
                    && _state != BrowserState.Failed)
                {
                    return false;
                }
                // Zero means no navigation has started in this attempt. An equal id is accepted,
                // so starting the same navigation again is not refused.
                if (_latestNavigationIdForAttempt != 0UL
                    && navigationId < _latestNavigationIdForAttempt)
                {
                    return false;
                }

                _latestNavigationIdForAttempt = navigationId;
                _state = BrowserState.Loading;
                return true;
            }
        }

        internal bool TryCompleteNavigation(long attemptId, ulong navigationId, bool success)
        {
            lock (_syncLock)
            {
                if (_state == BrowserState.Disposed || attemptId != _currentAttemptId)
                {
                    return false;
                }
                // Only the newest started navigation can settle the state, and only once, because
                // Ready or Failed no longer matches Loading.
                if (navigationId != _latestNavigationIdForAttempt || _state != BrowserState.Loading)
                {
                    return false;
                }
                _state = success ? BrowserState.Ready : BrowserState.Failed;
                return true;
            }
        }

        /// <summary>
        /// Unlike the other transitions, this one works from any state except Disposed.
        /// </summary>
        internal bool TryFail(long attemptId)
        {
            lock (_syncLock)
            {
                if (_state == BrowserState.Disposed || attemptId != _currentAttemptId)
                {
                    return false;
                }
                _state = BrowserState.Failed;
                return true;
            }
        }

        public void Dispose()
        {
            lock (_syncLock)
            {
                _state = BrowserState.Disposed;
            }
        }
    }
}
