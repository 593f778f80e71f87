/*
 * Exports the active document to an IFC file and then either hands it to a local delivery callback
 * or uploads it and opens the returned link, while reporting progress through the action and
 * status state objects. ExecuteAsync reserves a single running slot under the lock, captures a
 * snapshot, exports it, checks it again against the generation counter, the revision stamp and the
 * active document, commits it as the owned result, and then runs delivery or upload.
 * RetryUploadAsync runs only the upload step again, for the owned result. ChangeDocument,
 * ClearOwnedSessionResults and Dispose raise the generation, cancel the running lifetime and
 * release the owned result, so suspended continuations find themselves stale and stay silent.
 * Files that are no longer owned go into a bounded path set, which background passes delete one at
 * a time under a semaphore. All mutable fields are guarded by _syncRoot, which is never held
 * across an await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.Upload;

namespace RhinoIfcViewer;

/// <summary>Coordinates header export and upload attempts from the viewer UI, exposing typed run state and a frozen outcome notice.</summary>
internal sealed class HeaderExportOperation : IDisposable
{
    /// <summary>Maximum number of physically unreleased owned snapshots retained at once.</summary>
    private const int MaxCleanupSlots = 16;

    private readonly IHeaderExportService _exportService;
    private readonly HeaderActionState _actionState;
    private readonly HeaderStatusState _statusState;
    private readonly Action<string>? _logDiagnostic;
    private readonly IIfcPlatformUploader? _uploader;
    /// <summary>
    /// Gets the upload result, a probe that reports whether showing the link is still valid, and
    /// the lifetime token, and returns whether the link was displayed. The constructor accepts it
    /// only together with _uploader.
    /// </summary>
    private readonly Func<IfcUploadResult, Func<bool>, CancellationToken, Task<bool>>? _openUpload;
    private readonly Action? _onStateChanged;
    /// <summary>
    /// The timestamp source and the elapsed-time function are injectable. PerformUploadAndOpenAsync
    /// uses them to measure time since an upload started against the link's expiry.
    /// </summary>
    private readonly Func<long> _getTimestamp;
    private readonly Func<long, long, TimeSpan> _getElapsedTime;
    /// <summary>
    /// Issues revision stamps for a document and tells whether a stamp is still current. Every
    /// stage of an operation checks its stamp here again.
    /// </summary>
    private readonly DocumentRevisionState _revisionState;
    /// <summary>
    /// When set, ExecuteAsync hands the committed export to this callback, and the upload branch is
    /// not taken.
    /// </summary>
    private readonly Func<ExportResult, ExportRevisionStamp, Func<bool>, CancellationToken, Task<bool>>? _localDelivery;
    /// <summary>
    /// Has one permit, so cleanup workers run strictly one after another, whichever path started
    /// them.
    /// </summary>
    private readonly SemaphoreSlim _cleanupGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards every mutable field below. Code takes it only briefly and releases it before any
    /// await, file I/O or observer callback.
    /// </summary>
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Owned files that are waiting for deletion. Paths are compared case-insensitively, and
    /// EnqueueCleanupPathUnderLock limits the set to MaxCleanupSlots entries.
    /// </summary>
    private readonly HashSet<string> _pendingCleanupPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while one follow-up pass is chained behind a running pass, so further schedule requests
    /// fold into that follow-up and do not stack up.
    /// </summary>
    private bool _hasQueuedFollowUpCleanup;
    private bool _isOperationRunning;
    private bool _isUploading;
    /// <summary>
    /// Cancellation owner of the running export or retry. Document changes, clears and Dispose
    /// cancel it from outside the lock.
    /// </summary>
    private HeaderOperationLifetime? _activeLifetime;
    /// <summary>
    /// Completes in the finally block of ExecuteAsync or RetryUploadAsync, after flags are reset
    /// and cleanup has run. WhenIdleAsync waits on it.
    /// </summary>
    private Task? _activePhysicalOperationTask;
    private Task? _pendingCleanupTask;
    private Task? _terminalSettlementTask;
    /// <summary>
    /// File currently being delivered or uploaded. Cleanup passes skip this path until the lease is
    /// cleared.
    /// </summary>
    private string? _leasedPath;
    private ExportResult? _latestOwnedResult;
    private uint? _latestOwnedDocumentSerial;
    private ExportRevisionStamp? _latestOwnedRevisionStamp;
    /// <summary>
    /// Set when a change not written by this operation hits the document. Cleared on a commit whose
    /// revision is still current, and on invalidation.
    /// </summary>
    private bool _hasUnownedModelChanges;
    /// <summary>
    /// Incremented by ChangeDocument, ClearOwnedSessionResults and Dispose. Operations capture it
    /// at start, and any later mismatch marks their results as stale.
    /// </summary>
    private long _generation;
    private bool _isDisposed;

    public HeaderExportOperation(IHeaderExportService exportService, HeaderActionState actionState, HeaderStatusState statusState, Action<string>? logDiagnostic = null)
        : this(exportService, actionState, statusState, logDiagnostic, null, null, null)
    {
    }

    /// <summary>
    /// Uses Stopwatch.GetTimestamp as the clock, a fresh DocumentRevisionState, and no local
    /// delivery.
    /// </summary>
    public HeaderExportOperation(
        IHeaderExportService exportService,
        HeaderActionState actionState,
        HeaderStatusState statusState,
        Action<string>? logDiagnostic,
        IIfcPlatformUploader? uploader,
        Func<IfcUploadResult, Func<bool>, CancellationToken, Task<bool>>? openUpload,
        Action? onStateChanged = null)
        : this(exportService, actionState, statusState, logDiagnostic, uploader, openUpload, onStateChanged, Stopwatch.GetTimestamp, MonotonicClock.GetElapsedTime, new DocumentRevisionState(), null)
    {
    }

    internal HeaderExportOperation(
        IHeaderExportService exportService,
        HeaderActionState actionState,
        HeaderStatusState statusState,
        Action<string>? logDiagnostic,
        IIfcPlatformUploader? uploader,
        Func<IfcUploadResult, Func<bool>, CancellationToken, Task<bool>>? openUpload,
        Action? onStateChanged,
        DocumentRevisionState revisionState)
        : this(exportService, actionState, statusState, logDiagnostic, uploader, openUpload, onStateChanged, Stopwatch.GetTimestamp, MonotonicClock.GetElapsedTime, revisionState, null)
    {
    }

    internal HeaderExportOperation(
        IHeaderExportService exportService,
        HeaderActionState actionState,
        HeaderStatusState statusState,
        Action<string>? logDiagnostic,
        IIfcPlatformUploader? uploader,
        Func<IfcUploadResult, Func<bool>, CancellationToken, Task<bool>>? openUpload,
        Action? onStateChanged,
        Func<long> getTimestamp,
        Func<long, long, TimeSpan> getElapsedTime,
        DocumentRevisionState? revisionState = null,
        Func<ExportResult, ExportRevisionStamp, Func<bool>, CancellationToken, Task<bool>>? localDelivery = null)
    {
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _actionState = actionState ?? throw new ArgumentNullException(nameof(actionState));
        _statusState = statusState ?? throw new ArgumentNullException(nameof(statusState));
        _logDiagnostic = logDiagnostic;

        // The upload path calls both members with the null-forgiving operator, so accepting only
        // one of them would fail later at upload time. The check rejects that here instead.
        if ((uploader is null) != (openUpload is null))
        {
            throw new ArgumentException("Uploader and openUpload callback must either both be provided or both be null.");
        }

        _uploader = uploader;
        _openUpload = openUpload;
        _onStateChanged = onStateChanged;
        _getTimestamp = getTimestamp ?? throw new ArgumentNullException(nameof(getTimestamp));
        _getElapsedTime = getElapsedTime ?? throw new ArgumentNullException(nameof(getElapsedTime));
        // A null revision state gets a private instance, so revision checks always have a target.
        _revisionState = revisionState ?? new DocumentRevisionState();
        _localDelivery = localDelivery;
    }

    /// <summary>True while an export or upload attempt is running.</summary>
    public bool IsOperationRunning
    {
        get
        {
            lock (_syncRoot)
            {
                return _isOperationRunning;
            }
        }
    }

    /// <summary>The latest export result owned by this operation, or null when none is retained.</summary>
    public ExportResult? LatestOwnedResult
    {
        get
        {
            lock (_syncRoot)
            {
                return _latestOwnedResult;
            }
        }
    }

    /// <summary>The document serial of the latest owned export result, or null when none is retained.</summary>
    public uint? LatestOwnedDocumentSerial
    {
        get
        {
            lock (_syncRoot)
            {
                return _latestOwnedDocumentSerial;
            }
        }
    }

    public HeaderActionState ActionState => _actionState;

    public HeaderStatusState StatusState => _statusState;

    /// <summary>
    /// Passed to local delivery as its validity probe. It turns false as soon as the owned result
    /// is replaced or released, its stamp differs, or the object is disposed.
    /// </summary>
    private bool IsRetainedSourceCurrent(ExportResult result, ExportRevisionStamp stamp)
    {
        lock (_syncRoot)
        {
            if (_isDisposed
                || !ReferenceEquals(_latestOwnedResult, result)
                || _latestOwnedRevisionStamp != stamp)
            {
                return false;
            }
        }

        // Checked outside _syncRoot. The revision state is consulted only after the owned fields
        // have matched.
        return _revisionState.IsCurrent(stamp);
    }

    /// <summary>
    /// The caller must hold _syncRoot. It returns false after Dispose, after cancellation of the
    /// given token, or after any generation bump since the operation began.
    /// </summary>
    private bool IsOperationStillValidUnderLock(long generation, CancellationToken token)
    {
        return !_isDisposed && !token.IsCancellationRequested && _generation == generation;
    }

    /// <summary>
    /// Records a model change in the given document. Changes not written by this operation mark the owned export as outdated.
    /// </summary>
    /// <param name="documentSerial">The serial of the changed document.</param>
    /// <param name="isOwnedReverseWrite">True when the change was written by this operation itself.</param>
    internal void MarkDocumentChanged(uint documentSerial, bool isOwnedReverseWrite = false)
    {
        bool shouldReportStale;

        lock (_syncRoot)
        {
            // MarkChanged reports whether the recorded revision moved. After Dispose nothing is
            // recorded and nothing is reported.
            var changed = !_isDisposed && _revisionState.MarkChanged(documentSerial);
            if (changed && !isOwnedReverseWrite)
            {
                // Writes that this operation made itself move the revision without marking the
                // export as outdated by someone else. They also leave an earlier unowned change
                // flagged.
                _hasUnownedModelChanges = true;
            }

            // A stale notice is shown only when the changed document is the one holding the owned
            // export and that export's stamp no longer matches. Changes to other documents stay
            // silent.
            shouldReportStale = changed
                && _hasUnownedModelChanges
                && _latestOwnedRevisionStamp is not null
                && _latestOwnedDocumentSerial == documentSerial
                && !_revisionState.IsCurrent(_latestOwnedRevisionStamp.Value);
        }

        if (shouldReportStale)
        {
            // The status is set and observers are notified outside the lock, using the value
            // decided inside it.
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, "Model changed since export. Use Refresh.");
            NotifyStateChanged();
        }
    }

    /// <summary>Returns a task that completes when the running operation, pending cleanup and terminal settlement have finished.</summary>
    public Task WhenIdleAsync()
    {
        Task? operationTask;
        Task? cleanupTask;
        Task? terminalTask;

        // Takes the three tasks as they stand at call time. Work started after this call is not
        // included in the returned task.
        lock (_syncRoot)
        {
            operationTask = _activePhysicalOperationTask;
            cleanupTask = _pendingCleanupTask;
            terminalTask = _terminalSettlementTask;
        }

        var tasks = new List<Task>();
        if (operationTask is not null)
        {
            tasks.Add(operationTask);
        }

        if (cleanupTask is not null)
        {
            tasks.Add(cleanupTask);
        }

        if (terminalTask is not null)
        {
            tasks.Add(terminalTask);
        }

        // With no tracked work, the method returns an already completed task.
        return tasks.Count > 0 ? Task.WhenAll(tasks) : Task.CompletedTask;
    }

    /// <summary>Runs the export service (capture then native export), updates the action state and status state, and returns true only when an export finished successfully.</summary>
    /// <param name="getActiveDocumentSerial">Supplies the active Rhino document serial, or null when no document is open.</param>
    /// <returns>True when the export completed successfully, false on any error, cancellation, or guard that stopped the run.</returns>
    public async Task<bool> ExecuteAsync(Func<uint?> getActiveDocumentSerial)
    {
        if (getActiveDocumentSerial is null)
        {
            throw new ArgumentNullException(nameof(getActiveDocumentSerial));
        }

        Task? cleanupTask;

        // A disposed object or a run already in progress makes the call return false at once,
        // without touching the status.
        lock (_syncRoot)
        {
            if (_isDisposed || _isOperationRunning)
            {
                return false;
            }

            // Awaiting the running cleanup pass keeps cleanup non-overlapping per owner. The lock is never held
            // while awaiting (to stay deadlock-free with the cleanup worker), so re-check pressure afterwards.
            if (_pendingCleanupPaths.Count > 0)
            {
                // Leftover paths get a pass before the new run starts, so the slot check below
                // sees as few pending files as possible.
                ScheduleCleanupPass();
            }

            cleanupTask = _pendingCleanupTask;
        }

        // Exceptions from the cleanup pass are ignored here. The only aim is to wait for it to
        // finish.
        if (cleanupTask is not null)
        {
            try
            {
                await cleanupTask;
            }
            catch (Exception)
            {
            }
        }

        TaskCompletionSource<bool> physicalOperation;
        HeaderOperationLifetime lifetime;
        long opGeneration;

        // The lock was released during the await, so disposal and the running flag are checked
        // again before the slot is reserved.
        lock (_syncRoot)
        {
            if (_isDisposed || _isOperationRunning)
            {
                return false;
            }

            // Counts pending paths plus the owned file that a new commit would release. For
            // example, 14 pending plus an untracked owned file gives 15, and one more for the new
            // export gives 16, which is allowed. With 15 pending the total becomes 17 and the run
            // is refused.
            var requiredSlots = _pendingCleanupPaths.Count;
            if (_latestOwnedResult is not null
                && !string.IsNullOrEmpty(_latestOwnedResult.FilePath)
                && !_pendingCleanupPaths.Contains(_latestOwnedResult.FilePath))
            {
                requiredSlots++;
            }

            if (requiredSlots + 1 > MaxCleanupSlots)
            {
                // The run is refused before the running flag is set, so the finally block below
                // does not run for this return.
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.Failure, "Cleanup capacity reached. Close locked files or retry upload.");
                return false;
            }

            _isOperationRunning = true;
            // Continuations run asynchronously, so waiters on this task do not execute inline
            // inside the finally block that completes it.
            physicalOperation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _activePhysicalOperationTask = physicalOperation.Task;
            lifetime = new HeaderOperationLifetime();
            _activeLifetime = lifetime;
            // The generation captured here is what every later validity check compares against.
            opGeneration = _generation;
        }

        var committed = false;

        try
        {
            // No open document clears the action state's document and reports NoDocument.
            var activeSerial = getActiveDocumentSerial();
            if (activeSerial is null)
            {
                _actionState.ChangeDocument(null);
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.NoDocument, null);
                return false;
            }

            var serial = activeSerial.Value;
            // The action state may refuse to start. The run then ends silently, and the finally
            // block still releases the slot.
            if (!_actionState.TryBeginExport(serial, out var ticket))
            {
                return false;
            }

            // The stamp binds the document serial and this run's generation. A capture failure
            // gives the ticket back without any status message.
            if (!_revisionState.TryCapture(serial, opGeneration, out ExportRevisionStamp operationRevision))
            {
                _actionState.TryRollbackFailure(ticket);
                return false;
            }

            // Clears any earlier outcome before Busy is shown.
            _statusState.ClearActionOutcome();
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.Busy, null);
            NotifyStateChanged();

            ModelSnapshot snapshot;
            try
            {
                // Cancellation rolls back silently, because the thing that cancelled owns the
                // status. Any other failure is reported as a capture failure.
                snapshot = await _exportService.CaptureAsync(lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                _actionState.TryRollbackFailure(ticket);
                return false;
            }
            catch (Exception)
            {
                _actionState.TryRollbackFailure(ticket);
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.Failure, "Unable to capture model geometry.");
                return false;
            }

            // A snapshot taken from a different document than the ticket is thrown away silently.
            if (snapshot.DocumentSerial != ticket.DocumentSerial)
            {
                _actionState.TryRollbackFailure(ticket);
                return false;
            }

            // An edit that landed during capture makes the snapshot outdated, so the export is
            // skipped and the user is asked to refresh.
            if (!_revisionState.IsCurrent(operationRevision))
            {
                _actionState.TryRollbackFailure(ticket);
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.Failure, "Model changed since export. Use Refresh.");
                return false;
            }

            // No exportable objects rolls the ticket back. The detail names the exclusions when
            // there are some; for example, 3 exclusions give "3 unsupported objects excluded", and
            // 0 gives no detail.
            if (snapshot.Objects.Count == 0)
            {
                _actionState.TryRollbackFailure(ticket);
                var emptyDetail = snapshot.Exclusions.Count > 0
                    ? $"{snapshot.Exclusions.Count} unsupported objects excluded"
                    : null;
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.EmptyGeometry, emptyDetail);
                return false;
            }

            ExportResult exportResult;
            try
            {
                exportResult = await _exportService.ExportAsync(snapshot, lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                _actionState.TryRollbackFailure(ticket);
                return false;
            }
            catch (Exception)
            {
                // After Dispose the method returns without a rollback or status, because the
                // action state has already been disposed.
                if (_isDisposed)
                {
                    return false;
                }

                // The failure message is shown only when the action state accepted the rollback
                // for this ticket.
                if (_actionState.TryRollbackFailure(ticket))
                {
                    _statusState.SetActionOutcome(HeaderActionOutcomeKind.Failure, "Unable to export the IFC file.");
                }

                return false;
            }

            // Generation and cancellation are read under the lock; the revision is checked after
            // it.
            bool isStillValid;
            lock (_syncRoot)
            {
                isStillValid = IsOperationStillValidUnderLock(opGeneration, lifetime.Token);
            }

            var isRevisionCurrent = _revisionState.IsCurrent(operationRevision);
            isStillValid &= isRevisionCurrent;
            if (!isStillValid)
            {
                // Only a model change produces a message. Cancellation or a generation bump means
                // a newer document or run owns the status.
                if (!isRevisionCurrent)
                {
                    _actionState.TryRollbackFailure(ticket);
                    _statusState.SetActionOutcome(HeaderActionOutcomeKind.Failure, "Model changed since export. Use Refresh.");
                }

                lock (_syncRoot)
                {
                    // An export that will not be kept is queued for deletion, so its file does not
                    // pile up in the temp location.
                    EnqueueCleanupPathUnderLock(exportResult.FilePath);
                }

                return false;
            }

            // The active document is read again through the callback, since the user may have
            // switched documents during export.
            var currentSerial = getActiveDocumentSerial();
            var isStillCurrent = _revisionState.IsCurrent(operationRevision);
            if (currentSerial != ticket.DocumentSerial || !isStillCurrent)
            {
                if (!isStillCurrent)
                {
                    _actionState.TryRollbackFailure(ticket);
                    _statusState.SetActionOutcome(HeaderActionOutcomeKind.Failure, "Model changed since export. Use Refresh.");
                }

                lock (_syncRoot)
                {
                    EnqueueCleanupPathUnderLock(exportResult.FilePath);
                }

                return false;
            }

            // If the action state refuses the commit, the export is discarded in the same way as a
            // stale one.
            if (!_actionState.TryCommitSuccess(ticket))
            {
                lock (_syncRoot)
                {
                    EnqueueCleanupPathUnderLock(exportResult.FilePath);
                }

                return false;
            }

            // From here the export counts as owned, and the returned value also depends on whether
            // the run is still valid at the end.
            committed = true;

            // The new result replaces the previous one. The previous file is queued for deletion
            // unless it has the same path, compared case-insensitively, because a same-path file
            // is now the new export.
            lock (_syncRoot)
            {
                var previousPath = _latestOwnedResult?.FilePath;
                _latestOwnedResult = exportResult;
                _latestOwnedDocumentSerial = ticket.DocumentSerial;
                _latestOwnedRevisionStamp = operationRevision;

                // The unowned-change flag is cleared only if no edit slipped in after capture.
                // Otherwise retry stays blocked.
                if (_revisionState.IsCurrent(operationRevision))
                {
                    _hasUnownedModelChanges = false;
                }

                if (!string.IsNullOrEmpty(previousPath)
                    && !string.Equals(previousPath, exportResult.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    EnqueueCleanupPathUnderLock(previousPath);
                }
            }

            // For example, 12 exported objects and 2 exclusions produce "Saved to <path> (12
            // objects exported, 2 unsupported objects excluded)".
            var successMessage = snapshot.Exclusions.Count > 0
                ? $"Saved to {exportResult.FilePath} ({exportResult.ExportedCount} objects exported, {snapshot.Exclusions.Count} unsupported objects excluded)"
                : $"Saved to {exportResult.FilePath} ({exportResult.ExportedCount} objects exported)";
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.Success, successMessage);
            NotifyStateChanged();

            if (_localDelivery is not null)
            {
                lock (_syncRoot)
                {
                    // Leasing the path keeps any cleanup pass from deleting the file while the
                    // delivery callback uses it.
                    _leasedPath = exportResult.FilePath;
                }

                _statusState.SetActionOutcome(HeaderActionOutcomeKind.Sending, "Opening the exported IFC in the BrasaVan panel. If the panel asks you to sign in, do so and the model opens.");
                NotifyStateChanged();

                bool delivered;
                try
                {
                    // The delivery gets a probe so it can stop on its own once this export is no
                    // longer the current owned result.
                    delivered = await _localDelivery(
                        exportResult,
                        operationRevision,
                        () => IsRetainedSourceCurrent(exportResult, operationRevision),
                        lifetime.Token);
                }
                catch (Exception)
                {
                    // A delivery that throws did not open the file.
                    delivered = false;
                }
                finally
                {
                    // The lease is released on every outcome, including a throw, so the file
                    // becomes eligible for cleanup again once it is no longer owned.
                    lock (_syncRoot)
                    {
                        _leasedPath = null;
                    }
                }

                // Opened or SendFailure is shown only while this run is still valid, so a late
                // delivery cannot overwrite the status of a newer document or run.
                bool isDeliveryValid;
                lock (_syncRoot)
                {
                    isDeliveryValid = IsOperationStillValidUnderLock(opGeneration, lifetime.Token);
                }

                // Revision currency is also required, so an edit during delivery suppresses Opened
                // and SendFailure.
                isDeliveryValid = isDeliveryValid && _revisionState.IsCurrent(operationRevision);
                if (isDeliveryValid)
                {
                    _statusState.SetActionOutcome(delivered ? HeaderActionOutcomeKind.Opened : HeaderActionOutcomeKind.SendFailure, null);
                    NotifyStateChanged();
                }

                // A failed delivery returns false but keeps the committed result as owned.
                if (!delivered)
                {
                    return false;
                }
            }
            else if (_uploader is not null && _openUpload is not null)
            {
                // The upload sets its own status. Its return value is not used here, and the final
                // validity check decides the result.
                await PerformUploadAndOpenAsync(exportResult.FilePath, ticket.DocumentSerial, opGeneration, operationRevision, lifetime);
            }

            // The method returns true only for a committed export whose generation, token,
            // revision and active document are all still the same at the very end.
            bool isResultValid;
            lock (_syncRoot)
            {
                isResultValid = IsOperationStillValidUnderLock(opGeneration, lifetime.Token);
            }

            isResultValid = isResultValid && _revisionState.IsCurrent(operationRevision);
            if (getActiveDocumentSerial() != ticket.DocumentSerial)
            {
                isResultValid = false;
            }

            return committed & isResultValid;
        }
        finally
        {
            lock (_syncRoot)
            {
                // Reset on every exit, because an upload that threw may not have reached its own
                // reset.
                _isUploading = false;
            }

            try
            {
                // The lifetime is completed before cleanup, so no work tied to its token is still
                // using the file.
                await lifetime.CompleteAsync();
            }
            catch
            {
            }

            try
            {
                // Runs a cleanup pass directly and waits for it, instead of going through
                // ScheduleCleanupPass, so released files are gone before the slot opens. It waits
                // its turn on the gate.
                await RunCleanupPassCoreAsync(isTerminal: false);
            }
            catch
            {
            }

            // The slot is freed only after cleanup. _activeLifetime is cleared only if no newer
            // lifetime has replaced it.
            lock (_syncRoot)
            {
                _isOperationRunning = false;
                if (ReferenceEquals(_activeLifetime, lifetime))
                {
                    _activeLifetime = null;
                }
            }

            // The physical task completes last, so waiters in WhenIdleAsync find the flags already
            // reset.
            physicalOperation.TrySetResult(true);
            NotifyStateChanged();
        }
    }

/// <summary>
    /// Clears owned session results when the active Rhino document changes (null to non-null) or when documents switch.
    /// Increments generation and discards stale outcomes.
    /// </summary>
    /// <param name="newDocumentSerial">The new active document serial, or null when the document is closed.</param>
    /// <returns>True when the document state was updated, false if disposed or the serial is unchanged.</returns>
    public bool ChangeDocument(uint? newDocumentSerial)
    {
        HeaderOperationLifetime? lifetimeToCancel = null;

        lock (_syncRoot)
        {
            // A call with the serial that is already active does nothing, and it keeps the owned
            // result.
            if (_isDisposed || _actionState.ActiveDocumentSerial == newDocumentSerial)
            {
                return false;
            }

            // Bumping the generation makes every validity check of a suspended run fail, so that
            // run cannot overwrite the new document's status.
            _generation++;
            lifetimeToCancel = _activeLifetime;
            // Revision and action state switch together inside the same lock, so readers never see
            // them disagree.
            _revisionState.ChangeDocument(newDocumentSerial);
            _actionState.ChangeDocument(newDocumentSerial);
            _statusState.ClearActionOutcome();

            InvalidateOwnedSessionResultsUnderLock();
        }

        if (lifetimeToCancel is not null)
        {
            // Cancellation is requested outside the lock and is not awaited. The run's own finally
            // block does the settling.
            _ = lifetimeToCancel.RequestCancellationAsync();
        }

        // Starts the deletion of the file just released, without waiting for it.
        ScheduleCleanupPass();
        NotifyStateChanged();
        return true;
    }

/// <summary>
    /// Clears owned session results and resets panel state (used by panel shutdown/destroyed hooks).
    /// </summary>
    public void ClearOwnedSessionResults()
    {
        HeaderOperationLifetime? lifetimeToCancel = null;

        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }

            _generation++; // Invalidate any suspended continuations
            lifetimeToCancel = _activeLifetime;

            // Switching the action state to null and back to the same serial resets its
            // per-document state but keeps the document active. The revision state is not touched.
            var serial = _actionState.ActiveDocumentSerial;
            _actionState.ChangeDocument(null);
            _actionState.ChangeDocument(serial);
            _statusState.ClearActionOutcome();

            InvalidateOwnedSessionResultsUnderLock();
        }

        if (lifetimeToCancel is not null)
        {
            _ = lifetimeToCancel.RequestCancellationAsync();
        }

        ScheduleCleanupPass();
        NotifyStateChanged();
    }

/// <summary>
    /// Releases the operation. Cancels the active operation, shuts down the owner, defers cleanup to a background terminal sweep, and returns immediately without blocking.
    /// </summary>
    public void Dispose()
    {
        HeaderOperationLifetime? lifetimeToCancel = null;
        Task? opTaskToWait = null;
        Task? cleanupTaskToWait = null;
        TaskCompletionSource<bool> terminalTcs;

        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }

            // Marking the object disposed first makes every entry point, and NotifyStateChanged,
            // refuse further work.
            _isDisposed = true;
            _generation++; // Terminal invalidation of all old operations
            lifetimeToCancel = _activeLifetime;
            opTaskToWait = _activePhysicalOperationTask;
            cleanupTaskToWait = _pendingCleanupTask;

            // The action state is disposed under the same lock that marks this object disposed.
            _actionState.Dispose();
            InvalidateOwnedSessionResultsUnderLock();

            // The terminal sweep runs in the background once the active operation and cleanup have settled.
            terminalTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _terminalSettlementTask = terminalTcs.Task;
        }

        // The sweep is started and not awaited, so Dispose returns at once.
        _ = RunTerminalSettlementAsync(opTaskToWait, cleanupTaskToWait, terminalTcs);

        if (lifetimeToCancel is not null)
        {
            _ = lifetimeToCancel.RequestCancellationAsync();
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Releases the latest owned result under the lock: clears the owned result, document serial and revision stamp,
    /// resets the unowned-change flag, and queues the released file for cleanup.
    /// </summary>
    private void InvalidateOwnedSessionResultsUnderLock()
    {
        // The flag is reset even when no result is owned.
        _hasUnownedModelChanges = false;

        if (_latestOwnedResult is not null)
        {
            var filePath = _latestOwnedResult.FilePath;
            _latestOwnedResult = null;
            _latestOwnedDocumentSerial = null;
            _latestOwnedRevisionStamp = null;
            EnqueueCleanupPathUnderLock(filePath);
        }
    }

    /// <summary>
    /// Waits for the active operation, then for the pending cleanup, ignoring their failures, and
    /// then runs the terminal pass. ScheduleCleanupPass refuses to run after Dispose, so this sweep
    /// is the final pass.
    /// </summary>
    private async Task RunTerminalSettlementAsync(Task? opTaskToWait, Task? cleanupTaskToWait, TaskCompletionSource<bool> terminalTcs)
    {
        try
        {
            if (opTaskToWait is not null)
            {
                try { await opTaskToWait.ConfigureAwait(false); } catch (Exception) { }
            }
            if (cleanupTaskToWait is not null)
            {
                try { await cleanupTaskToWait.ConfigureAwait(false); } catch (Exception) { }
            }

            await RunCleanupPassCoreAsync(isTerminal: true).ConfigureAwait(false);
        }
        finally
        {
            // Completed in finally, so WhenIdleAsync never hangs even when the terminal pass
            // throws.
            terminalTcs.TrySetResult(true);
        }
    }

    private void EnqueueCleanupPathUnderLock(string? filePath)
    {
        // Null and whitespace paths are ignored, so results without a file never take a slot.
        if (filePath is null || string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        if (_pendingCleanupPaths.Contains(filePath))
        {
            return;
        }

        // Once 16 paths are queued, new paths are not tracked, and their files stay on disk.
        if (_pendingCleanupPaths.Count < MaxCleanupSlots)
        {
            _ = _pendingCleanupPaths.Add(filePath);
        }
        // Otherwise, it is dropped from the cleanup queue, but the active or latest results remain protected.
        // Cleanup continues recovering slots in the background.
    }

    private void ScheduleCleanupPass()
    {
        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }

            // Starts a fresh pass when none exists or the last one has finished. Otherwise it
            // chains exactly one follow-up. That follow-up takes its snapshot only when it starts,
            // so it also covers paths added in the meantime.
            if (_pendingCleanupTask is null || _pendingCleanupTask.IsCompleted)
            {
                _pendingCleanupTask = RunCleanupPassCoreAsync(isTerminal: false);
            }
            else if (!_hasQueuedFollowUpCleanup)
            {
                _hasQueuedFollowUpCleanup = true;
                _pendingCleanupTask = _pendingCleanupTask.ContinueWith(
                    _ =>
                    {
                        lock (_syncRoot)
                        {
                            // The flag is reset before the follow-up starts, so requests that
                            // arrive while it runs can chain one more pass.
                            _hasQueuedFollowUpCleanup = false;
                        }
                        return RunCleanupPassCoreAsync(isTerminal: false);
                    },
                    TaskScheduler.Default).Unwrap();
            }
        }
    }

    private Task RunCleanupPassCoreAsync(bool isTerminal)
    {
        // Task.Run moves the file I/O off the caller's thread, which may be the UI thread.
        return Task.Run(() => RunCleanupWorkerAsync(isTerminal));
    }

    /// <summary>
    /// Owner-scoped cleanup pass. It never blocks the caller (so export latency and Dispose stay
    /// non-blocking): passes run on a background thread, one at a time gated by
    /// <see cref="_cleanupGate"/>. It snapshots only OWNED, unleased paths (it never enumerates the shared
    /// temp directory), and removes a snapshot from the owned set only after its
    /// file is gone or proven absent. Delete failures are skipped and retried on a later pass.
    /// </summary>
    /// <param name="isTerminal">When true, paths that could not be removed are dropped from the owned set
    /// and their count is logged.</param>
    private async Task RunCleanupWorkerAsync(bool isTerminal)
    {
        try
        {
            // Passes run one at a time; a pass waits for the one already running.
            await _cleanupGate.WaitAsync().ConfigureAwait(false);
        }
        catch
        {
            // If waiting on the gate throws, the pass is skipped, and the gate is not released
            // because it was never acquired.
            return;
        }

        try
        {
            // Acquire lock for base snapshot, but don't touch files under lock.
            string? currentlyLeased;
            List<string> candidates;

            lock (_syncRoot)
            {
                // The lease is read in the same lock as the candidates, so a path leased right now
                // is not deleted.
                currentlyLeased = _leasedPath;
                // Snapshot only OWNED, unleased paths. A path that is currently leased is skipped this pass and
                // retried later.
                candidates = _pendingCleanupPaths
                    .Where(p => currentlyLeased is null || !string.Equals(p, currentlyLeased, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            var failures = new List<string>();
            foreach (var path in candidates)
            {
                try
                {
                    // A file that is already absent counts as cleaned up.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception)
                {
                    failures.Add(path); // a failed delete is skipped and retried on a later pass
                    SafeLogDiagnostic("Failed to clean up owned export snapshot.");
                }
            }

            // Remove checked paths (including deleted or absent ones) from the owned set, but retain failed ones
            var residualCount = 0;
            // Only the paths checked in this pass are removed. Paths added meanwhile, leased paths
            // and failed paths stay for a later pass.
            lock (_syncRoot)
            {
                foreach (var path in candidates)
                {
                    if (!failures.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        _ = _pendingCleanupPaths.Remove(path);
                    }
                }

                // On the terminal pass every remaining path is dropped and only counted. For
                // example, 3 candidates with 1 failed delete leave a residual of 1, plus any path
                // that was leased or added during the pass.
                if (isTerminal && _pendingCleanupPaths.Count > 0)
                {
                    // On shutdown, record residual un-removable paths for logging.
                    residualCount = _pendingCleanupPaths.Count;
                    _pendingCleanupPaths.Clear();
                }
            }

            if (residualCount > 0)
            {
                SafeLogDiagnostic($"Terminal cleanup left {residualCount} residual file(s).");
            }
        }
        catch { }
        finally
        {
            try
            {
                // The gate is released in finally, so one failed pass cannot block all later
                // passes.
                _cleanupGate.Release();
            }
            catch { }
        }
    }

/// <summary>
/// Returns silently after Dispose. Otherwise the observer is called outside the lock, and an
/// exception it throws is logged instead of reaching the caller.
/// </summary>
private void NotifyStateChanged()
    {
        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }
        }

        try
        {
            _onStateChanged?.Invoke();
        }
        catch (Exception)
        {
            SafeLogDiagnostic("Observer notification threw an exception.");
        }
    }

    /// <summary>
    /// Exceptions thrown by the logger are swallowed, so diagnostics can never break an export,
    /// cleanup or notification path.
    /// </summary>
    private void SafeLogDiagnostic(string message)
    {
        try
        {
            _logDiagnostic?.Invoke(message);
        }
        catch { }
    }

    /// <summary>True while an upload attempt is in flight. Reads the owner lock so the panel (running on the UI thread) and the background upload task observe a stable value.</summary>
    public bool IsUploading
    {
        get
        {
            lock (_syncRoot)
            {
                return _isUploading;
            }
        }
    }

/// <summary>
    /// True when the model of the active document was changed by someone other than this operation after the latest owned export was captured.
    /// </summary>
    internal bool IsRetryBlockedByModelChange
    {
        // Uses the same condition as the stale notice in MarkDocumentChanged, limited to the
        // active document. It also reads false while a run is in progress.
        get
        {
            lock (_syncRoot)
            {
                return !_isDisposed
                    && !_isOperationRunning
                    && _hasUnownedModelChanges
                    && _latestOwnedRevisionStamp is not null
                    && _latestOwnedDocumentSerial == _actionState.ActiveDocumentSerial
                    && !_revisionState.IsCurrent(_latestOwnedRevisionStamp.Value);
            }
        }
    }

/// <summary>
    /// True when the latest owned export can be retried for upload (same document, not running, uploader configured,
    /// result and snapshot present, generation current, file exists). Used to enable the Upload &amp; Open panel button.
    /// </summary>
    public bool CanRetryUpload
    {
        // Works in two phases. Owned fields are read under the lock, the file is probed without
        // the lock, and then every field is checked again, so a result replaced during the probe
        // is not accepted.
        get
        {
            ExportResult? result;
            uint docSerial;
            long opGeneration;
            ExportRevisionStamp operationRevision;

            // Read only owned fields under lock (no File.Exists under the lock).
            lock (_syncRoot)
            {
                if (_isDisposed
                    || _isOperationRunning
                    || _uploader is null
                    || _openUpload is null)
                {
                    return false;
                }

                if (_latestOwnedResult is null
                    || _latestOwnedDocumentSerial is null
                    || _latestOwnedRevisionStamp is null)
                {
                    return false;
                }

                // Only an export of the active document can be retried.
                var serial = _actionState.ActiveDocumentSerial;
                if (serial != _latestOwnedDocumentSerial)
                {
                    return false;
                }

                result = _latestOwnedResult;
                docSerial = _latestOwnedDocumentSerial.Value;
                operationRevision = _latestOwnedRevisionStamp.Value;
                opGeneration = _generation;
            }

            // probe file existence outside lock
            var exists = File.Exists(result.FilePath);

            // Re-read owned fields under lock to ensure they haven't shifted since the probe
            lock (_syncRoot)
            {
                // The stamp's CoordinatorGeneration must equal the current generation, which means
                // no document change or clear has happened since that export began.
                return exists
                    && !_isDisposed
                    && !_isOperationRunning
                    && _uploader is not null
                    && _openUpload is not null
                    && _generation == opGeneration
                    && operationRevision.CoordinatorGeneration == opGeneration
                    && _revisionState.IsCurrent(operationRevision)
                    && ReferenceEquals(_latestOwnedResult, result) // Verify it's the identical result we probed
                    && _latestOwnedRevisionStamp == operationRevision
                    && _latestOwnedDocumentSerial == docSerial
                    && _actionState.ActiveDocumentSerial == docSerial;
            }
        }
    }

    /// <summary>
    /// Single-flight upload retry for the latest owned export. Runs only when the export still belongs to the active
    /// document, its revision is current and its file still exists.
    /// </summary>
    /// <param name="getActiveDocumentSerial">Supplies the active Rhino document serial, or null when no document is open.</param>
    /// <returns>True when the upload completed and the returned link was displayed.</returns>
    public async Task<bool> RetryUploadAsync(Func<uint?> getActiveDocumentSerial)
    {
        // Reserves the running slot the same way ExecuteAsync does, but makes no cleanup-capacity
        // check because no new file is created.
        if (getActiveDocumentSerial is null)
        {
            throw new ArgumentNullException(nameof(getActiveDocumentSerial));
        }

        TaskCompletionSource<bool>? physicalOperation = null;
        HeaderOperationLifetime? lifetime = null;
        var isRevisionStale = false;
        var isFileMissing = false;

        ExportResult result;
        string filePath;
        uint targetDocSerial;
        long opGeneration;
        ExportRevisionStamp operationRevision;

        // Captures the owned result, its stamp, the serial and the generation, so the second check
        // can tell whether anything moved.
        lock (_syncRoot)
        {
            if (_isDisposed || _isOperationRunning || _uploader is null || _openUpload is null)
            {
                return false;
            }

            if (_latestOwnedResult is null || _latestOwnedDocumentSerial is null || _latestOwnedRevisionStamp is null)
            {
                return false;
            }

            result = _latestOwnedResult;
            operationRevision = _latestOwnedRevisionStamp.Value;
            opGeneration = _generation;
            filePath = result.FilePath;
            targetDocSerial = _latestOwnedDocumentSerial.Value;
        }

        // The active serial is read through the callback outside the lock, and it must match the
        // owned serial and the action state's serial.
        var activeSerial = getActiveDocumentSerial();

        // Probe file existence outside lock
        var exists = File.Exists(filePath);

        // Any change since the first read ends the call silently. In particular, a reference
        // comparison detects a result replaced with an equal path.
        lock (_syncRoot)
        {
            if (_isDisposed
                || _isOperationRunning
                || _generation != opGeneration
                || !ReferenceEquals(_latestOwnedResult, result) // Verify identical result
                || _latestOwnedRevisionStamp != operationRevision
                || operationRevision.CoordinatorGeneration != opGeneration
                || _latestOwnedDocumentSerial != targetDocSerial
                || _actionState.ActiveDocumentSerial != targetDocSerial
                || activeSerial != targetDocSerial)
            {
                return false;
            }

            // A stale revision takes priority over a missing file. Only when both are fine is the
            // running slot reserved.
            if (!_revisionState.IsCurrent(operationRevision))
            {
                isRevisionStale = true;
            }
            else if (!exists)
            {
                isFileMissing = true;
            }
            else
            {
                _isOperationRunning = true;
                physicalOperation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _activePhysicalOperationTask = physicalOperation.Task;
                lifetime = new HeaderOperationLifetime();
                _activeLifetime = lifetime;
            }
        }

        // These early failures never set the running flag, so they leave the method before the try
        // and skip the settling finally block.
        if (isRevisionStale)
        {
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, "Model changed since export. Use Refresh.");
            NotifyStateChanged();
            return false;
        }

        if (isFileMissing)
        {
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, "Exported file missing. Use Refresh to capture again.");
            NotifyStateChanged();
            return false;
        }

        try
        {
            // Both early returns above happen before the try, so lifetime is set here.
            return await PerformUploadAndOpenAsync(filePath, targetDocSerial, opGeneration, operationRevision, lifetime!);
        }
        finally
        {
            // Settles in the same order as ExecuteAsync: upload flag, lifetime, cleanup pass,
            // running flag, and then the physical task.
            lock (_syncRoot)
            {
                _isUploading = false;
            }

            if (lifetime is not null)
            {
                try
                {
                    await lifetime.CompleteAsync();
                }
                catch
                {
                }
            }

            try
            {
                await RunCleanupPassCoreAsync(isTerminal: false);
            }
            catch
            {
            }

            lock (_syncRoot)
            {
                _isOperationRunning = false;
                if (ReferenceEquals(_activeLifetime, lifetime))
                {
                    _activeLifetime = null;
                }
            }

            // The null-conditional operator matches the nullable declaration. On this path the
            // task was always created.
            physicalOperation?.TrySetResult(true);
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Uploads the exported file and opens the returned link while the operation, revision and document are still current.
    /// </summary>
    /// <returns>True when the returned link was displayed.</returns>
    private async Task<bool> PerformUploadAndOpenAsync(string filePath, uint targetDocSerial, long opGeneration, ExportRevisionStamp operationRevision, HeaderOperationLifetime lifetime)
    {
        // Checked before leasing, so a stale export is never uploaded.
        if (!_revisionState.IsCurrent(operationRevision))
        {
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, "Model changed since export. Use Refresh.");
            NotifyStateChanged();
            return false;
        }

        // The lease and the uploading flag are set together, so cleanup skips the file while the
        // panel shows the upload as in progress.
        lock (_syncRoot)
        {
            _isUploading = true;
            _leasedPath = filePath;
        }

        _statusState.SetActionOutcome(HeaderActionOutcomeKind.Uploading, null);
        NotifyStateChanged();

        // Timing starts before the upload, so upload duration counts against the link's lifetime.
        var uploadStartedAt = _getTimestamp();

        IfcUploadResult uploadResult;
        try
        {
            uploadResult = await _uploader!.UploadAsync(filePath, lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent, because whatever cancelled the run owns the status.
            return false;
        }
        catch (IfcUploadException ex)
        {
            // A mapped failure reason is shown only if the run and its revision are still current.
            bool isStillValid;
            lock (_syncRoot)
            {
                isStillValid = IsOperationStillValidUnderLock(opGeneration, lifetime.Token) && _revisionState.IsCurrent(operationRevision);
            }

            if (isStillValid)
            {
                var reason = MapUploadFailureReason(ex);
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, reason);
            }

            return false;
        }
        catch (Exception)
        {
            bool isStillValid;
            lock (_syncRoot)
            {
                isStillValid = IsOperationStillValidUnderLock(opGeneration, lifetime.Token) && _revisionState.IsCurrent(operationRevision);
            }

            if (isStillValid)
            {
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, "Unexpected upload failure");
            }

            return false;
        }
        finally
        {
            // The lease is released on every outcome, so the file can be cleaned up once it is no
            // longer owned.
            lock (_syncRoot)
            {
                _isUploading = false;
                _leasedPath = null;
            }
        }

        // For example, ExpiresInSeconds of 300 gives a five-minute window. If the upload itself
        // took 310 seconds, the link is treated as expired before display.
        var linkLifetime = TimeSpan.FromSeconds(uploadResult.ExpiresInSeconds);

        if (GetElapsedSinceUpload() >= linkLifetime)
        {
            bool isStillValid;
            lock (_syncRoot)
            {
                isStillValid = IsOperationStillValidUnderLock(opGeneration, lifetime.Token);
            }

            if (isStillValid)
            {
                _statusState.SetActionOutcome(HeaderActionOutcomeKind.DisplayUnavailable, "Returned link expired before display");
            }

            return false;
        }

        bool canOpen;
        lock (_syncRoot)
        {
            // Opening also requires the active document to be the export's document, and stays
            // silent otherwise.
            canOpen = IsOperationStillValidUnderLock(opGeneration, lifetime.Token)
                && _revisionState.IsCurrent(operationRevision)
                && _actionState.ActiveDocumentSerial == targetDocSerial;
        }

        if (!canOpen)
        {
            return false;
        }

        bool opened;
        try
        {
            // The callback gets IsDisplayStillValid so it can check expiry and currency again just
            // before showing the link.
            opened = await _openUpload!(uploadResult, IsDisplayStillValid, lifetime.Token);
        }
        catch (Exception)
        {
            opened = false;
        }

        // If the run became invalid while the link was being opened, no outcome is shown and the
        // result is false.
        lock (_syncRoot)
        {
            if (!IsOperationStillValidUnderLock(opGeneration, lifetime.Token))
            {
                return false;
            }
        }

        if (!_revisionState.IsCurrent(operationRevision))
        {
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.UploadFailure, "Model changed since export. Use Refresh.");
            NotifyStateChanged();
            return false;
        }

        if (opened)
        {
            _statusState.SetActionOutcome(HeaderActionOutcomeKind.Uploaded, null);
            NotifyStateChanged();
            return true;
        }

        // The failure reason depends on the elapsed time measured again at this point: expiry if
        // the window has passed, otherwise a navigation failure.
        var displayReason = GetElapsedSinceUpload() >= linkLifetime
            ? "Returned link expired before display"
            : "WebView2 navigation failed";
        _statusState.SetActionOutcome(HeaderActionOutcomeKind.DisplayUnavailable, displayReason);
        NotifyStateChanged();
        return false;

        // Measures from the timestamp taken when the upload started to a fresh timestamp, using
        // the injected clock functions.
        TimeSpan GetElapsedSinceUpload() => _getElapsedTime(uploadStartedAt, _getTimestamp());

        // Checks expiry first, without the lock, and then checks run validity, revision and active
        // document under the lock.
        bool IsDisplayStillValid()
        {
            if (GetElapsedSinceUpload() >= linkLifetime)
            {
                return false;
            }

            lock (_syncRoot)
            {
                return IsOperationStillValidUnderLock(opGeneration, lifetime.Token)
                    && _revisionState.IsCurrent(operationRevision)
                    && _actionState.ActiveDocumentSerial == targetDocSerial;
            }
        }
    }

    /// <summary>
    /// Turns the failure kind into a short user-facing reason. For example, UnexpectedStatus with
    /// code 503 gives "Unexpected platform status (503)", and any kind not listed gives "Upload
    /// failed".
    /// </summary>
    private static string MapUploadFailureReason(IfcUploadException ex)
    {
        return ex.Kind switch
        {
            IfcUploadFailureKind.Configuration => "Upload configuration invalid",
            IfcUploadFailureKind.FileUnavailable => "Exported file unavailable",
            IfcUploadFailureKind.FileTooLarge => "File exceeds platform size limit",
            IfcUploadFailureKind.InvalidFile => "Invalid IFC file",
            IfcUploadFailureKind.Unauthorized => "Authorization failed",
            IfcUploadFailureKind.BadRequest => "Upload request rejected",
            IfcUploadFailureKind.RateLimited => "Rate limit exceeded",
            IfcUploadFailureKind.ServerUnavailable => "Platform server unavailable",
            IfcUploadFailureKind.UnexpectedStatus => ex.HttpStatusCode.HasValue
                ? $"Unexpected platform status ({ex.HttpStatusCode.Value})"
                : "Unexpected platform status",
            IfcUploadFailureKind.InvalidResponse => "Invalid platform response [" + ex.ResponseCode + "]",
            IfcUploadFailureKind.Transport => "Network transport failure",
            IfcUploadFailureKind.Timeout => "Upload timed out",
            _ => "Upload failed",
        };
    }
}
