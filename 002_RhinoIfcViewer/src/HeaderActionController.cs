using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

internal interface IActiveModelSnapshotSource
{
    Task<ModelSnapshot> CaptureAsync(CancellationToken token);
}

/// <summary>
/// Capture and export are separate calls, and the snapshot from capture is what ExportAsync
/// receives.
/// </summary>
internal interface IHeaderExportService
{
    Task<ModelSnapshot> CaptureAsync(CancellationToken token);
    Task<ExportResult> ExportAsync(ModelSnapshot snapshot, CancellationToken token);
}

internal enum HeaderActionStateKind
{
    ImportIfc,
    Exporting,
    Refresh,
    Disposed
}

internal enum HeaderActionOutcomeKind
{
    None,
    Busy,
    Success,
    EmptyGeometry,
    NoDocument,
    Failure,
    Uploading,
    Uploaded,
    UploadFailure,
    DisplayUnavailable,
    ActionFailure,
    Sending,
    Opened,
    SendFailure
}
