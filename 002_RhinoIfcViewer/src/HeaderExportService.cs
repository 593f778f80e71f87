using BrasaVan.Integration.Models;
using BrasaVan.Integration.Export;

namespace RhinoIfcViewer;

/// <summary>
/// Captures the active Rhino document as a snapshot and hands that snapshot's geometry
/// to the IFC export service.
/// </summary>
sealed class HeaderExportService : IHeaderExportService {
    private readonly IActiveModelSnapshotSource _snapshotSource;
    private readonly IIfcExportService _integration;

    public HeaderExportService(IActiveModelSnapshotSource snapshotSource, IIfcExportService integration) {
        _snapshotSource = snapshotSource ?? throw new ArgumentNullException(nameof(snapshotSource));
        _integration = integration ?? throw new ArgumentNullException(nameof(integration));
    }

    /// <summary>
    /// The snapshot is captured here and exported in a separate call, so the caller holds it
    /// between the two steps.
    /// </summary>
    public Task<ModelSnapshot> CaptureAsync(CancellationToken token) {
        return _snapshotSource.CaptureAsync(token);
    }

    /// <summary>
    /// Only the geometry goes to the export; the document serial stays on the snapshot. A null
    /// snapshot throws before the export service is called.
    /// </summary>
    public Task<ExportResult> ExportAsync(ModelSnapshot snapshot, CancellationToken token) {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        return _integration.ExportAsync(snapshot.Geometry, token);
    }
}
