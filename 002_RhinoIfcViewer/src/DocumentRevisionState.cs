/*
 * Tracks the active document serial, a lifetime counter and a revision counter under a single
 * lock, so an export can take a stamp and later test whether it has gone stale. Switching
 * documents bumps the lifetime and resets the revision, and a change to the active document bumps
 * the revision. The first capture adopts its serial when no document is active. IsCurrent compares
 * serial, lifetime and revision, and both counters stop rising at long.MaxValue.
 */
namespace RhinoIfcViewer
{
    /// <summary>
    /// CoordinatorGeneration is carried in the stamp but IsCurrent does not compare it.
    /// </summary>
    internal readonly record struct ExportRevisionStamp(
        uint DocumentSerial,
        long DocumentLifetime,
        long Revision,
        long CoordinatorGeneration);

    internal sealed class DocumentRevisionState
    {
        private readonly object _syncRoot =
            new object();

        private uint? _activeDocumentSerial;
        private long _documentLifetime;
        private long _revision;

        internal void ChangeDocument(
            uint? documentSerial)
        {
            lock (_syncRoot)
            {
                // Passing the same serial again, including null when none is active, changes
                // nothing, so the revision is not reset.
                if (_activeDocumentSerial ==
                    documentSerial)
                {
                    return;
                }

                _activeDocumentSerial =
                    documentSerial;

                // The lifetime separates returns to an earlier serial: switching A, B, A gives
                // lifetimes 1, 2, 3, so a stamp taken during A's first lifetime no longer matches.
                _documentLifetime =
                    Next(_documentLifetime);

                _revision = 0;
            }
        }

        internal bool MarkChanged(
            uint documentSerial)
        {
            lock (_syncRoot)
            {
                // A change to any other serial is ignored and reported as false; while no document
                // is active, every call returns false.
                if (_activeDocumentSerial !=
                    documentSerial)
                {
                    return false;
                }

                _revision =
                    Next(_revision);

                return true;
            }
        }

        internal bool TryCapture(
            uint documentSerial,
            long coordinatorGeneration,
            out ExportRevisionStamp stamp)
        {
            lock (_syncRoot)
            {
                // With no active document, the first capture adopts this serial and starts a new
                // lifetime, just as ChangeDocument would.
                if (!_activeDocumentSerial.
                    HasValue)
                {
                    _activeDocumentSerial =
                        documentSerial;

                    _documentLifetime =
                        Next(
                            _documentLifetime);

                    _revision = 0;
                }

                if (_activeDocumentSerial !=
                    documentSerial)
                {
                    stamp = default;
                    return false;
                }

                stamp = new(
                    documentSerial,
                    _documentLifetime,
                    _revision,
                    coordinatorGeneration);

                return true;
            }
        }

        internal bool IsCurrent(
            ExportRevisionStamp stamp)
        {
            lock (_syncRoot)
            {
                return
                    _activeDocumentSerial ==
                        stamp.DocumentSerial &&
                    _documentLifetime ==
                        stamp.DocumentLifetime &&
                    _revision ==
                        stamp.Revision;
            }
        }

        /// <summary>
        /// This is a saturating increment: at long.MaxValue the value stays put instead of wrapping
        /// to long.MinValue.
        /// </summary>
        private static long Next(long value)
        {
            if (value == long.MaxValue)
            {
                return long.MaxValue;
            }

            return value + 1;
        }
    }
}
