/*
 * Captures the active Rhino document's meshes as a ModelSnapshot and guards against the document
 * changing during the read. It takes a revision stamp for the active document's serial, then lets
 * RhinoMeshReader read through the scheduler with a predicate that checks both that stamp and the
 * active serial. It checks both again once the read returns. A changed context surfaces as
 * OperationCanceledException, never as a stale snapshot.
 */
using BrasaVan.Integration.Compatibility;

namespace RhinoIfcViewer;

/// <summary>
/// Collects the Rhino-owned geometry payload through the async mesh pipeline and captures an export
/// revision stamp. Throws InvalidOperationException("No active Rhino document.") when no document is active.
/// </summary>
internal sealed class RhinoActiveModelSnapshotSource : IActiveModelSnapshotSource {
    private readonly DocumentRevisionState _revisionState;
    private readonly ICaptureScheduler _scheduler;

    internal RhinoActiveModelSnapshotSource(DocumentRevisionState revisionState, ICaptureScheduler scheduler) {
        _revisionState = revisionState ?? throw new ArgumentNullException(nameof(revisionState));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
    }

    public async Task<ModelSnapshot> CaptureAsync(CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var document = Rhino.RhinoDoc.ActiveDoc;
        if (document is null) throw new InvalidOperationException("No active Rhino document.");
        var serial = document.RuntimeSerialNumber;
        // If no stamp can be taken for this serial, the capture cancels before reading anything.
        if (!_revisionState.TryCapture(serial, 0, out var stamp)) {
            throw new OperationCanceledException("Capture document context changed.");
        }

        var reader = new RhinoMeshReader();
        // The predicate lets the reader test mid-read whether the stamp is still current and the
        // same document is still active.
        var snapshot = await reader.ReadAsync(document, _scheduler,
            () => _revisionState.IsCurrent(stamp) && (Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber == serial),
            token);
        token.ThrowIfCancellationRequested();
        // Rechecked after the await, since edits or a document switch can land while the read is
        // in flight.
        if (!_revisionState.IsCurrent(stamp) || Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber != serial) {
            throw new OperationCanceledException("Capture document context changed.");
        }
        return snapshot;
    }
}
